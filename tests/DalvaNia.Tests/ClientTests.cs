using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BasicTool;
using DalvaNia.Core.Interfaces;
using Infos;
using Instruments;
using PortWrapper;
using Xunit;
using ZedGraph;

namespace DalvaNia.Tests
{
    /// <summary>The WinForms client as a user runs it, through its own handlers, on the example workspace's devices.</summary>
    public abstract class ClientFixture : IDisposable
    {
        /// <summary>The running test's guard: a box that the client raises and no test expects fails the test.</summary>
        private static Dialogs unexpected;
        protected readonly PinBoard board = new PinBoard();
        protected readonly string workspace;
        /// <summary>The workspace's name, new for each test: Mono may leave a closed window of an earlier test
        /// behind, and a window with the same title makes a client ask for another file.</summary>
        protected readonly string name = "Lab" + Guid.NewGuid().ToString("N").Substring(0, 8);

        protected ClientFixture()
        {
            int port = Workspace.FreePort();
            Servers.Tcp(board, port);
            workspace = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(workspace, File.ReadAllText(Path.Combine(Sandbox.Output, "Example", "DemoLab.xml"))
                .Replace("<Workspace>DemoLab</Workspace>", "<Workspace>" + name + "</Workspace>").Replace("<Port>5020</Port>", "<Port>" + port + "</Port>").Replace("<Enable>True</Enable>\n      <Interval_read_min>50</Interval_read_min>\n      <Interval_write_min>50</Interval_write_min>\n      <Interval_read>1000</Interval_read>", "<Enable>False</Enable>\n      <Interval_read_min>50</Interval_read_min>\n      <Interval_write_min>50</Interval_write_min>\n      <Interval_read>1000</Interval_read>"));
            ConfigInfo.SetConfigValue("language", "en");
            ContinuationsOnThisThread();
            unexpected = Dialogs.Unexpected();
        }

        /// <summary>
        /// Mono's WinForms posts the continuation of every await on a window's thread to one control, made on the first
        /// thread that made a control. The test runner may run a later test class on another thread: the client's awaits
        /// (the cloud link, the notebook sign-in) would then wait for a thread that no one pumps. The control is made
        /// again on the thread of the test.
        /// </summary>
        private static void ContinuationsOnThisThread()
        {
            FieldInfo field = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);
            if (((Control)field.GetValue(null)).InvokeRequired)
            {
                var control = new Control();
                control.CreateControl();
                field.SetValue(null, control);
            }
        }

        /// <summary>Closes the clients a test left open, also when it failed, so that no port stays for the next one.</summary>
        public virtual void Dispose()
        {
            Dialogs guard = unexpected;
            unexpected = null;
            guard.Dispose();
            foreach (Client client in Application.OpenForms.OfType<Client>().Where(c => !c.IsDisposed).ToList())
                Close(client);
            Port.Dispose();
            Assert.True(guard.Seen.Count == 0, "a box the test did not expect: " + string.Join("; ", guard.Seen));
        }

        private static void NoUnexpectedBox()
        {
            if (unexpected != null)
                Assert.True(unexpected.Seen.Count == 0, "a box the test did not expect: " + string.Join("; ", unexpected.Seen));
        }

        protected static T Field<T>(object form, string name)
        {
            for (Type t = form.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (field != null)
                    return (T)field.GetValue(form);
            }
            throw new MissingFieldException(name);
        }

        /// <summary>Pumps the message loop until the condition holds. The limit only ends a wait that would never end: on
        /// a busy machine the client's work may take many times longer than on an idle one.</summary>
        protected static void Until(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                NoUnexpectedBox();
                Assert.True(watch.ElapsedMilliseconds < 90000, "timed out waiting for " + what);
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        protected Client Start(Func<Client> create = null)
        {
            Info.SetInfoFileName(workspace);
            var client = create?.Invoke() ?? new Client(new string[0]);
            client.Show();
            Application.DoEvents();
            NoUnexpectedBox();
            return client;
        }

        protected static void Close(Client client)
        {
            using (new Dialogs(client))
            {
                client.Close();
                Until(() => client.IsDisposed, "the window to close");
            }
            // Closing clicks Stop, which closes the ports on a task of its own a second later: let
            // it finish before the next workspace loads. That task may wait for the closed window's
            // thread for ever, and the ports' timers would poll on and starve the thread pool.
            var watch = Stopwatch.StartNew();
            Until(() => watch.ElapsedMilliseconds > 1500, "Stop");
            foreach (Port port in Port.PortList.Values)
                port.poll_abort();
            Port.close();
            Port.Dispose();
        }
    }

    public class ClientTests : ClientFixture
    {
        [Fact]
        public void StartLoadsTheWorkspaceIntoTabs()
        {
            // A comment inside a device entry is no setting or control of it.
            File.WriteAllText(workspace, File.ReadAllText(workspace).Replace("<Group>volts</Group>", "<Group>volts</Group><!-- the 10 V range -->"));
            Client client = Start();
            try
            {
                Assert.Equal(name + " Client v3.3.1", client.Text);
                Assert.Equal(new[] { "MFC", "DMM" }, Field<TabControl>(client, "deviceTab").TabPages.Cast<TabPage>().Select(p => p.Text));
                Assert.Equal(new[] { "Board", "Meter" }, Field<TabControl>(client, "portTab").TabPages.Cast<TabPage>().Select(p => p.Text));
                Assert.Equal(new[] { "gas", "volts" }, Field<TabControl>(client, "AxisSet_Tab").TabPages.Cast<TabPage>().Select(p => p.Text));
            }
            finally
            {
                Close(client);
            }
        }

        [Fact]
        public void WorkspaceOpenInAnotherWindowAsksForAnotherFile()
        {
            using (var other = new Form { Text = name + " Client v3.3.1" })
            {
                other.Show();
                Application.DoEvents();
                var dialogs = new Dialogs(other);
                Client client = Start();
                try
                {
                    Until(() => dialogs.Seen.Count > 0, "the question");
                    Assert.Equal("Open ConfigFile", dialogs.Seen[0]);
                }
                finally
                {
                    dialogs.Dispose();
                    Close(client);
                }
            }
        }

        [Fact]
        public void RunPollsChartsAndWritesUntilStop()
        {
            Client client = Start();
            try
            {
                client.RunButton.PerformClick();
                Until(() => Port.PortList["Board"].IsOpen && client.StopButton.Enabled, "the ports to open");

                var flow = (TextBox)Field<TabControl>(client, "deviceTab").Controls.Find("MFC_flow_TextBox", true).Single();
                flow.Text = "50";
                ((Button)Field<TabControl>(client, "deviceTab").Controls.Find("MFC_flow_Button", true).Single()).PerformClick();
                Until(() => board.Received.Contains("pwm 9 width 25000"), "the set point at the instrument");

                MasterPane panes = Field<ZedGraphControl>(client, "zedGraph1").MasterPane;
                Until(() => panes["gas"]?.CurveList["MFC"]?.Points.Count > 2 && panes["gas"].CurveList["MFC"].Points[panes["gas"].CurveList["MFC"].Points.Count - 1].Y == 50.19, "the chart");

                client.StopButton.PerformClick();
                Until(() => !Port.PortList["Board"].IsOpen && client.RunButton.Enabled, "the ports to close");
            }
            finally
            {
                Close(client);
            }
        }

        /// <summary>A chart view that keeps the groups, titles and each curve's y values it is sent.</summary>
        private sealed class RecordingChart : ICVDChart
        {
            public readonly List<string> Groups = new List<string>();
            public readonly Dictionary<string, string> Titles = new Dictionary<string, string>();
            public readonly Dictionary<string, List<double>> Curves = new Dictionary<string, List<double>>();
            public int Resets, Refreshes;

            public void SyncGroups(IEnumerable<string> desiredGroups) { Groups.Clear(); Groups.AddRange(desiredGroups); }
            public void SetAxisTitles(string group, string xTitle, string yTitle) => Titles[group] = xTitle + " / " + yTitle;
            public bool HasGroup(string group) => Groups.Contains(group);
            public bool HasCurve(string group, string curveName) => Curves.ContainsKey(group + "/" + curveName);
            public void EnsureCurve(string group, string curveName, double[] xs, double[] ys)
            {
                if (!HasCurve(group, curveName)) Curves[group + "/" + curveName] = new List<double>(ys);
            }
            public void AppendPoints(string group, string curveName, double[] newXs, double[] newYs, int removeFromFront)
            {
                Curves[group + "/" + curveName].RemoveRange(0, removeFromFront);
                Curves[group + "/" + curveName].AddRange(newYs.Take(newXs.Length));
            }
            public void RemoveCurve(string group, string curveName) => Curves.Remove(group + "/" + curveName);
            public void ClearGroup(string group) { }
            public void ClearAllCurves() { }
            public void ResetAll() { Resets++; Curves.Clear(); }
            public void RefreshIfDirty() => Refreshes++;
            public byte[] CapturePng() => null;
            public void SaveImage(string filePath) { }
        }

        private sealed class ChartClient : Client
        {
            private readonly ICVDChart chart;
            public ChartClient(ICVDChart chart) : base(new string[0]) { this.chart = chart; }
            protected override ICVDChart Chart => chart;
        }

        [Fact]
        public void RunFeedsTheFormsChart()
        {
            var chart = new RecordingChart();
            Client client = Start(() => new ChartClient(chart));
            try
            {
                client.RunButton.PerformClick();
                Until(() => chart.Resets == 1 && chart.Curves.TryGetValue("gas/MFC", out List<double> flow) && flow.Count > 3, "the chart");
                Assert.Equal(new[] { "gas", "volts" }, chart.Groups);
                Assert.Equal(Devices.Device.TimeLabel + " / flow", chart.Titles["gas"]);
                // The meter's port is off: its curve is there, without points.
                Assert.Empty(chart.Curves["volts/DMM"]);
                Until(() => Equals(Port.PortList["Board"].DeviceList["MFC"].ResultList["flow"].LastValue(), chart.Curves["gas/MFC"].Last()), "the newest reading");
            }
            finally
            {
                Close(client);
            }
        }

        /// <summary>The WPF front end lists no group "None" (nor "无", "none"): its device is not charted, and the
        /// listed groups are, every tick.</summary>
        [Fact]
        public void DeviceOfAHiddenGroupLeavesTheOthersCharted()
        {
            File.WriteAllText(workspace, File.ReadAllText(workspace).Replace("<Group>volts</Group>", "<Group>None</Group>"));
            var chart = new RecordingChart();
            Client client = Start(() => new ChartClient(chart));
            try
            {
                client.ClearChartGroups();
                client.AddChartGroup("gas");
                client.RunButton.PerformClick();
                Until(() => chart.Refreshes > 3 && chart.Curves.TryGetValue("gas/MFC", out List<double> flow) && flow.Count > 3, "the chart");
                Assert.Equal(new[] { "gas" }, chart.Groups);
                Assert.Equal(new[] { "gas/MFC" }, chart.Curves.Keys);
            }
            finally
            {
                Close(client);
            }
        }

        private static void Save(Client client, string saved)
        {
            using (var dialogs = new Dialogs(client))
            {
                dialogs.Paths.Enqueue(saved);
                // The chart image follows under the name given without a type: the dialog adds the type it offers first.
                dialogs.Paths.Enqueue(Path.ChangeExtension(saved, null));
                typeof(Form_com.MainForm1).GetMethod("SaveData_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(client, new object[] { client, EventArgs.Empty });
            }
        }

        [Fact]
        public void SaveDataWritesTheResults()
        {
            Client client = Start();
            string saved = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                // With no readings yet, the file holds the header alone.
                string empty = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N") + ".txt");
                Save(client, empty);
                Assert.Equal(new[] { "MFC_flow\tMFC_Time\tDMM_value\tDMM_Time\t" }, File.ReadAllLines(empty));

                client.RunButton.PerformClick();
                Until(() => Port.PortList["Board"].DeviceList["MFC"].ResultList["flow"].Count > 3, "some readings");
                client.StopButton.PerformClick();
                Until(() => client.RunButton.Enabled, "the ports to close");

                Save(client, saved);
                string[] lines = File.ReadAllLines(saved);
                // A column a device under its first port, read or time results only; no readings give Null.
                Assert.Equal("MFC_flow\tMFC_Time\tDMM_value\tDMM_Time\t", lines[0]);
                Assert.True(lines.Length > 3);
                string[] row = lines[1].Split('\t');
                Assert.True(double.TryParse(row[0], out _) && double.TryParse(row[1], out _));
                Assert.Equal(new[] { "Null", "Null", "" }, row.Skip(2));
                // A row for every reading, the last one included.
                List<double> flow = Port.PortList["Board"].DeviceList["MFC"].ResultList["flow"].real;
                Assert.Equal(flow.Count + 1, lines.Length);
                Assert.Equal(flow.Last().ToString(), lines.Last().Split('\t')[0]);
                using (var image = System.Drawing.Image.FromFile(Path.ChangeExtension(saved, "png")))
                    Assert.True(image.Width > 0);
            }
            finally
            {
                Close(client);
            }
        }
    
        [Fact]
        public void EmergencyStopLockAndLogFlag()
        {
            Client client = Start();
            try
            {
                ToolStripItemCollection items = Field<ToolStrip>(client, "toolStrip1").Items;
                client.RunButton.PerformClick();
                Until(() => Port.PortList["Board"].IsOpen && client.StopButton.Enabled, "the ports to open");
                Devices.Device mfc = Port.PortList["Board"].DeviceList["MFC"];
                mfc.ExpressionList["flow"] = "T*10";
                Until(() => board.Received.Count(c => c.StartsWith("pwm 9 width")) > 2, "the ramp");

                // The red STOP ends what runs: the ramp is dropped and no more is written.
                items.Cast<ToolStripItem>().Single(i => i.Text == "STOP").PerformClick();
                Until(() => (string)mfc.ExpressionList["flow"] == "", "the emergency stop");
                int written = board.Received.Count(c => c.StartsWith("pwm 9 width"));
                var watch = Stopwatch.StartNew();
                Until(() => watch.ElapsedMilliseconds > 1000, "a second");
                Assert.Equal(written, board.Received.Count(c => c.StartsWith("pwm 9 width")));

                ToolStripItem lockButton = items.Cast<ToolStripItem>().Single(i => i.Text == "Lock");
                lockButton.PerformClick();
                Assert.False(client.LockStatus || Field<TabControl>(client, "deviceTab").Enabled);
                Assert.Equal("Unlock", lockButton.Text);
                lockButton.PerformClick();
                Assert.True(client.LockStatus && Field<TabControl>(client, "deviceTab").Enabled);

                ToolStripButton log = Field<ToolStripButton>(client, "toolStripButton_Log");
                client.ShowMsg("something happened");
                Until(() => log.BackColor == System.Drawing.Color.OrangeRed, "the log flag");
                log.PerformClick();
                var logForm = Field<Form_com.LogForm>(client, "Log");
                Assert.True(logForm.Visible);
                Assert.Contains("something happened", logForm.LogText.Text);
                Assert.NotEqual(System.Drawing.Color.OrangeRed, log.BackColor);
            }
            finally
            {
                Close(client);
            }
        }
    
        [Fact]
        public void IntervalAndEnableBoxesReachThePorts()
        {
            Client client = Start();
            try
            {
                client.RunButton.PerformClick();
                Devices.Device mfc = Port.PortList["Board"].DeviceList["MFC"];
                Until(() => mfc.ResultList["Time"].Count > 1, "the first readings");
                var interval = (NumericUpDown)Field<TabControl>(client, "portTab").Controls.Find("Board_interval_read", true).Single();
                interval.Value = 100;
                typeof(Form_com.MainForm1).GetMethod("Interval_KeyPress", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(client, new object[] { interval, new KeyPressEventArgs('\r') });
                Assert.Equal(100, Port.PortList["Board"].Intervals[2]);
                // The running port polls at the new interval at once: 15 readings in 1.5 s, not 3.
                int before = mfc.ResultList["Time"].Count;
                var watch = Stopwatch.StartNew();
                Until(() => watch.ElapsedMilliseconds > 1500, "some readings");
                Assert.True(mfc.ResultList["Time"].Count - before > 8, (mfc.ResultList["Time"].Count - before) + " readings");

                // Unchecking a port's box unchecks its devices, and they stop.
                var portBox = Field<TabControl>(client, "portTab").TabPages["Board"].Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<CheckBox>().Single();
                portBox.Checked = false;
                Assert.False(Port.PortList["Board"].enable);
                Assert.False(Port.PortList["Board"].DeviceList["MFC"].IsEnable);
            }
            finally
            {
                Close(client);
            }
        }

        [Fact]
        public void ChartSettingsApplyToTheirGroup()
        {
            Client client = Start();
            try
            {
                client.RunButton.PerformClick();
                MasterPane panes = Field<ZedGraphControl>(client, "zedGraph1").MasterPane;
                Until(() => panes["gas"]?.CurveList["MFC"]?.Points.Count > 2, "the chart");
                Control axes = Field<TabControl>(client, "AxisSet_Tab");

                // Unticked, the x axis keeps its range though the ticked y axis rescales the pane every tick.
                ((CheckBox)axes.Controls.Find("gas_xautoscale", true).Single()).Checked = false;
                double max = panes["gas"].XAxis.Scale.Max;
                PointPairList points = (PointPairList)panes["gas"].CurveList["MFC"].Points;
                Until(() => points[points.Count - 1].X > max, "readings past the axis");
                int seen = points.Count;
                Until(() => points.Count > seen, "the next tick");
                Assert.Equal(max, panes["gas"].XAxis.Scale.Max);

                ((ComboBox)axes.Controls.Find("gas_yscale", true).Single()).SelectedItem = "Logarithmic";
                Assert.Equal(AxisType.Log, panes["gas"].YAxis.Type);
                Assert.Equal(AxisType.Linear, panes["volts"].YAxis.Type);

                ((Button)axes.Controls.Find("gas_ChartClear", true).Single()).PerformClick();
                Assert.Equal(0, panes["gas"].CurveList["MFC"].Points.Count);

                // A double-click on a pane shows it alone; the next one goes back.
                int count = panes.PaneList.Count;
                MethodInfo zoom = typeof(Form_com.MainForm1).GetMethod("zedGraph1_DoubleClickEvent", BindingFlags.Instance | BindingFlags.NonPublic);
                var inside = new MouseEventArgs(MouseButtons.Left, 2, (int)(panes["gas"].Rect.X + panes["gas"].Rect.Width / 2), (int)(panes["gas"].Rect.Y + panes["gas"].Rect.Height / 2), 0);
                zoom.Invoke(client, new object[] { Field<ZedGraphControl>(client, "zedGraph1"), inside });
                Assert.Equal(count + 1, panes.PaneList.Count);
                zoom.Invoke(client, new object[] { Field<ZedGraphControl>(client, "zedGraph1"), inside });
                Assert.Equal(count, panes.PaneList.Count);
            }
            finally
            {
                Close(client);
            }
        }
    }
}
