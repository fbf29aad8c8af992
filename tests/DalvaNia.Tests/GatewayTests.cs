/*
 * Runs one end-to-end test of the config editor against a gateway process. It builds two Linux
 * network namespaces joined by a veth pair, starts the gateway executable in one, and drives the
 * editor's view model on a thread that has entered the other. The view model is created, scanned,
 * saved and disposed only through NamespaceThread, whose SynchronizationContext keeps async
 * continuations on that namespaced thread. The test thread meanwhile polls the shared info and
 * error queues with Workspace.WaitFor. Order matters: the namespaces and addresses exist before
 * the gateway starts, its banner is read before any scan, and the finally block kills it before
 * the namespaces are deleted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DalvaNia.Core.Models.ConfigEditor;
using DalvaNia.Core.Services;
using DalvaNia.Core.ViewModels.ConfigEditor;
using Xunit;

namespace DalvaNia.Tests
{
    /// <summary>
    /// The YouRen gateway parts of DalvaNia.Core against the stand-in of stubs/YouRenGateway. Discovery broadcasts, so the
    /// editor runs in a network namespace of its own, linked by a veth pair to the one the gateway runs in (root needed).
    /// </summary>
    public class GatewayTests
    {
        private const string GatewayIp = "10.231.77.7";

        /// <summary>
        /// Moves the calling thread into the namespace that fd refers to. It returns 0 on success
        /// and -1 on failure; SetLastError keeps errno readable through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int setns(int fd, int nstype);

        /// <summary>A thread inside a network namespace that runs work and its continuations, so every socket it makes is made there.</summary>
        private sealed class NamespaceThread : SynchronizationContext, IDisposable
        {
            /// <summary>
            /// Callbacks that the namespaced thread runs one at a time in order. Post adds to this
            /// queue, and Dispose ends the loop that drains it.
            /// </summary>
            private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

            public NamespaceThread(string ns)
            {
                // The constructor blocks on this until the new thread has tried setns. A failed
                // entry therefore fails the assertion here rather than showing up later as socket
                // errors.
                var entered = new TaskCompletionSource<int>();
                new Thread(() =>
                {
                    // The file under /var/run/netns is the one that `ip netns add` creates. The
                    // stream only needs to stay open for the setns call, because the thread stays
                    // in the namespace after the descriptor closes.
                    using (FileStream file = File.OpenRead("/var/run/netns/" + ns))
                        entered.SetResult(setns((int)file.SafeFileHandle.DangerousGetHandle(), 0x40000000)); // CLONE_NEWNET
                    // On failure the thread returns without consuming the queue, so later Posts
                    // would never run; the constructor's assertion stops the test before that
                    // happens.
                    if (entered.Task.Result != 0) return;
                    // With this thread's context installed, awaits inside queued work resume
                    // through Post on this same thread. Sockets opened after an await are
                    // therefore made in the namespace too.
                    SetSynchronizationContext(this);
                    // GetConsumingEnumerable blocks while the queue is empty. It ends only after
                    // CompleteAdding has been called and every queued action has run.
                    foreach (Action action in work.GetConsumingEnumerable()) action();
                }) { IsBackground = true }.Start();
                Assert.Equal(0, entered.Task.Result);
            }

            /// <summary>
            /// Every Post, including continuations scheduled by awaits, becomes one queued action.
            /// Send is not overridden, so the base version runs its callback on the caller's
            /// thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => work.Add(() => d(state));

            /// <summary>
            /// Runs job on the namespaced thread and blocks the caller until its task finishes; a
            /// failure is rethrown through Result as an AggregateException. It must not be called
            /// from the namespaced thread itself, or the posted work could not start until the wait
            /// times out.
            /// </summary>
            public T Run<T>(Func<Task<T>> job)
            {
                var done = new TaskCompletionSource<T>();
                // This async lambda becomes an async void callback. Its exceptions are caught
                // inside and routed to done, so none escape on the worker thread.
                Post(async _ =>
                {
                    try { done.SetResult(await job()); }
                    catch (Exception e) { done.SetException(e); }
                }, null);
                // A 90-second cap, so a hang fails the test with "timed out" instead of blocking
                // it.
                Assert.True(done.Task.Wait(90000), "timed out");
                return done.Task.Result;
            }

            /// <summary>
            /// Only ends the loop once the queued work has run. It neither waits for the thread nor
            /// leaves the namespace.
            /// </summary>
            public void Dispose() => work.CompleteAdding();
        }

        /// <summary>
        /// Runs the ip tool with args and fails the test with its stderr when the exit code is
        /// nonzero. Stderr is read to the end before WaitForExit, so a full pipe cannot stall the
        /// child.
        /// </summary>
        private static void Ip(string args)
        {
            using (Process ip = Process.Start(new ProcessStartInfo("ip", args) { UseShellExecute = false, RedirectStandardError = true }))
            {
                string error = ip.StandardError.ReadToEnd();
                ip.WaitForExit();
                Assert.True(ip.ExitCode == 0, "ip " + args + ": " + error);
            }
        }

        [Fact]
        public void EditorFindsTheGatewayReadsItsUartAndWritesItOnSave()
        {
            // The process id is appended to the namespace and interface names so that runs in
            // other processes do not collide with them.
            string tag = Process.GetCurrentProcess().Id.ToString();
            string client = "dn-client-" + tag, device = "dn-gateway-" + tag;
            Ip("netns add " + client);
            Ip("netns add " + device);
            Process gateway = null;
            try
            {
                // Creates one veth pair and places each end directly into its namespace.
                Ip("link add dn-c" + tag + " netns " + client + " type veth peer name dn-g" + tag + " netns " + device);
                Ip("-n " + client + " addr add 10.231.77.1/24 dev dn-c" + tag);
                Ip("-n " + device + " addr add " + GatewayIp + "/24 dev dn-g" + tag);
                Ip("-n " + client + " link set dn-c" + tag + " up");
                Ip("-n " + device + " link set dn-g" + tag + " up");
                // The gateway receives its IP, a model string and TCP port 23. It is started
                // through `ip netns exec`, so its sockets live in the device namespace.
                gateway = Process.Start(new ProcessStartInfo("ip", "netns exec " + device + " mono " + Path.Combine(Sandbox.Output, "YouRenGateway.exe") +
                                                                   " " + GatewayIp + " USR-N520 23") { UseShellExecute = false, RedirectStandardOutput = true });
                // ReadLine waits for the gateway's first stdout line, so the scan begins only
                // after the banner has been printed.
                Assert.StartsWith("YouRen gateway", gateway.StandardOutput.ReadLine());

                // A fresh GUID directory keeps this config file apart from files written by other
                // tests.
                string dir = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "gateway.xml");
                // Two ports are configured: GW on gateway UART 2 with socket port 23, and GW3 on
                // UART 3 with port 25. The gateway later rejects UART 3.
                File.WriteAllText(path, "<SysInfo><Info><Workspace>Test</Workspace></Info><PortInfo><GW><Type>YouRenPort</Type><Enable>True</Enable>" +
                                        "<IP>" + GatewayIp + "</IP><Port>23</Port><Username>admin</Username><Password>admin</Password><GatewayPort>2</GatewayPort>" +
                                        "<SerialMode>232</SerialMode><BaudRate>9600</BaudRate><DataBits>8</DataBits><Parity>None</Parity><StopBits>One</StopBits>" +
                                        Workspace.Intervals + "</GW><GW3><Type>YouRenPort</Type><Enable>True</Enable><IP>" + GatewayIp + "</IP><Port>25</Port>" +
                                        "<GatewayPort>3</GatewayPort><BaudRate>9600</BaudRate><DataBits>8</DataBits><Parity>None</Parity><StopBits>One</StopBits>" +
                                        Workspace.Intervals + "</GW3></PortInfo><DeviceInfo /></SysInfo>");
                // The editor thread fills these through the view model's events while the test
                // thread reads them, so both are concurrent queues.
                var infos = new ConcurrentQueue<string>();
                var errors = new ConcurrentQueue<string>();
                using (var editor = new NamespaceThread(client))
                {
                    // The document and view model are built on the namespaced thread, so any
                    // context they capture on construction belongs to that thread.
                    var vm = editor.Run(() =>
                    {
                        var doc = new ConfigDocument();
                        doc.Load(path);
                        var model = new ConfigFileViewModel(doc);
                        model.ShowInfo += infos.Enqueue;
                        model.ShowError += errors.Enqueue;
                        return Task.FromResult(model);
                    });
                    // The later assertions expect this to be GW. Its Fields are read and changed
                    // directly from the test thread.
                    PortNode port = vm.SelectedPort;
                    // Single throws unless exactly one row across all property groups has the key
                    // IP.
                    var ipRow = vm.PropertyGroups.SelectMany(g => g.Rows).Single(r => r.Spec.Key == "IP");

                    // Scan: the gateway answers the search, its model sets the port count, its UART 2 and socket are read back.
                    editor.Post(_ => ipRow.ScanCommand.Execute(null), null);
                    // The scan replaces the file's Port 23 and BaudRate 9600 with 24 and 115200
                    // read from the gateway. The last argument adds any reported errors to the
                    // timeout message.
                    Workspace.WaitFor(() => port.Fields["Port"] == "24" && port.Fields["BaudRate"] == "115200", "the gateway's UART 2",
                        () => ": " + string.Join(" | ", errors));
                    Assert.Contains(infos, i => i.Contains(GatewayIp + " = USR-N520"));
                    // The helper's gateway cache is static, so this checks state left behind by
                    // the scan, including a non-empty MAC.
                    Assert.Contains(YouRenGatewayHelper.GetCachedGateways(), g => g.IP == GatewayIp && g.Model == "USR-N520" && g.MAC != "");
                    Assert.Contains(GatewayIp, ipRow.DynamicOptions);
                    Assert.Equal("2", port.Fields["GatewayPort"]);

                    // Save: the changed settings are written to UART 2 and kept by AT+Z.
                    port.Fields["BaudRate"] = "19200";
                    port.Fields["Parity"] = "Even";
                    port.Fields["StopBits"] = "Two";
                    editor.Post(_ => vm.SaveCommand.Execute(null), null);
                    // Stops waiting on either the success message prefix or the first error. A
                    // failed push therefore ends the wait at once, and Assert.Empty then reports
                    // it.
                    Workspace.WaitFor(() => infos.Any(i => i.StartsWith("已推送 1 个网关")) || !errors.IsEmpty, "the push to the gateway");
                    Assert.Empty(errors);
                    // The query is sent from the editor thread because the gateway can be reached
                    // only from the client namespace.
                    YouRenGatewayHelper.UartConfig uart = editor.Run(() => YouRenGatewayHelper.QueryUartAsync(GatewayIp, 2));
                    // The gateway reports stop bits and parity as strings: StopBits Two reads back
                    // as "2" and Parity Even as "EVEN".
                    Assert.Equal((19200, 8, "2", "EVEN"), (uart.BaudRate, uart.DataBits, uart.StopBits, uart.Parity));
                    // UART 1 is not touched by the save and keeps 115200.
                    Assert.Equal(115200, editor.Run(() => YouRenGatewayHelper.QueryUartAsync(GatewayIp, 1)).BaudRate);
                    Assert.Null(editor.Run(() => YouRenGatewayHelper.QueryUartAsync(GatewayIp, 3))); // an N520 has two
                    // A successful push clears the port's dirty flag, and the same save writes the
                    // new baud rate into the file.
                    Assert.False(port.IsGatewayPushDirty);
                    Assert.Contains("<BaudRate>19200</BaudRate>", File.ReadAllText(path));

                    // Two changed ports, one on a UART the gateway has not: the other is written, the failed one is
                    // reported and still to be pushed.
                    PortNode third = vm.Document.FindPort("GW3");
                    // Both ports change, so the save pushes GW to UART 2 and GW3 to UART 3.
                    port.Fields["BaudRate"] = third.Fields["BaudRate"] = "38400";
                    editor.Post(_ => vm.SaveCommand.Execute(null), null);
                    // Stops waiting on any error or on a second info message with the push prefix.
                    // With one failing port, the error is the expected outcome.
                    Workspace.WaitFor(() => !errors.IsEmpty || infos.Count(i => i.StartsWith("已推送")) > 1, "the second push");
                    Assert.Contains(errors, e => e.Contains("AT+UART3"));
                    Assert.False(port.IsGatewayPushDirty);
                    Assert.True(third.IsGatewayPushDirty);
                    // Disposes the view model on the thread that created it, before the using
                    // block stops that thread.
                    editor.Run(() => { vm.Dispose(); return Task.FromResult(0); });
                }
            }
            finally
            {
                // The gateway is killed before its namespace is deleted. The namespaces are
                // removed even when an earlier step fails.
                if (gateway != null && !gateway.HasExited) gateway.Kill();
                Ip("netns del " + client);
                Ip("netns del " + device);
            }
        }
    }
}
