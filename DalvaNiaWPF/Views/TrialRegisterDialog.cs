/*
 * Two plain data classes with public fields and no validation: one holds the entered trial form,
 * the other wraps it with success, day count, Unix expiry and raw reply.
 */
namespace DalvaNiaWPF.Views
{
    /// <summary>试用注册表单数据。</summary>
    public class TrialRegisterResult
    {
        public string GroupKey;
        public string GroupCodeRaw;
        public string Name;
        public string Email;
        public string Org;
        public string Workspace;
        public string FilePath;
    }

    /// <summary>register-trial 的执行结果（表单快照 + 后端响应 + 试用天数/到期时间戳）。</summary>
    public class TrialRegisterOutcome
    {
        public TrialRegisterResult Form;
        public bool Success;
        public int TrialDays;
        public long ExpiryUnix;
        public string ServerResponse;
    }
}
