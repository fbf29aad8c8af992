/*
 * Runs the same driver set-up over each kind of port the client supports, each against an
 * in-process instrument reached over TCP, UDP, WebSocket, a pty pair, a gateway process, a GPIB
 * mapping or HTTP. SetAndRead builds a workspace with a flow controller on port Board, queues
 * writes through ExpressionList and modify_flag, and then waits on what the PinBoard received and
 * on values read back. Each Servers helper is started on a port from Workspace.FreePort before the
 * workspace opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Devices;
using Instruments;
using PortWrapper;
using Xunit;

namespace DalvaNia.Tests
{
    public class PortTests
    {
        /// <summary>A flow controller on the pin board (MFC_mch): flow is set and read back, onoff takes ON.</summary>
        private const string FlowController =
            "<MFC><Port>Board</Port><Class>Gas</Class><Type>IOGeneral</Type><Enable>True</Enable><Driver>MFC_mch</Driver><Group>gas</Group>" +
            "<flow type=\"control\"><Method>W/R</Method><Expression></Expression><addr>1</addr><max>100</max><precision>100</precision><zero>0</zero><filter>1</filter></flow>" +
            "<onoff type=\"control\"><Method>W</Method><Expression>ON;OFF</Expression><addr>2</addr></onoff></MFC>";

        /// <summary>
        /// Builds a port named Board of the given type, with the shared interval elements followed
        /// by its address elements.
        /// </summary>
        private static string Board(string type, string address)
        {
            return "<Board><Type>" + type + "</Type><Enable>True</Enable>" + Workspace.Intervals + address + "</Board>";
        }

        private static void SetAndRead(string boardXml, PinBoard board)
        {
            using (var workspace = new Workspace(boardXml, FlowController))
            {
                workspace.Open();
                Device mfc = Port.PortList["Board"].DeviceList["MFC"];
                // Waits for the driver's set-up command, so the writes below follow it.
                Workspace.WaitFor(() => board.Received.Contains("pwm 9 period 50000"), "the driver's set-up");

                mfc.ExpressionList["flow"] = "50";
                mfc.ExpressionList["onoff"] = "ON";
                // Values are placed in ExpressionList first. Each control name then goes into
                // modify_flag wrapped in "\" and "/", which queues its write.
                mfc.modify_flag += "\\flow/\\onoff/";
                // Flow 50 of max 100 is half of the 50000 period, giving width 25000; ON drives
                // pin 2 to "hi".
                Workspace.WaitFor(() => board.Received.Contains("pwm 9 width 25000") && board.Pins.TryGetValue(2, out string level) && level == "hi", "the set points",
                    () => " (the instrument received " + string.Join(", ", board.Received) + "; queued: " + mfc.modify_flag + ")");
                // Equals compares the last read value with this exact double.
                Workspace.WaitFor(() => Equals(mfc.ResultList["flow"].LastValue(), 50.19), "flow read back");
                // At least one timestamp has been recorded alongside the readings.
                Assert.True(mfc.ResultList[Device.TimeLabel].Count > 0);

                // A ramp in T is written again at each tick.
                mfc.ExpressionList["flow"] = "T*10";
                // T*10 changes with time, so at least two width commands other than 25000 and 0
                // must arrive.
                Workspace.WaitFor(() => board.Received.Count(c => c.StartsWith("pwm 9 width") && c != "pwm 9 width 25000" && c != "pwm 9 width 0") >= 2, "the ramp");
            }
        }

        [Fact]
        public void TcpDeviceIsSetAndRead()
        {
            int port = Workspace.FreePort();
            var board = new PinBoard();
            Servers.Tcp(board, port);
            SetAndRead(Board("TcpPort", "<IP>127.0.0.1</IP><Port>" + port + "</Port>"), board);
        }

        [Fact]
        public void UdpDeviceIsSetAndRead()
        {
            int port = Workspace.FreePort();
            var board = new PinBoard();
            Servers.Udp(board, port);
            SetAndRead(Board("UdpPort", "<IP>127.0.0.1</IP><Port>" + port + "</Port>"), board);
        }

        [Fact]
        public void WebSocketDeviceIsSetAndRead()
        {
            int port = Workspace.FreePort();
            var board = new PinBoard();
            Servers.WebSocket(board, port);
            SetAndRead(Board("WebSocketPort", "<IP>127.0.0.1</IP><Port>" + port + "</Port>"), board);
        }

        /// <summary>Runs with the client end of a pty pair whose other end is the pin board.</summary>
        private static void OverPtyPair(Action<string, PinBoard> run)
        {
            string dir = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // socat makes two linked raw ptys with echo off and links them as client and
            // instrument in a fresh directory.
            using (Process socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + dir + "/client pty,raw,echo=0,link=" + dir + "/instrument") { UseShellExecute = false }))
            {
                try
                {
                    // The links appear only after socat has started, so the test waits for both.
                    Workspace.WaitFor(() => File.Exists(dir + "/instrument") && File.Exists(dir + "/client"), "the pty pair");
                    var board = new PinBoard();
                    Servers.Serial(board, dir + "/instrument");
                    run(dir + "/client", board);
                }
                finally
                {
                    // Killing socat removes the pty pair.
                    socat.Kill();
                }
            }
        }

        [Fact]
        public void SerialDeviceIsSetAndRead()
        {
            OverPtyPair((client, board) =>
                SetAndRead(Board("SerialPort", "<PortName>" + client + "</PortName><BaudRate>9600</BaudRate><Parity>None</Parity><DataBits>8</DataBits><StopBits>One</StopBits>"), board));
        }

        /// <summary>A YouRenPort as the Core editor writes it: the gateway's IP and the TCP port of its UART 1, whose serial line is the pin board's.</summary>
        [Fact]
        public void YouRenGatewayDeviceIsSetAndRead()
        {
            OverPtyPair((client, board) =>
            {
                int port = Workspace.FreePort();
                // The gateway runs on loopback with a model string, a TCP port and the client pty
                // as its serial line. The pin board sits on the pty's other end.
                using (Process gateway = Process.Start(new ProcessStartInfo("mono", Path.Combine(Sandbox.Output, "YouRenGateway.exe") + " 127.0.0.1 USR-N510 " + port + " " + client)
                                                       { UseShellExecute = false, RedirectStandardOutput = true }))
                {
                    try
                    {
                        Assert.StartsWith("YouRen gateway", gateway.StandardOutput.ReadLine());
                        // The address names UART 1 at 115200, together with the login and serial
                        // settings.
                        SetAndRead(Board("YouRenPort", "<IP>127.0.0.1</IP><Port>" + port + "</Port><Username>admin</Username><Password>admin</Password><GatewayPort>1</GatewayPort>" +
                                                       "<SerialMode>232</SerialMode><BaudRate>115200</BaudRate><DataBits>8</DataBits><Parity>None</Parity><StopBits>One</StopBits>"), board);
                    }
                    finally
                    {
                        gateway.Kill();
                    }
                }
            });
        }

        [Fact]
        public void GpibMultimeterIsRead()
        {
            int port = Workspace.FreePort();
            // The meter reports 2.25, and the driver's reading must equal it.
            var meter = new Multimeter { Input = 2.25 };
            Servers.Tcp(meter, port);
            // Maps the GPIB resource GPIB0::5::0 to the meter's TCP endpoint on this port.
            Environment.SetEnvironmentVariable("NI4882_INSTRUMENTS", "GPIB0::5::0=127.0.0.1:" + port);
            string dmm = "<DMM><Port>Board</Port><Class></Class><Type>IOGeneral</Type><Enable>True</Enable><Driver>HP34401</Driver><Group>volts</Group>" +
                         "<value type=\"control\"><Method>R</Method><Expression></Expression><addr>5</addr><filter>1</filter></value></DMM>";
            using (var workspace = new Workspace(Board("GPIB-USB", "<GPIBAddress>GPIB0::5::0  (idn)</GPIBAddress>"), dmm))
            {
                workspace.Open();
                Device device = Port.PortList["Board"].DeviceList["DMM"];
                Workspace.WaitFor(() => Equals(device.ResultList["value"].LastValue(), 2.25), "the reading");
                // The device's addr 5 reached the meter.
                Assert.Equal(5, meter.Address);
            }
        }

        /// <summary>
        /// Both HTTP port types must switch the relay and poll its status.
        /// </summary>
        [Theory]
        [InlineData("WebrequestPort")]
        [InlineData("DuplexWebrequest")]
        public void HttpRelayIsSwitched(string type)
        {
            int port = Workspace.FreePort();
            var relays = new RelayBoard();
            Servers.Web(relays, port);
            string fan = "<Fan><Port>Board</Port><Class></Class><Type>IOGeneral</Type><Enable>True</Enable><Driver>fan_relay</Driver><Group></Group>" +
                         "<onoff type=\"control\"><Method>W/R</Method><Expression>on;off</Expression><pin>3</pin></onoff></Fan>";
            // ReceiveAddress takes a second free port of its own.
            string address = "<IP>127.0.0.1</IP><Port>" + port + "</Port><ReceiveAddress>http://127.0.0.1:" + Workspace.FreePort() + "/</ReceiveAddress>";
            using (var workspace = new Workspace(Board(type, address), fan))
            {
                workspace.Open();
                Device device = Port.PortList["Board"].DeviceList["Fan"];
                device.ExpressionList["onoff"] = "on";
                device.modify_flag += "\\onoff/";
                // "on" is the first half of the on;off expression, and pin 3 is the relay it
                // switches.
                Workspace.WaitFor(() => relays.Relays[3] == 1, "relay 3 on");
                // The status poll shows the port also reads the relay board back.
                Workspace.WaitFor(() => relays.Received.Contains("/status.xml"), "the status poll");
            }
        }
    }
}
