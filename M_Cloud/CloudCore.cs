using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using BasicTool;
using Infos;
using Newtonsoft.Json.Linq;

namespace M_Cloud
{
    /// <summary>A client the cloud delivers messages to.</summary>
    public abstract class LabClient
    {
        public abstract void ToLabClient(JObject message);
    }

    /// <summary>
    /// Calls to the cloud server. A cloud's address is the setting named by the cloud's name, and this
    /// client's cloud is the one stored in the registry, or else the one the setting CurrentCloud names, e.g.
    /// CurrentCloud=MyCloud, MyCloud=http://127.0.0.1:8080. The group, licence, trial, workspace-registration
    /// and subscription calls are posted to CLOUD/api/NAME; their answers are the server's text ("true",
    /// "Added", "TrialWorkspaceLimit", ...), or an error text starting with "Error" when there is none. An
    /// answer may carry the group's days left (headers TrialDaysLeft, SubscriptionDaysLeft).
    /// </summary>
    public static class CloudCore
    {
        private const string RegistryPath = @"SOFTWARE\PelsaTor\CloudCore";

        public static event Action TrialDaysLeftChanged, SubscriptionDaysLeftChanged, TrialWorkspaceLimitHit, InvalidCredentialsHit, WorkspaceExistedHit;

        /// <summary>The days the cloud last said the group's trial or subscription has left; null when it has not said.</summary>
        public static int? TrialDaysLeft { get; private set; }
        public static int? SubscriptionDaysLeft { get; private set; }

        /// <summary>The Cloud of this client (the WPF front end's Stop sends to it).</summary>
        public static LabClient ActiveClient { get; internal set; }

        /// <summary>The cloud the WPF front end stored (registry value Cloud beside GroupKey), else the one CurrentCloud names.</summary>
        public static string CloudName
        {
            get
            {
                string stored = RegistryForm.GetValue(RegistryPath, "Cloud")?.Trim();
                return string.IsNullOrEmpty(stored) ? ConfigInfo.GetConfigValue("CurrentCloud") : stored;
            }
        }

        public static string CloudUrl
        {
            get { return UrlOf(CloudName); }
        }

        private static string UrlOf(string cloud)
        {
            return ConfigInfo.GetConfigValue(cloud).Trim('/');
        }

        /// <summary>The group this machine is bound to (stored by the first-run flow), "" when none.</summary>
        public static string GroupKey
        {
            get { return RegistryForm.GetValue(RegistryPath, "GroupKey") ?? ""; }
        }

        public static string GroupCode
        {
            get { return RegistryForm.GetValue(RegistryPath, "GroupCode") ?? ""; }
        }

        /// <summary>The loaded workspace's name.</summary>
        public static string Workspace
        {
            get { return Info.InfoList.TryGetValue("workspace", out string name) ? name : ""; }
        }

        /// <summary>The workspace id this client stands for on the cloud.</summary>
        internal static string WorkspaceId
        {
            get { return Info.InfoList.TryGetValue("_workspace", out string id) ? id : ""; }
        }

        /// <summary>"True" when the cloud says this workspace's machine is running, "False" if not, else an error text.</summary>
        public static async Task<string> IsLocalMachineRunning()
        {
            try
            {
                using (var client = new WebClient())
                    return (await client.DownloadStringTaskAsync(CloudUrl + "/api/running?id=" + Uri.EscapeDataString(WorkspaceId))).Trim();
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }
        }

        /// <summary>The workspaces linked to the cloud now.</summary>
        public static async Task<List<string>> GetOnlineClientsAsync()
        {
            using (var client = new WebClient())
                return JArray.Parse(await client.DownloadStringTaskAsync(CloudUrl + "/api/clients")).ToObject<List<string>>();
        }

        /// <summary>Posts a call with its fields (name, value, ...) to a cloud; its answer, or an error text.</summary>
        private static async Task<string> CallAsync(string cloud, string call, params string[] fields)
        {
            try
            {
                if (UrlOf(cloud) == "")
                    throw new InvalidOperationException("no cloud is set (" + cloud + ")");
                var form = new NameValueCollection();
                for (int i = 0; i < fields.Length; i += 2)
                    form.Add(fields[i], fields[i + 1] ?? "");
                using (var client = new WebClient())
                {
                    string answer = Encoding.UTF8.GetString(await client.UploadValuesTaskAsync(UrlOf(cloud) + "/api/" + call, form)).Trim();
                    if (int.TryParse(client.ResponseHeaders["TrialDaysLeft"], out int trial) && trial != TrialDaysLeft)
                    {
                        TrialDaysLeft = trial;
                        TrialDaysLeftChanged?.Invoke();
                    }
                    if (int.TryParse(client.ResponseHeaders["SubscriptionDaysLeft"], out int subscription) && subscription != SubscriptionDaysLeft)
                    {
                        SubscriptionDaysLeft = subscription;
                        SubscriptionDaysLeftChanged?.Invoke();
                    }
                    return answer;
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                    return reader.ReadToEnd().Trim();
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Checks the group's key and code: "true", or what is wrong ("Unknown GroupKey", "BadGroupCode",
        /// "TrialExpired", "TrialWorkspaceLimit", ...). A "true" is a successful request for TrialGate; a
        /// limit or bad credentials are told by TrialWorkspaceLimitHit and InvalidCredentialsHit.
        /// </summary>
        public static async Task<string> ValidateGroupCodeAsync(string cloud, string groupKey, string groupCodeMd5)
        {
            string answer = await CallAsync(cloud, "validate", "GroupKey", groupKey, "GroupCode", groupCodeMd5);
            if (answer == "true")
                TrialGate.OnSuccessfulRequest(TrialDaysLeft, SubscriptionDaysLeft);
            else if (answer.Contains("TrialExpired"))
                TrialGate.MarkExpired();
            else if (answer.Contains("TrialWorkspaceLimit"))
                TrialWorkspaceLimitHit?.Invoke();
            else if (answer.Contains("Unknown GroupKey") || answer.Contains("BadGroupCode"))
                InvalidCredentialsHit?.Invoke();
            return answer;
        }

        /// <summary>Who holds the workspace name in the group, "" when it is free or the cloud did not say.</summary>
        public static async Task<string> CheckWorkspaceNameAsync(string cloud, string groupKey, string groupCodeMd5, string name, string workspaceId)
        {
            string answer = await CallAsync(cloud, "workspacename", "GroupKey", groupKey, "GroupCode", groupCodeMd5, "Workspace", name, "Id", workspaceId);
            return CloudInError(answer) ? "" : answer;
        }

        /// <summary>True when the cloud says the group's trial is at its workspace limit.</summary>
        public static async Task<bool> IsTrialOverWorkspaceLimitAsync(string cloud, string groupKey, string groupCodeMd5)
        {
            return await CallAsync(cloud, "triallimit", "GroupKey", groupKey, "GroupCode", groupCodeMd5) == "true";
        }

        /// <summary>Registers a workspace in the group: "Added", "Updated", "existed" (told by WorkspaceExistedHit) or "TrialWorkspaceLimit".</summary>
        public static async Task<string> RegisterWorkspaceAsync(string cloud, string groupKey, string groupCodeMd5, string name, string workspaceId, string privilege)
        {
            string answer = await CallAsync(cloud, "registerworkspace", "GroupKey", groupKey, "GroupCode", groupCodeMd5, "Workspace", name, "Id", workspaceId, "Privilege", privilege);
            if (answer.Contains("existed"))
                WorkspaceExistedHit?.Invoke();
            return answer;
        }

        /// <summary>Registers a trial group: {"ok", "TrialDays", "ExpiryUnix"}, or what is wrong (GroupKeyTaken, BadEmail, ...).</summary>
        public static Task<string> RegisterTrialAsync(string cloud, string groupKey, string groupCode, string name, string email, string organisation)
        {
            return CallAsync(cloud, "registertrial", "GroupKey", groupKey, "GroupCode", groupCode, "Name", name, "Email", email, "Org", organisation);
        }

        /// <summary>A request of this workspace to its cloud (mode "post", a JSON body, a service such as "ai").</summary>
        public static Task<string> CloudRequestAsync(string mode, string body, string target = null)
        {
            return CallAsync(CloudName, "request", "Mode", mode, "Body", body, "Target", target, "Id", WorkspaceId, "GroupKey", GroupKey, "GroupCode", GroupCode);
        }

        /// <summary>True for an answer that is no answer: empty, or an error text.</summary>
        public static bool CloudInError(string response)
        {
            return string.IsNullOrEmpty(response) || response.StartsWith("Error");
        }
    }
}
