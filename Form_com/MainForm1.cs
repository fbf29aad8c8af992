/*
 * Builds and drives the main instrument window. On load it picks a workspace configuration, loads
 * the ports and their devices, and builds one device tab per device, one port tab per port and one
 * axis-settings tab per chart group. Edits in those tabs write straight into the device and port
 * objects in Port.PortList, which the handlers find by splitting control names such as
 * device_command on underscores. Run opens the ports on a worker task and starts the poll timer;
 * each tick keeps one chart pane per group listed in groupCombox and appends new readings to one
 * curve per enabled device. Stop aborts polling and closes the ports, and the save methods read
 * the same result lists the chart plots.
 */
using System;
using System.Threading.Tasks;
using NationalInstruments.NI4882;
using ZedGraph;
using PortWrapper;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using System.Xml;
using System.Threading;

using Infos;
using BasicTool;
using Devices;
using System.Collections.Generic;
using OneNoteWR;

namespace Form_com
{
    //The master form
    public abstract partial class MainForm1 : Form
    {
        public string version { get; protected set; } = " v1.0";
        /// <summary>
        /// Static and starting as true, so the closing prompt and the shutdown veto apply until
        /// something sets IsRunning to false; the static SessionEnding handler reads it without a
        /// form instance. It follows the view model's IsRunning, which starts from it.
        /// </summary>
        private static bool _IsRunning = true;
        /// <summary>Holds the form's run state and lock; RunningStateChanged fires when a run starts and stops.</summary>
        public DalvaNia.Core.ViewModels.MainViewModel ViewModel { get; } = new DalvaNia.Core.ViewModels.MainViewModel { IsRunning = _IsRunning };
        public bool IsRunning
        {
            // The events fire only on a real change, so setting the same value twice raises them
            // once.
            get { return ViewModel.IsRunning; }
            set { ViewModel.IsRunning = value; }
        }
        public event RunningStateChangeHandle RunningStateChange;
        public bool LockStatus
        {
            get { return ViewModel.LockStatus; }
            set { ViewModel.LockStatus = value; }
        }

        /// <summary>
        /// Derived forms supply the message sink; Poll_Tick sends its caught exceptions here.
        /// </summary>
        public abstract void ShowMsg(object msg);

        //tabpages
        protected Dictionary<string, Dictionary<string, object[]>> deviceTabList = new Dictionary<string, Dictionary<string, object[]>>();                            // tabpge device
        /// <summary>
        /// Per port key: the entry under the port's own key holds {layout, enable CheckBox}, and
        /// the entries "interval_read" and "interval_write" hold {Label, NumericUpDown}.
        /// PortEnableChange and DeviceEnableChange reach the checkbox at index 1.
        /// </summary>
        protected Dictionary<string, Dictionary<string, object[]>> portTabList = new Dictionary<string, Dictionary<string, object[]>>();                              // tabpage port
        /// <summary>
        /// Holds only the autoscale checkboxes, keyed "&lt;group&gt;_xautoscale" and
        /// "&lt;group&gt;_yautoscale"; Poll_Tick looks them up by those exact names.
        /// </summary>
        protected Dictionary<string, object> chartSettingTabList = new Dictionary<string, object>();           //tabpage chart
        /// <summary>
        /// Per group: [0] is the x result name and [1] the y result name, with "" meaning none
        /// chosen yet. UI_dispose leaves it intact, so axis choices survive a configuration reload.
        /// </summary>
        protected Dictionary<string, string[]> AxisList = new Dictionary<string, string[]>();                                                                         //x/y axis
        protected Dictionary<string, int> SamplingInterval = new Dictionary<string, int>();
        protected int chartpoints = 1000;
        bool zedGraphClickFlag = false;

        /// <summary>
        /// Poll_Tick suffixes curve names with "_N" once this exceeds 1, so device DMM gets curve
        /// "DMM_2" when it is 2; ChartReset sets it back to 1.
        /// </summary>
        public int ChartIndex = 1;
        /// <summary>
        /// Holds the timer interval saved while the window is minimized, so it can be put back on
        /// restore.
        /// </summary>
        private int poll_interval = 500;
        public MainForm1()
        {
            InitializeComponent();
            ViewModel.RunningStateChanged += running => RunningStateChange?.Invoke(_IsRunning = running);
            // The table's styles: three equal columns; the tool strip and axis rows fit their
            // contents and the chart row takes the rest (Mono cannot read them from the resources).
            for (int i = 0; i < 3; i++)
                tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            BasicTool.Dialog.parent = this;
        }
        //load
        protected void MainForm1_Load(object sender, EventArgs e)
        {
            // The first try block settles which file to load: the recalled path, then a user
            // prompt, then the load itself. Any failure leaves an empty document, which the second
            // block treats as "ask again".
            try
            {
                //load workspace
                if (Info.InfoFilePath == "")
                {
                    Info.RecallInfoFileName();
                }
                if (Info.InfoFilePath == "")
                {
                    Info.LoadInfoFileName();
                }
                Info.Load(Info.InfoFilePath);

                //if the workspace is already open in another window, ask for another config
                if(InterComm.FindWindow(null, Info.InfoList["workspace"] + this.version) != IntPtr.Zero)
                {
                    // Another window already titled with this workspace name plus the version
                    // suffix means the workspace is in use. An empty document makes OuterXml
                    // empty, so the next block prompts for a different file.
                    Info.InfoXml = new XmlDocument();
                }
            }
            catch
            {
                Info.InfoXml = new XmlDocument();
            }

            // Loading must follow this order: Info first, then Port.Load, then UI_load, which
            // walks Port.PortList to build the tabs. An exception here is shown but does not stop
            // the form from opening.
            try
            {
                //load config
                if (Info.InfoXml.OuterXml == "")
                {
                    Info.LoadInfoFileName();
                    Info.Load(Info.InfoFilePath);
                }
                
                //load
                ConfigInfo.SetConfigValue("InfoFilePath", Info.InfoFilePath);

                PortWrapper.Port.Load();
                UI_load();
                this.setInterval();


            }
            catch (Exception ex)
            {
                MessageBox.Show("MainForm_Load: " + ex.ToString());
            }
            //sys event
            Microsoft.Win32.SystemEvents.SessionEnding += SystemEvents_SessionEnding;
        }

        private static void SystemEvents_SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            // Only a system shutdown is vetoed; a logoff or other reason passes even while
            // running.
            if (e.Reason == Microsoft.Win32.SessionEndReasons.SystemShutdown && _IsRunning)
            {
                // The box is shown on a pool thread so the handler returns at once and the cancel
                // takes effect without waiting for the user.
                _ = Task.Run(() =>
                {
                    MessageBox.Show("Windows reboot has beed canceled, because a LabElf recipe is still running!");
                });
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Must run before UI_load on a reload. UI_load adds to portTabList without checking keys,
        /// so stale entries would throw on the duplicate key. Chart panes and AxisList are not
        /// cleared here.
        /// </summary>
        protected void UI_dispose()
        {
            deviceTab.TabPages.Clear();
            portTab.TabPages.Clear();
            deviceTabList.Clear();
            portTabList.Clear();
        }
        protected void UI_load()
        {

            //load device config

            foreach (var port_k_v in Port.PortList)
            {
                foreach (var device_k_v in port_k_v.Value.DeviceList)
                {
                    // Device_Port_Index lists the ports a device sits on. Only the first listed
                    // port builds its tab, so a device shared by two ports still gets one tab; the
                    // handlers use index [0] for the same reason.
                    if (Info.Device_Port_Index[device_k_v.Key].IndexOf(port_k_v.Key) == 0)
                    {
                        var p = device_k_v.Value.ParameterList;
                        if (!deviceTabList.ContainsKey(device_k_v.Key))
                        {
                            deviceTabList.Add(device_k_v.Key, new Dictionary<string, object[]>());
                            deviceTab.TabPages.Add(device_k_v.Key, device_k_v.Key);

                            // Row 0 holds the enable box and commands start at row 2 (i is
                            // incremented before use), leaving row 1 empty. With 3 write commands
                            // the rows used are 0 and 2..4, and RowCount 3+2=5 covers them.
                            var deviceTablayout = new TableLayoutPanel()
                            {
                                Parent = deviceTab.TabPages[deviceTab.TabPages.Count - 1],
                                Dock = DockStyle.Fill,
                                ColumnCount = 3,
                                RowCount = device_k_v.Value.WriteControlList.Count + 2
                            };

                            var enable = new CheckBox()
                            {
                                Parent = deviceTablayout,
                                Checked = device_k_v.Value.IsEnable,
                                Text = "Enable Device: " + device_k_v.Key,
                                AutoSize = true
                            };
                            enable.CheckedChanged += DeviceEnableChange;
                            deviceTablayout.SetCellPosition(enable, new TableLayoutPanelCellPosition(0, 0));
                            deviceTablayout.SetColumnSpan(enable, 3);

                            // The device's own key maps to {layout, enable box}, and each command
                            // key maps to {label, input, button}. Expression_confirm reads the
                            // input at index 1.
                            deviceTabList[device_k_v.Key].Add(device_k_v.Key, new object[] { deviceTablayout, enable });
                            int i = 0;
                            foreach (string cmd in device_k_v.Value.WriteControlList)
                            {
                                i++;
                                //label
                                var label = new System.Windows.Forms.Label()
                                {
                                    Parent = deviceTablayout,
                                    Text = cmd
                                };
                                //expression
                                var expression = p[cmd + "_expression"].Split(';');
                                // An expression with no ';' gives a free-text box prefilled with
                                // the whole text. "ON;OFF" gives a combo with ON and OFF, with ON
                                // selected.
                                Control input;
                                if (expression.Length == 1)
                                {
                                    //TextBox
                                    input = new TextBox()
                                    {
                                        Parent = deviceTablayout,
                                        Text = p[cmd + "_expression"],
                                        Name = device_k_v.Key + "_" + cmd + "_TextBox"
                                    };
                                }
                                else
                                {
                                    //ComboBox
                                    input = new ComboBox()
                                    {
                                        Parent = deviceTablayout,
                                        Name = device_k_v.Key + "_" + cmd + "_TextBox"
                                    };
                                    foreach (var item in expression)
                                    {
                                        ((ComboBox)input).Items.Add(item);
                                    }

                                    ((ComboBox)input).SelectedIndex = 0;
                                }
                                // Names follow device_command_suffix, and the handlers take split
                                // parts [0] and [1]. Device keys and command names therefore must
                                // not contain '_'. For example, "DMM_VOLT_Button" gives device DMM
                                // and command VOLT.
                                input.Dock = DockStyle.Fill;
                                var confirm = new Button()
                                {
                                    Parent = deviceTablayout,
                                    Text = "Confirm",
                                    Name = device_k_v.Key + "_" + cmd + "_Button"
                                };

                                //event
                                input.KeyPress += Expression_KeyPress;
                                // The combo's handler is attached only after SelectedIndex was set
                                // to 0 above, so building the tab never pushes a value to the
                                // device.
                                if (input is ComboBox)
                                {
                                    ((ComboBox)input).SelectedIndexChanged += Expression_SelectedIndexChanged;
                                }
                                confirm.Click += Expression_confirm;

                                // set Expression position
                                deviceTablayout.SetCellPosition(label, new TableLayoutPanelCellPosition(0, i + 1));
                                deviceTablayout.SetCellPosition(input, new TableLayoutPanelCellPosition(1, i + 1));
                                deviceTablayout.SetCellPosition(confirm, new TableLayoutPanelCellPosition(2, i + 1));

                                deviceTabList[device_k_v.Key].Add(cmd, new object[] { label, input, confirm });
                            }
                            //axis
                            if (!AxisList.ContainsKey(p["group"]))
                            {
                                // Each group starts with no chosen axes;
                                // Controlselect_SelectedIndexChanged fills in defaults later.
                                AxisList.Add(p["group"], new string[] { "", "" });
                            }

                        }

                    }

                }
            }



            //Update control
            updateControl();
            //load port config
            foreach (var port in Port.PortList)
            {
                // Add throws if the port key is still present, hence the UI_dispose requirement
                // before a reload.
                portTabList.Add(port.Key, new Dictionary<string, object[]>());
                portTab.TabPages.Add(port.Key, port.Key);
                portTab.TabPages[portTab.TabPages.Count - 1].ToolTipText = port.Key;
                var portTablayout = new TableLayoutPanel()
                {
                    Parent = portTab.TabPages[portTab.TabPages.Count - 1],
                    Dock = DockStyle.Fill,
                    ColumnCount = 2,
                    RowCount = 3
                };

                //Enabled
                var enable = new CheckBox()
                {
                    Parent = portTablayout,
                    Checked = port.Value.enable,
                    Text = "Enable Port: " + port.Key,
                    AutoSize = true
                };
                enable.CheckedChanged += PortEnableChange;
                portTablayout.SetCellPosition(enable, new TableLayoutPanelCellPosition(0, 0));
                portTablayout.SetColumnSpan(enable, 2);

                portTabList[port.Key].Add(port.Key, new object[] { portTablayout, enable });

                // Row 1 is the read interval and row 2 the write interval. Intervals holds [0]
                // read minimum, [1] write minimum, [2] current read value and [3] current write
                // value.
                for (int i = 1; i < 3; i++)
                {

                    string cmd = "";
                    int minValue = 1000;
                    int nowValue = 1000;
                    switch (i)
                    {
                        case 1:
                            cmd = "interval_read";
                            minValue = port.Value.Intervals[0];
                            nowValue = port.Value.Intervals[2];
                            break;
                        case 2:
                            cmd = "interval_write";
                            minValue = port.Value.Intervals[1];
                            nowValue = port.Value.Intervals[3];
                            break;
                    }

                    var label = new System.Windows.Forms.Label()
                    {
                        Parent = (Control)portTabList[port.Key][port.Key][0],
                        Text = cmd
                    };

                    // The initializer sets Minimum before Value. A stored current interval below
                    // its minimum or above 65535 makes the Value assignment throw, which aborts
                    // UI_load.
                    var interval = new NumericUpDown()
                    {
                        Parent = (Control)portTabList[port.Key][port.Key][0],
                        Maximum = 65535,
                        Minimum = minValue,
                        Value = nowValue,
                        Name = port.Key + "_" + cmd
                    };

                    interval.KeyPress += Interval_KeyPress;

                    portTablayout.SetCellPosition(label, new TableLayoutPanelCellPosition(0, i));
                    portTablayout.SetCellPosition(interval, new TableLayoutPanelCellPosition(1, i));
                    portTabList[port.Key].Add(cmd, new object[] { label, interval });

                }

                //bind
                HandleBinding.EventBinding(port.Value, "ShowMsg", this, "ShowMsg");

            }

            //Reset Chart
            zedGraph1.MasterPane.PaneList.Clear();
            zedGraph1.MasterPane.Border.IsVisible = false;
            // Panes are recreated by Poll_Tick and laid out side by side in one row.
            zedGraph1.MasterPane.SetLayout(zedGraph1.CreateGraphics(), PaneLayout.SingleRow);
        }

        private void Expression_confirm(object sender, EventArgs e)
        {

            // The first split part is the device key and the second the command, which indexes
            // both deviceTabList and ExpressionList.
            string[] name = ((Button)sender).Name.Split('_');
            var port = Info.Device_Port_Index[name[0]][0];
            var device = Port.PortList[port].DeviceList[name[0]];
            device.ExpressionList[name[1]] = ((Control)deviceTabList[name[0]][name[1]][1]).Text;
            if (device.ExpressionList[name[1]].ToString().Trim() != "")
            {
                // Each accepted non-blank value appends a "\cmd/" marker, so confirming VOLT twice
                // leaves "\VOLT/\VOLT/". A blank value is still stored in ExpressionList but adds
                // no marker.
                device.modify_flag += "\\" + name[1] + "/";
            }
            
            setInterval();
        }

        protected void Interval_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Acts only on Enter. The control name is "<port>_interval_read" or
            // "<port>_interval_write", so split part [0] is the port key.
            if (e.KeyChar == '\r')
            {
                string[] name = ((NumericUpDown)sender).Name.Split(new[] { '_' }, 2);
                if (name[1].IndexOf("interval_read") >= 0)
                {
                    Port.PortList[name[0]].Intervals[2] = (int)((NumericUpDown)sender).Value;
                }
                if (name[1].IndexOf("interval_write") >= 0)
                {
                    Port.PortList[name[0]].Intervals[3] = (int)((NumericUpDown)sender).Value;
                }
                setInterval();
            }
        }
        protected void Expression_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                // Enter in a text box or combo takes the same path as a combo selection; that
                // handler ignores its EventArgs, so passing null is harmless.
                Expression_SelectedIndexChanged(sender, null);
            }
        }
        protected void Expression_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Shared by combos and text boxes: both are named device_command_TextBox, and the text
            // is whatever the control shows at that moment.
            string[] name = ((Control)sender).Name.Split('_');
            var port = Info.Device_Port_Index[name[0]][0];
            var device = Port.PortList[port].DeviceList[name[0]];
            device.ExpressionList[name[1]] = ((Control)sender).Text;
            if (device.ExpressionList[name[1]].ToString().Trim() != "")
            {
                device.modify_flag += "\\" + name[1] + "/";
            }
            setInterval();
        }
        protected void PortEnableChange(object sender, EventArgs e)
        {
            // The checkbox's parent is the layout panel, and that panel's parent is the tab page,
            // whose text is the port key.
            var name = ((TabPage)((CheckBox)sender).Parent.Parent).Text;
            // The assignment inside the condition stores the new state first. Unchecking a port
            // also unchecks every device on it, and each of those fires DeviceEnableChange.
            if (!(Port.PortList[name].enable = ((CheckBox)sender).Checked))
            {
                foreach (var device in Port.PortList[name].DeviceList)
                    ((CheckBox)deviceTabList[device.Key][device.Key][1]).Checked = false;
            }
            else
            {
                // Checking the box opens the port at once, outside a run.
                Port.PortList[name].Open();
            }
        }
        protected void DeviceEnableChange(object sender, EventArgs e)
        {
            var device = ((TabPage)((CheckBox)sender).Parent.Parent).Text;
            var enable = ((CheckBox)sender).Checked;
            var port = Info.Device_Port_Index[device][0];
            Port.PortList[port].DeviceList[device].setEnable(enable);
            if (enable)
                ((CheckBox)portTabList[port][port][1]).Checked = true;
            updateControl();
            // updateControl has just rebuilt the items. With no enabled grouped device, Items[0]
            // throws and the text falls back to a blank.
            try
            {
                groupCombox.Text = (string)groupCombox.Items[0];
            }
            catch
            {
                groupCombox.Text = " ";
            }
            this.setInterval();
        }
        protected void updateControl()
        {
            // Rebuilds everything from scratch on every device toggle. The old axis tabs and their
            // autoscale boxes are dropped, and new ones start with autoscale on and linear scales.
            groupCombox.Items.Clear();
            AxisSet_Tab.TabPages.Clear();
            chartSettingTabList.Clear();

            int tabPageIndex = 0;
            foreach (var port_k_v in Port.PortList)
            {
                foreach (var device_k_v in port_k_v.Value.DeviceList)
                {
                    if (Info.Device_Port_Index[device_k_v.Key].IndexOf(port_k_v.Key) == 0)
                    {
                        var p = device_k_v.Value.ParameterList;
                        // Only enabled devices with a non-blank group count, and each group
                        // appears once. Two devices in "IV" and one in "T" give two items and two
                        // tabs.
                        if (device_k_v.Value.IsEnable && p["group"].Trim(' ') != "" && !groupCombox.Items.Contains(p["group"]))
                        {
                            groupCombox.Items.Add(p["group"]);

                            AxisSet_Tab.TabPages.Add(p["group"]);
                            // The page just added is at tabPageIndex because the tab pages were
                            // cleared at the start.
                            AxisSet_Tab.TabPages[tabPageIndex].Padding = new Padding(10);

                            var scaletype_y = new GroupBox()
                            {
                                Parent = AxisSet_Tab.TabPages[tabPageIndex],
                                Dock = DockStyle.Top,
                                Padding = new Padding(10),
                                Text = "y-Axis",
                                Height = 100
                            };

                            var yautoscale_cb = new CheckBox()
                            {
                                Parent = scaletype_y,
                                Dock = DockStyle.Top,
                                Name = p["group"] + "_yautoscale",
                                Text = "Auto scale",
                                Checked = true
                            };

                            var yscaletype_cb = new ComboBox()
                            {
                                Parent = scaletype_y,
                                Dock = DockStyle.Top,
                                Name = p["group"] + "_yscale",
                                Text = "Linear",
                                DropDownStyle = ComboBoxStyle.DropDownList
                            };
                            yscaletype_cb.Items.Add("Linear");
                            yscaletype_cb.Items.Add("Logarithmic");
                            yscaletype_cb.Text = "Linear";

                            var scaletype_x = new GroupBox()
                            {
                                Parent = AxisSet_Tab.TabPages[tabPageIndex],
                                Dock = DockStyle.Top,
                                Padding = new Padding(10),
                                Text = "x-Axis",
                                Height = 100
                            };

                            var xautoscale_cb = new CheckBox()
                            {
                                Parent = scaletype_x,
                                Dock = DockStyle.Top,
                                Name = p["group"] + "_xautoscale",
                                Text = "Auto scale",
                                Checked = true
                            };

                            var xscaletype_cb = new ComboBox()
                            {
                                Parent = scaletype_x,
                                Dock = DockStyle.Top,
                                Name = p["group"] + "_xscale",
                                DropDownStyle = ComboBoxStyle.DropDownList
                            };
                            xscaletype_cb.Items.Add("Linear");
                            xscaletype_cb.Items.Add("Logarithmic");
                            xscaletype_cb.Text = "Linear";

                            var chartSettingGroupBox = new GroupBox()
                            {
                                Parent = AxisSet_Tab.TabPages[tabPageIndex],
                                Dock = DockStyle.Top,
                                Padding = new Padding(10),
                                Text = "Chart Option",
                                Height = 100
                            };

                            var chartClearButton = new Button()
                            {
                                Parent = chartSettingGroupBox,
                                Dock = DockStyle.Top,
                                Name = p["group"] + "_ChartClear",
                                Text = "Clear this chart",
                            };

                            var chartClearAllButton = new Button()
                            {
                                Parent = chartSettingGroupBox,
                                Dock = DockStyle.Top,
                                Name = p["group"] + "_ChartClearAll",
                                Text = "Clear all charts",
                            };

                            // The handlers are attached after the combos' initial "Linear" text,
                            // so building a tab does not touch any chart axis. The group name
                            // before the first '_' in each control name routes the event, so group
                            // names must not contain '_'.
                            AxisSet_Tab.TabPages[tabPageIndex].MouseLeave += AxisSet_Tab_MouseLeave;
                            chartClearButton.Click += ChartClear_Click;
                            chartClearAllButton.Click += ChartClearAll_Click;

                            xautoscale_cb.CheckedChanged += X_CheckBox_CheckedChanged;
                            xscaletype_cb.SelectedIndexChanged += X_ComboBox_TextChanged;
                            yautoscale_cb.CheckedChanged += Y_CheckBox_CheckedChanged;
                            yscaletype_cb.SelectedIndexChanged += Y_ComboBox_TextChanged;

                            chartSettingTabList.Add(xautoscale_cb.Name, xautoscale_cb);
                            chartSettingTabList.Add(yautoscale_cb.Name, yautoscale_cb);

                            tabPageIndex++;

                        }
                    }
                }
            }
            // Selecting each group from last to first runs Controlselect_SelectedIndexChanged for
            // every group, which gives each its default axes in AxisList. The list ends on index
            // 0; with 3 groups the order is 2, 1, 0.
            for (int index = groupCombox.Items.Count; index > 0; index--)
            {
                groupCombox.SelectedIndex = index - 1;
                Thread.Sleep(1);
            }
        }

        private void Y_ComboBox_TextChanged(object sender, EventArgs e)
        {
            string tag = ((ComboBox)sender).Name.Split('_')[0];
            // The pane exists only after Poll_Tick has created it; before that, a scale choice
            // here changes nothing.
            if (zedGraph1.MasterPane.PaneList.IndexOf(tag) >= 0)
            {
                switch (((ComboBox)sender).Text)
                {
                    case "Linear":
                        zedGraph1.MasterPane[tag].YAxis.Type = AxisType.Linear;
                        break;
                    case "Logarithmic":
                        zedGraph1.MasterPane[tag].YAxis.Type = AxisType.Log;
                        break;
                    default:
                        break;
                }
            }
        }

        private void X_ComboBox_TextChanged(object sender, EventArgs e)
        {
            string tag = ((ComboBox)sender).Name.Split('_')[0];
            if (zedGraph1.MasterPane.PaneList.IndexOf(tag) >= 0)
            {
                switch (((ComboBox)sender).Text)
                {
                    case "Linear":
                        zedGraph1.MasterPane[tag].XAxis.Type = AxisType.Linear;
                        break;
                    case "Logarithmic":
                        zedGraph1.MasterPane[tag].XAxis.Type = AxisType.Log;
                        break;
                    default:
                        break;
                }
            }
        }

        private void ChartClearAll_Click(object sender, EventArgs e)
        {
            // Empties the points of every curve while keeping the curves, so the next ticks keep
            // appending to the same named curves.
            foreach (GraphPane graph in zedGraph1.MasterPane.PaneList)
            {
                foreach (CurveItem curve in graph.CurveList)
                {
                    curve.Clear();
                }
            }
            Chart?.ClearAllCurves();
        }
        private void ChartClear_Click(object sender, EventArgs e)
        {
            string tag = ((Button)sender).Name.Split('_')[0];
            Chart?.ClearGroup(tag);
            // Clears only the pane whose title matches the group in the button name.
            if (zedGraph1.MasterPane.PaneList.IndexOf(tag) >= 0)
            {
                foreach (CurveItem curve in zedGraph1.MasterPane[tag].CurveList)
                {
                    curve.Clear();
                }
            }
        }

        //Run
        public void OpenPorts_Click(object sender, EventArgs e)
        {
            // Disabled on the UI thread before the task starts, so the configuration cannot be
            // reloaded while ports are opening.
            ConfigFileButton.Enabled = false;
            Task.Run(async () =>
            {
                try
                {
                    // sender is RunButton, so Run stays disabled until lockpanel re-enables it, on
                    // success via Stop or on failure right here.
                    this.Invoke(new Action(() => ((ToolStripButton)sender).Enabled = false));
                    // Opening runs off the UI thread; only the button and panel updates are
                    // marshalled back through Invoke.
                    await Port.open();
                    // On success, the charts restart empty and lockpanel(false) starts the poll
                    // timer and switches the buttons to running mode.
                    this.Invoke(new Action(() =>
                    {
                        setInterval();
                        ChartReset();
                        lockpanel(false);
                    }));
                }
                catch (Exception ex)
                {
                    // The error box appears from the worker thread, and then the panel returns to
                    // idle with Run enabled again.
                    MessageBox.Show(ex.ToString());
                    this.Invoke(new Action(() => { lockpanel(true); }));
                }
            });
        }

        /// <summary>
        /// A second view of the charts (the WPF front end's): the form's chart work goes to it as
        /// well. None in the WinForms client.
        /// </summary>
        protected virtual DalvaNia.Core.Interfaces.ICVDChart Chart => null;

        /// <summary>
        /// The groups Poll_Tick charts, for a front end that lists them itself. A group added here
        /// gets autoscale on, as updateControl gives it, and keeps its axis choice.
        /// </summary>
        public void ClearChartGroups()
        {
            groupCombox.Items.Clear();
            chartSettingTabList.Clear();
        }
        public void AddChartGroup(string group)
        {
            groupCombox.Items.Add(group);
            if (!AxisList.ContainsKey(group))
                AxisList.Add(group, new string[] { "", "" });
            foreach (string autoscale in new[] { group + "_xautoscale", group + "_yautoscale" })
                chartSettingTabList[autoscale] = new CheckBox { Name = autoscale, Checked = true };
        }
        /// <summary>The group's x and y result names, "" where none is chosen.</summary>
        public string[] GetChartAxis(string group)
        {
            return AxisList.TryGetValue(group, out string[] axis) ? axis : new string[] { "", "" };
        }
        public void SetChartAxis(string group, string x, string y)
        {
            AxisList[group] = new string[] { x, y };
        }

        public void ChartReset()
        {
            ChartIndex = 1;
            zedGraph1.MasterPane.PaneList.Clear();
            Chart?.ResetAll();
            // While minimized the poll timer is slowed to five minutes by MainForm1_SizeChanged,
            // so three ticks 500 ms apart are forced here, on the form's thread, to rebuild the
            // panes without waiting.
            if(WindowState == FormWindowState.Minimized)
            {
                _ = Task.Run(() =>
                  {
                      for(int i = 0; i < 3; i++)
                      {
                          this.Invoke(new Action(() => Poll_Tick(poll, new EventArgs())));
                          Thread.Sleep(500);
                      }
                  });
            }
        }

        protected void lockpanel(bool flag)
        {
            // true means idle (timer off, Stop disabled, Run, SM and Config enabled), and false
            // means running.
            poll.Enabled = !flag;
            StopButton.Enabled = !flag;
            RunButton.Enabled = flag;
            SMButton.Enabled = flag;
            ConfigFileButton.Enabled = flag;
            // In multiple mode (chart_flag set), the group and axis selectors keep their current
            // enabled state; in single mode they follow the flag.
            if (!Info.chart_flag)
            {
                groupCombox.Enabled = x_axis.Enabled = y_axis.Enabled = flag;
            }
        }
        //Stop
        public void ClosePorts_Click(object sender, EventArgs e)
        {
            Task.Run(() =>
            {
                try
                {
                    // sender is StopButton; it stays disabled after a clean stop, and
                    // lockpanel(true) leaves it that way.
                    this.Invoke(new Action(() => { ((ToolStripButton)sender).Enabled = false; }));
                    foreach (var port in Port.PortList.Values)
                    {
                        // Polling is aborted on every port first, then a fixed one-second pause
                        // passes before the ports are closed.
                        port.poll_abort();
                    }
                    Thread.Sleep(1000);
                    Port.close();

                    this.Invoke(new Action(() =>
                    {
                        lockpanel(true);

                    }));
                }
                catch (Exception ex)
                {
                    // On failure the error is shown on the UI thread and Stop is re-enabled so the
                    // user can retry.
                    this.Invoke(new Action(() =>
                    {
                        MessageBox.Show(ex.ToString());
                        ((ToolStripButton)sender).Enabled = true;
                    }));

                }
            });

        }

        //Poll
        public void Poll_Tick(object sender, EventArgs e)
        {
            // Each tick has three phases: make sure every group in groupCombox has a pane, drop
            // panes for groups no longer listed, then sync each device's curve. Any exception
            // skips the rest of the tick, including the redraw.
            try
            {
                // The Chart keeps one pane per listed group and drops its curves when its titles change.
                Chart?.SyncGroups(System.Linq.Enumerable.Cast<string>(groupCombox.Items));
                foreach (string tag in groupCombox.Items)
                {
                    Chart?.SetAxisTitles(tag, AxisList[tag][0], AxisList[tag][1]);
                    if (zedGraph1.MasterPane.PaneList.IndexOf(tag) < 0)
                    {
                        // A new pane starts with an empty rectangle and "x"/"y" titles, and
                        // DoLayout then gives it its place in the row. On the next tick those
                        // titles differ from AxisList, so its curves are cleared once and rebuilt
                        // from full history under the real axis names.
                        zedGraph1.MasterPane.Add(new GraphPane(new RectangleF(), tag, "x", "y"));
                        zedGraph1.MasterPane[tag].Border = new Border(false, Color.White, 0);
                        zedGraph1.MasterPane[tag].BaseDimension = 5;
                        zedGraph1.MasterPane[tag].ScaledPenWidth(7.2f, 1.0f);
                        zedGraph1.MasterPane.DoLayout(zedGraph1.CreateGraphics());
                    }
                    else
                    {
                        // A changed axis choice clears the pane's curves. Phase three then
                        // recreates them from the complete x and y arrays instead of appending to
                        // data plotted on the old axes.
                        if (zedGraph1.MasterPane[tag].XAxis.Title.Text != AxisList[tag][0] || zedGraph1.MasterPane[tag].YAxis.Title.Text != AxisList[tag][1])
                        {
                            zedGraph1.MasterPane[tag].XAxis.Title.Text = AxisList[tag][0];
                            zedGraph1.MasterPane[tag].YAxis.Title.Text = AxisList[tag][1];
                            zedGraph1.MasterPane[tag].CurveList.Clear();
                        }
                        #region autoScale
                        // Autoscale is recomputed every tick only while the group's box is ticked;
                        // unticked, the last scale stays fixed.
                        using (Graphics g = zedGraph1.CreateGraphics())
                        {
                            if (((CheckBox)chartSettingTabList[tag + "_xautoscale"]).Checked)
                                zedGraph1.MasterPane[tag].XAxis.ResetAutoScale(zedGraph1.MasterPane[tag], g);
                            if (((CheckBox)chartSettingTabList[tag + "_yautoscale"]).Checked)
                                zedGraph1.MasterPane[tag].YAxis.ResetAutoScale(zedGraph1.MasterPane[tag], g);
                        }
                        #endregion
                    }

                }

                // The list is copied to an array because removing panes while enumerating the list
                // itself would throw.
                GraphPane[] panes = new GraphPane[zedGraph1.MasterPane.PaneList.Count];
                zedGraph1.MasterPane.PaneList.CopyTo(panes);
                foreach (GraphPane pane in panes)
                {
                    if (!groupCombox.Items.Contains(pane.Title.Text))
                    {
                        zedGraph1.MasterPane.PaneList.Remove(pane);
                        zedGraph1.MasterPane.DoLayout(zedGraph1.CreateGraphics());
                    }
                }


                foreach (var port_k_v in Port.PortList)
                {
                    foreach (var device_k_v in port_k_v.Value.DeviceList)
                    {
                        // As in UI_load, each device is handled once, under its first listed port.
                        if (Info.Device_Port_Index[device_k_v.Key].IndexOf(port_k_v.Key) == 0)
                        {
                            var p = device_k_v.Value.ParameterList;
                            // Devices without a listed group (blank, or one a front end leaves out) have no pane and are never plotted.
                            if (p["group"].Trim(' ') == "" || !groupCombox.Items.Contains(p["group"]))
                            {

                                continue;
                            }
                            string x_axis = AxisList[p["group"]][0];
                            string y_axis = AxisList[p["group"]][1];
                            // An enabled device with read commands gets a curve, and any other
                            // device has its curves removed in the branch below.
                            if (device_k_v.Value.IsEnable && device_k_v.Value.ReadControlList.Count > 0)
                            {
                                string tag = device_k_v.Key;
                                // ChartIndex 3 turns device DMM's curve name into "DMM_3".
                                if (ChartIndex > 1)
                                    tag += "_" + this.ChartIndex.ToString();
                                // A new curve takes the full history; an existing one only gets
                                // the latest readings appended.
                                if (zedGraph1.MasterPane[p["group"]].CurveList.IndexOf(tag) < 0)
                                {
                                    // Seeding with the name's hash gives the same name the same
                                    // colour whenever the curve is rebuilt within a run; each
                                    // channel falls in 0..254.
                                    var random = new Random(tag.GetHashCode());
                                    zedGraph1.MasterPane[p["group"]].CurveList.Add(new LineItem(
                                        tag,
                                        device_k_v.Value.ResultList[x_axis].real.ToArray(),
                                        device_k_v.Value.ResultList[y_axis].real.ToArray(),
                                        Color.FromArgb(random.Next(0, 255), random.Next(0, 255), random.Next(0, 255)),
                                        ZedGraph.SymbolType.None
                                    ));
                                    Chart?.EnsureCurve(p["group"], tag, device_k_v.Value.ResultList[x_axis].real.ToArray(), device_k_v.Value.ResultList[y_axis].real.ToArray());
                                }
                                else
                                {
                                    var xdata = device_k_v.Value.ResultList[x_axis].LastReals();
                                    var ydata = device_k_v.Value.ResultList[y_axis].LastReals();
                                    Chart?.AppendPoints(p["group"], tag, xdata, ydata, device_k_v.Value.ResultList[x_axis].RemoveCount);
                                    //avoid x and y data are not sync
                                    int count = xdata.Length;
                                    // x and y can differ in length between ticks, so only complete
                                    // pairs are plotted: 5 new x values and 3 new y values add 3
                                    // points.
                                    if (count > ydata.Length)
                                        count = ydata.Length;
                                    for (int index = 0; index < count; index++)
                                    {
                                        zedGraph1.MasterPane[p["group"]].CurveList[tag].AddPoint(xdata[index], ydata[index]);
                                    }
                                    // Points the x result list reports as dropped are removed from
                                    // the front of the curve, so its length follows the stored
                                    // history. Only the x list's count is used.
                                    count = device_k_v.Value.ResultList[x_axis].RemoveCount;
                                    if(count > 0)
                                    {
                                        for(int index = 0; index < count; index++)
                                        {
                                            zedGraph1.MasterPane[p["group"]].CurveList[tag].RemovePoint(0);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Removes the device's plain curve and every suffixed curve up to
                                // the current ChartIndex, for example DMM, DMM_2 and DMM_3 when
                                // ChartIndex is 3.
                                Chart?.RemoveCurve(p["group"], device_k_v.Key);
                                int index = zedGraph1.MasterPane.PaneList.IndexOf(p["group"]);
                                if (index >= 0)
                                {
                                    index = zedGraph1.MasterPane[p["group"]].CurveList.IndexOf(device_k_v.Key);
                                    if (index >= 0)
                                    {
                                        zedGraph1.MasterPane[p["group"]].CurveList.RemoveAt(index);

                                    }
                                    if (ChartIndex > 1)
                                    {
                                        for (int i = 2; i <= ChartIndex; i++)
                                        {
                                            Chart?.RemoveCurve(p["group"], device_k_v.Key + "_" + i.ToString());
                                            index = zedGraph1.MasterPane[p["group"]].CurveList.IndexOf(device_k_v.Key + "_" + i.ToString());
                                            if (index >= 0)
                                            {
                                                zedGraph1.MasterPane[p["group"]].CurveList.RemoveAt(index);

                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                }


                // The chart is redrawn once per tick, after all panes and curves are updated.
                zedGraph1.Refresh();
                Chart?.RefreshIfDirty();
            }
            catch (Exception ex)
            {
                ShowMsg("Poll_Tick: " + ex.Message);
            }
        }


        //FormClosing
        protected void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Answering Yes, or closing while not running, always goes on to click Stop before the
            // form closes.
            if (IsRunning && MessageBox.Show("The process is still running. Do you want to stop and exit?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
            {
                e.Cancel = true;
                return;
            }
            this.StopButton.PerformClick();
        }


        // Switch to Multiple
        protected void SingleMultiple_Click(object sender, EventArgs e)
        {
            // The assignment inside the condition flips chart_flag first. When it becomes true,
            // the button offers the way back to single mode; lockpanel reads the same flag.
            if (Info.chart_flag = !Info.chart_flag)
            {
                ((ToolStripButton)sender).Text = "Switch to single";
            }
            else
            {
                ((ToolStripButton)sender).Text = "Switch to multiple";
            }            
            setInterval();          
        }

        //setinterval
        public void setInterval()
        {
            foreach (var port in Port.PortList.Values)
                port.poll_change();
        }

        // pop up box for save data
        protected void SaveData_Click(object sender, EventArgs e)
        {
            // The path splits into name and extension. "C:\runs\iv.txt" gives "iv.txt", extension
            // "txt" and base name "iv"; a name without a '.' makes the Substring throw.
            string fileName = "data";
            saveFileDialog1.Title = "Save Data";
            saveFileDialog1.Filter = "TextBook（*.txt）|*.txt";
            saveFileDialog1.RestoreDirectory = true;
            saveFileDialog1.FileName = fileName;
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                string strFileName = saveFileDialog1.FileName;
                string name = strFileName.Substring(strFileName.LastIndexOf("\\") + 1);
                string extension = name.Substring(name.LastIndexOf(".") + 1);
                fileName = name.Substring(0, name.LastIndexOf("."));
                if (extension == "txt")
                {
                    // The row count comes from the longest read-command result across all devices
                    // on all ports; time results do not set it.
                    int maxlength = 0;
                    foreach (var port_k_v in Port.PortList)
                    {
                        foreach (var device_k_v in port_k_v.Value.DeviceList)
                        {
                            foreach (var result_k_v in device_k_v.Value.ResultList)
                            {
                                if (device_k_v.Value.IsReadControl(result_k_v.Key) && maxlength < result_k_v.Value.Count)
                                {
                                    maxlength = result_k_v.Value.Count;
                                }
                            }
                        }
                    }

                    // Row 0 is the tab-separated header. Each column is one read or time result,
                    // named device_result, and written only for a device under its first port.
                    string[] lines = new string[maxlength + 1];
                    foreach (var port_k_v in Port.PortList)
                    {
                        foreach (var device_k_v in port_k_v.Value.DeviceList)
                        {
                            if (Info.Device_Port_Index[device_k_v.Key].IndexOf(port_k_v.Key) == 0)
                            {
                                foreach (var result_k_v in device_k_v.Value.ResultList)
                                {
                                    if (device_k_v.Value.IsReadControl(result_k_v.Key) || device_k_v.Value.IsTime(result_k_v.Key))
                                    {
                                        lines[0] += device_k_v.Key + "_" + result_k_v.Key + "\t";
                                        // Row i holds real[i-1] while i is at most the result's
                                        // Count; later rows get "Null", so columns of different
                                        // lengths stay aligned.
                                        for (int i = 1; i <= maxlength; i++)
                                        {
                                            if (i <= result_k_v.Value.Count)
                                                lines[i] += result_k_v.Value.real[i - 1] + "\t";
                                            else
                                                lines[i] += "Null" + "\t";
                                        }
                                    }
                                }
                            }
                        }
                    }
                    System.IO.File.WriteAllLines(strFileName, lines);
                }
                // Runs whenever the dialog is confirmed, even for a non-txt extension. ZedGraph's
                // SaveAs offers the chart image for saving under the same base name; Mono's GDI+
                // cannot write its first type, EMF, so there only the bitmap types are offered.
                if (Type.GetType("Mono.Runtime") == null)
                    zedGraph1.SaveAs(fileName);
                else
                {
                    zedGraph1.SaveFileDialog.FileName = fileName;
                    zedGraph1.SaveAsBitmap();
                }
            }
        }

        public byte[] GetChartPage()
        {
            try
            {
                // When minimized, three ticks 500 ms apart are forced first so the image reflects
                // current data; this blocks the caller for about 1.5 s.
                if(this.WindowState == FormWindowState.Minimized)
                {
                    for(int i = 0; i < 3; i++)
                    {
                        Poll_Tick(poll, new EventArgs());
                        Thread.Sleep(500);
                    }
                }
                // The whole chart is encoded as PNG into memory and returned as bytes.
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                zedGraph1.GetImage().Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                var data = ms.ToArray();
                ms.Close();
                return data;
            }                
            catch
            {
                // Any failure returns the text "Error" encoded as bytes instead of an image, so
                // callers must tell the two apart.
                return Encoding.Default.GetBytes("Error");
            }
        }

        //Debug
        protected void Debug_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Powered by Alex Doe (alex.doe@example.com)");
        }

        // X Y Scale
        protected void Controlselect_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Both axis lists hold the group's result names followed by the time label, so the
            // time label is always the last item.
            x_axis.Items.Clear();
            y_axis.Items.Clear();

            var group = (ComboBox)sender;
            if (group.Text != "")
            {
                foreach (string cmd in Info.GroupList[group.Text])
                {
                    x_axis.Items.Add(cmd);
                    y_axis.Items.Add(cmd);
                }

                x_axis.Items.Add(Devices.Device.TimeLabel);
                y_axis.Items.Add(Devices.Device.TimeLabel);
            }

            // A stored choice is restored. Without one, x defaults to the last item (the time
            // label) and y to the first result; with GroupList {V, I}, x becomes the time label
            // and y becomes V.
            if (AxisList[group.Text][0] != "")
            {
                x_axis.Text = AxisList[group.Text][0];
            }
            else
            {
                // Setting SelectedIndex fires X_axis_SelectedIndexChanged, which writes the
                // default back into AxisList for the current group.
                x_axis.SelectedIndex = x_axis.Items.Count - 1;
            }

            if (AxisList[group.Text][1] != "")
            {
                y_axis.Text = AxisList[group.Text][1];
            }
            else
            {
                y_axis.SelectedIndex = 0;
            }
        }

        // X_axis change
        protected void X_axis_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Stores the choice under the group shown in groupCombox; Poll_Tick notices the
            // changed title and rebuilds that group's curves.
            AxisList[groupCombox.Text][0] = x_axis.Text;
        }


        // Y_axis change
        protected void Y_axis_SelectedIndexChanged(object sender, EventArgs e)
        {
            AxisList[groupCombox.Text][1] = y_axis.Text;
        }


        //poll set while unused

        protected void MainForm1_SizeChanged(object sender, EventArgs e)
        {
            // While minimized the timer slows to 60000*5 = 300000 ms (five minutes), and the saved
            // interval comes back on restore.
            if (((Form)sender).WindowState == FormWindowState.Minimized)
            {
                poll_interval = poll.Interval;
                poll.Interval = 60000 * 5;
            }
            else
            {
                poll.Interval = poll_interval;
            }
        }

        //buttonload
        private void ConfigFileButton_Click_LoadFileName(object sender, EventArgs e)
        {
            // Only picks the file path; ConfigFile_Click does the actual reload.
            Info.LoadInfoFileName();
        }

        public virtual void ConfigFile_Click(object sender, EventArgs e)
        {
            // With no path set, nothing happens. Otherwise the old tabs and ports are torn down
            // before the reload, and the loading steps then run in the same order as in
            // MainForm1_Load.
            if (Info.InfoFilePath != "")
            {
                try
                {
                    this.UI_dispose();
                    PortWrapper.Port.close();
                    PortWrapper.Port.Dispose();
                    // The path is saved to the config only after the reload succeeds, so a failed
                    // load keeps the previous stored path.
                    Infos.Info.Load(Info.InfoFilePath);
                    PortWrapper.Port.Load();
                    this.UI_load();
                    this.setInterval();
                    BasicTool.ConfigInfo.SetConfigValue("InfoFilePath", Info.InfoFilePath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }

            }
        }

        // TabPage mouse
        private void AxisSet_Tab_MouseLeave(object sender, EventArgs e)
        {
            // MouseLeave also fires when the pointer moves onto a child control, so the panel
            // collapses only when the pointer is really outside the page. Moving Left by 167 and
            // setting the width to 25 keeps the right edge fixed (192-25=167).
            if (!((TabPage)sender).RectangleToScreen(((TabPage)sender).ClientRectangle).Contains(MousePosition))
            {
                //Resize settinglist 1(Horizontal)
                if (((TabPage)sender).Parent.Width > 50)
                {
                    ((TabPage)sender).Parent.Left += 167;
                    ((TabPage)sender).Parent.Width = 25;
                }
            }
        }

        // TabControl mouse
        protected void TabControl1_MouseHover(object sender, EventArgs e)
        {
            // Hovering over the collapsed strip (under 50 px) expands it back to 192 px leftwards,
            // the inverse of the collapse in AxisSet_Tab_MouseLeave.
            if (((TabControl)sender).Width < 50)
            {
                //Resize settinglist 2(Horizontal)
                ((TabControl)sender).Left = AxisSet_Tab.Left - 167;
                ((TabControl)sender).Width = 192;
            }
        }

        //Checkbox event
        protected void X_CheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Unticked, the pane's scale keeps its range, so the other axis' ResetAutoScale
            // (its AxisChange) no longer moves it; ticked, Poll_Tick resets it every tick.
            string tag = ((CheckBox)sender).Name.Split('_')[0];
            if (zedGraph1.MasterPane.PaneList.IndexOf(tag) >= 0)
                zedGraph1.MasterPane[tag].XAxis.Scale.MinAuto = zedGraph1.MasterPane[tag].XAxis.Scale.MaxAuto = ((CheckBox)sender).Checked;
        }
        protected void Y_CheckBox_CheckedChanged(object sender, EventArgs e)
        {
            string tag = ((CheckBox)sender).Name.Split('_')[0];
            if (zedGraph1.MasterPane.PaneList.IndexOf(tag) >= 0)
                zedGraph1.MasterPane[tag].YAxis.Scale.MinAuto = zedGraph1.MasterPane[tag].YAxis.Scale.MaxAuto = ((CheckBox)sender).Checked;
        }

        //Chart zoom
        bool zedGraph1_DoubleClickEvent(ZedGraphControl sender, MouseEventArgs e)
        {
            // The first double-click over a pane appends that same pane object again at the end,
            // sized to the whole control, as an enlarged view. The next double-click removes that
            // last entry and restores the layout.
            if (e.Clicks == 2)
            {
                if (zedGraphClickFlag)
                {

                    //双击恢复
                    sender.MasterPane.PaneList.RemoveAt(sender.MasterPane.PaneList.Count - 1);
                    sender.MasterPane.DoLayout(sender.CreateGraphics());
                    sender.MasterPane.BaseDimension = 5;
                    zedGraphClickFlag = false;
                    return false;
                }

                //查找当前的Pane
                int index = -1;
                // If panes overlap, the last one in the list containing the point wins; a click
                // outside all panes changes nothing.
                sender.MasterPane.PaneList.ForEach(target =>
                {
                    if (e.X > target.Rect.X && e.X < target.Rect.X + target.Rect.Width && e.Y > target.Rect.Y && e.Y < target.Rect.Y + target.Rect.Height)
                    {
                        index = sender.MasterPane.PaneList.IndexOf(target);
                    }
                });

                //如果找到Pane就添加一个，排在最后
                if (index != -1)
                {
                    sender.MasterPane.Add(sender.MasterPane[index]);
                    sender.MasterPane.PaneList[sender.MasterPane.PaneList.Count - 1].Rect = new RectangleF(0, 0, sender.Width, sender.Height);
                    // BaseDimension is raised to 8 for the enlarged view and set back to 5 on
                    // restore.
                    sender.MasterPane.BaseDimension = 8;
                    zedGraphClickFlag = true;
                }
            }
            // Returning true tells ZedGraph the double-click is handled, and the restore branch
            // returns false so ZedGraph's own handling still runs.
            return true;
        }
    }

}
