/*
 * Builds workspaces from XML with simulated pin boards served over TCP on free loopback ports,
 * opens them, and checks what the boards receive and what the devices read. SetFlow makes a device
 * write the way the tests drive it: the value goes into the device's expression, then the control
 * is marked in its modify flag. A board written to with flow f receives a PWM width of f * 500, so
 * 40 gives 20000. Each workspace is disposed at the end of its test.
 */
using System.Collections.Concurrent;
using System.Linq;
using Devices;
using Instruments;
using PortWrapper;
using Xunit;

namespace DalvaNia.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Semicolon-separated port names in ports attach one device to several ports, as "A;B"
        /// does below.
        /// </summary>
        private static string FlowController(string name, string ports)
        {
            return "<" + name + "><Port>" + ports + "</Port><Class></Class><Type>IOGeneral</Type><Enable>True</Enable><Driver>MFC_mch</Driver><Group>gas</Group>" +
                   "<flow type=\"control\"><Method>W/R</Method><Expression></Expression><addr>1</addr><max>100</max><precision>100</precision><zero>0</zero><filter>1</filter></flow></" + name + ">";
        }

        private static string TcpBoard(string name, PinBoard board)
        {
            // When board is null, nothing is served on the port, so opening it fails; the
            // cannot-open test relies on this.
            int port = Workspace.FreePort();
            if (board != null)
                Servers.Tcp(board, port);
            return "<" + name + "><Type>TcpPort</Type><Enable>True</Enable>" + Workspace.Intervals + "<IP>127.0.0.1</IP><Port>" + port + "</Port></" + name + ">";
        }

        private static void SetFlow(Device device, object value)
        {
            device.ExpressionList["flow"] = value;
            // The value is set before the flag is appended, so the write that the flag triggers
            // picks up the new expression.
            device.modify_flag += "\\flow/";
        }

        [Fact]
        public void DeviceOnTwoPortsIsBuiltOnceAndWritesToBoth()
        {
            PinBoard a = new PinBoard(), b = new PinBoard();
            using (var workspace = new Workspace(TcpBoard("A", a) + TcpBoard("B", b), FlowController("MFC", "A;B")))
            {
                Device device = Port.PortList["A"].DeviceList["MFC"];
                // One device object is shared by both ports' lists, not built once per port.
                Assert.Same(device, Port.PortList["B"].DeviceList["MFC"]);
                workspace.Open();
                SetFlow(device, "40");
                Workspace.WaitFor(() => a.Received.Contains("pwm 9 width 20000") && b.Received.Contains("pwm 9 width 20000"), "the write on both ports");
                // Only the first port initialises the device.
                Assert.Contains("pwm 9 period 50000", a.Received);
                Assert.DoesNotContain("pwm 9 period 50000", b.Received);
            }
        }

        [Fact]
        public void DriversReadAndSetOtherDevices()
        {
            PinBoard a = new PinBoard(), b = new PinBoard();
            using (var workspace = new Workspace(TcpBoard("A", a) + TcpBoard("B", b), FlowController("First", "A") + FlowController("Second", "B")))
            {
                workspace.Open();
                Device first = Port.PortList["A"].DeviceList["First"];
                Device second = Port.PortList["B"].DeviceList["Second"];
                SetFlow(first, "50");
                // The second device's CrossRef can only return this reading once the first device
                // has polled it.
                Workspace.WaitFor(() => Equals(first.ResultList["flow"].LastValue(), 50.19), "the first device's reading");

                Assert.Equal(50.19, second.Driver.CrossRef("First", "flow"));
                // An unknown device name gives null.
                Assert.Null(second.Driver.CrossRef("Nobody", "flow"));
                // Writing 20 reaches the device First, which lives on port A: 20 * 500 = 10000 on
                // board a only.
                second.Driver.CrossCtrl("First", "flow", 20.0);
                Workspace.WaitFor(() => a.Received.Contains("pwm 9 width 10000"), "the cross write");
                Assert.DoesNotContain("pwm 9 width 10000", b.Received);
            }
        }

        [Fact]
        public void HistoryIsCappedAndDropsAreCounted()
        {
            var board = new PinBoard();
            // ResultPoints caps each result history at 5 entries.
            using (var workspace = new Workspace(TcpBoard("A", board), FlowController("MFC", "A"), "<ResultPoints>5</ResultPoints>"))
            {
                workspace.Open();
                Device.results time = Port.PortList["A"].DeviceList["MFC"].ResultList[Device.TimeLabel];
                Workspace.WaitFor(() => time.Count == 5, "a full history");
                // Drains the readings added so far, so the next LastReals returns only those that
                // come later.
                time.LastReals();
                double seen = time.real.Last();
                Workspace.WaitFor(() => time.real.Last() > seen, "a newer reading");
                double[] added = time.LastReals();
                Assert.True(added.Length > 0);
                Assert.Equal(added.Length, time.RemoveCount);
                // The new readings are the newest entries: with 2 added, Skip(3) leaves the last
                // two of five.
                Assert.Equal(added, time.real.Skip(5 - added.Length).ToArray());
                Assert.Equal(5, time.Count);
            }
        }

        [Fact]
        public void PortThatCannotOpenIsReportedAndOthersRun()
        {
            var board = new PinBoard();
            using (var workspace = new Workspace(TcpBoard("Bad", null) + TcpBoard("Good", board), FlowController("Lost", "Bad") + FlowController("MFC", "Good")))
            {
                var messages = new ConcurrentQueue<object>();
                // Subscribed before Open, so the open failure message on Bad is captured.
                Port.PortList["Bad"].ShowMsg += messages.Enqueue;
                workspace.Open();
                Assert.Contains(messages, m => m.ToString().StartsWith("port_open: Bad"));
                Assert.False(Port.PortList["Bad"].IsOpen);

                // 50 * 500 = 25000, on the port that did open.
                SetFlow(Port.PortList["Good"].DeviceList["MFC"], "50");
                Workspace.WaitFor(() => board.Received.Contains("pwm 9 width 25000"), "the other port's write");
            }
        }
    }
}
