/*
 * Defines the result types passed back from an AI conversation and a static TrialGate that keeps
 * licence state as string values under one registry key. TrialGate's on-success and expiry methods
 * write expiry, last-seen time, expired flag, subscription kind and the time-limited flag, and
 * ComputeBlockReason reads them back to decide whether use is blocked. No value is cached, so
 * every property get or set opens the registry key again. Registry errors are swallowed, and reads
 * fall back to 0 or an empty string. With no GroupKey stored under the base key,
 * ComputeBlockReason never blocks.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BasicTool;
using M_DataTable;
using PortWrapper;

namespace M_Cloud
{
    /// <summary>
    /// AI 对话的结果：
    ///   "question"  — AI 还需要补充信息；Questions 是要在聊天里贴出来的问题
    ///   "proposal"  — AI 给出了建议配置；Text 和 Proposal 同时可用
    ///   "error"     — 出错；Error 说明原因
    /// </summary>
    public class AIConversationResult
    {
        /// <summary>
        /// Holds one of the strings "question", "proposal" or "error" described above; nothing here
        /// checks it against those three.
        /// </summary>
        public string             Status;
        public string             Text;            // 给人看的那段消息
        /// <summary>
        /// Starts as an empty list, so readers can iterate it without a null check.
        /// </summary>
        public List<string>       Questions = new List<string>();
        public AIProposal         Proposal;
        /// <summary>
        /// Also starts empty; each entry carries its own Type that decides how its Params are read.
        /// </summary>
        public List<AIAction>     Actions   = new List<AIAction>();
        public string             RawJson;
        public string             Error;
    }

    /// <summary>
    /// 一条 AI 主动给出的操作动作。
    /// Params 是 raw JObject，client 端按 Type 自己解析。
    /// </summary>
    public class AIAction
    {
        public string   Type { get; set; }
        public string   Label { get; set; }       // 给人看的一句话描述，UI 按钮/列表用
        /// <summary>
        /// Stays a raw JObject, so its shape depends on Type and is not checked here.
        /// </summary>
        public JObject  Params;
    }

    /// <summary>
    /// 远端设备信息，用于给 AI 当上下文：带控件名/端口以及可读、可写的控件。
    /// </summary>
    public class RemoteDeviceInfo
    {
        public string        Name;
        public string        Port;
        /// <summary>
        /// Both control lists start empty rather than null.
        /// </summary>
        public List<string>  ReadControls  = new List<string>();
        public List<string>  WriteControls = new List<string>();
    }

    /// <summary>
    /// 一个联动控件支持的控制动作：本地控件、远端控件及方法名。
    /// </summary>
    public class BridgeControlSpec
    {
        public string  LocalControl;
        public string  RemoteControl;
        public string  Method;
    }

    /// <summary>
    /// AI 给出的一次"方案":
    ///   - Summary       给人看的一句话说明
    ///   - Configuration 目标配置名
    ///   - Recipe        结构化的配置描述
    ///   - PyDrivers     AI 给设备写出的 Python 驱动脚本
    /// </summary>
    public class AIProposal
    {
        public string                     Summary;
        public string                     Configuration;
        public JObject                    Recipe;    // client-side 校验用
        /// <summary>
        /// Starts empty; a proposal with no generated scripts keeps a zero-length list.
        /// </summary>
        public List<AIProposalPyDriver>   PyDrivers = new List<AIProposalPyDriver>();
    }

    public class AIProposalPyDriver
    {
        public string  Device;
        public string  Code;     // 完整 .py 脚本
    }

    public enum SubscriptionState
    {
        Unknown = 0,
        Trial = 1,
        Paid = 2,
        /// <summary>
        /// Subscription is an alias of Paid, so the two compare equal, and the Subscription getter
        /// only ever returns Paid.
        /// </summary>
        Subscription = Paid,   // the WPF front end's name for Paid
    }

    public enum TrialBlockReason
    {
        None = 0,
        Expired = 1,
        OfflineTooLong = 2,
        Reverify = 3,
        PrivateKeyMismatch = 4,   // named by the WPF front end's dialog; TrialGate keeps no signed ticket and never gives it
    }

    /// <summary>
    /// 试用版机器锁 + 本机时钟回拨拦截 + 订阅分类，全部存在 HKLM\SOFTWARE\PelsaTor\CloudCore\Trial。
    /// 这里显式只走 Registry.LocalMachine.OpenSubKey/CreateSubKey(path)。
    /// </summary>
    public static class TrialGate
    {
        const string RegBase = @"SOFTWARE\PelsaTor\CloudCore";
        const string TrialPath = @"SOFTWARE\PelsaTor\CloudCore\Trial";

        // 离线宽限：试用版 7 天，时间限制订阅给更久，避免一断网就锁死。
        public const int OfflineGraceDays     = 7;
        public const int PaidOfflineGraceDays = 365;   // 时间限制订阅的离线宽限（最长一年）
        /// <summary>
        /// Equals one day in seconds; OnSuccessfulRequest also uses it as the day length when
        /// turning days left into an expiry time.
        /// </summary>
        const long ClockSkewToleranceSec = 86400;      // 1 day tolerance for legit NTP drift

        static long ReadLong(string name)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(TrialPath))
                {
                    if (k == null) return 0;
                    // Values are stored as strings, so a value of another registry type, or text
                    // that does not parse, reads as 0, the same as a missing key.
                    return long.TryParse(k.GetValue(name) as string, out long v) ? v : 0;
                }
            }
            catch { return 0; }
        }

        static void WriteLong(string name, long value)
        {
            try
            {
                // CreateSubKey opens or creates the Trial key, so the first write also creates the
                // key.
                using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(TrialPath))
                    k?.SetValue(name, value.ToString());
            }
            catch { /* 万一写不了也不要把整个流程挂掉 */ }
        }

        static string ReadString(string name)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(TrialPath))
                    return k?.GetValue(name) as string ?? "";
            }
            catch { return ""; }
        }

        static void WriteString(string name, string value)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(TrialPath))
                    k?.SetValue(name, value ?? "");
            }
            catch { }
        }

        public static SubscriptionState Subscription
        {
            get
            {
                string s = ReadString("Subscription");
                // The match ignores case, and any other text, including the empty string written
                // for Unknown, reads back as Unknown.
                if (string.Equals(s, "Trial", StringComparison.OrdinalIgnoreCase)) return SubscriptionState.Trial;
                if (string.Equals(s, "Paid", StringComparison.OrdinalIgnoreCase))  return SubscriptionState.Paid;
                return SubscriptionState.Unknown;
            }
            // Unknown is written as an empty string, which the getter maps back to Unknown.
            private set => WriteString("Subscription",
                value == SubscriptionState.Paid ? "Paid" :
                value == SubscriptionState.Trial ? "Trial" : "");
        }

        public static long ExpiryUnix      { get => ReadLong("ExpiryUnix");      private set => WriteLong("ExpiryUnix", value); }
        public static long LastSeenUtc     { get => ReadLong("LastSeenUtc");     private set => WriteLong("LastSeenUtc", value); }
        public static long RegisteredAtUtc { get => ReadLong("RegisteredAtUtc"); private set => WriteLong("RegisteredAtUtc", value); }
        public static bool Expired         { get => ReadLong("Expired") != 0;     private set => WriteLong("Expired", value ? 1 : 0); }
        // False = 永久订阅, 离线宽限跳过; True = 固定时间订阅, 保留离线宽限。
        public static bool IsTimeLimitedSubscription  { get => ReadLong("IsTimeLimitedSubscription") != 0; private set => WriteLong("IsTimeLimitedSubscription", value ? 1 : 0); }

        static long NowUnix => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>试用版创建/恢复时调用；没有到期时间就默认 90 天。</summary>
        public static void OnTrialRegistered(long expiryUnix)
        {
            long now = NowUnix;
            // A non-positive expiry falls back to 90 days, for example now + 7,776,000 seconds.
            ExpiryUnix      = expiryUnix > 0 ? expiryUnix : (now + 90L * 86400);
            RegisteredAtUtc = now;
            LastSeenUtc     = now;
            Expired         = false;
            Subscription    = SubscriptionState.Trial;
            IsTimeLimitedSubscription = false;
        }

        /// <summary>一次请求成功之后调用。trialDaysLeft 有值代表试用态，否则是付费订阅。</summary>
        public static void OnSuccessfulRequest(int? trialDaysLeft, int? subscriptionDaysLeft = null)
        {
            long now = NowUnix;
            long last = LastSeenUtc;
            // LastSeenUtc only moves forward, so a clock set back cannot lower the stored
            // last-seen time.
            LastSeenUtc = now > last ? now : last;
            if (trialDaysLeft != null)
            {
                // For example, trialDaysLeft = 5 gives now + 432,000; a negative count sets an
                // expiry already in the past.
                ExpiryUnix      = now + trialDaysLeft.Value * ClockSkewToleranceSec;
                Subscription    = SubscriptionState.Trial;
                IsTimeLimitedSubscription = false;   // 试用态不存在时间限制一说
            }
            else
            {
                // The paid branch leaves ExpiryUnix and the Expired flag untouched.
                Subscription = SubscriptionState.Paid;
                IsTimeLimitedSubscription = subscriptionDaysLeft != null;   // null=永久订阅
            }
        }

        /// <summary>显式置到期标志，并把状态恢复到 Trial。</summary>
        public static void MarkExpired()
        {
            // The flag survives later successful requests and is cleared only by OnTrialRegistered
            // or DebugOverride.
            Expired = true;
            // After this, ComputeBlockReason takes the trial branch and returns Expired, or
            // Reverify if last-seen or expiry is unset.
            Subscription = SubscriptionState.Trial;
        }

        public static TrialBlockReason ComputeBlockReason()
        {
            string oemKey = "";
            try { oemKey = (BasicTool.RegistryForm.GetValue(RegBase, "GroupKey") ?? "").Trim(); } catch { }
            // A GroupKey that is missing, whitespace-only, or throws when read switches the whole
            // gate off.
            if (string.IsNullOrEmpty(oemKey)) return TrialBlockReason.None;

            var sub = Subscription;
            long now  = NowUnix;
            long last = LastSeenUtc;

            // 付费订阅：不受"离线 7 天"影响。
            if (sub == SubscriptionState.Paid)
            {
                // A paid state with no last-seen time forces a new online check, even for a
                // permanent subscription.
                if (last <= 0) return TrialBlockReason.Reverify;
                if (!IsTimeLimitedSubscription) return TrialBlockReason.None;   // 永久订阅：不触发回拨/离线锁
                // A clock more than one day behind last-seen counts as no time passed; for
                // example, last = 1,000,000 and now = 900,000 gives effNow = last.
                long effNow = now < last - ClockSkewToleranceSec ? last : now;
                // The limit is 365 × 86400 = 31,536,000 seconds since the last successful request.
                return effNow - last > PaidOfflineGraceDays * 86400L
                    ? TrialBlockReason.OfflineTooLong : TrialBlockReason.None;
            }

            // 试用：状态未知时要求重新联机验证。
            long expiry = ExpiryUnix;
            long seen   = last;
            // An Unknown state, including after DebugClearAll, and a trial with no last-seen or
            // expiry time all come back as Reverify.
            if (sub != SubscriptionState.Trial || seen <= 0 || expiry <= 0) return TrialBlockReason.Reverify;
            if (Expired)        return TrialBlockReason.Expired;
            long effNowT = now;
            // Expiry is compared with the raw clock, so setting the clock back can delay this
            // check.
            if (effNowT >= expiry) return TrialBlockReason.Expired;
            // The grace period is 604,800 seconds; for example, seen = 1,000,000 and now =
            // 1,700,000 gives 700,000, which is OfflineTooLong.
            if ((effNowT < seen - ClockSkewToleranceSec ? seen : effNowT) - seen > OfflineGraceDays * 86400L)
                return TrialBlockReason.OfflineTooLong;
            return TrialBlockReason.None;
        }

        /// <summary>诊断面板读取当前值。</summary>
        public static (SubscriptionState sub, long expiryUnix, long lastSeenUtc, long registeredAtUtc, bool expired, bool timeLimited) DebugSnapshot()
            => (Subscription, ExpiryUnix, LastSeenUtc, RegisteredAtUtc, Expired, IsTimeLimitedSubscription);

        /// <summary>
        /// 诊断面板的手动覆写用。null 代表保持原值不动。
        /// </summary>
        public static void DebugOverride(
            long? expiryUnix        = null,
            long? lastSeenUtc       = null,
            long? registeredAtUtc   = null,
            bool? expired           = null,
            SubscriptionState? subscription = null,
            bool? isTimeLimitedSubscription = null)
        {
            if (expiryUnix        != null) ExpiryUnix      = expiryUnix.Value;
            if (lastSeenUtc       != null) LastSeenUtc     = lastSeenUtc.Value;
            if (registeredAtUtc   != null) RegisteredAtUtc = registeredAtUtc.Value;
            if (expired           != null) Expired         = expired.Value;
            // Setting Unknown here clears the stored text, which sends ComputeBlockReason to
            // Reverify.
            if (subscription      != null) Subscription    = subscription.Value;
            if (isTimeLimitedSubscription != null) IsTimeLimitedSubscription = isTimeLimitedSubscription.Value;
        }

        /// <summary>
        /// "清除试用记录": 删除 Trial 整棵子树, 根节点下的 GroupKey 等字段不受影响。
        /// throwOnMissingSubKey 显式传 false, key 本来就不存在时不抛异常。
        /// </summary>
        public static void DebugClearAll()
        {
            try
            {
                // The base key is opened writable because DeleteSubKeyTree needs write access on
                // the parent.
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegBase, writable: true))
                    k?.DeleteSubKeyTree("Trial", throwOnMissingSubKey: false);
            }
            catch { }
        }
    }
}
