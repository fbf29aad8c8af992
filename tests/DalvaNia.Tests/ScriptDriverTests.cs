/*
 * Checks that each script driver loads a script from the workspace's driver folder, drives a
 * simulated pin board over TCP, reads another device and reports script errors and load failures.
 * Board starts a TCP server for a PinBoard and returns its port element. ScriptDevice and
 * Reference supply the device elements, and Workspace builds the workspace file from them and
 * loads it. Each test writes its script into a fresh folder named as DriverPath, opens the ports
 * and polls with Workspace.WaitFor until the effect shows on the board, in a control's ResultList
 * or in port A's message queue. Ports live in the static Port.PortList, so each test disposes its
 * workspace before the next one loads.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Devices;
using Instruments;
using PortWrapper;
using Xunit;

namespace DalvaNia.Tests
{
    /// <summary>
    /// Script drivers (CSharpDriver, PyDriver, PyDriver37x64, LuaDriver) run a script made from the template the client
    /// ships with getValue/setValue/receiver filled in (Lua, which has no template: a whole script), against the pin board: "on" sets pin 2 and a PWM duty of 50% on
    /// output 10, which "adc 6" reads back as 128; "peer" reads another device through CrossRef; "bad" raises.
    /// </summary>
    public class ScriptDriverTests
    {
        /// <summary>
        /// Bodies for setValue, getValue and receiver, in the order FromTemplate's patterns use.
        /// Every line after the first carries the eight spaces that FromTemplate puts before the
        /// first, so the whole body sits at method-body depth. receiver accepts a str or bytes,
        /// reads each "adc 6 N" line and returns N as an int.
        /// </summary>
        private static readonly string[] Python =
        {
            "if control == 'ctrl' and str(sv).lower() == 'on':\n" +
            "            self.SendData('pin 2 hi\\npwm 10 period 100\\npwm 10 width 50\\n')",
            "if control == 'volts':\n" +
            "            self.SendData('adc 6\\n')\n" +
            "        elif control == 'peer':\n" +
            "            v = self.CrossRef('Ref', 'flow')\n" +
            "            if v is not None:\n" +
            "                self.DataReturn('peer', v)\n" +
            "        else:\n" +
            "            raise ValueError('no such control: ' + control)",
            "import System\n" +
            "        text = rawdata if isinstance(rawdata, str) else System.Text.Encoding.ASCII.GetString(rawdata)\n" +
            "        for line in text.split('\\n'):\n" +
            "            w = line.split()\n" +
            "            if len(w) == 3 and w[0] == 'adc' and w[1] == '6':\n" +
            "                self.DataReturn('volts', int(w[2]))",
        };

        /// <summary>
        /// The same three bodies in C#. receiver takes rawdata as a string or decodes it from bytes
        /// as ASCII. It parses the value with the invariant culture, so the result does not depend
        /// on the machine's culture, and returns it as a double.
        /// </summary>
        private static readonly string[] CSharp =
        {
            "if (control == \"ctrl\" && sv.ToString().ToLower() == \"on\") SendData(\"pin 2 hi\\npwm 10 period 100\\npwm 10 width 50\\n\");",
            "if (control == \"volts\") SendData(\"adc 6\\n\");\n" +
            "        else if (control == \"peer\") { object v = CrossRef(\"Ref\", \"flow\"); if (v != null) DataReturn(\"peer\", v); }\n" +
            "        else throw new System.ArgumentException(\"no such control: \" + control);",
            "string text = rawdata as string ?? System.Text.Encoding.ASCII.GetString((byte[])rawdata);\n" +
            "        foreach (string line in text.Split('\\n')) {\n" +
            "            string[] w = line.Trim().Split(' ');\n" +
            "            if (w.Length == 3 && w[0] == \"adc\" && w[1] == \"6\") DataReturn(\"volts\", double.Parse(w[2], System.Globalization.CultureInfo.InvariantCulture));\n" +
            "        }",
        };

        /// <summary>A whole Lua driver (no template is shipped for Lua): a global table named like the file.</summary>
        private const string Lua =
            "board = {}\n" +
            "function board:load(param)\n  self.SendData = param.SendData\n  self.DataReturn = param.DataReturn\n  self.CrossRef = param.CrossRef\nend\n" +
            "function board:initialize() end\n" +
            "board['end'] = function(self) end\n" +
            "function board:setValue(control, sv)\n" +
            "  if control == 'ctrl' and string.lower(tostring(sv)) == 'on' then self.SendData('pin 2 hi\\npwm 10 period 100\\npwm 10 width 50\\n') end\nend\n" +
            "function board:getValue(control)\n" +
            "  if control == 'volts' then self.SendData('adc 6\\n')\n" +
            "  elseif control == 'peer' then local v = self.CrossRef('Ref', 'flow'); if v ~= nil then self.DataReturn('peer', v) end\n" +
            "  else error('no such control: ' .. control) end\nend\n" +
            "function board:receiver(rawdata)\n" +
            "  for n, v in string.gmatch(rawdata, 'adc (%d+) (%d+)') do if n == '6' then self.DataReturn('volts', tonumber(v)) end end\nend\n";

        /// <summary>The shipped template with the bodies of setValue, getValue and receiver filled in.</summary>
        private static string FromTemplate(string template, string[] bodies)
        {
            // The templates are read from the test output folder, where the client's shipped files
            // sit, so a changed template is tested as shipped.
            string text = File.ReadAllText(Path.Combine(Sandbox.Output, template));
            // A Python pattern captures the def line and consumes the following pass, so the body
            // replaces pass. A C# pattern captures the signature through its opening brace, so the
            // body goes in ahead of whatever the template already has there.
            string[] heads = template.EndsWith(".py")
                ? new[] { @"(def setValue\(self, control, sv\):)\s*pass", @"(def getValue\(self, control\):)\s*pass", @"(def receiver\(self, rawdata\):)\s*pass" }
                : new[] { @"(public void setValue\(string control, object sv\)\s*\{)", @"(public void getValue\(string control\)\s*\{)", @"(public void receiver\(object rawdata\)\s*\{)" };
            for (int i = 0; i < heads.Length; i++)
            {
                // Fails on a changed signature; without this check Replace would find no match and
                // leave the method unfilled.
                Assert.Matches(heads[i], text);
                // Group 1 keeps the signature. For example, "def getValue(self, control):\n
                // pass" becomes the def line, a newline, eight spaces and the getValue body.
                text = Regex.Replace(text, heads[i], m => m.Groups[1].Value + "\n        " + bodies[i] + "\n");
            }
            return text;
        }

        private static string Board(string name, PinBoard board)
        {
            int port = Workspace.FreePort();
            Servers.Tcp(board, port);
            return "<" + name + "><Type>TcpPort</Type><Enable>True</Enable>" + Workspace.Intervals + "<IP>127.0.0.1</IP><Port>" + port + "</Port></" + name + ">";
        }

        /// <summary>
        /// Dev on port A runs the named script through the given driver. ctrl is writable with the
        /// choices on;off, and volts, peer and bad are read-only. None of the scripts handles bad,
        /// so reading it always reaches their "no such control" error.
        /// </summary>
        private static string ScriptDevice(string driver, string script)
        {
            string read = "<Method>R</Method><Expression></Expression>";
            return "<Dev><Port>A</Port><Class></Class><Type>IOGeneral</Type><Enable>True</Enable><Driver>" + driver + "</Driver><Group></Group>" +
                   "<Script>" + script + "</Script><ctrl type=\"control\"><Method>W</Method><Expression>on;off</Expression></ctrl>" +
                   "<volts type=\"control\">" + read + "</volts><peer type=\"control\">" + read + "</peer><bad type=\"control\">" + read + "</bad></Dev>";
        }

        /// <summary>
        /// Ref on port B uses the MFC_mch driver for its flow control. The scripts read it through
        /// CrossRef('Ref', 'flow') and pass the value on unchanged.
        /// </summary>
        private const string Reference =
            "<Ref><Port>B</Port><Class></Class><Type>IOGeneral</Type><Enable>True</Enable><Driver>MFC_mch</Driver><Group>gas</Group>" +
            "<flow type=\"control\"><Method>W/R</Method><Expression></Expression><addr>1</addr><max>100</max><precision>100</precision><zero>0</zero><filter>1</filter></flow></Ref>";

        /// <summary>
        /// The script sits in the workspace's DriverPath and is named relative to it. Named like its class
        /// (template.py), PyDriver takes the class by name; under another name, the script's first class.
        /// </summary>
        [Theory]
        [InlineData("CSharpDriver", "board.cs")]
        [InlineData("PyDriver", "board.py")]
        [InlineData("PyDriver37x64", "template.py")]
        [InlineData("LuaDriver", "board.lua")]
        public void ScriptFromTemplateWritesReadsAndReports(string driver, string script)
        {
            // Each run gets its own folder, so a script file never meets one left by another case
            // with the same name.
            string folder = Path.Combine(Sandbox.Root, System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // A .lua name gets the whole Lua driver, a .py name the filled Python template and any
            // other name the filled C# template.
            bool python = script.EndsWith(".py");
            File.WriteAllText(Path.Combine(folder, script), script.EndsWith(".lua") ? Lua :
                FromTemplate(python ? "pydrivers/template.py" : "csharpdrivers/template.cs", python ? Python : CSharp));

            // a serves port A with the script device, and b serves port B with the reference
            // device.
            PinBoard a = new PinBoard(), b = new PinBoard();
            using (var workspace = new Workspace(Board("A", a) + Board("B", b), ScriptDevice(driver, script) + Reference,
                                                 "<DriverPath>" + folder + "</DriverPath>"))
            {
                // Subscribing before Open catches messages raised while the driver loads, such as
                // a load error.
                var messages = new ConcurrentQueue<object>();
                Port.PortList["A"].ShowMsg += messages.Enqueue;
                workspace.Open();
                Device device = Port.PortList["A"].DeviceList["Dev"];
                Device reference = Port.PortList["B"].DeviceList["Ref"];
                // On a time-out, this reports the distinct first lines of the messages, the
                // commands the board got and the last volts reading.
                System.Func<string> seen = () => " (messages: " + string.Join(" | ", messages.Select(m => m.ToString().Split('\n')[0]).Distinct()) +
                                                  "; board: " + string.Join(", ", a.Received.Distinct()) + "; volts: " + device.ResultList["volts"].LastValue() + ")";

                // The new expression is set before the control is flagged in modify_flag, so the
                // flagged write finds "on" rather than the old value.
                device.ExpressionList["ctrl"] = "on";
                device.modify_flag += "\\ctrl/";
                reference.ExpressionList["flow"] = "50";
                reference.modify_flag += "\\flow/";

                // Pin 2 goes high only once setValue has run and its SendData has reached board a.
                Workspace.WaitFor(() => a.Pins.TryGetValue(2, out string level) && level == "hi", "the script's write", seen);
                // Python gives an int: it arrives as a .NET number (from CPython too, not as a PyInt that needs the GIL).
                Workspace.WaitFor(() => device.ResultList["volts"].LastValue() is object v && (v is int || v is double) && System.Convert.ToDouble(v) == 128.0,
                                  "the reply through DataReturn", seen);
                // Equals with a boxed double needs exactly the double 50.19. An int, a string or a
                // rounded value fails.
                Workspace.WaitFor(() => Equals(device.ResultList["peer"].LastValue(), 50.19), "the other device through CrossRef", seen);
                // Polling bad makes the script raise, and the error text has to come back as a
                // message on port A.
                Workspace.WaitFor(() => messages.Any(m => m.ToString().Contains("no such control: bad")), "the script's error", seen);
                // The script loaded and initialised cleanly (CSharpDriver sets modbus_485 after initialize()).
                Assert.DoesNotContain(messages, m => m.ToString().Contains("modbus_485") || m.ToString().Contains("No class"));
            }
        }

        /// <summary>
        /// Each case gives the driver, the script file, its text (null leaves the file absent) and
        /// a fragment the load message must contain.
        /// </summary>
        [Theory]
        [InlineData("PyDriver", "broken.py", "class broken:\n    def load(self, param:\n", "SyntaxError")]
        [InlineData("PyDriver37x64", "broken.py", "class broken:\n    def load(self, param:\n", "broken.py, line 2")]
        [InlineData("PyDriver", "missing.py", null, "missing.py")]
        [InlineData("CSharpDriver", "broken.cs", "public class broken {", "broken.cs")]
        [InlineData("LuaDriver", "broken.lua", "broken = {\n", "SyntaxErrorException")]
        public void ScriptThatCannotLoadIsReported(string driver, string script, string text, string error)
        {
            string folder = Path.Combine(Sandbox.Root, System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Without text no file is written, which tests a script that is missing rather than
            // broken.
            if (text != null)
                File.WriteAllText(Path.Combine(folder, script), text);
            PinBoard a = new PinBoard(), b = new PinBoard();
            using (var workspace = new Workspace(Board("A", a) + Board("B", b), ScriptDevice(driver, script) + Reference,
                                                 "<DriverPath>" + folder + "</DriverPath>"))
            {
                var messages = new ConcurrentQueue<object>();
                Port.PortList["A"].ShowMsg += messages.Enqueue;
                workspace.Open();
                Workspace.WaitFor(() => messages.Any(m => m.ToString().Contains(error)), "the load error " + error,
                    () => " (messages: " + string.Join(" | ", messages.Select(m => m.ToString().Split('\n')[0]).Distinct()) + ")");
                // A script that fails to load is reported, and port A still opens.
                Assert.True(Port.PortList["A"].IsOpen);
            }
        }
    
        /// <summary>
        /// needs.py imports helpermod, which is not in the folder at first. The replaced installer
        /// records the module it is asked for and writes helpermod.py into DriverPath. The script
        /// then loads and its initialize sends the module's COMMAND.
        /// </summary>
        [Theory]
        [InlineData("PyDriver")]
        [InlineData("PyDriver37x64")]
        public void ModuleAScriptNeedsIsInstalledByTheHost(string driver)
        {
            string folder = Path.Combine(Sandbox.Root, System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "needs.py"),
                "import helpermod\nclass needs:\n    def load(self, param):\n        self.SendData = param['SendData']\n" +
                "    def initialize(self):\n        self.SendData(helpermod.COMMAND)\n");
            string asked = null;
            // PipInstaller is static, so the finally block resets it and later tests do not get
            // this installer.
            Drivers.PyDriverPipHook.PipInstaller = (module, program, arguments) =>
            {
                asked = module;
                File.WriteAllText(Path.Combine(folder, module + ".py"), "COMMAND = 'pin 3 hi\\n'\n");
                return true;
            };
            try
            {
                PinBoard a = new PinBoard(), b = new PinBoard();
                using (var workspace = new Workspace(Board("A", a) + Board("B", b), ScriptDevice(driver, "needs.py") + Reference,
                                                     "<DriverPath>" + folder + "</DriverPath>"))
                {
                    workspace.Open();
                    // Pin 3 goes high only through helpermod.COMMAND, so this proves the import
                    // worked after the install.
                    Workspace.WaitFor(() => a.Pins.TryGetValue(3, out string level) && level == "hi", "the script with its module");
                    Assert.Equal("helpermod", asked);
                }
            }
            finally
            {
                Drivers.PyDriverPipHook.PipInstaller = null;
            }
        }
    }
}
