/*
 * Plain settings holder: a panel root folder, a cloud login address and two caller-supplied async
 * callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading.Tasks;
using M_DataTable;
using BasicTool;
using Newtonsoft.Json;

using Newtonsoft.Json.Linq;


namespace M_Cloud
{
    /// <summary>
    /// Every field starts null until assigned, and nothing here checks them.
    /// </summary>
    public class PanelHostingConfig
    {
        /// <summary>面板文件根目录.</summary>
        public string Workspace;

        /// <summary>校验 panel token：返回 panelInfo。</summary>
        public Func<string, Task<JObject>> ValidatePanelToken;

        /// <summary>获取网页内容作为面板响应。</summary>
        public Func<Task<string>> GetWebpageLoad;

        /// <summary>云端登录页。</summary>
        public string CloudLoginUrl;
    }
}
