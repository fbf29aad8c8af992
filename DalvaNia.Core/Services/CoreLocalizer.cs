using System;
using System.Collections.Generic;
using System.Linq;

namespace DalvaNia.Core.Services
{
    /// <summary>
    /// Core 프로젝트의 문자열 조회 어댑터.
    ///
    /// 설치된 Provider 델리게이트를 통해 문자열을 조회한다.
    /// </summary>
    public static class CoreLocalizer
    {
        /// <summary>키로 문자열을 조회하는 델리게이트.</summary>
        public static Func<string, string>? Provider;

        /// <summary>키로 문자열을 조회. 미설치/누락 시 키를 그대로 돌려준다(조용한 실패).</summary>
        public static string Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            if (Provider == null) return key;
            try
            {
                var v = Provider(key);
                return string.IsNullOrEmpty(v) ? key : v;
            }
            catch
            {
                return key;
            }
        }

        public static string Format(string key, params object[] args)
        {
            var f = Get(key);
            if (args == null || args.Length == 0) return f;
            try { return string.Format(System.Globalization.CultureInfo.CurrentCulture, f, args); }
            catch { return f; }
        }
    }

    /// <summary>
    /// 워크스페이스명 확인.
    /// Checker가 null(미배선)이면 null을 돌려준다.
    /// </summary>
    public static class WorkspaceNameProbe
    {
        /// <summary>워크스페이스명 확인 델리게이트.</summary>
        public static Func<string, System.Threading.Tasks.Task<string>>? Checker;

        public static async System.Threading.Tasks.Task<string> CheckAsync(string? proposedName)
        {
            if (Checker == null) return null;
            if (string.IsNullOrWhiteSpace(proposedName)) return null;
            try { return await Checker(proposedName!); }
            catch { return null; }
        }
    }

    /// <summary>
    /// 체험판 제한 판정.
    /// Checker가 null(미배선)이면 false.
    /// </summary>
    public static class TrialLimitProbe
    {
        public static Func<System.Threading.Tasks.Task<bool>>? Checker;

        public static async System.Threading.Tasks.Task<bool> IsBlockedAsync()
        {
            if (Checker == null) return false;
            try { return await Checker(); }
            catch { return false; }
        }
    }

    /// <summary>
    /// 워크스페이스 디렉토리.
    /// Fetcher가 null(미배선)이면 빈 목록.
    /// </summary>
    public static class WorkspaceDirectory
    {
        /// <summary>워크스페이스 목록을 가져오는 델리게이트.</summary>
        public static Func<System.Threading.Tasks.Task<List<string>>>? Fetcher;

        /// <summary>
        /// 공백 제거 → 현재 워크스페이스 제외 → 중복 제거 → 이름순.
        /// 실패 시 빈 목록.
        /// </summary>
        public static async System.Threading.Tasks.Task<List<string>> GetOthersAsync(string? currentWorkspace)
        {
            if (Fetcher == null) return new List<string>();
            try
            {
                var dir = await Fetcher();
                if (dir == null) return new List<string>();
                return dir
                    .Where(w => !string.IsNullOrWhiteSpace(w))
                    .Where(w => !string.Equals(w, currentWorkspace, StringComparison.Ordinal))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(w => w, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch { return new List<string>(); }
        }
    }
}
