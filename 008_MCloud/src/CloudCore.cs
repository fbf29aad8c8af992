using System;
using System.Net;
using System.Threading.Tasks;
using BasicTool;
using Infos;

namespace M_Cloud
{
    /// <summary>
    /// Calls to the cloud server. Its address is the setting named by the setting CurrentCloud
    /// (as the update check reads it), e.g. CurrentCloud=MyCloud, MyCloud=http://127.0.0.1:8080.
    /// </summary>
    public static class CloudCore
    {
        public static string CloudUrl
        {
            get { return ConfigInfo.GetConfigValue(ConfigInfo.GetConfigValue("CurrentCloud")).Trim('/'); }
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

        /// <summary>True for an answer that is no answer: empty, or an error text.</summary>
        public static bool CloudInError(string response)
        {
            return string.IsNullOrEmpty(response) || response.StartsWith("Error");
        }
    }
}
