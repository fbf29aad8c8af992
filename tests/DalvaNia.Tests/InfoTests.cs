/*
 * Checks the static Info loader against copied workspace files. The first test loads a file and
 * reads the filled dictionaries of info values, ports, devices, groups and classes, then confirms
 * the generated workspace id was written back to disk. The second test follows SetInfoFileName,
 * Load and RecallInfoFileName through the static InfoFilePathChanged event.
 */
using System.Linq;
using System.Xml;
using BasicTool;
using Infos;
using Xunit;

namespace DalvaNia.Tests
{
    public class InfoTests
    {
        [Fact]
        public void LoadFillsPortsDevicesGroupsAndClasses()
        {
            // CopyData gives a fresh copy because Load writes into the file.
            string path = Sandbox.CopyData("workspace.xml");
            Info.Load(path);

            Assert.Equal("DemoLab", Info.InfoList["workspace"]);
            Assert.Equal("DemoLab", ConfigInfo.GetConfigValue("workspace"));
            Assert.Equal("none", ConfigInfo.GetConfigValue("privilege"));

            // The keys are compared in order, so the port dictionary's key order is part of what
            // is checked.
            Assert.Equal(new[] { "COM", "Net" }, Info.PortInfoList.Keys.ToArray());
            Info.PortInfo com = Info.PortInfoList["COM"];
            Assert.Equal(System.IO.Ports.Parity.Even, com.parity);
            Assert.Equal(9600, com.baud_rate);
            Assert.False(Info.PortInfoList["Net"].enable);
            Assert.Equal("5025", Info.PortInfoList["Net"].port);

            Assert.Equal(new[] { "Meter" }, Info.DeviceInfoList["COM"].Keys.ToArray());
            Assert.Equal(new[] { "Meter", "Relay" }, Info.DeviceInfoList["Net"].Keys.ToArray());
            // Device_Port_Index lists every port that holds a given device name; Meter is on both
            // ports.
            Assert.Equal(new[] { "COM", "Net" }, Info.Device_Port_Index["Meter"].ToArray());
            Assert.Equal(new[] { "volt", "setpoint" }, Info.GroupList["Volts"]);
            // Class entries join the device and control names with "_", here Meter and setpoint.
            Assert.Equal(new[] { "Meter_setpoint" }, Info.ClassList["Power"].ToArray());
            Assert.Single(Info.GroupList);
            Assert.Single(Info.ClassList);

            // The missing workspace id is generated and saved into the file at once.
            string id = Info.InfoList["_workspace"];
            // The generated id is 16 upper-case hex digits, and the same text is read back from
            // the saved file.
            Assert.Matches("^[0-9A-F]{16}$", id);
            var saved = new XmlDocument();
            saved.Load(path);
            Assert.Equal(id, saved.SelectSingleNode("SysInfo/Info/_Workspace").InnerText);
        }

        [Fact]
        public void LastWorkspaceIsRecalledFromTheSettings()
        {
            string first = Sandbox.CopyData("workspace.xml");
            int changes = 0;
            InfoFilePathChangedHandle counter = () => changes++;
            Info.InfoFilePathChanged += counter;
            try
            {
                // first is stored as the remembered file name. Loading a second copy then moves
                // the current path away from it.
                Info.SetInfoFileName(first);
                Info.Load(Sandbox.CopyData("workspace.xml"));
                Assert.NotEqual(first, Info.InfoFilePath);

                Info.RecallInfoFileName();
                Assert.Equal(first, Info.InfoFilePath);
                // Exactly two of the three calls above raise the path-changed event.
                Assert.Equal(2, changes);
            }
            finally
            {
                // The event is static, so the handler is removed to keep this counter out of other
                // tests.
                Info.InfoFilePathChanged -= counter;
            }
        }
    }
}
