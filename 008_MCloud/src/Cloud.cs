using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Form_com;
using Infos;
using M_DataTable;
using M_NoteBook;
using Newtonsoft.Json.Linq;

namespace M_Cloud
{
    /// <summary>
    /// The client's link to the cloud: the Cloud button links this workspace to the server of
    /// CloudCore (a WebSocket, messages {"forwhat", "data"}) and unlinks it. While linked, what
    /// the data table and the notebook upload goes there (ToWebPage, ToNoteBook), the log
    /// window's AI questions go there (AI), and recipe commands from web pages (CVDRun, CVDHold,
    /// CVDModify, CVDStop) come back into the data table; answers and refusals go to the log.
    /// </summary>
    public class Cloud
    {
        private readonly MainForm1 MainForm;
        private readonly DataTableButton DataTable;
        private ClientWebSocket socket;
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        public ToolStripItem CloudButton = new ToolStripButton("Cloud");
        public ConfigFileForm ConfigFileForm;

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
            CloudButton.Click += (sender, e) =>
            {
                if (IsLinked)
                    Unlink();
                else
                    Link();
            };
        }

        public bool IsLinked
        {
            get { return socket != null && socket.State == WebSocketState.Open; }
        }

        public void AIstart(string text)
        {
            Upload("AI", text);
        }

        /// <summary>The workspace changed: a link made for the old one is dropped.</summary>
        public void Reset()
        {
            Unlink();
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
                    JObject received = JObject.Parse(message.ToString());
                    string forwhat = received["forwhat"].ToString();
                    string data = received["data"]?.ToString() ?? "";
                    if (forwhat.StartsWith("CVD"))
                        MainForm.Invoke(new Action(() => DataTable.TextHandler(forwhat, data)));
                    else
                        MainForm.ShowMsg("Cloud " + forwhat + ": " + data);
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

        private async void Upload(string forwhat, string text)
        {
            if (forwhat == "ToNoteBook" && text.Contains("\"notetable\""))  // a note to the web notebook (the signed-in account)
                _ = OneNoteWR.WebOneNote.WritePage(JObject.Parse(text), MainForm.ShowMsg);
            ClientWebSocket linked = socket;
            if (linked == null)
                return;
            byte[] message = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new JObject { ["forwhat"] = forwhat, ["data"] = text }));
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
