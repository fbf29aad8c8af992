/*
 * Tests the workspace editor, ConfigFileForm, by driving its private handlers, its tree and its
 * property grid the way a user would, on fresh copies of the example workspace, and then checks
 * Info.InfoXml, the saved files and the driver scripts. Select finds a tree node by its '|'-joined
 * key path, Rename types into the tree's label editor, and Edit and Choose open the grid's combo
 * box over a value and pick from it. File and message dialogs are answered through Dialogs: a test
 * queues answers in Paths and checks what came up in Seen. The constructor puts a shell script
 * named idle3 first on PATH; each time the form opens a script in the editor, it appends that
 * file's path to the file named by EDITED, so a test can count editor launches by line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using BasicTool;
using DalvaNia.Core.Models.ConfigEditor;
using Form_com;
using Infos;
using Instruments;
using PortWrapper;
using Xunit;

namespace DalvaNia.Tests
{
    /// <summary>The workspace editor (ConfigFileForm) through its own handlers, on a temporary workspace file.</summary>
    public class ConfigEditorTests : ClientFixture
    {
        /// <summary>Where the stand-in for the text editor writes the file it was asked to open.</summary>
        private readonly string edited = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N") + ".edited");

        public ConfigEditorTests()
        {
            // The editor the form starts (idle3 here) is a script that notes its file instead of opening a window.
            string bin = Path.Combine(Sandbox.Root, "bin");
            Directory.CreateDirectory(bin);
            // The script appends its first argument as one line; the form starts it in place of a
            // real editor.
            File.WriteAllText(Path.Combine(bin, "idle3"), "#!/bin/sh\necho \"$1\" >> \"$EDITED\"\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "idle3")).WaitForExit();
            // PATH belongs to the whole process and the constructor runs for every test, so bin is
            // prepended only when it is not already first.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(bin))
                Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            // EDITED is reset each time, so launches are written to this instance's file.
            Environment.SetEnvironmentVariable("EDITED", edited);
        }

        /// <summary>
        /// Device XML is inserted just before &lt;/DeviceInfo&gt;; the empty default leaves the
        /// example unchanged, and every call writes a new file.
        /// </summary>
        private static string NewWorkspace(string devices = "")
        {
            string path = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, File.ReadAllText(Path.Combine(Sandbox.Output, "Example", "DemoLab.xml")).Replace("</DeviceInfo>", devices + "</DeviceInfo>"));
            return path;
        }

        private static ConfigFileForm Editor(string path)
        {
            // Info is loaded first because the form is built from the loaded workspace.
            Info.Load(path);
            var form = new ConfigFileForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        private static void Call(ConfigFileForm form, string handler)
        {
            // The handlers are private instance methods, called with the form as sender and empty
            // event args; a misspelt name makes GetMethod return null and the call throw.
            typeof(ConfigFileForm).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { form, EventArgs.Empty });
            Application.DoEvents();
        }

        /// <summary>
        /// Tree keys are cumulative paths joined by '|': Select(form, "DeviceInfo", "MFC", "flow")
        /// looks up "DeviceInfo", then "DeviceInfo|MFC" among its children, then
        /// "DeviceInfo|MFC|flow". A missing key at any level leaves node null, and the loop's next
        /// node.Nodes then throws. The found node becomes the selection and is returned.
        /// </summary>
        private static TreeNode Select(ConfigFileForm form, params string[] path)
        {
            TreeNodeCollection nodes = Field<TreeView>(form, "treeView1").Nodes;
            TreeNode node = null;
            for (int i = 0; i < path.Length; i++, nodes = node.Nodes)
                node = nodes[string.Join("|", path.Take(i + 1))];
            return Field<TreeView>(form, "treeView1").SelectedNode = node;
        }

        /// <summary>Types a name into the label editor that the tree has open, or opens it first, as a user does.</summary>
        private static void Rename(ConfigFileForm form, string name)
        {
            TreeView tree = Field<TreeView>(form, "treeView1");
            // Handlers such as Adddevice_Click can leave the label editor already open, so
            // BeginEdit is called only when no edit box is visible.
            if (!tree.Controls.OfType<TextBox>().Any(t => t.Visible))
                tree.SelectedNode.BeginEdit();
            tree.Controls.OfType<TextBox>().Single(t => t.Visible).Text = name;
            // EndEdit(false) commits the typed name rather than cancelling it.
            tree.SelectedNode.EndEdit(false);
            Application.DoEvents();
        }

        /// <summary>Begins editing a value in the grid: the combo box opens over it with its choices.</summary>
        private static ComboBox Edit(ConfigFileForm form, string key)
        {
            DataGridView grid = Field<DataGridView>(form, "propertiesView");
            // Column 0 holds the keys; the value cell next to the matching key becomes current,
            // and Single fails if the key is missing or appears twice.
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == key).Cells[1];
            grid.BeginEdit(true);
            Application.DoEvents();
            // The combo box is a single control of the form that the grid shows over the cell
            // being edited.
            return Field<ComboBox>(form, "PropertiesViewComboBox");
        }

        private static void Choose(ConfigFileForm form, string key, string item)
        {
            ComboBox combo = Edit(form, key);
            // Fails at once when the item is not offered, rather than when the value is checked
            // later.
            Assert.Contains(item, combo.Items.Cast<string>());
            combo.SelectedItem = item;
            // The combo box hides once the grid has taken the choice, and only then is the
            // workspace checked.
            Until(() => !combo.Visible, "the grid to take " + item);
        }

        private static string Value(string path)
        {
            // Returns null when the node does not exist, which tests use to show a key was
            // removed.
            return Info.InfoXml.SelectSingleNode(Info.root + path)?.InnerText;
        }

        [Fact]
        public void AddedDeviceAndControlReachTheClientOnSaveAndOpenReloadsIt()
        {
            Client client = Start();
            string script = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N") + ".py");
            try
            {
                // The editor is opened from the client, so saving updates the running client and
                // not just the file.
                client.ConfigFileButton.PerformClick();
                ConfigFileForm form = Field<Form_com.ConfigFile>(client, "ConfigFile").ConfigFileForm;
                Assert.True(form.Visible);
                // Dialogs watches both windows, since messages may come from either.
                using (var dialogs = new Dialogs(client, form))
                {
                    Select(form, "DeviceInfo");
                    Call(form, "Adddevice_Click");
                    Rename(form, "Probe");
                    Choose(form, "Port", "Meter");
                    // The path is queued before choosing New, so the save dialog that New opens
                    // finds its answer ready.
                    dialogs.Paths.Enqueue(script);
                    Choose(form, "Script", "New");
                    Select(form, "DeviceInfo", "Probe");
                    Call(form, "Addcontrol_Click");
                    Rename(form, "volt");
                    Choose(form, "Method", "R");
                    form.saveButton.PerformClick();
                    // The save reloads the client, which is done once the new device has its own
                    // tab.
                    Until(() => Field<TabControl>(client, "deviceTab").TabPages.ContainsKey("Probe"), "the new device's tab");
                    Assert.True(Port.PortList["Meter"].DeviceList["Probe"].ResultList.ContainsKey("volt"));
                    Assert.Contains("<volt type=\"control\"><Method>R</Method>", File.ReadAllText(script));

                    // Open takes another workspace into the client and the editor.
                    string other = NewWorkspace();
                    // Gives the other copy a different workspace name and renames its DMM element
                    // to Meter2, so the reload can be told apart by a tab that exists only there.
                    File.WriteAllText(other, File.ReadAllText(other).Replace("<Workspace>DemoLab</Workspace>", "<Workspace>" + name + "2</Workspace>").Replace("<DMM>", "<Meter2>").Replace("</DMM>", "</Meter2>"));
                    dialogs.Paths.Enqueue(other);
                    form.openButton.PerformClick();
                    Until(() => Field<TabControl>(client, "deviceTab").TabPages.ContainsKey("Meter2"), "the opened workspace's tabs");
                    Assert.NotNull(Select(form, "DeviceInfo", "Meter2"));
                    // The window title takes the opened workspace's name.
                    Assert.Equal(name + "2 Client v3.3.1", client.Text);
                }
            }
            finally
            {
                Close(client);
            }
        }

        [Fact]
        public void IllegalNamesAreRefused()
        {
            ConfigFileForm form = Editor(NewWorkspace());
            try
            {
                using (var dialogs = new Dialogs(form))
                {
                    Select(form, "DeviceInfo", "MFC");
                    Call(form, "Addcontrol_Click");
                    // Each of the five names is refused with one notice, and the control keeps its
                    // generated name.
                    foreach (string name in new[] { "my_ctrl", "Time", "1st", "a b", "enable" })
                        Rename(form, name);
                    Until(() => dialogs.Seen.Count == 5, "a notice for each name");
                }
                Assert.Equal("NewControl0", Select(form, "DeviceInfo", "MFC", "NewControl0").Text);
                Assert.Equal("control", Info.InfoXml.SelectSingleNode(Info.root + "DeviceInfo/MFC/NewControl0").Attributes["type"].Value);

                // A sibling's name gets a number, and a name found in the device's keeps the device's key.
                Rename(form, "onoff");
                // onoff already exists under MFC, so the name becomes onoff2.
                Assert.Equal("onoff2", Field<TreeView>(form, "treeView1").SelectedNode.Text);
                Rename(form, "C");
                Rename(form, "rate");
                Assert.NotNull(Select(form, "DeviceInfo", "MFC", "rate"));
                // After the last rename, MFC's controls are flow, onoff and rate, in that order.
                Assert.Equal(new[] { "flow", "onoff", "rate" }, Info.InfoXml.SelectNodes(Info.root + "DeviceInfo/MFC/*[@type='control']").Cast<XmlNode>().Select(n => n.Name));
            }
            finally
            {
                form.Dispose();
            }
        }

        [Fact]
        public void GpibScanPortTypesAndDeviceTypesFromTheirLists()
        {
            var meter = new Multimeter();
            int port = Workspace.FreePort();
            // A simulated multimeter answers on a TCP port, and NI4882_INSTRUMENTS maps
            // GPIB0::22::0 to that port for the GPIB scan.
            Servers.Tcp(meter, port);
            Environment.SetEnvironmentVariable("NI4882_INSTRUMENTS", "GPIB0::22::0=127.0.0.1:" + port);
            ConfigFileForm form = Editor(NewWorkspace());
            try
            {
                Select(form, "PortInfo", "Board");
                ComboBox combo = Edit(form, "Type");
                // Opening a list is no choice: it stays open for the user.
                var watch = Stopwatch.StartNew();
                Until(() => watch.ElapsedMilliseconds > 300, "a moment");
                Assert.True(combo.Visible);
                combo.SelectedItem = "GPIB-USB";
                Until(() => !combo.Visible, "the new type");
                // Switching the type to GPIB-USB drops the TCP-only keys IP and Port from the port
                // entry.
                Assert.Equal("GPIB-USB", Value("PortInfo/Board/Type"));
                Assert.Null(Value("PortInfo/Board/IP"));
                Assert.Null(Value("PortInfo/Board/Port"));

                combo = Edit(form, "GPIBAddress");
                // The scan finds exactly the one mapped instrument; the item is its address
                // followed by its identification in parentheses.
                string found = combo.Items.Cast<string>().Single();
                Assert.StartsWith("GPIB0::22::0  (HEWLETT-PACKARD,34401A,", found);
                combo.SelectedItem = found;
                Until(() => !combo.Visible, "the address");
                // Only the start is checked: the stored address may carry more than the address
                // itself.
                Assert.StartsWith("GPIB0::22::0", Value("PortInfo/Board/GPIBAddress"));

                Select(form, "DeviceInfo", "MFC");
                // For a device, the Type list offers IOGeneral alone.
                Assert.Equal(new[] { "IOGeneral" }, Edit(form, "Type").Items.Cast<string>());
            }
            finally
            {
                // The variable is process-wide, so it is cleared for later tests.
                Environment.SetEnvironmentVariable("NI4882_INSTRUMENTS", null);
                form.Dispose();
            }
        }

        [Fact]
        public void CopyPasteAndMove()
        {
            ConfigFileForm form = Editor(NewWorkspace());
            try
            {
                Select(form, "DeviceInfo", "MFC");
                Call(form, "CopyButton_Click");
                Select(form, "DeviceInfo", "DMM");
                // Pasting a device appends a copy named <name>_copy0 after the last device and
                // opens its label editor; EndEdit(true) cancels that edit, so the generated name
                // stays.
                Call(form, "PasteButton_Click");
                Field<TreeView>(form, "treeView1").SelectedNode.EndEdit(true);
                Assert.Equal(new[] { "MFC", "DMM", "MFC_copy0" }, Info.InfoXml.SelectSingleNode(Info.root + "DeviceInfo").ChildNodes.Cast<XmlNode>().Select(n => n.Name));
                Assert.Equal(new[] { "flow", "onoff" }, Select(form, "DeviceInfo", "MFC_copy0").Nodes.Cast<TreeNode>().Select(n => n.Text));
                // The copy keeps its controls' values, e.g. flow's Expression 0.
                Assert.Equal("0", Value("DeviceInfo/MFC_copy0/flow/Expression"));

                Select(form, "DeviceInfo", "MFC", "flow");
                Call(form, "CopyButton_Click");
                Select(form, "DeviceInfo", "DMM");
                // A control pasted onto a device is added to that device under <name>_copy0 and
                // keeps type="control".
                Call(form, "PasteButton_Click");
                Field<TreeView>(form, "treeView1").SelectedNode.EndEdit(true);
                Assert.Equal("control", Info.InfoXml.SelectSingleNode(Info.root + "DeviceInfo/DMM/flow_copy0").Attributes["type"].Value);
                Assert.NotNull(Select(form, "DeviceInfo", "DMM", "flow_copy0"));

                Select(form, "DeviceInfo", "MFC_copy0");
                Call(form, "MoveupButton_Click");
                // Moving updates the XML and the tree in the same order; both are checked.
                Assert.Equal(new[] { "MFC", "MFC_copy0", "DMM" }, Info.InfoXml.SelectSingleNode(Info.root + "DeviceInfo").ChildNodes.Cast<XmlNode>().Select(n => n.Name));
                Assert.Equal(new[] { "MFC", "MFC_copy0", "DMM" }, Field<TreeView>(form, "treeView1").Nodes["DeviceInfo"].Nodes.Cast<TreeNode>().Select(n => n.Text));
                Select(form, "DeviceInfo", "MFC");
                Call(form, "MovedownButton_Click");
                Assert.Equal(new[] { "MFC_copy0", "MFC", "DMM" }, Field<TreeView>(form, "treeView1").Nodes["DeviceInfo"].Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal(new[] { "MFC_copy0", "MFC", "DMM" }, Info.InfoXml.SelectSingleNode(Info.root + "DeviceInfo").ChildNodes.Cast<XmlNode>().Select(n => n.Name));
            }
            finally
            {
                form.Dispose();
            }
        }

        [Fact]
        public void ScriptSelectNewAndEdit()
        {
            // No DriverPath, a device whose script is found nowhere, and a comment inside a device entry.
            string path = NewWorkspace("<Probe><Enable>True</Enable><Port>Meter</Port><Type>IOGeneral</Type><Driver>PyDriver</Driver><Script>probe.py</Script><Class></Class></Probe>");
            // Removing DriverPath leaves the form no folder to look in, and the XML comment inside
            // DMM must not show up as a tree node.
            File.WriteAllText(path, File.ReadAllText(path).Replace("<DriverPath>drivers</DriverPath>", "").Replace("<Group>volts</Group>", "<Group>volts</Group><!-- the 10 V range -->"));
            ConfigFileForm form = Editor(path);
            string chosen = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N") + ".py");
            File.WriteAllText(chosen, "'''\r\n<device>\r\n<Class>gas</Class><rate type=\"control\"><Method>R</Method></rate>\r\n</device>\r\n'''\r\n");
            string py = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N") + ".py");
            string cs = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N") + ".cs");
            try
            {
                using (var dialogs = new Dialogs(form))
                {
                    // The comment added to DMM shows up as no tree node; value is its only child.
                    Assert.Equal(new[] { "value" }, Select(form, "DeviceInfo", "DMM").Nodes.Cast<TreeNode>().Select(n => n.Text));
                    // Edit opens a script found nowhere under the name it is given.
                    Select(form, "DeviceInfo", "Probe");
                    Choose(form, "Script", "Edit");
                    Select(form, "DeviceInfo");
                    Call(form, "Adddevice_Click");
                    Field<TreeView>(form, "treeView1").SelectedNode.EndEdit(true);
                    // A cancelled Select keeps the script.
                    Choose(form, "Script", "Select");
                    Assert.Equal("Input driver script file name", Value("DeviceInfo/NewDevice0/Script"));
                    // Select takes the script's name and its settings.
                    dialogs.Paths.Enqueue(chosen);
                    Choose(form, "Script", "Select");
                    Assert.Equal(chosen, Value("DeviceInfo/NewDevice0/Script"));
                    Assert.Equal("gas", Value("DeviceInfo/NewDevice0/Class"));
                    Assert.NotNull(Select(form, "DeviceInfo", "NewDevice0", "rate"));
                    Select(form, "DeviceInfo", "NewDevice0");
                    dialogs.Paths.Enqueue(py);
                    Choose(form, "Script", "New");
                    // New copies the Python template into the chosen file.
                    Assert.Equal(File.ReadAllText(Path.Combine(Sandbox.Output, "pydrivers", "template.py")), File.ReadAllText(py));
                    Assert.Equal(py, Value("DeviceInfo/NewDevice0/Script"));
                    Choose(form, "Script", "Edit");

                    // After the driver changes to CSharpDriver, New copies the C# template
                    // instead.
                    Choose(form, "Driver", "CSharpDriver");
                    dialogs.Paths.Enqueue(cs);
                    Choose(form, "Script", "New");
                    Assert.Equal(File.ReadAllText(Path.Combine(Sandbox.Output, "csharpdrivers", "template.cs")), File.ReadAllText(cs));
                }
                // Four launches in order: Edit of probe.py under its bare name, New of py, Edit of
                // py, and New of cs, so New also opens the new file in the editor.
                Until(() => File.Exists(edited) && File.ReadAllLines(edited).Length == 4, "the editor");
                Assert.Equal(new[] { "probe.py", py, py, cs }, File.ReadAllLines(edited));
            }
            finally
            {
                form.Dispose();
            }
        }

        [Fact]
        public void SaveAsWritesTheFileAndTheDeviceBlockIntoItsScript()
        {
            string script = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N") + ".py");
            // The script starts with an old <device> block in its docstring, followed by the class
            // body.
            File.WriteAllText(script, "'''\r\n<device>\r\n<old>1</old>\r\n</device>\r\n'''\r\nclass probe:\r\n    pass\r\n");
            ConfigFileForm form = Editor(NewWorkspace("<Probe><Enable>True</Enable><Port>Meter</Port><Type>IOGeneral</Type><Driver>PyDriver</Driver><Script>" + script +
                                                   "</Script><Class></Class><Group>g</Group><v type=\"control\"><Method>R</Method></v></Probe>"));
            string saved = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                using (var dialogs = new Dialogs(form))
                {
                    dialogs.Paths.Enqueue(saved);
                    form.saveasButton.PerformClick();
                }
                Assert.True(form.IsSavedAs && form.IsSaved);
                // Save As also makes the new path the workspace the app uses.
                Assert.Equal(saved, Info.InfoFilePath);
                Assert.Equal("Meter", new XmlDocument { InnerXml = File.ReadAllText(saved) }.SelectSingleNode("SysInfo/DeviceInfo/Probe/Port").InnerText);
                Assert.Equal("'''\r\n<device>\r\n<Class></Class><Group>g</Group><v type=\"control\"><Method>R</Method></v>\r\n</device>\r\n'''\r\nclass probe:\r\n    pass\r\n", File.ReadAllText(script));
            }
            finally
            {
                form.Dispose();
            }
        }

        [Fact]
        public void SaveOfALabWorkspaceKeepsTheLabAndTheEdit()
        {
            // The .lab file sits next to the XML copy, written by ConfigDocument from the same
            // workspace.
            string path = NewWorkspace(), lab = Path.ChangeExtension(path, ".lab");
            var document = new ConfigDocument();
            document.Load(path);
            document.SaveAs(lab);
            ConfigFileForm form = Editor(lab);
            try
            {
                Select(form, "DeviceInfo", "DMM");
                Choose(form, "Port", "Board");
                form.saveButton.PerformClick();
                Info.Load(lab);
                Assert.Equal("Board", Value("DeviceInfo/DMM/Port"));
                // The saved .lab is a zip archive that still holds config.xml, so the save kept
                // the lab format.
                using (var zip = new System.IO.Compression.ZipArchive(File.OpenRead(lab)))
                    Assert.NotNull(zip.GetEntry("config.xml"));
            }
            finally
            {
                form.Dispose();
            }
        }

        [Fact]
        public void ClosingWithChangesAsksToSave()
        {
            string path = NewWorkspace();
            ConfigFileForm form = Editor(path);
            try
            {
                Select(form, "PortInfo", "Board");
                // A current cell is set first so that AddlineButton_Click has a place to add the
                // line, which becomes NewKey0 with value NewValue.
                Field<DataGridView>(form, "propertiesView").CurrentCell = Field<DataGridView>(form, "propertiesView").Rows[0].Cells[0];
                Call(form, "AddlineButton_Click");
                Assert.False(form.IsSaved);
                using (var dialogs = new Dialogs(form))
                {
                    // Closing with unsaved changes shows one Notice, and the answer it gets saves
                    // the file; the form is hidden, not disposed.
                    form.Close();
                    Assert.Equal(new[] { "Notice" }, dialogs.Seen);
                }
                Assert.False(form.Visible || form.IsDisposed);
                Assert.Contains("<NewKey0>NewValue</NewKey0>", File.ReadAllText(path));

                // A new workspace has no file yet: Yes saves it as a new file. Its notebook prompt's sign-in fails here.
                ConfigInfo.SetConfigValue("SignInAuthority", "http://127.0.0.1:" + Workspace.FreePort() + "/common");
                string saved = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N") + ".xml");
                form.Show();
                using (var dialogs = new Dialogs(form))
                {
                    Call(form, "NewButton_Click");
                    // The failed sign-in shows one message; it is awaited before closing so that
                    // it is not mistaken for the save prompt.
                    Until(() => dialogs.Seen.Count == 1, "the failed sign-in");
                    dialogs.Paths.Enqueue(saved);
                    form.Close();
                    // A new workspace has no file, so closing ends in the Save ConfigFile dialog,
                    // answered with the queued path.
                    Assert.Equal("Save ConfigFile", dialogs.Seen.Last());
                }
                Assert.Contains("<Workspace>NewWorkspace</Workspace>", File.ReadAllText(saved));
            }
            finally
            {
                form.Dispose();
            }
        }
    }
}
