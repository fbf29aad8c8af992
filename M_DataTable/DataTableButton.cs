/*
 * Runs a recipe table, one row per step, against the devices of every port, and reports progress
 * once a second. The view sends text commands to TextHandler. A new run, an edit or a stop only
 * sets a pending command, which the one-second Timer_Tick carries out on a later tick. Each tick
 * updates the clock and advances the step when its duration has passed or CheckWaitingOption finds
 * its conditions met. It applies the new row through devicesRun and builds a JSON status string
 * for UploadData. The step index, clocks, table, loop stack and notebook rows are static, so the
 * static GotoNext handler on Driver.GotoNext and every instance share them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using PortWrapper;
using Devices;
using Form_com;
using Infos;
using BasicTool;
using Drivers;

namespace M_DataTable
{
    /// <summary>
    /// Toolbar button that opens the recipe view; the same object owns the run state and the
    /// one-second timer that drives it.
    /// </summary>
    public class DataTableButton : ToolStripButton
    {
        private MainForm1 MainForm;
        /// <summary>
        /// True while the run is paused; Timer_Tick then freezes current_time at start_time +
        /// hold_time, so the step's elapsed time stops growing.
        /// </summary>
        private bool Ishold;
        /// <summary>
        /// Second at which the current step began, in whole seconds from ToFileTimeUtc divided by
        /// TicksPerSecond; a step's elapsed time is always current_time - start_time.
        /// </summary>
        private static long start_time;
        /// <summary>
        /// Elapsed step seconds saved when a hold begins; used both to freeze the clock and to
        /// shift start_time on resume.
        /// </summary>
        private static long hold_time;
        /// <summary>
        /// Clock of the last tick in seconds; static so the static GotoNext can restart the step
        /// from it.
        /// </summary>
        private static long current_time;
        /// <summary>
        /// Zero-based row of DataList being run, or -1 when idle; the jump options turn a 1-based
        /// row number from the table into this index by subtracting one.
        /// </summary>
        private static int step = -1;
        /// <summary>
        /// Duration of the current step in seconds, or long.MaxValue when the step never times out.
        /// </summary>
        private long time;
        private string runname;
        private string ErrorInfo;
        /// <summary>
        /// Pending command and its flag; TextHandler only sets them, and CmdRun runs and clears
        /// them on a later tick.
        /// </summary>
        private bool CMD_flag;
        private string CMD;
        /// <summary>
        /// Default relative tolerance for a wait option; 0.05 means within 5% of the setpoint.
        /// </summary>
        private readonly double tolerance;
        /// <summary>
        /// Recipe rows from the last table sent; each row maps a column name such as min, second or
        /// a device_control key to its cell text.
        /// </summary>
        private static Dictionary<string, string>[] DataList;
        /// <summary>
        /// Second at which the current notebook period began; the idle tick passes the time since
        /// then to SaveToOneNote.
        /// </summary>
        private static long start_note_time = 0;
        private string notesection;
        private string notetitle;
        private string notetitle_id;
        private string note;
        private string note_id;
        /// <summary>
        /// Tab-separated column header for the ToNoteBook rows, built by RecNote_init.
        /// </summary>
        private string NoteBookHead;
        /// <summary>
        /// One tab-separated row per distinct set of applied settings: minutes, seconds, then one
        /// cell per write control.
        /// </summary>
        private static List<string> ToNoteBook = new List<string>();
        /// <summary>
        /// Second at which the last ToNoteBook row was started; its real duration is written back
        /// when the next row is applied or the run stops.
        /// </summary>
        private static long note_time;
        /// <summary>The recipe window, or the view AttachUi gave, which Reset keeps.</summary>
        private IDataTableUI DataTableForm1;
        private bool uiAttached;
        /// <summary>
        /// Zeroed template of per-row visit counters for the if and loop options, sized for 1000
        /// rows and cloned into LoopLabel at the start of each run.
        /// </summary>
        private readonly int[] LoopLabel0;
        private int[] LoopLabel;
        /// <summary>
        /// Stack of loop counters, one entry per active loop with the innermost last; it is passed
        /// to Port.StepInitial, to device step setup and to every Arithmetic evaluation.
        /// </summary>
        private static List<int> LoopIndex = new List<int>();
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// One-second timer that drives the whole run through Timer_Tick.
        /// </summary>
        private Timer timer;

        [DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public event UploadDataHandle UploadData;
        public event SaveToOneNotehandle SaveToOneNote;
        public event ShowMsgHandle ShowMsg;

        /// <summary>
        /// Adds the timer to components so that Dispose stops it, forwards ShowMsg to the main form
        /// and builds the view through Reset. The tick starts last, once all state is ready.
        /// </summary>
        public DataTableButton(MainForm1 mainForm)
        {
            MainForm = mainForm;
            InitializeComponent();
            components.Add(timer);
            tolerance = 0.05;
            LoopLabel0 = new int[1000];
            ShowMsg += mainForm.ShowMsg;
            Click += DataTableButton_Click;
            Reset();
            timer.Interval = 1000;
            timer.Start();
        }

        /// <summary>
        /// Recreates the default window unless AttachUi has swapped in another view, retitles the
        /// view with the workspace name and rebuilds the notebook header from the current ports.
        /// </summary>
        public void Reset()
        {
            if (!uiAttached)
            {
                DataTableForm1?.Dispose();
                DataTableForm1 = new DataTableForm();
                DataTableForm1.TextHandler += TextHandler;
            }
            DataTableForm1.Text = Info.InfoList["workspace"] + " DataTable";
            // Removing the handler before adding it keeps exactly one GotoNext subscription
            // however often Reset runs.
            Driver.GotoNext -= GotoNext;
            Driver.GotoNext += GotoNext;
            RecNote_init();
        }
        /// <summary>Recipes show in and are driven from ui (the WPF front end's data table tab) instead of the window.</summary>
        public void AttachUi(IDataTableUI ui)
        {
            ui.Text = DataTableForm1.Text;
            DataTableForm1.Dispose();
            DataTableForm1 = ui;
            DataTableForm1.TextHandler += TextHandler;
            uiAttached = true;
        }
        private void DataTableButton_Click(object sender, EventArgs e)
        {
            DataTableForm1.Show();
            // Only a WinForms window has a handle to bring to the front; any other view is just
            // shown.
            if (DataTableForm1 is Form form)
                SetForegroundWindow(form.Handle);
        }
        /// <summary>
        /// Pushes the run name, step, elapsed seconds and the fragment of device readings to the
        /// view; the run name is updated only while a step runs, so an idle display keeps the last
        /// name.
        /// </summary>
        public void SetDisplay(string runname, int step, long time, string datainfo)
        {
            if (step > -1)
            {
                DataTableForm1.SetRunname(runname);
            }
            DataTableForm1.SetStep(step);
            DataTableForm1.SetTime(time);
            DataTableForm1.SetDisplayGrid(datainfo);
        }
        /// <summary>
        /// Builds the notebook header in the same port, device and WriteControlList order that
        /// devicesRun uses for its cells, so each value lands under its column, then empties the
        /// notebook. Example: device MFC1 with control flow adds the column "MFC1 flow".
        /// </summary>
        private void RecNote_init()
        {
            NoteBookHead = "Min\tSecond\t";
            foreach (Port p in Port.PortList.Values)
            {
                foreach (KeyValuePair<string, Device> dpair in p.DeviceList)
                {
                    foreach (string controlname in dpair.Value.WriteControlList)
                    {
                        NoteBookHead += dpair.Key + " " + controlname + "\t";

                    }
                }
            }
            NoteBookHead = NoteBookHead.TrimEnd('\t');
            ToNoteBook.Clear();
        }
        /// <summary>
        /// Records a note only when the message carries notesection, notetitle and note. The fields
        /// are kept for the later SaveToOneNote call and are also sent at once through UploadData
        /// as a ToNoteBook JSON object.
        /// </summary>
        private void RecNote(JObject jo)
        {
            if (!jo.ContainsKey("notesection"))
            {
                return;
            }
            if (!jo.ContainsKey("notetitle"))
            {
                return;
            }
            if (!jo.ContainsKey("note"))
            {
                return;
            }
            notesection = jo["notesection"].ToString();
            notetitle = jo["notetitle"].ToString();
            notetitle_id = jo["notetitle_id"].ToString();
            note = jo["note"].ToString();
            note_id = jo["note_id"].ToString();
            JObject jo2 = new JObject();
            jo2.Add("notesection", notesection);
            jo2.Add("notetitle", notetitle);
            jo2.Add("note", note);
            jo2.Add("notetitle_id", notetitle_id);
            jo2.Add("note_id", note_id);
            UploadData?.Invoke("ToNoteBook", jo2.ToString());
        }
        /// <summary>
        /// Returns the main form's chart page bytes as Base64 text.
        /// </summary>
        public string GetNoteImage()
        {
            return Convert.ToBase64String(MainForm.GetChartPage());
        }
        /// <summary>
        /// Replaces the whole table with the JSON array in text, one string dictionary per row. The
        /// grid is then filled through MainForm.Invoke, so the control is touched on the form's
        /// thread. A parse error reaches the caller, which reports it.
        /// </summary>
        private void DataToArray(string text)
        {
            JArray ja = JArray.Parse(text);
            DataList = new Dictionary<string, string>[ja.Count];
            for (int i = 0; i < ja.Count; i++)
            {
                DataList[i] = JsonConvert.DeserializeObject<Dictionary<string, string>>(ja[i].ToString());
            }
            MainForm.Invoke(new Action(() =>
            {
                DataTableForm1.SetDataGrid(DataList);
            }));
        }
        /// <summary>
        /// Dispatches the view's commands by name; unknown names are ignored.
        /// </summary>
        public void TextHandler(string forwhat, string data)
        {
            JObject jo;
            switch (forwhat)
            {
                case "CVDRun":
                    jo = JsonConvert.DeserializeObject<JObject>(data);
                    // A new run or jump always starts unpaused.
                    Ishold = false;
                    RecNote(jo);
                    CVDrun(jo);
                    break;
                case "CVDHold":
                    // The assignment toggles Ishold and tests its new value: pausing records the
                    // elapsed seconds and resuming rebases start_time. Example: paused at 40 s
                    // elapsed and resumed at clock 1000, start_time becomes 960, so the step shows
                    // 40 s again.
                    if (Ishold = !Ishold)
                    {
                        hold_time = current_time - start_time;
                    }
                    else
                    {
                        start_time = DateTime.Now.ToFileTimeUtc() / TimeSpan.TicksPerSecond - hold_time;  // the step goes on from where it was held
                    }
                    break;
                case "CVDModify":
                    jo = JsonConvert.DeserializeObject<JObject>(data);
                    RecNote(jo);
                    CVDmodify(jo);
                    break;
                case "CVDStop":
                    // Stop is deferred to the timer, which runs CVDStop through CmdRun.
                    Ishold = false;
                    CMD = "StopAll";
                    CMD_flag = true;
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Moves to the next row and does nothing when idle. Past the last row the run ends with
        /// step -1; otherwise the row is applied. Either way the step clock restarts at
        /// current_time. Timer_Tick and the jump options repeat the same sequence inline.
        /// </summary>
        public static void GotoNext()
        {
            if (step != -1)
            {
                step++;
                Port.StepInitial(LoopIndex);
                if (step >= DataList.Length)
                {
                    step = -1;
                }
                else
                {
                    devicesRun();
                }
                start_time = current_time;
            }

        }
        /// <summary>
        /// Each tick updates the clock, works out the step's time limit, then handles at most one
        /// of timeout, met waiting options or pending command. After that it gathers the device
        /// readings for the view and the web page. Any exception is reported through ShowMsg and
        /// the tick ends.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                // While held, current_time stays fixed, so the elapsed time stays at hold_time.
                if (!Ishold)
                {
                    current_time = DateTime.Now.ToFileTimeUtc() / TimeSpan.TicksPerSecond;
                }
                else
                {
                    current_time = start_time + hold_time;
                }

                if (step >= 0)
                {
                    MainForm.IsRunning = true;
                    // A negative min means the row has no time limit and ends only through an
                    // option, GotoNext or a stop. Example: min 2 and second 30 give time 150, so
                    // the step ends on the first tick after more than 150 s have passed.
                    if (int.Parse(DataList[step]["min"]) > -1)
                    {
                        time = int.Parse(DataList[step]["min"]) * 60 + int.Parse(DataList[step]["second"]);
                    }
                    else
                    {
                        time = long.MaxValue;
                    }
                }
                else
                {
                    // Idle: the idle period goes to SaveToOneNote on every tick and the clocks
                    // keep restarting, so a new run starts from zero. time = long.MaxValue keeps
                    // the timeout branch from firing.
                    MainForm.IsRunning = false;
                    SaveToOneNote?.Invoke(current_time - start_note_time, ref notetitle, ref notesection, ref note, NoteBookHead, ToNoteBook);
                    start_time = current_time;
                    note_time = current_time;
                    start_note_time = current_time;
                    time = long.MaxValue;

                }
                // Only one of these branches runs per tick, so a pending command waits for a tick
                // on which the step neither times out nor meets its options.
                if (current_time - start_time > time)
                {
                    GotoNext();
                }
                else if (step >= 0 && CheckWaitingOption())
                {
                    step++;
                    Port.StepInitial(LoopIndex);
                    if (step >= DataList.Length)
                    {
                        step = -1;
                    }
                    else
                    {
                        devicesRun();
                    }
                    start_time = current_time;

                }
                else if (CMD_flag)
                {
                    CmdRun();
                }
                // Builds "device_control":"value", pairs for every read control, which end up in
                // both the view and the web status.
                string webstr = "";
                foreach (Port p in Port.PortList.Values)
                {
                    foreach (KeyValuePair<string, Device> dpair in p.DeviceList)
                    {
                        // A device listed under several ports is reported only through the port
                        // whose name sits at position 0 of its Device_Port_Index entry.
                        if (Info.Device_Port_Index[dpair.Key].IndexOf(p.PortName) == 0)
                        {
                            foreach (string controlname in dpair.Value.ReadControlList)
                            {
                                webstr += "\"" + dpair.Key + "_" + controlname + "\":\"";
                                Device.results rs = dpair.Value.ResultList[controlname];
                                try
                                {
                                    object lv = rs.LastValue();
                                    webstr += lv.ToString() + "\",";
                                }
                                catch (Exception ex)
                                {
                                    // A failed read still yields an empty value, so the set of
                                    // keys stays complete.
                                    webstr += "\",";
                                    ShowMsg?.Invoke("DataTable_LastValue(): "+ex.ToString());
                                }
                            }
                        }
                    }
                }
                // The view gets the bare comma-separated pairs; the web page gets them wrapped
                // below.
                SetDisplay(runname, step, current_time - start_time, webstr);
                webstr = "\"data\":[{" + webstr.TrimEnd(',') + "}]}";
                // Result shape, for example
                // {"status":[{"Error":"","runname":"r1","Port":"True","Lock":"False","Step":"3","Time":"42"}],"data":[{"dev_temp":"25.1"}]};
                // Step is 1-based, so idle shows 0.
                webstr = "{\"status\":[{" +
                    "\"Error\":\"" + ErrorInfo + "\"," +
                    "\"runname\":\"" + runname + "\"," +
                    "\"Port\":\"" + Port.Is_Open().ToString() + "\"," +
                    "\"Lock\":\"" + MainForm.LockStatus.ToString() + "\"," +
                    "\"Step\":\"" + (step + 1).ToString() + "\"," +
                    "\"Time\":\"" + (current_time - start_time).ToString() + "\"" +
                    "}]," +
                    webstr;

                UploadData?.Invoke("ToWebPage", webstr.TrimStart(','));
            }
            catch (Exception ex)
            {
                ShowMsg?.Invoke("DataTable_TimerTick: " + ex.Message);
            }
        }
        /// <summary>
        /// Starts a run, or while a run is on, reloads the table and jumps to the given row without
        /// clearing counters, results or the chart. The row in jo["step"] is used directly as the
        /// zero-based index. Devices are written only on a later tick, through CmdRun.
        /// </summary>
        private void CVDrun(JObject jo)
        {
            try
            {
                if (step == -1)
                {
                    // A fresh run clears the loop counters, the loop stack, the port start times,
                    // the device results and the chart.
                    LoopLabel = (int[])LoopLabel0.Clone();
                    LoopIndex.Clear();
                    Port.ResetStartTime();
                    foreach (Port p in Port.PortList.Values)
                    {
                        foreach (Device d in p.DeviceList.Values)
                        {
                            d.ResultList_initial();
                            d.stepInitial(start_time, LoopIndex);
                        }
                    }
                    // Chart reset runs on the form's thread.
                    MainForm.Invoke(new Action(() =>
                    {
                        MainForm.ChartReset();
                    }));
                }

                DataToArray(jo["table"].ToString());


                runname = jo["runname"].ToString();
                start_time = current_time;

                step = int.Parse(jo["step"].ToString());
                CMD = "CVDrun";
                CMD_flag = true;
            }
            catch (Exception ex)
            {
                ShowMsg?.Invoke("CVD RunData Error  " + ex.Message);
            }
        }
        /// <summary>
        /// Swaps in an edited table while the run stays on the same row; a later tick re-applies
        /// that row through devicesRun without Port.StepInitial.
        /// </summary>
        private void CVDmodify(JObject jo)
        {
            try
            {
                DataToArray(jo["table"].ToString());
                CMD = "CVDmodify";
                CMD_flag = true;
            }
            catch (Exception ex)
            {
                ShowMsg?.Invoke("CVD ModifyData Error  " + ex.Message);
            }
        }
        /// <summary>
        /// Applies the current row to every write control of every device. It first closes off the
        /// previous notebook row and then sets each control's option and expression from its cell.
        /// Finally it records the applied values as a notebook row when they differ from the last
        /// one.
        /// </summary>
        private static void devicesRun()
        {
            if (step != -1)
            {
                string note_value = "";
                int note_last = ToNoteBook.Count;
                // Before the new row is applied, the previous notebook row's min and second cells
                // are replaced with the real time it lasted. Example: 135 s gives "2\t15"; i
                // points at the second tab, so the rest of the row is kept.
                if (note_last > 0)
                {
                    int i = ToNoteBook[note_last - 1].IndexOf('\t');
                    i = ToNoteBook[note_last - 1].IndexOf('\t', i + 1);
                    int note_duration = (int)(DateTime.Now.ToFileTimeUtc() / TimeSpan.TicksPerSecond - note_time);
                    string mintime = (note_duration / 60).ToString() + '\t' + (note_duration % 60).ToString();
                    ToNoteBook[note_last - 1] = mintime + ToNoteBook[note_last - 1].Substring(i);
                }
                foreach (Port p in Port.PortList.Values)
                {
                    foreach (KeyValuePair<string, Device> dpair in p.DeviceList)
                    {
                        foreach (string controlname in dpair.Value.WriteControlList)
                        {
                            // A disabled device gets a blank notebook cell and keeps its
                            // expression.
                            if (dpair.Value.IsEnable)
                            {
                                // Options last only for the row that sets them, so each enabled
                                // control's option is cleared first.
                                dpair.Value.OptionList[controlname] = "";
                                if (DataList[step].ContainsKey(dpair.Key + "_" + controlname))
                                {
                                    note_value += DataList[step][dpair.Key + "_" + controlname] + " \t";
                                    //option
                                    string entry = DataList[step][dpair.Key + "_" + controlname].Trim(' ');
                                    // A cell may begin with a bracketed option. Example:
                                    // "[wait(0.02)] 300" sets the option to wait(0.02) and leaves
                                    // " 300" as the setpoint expression. A cell holding only an
                                    // option leaves the control's expression as it was.
                                    int n1 = entry.IndexOf('[');
                                    int n2 = entry.IndexOf(']');
                                    if (n1 == 0 && n2 > n1)
                                    {
                                        dpair.Value.OptionList[controlname] = entry.Substring(1, n2 - 1);
                                        entry = entry.Substring(n2 + 1);
                                    }

                                    if (entry.Trim(' ') != "")
                                    {
                                        dpair.Value.ExpressionList[controlname] = entry;
                                        double d;
                                        //check empty and digital
                                        if (double.TryParse(dpair.Value.ExpressionList[controlname].ToString(), out d) || controlname == "onoff" || controlname == "select")
                                        {

                                            dpair.Value.modify_flag += "\\" + controlname + "/";
                                        }
                                        else
                                        {
                                            Arithmetic ar = new Arithmetic(dpair.Value.ExpressionList[controlname].ToString());
                                            ar.getValue(0, LoopIndex);
                                            if (ar.IsError && dpair.Value.ExpressionList[controlname].ToString().Trim() != "")
                                            {
                                                dpair.Value.modify_flag += "\\" + controlname + "/";
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // No cell for this control in the row, so its expression is
                                    // cleared.
                                    note_value += " \t";
                                    dpair.Value.ExpressionList[controlname] = "";
                                }
                            }
                            else
                            {
                                note_value += " \t";
                            }
                        }
                    }
                }
                // Backslashes are doubled in the stored row.
                note_value = note_value.TrimEnd('\t').Replace(@"\", @"\\");

                // A row is added only when its values are not found in the last row's text.
                // Re-applying the same settings, as a loop jump can, therefore extends the last
                // row, and its note_time keeps running.
                if (note_last == 0 || (note_last > 0 && ToNoteBook[note_last - 1].IndexOf(note_value) < 0))
                {
                    ToNoteBook.Add("");
                    note_time = DateTime.Now.ToFileTimeUtc() / TimeSpan.TicksPerSecond;
                    // The row starts with the table's planned min and second; the next devicesRun
                    // or CVDStop replaces them with the real duration.
                    ToNoteBook[note_last] = DataList[step]["min"] + '\t' + DataList[step]["second"] + '\t' + note_value;
                }
            }
        }
        /// <summary>
        /// Clears the flag before dispatching, so a command runs once even if its handler throws.
        /// </summary>
        private void CmdRun()
        {
            CMD_flag = false;
            switch (CMD)
            {
                case "StopAll":
                    CVDStop();
                    break;
                case "CVDrun":
                    // A new run also reinitialises the ports' step state; a modify only re-applies
                    // the row.
                    Port.StepInitial(LoopIndex);
                    devicesRun();
                    break;
                case "CVDmodify":
                    devicesRun();
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Ends the run: finishes the last notebook row's duration, returns to idle, restarts the
        /// clock and stops every enabled device. It then calls the form's setInterval on its
        /// thread. With step at -1, the next tick takes the idle branch and hands the notebook to
        /// SaveToOneNote.
        /// </summary>
        private void CVDStop()
        {
            if (step != -1)
            {
                int note_last = ToNoteBook.Count - 1;
                if (note_last >= 0)
                {
                    int i = ToNoteBook[note_last].IndexOf('\t');
                    i = ToNoteBook[note_last].IndexOf('\t', i + 1);
                    int note_duration = (int)(DateTime.Now.ToFileTimeUtc() / TimeSpan.TicksPerSecond - note_time);
                    string mintime = (note_duration / 60).ToString() + '\t' + (note_duration % 60).ToString();
                    ToNoteBook[note_last] = mintime + ToNoteBook[note_last].Substring(i);
                }
            }
            runname = "";
            step = -1;
            start_time = DateTime.Now.ToFileTimeUtc() / TimeSpan.TicksPerSecond;
            foreach (Port p in Port.PortList.Values)
            {
                foreach (Device d in p.DeviceList.Values)
                {
                    if (d.IsEnable)
                    {
                        d.stop();
                    }
                }
            }
            MainForm.Invoke(new Action(() =>
            {
                MainForm.setInterval();
            }));
        }
        /// <summary>
        /// Scans every write control's current option. It returns true only when at least one wait
        /// option is met and none is pending; an unmet wait, a jump or an action option returns
        /// false, so the caller does not also advance. Jump options change step themselves. An
        /// exception is reported, and the result gathered so far is returned.
        /// </summary>
        private bool CheckWaitingOption()
        {

            bool result = false;
            // Wait options compare against the mean of the last 10 samples.
            int interval = 10;

            try
            {
                foreach (Port p in Port.PortList.Values)
                {
                    foreach (Device d in p.DeviceList.Values)
                    {
                        foreach (string controlname in d.WriteControlList)
                        {
                            // An option is either name(arg1|arg2|...) or a bare name, matched in
                            // lower case; a '(' at position 0 leaves the whole text as the name.
                            int n1 = d.OptionList[controlname].IndexOf('(');
                            int n2 = d.OptionList[controlname].IndexOf(')');
                            string[] options = new string[0];
                            string option;
                            if (n1 > 0 && n2 > n1)
                            {
                                option = d.OptionList[controlname].Substring(0, n1).Trim(' ').ToLower();
                                options = d.OptionList[controlname].Substring(n1 + 1, n2 - n1 - 1).ToLower().Split('|');
                            }
                            else
                            {
                                option = d.OptionList[controlname].Trim(' ').ToLower();
                            }
                            switch (option)
                            {
                                case "wait":
                                    double tolerance0 = tolerance;
                                    if (d.IsEnable && d.IsReadControl(controlname))
                                    {
                                        // With 10 samples or fewer, the wait stays unmet.
                                        if (d.ResultList[controlname].Count > interval)
                                        {
                                            if (options.Length > 0)
                                            {
                                                // A non-numeric first argument is a condition
                                                // appended to the recent average. Example: an
                                                // average of 98.5 with >95 gives the text 98.5>95
                                                // for Arithmetic; a result of 0 keeps waiting.
                                                if (double.TryParse(options[0], out tolerance0) == false)
                                                {
                                                    double real_av_temp = 0;
                                                    for (int j = d.ResultList[controlname].Count - interval; j < d.ResultList[controlname].Count; j++)
                                                    {
                                                        real_av_temp += d.ResultList[controlname].real[j];
                                                    }
                                                    real_av_temp /= interval;
                                                    Arithmetic ar0 = new Arithmetic(real_av_temp.ToString() + options[0]);
                                                    double calResult0 = ar0.getValue(current_time - start_time, LoopIndex);
                                                    if (ar0.IsError)
                                                    {
                                                        return false;
                                                    }
                                                    if ((int)calResult0 == 0)
                                                    {
                                                        return false;
                                                    }
                                                    result = true;
                                                    continue;
                                                }
                                            }
                                            // Otherwise the setpoint expression is evaluated at
                                            // the step's elapsed time, and the average must lie
                                            // within the relative tolerance. Example: setpoint 300
                                            // and average 290 give 10/300 ≈ 0.033 ≤ 0.05, so the
                                            // wait is met.
                                            Arithmetic ar = new Arithmetic(d.ExpressionList[controlname].ToString());
                                            double calResult = ar.getValue(current_time - start_time, LoopIndex);
                                            if (ar.IsError)
                                            {
                                                return false;
                                            }
                                            double real_av = 0;
                                            int real_n = d.ResultList[controlname].Count - interval;
                                            while (real_n < d.ResultList[controlname].Count)
                                            {
                                                real_av += d.ResultList[controlname].real[real_n];
                                                real_n++;
                                            }
                                            real_av /= interval;
                                            if (Math.Abs(calResult - real_av) / calResult > tolerance0)
                                            {
                                                return false;
                                            }
                                            result = true;
                                            continue;
                                        }
                                        return false;
                                    }
                                    continue;
                                // if(condition|trueRow|falseRow|n|elseRow): for the first n visits
                                // to this row, the last reading with the condition appended picks
                                // trueRow when it evaluates to 1, else falseRow. After n visits it
                                // goes to elseRow when one is given; otherwise the step goes on
                                // normally. Rows are 1-based and default to the next row. Example:
                                // on row 4, if(>50|7|2|3) with reading 60 jumps to row 7.
                                case "if":
                                    // Clearing the option means it is tested once per application
                                    // of the row.
                                    d.OptionList[controlname] = "";
                                    int trueStep = step + 2, falseStep = step + 2;
                                    int n = 1;
                                    int elseStep = step + 2;
                                    if (options != null && options.Length >= 3)
                                    {
                                        int.TryParse(options[1], out trueStep);
                                        int.TryParse(options[2], out falseStep);
                                        if (options.Length >= 4)
                                        {
                                            int.TryParse(options[3], out n);
                                        }
                                        if (options.Length >= 5)
                                        {
                                            int.TryParse(options[4], out elseStep);
                                        }
                                    }
                                    // Visit counts last for the whole run, because LoopLabel is
                                    // cloned only when a run starts.
                                    LoopLabel[step]++;
                                    if (LoopLabel[step] <= n)
                                    {
                                        int nextStep = falseStep;
                                        Arithmetic ar_d = new Arithmetic(d.ResultList[controlname].LastValue().ToString() + options[0]);
                                        int condition = (int)ar_d.getValue(current_time - start_time, LoopIndex);

                                        if (condition == 1)
                                        {
                                            nextStep = trueStep;
                                        }
                                        step = nextStep - 1;
                                        Port.StepInitial(LoopIndex);
                                        if (step >= DataList.Length)
                                        {
                                            step = -1;
                                        }
                                        else
                                        {
                                            devicesRun();
                                        }
                                        start_time = current_time;
                                    }
                                    else if (options.Length >= 5)
                                    {
                                        step = elseStep - 1;
                                        Port.StepInitial(LoopIndex);
                                        if (step >= DataList.Length)
                                        {
                                            step = -1;
                                        }
                                        else
                                        {
                                            devicesRun();
                                        }
                                        start_time = current_time;

                                    }
                                    return false;
                                // loop(targetRow|count) runs rows targetRow through this row count
                                // times in all. Example: loop(2|3) on row 5: visit 1 jumps to row
                                // 2 with innermost LoopIndex 1, and visit 2 jumps with 2. Visit 3
                                // pops the level, resets the counter and lets the step end
                                // normally.
                                case "loop":
                                    d.OptionList[controlname] = "";
                                    int step_target = step + 2;
                                    int n_loop_max = int.MaxValue;
                                    if (options != null && options.Length == 2)
                                    {
                                        int.TryParse(options[0], out step_target);
                                        int.TryParse(options[1], out n_loop_max);
                                    }
                                    LoopLabel[step]++;
                                    // The first visit pushes a new loop level.
                                    if (LoopLabel[step] == 1)
                                    {
                                        LoopIndex.Add(0);
                                    }
                                    if (LoopLabel[step] < n_loop_max)
                                    {
                                        LoopIndex[LoopIndex.Count - 1] = LoopLabel[step];
                                        step = (step_target-1);
                                        Port.StepInitial(LoopIndex);
                                        if (step >= DataList.Length)
                                        {
                                            step = -1;
                                        }
                                        else
                                        {
                                            devicesRun();
                                        }
                                        start_time = current_time;
                                        return false;
                                    }
                                    else
                                    {
                                        LoopIndex.RemoveAt(LoopIndex.Count - 1);
                                        LoopLabel[step] = 0;
                                    }
                                    break;
                                // goto(row) jumps at once to the 1-based row, which defaults to
                                // the next row.
                                case "goto":
                                    d.OptionList[controlname] = "";
                                    int gotoStep = step + 2;
                                    if (options != null && options.Length == 1)
                                    {
                                        int.TryParse(options[0], out gotoStep);
                                    }
                                    step = gotoStep - 1;
                                    Port.StepInitial(LoopIndex);
                                    if (step >= DataList.Length)
                                    {
                                        step = -1;
                                    }
                                    else
                                    {
                                        devicesRun();
                                    }
                                    start_time = current_time;
                                    return false;
                                // Opens the ports by calling the form's OpenPorts_Click handler on
                                // its thread.
                                case "start":
                                    d.OptionList[controlname] = "";
                                    MainForm.Invoke(new Action(() =>
                                    {

                                        MainForm.OpenPorts_Click(MainForm.StopButton, new EventArgs());

                                    }));
                                    return false;
                                // Ends the run and closes the ports through the form's
                                // ClosePorts_Click handler.
                                case "close":
                                    step = -1;
                                    d.OptionList[controlname] = "";
                                    MainForm.Invoke(new Action(() =>
                                    {

                                        MainForm.ClosePorts_Click(MainForm.StopButton, new EventArgs());

                                    }));
                                    return false;

                                // Moves charting on to the next chart index.
                                case "new chart":
                                    d.OptionList[controlname] = "";
                                    MainForm.Invoke(new Action(() =>
                                    {

                                        MainForm.ChartIndex = MainForm.ChartIndex + 1;

                                    }));
                                    return false;
                                // save(name) writes every read and time control's recorded values
                                // to name.txt; the default name is the workspace name plus
                                // _autosave.
                                case "save":
                                    d.OptionList[controlname] = "";
                                    string filename = Info.KWs["workspace"] + "_autosave";
                                    if (options != null && options.Length == 1)
                                    {
                                        filename = options[0];
                                    }
                                    // Creates the folder part of the path first; a separator found
                                    // only at position 0 is not treated as a folder.
                                    if (filename.LastIndexOf('\\') > 0 || filename.LastIndexOf('/') > 0)
                                    {
                                        string temp_dir = filename.Replace("/", "\\");
                                        temp_dir = temp_dir.Substring(0, temp_dir.LastIndexOf('\\'));
                                        if (!System.IO.Directory.Exists(temp_dir))
                                        {
                                            System.IO.Directory.CreateDirectory(temp_dir);
                                        }
                                    }
                                    // Never overwrites a file: when run.txt exists, run_2.txt,
                                    // then run_3.txt and so on are tried.
                                    int i = 1;
                                    string filename1 = filename;
                                    while (System.IO.File.Exists(filename1 + ".txt"))
                                    {
                                        i++;
                                        filename1 = filename + "_" + i.ToString();
                                    }

                                    // The row count is the longest read-control series; every
                                    // column is cut or padded with Null to that length.
                                    int m = 0;
                                    foreach (KeyValuePair<string, Port> pt in Port.PortList)
                                    {
                                        foreach (KeyValuePair<string, Device> dp in pt.Value.DeviceList)
                                        {
                                            foreach (KeyValuePair<string, Device.results> rp in dp.Value.ResultList)
                                            {
                                                if (dp.Value.IsReadControl(rp.Key) && m < rp.Value.Count)
                                                {
                                                    m = rp.Value.Count;
                                                }
                                            }
                                        }
                                    }

                                    // Row 0 holds the device_control headers and each later row
                                    // one sample index, all tab-separated.
                                    string[] filetxt = new string[m + 1];
                                    foreach (KeyValuePair<string, Port> pt in Port.PortList)
                                    {
                                        foreach (KeyValuePair<string, Device> dp in pt.Value.DeviceList)
                                        {
                                            foreach (KeyValuePair<string, Device.results> rp in dp.Value.ResultList)
                                            {
                                                if (dp.Value.IsReadControl(rp.Key) || dp.Value.IsTime(rp.Key))
                                                {
                                                    filetxt[0] += dp.Key + "_" + rp.Key + "\t";
                                                    for (int row = 1; row <= m; row++)
                                                    {
                                                        if (row <= rp.Value.Count)
                                                        {
                                                            filetxt[row] += rp.Value.real[row - 1].ToString() + "\t";
                                                        }
                                                        else
                                                        {
                                                            filetxt[row] += "Null" + "\t";
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    System.IO.File.WriteAllLines(filename1 + ".txt", filetxt);
                                    return false;
                                // Empty and unknown options are ignored.
                                default:
                                    break;
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ShowMsg?.Invoke("CheckWaitingOption: " + ex.ToString());
            }

            return result;

        }
        private void check_error(long v)
        {
            foreach (Port p in Port.PortList.Values)
            {
                foreach (KeyValuePair<string, Device> dpair in p.DeviceList)
                {
                    foreach (string controlname in dpair.Value.ReadControlList)
                    {
                        if (dpair.Value.IsWriteControl(controlname))
                        {
                            Arithmetic ar = new Arithmetic(dpair.Value.ExpressionList[controlname].ToString());
                            ar.getValue(v, LoopIndex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disposing components also disposes the timer added in the constructor, which stops the
        /// ticks.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the container and the timer; the constructor sets the interval and starts it.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.Text = "DataTable";
            timer = new Timer();
            timer.Tick += Timer_Tick;
        }

    }
}
