/*
 * Stand-in for the cloud server, which is not here: `CloudServer.exe PORT [UPDATE_FOLDER]` listens on
 * http://127.0.0.1:PORT/ for what the client's M_Cloud calls.
 *  - ws /client?workspace=NAME&id=ID: a client's link. Its ToWebPage (the data table's status) and ToNoteBook
 *    go to the web pages of that workspace; LabElf (a LabElfPort's request, "to" = the other client's workspace)
 *    goes to that client with "from" set, and its LabElfReply back to "to". Anything else (AI, ...) is a
 *    subscription service here and is refused with {"forwhat":"Error"}.
 *  - ws /page?workspace=NAME: a web page. What it sends (CVDRun, CVDHold, CVDModify, CVDStop) goes to the
 *    clients of that workspace.
 *    Requests that wait for an answer carry an id ("port"); a refusal carries it back.
 *  - GET /api/running?id=ID: "True" while a linked client with that workspace id reports a recipe step, else "False".
 *  - GET /api/clients: the workspaces of the linked clients, a JSON array.
 *    Every other /api/ call (licence, trial, group code, subscription, workspace registration, requests) is
 *    refused: 403 "Error: ...".
 *  - GET /update/PATH: the file PATH under UPDATE_FOLDER (DalvaNia/Update.txt, Update.exe, DalvaNia/win64/...).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public class Server
    {
        private class Link
        {
            public WebSocket Socket;
            public string Workspace, Id;
            public bool Page;
            public JObject Status;
            public readonly SemaphoreSlim Sending = new SemaphoreSlim(1, 1);
        }

        private readonly TcpListener listener;
        private readonly string updates;
        private readonly List<Link> links = new List<Link>();
        /// <summary>Every message that passed, as "from -> to: text", for whoever runs the stand-in.</summary>
        public readonly List<string> Log = new List<string>();

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args.Length > 1 ? args[1] : null, true);
            Thread.Sleep(Timeout.Infinite);
        }

        public static Server Start(int port, string updates, bool print = false)
        {
            return new Server(port, updates, print);
        }

        private readonly bool Printed;

        private Server(int port, string updates, bool print)
        {
            this.updates = updates;
            Printed = print;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient connection = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Handle(connection));
                }
            });
        }

        private void Note(string line)
        {
            lock (Log)
                Log.Add(line);
            if (Printed)
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + line);
        }

        /// <summary>One HTTP request (Mono's HttpListener has no WebSockets: the upgrade is made here and
        /// the socket is Mono's own WebSocket.CreateFromStream, which the net48 reference assemblies lack).</summary>
        private async Task Handle(TcpClient connection)
        {
            NetworkStream stream = connection.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            string[] request = (reader.ReadLine() ?? "").Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
            if (headers.TryGetValue("Content-Length", out string length))  // read, so that closing does not reset the answer
                reader.ReadBlock(new char[int.Parse(length)], 0, int.Parse(length));
            var url = new Uri("http://127.0.0.1" + (request.Length > 1 ? request[1] : "/"));
            string path = url.AbsolutePath;
            var query = System.Web.HttpUtility.ParseQueryString(url.Query);
            try
            {
                if (headers.TryGetValue("Sec-WebSocket-Key", out string key) && (path == "/client" || path == "/page"))
                {
                    string accept = Convert.ToBase64String(System.Security.Cryptography.SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    var link = new Link { Workspace = query["workspace"] ?? "", Id = query["id"] ?? "", Page = path == "/page" };
                    link.Socket = (WebSocket)typeof(WebSocket).GetMethod("CreateFromStream", new[] { typeof(Stream), typeof(bool), typeof(string), typeof(TimeSpan) })
                        .Invoke(null, new object[] { stream, true, null, TimeSpan.FromSeconds(30) });
                    lock (links)
                        links.Add(link);
                    Note((link.Page ? "page " : "client ") + link.Workspace + " linked");
                    await Receive(link);
                    connection.Close();
                    return;
                }
                string code = "200 OK";
                byte[] body;
                if (path == "/api/running")
                {
                    lock (links)
                        body = Encoding.UTF8.GetBytes(links.Any(l => !l.Page && l.Id == query["id"] && (string)l.Status?["status"]?[0]?["Step"] is string step && step != "0") ? "True" : "False");
                }
                else if (path == "/api/clients")
                {
                    lock (links)
                        body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(links.Where(l => !l.Page).Select(l => l.Workspace).Distinct()));
                }
                else if (path.StartsWith("/update/") && updates != null && !path.Contains("..") &&
                         File.Exists(Path.Combine(updates, Uri.UnescapeDataString(path.Substring(8)))))
                    body = File.ReadAllBytes(Path.Combine(updates, Uri.UnescapeDataString(path.Substring(8))));
                else if (path.StartsWith("/api/"))
                {
                    code = "403 Forbidden";
                    body = Encoding.UTF8.GetBytes("Error: UnAuthorized (this cloud stand-in refuses licence, trial and subscription calls)");
                }
                else
                {
                    code = "404 Not Found";
                    body = Encoding.UTF8.GetBytes("Error: not found");
                }
                Note("GET " + url.PathAndQuery + " -> " + code + (body.Length < 100 ? " " + Encoding.UTF8.GetString(body) : " (" + body.Length + " bytes)"));
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(answer, 0, answer.Length);
                stream.Write(body, 0, body.Length);
            }
            catch (Exception ex)
            {
                Note(path + ": " + ex.GetBaseException().Message);
            }
            connection.Close();
        }

        private async Task Receive(Link link)
        {
            var buffer = new byte[8192];
            try
            {
                while (link.Socket.State == WebSocketState.Open)
                {
                    var message = new StringBuilder();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await link.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    } while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    Relay(link, JObject.Parse(message.ToString()));
                }
            }
            catch (Exception ex)
            {
                Note(link.Workspace + ": " + ex.Message);
            }
            lock (links)
                links.Remove(link);
            Note((link.Page ? "page " : "client ") + link.Workspace + " gone");
        }

        private void Relay(Link from, JObject message)
        {
            string forwhat = (string)message["forwhat"];
            List<Link> to;
            lock (links)
            {
                if (from.Page)
                    to = forwhat.StartsWith("CVD") ? links.Where(l => !l.Page && l.Workspace == from.Workspace).ToList() : null;
                else if (forwhat == "ToWebPage" || forwhat == "ToNoteBook")
                    to = links.Where(l => l.Page && l.Workspace == from.Workspace).ToList();
                else if (forwhat == "LabElf" || forwhat == "LabElfReply")
                    to = links.Where(l => !l.Page && l.Workspace == (string)message["to"]).Take(1).ToList();
                else
                    to = null;
            }
            if (forwhat == "ToWebPage")
                from.Status = JObject.Parse((string)message["data"]);
            if (to == null)
            {
                Note((from.Page ? "page " : "client ") + from.Workspace + ": " + forwhat + " refused");
                Send(from, new JObject { ["forwhat"] = "Error", ["port"] = message["port"], ["data"] = forwhat + " refused: this cloud stand-in has no subscription services" });
                return;
            }
            if (forwhat == "LabElf" && to.Count == 0)
            {
                Send(from, new JObject { ["forwhat"] = "LabElfReply", ["port"] = message["port"], ["data"] = JsonConvert.SerializeObject(new JObject { ["error"] = "client " + message["to"] + " is not linked" }) });
                return;
            }
            message["from"] = from.Workspace;
            foreach (Link link in to)
            {
                Note(from.Workspace + (from.Page ? " (page)" : "") + " -> " + link.Workspace + (link.Page ? " (page)" : "") + ": " + JsonConvert.SerializeObject(message));
                Send(link, message);
            }
        }

        private async void Send(Link link, JObject message)
        {
            byte[] text = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            await link.Sending.WaitAsync();
            try
            {
                await link.Socket.SendAsync(new ArraySegment<byte>(text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Note(link.Workspace + ": " + ex.Message);
            }
            finally
            {
                link.Sending.Release();
            }
        }

        public void Stop()
        {
            listener.Stop();
        }
    }
}
