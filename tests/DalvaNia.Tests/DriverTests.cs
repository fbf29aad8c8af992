using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using BasicTool;
using Devices;
using Drivers;
using Instruments;
using PortWrapper;
using Xunit;

namespace DalvaNia.Tests
{
    /// <summary>The built-in drivers, each joined to a device and port as the program does, against its instrument simulator.</summary>
    public class DriverTests
    {
        static DriverTests()
        {
            // Per-user settings (the Notice test's SMTP server) go to the test folder, not the user's.
            Assert.True(Directory.Exists(Sandbox.Root));
        }

        /// <summary>A port polled every 300 ms, reading its controls 100 ms apart so that their replies come as separate bursts.</summary>
        private static string Board(string type, string address)
        {
            return "<Board><Type>" + type + "</Type><Enable>True</Enable><Interval_read_min>100</Interval_read_min><Interval_write_min>20</Interval_write_min>" +
                   "<Interval_read>300</Interval_read><Interval_write>150</Interval_write>" + address + "</Board>";
        }

        /// <summary>The instrument served on a free TCP port of 127.0.0.1, and the TcpPort that reaches it.</summary>
        private static string Tcp(Instrument instrument)
        {
            int port = Workspace.FreePort();
            Servers.Tcp(instrument, port);
            return Board("TcpPort", "<IP>127.0.0.1</IP><Port>" + port + "</Port>");
        }

        private static string SerialBoard(string device)
        {
            return Board("SerialPort", "<PortName>" + device + "</PortName><BaudRate>9600</BaudRate><Parity>None</Parity><DataBits>8</DataBits><StopBits>One</StopBits>");
        }

        /// <summary>A device on the port Board; controls are name, method and children.</summary>
        private static string Device(string driver, string children, params string[] controls)
        {
            var xml = new StringBuilder("<Dev><Port>Board</Port><Class></Class><Type>IOGeneral</Type><Enable>True</Enable><Driver>" + driver +
                                        "</Driver><Group>" + driver + "</Group>" + children);
            for (int i = 0; i + 2 < controls.Length; i += 3)
                xml.Append("<" + controls[i] + " type=\"control\"><Method>" + controls[i + 1] + "</Method><Expression></Expression>" + controls[i + 2] + "</" + controls[i] + ">");
            return xml.Append("</Dev>").ToString();
        }

        /// <summary>A flow control on the analog module: 0..100 on 0..10 V out, read back on 0..4095 for 0..1 of range.</summary>
        private const string Flow = "<addr>1</addr><max>100</max><precision>100</precision><zero>0</zero><filter>1</filter>" +
                                    "<voltageranger>1</voltageranger><voltagerangew>10</voltagerangew><onoffpin>2</onoffpin>";

        /// <summary>Opens the workspace, runs the test on its device and closes it.</summary>
        private static void Run(string board, string device, Action<Device> test)
        {
            using (var workspace = new Workspace(board, device))
            {
                workspace.Open();
                test(Port.PortList["Board"].DeviceList["Dev"]);
            }
        }

        /// <summary>A pty pair made by socat: the client's end and the instrument's, removed after the test.</summary>
        private static void WithPty(Action<string, string> test)
        {
            string dir = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            using (Process socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + dir + "/client pty,raw,echo=0,link=" + dir + "/instrument") { UseShellExecute = false }))
            {
                try
                {
                    Workspace.WaitFor(() => File.Exists(dir + "/instrument") && File.Exists(dir + "/client"), "the pty pair");
                    test(dir + "/client", dir + "/instrument");
                }
                finally
                {
                    socat.Kill();
                }
            }
        }

        /// <summary>How many files this process holds open on the device that path names.</summary>
        private static int OpenFiles(string path)
        {
            var ls = new ProcessStartInfo("sh", "-c \"ls -l /proc/" + Process.GetCurrentProcess().Id + "/fd | grep -c \\\"> $(readlink -f " + path + ")$\\\"\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(ls))
                return int.Parse(process.StandardOutput.ReadToEnd().Trim());
        }

        private static void Set(Device device, string control, string value)
        {
            device.ExpressionList[control] = value;
            device.modify_flag += "\\" + control + "/";
        }

        private static void WaitValue(Device device, string control, double expected, double within)
        {
            Workspace.WaitFor(() => device.ResultList[control].LastValue() is double v && Math.Abs(v - expected) <= within,
                              control + " = " + expected + " (last " + device.ResultList[control].LastValue() + ")");
        }

        /// <summary>A frame received by a binary simulator ends with these bytes (Modbus TCP frames start with a random transaction).</summary>
        private static void WaitFrame(Instrument instrument, string hexEnd)
        {
            Workspace.WaitFor(() => instrument.Received.Any(f => f.EndsWith(hexEnd)), "the frame ..." + hexEnd);
        }

        private static string Rtu(string hex)
        {
            byte[] f = hex.Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray();
            int crc = AnalogModule.Crc(f, f.Length);
            return hex + " " + ((byte)crc).ToString("X2") + " " + ((byte)(crc >> 8)).ToString("X2");
        }

        [Fact]
        public void HvSupplyOverModbusTcpIsSwitchedSetAndRead()
        {
            var hv = new HvSupply { EnablePin = 1, OnPin = 2 };
            string device = Device("HV_spellman_S5134", "",
                                   "onoff", "W", "<pin_enable>1</pin_enable><pin_on>2</pin_on>",
                                   "volt", "W/R", "<range>30</range><getrange>30</getrange><setpin>110</setpin><getpin>100</getpin>",
                                   "curr", "W/R", "<range>2</range><getrange>2</getrange><setpin>111</setpin><getpin>101</getpin>");
            Run(Tcp(hv), device, d =>
            {
                Set(d, "onoff", "on");
                Set(d, "volt", "15");
                Set(d, "curr", "1");
                // Enable and on (pins 1, 2) pulse register 109 to 3 then 1; 15 of 30 kV is 5000, 1 of 2 mA too.
                WaitFrame(hv, "06 00 6D 00 03");
                WaitFrame(hv, "06 00 6D 00 01");
                WaitFrame(hv, "06 00 6E 13 88");
                WaitFrame(hv, "06 00 6F 13 88");
                Assert.True(hv.On);
                // 5000 reads back as 2048 of 4095: 15.004 and 1.0002, averaged over five readings and truncated.
                WaitValue(d, "volt", 15.003, 0.0005);
                WaitValue(d, "curr", 1.0, 0.0005);
                Set(d, "onoff", "off");
                Workspace.WaitFor(() => !hv.On, "the supply off");
                WaitValue(d, "volt", 0, 0.001); // the running sum may leave -0.001
            });
        }

        [Fact]
        public void HvSupplyOverModbusRtuOnSerialIsSwitchedSetAndRead()
        {
            WithPty((client, instrument) =>
            {
                var hv = new HvSupply { Station = 7 };
                Servers.Serial(hv, instrument);
                string device = Device("HV_spellman_S5134_485", "<ModAddr>7</ModAddr>",
                                       "onoff", "W", "<pin_enable>1</pin_enable><pin_on>2</pin_on>",
                                       "volt", "W/R", "<range>30</range><getrange>30</getrange><setpin>1</setpin><getpin>1</getpin>");
                Run(SerialBoard(client), device, d =>
                {
                    Set(d, "onoff", "1");
                    Set(d, "volt", "15");
                    WaitFrame(hv, Rtu("07 06 00 6D 00 03"));
                    WaitFrame(hv, Rtu("07 06 00 6E 13 88"));
                    Workspace.WaitFor(() => hv.On, "the supply on");
                    WaitValue(d, "volt", 15.003, 0.0005);
                    Set(d, "onoff", "0");
                    WaitValue(d, "volt", 0, 0.001);
                });
            });
        }

        [Theory]
        [InlineData("MFC_S5134", false)]
        [InlineData("MFC_S5134_v2", true)]
        public void FlowControllerOverModbusTcpIsSetAndRead(string driver, bool valve)
        {
            var module = new AnalogModule();
            Run(Tcp(module), Device(driver, "", "flow", "W/R", Flow), d =>
            {
                WaitFrame(module, "06 00 6D 00 FF");
                Set(d, "flow", "50");
                // Half of 0..100 is 5 V: 5000 on output 1 (register 110), read back as 2048 of 4095 on input 1.
                WaitFrame(module, "06 00 6E 13 88");
                WaitValue(d, "flow", 50.01, 0.001);
                if (valve)
                    WaitFrame(module, "06 00 6F 00 00"); // the valve pin (output 2) opens at 0 V
            });
        }

        [Theory]
        [InlineData("MFC_S5134_485", false)]
        [InlineData("MFC_S5134_485_ay", true)]
        public void FlowControllerOverModbusRtuIsSetAndRead(string driver, bool valve)
        {
            var module = new AnalogModule { Station = 3 };
            // The read-back has a zero offset of its own.
            Run(Tcp(module), Device(driver, "<ModAddr>3</ModAddr>", "flow", "W/R", Flow + "<zeror>0.5</zeror>"), d =>
            {
                Set(d, "flow", "50");
                WaitFrame(module, Rtu("03 06 00 6E 13 88"));
                // 2048 of 4095 on 0..100.5, less 0.5.
                WaitValue(d, "flow", 49.76, 0.001);
                if (valve)
                    WaitFrame(module, Rtu("03 06 00 6F 00 00"));
            });
        }

        [Fact]
        public void AlicatOnSerialIsSetAndRead()
        {
            WithPty((client, instrument) =>
            {
                var alicat = new Alicat { FullScale = 100 };
                Servers.Serial(alicat, instrument);
                Run(SerialBoard(client), Device("MFC_alicat", "", "flow", "W/R", "<addr>1</addr><max>100</max><precision>100</precision><zero>0</zero><filter>1</filter>"), d =>
                {
                    Workspace.WaitFor(() => alicat.Received.Contains("AW16=18375"), "the driver's set-up");
                    Set(d, "flow", "25");
                    Workspace.WaitFor(() => alicat.Received.Contains("A16000"), "the set point in counts of 64000");
                    WaitValue(d, "flow", 25, 0);
                });
            });
        }

        [Fact]
        public void SerialRelayIsSwitched()
        {
            WithPty((client, instrument) =>
            {
                var relays = new SerialRelayBoard();
                Servers.Serial(relays, instrument);
                Run(SerialBoard(client), Device("fan_relay_KM232", "", "onoff", "W", "<pin>3</pin>"), d =>
                {
                    Set(d, "onoff", "on");
                    Workspace.WaitFor(() => relays.Relays[3] == 1, "relay 3 on");
                    Set(d, "onoff", "off");
                    Workspace.WaitFor(() => relays.Received.Contains("FF 03 00") && relays.Relays[3] == 0, "relay 3 off");
                });
            });
        }

        [Fact]
        public void FurnaceIsSetAndRead()
        {
            var furnace = new Furnace { Address = 10 };
            Run(Tcp(furnace), Device("furnace_MTI", "", "temp", "W/R", "<addr>10</addr>"), d =>
            {
                Set(d, "temp", "350.5");
                // 3505 tenths to parameter 0x1A at 0x80 + 10, checksum 0x1A*256 + 67 + 3505 + 10 = 0x27FE.
                WaitFrame(furnace, "8A 8A 43 1A B1 0D FE 27");
                WaitValue(d, "temp", 350.5, 0);
            });
        }

        [Fact]
        public void StreamingDmmIsRead()
        {
            WithPty((client, instrument) =>
            {
                var device = Device("m90EPC", "<SerialPort>" + client + "</SerialPort>", "value", "R", "");
                // A meter that sends nothing: the driver gives up and leaves its port closed.
                Run(Board("VirtualPort", ""), device, d => Assert.Equal(0, OpenFiles(client)));
                Servers.Serial(new Dmm { Millivolts = 12.34 }, instrument);
                // The reading is the same under a culture with a decimal comma.
                CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
                try
                {
                    Run(Board("VirtualPort", ""), device, d => WaitValue(d, "value", 0.01234, 1e-12));
                }
                finally
                {
                    CultureInfo.DefaultThreadCurrentCulture = null;
                }
            });
        }

        [Fact]
        public void NoticeIsMailed()
        {
            int port = Workspace.FreePort();
            var smtp = new SmtpServer(port);
            ConfigInfo.SetConfigValue("SmtpServer", "127.0.0.1");
            ConfigInfo.SetConfigValue("SmtpPort", port.ToString());
            ConfigInfo.SetConfigValue("SmtpSsl", "false");
            try
            {
                Run(Board("VirtualPort", ""), Device("Notice", "<To>ops@lab.example; chief@lab.example</To>", "msg", "W", ""), d =>
                {
                    Set(d, "msg", "furnace done");
                    Workspace.WaitFor(() => smtp.Mails.Count > 0, "the mail");
                    Mail mail = smtp.Mails.First();
                    Assert.Equal(new[] { "ops@lab.example", "chief@lab.example" }, mail.To);
                    Assert.Equal("labnotifier@mail.example", mail.From);
                    Assert.Equal("labnotifier@mail.example", mail.User);
                    Assert.Contains("Subject: Notice--furnace done", mail.Data);
                    Assert.Contains("furnace done", mail.Data.Substring(mail.Data.IndexOf("\r\n\r\n")));
                });
            }
            finally
            {
                foreach (string key in new[] { "SmtpServer", "SmtpPort", "SmtpSsl" })
                    ConfigInfo.SetConfigValue(key, "");
            }
        }

        /// <summary>Modbus RTU frames carry the CRC low byte first; a reply with a bad CRC or too short is refused.</summary>
        [Fact]
        public void ModbusRtuFramesAndRepliesAreChecked()
        {
            var modbus = new ModBus_485(1);
            Assert.Equal(new byte[] { 1, 3, 0, 0, 0, 1, 0x84, 0x0A }, modbus.DataToModbus(ModBus_485.Code.Read, 0, 1));
            Assert.Equal(new byte[] { 1, 6, 0, 0x6E, 0x13, 0x88, 0xE5, 0x41 }, modbus.DataToModbus(ModBus_485.Code.Write, 110, new byte[] { 0x13, 0x88 }));
            byte[] reply = { 1, 3, 2, 0x08, 0x00, 0xBF, 0x84 };
            Assert.Equal(new byte[] { 1, 1, 0x08, 0x00 }, modbus.ModbusToData(reply));
            reply[4] = 1;
            Assert.Equal(new byte[] { 0xFF, 0 }, modbus.ModbusToData(reply));
            Assert.Equal(new byte[] { 0xFF, 0 }, modbus.ModbusToData(new byte[] { 1, 3, 0 }));
        }

        /// <summary>A Modbus TCP reply is taken back to the register asked for by its transaction; one of the wrong length is refused.</summary>
        [Fact]
        public void ModbusTcpRepliesAreChecked()
        {
            var modbus = new ModBus_TCP();
            byte[] ask = modbus.DataToModbus(ModBus_TCP.Code.Read, 100, 1);
            byte[] reply = { ask[0], ask[1], 0, 0, 0, 5, 0, 3, 2, 0x08, 0x00 };
            Assert.Equal(new byte[] { 0, 100, 0x08, 0x00 }, modbus.ModbusToData(reply));
            byte[] refused = { 0xFF, 0xFF, 0, 0 };
            Assert.Equal(refused, modbus.ModbusToData(reply.Take(10).ToArray()));
            Assert.Equal(refused, modbus.ModbusToData(reply.Concat(new byte[] { 0 }).ToArray()));
            byte[] echo = modbus.DataToModbus(ModBus_TCP.Code.Write, 110, new byte[] { 0x13, 0x88 });
            Assert.Equal(new byte[] { 0, 110, 0x13, 0x88 }, modbus.ModbusToData(echo));
            Assert.Equal(refused, modbus.ModbusToData(echo.Take(11).ToArray()));
        }

        /// <summary>The HP34401 reading is the mean of the last filter readings, slots not yet filled counting as 0.</summary>
        [Fact]
        public void MultimeterAveragesOverItsFilterDepth()
        {
            var xml = new XmlDocument();
            xml.LoadXml(Device("HP34401", "", "value", "R", "<addr>5</addr><filter>2</filter>"));
            var dmm = new Device(xml.DocumentElement);
            foreach (string reading in new[] { "1.0", "3.0", "5.0" })
                dmm.Driver.receiver(Encoding.ASCII.GetBytes(reading + "\n"));
            Assert.Equal(new[] { 0.5, 2.0, 4.0 }, dmm.ResultList["value"].real);
        }
    }
}
