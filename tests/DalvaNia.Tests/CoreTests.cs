/*
 * Tests drive the configuration editor and the runtime services the way the WPF front end does,
 * against workspace files written into fresh sandbox folders. WriteWorkspace, FlowController and
 * TcpPort build the workspace XML from raw fragments. Dump flattens a loaded document into ordered
 * text, so a saved-then-reloaded document can be compared with the in-memory one by plain string
 * equality. Several tests share static state through AppServices and PortWrapper.Port.PortList, so
 * they initialise it first and close or unload ports in finally blocks. Saves started from the
 * view model are awaited by polling with Workspace.WaitFor rather than assumed finished when the
 * command returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalvaNia.Bootstrap;
using DalvaNia.Bootstrap.Messaging;
using DalvaNia.Core.Interfaces;
using DalvaNia.Core.Messages;
using DalvaNia.Core.Models.ConfigEditor;
using DalvaNia.Core.Services;
using DalvaNia.Core.ViewModels;
using DalvaNia.Core.ViewModels.ConfigEditor;
using Instruments;
using Xunit;

namespace DalvaNia.Tests
{
    /// <summary>DalvaNia.Core and DalvaNia.Bootstrap, called as the WPF front end calls them.</summary>
    public class CoreTests
    {
        /// <summary>
        /// Runs once before the class is first used, so the sandbox root exists before NewFolder
        /// creates subfolders under it.
        /// </summary>
        static CoreTests()
        {
            // Per-user settings go to the sandbox before anything writes them.
            Directory.CreateDirectory(Sandbox.Root);
        }

        /// <summary>
        /// Each call makes a folder named by a GUID in "N" form (32 hex digits, no dashes), so
        /// files written by one test cannot collide with another test's files.
        /// </summary>
        private static string NewFolder()
        {
            string dir = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Writes a whole workspace as lab.xml in dir and returns its path. The info, ports and
        /// devices fragments are spliced in unescaped, so callers must pass well-formed markup. The
        /// Workspace element is always "Test", which the MainViewModel test reads back.
        /// </summary>
        private static string WriteWorkspace(string dir, string info, string ports, string devices)
        {
            string path = Path.Combine(dir, "lab.xml");
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><SysInfo><Info><Workspace>Test</Workspace><_Workspace>0123456789ABCDEF</_Workspace>" +
                                    info + "</Info><PortInfo>" + ports + "</PortInfo><DeviceInfo>" + devices + "</DeviceInfo></SysInfo>");
            return path;
        }

        /// <summary>
        /// Builds one device element on the given port with a single control named flow. A null
        /// script leaves out the Script element entirely. Tests add further controls by replacing
        /// the exact text "&lt;/filter&gt;&lt;/flow&gt;", so that substring must stay as it is.
        /// </summary>
        private static string FlowController(string name, string port, string script = "none.py")
        {
            return "<" + name + "><Port>" + port + "</Port><Class></Class><Type>IOGeneral</Type><Enable>True</Enable><Driver>MFC_mch</Driver><Group>gas</Group>" +
                   (script == null ? "" : "<Script>" + script + "</Script>") +
                   "<flow type=\"control\"><Method>W/R</Method><Expression></Expression><addr>1</addr><max>100</max><precision>100</precision><zero>0</zero><filter>1</filter></flow></" + name + ">";
        }

        /// <summary>
        /// A loopback TCP port element, with Workspace.Intervals inserted verbatim between Enable
        /// and IP.
        /// </summary>
        private static string TcpPort(string name, int port)
        {
            return "<" + name + "><Type>TcpPort</Type><Enable>True</Enable>" + Workspace.Intervals + "<IP>127.0.0.1</IP><Port>" + port + "</Port></" + name + ">";
        }

        /// <summary>
        /// Field keys are sorted ordinally, so dictionary enumeration order cannot make two equal
        /// documents dump differently. Custom fields keep their list order, so that order counts.
        /// For example, fields {b=2, a=1} with custom [x=9] give "a=1,b=2|x=9".
        /// </summary>
        private static string Fields(Dictionary<string, string> fields, IEnumerable<CustomFieldItem> custom)
        {
            return string.Join(",", fields.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value)) +
                   "|" + string.Join(",", custom.Select(cf => cf.Key + "=" + cf.Value));
        }

        /// <summary>What a document holds, in a form that compares equal when the contents do.</summary>
        private static string Dump(ConfigDocument doc)
        {
            var sb = new StringBuilder();
            sb.AppendLine("system " + Fields(doc.System.Fields, doc.System.CustomFields));
            // Ports are listed in document order, so a reordered port list gives a different dump.
            foreach (var p in doc.Ports)
                sb.AppendLine("port " + p.Name + " " + Fields(p.Fields, p.CustomFields));
            // Each device is followed by its indented controls, so a control moved to another
            // device shows under its new owner.
            foreach (var d in doc.AllDevices)
            {
                sb.AppendLine("device " + d.Name + " " + Fields(d.Fields, d.CustomFields));
                foreach (var c in d.Controls)
                    sb.AppendLine("  control " + c.Name + " " + Fields(c.Fields, c.CustomFields));
            }
            return sb.ToString();
        }

        [Fact]
        public void WorkspaceEditedThroughConfigFileViewModelIsSavedAndReloadedEqual()
        {
            string dir = NewFolder();
            // Spare is deleted later in the test and must be absent after the reload.
            string spare = "<Spare><Port>A</Port><Type>IOGeneral</Type><Enable>True</Enable><Script>none.py</Script></Spare>";
            // MFC gets a second control, gone, inserted right after flow by the text replacement.
            // It is deleted later as well.
            string path = WriteWorkspace(dir, "<ChartPoints>500</ChartPoints>", TcpPort("A", 5020),
                FlowController("MFC", "A").Replace("</filter></flow>", "</filter></flow><gone type=\"control\"><Method>R</Method><Expression>0</Expression></gone>") + spare);

            var doc = new ConfigDocument();
            doc.Load(path);
            var vm = new ConfigFileViewModel(doc);
            var errors = new List<string>();
            vm.ShowError += errors.Add;
            // Returning true lets the delete commands go ahead without a dialog.
            vm.ConfirmDelete = _ => true;
            // Construction selects the first port, and loading alone leaves the document clean.
            Assert.Equal("A", vm.SelectedPort.Name);
            Assert.False(doc.IsDirty);

            // New port, renamed.
            vm.NewPortCommand.Execute(null);
            // The new port becomes the selection, with TcpPort as its type.
            PortNode portB = vm.SelectedPort;
            Assert.Equal("TcpPort", portB.Type);
            Assert.True(vm.RenamePort(portB, "B"));
            // A rename to a taken name fails and raises exactly one error. The list is then
            // cleared, so the later Assert.Empty only covers the save.
            Assert.False(vm.RenamePort(portB, "A")); // taken
            Assert.Equal("A port with this name already exists.", errors.Single());
            errors.Clear();
            Assert.True(doc.IsDirty);
            var raised = new List<string>();
            // Toggling the flag must raise PropertyChanged under IsEnabled's name, or a checkbox
            // bound to it would not refresh.
            portB.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            portB.IsEnabled = !portB.IsEnabled;
            Assert.Contains(nameof(PortNode.IsEnabled), raised); // what binds the typed flag is told

            // New device on it, renamed; the driver script is one that does not exist.
            Assert.True(vm.NewDeviceCommand.CanExecute(null));
            // The new device attaches to the selected port, which is B at this point.
            vm.NewDeviceCommand.Execute(null);
            DeviceNode meter = vm.SelectedDevice;
            Assert.Equal("B", meter.PortRef);
            Assert.True(vm.RenameDevice(meter, "Meter"));
            // The driver path names a script that is not in the folder. The save below must still
            // finish without errors.
            meter.Fields["PyDriver"] = "none.py";

            // New control on it, renamed.
            vm.NewControlCommand.Execute(null);
            ControlNode volt = vm.SelectedControl;
            Assert.Same(meter, volt.Parent);
            Assert.True(vm.RenameControl(volt, "volt"));

            // Renaming port A follows into its devices.
            PortNode portA = doc.FindPort("A");
            DeviceNode mfc = doc.AllDevices.Single(d => d.Name == "MFC");
            // Renaming a port rewrites PortRef on the devices that use it.
            Assert.True(vm.RenamePort(portA, "Main"));
            Assert.Equal("Main", mfc.PortRef);

            // Delete a control, then a device.
            vm.SelectedPort = portA;
            vm.SelectedDevice = mfc;
            vm.SelectedControl = mfc.Controls.Single(c => c.Name == "gone");
            vm.DeleteDeviceOrControlCommand.Execute(null);
            vm.SelectedDevice = doc.AllDevices.Single(d => d.Name == "Spare");
            vm.DeleteDeviceOrControlCommand.Execute(null);
            // The remaining devices keep their order: MFC, then the new Meter.
            Assert.Equal(new[] { "MFC", "Meter" }, doc.AllDevices.Select(d => d.Name));
            Assert.Equal(new[] { "flow" }, mfc.Controls.Select(c => c.Name));

            Assert.True(vm.SaveCommand.CanExecute(null));
            vm.SaveCommand.Execute(null);
            // The wait ends when the document turns clean or an error arrives. A failing save
            // therefore stops the wait early and shows up in Assert.Empty instead of as a timeout.
            Workspace.WaitFor(() => !doc.IsDirty || errors.Count > 0, "the save");
            Assert.Empty(errors);

            var reloaded = new ConfigDocument();
            reloaded.Load(path);
            string dump = Dump(reloaded);
            // Equal dumps show that every field, port order and control survived the save.
            Assert.Equal(Dump(doc), dump);
            Assert.Contains("port B ", dump);
            Assert.Contains("port Main ", dump);
            Assert.Contains("  control volt ", dump);
            Assert.DoesNotContain("Spare", dump);
            Assert.DoesNotContain("gone", dump);
            vm.Dispose();
        }

        [Fact]
        public void CopiedPastedAndMovedItemsAreSavedAndReloadedEqual()
        {
            string dir = NewFolder();
            string path = WriteWorkspace(dir, "", TcpPort("A", 5020) + TcpPort("B", 5021),
                FlowController("MFC", "A").Replace("</filter></flow>", "</filter></flow><valve type=\"control\"><Method>W</Method><Expression>1</Expression></valve>") +
                "<Meter><Port>B</Port><Type>IOGeneral</Type><Enable>True</Enable><Script>none.py</Script></Meter>");
            var doc = new ConfigDocument();
            doc.Load(path);
            var vm = new ConfigFileViewModel(doc);
            var errors = new List<string>();
            vm.ShowError += errors.Add;
            PortNode portA = doc.FindPort("A"), portB = doc.FindPort("B");
            DeviceNode mfc = doc.AllDevices.Single(d => d.Name == "MFC"), meter = doc.AllDevices.Single(d => d.Name == "Meter");

            // Port A copied and pasted: a new name, the same fields.
            vm.SelectedPort = portA;
            // Pasting a copied port gives it a numbered name, A1, with fields equal in value to
            // A's.
            vm.CopyPortCommand.Execute(null);
            Assert.True(vm.PastePortCommand.CanExecute(null));
            vm.PastePortCommand.Execute(null);
            PortNode portA1 = vm.SelectedPort;
            Assert.Equal("A1", portA1.Name);
            Assert.Equal(portA.Fields, portA1.Fields);

            // Device MFC pasted onto port B, with its controls; control valve pasted into Meter twice.
            vm.SelectedPort = portA;
            vm.SelectedDevice = mfc;
            vm.CopyDeviceOrControlCommand.Execute(null);
            vm.SelectedPort = portB;
            // A device pasted onto port B takes B as its port, gets the name MFC1 and brings both
            // of its controls.
            vm.PasteDeviceOrControlCommand.Execute(null);
            DeviceNode mfc1 = vm.SelectedDevice;
            Assert.Equal("MFC1", mfc1.Name);
            Assert.Equal("B", mfc1.PortRef);
            Assert.Equal(new[] { "flow", "valve" }, mfc1.Controls.Select(c => c.Name));
            vm.SelectedPort = portA;
            vm.SelectedDevice = mfc;
            vm.SelectedControl = mfc.Controls.Single(c => c.Name == "valve");
            vm.CopyDeviceOrControlCommand.Execute(null);
            vm.SelectedPort = portB;
            vm.SelectedDevice = meter;
            // Pasting the same control twice yields valve and then valve1. The copy keeps the
            // source's Method of W.
            vm.PasteDeviceOrControlCommand.Execute(null);
            vm.PasteDeviceOrControlCommand.Execute(null);
            Assert.Equal(new[] { "valve", "valve1" }, meter.Controls.Select(c => c.Name));
            Assert.Equal("W", meter.Controls[1].Fields["Method"]);

            // Moves: Meter to port A1, MFC's flow into Meter, port A1 before A.
            vm.MoveDeviceToPort(meter, portA1);
            vm.MoveControlToDevice(mfc.Controls.Single(c => c.Name == "flow"), meter);
            // With false, the moved port lands before the target, giving the order A1, A, B.
            vm.ReorderPort(portA1, portA, false);
            Assert.Equal(new[] { "A1", "A", "B" }, doc.Ports.Select(p => p.Name));
            Assert.Equal("A1", meter.PortRef);
            // The moved control's Parent now points to Meter, not to MFC.
            Assert.Same(meter, meter.Controls.Last().Parent);

            vm.SaveCommand.Execute(null);
            Workspace.WaitFor(() => !doc.IsDirty || errors.Count > 0, "the save");
            Assert.Empty(errors);
            var reloaded = new ConfigDocument();
            reloaded.Load(path);
            Assert.Equal(Dump(doc), Dump(reloaded));
            // After the move MFC keeps only valve, and flow is appended after Meter's two pasted
            // controls.
            Assert.Equal(new[] { "valve" }, reloaded.AllDevices.Single(d => d.Name == "MFC").Controls.Select(c => c.Name));
            Assert.Equal(new[] { "valve", "valve1", "flow" }, reloaded.AllDevices.Single(d => d.Name == "Meter").Controls.Select(c => c.Name));
            vm.Dispose();
        }

        [Fact]
        public void LabArchiveWithItsDriverIsLoadedEditedSavedAndReloadedEqual()
        {
            string dir = NewFolder();
            // DriverPath points at this folder, so Script meter.py resolves to the file written
            // here.
            File.WriteAllText(Path.Combine(dir, "meter.py"), "class meter:\n    pass\n");
            string path = WriteWorkspace(dir, "<DriverPath>" + dir + "</DriverPath>", TcpPort("A", 5020),
                "<Meter><Port>A</Port><Type>IOGeneral</Type><Enable>True</Enable><Script>meter.py</Script>" +
                "<volt type=\"control\"><Method>R</Method><Expression>0</Expression></volt></Meter>");
            string lab = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".lab"); // its own folder under the temporary DalvaNia_lab
            // The arguments are evaluated before path is reassigned, so the old lab.xml moves to a
            // GUID-named .xml beside the future .lab, and later steps use that new name.
            File.Move(path, path = Path.ChangeExtension(lab, ".xml"));

            // The .xml saved as a .lab, as the editor offers it; the driver goes inside.
            var doc = new ConfigDocument();
            doc.Load(path);
            // Accepting the upgrade makes the save produce a .lab. The wait on FilePath shows that
            // the document now points at the archive.
            var vm = new ConfigFileViewModel(doc) { ConfirmUpgradeXmlToLab = _ => true };
            vm.SaveCommand.Execute(null);
            Workspace.WaitFor(() => doc.FilePath == lab, "the save as .lab");
            vm.Dispose();

            // Loaded from the archive, edited, saved into it.
            doc = new ConfigDocument();
            doc.Load(lab);
            DeviceNode meter = doc.AllDevices.Single();
            // Loading the archive sets PyDriver to a script file that exists on disk, and the
            // archive holds the driver under drivers/.
            Assert.True(File.Exists(meter.Fields["PyDriver"]));
            Assert.True(doc.LabContainsEntry("drivers/meter.py"));
            vm = new ConfigFileViewModel(doc);
            var errors = new List<string>();
            vm.ShowError += errors.Add;
            vm.SelectedDevice = meter;
            vm.NewControlCommand.Execute(null);
            Assert.True(vm.RenameControl(vm.SelectedControl, "curr"));
            Assert.True(vm.RenameDevice(meter, "Meter2"));
            vm.SaveCommand.Execute(null);
            Workspace.WaitFor(() => !doc.IsDirty || errors.Count > 0, "the save");
            Assert.Empty(errors);
            vm.Dispose();

            var reloaded = new ConfigDocument();
            reloaded.Load(lab);
            Assert.Equal(Dump(doc), Dump(reloaded));
            Assert.Equal(new[] { "volt", "curr" }, reloaded.AllDevices.Single(d => d.Name == "Meter2").Controls.Select(c => c.Name));
            // The packed driver's metadata now lists the new control curr, while the class body
            // stays at the end. Line endings are normalised before comparing, so the check holds
            // for both CRLF and LF.
            using (var zip = new System.IO.Compression.ZipArchive(File.OpenRead(lab)))
            using (var reader = new StreamReader(zip.GetEntry("drivers/meter.py").Open()))
            {
                string driver = reader.ReadToEnd();
                Assert.Contains("<curr type=\"control\">", driver);
                Assert.EndsWith("class meter:\n    pass\n", driver.Replace("\r\n", "\n"));
            }

            // An older .lab of the same name in another folder loads its own content, not the one extracted before.
            string other = Path.Combine(NewFolder(), Path.GetFileName(lab));
            doc = new ConfigDocument();
            doc.Load(path);
            doc.SaveAs(other);
            // The file is backdated a day so it is older than the archive loaded above. The load
            // must still read its own content.
            File.SetLastWriteTimeUtc(other, DateTime.UtcNow.AddDays(-1));
            reloaded = new ConfigDocument();
            reloaded.Load(other);
            Assert.Equal("Meter", reloaded.AllDevices.Single().Name);
        }

        /// <summary>A .lab that the editor saved loads through Info and Port as the WPF front end loads it, and its device
        /// runs the driver packed in it (the script it was made from is gone).</summary>
        [Fact]
        public void LabWorkspaceRunsTheDriverPackedInIt()
        {
            string dir = NewFolder();
            // A free TCP port is served by a PinBoard, which records the pin levels that the
            // driver writes.
            int tcp = Workspace.FreePort();
            var board = new PinBoard();
            Servers.Tcp(board, tcp);
            // The driver keeps the SendData callback it is given in load, and any setValue sends
            // "pin 2 hi".
            File.WriteAllText(Path.Combine(dir, "pins.py"), "class pins:\n    def load(self, param):\n        self.SendData = param['SendData']\n" +
                "    def initialize(self):\n        pass\n    def end(self):\n        pass\n    def getValue(self, control):\n        pass\n" +
                "    def setValue(self, control, sv):\n        self.SendData('pin 2 hi\\n')\n    def receiver(self, rawdata):\n        pass\n");
            string path = WriteWorkspace(dir, "<DriverPath>" + dir + "</DriverPath>", TcpPort("A", tcp),
                "<Pins><Port>A</Port><Class></Class><Type>IOGeneral</Type><Enable>True</Enable><Driver>PyDriver</Driver><Group></Group><Script>pins.py</Script>" +
                "<pin type=\"control\"><Method>W</Method><Expression>on</Expression></pin></Pins>");
            string lab = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".lab");
            var doc = new ConfigDocument();
            doc.Load(path);
            doc.SaveAs(lab);
            // The source script is deleted, so only the copy packed in the .lab can run.
            File.Delete(Path.Combine(dir, "pins.py"));

            AppServices.Initialize();
            // Dialogs records any dialog raised while it is alive, and loading the .lab must raise
            // none.
            using (var dialogs = new Dialogs())
            {
                AppServices.Config.Load(lab);
                Assert.Empty(dialogs.Seen);
            }
            Assert.Equal(lab, AppServices.Config.FilePath);
            try
            {
                AppServices.PortManager.Load();
                var messages = new System.Collections.Concurrent.ConcurrentQueue<object>();
                // The port's messages are collected only to enrich the failure text if the write
                // never arrives.
                PortWrapper.Port.PortList["A"].ShowMsg += messages.Enqueue;
                AppServices.PortManager.OpenAllAsync().Wait();
                AppServices.PortManager.SetExpression("Pins", "pin", "on");
                // Pin 2 reading hi proves that the packed script's setValue ran for the expression
                // "on".
                Workspace.WaitFor(() => board.Pins.TryGetValue(2, out string level) && level == "hi", "the packed script's write", () => ": " + string.Join(" | ", messages));
            }
            finally
            {
                // The ports are stopped, closed and unloaded so the static port state does not
                // leak into other tests.
                AppServices.PortManager.PollAbortAll();
                AppServices.PortManager.CloseAll();
                AppServices.PortManager.Unload();
            }
        }

        [Fact]
        public async Task SaveAtTheTrialLimitWaitsForTheUsersConsent()
        {
            string dir = NewFolder();
            string path = WriteWorkspace(dir, "", TcpPort("A", 5020), "");
            string before = File.ReadAllText(path);
            var doc = new ConfigDocument();
            doc.Load(path);
            var vm = new ConfigFileViewModel(doc);
            var asked = new List<string>();
            // The handler records each question and declines, so an over-limit save must not
            // proceed.
            vm.ConfirmTrialOverLimit = message => { asked.Add(message); return false; };
            vm.NewPortCommand.Execute(null);
            // The probe is forced to report the trial limit as reached.
            TrialLimitProbe.Checker = () => Task.FromResult(true);
            try
            {
                vm.SaveCommand.Execute(null);
                Workspace.WaitFor(() => asked.Count > 0, "the trial limit question");
                // The pause gives a wrongly unblocked save time to write. The file must still
                // match its old text and the document must stay dirty.
                Thread.Sleep(300);
                Assert.True(doc.IsDirty);
                Assert.Equal(before, File.ReadAllText(path));
                // Save As asks again, and after the refusal the target file is not created.
                await vm.SaveAsPath(Path.Combine(dir, "other.xml"));
                Assert.Equal(2, asked.Count);
                Assert.False(File.Exists(Path.Combine(dir, "other.xml")));

                // Under the limit the save goes ahead unasked.
                TrialLimitProbe.Checker = () => Task.FromResult(false);
                vm.SaveCommand.Execute(null);
                Workspace.WaitFor(() => !doc.IsDirty, "the save");
                Assert.Equal(2, asked.Count);
            }
            finally
            {
                // The probe is static, so it is reset here for the tests that follow.
                TrialLimitProbe.Checker = null;
                vm.Dispose();
            }
        }

        [Fact]
        public void MessageBusDeliversToSubscribersUntilTheyUnsubscribe()
        {
            AppServices.Initialize();
            IMessageBus bus = AppServices.MessageBus;
            // Every access returns the same bus instance.
            Assert.Same(bus, AppServices.MessageBus);
            Assert.IsType<MessageBus>(bus);

            var first = new List<string>();
            var second = new List<string>();
            var status = new List<PortStatusChanged>();
            IDisposable a = bus.Subscribe<LogMessage>(m => first.Add(m.Text));
            IDisposable b = bus.Subscribe<LogMessage>(m => second.Add(m.Text));
            IDisposable c = bus.Subscribe<PortStatusChanged>(status.Add);

            // A LogMessage reaches both LogMessage subscribers and not the PortStatusChanged one.
            bus.Publish(new LogMessage("one"));
            Assert.Equal(new[] { "one" }, first);
            Assert.Equal(new[] { "one" }, second);
            Assert.Empty(status);

            a.Dispose();
            // Disposing a subscription twice is accepted, and it removes only that subscriber.
            a.Dispose();
            bus.Publish(new LogMessage("two"));
            bus.Publish(new PortStatusChanged("A", true));
            Assert.Equal(new[] { "one" }, first);
            Assert.Equal(new[] { "one", "two" }, second);
            Assert.Equal("A", status.Single().PortName);
            Assert.True(status.Single().IsOpen);

            b.Dispose();
            c.Dispose();
            // With every subscription disposed, "three" reaches no list.
            bus.Publish(new LogMessage("three"));
            Assert.Equal(new[] { "one", "two" }, second);
        }

        [Fact]
        public async Task MainViewModelOpensPollsAndClosesPortsThroughTheAdapters()
        {
            string dir = NewFolder();
            int tcp = Workspace.FreePort();
            var board = new PinBoard();
            Servers.Tcp(board, tcp);
            // MFC has no Script element here, and the port is the live test server.
            string path = WriteWorkspace(dir, "<ChartPoints>700</ChartPoints><ResultPoints>800</ResultPoints>", TcpPort("A", tcp), FlowController("MFC", "A", null));

            AppServices.Initialize();
            var vm = new MainViewModel();
            vm.SetServices(AppServices.PortManager, AppServices.Config, AppServices.MessageBus);
            var status = new List<PortStatusChanged>();
            // Additions are locked, so publishes from another thread cannot corrupt the list.
            using (AppServices.MessageBus.Subscribe<PortStatusChanged>(m => { lock (status) status.Add(m); }))
            {
                try
                {
                    // Loading through the shared config updates the view model, and Settings take
                    // ChartPoints and ResultPoints from the Info section.
                    AppServices.Config.Load(path);
                    Assert.True(vm.IsConfigLoaded);
                    Assert.Equal(path, vm.ConfigFilePath);
                    Assert.Equal("Test", vm.Workspace);
                    Assert.Equal(700, AppServices.Config.Settings.ChartPoints);
                    Assert.Equal(800, AppServices.Config.Settings.ResultPoints);
                    Assert.Equal("127.0.0.1", AppServices.Config.PortConfigs["A"].IP);

                    // InitialLoad builds one entry per port, listing port A's primary device MFC
                    // in group gas with flow as a writable control.
                    vm.InitialLoad();
                    var info = vm.GetPortInfos().Single();
                    Assert.Equal("A", info.Name);
                    var device = info.PrimaryDevices.Single();
                    Assert.Equal("MFC", device.Name);
                    Assert.Equal("gas", device.Group);
                    Assert.Contains("flow", device.WriteControls);
                    Assert.Equal("A", vm.GetPrimaryPort("MFC"));

                    // PortsOpen is set when the call returns. AreAllPortsOpen is polled because
                    // the port may open later.
                    await vm.OpenPortsAsync();
                    Assert.True(vm.PortsOpen);
                    Workspace.WaitFor(() => vm.AreAllPortsOpen, "the port to open");
                    Assert.Contains(status, s => s.PortName == "A" && s.IsOpen);

                    // The Monitor tab's device and port tabs, as the main window loads them: a Confirm sets the device, and a
                    // read interval given while the port runs is its poll rate at once.
                    vm.LoadTabViewModels();
                    WriteControlViewModel flow = vm.DeviceTabs.Single().WriteControls.Single(c => c.ControlName == "flow");
                    flow.Expression = "40";
                    // Confirming 40 must reach the server as that exact command text, and the
                    // failure text lists everything received.
                    flow.ConfirmCommand.Execute(null);
                    Workspace.WaitFor(() => board.Received.Contains("pwm 9 width 20000"), "the write of 40",
                        () => ": " + string.Join(" | ", board.Received));
                    Workspace.WaitFor(() => (vm.GetControlAllValues("MFC", "flow")?.Length ?? 0) > 0, "a reading of flow");
                    Assert.NotNull(AppServices.PortManager.GetLastValue("MFC", "flow"));
                    // A new read interval is written into the running port's intervals at once. At
                    // most one extra reading in 1.5 seconds shows the 5000 rate took effect.
                    vm.PortTabs.Single().ReadInterval = 5000;
                    Assert.Equal(5000, PortWrapper.Port.PortList["A"].Intervals[2]);
                    int readings = vm.GetControlAllValues("MFC", "flow").Length;
                    Thread.Sleep(1500);
                    Assert.True(vm.GetControlAllValues("MFC", "flow").Length - readings <= 1);

                    // Closing clears both flags and publishes a closed status for A.
                    await vm.ClosePortsAsync();
                    Assert.False(vm.PortsOpen);
                    Assert.False(vm.AreAllPortsOpen);
                    Assert.Contains(status, s => s.PortName == "A" && !s.IsOpen);
                }
                finally
                {
                    // Every port's polling is aborted before the ports close, and the port manager
                    // is unloaded so the static state is released.
                    foreach (PortWrapper.Port port in PortWrapper.Port.PortList.Values)
                        port.poll_abort();
                    PortWrapper.Port.close();
                    AppServices.PortManager.Unload();
                }
            }
        }

        [Fact]
        public void DriverMetadataIsReadFromAndWrittenToTheScriptsCommentBlock()
        {
            string dir = NewFolder();
            string script = Path.Combine(dir, "meter.py");
            const string body = "class meter:\n    pass\n";
            // The script starts with a commented metadata block that sets Group and declares a
            // control named curr.
            File.WriteAllText(script,
                "# === DEVICE_META ===\n" +
                "# <Device>\n" +
                "#   <Group>IV</Group>\n" +
                "#   <curr type=\"control\"><Method>R</Method><Expression>0</Expression></curr>\n" +
                "# </Device>\n" +
                "# === END_META ===\n" + body);
            string path = WriteWorkspace(dir, "<DriverPath>" + dir + "</DriverPath>", TcpPort("A", 5020),
                "<Meter><Port>A</Port><Type>IOGeneral</Type><Enable>True</Enable><Script>meter.py</Script>" +
                "<volt type=\"control\"><Method>W/R</Method><Expression>0</Expression></volt></Meter>");

            // Read on load: missing items come from the script, the workspace's own stay.
            var doc = new ConfigDocument();
            // On load the workspace's own volt stays first, curr is appended from the script, and
            // Group comes from the block. One control was imported.
            doc.Load(path);
            DeviceNode meter = doc.AllDevices.Single();
            Assert.Equal(new[] { "volt", "curr" }, meter.Controls.Select(c => c.Name));
            Assert.Equal("IV", meter.Fields["Group"]);
            Assert.Equal(1, doc.LastDriverImportControls);

            // Written on save: the block is replaced, the code kept; port and script names stay out of it.
            meter.Fields["Class"] = "Source";
            var mode = new ControlNode(meter, "mode");
            mode.Fields["Method"] = "W";
            mode.Fields["Expression"] = "ON;OFF";
            meter.Controls.Add(mode);
            doc.Save();
            Assert.Equal(1, doc.LastDriverSyncWritten);
            string text = File.ReadAllText(script);
            Assert.EndsWith(body, text.Replace("\r\n", "\n"));
            Assert.StartsWith("# === DEVICE_META ===", text);
            // The block keeps device settings and controls but leaves out Port and Script.
            string xml = DriverMetadata.ExtractXmlFromCommentBlock(text);
            Assert.Contains("<Class>Source</Class>", xml);
            Assert.Contains("<mode type=\"control\">", xml);
            Assert.DoesNotContain("<Port>", xml);
            Assert.DoesNotContain("<Script>", xml);

            var fresh = new DeviceNode(null, "Fresh");
            // Applying the file to a new device with no parent returns (2, 3) and gives it all
            // three controls in block order.
            Assert.Equal((2, 3), DriverMetadata.TryApplyFromFile(script, fresh));
            Assert.Equal(new[] { "volt", "curr", "mode" }, fresh.Controls.Select(c => c.Name));

            // A script without a block gets one at its top, commented for its language.
            string lua = Path.Combine(dir, "other.lua");
            File.WriteAllText(lua, "return {}\n");
            Assert.True(DriverMetadata.TryWriteToFile(lua, meter));
            string luaText = File.ReadAllText(lua);
            Assert.StartsWith("-- === DEVICE_META ===", luaText);
            Assert.EndsWith("return {}\n", luaText);
            Assert.StartsWith("// === DEVICE_META ===", DriverMetadata.BuildEmptyMetaBlock(".cs"));
        }
    }
}
