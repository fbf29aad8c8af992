/*
 * Describes the editor forms as data: each FieldSpec names a stored key, display label, section,
 * input kind and, optionally, fixed choices, a read-only flag and a unit suffix. FieldSchema
 * builds these lists for ports (varying by port type), devices, controls and system settings, and
 * GetPortDefaults supplies the values stored for a new port of a given type. Every call builds a
 * new list or dictionary, so callers may modify the result, though the option arrays inside are
 * shared static arrays. Port types are matched by exact, case-sensitive string in both switches.
 */
using System;
using System.Collections.Generic;

namespace DalvaNia.Core.Models.ConfigEditor
{
    /// <summary>
    /// Immutable description of one editor field; Options stays null unless supplied, and the calls
    /// in this class supply it for Combo fields only.
    /// </summary>
    public class FieldSpec
    {
        public string Key { get; }
        public string Label { get; }
        public string Group { get; }
        public FieldKind Kind { get; }
        public string[] Options { get; }
        public bool ReadOnly { get; }
        public string Suffix { get; }

        public FieldSpec(string key, string label, string group, FieldKind kind,
                         string[] options = null, bool readOnly = false, string suffix = null)
        {
            Key = key;
            Label = label;
            Group = group;
            Kind = kind;
            Options = options;
            ReadOnly = readOnly;
            Suffix = suffix;
        }
    }

    public static class FieldSchema
    {
        /// <summary>
        /// Names offered in the Type combo; the switches below test these exact strings, so a name
        /// differing only in letter case, like VirtualPort, receives no type-specific fields.
        /// </summary>
        public static readonly string[] PortTypes = new[]
        {
            "YouRenPort", "TcpPort", "SocketPort", "WebSocketPort", "UdpPort",
            "SocketPort3", "SerialPort", "GPIB-USB", "WebrequestPort",
            "DuplexWebrequest", "LabElfPort", "VirtualPort"
        };
        public static readonly string[] ParityOptions = new[] { "None", "Odd", "Even", "Mark", "Space" };
        public static readonly string[] StopBitOptions = new[] { "None", "One", "Two", "OnePointFive" };
        /// <summary>
        /// Held as strings, the same form in which all field values are stored.
        /// </summary>
        public static readonly string[] BaudRateOptions = new[]
        {
            "1200", "2400", "4800", "9600", "14400", "19200", "38400",
            "57600", "115200", "230400", "460800", "921600"
        };
        public static readonly string[] MethodOptions = new[] { "W", "R", "W/R" };
        public static readonly string[] HttpMethodOptions = new[] { "GET", "POST" };

        private static readonly string[] TimingGroup = new[] { "Timing" };
        private static readonly string[] ConnectionGroup = new[] { "Connection" };

        /// <summary>
        /// 특정 PortType에 대한 전용 Port 필드 목록 생성 (하단에 Interval 포함)
        /// </summary>
        public static List<FieldSpec> GetPortFields(string portType)
        {
            // Type and Enable always come first and the four timing fields last; VirtualPort and
            // unrecognized types get only these six.
            var specs = new List<FieldSpec>();
            specs.Add(new FieldSpec("Type", "Type", "Identity", FieldKind.Combo, PortTypes));
            specs.Add(new FieldSpec("Enable", "Enabled", "Identity", FieldKind.Bool));

            switch (portType)
            {
                case "SerialPort":
                    specs.Add(new FieldSpec("PortName", "COM Port", "Connection", FieldKind.Text));
                    specs.Add(new FieldSpec("BaudRate", "Baud Rate", "Connection", FieldKind.Combo, BaudRateOptions));
                    specs.Add(new FieldSpec("DataBits", "Data Bits", "Connection", FieldKind.Numeric));
                    specs.Add(new FieldSpec("Parity", "Parity", "Connection", FieldKind.Combo, ParityOptions));
                    specs.Add(new FieldSpec("StopBits", "Stop Bits", "Connection", FieldKind.Combo, StopBitOptions));
                    break;
                case "GPIB-USB":
                    specs.Add(new FieldSpec("GPIBAddress", "GPIB Address", "Connection", FieldKind.Text));
                    break;
                // The five socket-style types share the same two connection fields, IP and Port,
                // the port number being free text rather than Numeric.
                case "SocketPort":
                case "TcpPort":
                case "UdpPort":
                case "WebSocketPort":
                case "SocketPort3":
                    specs.Add(new FieldSpec("IP", "IP Address", "Connection", FieldKind.Ip));
                    specs.Add(new FieldSpec("Port", "Port", "Connection", FieldKind.Text));
                    break;
                // WebrequestPort adds an HTTP method and a receive flag; DuplexWebrequest below
                // adds ReceiveAddress on top of the same set.
                case "WebrequestPort":
                    specs.Add(new FieldSpec("IP", "IP Address", "Connection", FieldKind.Ip));
                    specs.Add(new FieldSpec("Port", "Port", "Connection", FieldKind.Text));
                    specs.Add(new FieldSpec("RequestMethod", "HTTP Method", "Connection", FieldKind.Combo, HttpMethodOptions));
                    specs.Add(new FieldSpec("ReceiveData", "Receive Data", "Connection", FieldKind.Bool));
                    break;
                case "DuplexWebrequest":
                    specs.Add(new FieldSpec("IP", "IP Address", "Connection", FieldKind.Ip));
                    specs.Add(new FieldSpec("Port", "Port", "Connection", FieldKind.Text));
                    specs.Add(new FieldSpec("ReceiveAddress", "Receive Address", "Connection", FieldKind.Text));
                    specs.Add(new FieldSpec("RequestMethod", "HTTP Method", "Connection", FieldKind.Combo, HttpMethodOptions));
                    specs.Add(new FieldSpec("ReceiveData", "Receive Data", "Connection", FieldKind.Bool));
                    break;
                case "LabElfPort":
                    // DynamicCombo specs carry no Options array, so their choices are not fixed
                    // here.
                    specs.Add(new FieldSpec("ClientName", "Client Name", "Connection", FieldKind.DynamicCombo));
                    break;
                case "YouRenPort":
                    // YouRen uses FieldKind.GatewayIp instead of Ip for its address, and its
                    // fields span three sections: Connection, Gateway Config and Serial.
                    specs.Add(new FieldSpec("IP", "Gateway IP", "Connection", FieldKind.GatewayIp));
                    specs.Add(new FieldSpec("Username", "Username", "Connection", FieldKind.Text));
                    specs.Add(new FieldSpec("Password", "Password", "Connection", FieldKind.Text));

                    // Gateway port numbers 1 to 8 and serial modes 485, 232 and 422 are offered
                    // only as fixed choices.
                    specs.Add(new FieldSpec("GatewayPort", "Serial Port #", "Gateway Config", FieldKind.Combo, new[] { "1", "2", "3", "4", "5", "6", "7", "8" }));
                    specs.Add(new FieldSpec("SerialMode", "Serial Mode", "Gateway Config", FieldKind.Combo, new[] { "485", "232", "422" }));

                    specs.Add(new FieldSpec("BaudRate", "Baud Rate", "Serial", FieldKind.Combo, BaudRateOptions));
                    specs.Add(new FieldSpec("DataBits", "Data Bits", "Serial", FieldKind.Numeric));
                    specs.Add(new FieldSpec("Parity", "Parity", "Serial", FieldKind.Combo, ParityOptions));
                    specs.Add(new FieldSpec("StopBits", "Stop Bits", "Serial", FieldKind.Combo, StopBitOptions));
                    break;
            }

            // 하단 Timing 공통 특성 추가
            specs.Add(new FieldSpec("Interval_read_min", "Read Interval Min", "Timing", FieldKind.Numeric, suffix: "ms"));
            specs.Add(new FieldSpec("Interval_write_min", "Write Interval Min", "Timing", FieldKind.Numeric, suffix: "ms"));
            specs.Add(new FieldSpec("Interval_read", "Read Interval", "Timing", FieldKind.Numeric, suffix: "ms"));
            specs.Add(new FieldSpec("Interval_write", "Write Interval", "Timing", FieldKind.Numeric, suffix: "ms"));

            return specs;
        }

        /// <summary>
        /// 포트 타입에 따른 저장될 XML 태그 및 기본값 맵
        /// </summary>
        public static Dictionary<string, string> GetPortDefaults(string portType)
        {
            // Every port type starts with Enable "false" and the four interval values (50 ms
            // minimums, 200 ms intervals); the dictionary itself ignores key case, unlike the
            // switch below.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Enable"] = "false",
                ["Interval_read_min"] = "50",
                ["Interval_write_min"] = "50",
                ["Interval_read"] = "200",
                ["Interval_write"] = "200",
            };

            switch (portType)
            {
                case "SerialPort":
                    result["PortName"] = "COM1";
                    result["BaudRate"] = "9600";
                    result["DataBits"] = "8";
                    result["Parity"] = "None";
                    result["StopBits"] = "One";
                    break;
                case "GPIB-USB":
                    result["GPIBAddress"] = "0";
                    break;
                case "SocketPort":
                case "TcpPort":
                case "UdpPort":
                case "WebSocketPort":
                case "SocketPort3":
                    result["IP"] = "127.0.0.1";
                    result["Port"] = "5000";
                    break;
                case "WebrequestPort":
                    result["IP"] = "127.0.0.1";
                    result["Port"] = "80";
                    result["RequestMethod"] = "GET";
                    result["ReceiveData"] = "true";
                    break;
                case "DuplexWebrequest":
                    result["IP"] = "127.0.0.1";
                    result["Port"] = "80";
                    // Empty defaults are still stored, so the key exists in the result even with
                    // no value.
                    result["ReceiveAddress"] = "";
                    result["RequestMethod"] = "GET";
                    result["ReceiveData"] = "true";
                    break;
                case "LabElfPort":
                    result["ClientName"] = "";
                    break;
                case "YouRenPort":
                    result["IP"] = "192.168.0.7";
                    result["Port"] = "23";
                    result["Username"] = "admin";
                    result["Password"] = "admin";
                    result["GatewayPort"] = "1";
                    result["SerialMode"] = "485";
                    result["BaudRate"] = "9600";
                    result["DataBits"] = "8";
                    result["Parity"] = "None";
                    result["StopBits"] = "One";
                    break;
            }

            // An unrecognized port type returns only the five common entries.
            return result;
        }

        /// <summary>
        /// Device 전용 필드
        /// </summary>
        public static List<FieldSpec> GetDeviceFields()
        {
            // A device form shows only four of DeviceNode's known keys; the driver is chosen
            // through the PyDriver key with FieldKind.Driver.
            return new List<FieldSpec>
            {
                new FieldSpec("Enable", "Enabled", "Identity", FieldKind.Bool),
                new FieldSpec("PyDriver", "Driver File", "Identity", FieldKind.Driver),
                new FieldSpec("Class", "Class", "Identity", FieldKind.DynamicCombo),
                new FieldSpec("Group", "Chart Group", "Display", FieldKind.DynamicCombo),
            };
        }

        public static List<FieldSpec> GetControlFields()
        {
            // A control form offers Method (W, R or W/R) and a free-text Expression.
            return new List<FieldSpec>
            {
                new FieldSpec("Method", "Method", "Behavior", FieldKind.Combo, MethodOptions),
                new FieldSpec("Expression", "Expression", "Behavior", FieldKind.Text),
            };
        }

        public static List<FieldSpec> GetSystemFields()
        {
            var specs = new List<FieldSpec>();
            // _Workspace is the only spec built in this class that carries the read-only flag.
            specs.Add(new FieldSpec("Workspace", "Workspace Name", "Workspace", FieldKind.Text));
            specs.Add(new FieldSpec("_Workspace", "Workspace ID", "Workspace", FieldKind.Text, readOnly: true));
            specs.Add(new FieldSpec("IsOnline", "Online Mode", "Workspace", FieldKind.Bool));

            specs.Add(new FieldSpec("ResultPoints", "Result Points", "Chart & Data", FieldKind.Numeric, suffix: "points"));

            specs.Add(new FieldSpec("NoteBook", "Notebook Account", "OneNote Integration", FieldKind.Combo,
                new[] { "Microsoft Account", "Local Directory", "Don't Save" }));
            specs.Add(new FieldSpec("NoteTime", "Save Interval", "OneNote Integration", FieldKind.Numeric, suffix: "seconds"));

            return specs;
        }

        public static IEnumerable<string> GetKnownSystemKeys()
        {
            // Derived from GetSystemFields so the two stay in step, and this iterator rebuilds
            // that list on each enumeration; it yields Workspace, _Workspace, IsOnline,
            // ResultPoints, NoteBook, NoteTime and finally DriverPath, which has no form field.
            foreach (var spec in GetSystemFields())
                yield return spec.Key;
            yield return "DriverPath";
        }
    }
}
