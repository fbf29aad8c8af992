using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Devices;
using Form_com;
using Infos;
using Interface;
using M_DataTable;
using M_NoteBook;
using Newtonsoft.Json.Linq;
using PortWrapper;

namespace M_Cloud
{
    /// <summary>
    /// The client's link to the cloud: the Cloud button links this workspace to the server of
    /// CloudCore (a WebSocket, messages {"forwhat", "data"}) and unlinks it. While linked, what
    /// the data table and the notebook upload goes there (ToWebPage, ToNoteBook), the log
    /// window's AI questions go there (AI), and recipe commands from web pages (CVDRun, CVDHold,
    /// CVDModify, CVDStop) come back into the data table; answers and refusals go to the log.
    /// A workspace with IsOnline True links when it loads. A LabElfPort reaches another client
    /// through the link: its writes go as LabElf requests {"device","control"[,"value"]}, which
    /// that client answers from its own devices (CrossCtrl sets, CrossRef reads) in a LabElfReply;
    /// a request {"devices":null} is answered with that client's devices and controls. The AI tab's
    /// conversations go as AI requests, and its edits are written into the workspace file.
    /// </summary>
    public partial class Cloud : LabClient
    {
        private readonly MainForm1 MainForm;
        private readonly DataTableButton DataTable;
        private ClientWebSocket socket;
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        public ToolStripItem CloudButton = new ToolStripButton("Cloud");
        public ConfigFileForm ConfigFileForm;
        /// <summary>What waits for an answer (a LabElfPort, a request), by the "port" id its messages carry.</summary>
        private static readonly ConcurrentDictionary<string, Action<JObject>> Replies = new ConcurrentDictionary<string, Action<JObject>>();

        public Cloud(MainForm1 mainForm, DataTableButton dataTable, NoteBook noteBook) : this(mainForm, new object[] { dataTable, noteBook })
        {
        }

        public Cloud(MainForm1 mainForm, object[] modules)
        {
            MainForm = mainForm;
            foreach (object module in modules)
            {
                if (module is DataTableButton dataTable)
                {
                    DataTable = dataTable;
                    dataTable.UploadData += Upload;
                }
                if (module is NoteBook noteBook)
                {
                    noteBook.UploadData += Upload;
                    noteBook.ShowMsg += mainForm.ShowMsg;
                }
            }
            CloudButton.Click += (sender, e) => ShowForm();
            LabElfPort.Connect = ConnectLabElfPort;
            CloudCore.ActiveClient = this;
            LinkIfOnline();
        }

        /// <summary>The Cloud button: links this workspace, or unlinks it when linked.</summary>
        public void ShowForm()
        {
            if (IsLinked)
                Unlink();
            else
                Link();
        }

        /// <summary>Opens the cloud's web page of this workspace in the browser.</summary>
        public Task OpenWebUI()
        {
            return Task.Run(() =>
            {
                try
                {
                    if (CloudCore.CloudUrl == "")
                        throw new InvalidOperationException("no cloud is set (CurrentCloud)");
                    System.Diagnostics.Process.Start(CloudCore.CloudUrl + "/?workspace=" + Uri.EscapeDataString(CloudCore.Workspace));
                }
                catch (Exception ex)
                {
                    MainForm.ShowMsg("Cloud WebUI: " + ex.Message);
                }
            });
        }

        private void LinkIfOnline()
        {
            if (Info.InfoList.TryGetValue("isonline", out string online) && online.ToLower() == "true")
                Link();
        }

        private Action<object> ConnectLabElfPort(LabElfPort port)
        {
            if (!IsLinked)
                throw new InvalidOperationException("the cloud is not linked, so " + port.clientName + " cannot be reached");
            string id = Guid.NewGuid().ToString("N");
            Replies[id] = reply => port.Deliver(reply["data"]?.ToString() ?? "");
            return data => Send(new JObject
            {
                ["forwhat"] = "LabElf",
                ["to"] = port.clientName,
                ["user"] = port.user,
                ["port"] = id,
                ["data"] = data is byte[] bytes ? Encoding.UTF8.GetString(bytes) : data.ToString()
            });
        }

        /// <summary>Another client's LabElfPort request, answered from this client's devices.</summary>
        private void AnswerLabElf(JObject received)
        {
            var reply = new JObject { ["forwhat"] = "LabElfReply", ["to"] = received["from"], ["port"] = received["port"] };
            JObject request = null;
            try
            {
                request = JObject.Parse(received["data"].ToString());
                if (request.ContainsKey("devices"))
                    request["devices"] = JToken.FromObject(DeviceList());
                else
                    AnswerControl(request);
            }
            catch (Exception ex)
            {
                request = request ?? new JObject();
                request["error"] = ex.Message;
            }
            reply["data"] = Newtonsoft.Json.JsonConvert.SerializeObject(request);
            Send(reply);
        }

        private static void AnswerControl(JObject request)
        {
            string device = request["device"].ToString(), control = request["control"].ToString();
            Port port = Port.PortList[Info.Device_Port_Index[device][0]];
            if (request["value"] != null)
                port.CrossCtrl(device, control, request["value"].ToString());
            else
                request["value"] = port.CrossRef(device, control) is object value ? JToken.FromObject(value) : JValue.CreateNull();
        }

        /// <summary>This client's devices, each on its own (first) port, with their read and write controls.</summary>
        private static List<RemoteDeviceInfo> DeviceList()
        {
            var devices = new List<RemoteDeviceInfo>();
            foreach (Port port in Port.PortList.Values)
                foreach (KeyValuePair<string, Device> device in port.DeviceList)
                    if (Info.Device_Port_Index[device.Key][0] == port.PortName)
                        devices.Add(new RemoteDeviceInfo { Name = device.Key, Port = port.PortName, ReadControls = device.Value.ReadControlList, WriteControls = device.Value.WriteControlList });
            return devices;
        }

        public bool IsLinked
        {
            get { return socket != null && socket.State == WebSocketState.Open; }
        }

        public void AIstart(string text)
        {
            if (IsLinked)
                Upload("AI", text);
            else
                MainForm.ShowMsg("Cloud AI: the cloud is not linked");
        }

        /// <summary>The workspace changed: a link made for the old one is dropped, and one made for the new one if it is online.</summary>
        public void Reset()
        {
            Unlink();
            LinkIfOnline();
        }

        private async void Link()
        {
            try
            {
                string url = CloudCore.CloudUrl;
                if (url == "")
                    throw new InvalidOperationException("no cloud is set (CurrentCloud)");
                var linking = new ClientWebSocket();
                await linking.ConnectAsync(new Uri("ws" + url.Substring(url.IndexOf(':')) + "/client?workspace=" +
                    Uri.EscapeDataString(Info.InfoList["workspace"]) + "&id=" + Uri.EscapeDataString(CloudCore.WorkspaceId)), CancellationToken.None);
                socket = linking;
                CloudButton.BackColor = System.Drawing.Color.LightGreen;
                _ = Task.Run(() => Receive(linking));
            }
            catch (Exception ex)
            {
                MainForm.ShowMsg("Cloud: " + ex.Message);
            }
        }

        private void Unlink()
        {
            ClientWebSocket linked = socket;
            socket = null;
            CloudButton.BackColor = System.Drawing.SystemColors.Control;
            try
            {
                linked?.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000);
            }
            catch (AggregateException) { }
            linked?.Dispose();
        }

        private async Task Receive(ClientWebSocket linked)
        {
            var buffer = new byte[8192];
            try
            {
                while (linked.State == WebSocketState.Open)
                {
                    var message = new StringBuilder();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await linked.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    } while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    ToLabClient(JObject.Parse(message.ToString()));
                }
            }
            catch (Exception ex)
            {
                if (socket == linked)
                    MainForm.ShowMsg("Cloud: " + ex.Message);
            }
            if (socket == linked)
                MainForm.Invoke(new Action(Unlink));
        }

        /// <summary>A message to this client, as the cloud delivers it (the WPF front end's Stop sends its CVDStop here).</summary>
        public override void ToLabClient(JObject received)
        {
            string forwhat = received["forwhat"].ToString();
            string data = received["data"]?.ToString() ?? "";
            if (forwhat.StartsWith("CVD"))
                MainForm.Invoke(new Action(() => DataTable.TextHandler(forwhat, data)));
            else if (forwhat == "LabElf")
                _ = Task.Run(() => AnswerLabElf(received));
            else if (received["port"] != null && Replies.TryGetValue(received["port"].ToString(), out Action<JObject> reply))
                reply(received);
            else
                MainForm.ShowMsg("Cloud " + forwhat + ": " + data);
        }

        /// <summary>Sends a request over the link and waits for the answer that carries its id back.</summary>
        private async Task<JObject> RequestAsync(JObject request, int timeoutMs)
        {
            if (!IsLinked)
                throw new InvalidOperationException("the cloud is not linked");
            string id = Guid.NewGuid().ToString("N");
            var answer = new TaskCompletionSource<JObject>();
            Replies[id] = reply => answer.TrySetResult(reply);
            request["port"] = id;
            try
            {
                Send(request);
                if (await Task.WhenAny(answer.Task, Task.Delay(timeoutMs)) != answer.Task)
                    throw new TimeoutException("no answer from the cloud in " + timeoutMs + " ms");
                return answer.Task.Result;
            }
            finally
            {
                Replies.TryRemove(id, out _);
            }
        }

        /// <summary>The devices and controls of the client whose workspace is target, asked over the link as a LabElfPort asks.</summary>
        public async Task<List<RemoteDeviceInfo>> DiscoverRemoteDevicesAsync(string target, int timeoutMs)
        {
            JObject reply = await RequestAsync(new JObject { ["forwhat"] = "LabElf", ["to"] = target, ["data"] = "{\"devices\":null}" }, timeoutMs);
            JObject answer = JObject.Parse(reply["data"].ToString());
            if (answer["error"] != null)
                throw new InvalidOperationException(answer["error"].ToString());
            return answer["devices"].ToObject<List<RemoteDeviceInfo>>();
        }

        /// <summary>
        /// The AI tab's question: the conversation so far ({role, text}), the model profile, the asker's role and
        /// attachments go as an AI request; the answer is {status, text, questions, proposal, actions}.
        /// </summary>
        public async Task<AIConversationResult> AIstartConversation(JArray conversation, string profile, string role, JArray attachments)
        {
            try
            {
                JObject reply = await RequestAsync(new JObject
                {
                    ["forwhat"] = "AI",
                    ["data"] = new JObject { ["conversation"] = conversation, ["profile"] = profile, ["role"] = role, ["attachments"] = attachments }.ToString()
                }, 120000);
                string data = reply["data"]?.ToString() ?? "";
                if ((string)reply["forwhat"] != "AI")
                    throw new InvalidOperationException(data);
                AIConversationResult result = JObject.Parse(data).ToObject<AIConversationResult>();
                result.RawJson = data;
                return result;
            }
            catch (Exception ex)
            {
                return new AIConversationResult { Status = "error", Error = "Cloud AI: " + ex.Message };
            }
        }

        private void Upload(string forwhat, string text)
        {
            if (forwhat == "ToNoteBook")
                ToNoteBook(text);
            else
                Send(new JObject { ["forwhat"] = forwhat, ["data"] = text });
        }

        /// <summary>The data table's notes and the notebook's pages (JSON: notesection, notetitle, note, ...): to the cloud.</summary>
        private void ToNoteBook(string text)
        {
            if (text.Contains("\"notetable\""))  // a note to the web notebook (the signed-in account)
                _ = OneNoteWR.WebOneNote.WritePage(JObject.Parse(text), MainForm.ShowMsg);
            Send(new JObject { ["forwhat"] = "ToNoteBook", ["data"] = text });
        }

        private async void Send(JObject json)
        {
            ClientWebSocket linked = socket;
            if (linked == null)
                return;
            byte[] message = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(json));
            await sending.WaitAsync();
            try
            {
                await linked.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                MainForm.ShowMsg("Cloud upload: " + ex.Message);
            }
            finally
            {
                sending.Release();
            }
        }
    }
}
