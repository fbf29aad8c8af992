/*
 * Tests the client's cloud module against a local CloudServer that each test instance starts on a
 * free port, with the config key CurrentCloud naming the entry that holds its URL. Linked starts a
 * client, clicks its Cloud button and waits for IsLinked. Page connects a websocket as a web page
 * of one workspace, and a background thread queues every text message it receives. LastStatus
 * pulls the newest ToWebPage status out of that queue. StartOther launches a second client as its
 * own mono process with its own config directory and returns only once the server has seen it link
 * and its page reports open ports; every test closes its clients and kills that process in
 * finally.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BasicTool;
using Infos;
using Instruments;
using M_Cloud;
using Newtonsoft.Json.Linq;
using PortWrapper;
using Xunit;

namespace DalvaNia.Tests
{
    /// <summary>The client's cloud module against the cloud stand-in (stubs/CloudServer), linked by its Cloud button or IsOnline.</summary>
    public class CloudTests : ClientFixture
    {
        /// <summary>
        /// Field initializers run before the constructor, so the port is fixed before the server
        /// starts on it; xUnit builds a new instance per test, so each test gets its own server and
        /// port.
        /// </summary>
        private readonly int cloudPort = Workspace.FreePort();
        private readonly CloudServer.Server cloud;

        public CloudTests()
        {
            cloud = CloudServer.Server.Start(cloudPort, null);
            // CurrentCloud holds a key, not a URL: the client looks up "TestCloud", whose value is
            // this server's address with a trailing slash.
            ConfigInfo.SetConfigValue("CurrentCloud", "TestCloud");
            ConfigInfo.SetConfigValue("TestCloud", "http://127.0.0.1:" + cloudPort + "/");
        }

        /// <summary>
        /// base.Dispose runs before cloud.Stop, so the fixture's own cleanup happens while the
        /// server is still listening.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            cloud.Stop();
        }

        private Client Linked()
        {
            Client client = Start();
            // Pressing the button is what starts the link; without it, IsLinked is never awaited
            // successfully for a workspace that is not online.
            Field<Cloud>(client, "Cloud").CloudButton.PerformClick();
            Until(() => Field<Cloud>(client, "Cloud").IsLinked, "the link");
            return client;
        }

        /// <summary>A web page of the workspace: what it receives is queued.</summary>
        private ClientWebSocket Page(string workspace, ConcurrentQueue<JObject> received)
        {
            // The workspace query parameter decides which client's messages this socket is sent.
            var page = new ClientWebSocket();
            page.ConnectAsync(new Uri("ws://127.0.0.1:" + cloudPort + "/page?workspace=" + workspace), CancellationToken.None).Wait();
            // The reader is a background thread so that it cannot keep the test process alive, and
            // its loop ends once the socket leaves the Open state.
            new Thread(() =>
            {
                var buffer = new byte[65536];
                while (page.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = page.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                    // Only text frames are queued; binary and close frames are dropped without
                    // parsing.
                    if (result.MessageType == WebSocketMessageType.Text)
                        received.Enqueue(JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count)));
                }
            }) { IsBackground = true }.Start();
            // The caller owns the socket and must dispose it, which also lets the reader loop end.
            return page;
        }

        /// <summary>
        /// Scans the whole queue for the newest ToWebPage message and parses its "data" field a
        /// second time, since that field is JSON carried as a string; for example
        /// {"forwhat":"ToWebPage","data":"{\"status\":[…],\"data\":[…]}"} yields the inner object
        /// with its status and data arrays. Returns null while no such message has arrived, which
        /// is why callers use ?.
        /// </summary>
        private static JObject LastStatus(ConcurrentQueue<JObject> received)
        {
            JObject last = received.LastOrDefault(m => (string)m["forwhat"] == "ToWebPage");
            return last == null ? null : JObject.Parse((string)last["data"]);
        }

        [Fact]
        public void WebPageSeesTheStatusAndRunsARecipe()
        {
            Client client = Linked();
            var received = new ConcurrentQueue<JObject>();
            ClientWebSocket page = Page(name, received);
            try
            {
                // Before Run, the status row reports Port as the string "False" and the MFC
                // reading as an empty string.
                Until(() => (string)LastStatus(received)?["status"][0]["Port"] == "False", "the status of closed ports");
                Assert.Equal("", (string)LastStatus(received)["data"][0]["MFC_flow"]);

                client.RunButton.PerformClick();
                // Both conditions are required: the board port open and the Stop button enabled
                // mean the run has really started.
                Until(() => Port.PortList["Board"].IsOpen && client.StopButton.Enabled, "the ports to open");
                var watch = Stopwatch.StartNew();
                // Lets at least 1.5 s of wall time pass after the ports open, for the table's
                // clock, before the recipe arrives.
                Until(() => watch.ElapsedMilliseconds > 1500, "the table's clock");
                // One table row (0 min 30 s, MFC_flow 10, MFC_onoff ON) plus a run name and step
                // "0"; every value is sent as a string.
                string recipe = new JObject
                {
                    ["table"] = new JArray(new JObject { ["min"] = "0", ["second"] = "30", ["MFC_flow"] = "10", ["MFC_onoff"] = "ON" }),
                    ["runname"] = "fromweb", ["step"] = "0"
                }.ToString();
                // The recipe goes as a string inside a CVDRun envelope, the same nesting the page
                // receives in ToWebPage messages.
                page.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(new JObject { ["forwhat"] = "CVDRun", ["data"] = recipe }.ToString())),
                               WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                Until(() => board.Received.Contains("pwm 9 width 5000") && client.IsRunning, "the recipe in the data table");
                // The page must show the run name, Step "1" although the recipe was sent with step
                // "0", and Port "True", all in the same status row.
                Until(() => LastStatus(received)?["status"][0] is JToken s && (string)s["runname"] == "fromweb" && (string)s["Step"] == "1" && (string)s["Port"] == "True", "the run on the page");
                Until(() => (string)LastStatus(received)["data"][0]["MFC_flow"] == "10.19", "the reading on the page");
                // Stops the run by handing CVDStop to the data table button's text handler
                // directly rather than through the page.
                Field<M_DataTable.DataTableButton>(client, "DataTableButton").TextHandler("CVDStop", "All");
                Until(() => !client.IsRunning, "the recipe to stop");
            }
            finally
            {
                // The page is disposed before the client closes.
                page.Dispose();
                Close(client);
            }
        }

        [Fact]
        public void RefusedCloudCallIsReported()
        {
            Client client = Linked();
            try
            {
                // The log form exists before it is shown; the toolbar click only opens it.
                var log = Field<Form_com.LogForm>(client, "Log");
                Field<ToolStripButton>(client, "toolStripButton_Log").PerformClick();
                // Single fails the test unless exactly one button is titled AI.
                log.Controls.OfType<Button>().Single(b => b.Text == "AI").PerformClick();
                // The server refuses AI calls, and the module writes the refusal to the log with
                // the prefix Cloud Error.
                Until(() => log.LogText.Text.Contains("Cloud Error: AI refused"), "the refusal in the log");
            }
            finally
            {
                Close(client);
            }
        }

        /// <summary>
        /// Client B, a `mono DalvaNia.exe` of its own with the workspace other (the example's, online) and the flow
        /// controller on otherBoard, linked and running its ports (the restart status Port=True).
        /// </summary>
        private Process StartOther(string other, PinBoard otherBoard)
        {
            int boardPort = Workspace.FreePort();
            // Client B gets its own pin board behind its own TCP server, so set points it receives
            // can be checked apart from this client's board.
            Servers.Tcp(otherBoard, boardPort);
            string otherWorkspace = Path.Combine(Sandbox.Root, other + ".xml");
            // Four plain text replacements on the example workspace: its name, online on, the
            // board's TCP port, and Enable turned off in the block with read/write intervals
            // 50/50/1000. Each one matches only the exact text, including the newline and
            // six-space indentation, and a non-matching replacement leaves the file as it was.
            File.WriteAllText(otherWorkspace, File.ReadAllText(Path.Combine(Sandbox.Output, "Example", "DemoLab.xml"))
                .Replace("<Workspace>DemoLab</Workspace>", "<Workspace>" + other + "</Workspace>").Replace("<IsOnline>False</IsOnline>", "<IsOnline>True</IsOnline>")
                .Replace("<Port>5020</Port>", "<Port>" + boardPort + "</Port>").Replace("<Enable>True</Enable>\n      <Interval_read_min>50</Interval_read_min>\n      <Interval_write_min>50</Interval_write_min>\n      <Interval_read>1000</Interval_read>", "<Enable>False</Enable>\n      <Interval_read_min>50</Interval_read_min>\n      <Interval_write_min>50</Interval_write_min>\n      <Interval_read>1000</Interval_read>"));
            // While XDG_CONFIG_HOME points at B's directory, the settings written below land in
            // B's config rather than this process's; the test's own value is restored right after.
            string otherConfig = Path.Combine(Sandbox.Root, other);
            string ownConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", otherConfig);
            foreach (var setting in new[] { "InfoFilePath=" + otherWorkspace, "language=en", "CurrentCloud=TestCloud", "TestCloud=http://127.0.0.1:" + cloudPort })
                ConfigInfo.SetConfigValue(setting.Substring(0, setting.IndexOf('=')), setting.Substring(setting.IndexOf('=') + 1));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ownConfig);
            // The single argument is the JSON {"Port":"True"}, escaped for a process started
            // without a shell; the process runs from the build output so that DalvaNia.exe is
            // found.
            var start = new ProcessStartInfo("mono", "DalvaNia.exe \"{\\\"Port\\\":\\\"True\\\"}\"") { WorkingDirectory = Sandbox.Output, UseShellExecute = false };
            // The child reads its config from B's directory, where the settings above were
            // written.
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = otherConfig;
            Process remote = Process.Start(start);
            try
            {
                var received = new ConcurrentQueue<JObject>();
                // The server logs the line "client <name> linked" when B connects.
                Until(() => cloud.Log.Contains("client " + other + " linked"), "the other client's link");
                // The page is opened only to wait for B's status and is disposed right after; Port
                // "True" shows that B's ports are running.
                using (Page(other, received))
                    Until(() => (string)LastStatus(received)?["status"][0]["Port"] == "True", "the other client's ports");
                return remote;
            }
            catch
            {
                remote.Kill();
                throw;
            }
        }

        /// <summary>
        /// This client's LabElfPort device "Peer" sets and reads client B's controller by a script that sends
        /// {"device","control"[,"value"]}.
        /// </summary>
        [Fact]
        public void LabElfPortDeviceReadsAndWritesADeviceOnAnotherClient()
        {
            // Eight hex characters of a new GUID keep B's workspace name unique per test run.
            string other = "Remote" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var otherBoard = new PinBoard();
            string folder = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // A driver script in its own folder: getValue sends {"device":"MFC","control":<name>},
            // setValue adds "value" as a quoted string, and receiver matches
            // "control":"<word>","value":<number> in a reply and passes both to DataReturn, parsed
            // with the invariant culture; a reply {"control":"flow","value":12.5} becomes
            // DataReturn("flow", 12.5), while a reply without that pattern is ignored.
            File.WriteAllText(Path.Combine(folder, "peer.cs"),
                "using Drivers;\npublic class peer {\n" +
                "  public DataReturnHandle DataReturn; public SendDataHandle SendData; public CrossRefHandle CrossRef; public CrossCtrlHandle CrossCtrl;\n" +
                "  public GotoNextHandle GotoNext; public ShowMsgHandle ShowMsg; public ModBus_485 modbus_485; public System.Collections.Generic.Dictionary<string, string> ParamList;\n" +
                "  public void initialize() { } public void end() { }\n" +
                "  public void getValue(string control) { SendData(\"{\\\"device\\\":\\\"MFC\\\",\\\"control\\\":\\\"\" + control + \"\\\"}\"); }\n" +
                "  public void setValue(string control, object sv) { SendData(\"{\\\"device\\\":\\\"MFC\\\",\\\"control\\\":\\\"\" + control + \"\\\",\\\"value\\\":\\\"\" + sv + \"\\\"}\"); }\n" +
                "  public void receiver(object rawdata) {\n" +
                "    var m = System.Text.RegularExpressions.Regex.Match((string)rawdata, \"\\\"control\\\":\\\"(\\\\w+)\\\",\\\"value\\\":([-0-9.]+)\");\n" +
                "    if (m.Success) DataReturn(m.Groups[1].Value, double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)); }\n}\n");
            string own = Path.Combine(Sandbox.Root, name + ".xml");
            // This client's workspace: online, drivers taken from the new folder, a LabElfPort
            // named Remote aimed at B by ClientName with the intervals' 150 changed to 500, and a
            // device Peer on it driven by peer.cs with one W/R control flow.
            File.WriteAllText(own, "<SysInfo><Info><Workspace>" + name + "</Workspace><IsOnline>True</IsOnline><DriverPath>" + folder + "</DriverPath><NoteBook>None</NoteBook></Info>" +
                "<PortInfo><Remote><Type>LabElfPort</Type><Enable>True</Enable>" + Workspace.Intervals.Replace(">150<", ">500<") + "<ClientName>" + other + "</ClientName><User></User></Remote></PortInfo>" +
                "<DeviceInfo><Peer><Port>Remote</Port><Class></Class><Type>IOGeneral</Type><Enable>True</Enable><Driver>CSharpDriver</Driver><Group>gas</Group><Script>peer.cs</Script>" +
                "<flow type=\"control\"><Method>W/R</Method><Expression></Expression></flow></Peer></DeviceInfo></SysInfo>");

            // B is started and confirmed linked before this client is built.
            Process remote = StartOther(other, otherBoard);
            Client client = null;
            try
            {
                // The info file is set before the Client is constructed, so the client loads this
                // workspace.
                Info.SetInfoFileName(own);
                client = new Client(new string[0]);
                client.Show();
                // An online workspace links without a button click.
                Until(() => Field<Cloud>(client, "Cloud").IsLinked, "the link of the online workspace");
                client.RunButton.PerformClick();
                Until(() => Port.PortList["Remote"].IsOpen, "the LabElfPort to open");

                // Device controls are named <device>_<control>_TextBox and _Button, and Find with
                // true searches every nested control of the tab control.
                var flow = (TextBox)Field<TabControl>(client, "deviceTab").Controls.Find("Peer_flow_TextBox", true).Single();
                flow.Text = "50";
                ((Button)Field<TabControl>(client, "deviceTab").Controls.Find("Peer_flow_Button", true).Single()).PerformClick();
                // The set point has crossed the link only if B's own board received the command.
                Until(() => otherBoard.Received.Contains("pwm 9 width 25000"), "the set point at the other client's instrument");
                // The reply travels back through the script's receiver and DataReturn into the
                // flow results; Equals on the boxed values needs an exact double match.
                Until(() => Equals(Port.PortList["Remote"].DeviceList["Peer"].ResultList["flow"].LastValue(), 50.19), "the other client's reading");
            }
            finally
            {
                // The client is null when construction failed, so it is closed only if it exists;
                // B is always killed and awaited so no process outlives the test.
                if (client != null)
                    Close(client);
                remote.Kill();
                remote.WaitForExit();
            }
        }

        /// <summary>
        /// Result is read only after Until sees the task complete, so it never blocks; a faulted
        /// task still throws there, wrapped in an AggregateException.
        /// </summary>
        private static T Answer<T>(System.Threading.Tasks.Task<T> task)
        {
            Until(() => task.IsCompleted, "the answer");
            return task.Result;
        }

        /// <summary>
        /// The AI tab's LabElfPort card: the linked workspaces listed, a LabElfPort to client B, B's devices asked
        /// over the link, and a bridge device for B's flow controller that sets and reads it once the workspace is
        /// reloaded.
        /// </summary>
        [Fact]
        public void AiTabBridgesADeviceOfAnotherClient()
        {
            string other = "Remote" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var otherBoard = new PinBoard();
            Process remote = StartOther(other, otherBoard);
            Client client = null;
            try
            {
                client = Linked();
                Cloud module = Field<Cloud>(client, "Cloud");
                // Both lists are sorted before comparing, so the order the server lists online
                // workspaces in does not matter.
                Assert.Equal(new[] { name, other }.OrderBy(w => w), Answer(CloudCore.GetOnlineClientsAsync()).OrderBy(w => w));
                // The returned name is the new port's key, used below to find the port in
                // Port.PortList.
                string stub = module.ApplyLabElfPortStub(other);
                // Single fails the test unless B reports exactly one device named MFC.
                RemoteDeviceInfo mfc = Answer(module.DiscoverRemoteDevicesAsync(other, 5000)).Single(d => d.Name == "MFC");
                Assert.Equal(new[] { "flow" }, mfc.ReadControls);
                Assert.Equal(new[] { "flow", "onoff" }, mfc.WriteControls);
                // Maps the local control gas to B's control flow, written and read.
                var gas = new BridgeControlSpec { LocalControl = "gas", RemoteControl = "flow", Method = "W/R" };
                // The returned device name must be the one asked for.
                Assert.Equal("Peer", module.ApplyLabElfBridgeDevice(stub, "MFC", new System.Collections.Generic.List<BridgeControlSpec> { gas }, "Peer", "Mirror", "Remote"));

                client.ConfigFile_Click(null, EventArgs.Empty);  // the reload unlinks the workspace, which is not online
                // ShowForm relinks the workspace that the reload unlinked; the run and the bridge
                // need that link.
                module.ShowForm();
                Until(() => module.IsLinked, "the link");
                client.RunButton.PerformClick();
                Until(() => Port.PortList[stub].IsOpen, "the LabElfPort to open");
                var devices = Field<TabControl>(client, "deviceTab");
                // The Peer tab is selected first, as a user would, before its controls are looked
                // up by name.
                devices.SelectedTab = devices.TabPages.Cast<TabPage>().Single(p => p.Text == "Peer");
                ((TextBox)devices.Controls.Find("Peer_gas_TextBox", true).Single()).Text = "50";
                ((Button)devices.Controls.Find("Peer_gas_Button", true).Single()).PerformClick();
                Until(() => otherBoard.Received.Contains("pwm 9 width 25000"), "the set point at the other client's instrument");
                // The reading arrives under the local control name gas, not B's flow.
                Until(() => Equals(Port.PortList[stub].DeviceList["Peer"].ResultList["gas"].LastValue(), 50.19), "the other client's reading");
            }
            finally
            {
                if (client != null)
                    Close(client);
                remote.Kill();
                remote.WaitForExit();
            }
        }

        /// <summary>The AI tab's proposal (a port, a device and its driver) and a gateway's YouRenPorts are written into the workspace that Info.Load and Port.Load take.</summary>
        [Fact]
        public void AiTabEditsGiveAWorkspaceThatLoads()
        {
            Client client = Start();
            Cloud module = Field<Cloud>(client, "Cloud");
            string answer;
            try
            {
                answer = module.ApplyProposal(new AIProposal
                {
                    Recipe = JObject.Parse("{'PortInfo': {'Pump': {'Type': 'TcpPort', 'Enable': 'True', 'IP': '127.0.0.1', 'Port': '5022'}}," +
                                           " 'DeviceInfo': {'Syringe': {'Port': 'Pump', 'Group': 'flow', 'rate': {'Method': 'W/R', 'Expression': '5'}}}}"),
                    PyDrivers = { new AIProposalPyDriver { Device = "Syringe", Code = "class syringe:\n    pass\n" } }
                });
            }
            finally
            {
                // The client is closed before the file is reloaded, so Info.Load and Port.Load
                // below start from what was written to disk.
                Close(client);
            }
            // ApplyProposal returns null here, and the test counts that as the proposal applied.
            Assert.Null(answer);
            Info.Load(workspace);
            Port.Load();
            try
            {
                Devices.Device syringe = Port.PortList["Pump"].DeviceList["Syringe"];
                // A W/R control shows up in the device's read list.
                Assert.Equal(new[] { "rate" }, syringe.ReadControlList);
                Assert.Equal("PyDriver", syringe.ParameterList["driver"]);
                Assert.Contains("class syringe:", File.ReadAllText(syringe.ParameterList["script"]));
                // The example's MFC on Board is still there: the proposal adds to the workspace
                // rather than replacing it.
                Assert.Contains("MFC", Port.PortList["Board"].DeviceList.Keys);
            }
            finally
            {
                // Ports are disposed before the workspace is edited again.
                Port.Dispose();
            }

            // Port.Load opens a YouRenPort only with the port type added for issue 18; Info's lists already carry it.
            Assert.Equal(workspace, module.ApplyYouRenPortStub("127.0.0.1", "USR-N520", 2));
            Info.Load(workspace);
            Assert.Equal(new[] { "YouRenPort", "YouRenPort" }, new[] { "YouRen1", "YouRen2" }.Select(p => Info.PortInfoList[p].port_type));
            System.Xml.XmlNode second = Info.InfoXml.SelectSingleNode("SysInfo/PortInfo/YouRen2");
            Assert.Equal("127.0.0.1:23 UART 2", second["IP"].InnerText + ":" + second["Port"].InnerText + " UART " + second["GatewayPort"].InnerText);
        }

        /// <summary>The cloud that the WPF front end's first run stores in the registry is the one the client links to.</summary>
        [Fact]
        public void StoredCloudIsTheCloudOfTheLink()
        {
            // With CurrentCloud set to NoCloud, only the registry value can lead the client to
            // this server: it names the key StoredCloud, whose value is this server's URL.
            ConfigInfo.SetConfigValue("CurrentCloud", "NoCloud");
            ConfigInfo.SetConfigValue("StoredCloud", "http://127.0.0.1:" + cloudPort + "/");
            RegistryForm.SetValue(@"SOFTWARE\PelsaTor\CloudCore", "Cloud", "StoredCloud");
            try
            {
                // Linked itself waits for IsLinked, so closing without a failure shows that the
                // link came from the registry's cloud.
                Close(Linked());
            }
            finally
            {
                // The registry value is deleted even if the link fails, so it does not reach later
                // tests.
                RegistryForm.DeleteSubKey(@"SOFTWARE\PelsaTor\CloudCore", "Cloud");
            }
        }

        /// <summary>
        /// The stand-in refuses the group, trial, workspace-registration and AI calls: each reports the refusal as its
        /// caller reads it, no trial event fires, and the client stays unlicensed.
        /// </summary>
        [Fact]
        public void RefusedLicenceCallsLeaveTheClientUnlicensed()
        {
            // One counter is shared by all five events, so any one of them firing makes it
            // non-zero.
            int events = 0;
            Action count = () => events++;
            CloudCore.TrialWorkspaceLimitHit += count;
            CloudCore.InvalidCredentialsHit += count;
            CloudCore.WorkspaceExistedHit += count;
            CloudCore.TrialDaysLeftChanged += count;
            CloudCore.SubscriptionDaysLeftChanged += count;
            Client client = Linked();
            try
            {
                // The group and workspace calls take the code already hashed with MD5Encrypt16,
                // while the trial registration takes it plain.
                string code = Encryption.MD5Encrypt16("code");
                Assert.Contains("UnAuthorized", Answer(CloudCore.ValidateGroupCodeAsync("TestCloud", "group", code)));
                Assert.StartsWith("Error", Answer(CloudCore.RegisterTrialAsync("TestCloud", "group", "code", "Ann", "ann@lab.example", "Lab")));
                Assert.StartsWith("Error", Answer(CloudCore.RegisterWorkspaceAsync("TestCloud", "group", code, name, "id", "none")));
                // A refused call reads as "not over the limit" for the trial workspace limit
                // check.
                Assert.False(Answer(CloudCore.IsTrialOverWorkspaceLimitAsync("TestCloud", "group", code)));
                // The AI conversation is refused too; its result carries status "error" and the
                // server's refusal text.
                AIConversationResult ai = Answer(Field<Cloud>(client, "Cloud").AIstartConversation(new JArray(new JObject { ["role"] = "user", ["text"] = "hello" }), "Claude Haiku", "client", null));
                Assert.Equal("error", ai.Status);
                Assert.Contains("AI refused", ai.Error);
                Assert.Equal(0, events);
                // Neither a trial count nor a subscription count was set by any refused call.
                Assert.Null(CloudCore.TrialDaysLeft ?? CloudCore.SubscriptionDaysLeft);
                Assert.Equal(SubscriptionState.Unknown, TrialGate.Subscription);
            }
            finally
            {
                // The handlers are removed in finally because the events are static and would
                // otherwise keep counting during later tests.
                CloudCore.TrialWorkspaceLimitHit -= count;
                CloudCore.InvalidCredentialsHit -= count;
                CloudCore.WorkspaceExistedHit -= count;
                CloudCore.TrialDaysLeftChanged -= count;
                CloudCore.SubscriptionDaysLeftChanged -= count;
                Close(client);
            }
        }
    }
}
