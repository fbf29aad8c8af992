/*
 * Checks the client's update check against a local CloudServer whose update folder offers version
 * 2.5, and the restart that takes a handed-over status. The constructor starts the server on a
 * free port and makes it the current cloud in the config. Check runs the private timer handler
 * through reflection, waits for its GET requests in the server's log and then reads the private
 * WaitUpdate_flag. A configured version of 2.4 leads to a hand-off. A version of 2.5, or a machine
 * the cloud reports as running, keeps the client.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BasicTool;
using Infos;
using Newtonsoft.Json.Linq;
using PortWrapper;
using Xunit;

namespace DalvaNia.Tests
{
    /// <summary>The update check against the cloud stand-in's update folder, and the restart with the handed-over status.</summary>
    public class UpdateTests : ClientFixture
    {
        private readonly int cloudPort = Workspace.FreePort();
        private readonly CloudServer.Server cloud;

        /// <summary>
        /// Going by the calls below: with a null buffer it gives the size of the data that reached
        /// the window (the test waits for a value of zero or more), and with a buffer it gives the
        /// number of bytes copied.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern int ReceiveCopyData(IntPtr hWnd, byte[] buffer, int size);

        public UpdateTests()
        {
            string updates = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(updates, "DalvaNia"));
            // The manifest offers DalvaNia at version 2.5, with the name and version separated by
            // a tab, followed by a file line.
            File.WriteAllText(Path.Combine(updates, "DalvaNia", "Update.txt"), "DalvaNia\t2.5\r\nReadMe.txt\r\n");
            cloud = CloudServer.Server.Start(cloudPort, updates);
            // The cloud named TestCloud is set to the local server's address and made the current
            // one.
            ConfigInfo.SetConfigValue("CurrentCloud", "TestCloud");
            ConfigInfo.SetConfigValue("TestCloud", "http://127.0.0.1:" + cloudPort);
        }

        public override void Dispose()
        {
            base.Dispose();
            cloud.Stop();
        }

        /// <summary>Runs the client's update check as its timer does; true when it went on to the hand-off.</summary>
        private bool Check(Client client, params string[] calls)
        {
            Form_com.Update update = Field<Form_com.Update>(client, "update");
            // Only log lines after this count belong to this check.
            int seen = cloud.Log.Count;
            // A client counts as running until its data table's first tick.
            Until(() => !client.IsRunning, "the data table's first tick");
            // The handler gets a null sender and empty arguments.
            typeof(Form_com.Update).GetMethod("CheckUpdate_Tick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(update, new object[] { null, EventArgs.Empty });
            // Each expected call must start a "GET " line among the new log entries. Log entries
            // can also carry the answer, as the " -> 200 OK True" match in the running-machine
            // test shows.
            Until(() => calls.All(call => cloud.Log.Skip(seen).ToList().Any(line => line.StartsWith("GET " + call))), "the check's calls (" + string.Join("; ", calls) + ")");
            FieldInfo waiting = typeof(Form_com.Update).GetField("WaitUpdate_flag", BindingFlags.Instance | BindingFlags.NonPublic);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // A check that hands nothing over runs the full two seconds and then returns false.
            Until(() => watch.ElapsedMilliseconds > 2000 || (bool)waiting.GetValue(update), "the check's end");
            return (bool)waiting.GetValue(update);
        }

        [Fact]
        public void NewerVersionHandsTheStatusToTheUpdater()
        {
            // 2.4 is older than the offered 2.5, so the check goes on to ask whether the machine
            // is running.
            ConfigInfo.SetConfigValue("Version", "2.4");
            using (var updater = new Form { Text = "DalvaNia Update" })
            {
                updater.Show();
                Client client = Start();
                try
                {
                    // The hand-off shows at the updater's window; Check's two seconds are for a check that hands nothing.
                    Check(client, "/update/DalvaNia/Update.txt", "/api/running?id=5D3C1A6B2E4F7081");
                    Until(() => ReceiveCopyData(updater.Handle, null, 0) >= 0, "the status at the updater's window");
                    var buffer = new byte[ReceiveCopyData(updater.Handle, null, 0) + 1];
                    // The status arrives as UTF-8 JSON, and the count from the second call bounds
                    // the decode.
                    JObject status = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, ReceiveCopyData(updater.Handle, buffer, buffer.Length)));
                    Assert.Equal("2.5", (string)status["Version"]);
                    // InfoFilePath carries the workspace path as Base64 of its UTF-8 bytes.
                    Assert.Equal(workspace, Encoding.UTF8.GetString(Convert.FromBase64String((string)status["InfoFilePath"])));
                    Assert.Equal("False", (string)status["Port"]);
                    Assert.Equal("Normal", (string)status["Window"]);
                    // The client closes itself for the updater.
                    Until(() => client.IsDisposed, "the client to close");
                }
                finally
                {
                    // The client may already have closed itself for the updater.
                    if (!client.IsDisposed)
                        Close(client);
                    Port.Dispose();
                }
            }
        }

        [Fact]
        public void EqualVersionOrRunningMachineKeepsTheClient()
        {
            ConfigInfo.SetConfigValue("Version", "2.5");
            Client client = Start();
            try
            {
                // At the same version the check fetches only Update.txt and never asks
                // /api/running.
                Assert.False(Check(client, "/update/DalvaNia/Update.txt"));
                Assert.DoesNotContain(cloud.Log, line => line.StartsWith("GET /api/running"));

                // The cloud says this machine runs a recipe: a newer version waits.
                ConfigInfo.SetConfigValue("Version", "2.4");
                using (var machine = new ClientWebSocket())
                {
                    // The socket joins the cloud as this machine, with the workspace name and its
                    // _workspace id.
                    machine.ConnectAsync(new Uri("ws://127.0.0.1:" + cloudPort + "/client?workspace=" + name + "&id=" + Info.InfoList["_workspace"]), CancellationToken.None).Wait();
                    // A status with a Step is what makes the cloud report the machine as running.
                    string status = new JObject { ["status"] = new JArray(new JObject { ["Step"] = "2" }), ["data"] = new JArray() }.ToString();
                    machine.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(new JObject { ["forwhat"] = "ToWebPage", ["data"] = status }.ToString())),
                                      WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                    // IsLocalMachineRunning is awaited on a pool thread until it answers "True".
                    Until(() => System.Threading.Tasks.Task.Run(() => M_Cloud.CloudCore.IsLocalMachineRunning()).Result == "True", "the machine's status");
                    // Now the older version asks /api/running, gets True and makes no hand-off.
                    Assert.False(Check(client, "/api/running?id=" + Info.InfoList["_workspace"] + " -> 200 OK True"));
                }
            }
            finally
            {
                Close(client);
            }
        }

        [Fact]
        public void RestartArgumentsRestoreTheWorkspaceAndTheRun()
        {
            // The info file points elsewhere, so the workspace can only come back through the
            // status's InfoFilePath.
            Info.SetInfoFileName(Path.Combine(Sandbox.Root, "elsewhere.xml"));
            string status = new JObject
            {
                ["Version"] = "2.5",
                ["InfoFilePath"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(workspace)),
                ["Port"] = "True",
                ["Window"] = "Maximized"
            }.ToString();
            // The status JSON goes in as the client's only start argument.
            var client = new Client(new[] { status });
            try
            {
                client.Show();
                Assert.Equal(name + " Client v3.3.1", client.Text);
                Assert.Equal("2.5", ConfigInfo.GetConfigValue("Version"));
                // Port "True" in the status restarts the run: the board port opens and Stop
                // becomes enabled.
                Until(() => Port.PortList["Board"].IsOpen && client.StopButton.Enabled, "the run");
                client.StopButton.PerformClick();
                Until(() => client.RunButton.Enabled, "the ports to close");
            }
            finally
            {
                Close(client);
            }
        }
    }
}
