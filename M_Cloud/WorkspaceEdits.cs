using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DalvaNia.Core.Models.ConfigEditor;
using Infos;
using Newtonsoft.Json.Linq;

namespace M_Cloud
{
    /// <summary>
    /// The AI tab's edits of the workspace file (Info.InfoFilePath). Each loads it with Core's ConfigDocument, adds
    /// or changes ports and devices as Core's config editor writes them (a new port takes FieldSchema's defaults
    /// for its type; a script device names its driver file and Driver PyDriver), writes the driver files it names
    /// beside the workspace file and saves, so that the next Info.Load and Port.Load take them. Each answers what
    /// its caller shows, or an error text starting with "Error".
    /// </summary>
    public partial class Cloud
    {
        /// <summary>
        /// The driver of a bridge device: each control stands for the control Remote of the device RemoteDevice of
        /// the client its LabElfPort reaches; a read's answer comes back with "local", the control it is for.
        /// </summary>
        private const string BridgeDriver =
            "# A bridge device written by the cloud module: its controls stand for controls of a device of another client.\n" +
            "import clr\nfrom System import Object\nclr.AddReference(\"Newtonsoft.Json\")\nfrom Newtonsoft.Json import JsonConvert\nfrom Newtonsoft.Json.Linq import JObject, JValue\n\n\n" +
            "class labelf_bridge:\n\n" +
            "    def load(self, param):\n" +
            "        self.SendData = param[\"SendData\"]\n        self.DataReturn = param[\"DataReturn\"]\n" +
            "        self.ShowMsg = param[\"ShowMsg\"]\n        self.ParamList = param[\"ParamList\"]\n\n" +
            "    def initialize(self):\n        pass\n\n    def end(self):\n        pass\n\n" +
            "    def request(self, control, key, value):\n" +
            "        r = JObject()\n        r[\"device\"] = JValue(self.ParamList[\"remotedevice\"])\n" +
            "        r[\"control\"] = JValue(self.ParamList[control + \"_remote\"])\n        r[key] = JValue(value)\n" +
            "        self.SendData(JsonConvert.SerializeObject(r))\n\n" +
            "    def getValue(self, control):\n        self.request(control, \"local\", control)\n\n" +
            "    def setValue(self, control, sv):\n        self.request(control, \"value\", str(sv))\n\n" +
            "    def receiver(self, rawdata):\n        r = JObject.Parse(str(rawdata))\n" +
            "        if r[\"error\"] is not None:\n            self.ShowMsg(str(r[\"error\"]))\n" +
            "        elif r[\"local\"] is not None and r[\"value\"] is not None and r[\"value\"].ToObject[Object]() is not None:\n" +
            "            self.DataReturn(str(r[\"local\"]), r[\"value\"].ToObject[Object]())\n";

        private static string EditWorkspace(Func<ConfigDocument, string> edit)
        {
            try
            {
                var document = new ConfigDocument();
                document.Load(Info.InfoFilePath);
                string answer = edit(document);
                document.Save();
                return answer;
            }
            catch (Exception ex)
            {
                return "Error: " + ex.Message;
            }
        }

        private static string ElementName(string name)
        {
            return Regex.Replace(name, @"[^\w-]", "_");
        }

        /// <summary>Sets a port from its fields (a new port starts from the defaults of its Type).</summary>
        private static PortNode SetPort(ConfigDocument document, string name, JObject fields)
        {
            PortNode port = document.FindPort(name);
            if (port == null)
            {
                port = new PortNode(document, name);
                port.Fields["Type"] = (string)fields["Type"];
                foreach (KeyValuePair<string, string> field in FieldSchema.GetPortDefaults(port.Type))
                    port.Fields[field.Key] = field.Value;
                document.Ports.Add(port);
            }
            foreach (JProperty field in fields.Properties())
                port.SetFieldFromXml(field.Name, field.Value.ToString());
            return port;
        }

        /// <summary>Sets a device from its description: its text members are fields, its object members controls.</summary>
        private static DeviceNode SetDevice(ConfigDocument document, string name, JObject description)
        {
            DeviceNode device = document.AllDevices.FirstOrDefault(d => d.Name == name);
            if (device == null)
            {
                device = new DeviceNode(document, name);
                device.Fields["Enable"] = "true";
                device.Fields["Type"] = "IOGeneral";
                device.Fields["Class"] = "";
                device.Fields["Group"] = "";
                document.AllDevices.Add(device);
            }
            foreach (JProperty member in description.Properties())
            {
                if (member.Value is JObject fields)
                {
                    device.Controls.Remove(device.Controls.FirstOrDefault(c => c.Name == member.Name));
                    var control = new ControlNode(device, member.Name);
                    foreach (JProperty field in fields.Properties())
                        control.SetFieldFromXml(field.Name, field.Value.ToString());
                    device.Controls.Add(control);
                }
                else
                    device.SetFieldFromXml(member.Name, member.Value.ToString());
            }
            return device;
        }

        /// <summary>A script device's driver: the code in the file device.py beside the workspace file.</summary>
        private static void WriteDriver(DeviceNode device, string code)
        {
            string file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Info.InfoFilePath)), device.Name + ".py");
            File.WriteAllText(file, code);
            device.Fields["Driver"] = "PyDriver";
            device.Fields["PyDriver"] = file;
        }

        /// <summary>
        /// An AI proposal: its Recipe holds the ports and devices to set, as the workspace file's sections
        /// {"PortInfo": {port: {field: value}}, "DeviceInfo": {device: {field: value, control: {Method, Expression}}}},
        /// and its PyDrivers the code of each named device's driver. Answers null when applied.
        /// </summary>
        public string ApplyProposal(AIProposal proposal)
        {
            return EditWorkspace(document =>
            {
                foreach (JProperty port in (proposal.Recipe?["PortInfo"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                    SetPort(document, port.Name, (JObject)port.Value);
                foreach (JProperty device in (proposal.Recipe?["DeviceInfo"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                    SetDevice(document, device.Name, (JObject)device.Value);
                foreach (AIProposalPyDriver driver in proposal.PyDrivers)
                    WriteDriver(document.AllDevices.FirstOrDefault(d => d.Name == driver.Device) ?? throw new InvalidOperationException("the proposal has no device " + driver.Device), driver.Code);
                return null;
            });
        }

        /// <summary>One YouRenPort for each serial port of the gateway at ip; answers the workspace file.</summary>
        public string ApplyYouRenPortStub(string ip, string model, int portCount)
        {
            return EditWorkspace(document =>
            {
                for (int n = 1; n <= portCount; n++)
                    SetPort(document, document.UniquePortName("YouRen" + n), new JObject { ["Type"] = "YouRenPort", ["IP"] = ip, ["GatewayPort"] = n.ToString() });
                return Info.InfoFilePath;
            });
        }

        /// <summary>A LabElfPort to the client whose workspace is target; answers the port's name.</summary>
        public string ApplyLabElfPortStub(string target)
        {
            return EditWorkspace(document =>
            {
                string name = document.UniquePortName(ElementName("LabElf_" + target));
                return SetPort(document, name, new JObject { ["Type"] = "LabElfPort", ["ClientName"] = target, ["User"] = "" }).Name;
            });
        }

        /// <summary>
        /// A bridge device localName on the LabElfPort stub (now enabled) for the device remoteDevice of the other
        /// client, with the chosen controls and the bridge driver; answers the device's name.
        /// </summary>
        public string ApplyLabElfBridgeDevice(string stub, string remoteDevice, List<BridgeControlSpec> controls, string localName, string deviceClass, string group)
        {
            return EditWorkspace(document =>
            {
                PortNode port = document.FindPort(stub) ?? throw new InvalidOperationException("the workspace has no port " + stub);
                port.Fields["Enable"] = "true";
                var description = new JObject { ["Port"] = stub, ["Class"] = deviceClass, ["Group"] = group, ["RemoteDevice"] = remoteDevice };
                foreach (BridgeControlSpec control in controls)
                    description[control.LocalControl] = new JObject { ["Method"] = control.Method, ["Expression"] = "", ["Remote"] = control.RemoteControl };
                DeviceNode device = SetDevice(document, document.UniqueDeviceName(ElementName(localName)), description);
                WriteDriver(device, BridgeDriver);
                return device.Name;
            });
        }
    }
}
