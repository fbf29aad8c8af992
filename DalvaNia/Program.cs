/*
 * Builds the main client window on top of MainForm1. The constructor shows a splash cover, fixes
 * the single/multiple mode, creates the updater and picks the UI culture. The Load handler then
 * adds the toolbar modules in order: data table, notebook, help menu, config, cloud, lock and
 * stop. It disposes the cover when done. All visible text comes from rm with the culture held in
 * ci, so ci must be set before Load runs. ShowMsg feeds the log window from any thread, and the
 * log button's colour flags unread entries until the log is opened.
 */
using BasicTool;
using Infos;
using Form_com;
using M_Cloud;
using M_DataTable;
using System;
using System.Globalization;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DalvaNia
{
    public class Client : MainForm1
    {
        LogForm Log = new LogForm();
        ToolStripDropDownButton Help = new ToolStripDropDownButton();
        private ConfigFile ConfigFile;
        private Update update;
        private DataTableButton DataTableButton;
        private Cloud Cloud;
        private M_NoteBook.NoteBook noteBook;
        private Cover cover;
        private System.ComponentModel.IContainer components;
        private CultureInfo ci;
        /// <summary>
        /// Looks up the "DalvaNia.Languages" resources in the assembly that contains Program, and
        /// every label lookup passes ci.
        /// </summary>
        private ResourceManager rm = new ResourceManager("DalvaNia.Languages", typeof(Program).Assembly);
        [System.Runtime.InteropServices.DllImport("User32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public Client(string[] args)
        {
            InitializeComponent();
            version = " Client v3.3.1";
            cover = new Cover();
            cover.ShowCover();
            // The handler is run once here and the button is then hidden, so the user cannot
            // change whatever mode this selects.
            SingleMultiple_Click(SMButton, new EventArgs());
            SMButton.Visible = false;
            cover.ShowStatus("Checking Update...");
            update = new Update(this, args);
            // With no stored language, the OS culture is reduced to its two-letter code, so
            // "zh-CN" becomes "zh".
            if (ConfigInfo.GetConfigValue("language") == "")
            {
                ci = new CultureInfo(CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
            }
            else
            {
                ci = new CultureInfo(ConfigInfo.GetConfigValue("language"));
            }
            cover.ShowStatus("Loading UI...");
        }

        private void Client_Load(object sender, EventArgs e)
        {
            Icon = new System.Drawing.Icon("DalvaNia.ico");
            Text = Info.InfoList["workspace"] + version;
            Width = 1200;
            Height = 600;
            Log.Text = Info.InfoList["workspace"] + " Log";

            //Set Character
            toolStripButton_Log.Text = rm.GetString("log_button", ci);
            RunButton.Text = rm.GetString("open_port", ci);
            StopButton.Text = rm.GetString("close_port", ci);
            SaveDataButton.Text = rm.GetString("save_data", ci);


            //Set DataTable
            cover.ShowStatus("Loading DataTable...");
            // The data table button must exist first, because the notebook and the cloud module
            // are both handed this instance.
            DataTableButton = new DataTableButton(this);
            toolStrip1.Items.Add(DataTableButton);
            DataTableButton.Text = rm.GetString("data_table", ci);

            //Set NoteBook
            cover.ShowStatus("Loading Notebook...");
            noteBook = new M_NoteBook.NoteBook(DataTableButton);

            //Set Help
            cover.ShowStatus("Loading help information...");
            ToolStripMenuItem language = new ToolStripMenuItem(rm.GetString("language", ci));
            language.DropDownItems.Add(rm.GetString("english", ci), null, En_Click);
            language.DropDownItems.Add(rm.GetString("chinese", ci), null, Zh_Click);
            Help.DropDownItems.Add(language);

            Help.DropDownItems.Add(rm.GetString("guide", ci), null, Guide_Click);
            Help.DropDownItems.Add(rm.GetString("checkupdate", ci), null, Update_Click);
            Help.Text = rm.GetString("help", ci);
            toolStrip1.Items.Add(Help);
            // This aligns the item just added, the Help menu, to the right side of the strip.
            toolStrip1.Items[toolStrip1.Items.Count-1].Alignment = ToolStripItemAlignment.Right;


            cover.ShowStatus("Loading ConfigFile...");
            ConfigFile = new ConfigFile(this);
            ConfigFileButton.Text = rm.GetString("config", ci);

            //Set Cloud
            cover.ShowStatus("Loading Cloud...");
            Cloud = new Cloud(this, new object[] { DataTableButton, noteBook });
            toolStrip1.Items.Add(Cloud.CloudButton);
            Cloud.CloudButton.Text = rm.GetString("cloud", ci);
            toolStrip1.Items[toolStrip1.Items.Count-1].Alignment = ToolStripItemAlignment.Right;
            // The cloud module shares the config module's form, so ConfigFile has to be built
            // before this line.
            Cloud.ConfigFileForm = ConfigFile.ConfigFileForm;

            ToolStripButton lockButton = new ToolStripButton();

            // Picks the initial caption from the inherited LockStatus: "lock" when it is true,
            // "unlock" when it is false.
            if (LockStatus)
            {
                lockButton.Text = rm.GetString("lock", ci);
            }
            else
            {
                lockButton.Text = rm.GetString("unlock", ci);
            }
            lockButton.Click += new EventHandler(this.Lock_Click);
            toolStrip1.Items.Add(lockButton);


            ToolStripButton emergencyStopButton = new ToolStripButton(rm.GetString("stop", ci));
            emergencyStopButton.Font = new System.Drawing.Font(emergencyStopButton.Font.Name, 10, System.Drawing.FontStyle.Bold);
            emergencyStopButton.BackColor = System.Drawing.Color.Red;
            emergencyStopButton.Click += new EventHandler(this.Stop_Click);
            toolStrip1.Items.Add(emergencyStopButton);



            // Swaps the inherited debug handler for one that opens this class's log window.
            toolStripButton_Log.Click -= Debug_Click;
            toolStripButton_Log.Click += LogFormShow;


            Log.OnAIstart += Cloud.AIstart;

            // The splash cover lives only until the last toolbar item is wired.
            cover.Dispose();

        }

        private void Update_Click(object sender, EventArgs e)
        {
            // Resets the stored "Version" config value to "0" and shows a notice; this handler
            // does nothing else.
            ConfigInfo.SetConfigValue("Version", "0");
            MessageBox.Show("Checking update, please wait...", "Update");
        }
        private void Stop_Click(object sender, EventArgs e)
        {
            // The emergency stop is the text command "CVDStop" addressed to "All", passed through
            // the data table button.
            DataTableButton.TextHandler("CVDStop", "All");
        }

        private void Lock_Click(object sender, EventArgs e)
        {

            // The assignment flips LockStatus and the test uses the new value. When it is true the
            // caption becomes "lock" and the tabs are enabled; when it is false the caption
            // becomes "unlock" and the tabs are disabled, both in the language set at load.
            if (LockStatus = !LockStatus)
            {
                ((ToolStripButton)sender).Text = rm.GetString("lock", ci);

            }
            else
            {
                ((ToolStripButton)sender).Text = rm.GetString("unlock", ci);
            }
            deviceTab.Enabled = LockStatus;
            portTab.Enabled = LockStatus;
        }

        /// <summary>
        /// Opening the log copies SaveDataButton's colour back onto the log button, which clears
        /// the OrangeRed flag set by ShowMsg.
        /// </summary>
        private void LogFormShow(object sender, EventArgs e)
        {
            ((ToolStripButton)sender).BackColor = SaveDataButton.BackColor;

            Log.Show();
            // Moving the caret to the end before scrolling keeps the newest entry in view.
            Log.LogText.SelectionStart = Log.LogText.TextLength;
            Log.LogText.ScrollToCaret();
            // Brings the log window forward even when it was already open behind other windows.
            SetForegroundWindow(Log.Handle);
        }

        /// <summary>
        /// Choosing a config can change the workspace, so the titles are rebuilt and the data
        /// table, cloud and notebook are reset after the base handler runs.
        /// </summary>
        public override void ConfigFile_Click(object sender, EventArgs e)
        {
            base.ConfigFile_Click(sender, e);
            Text = Info.InfoList["workspace"] + version;
            Log.Text = Info.InfoList["workspace"] + " Log";
            DataTableButton.Reset();
            Cloud.Reset();
            noteBook.Reset();
        }

        private void En_Click(object sender, EventArgs e)
        {
            // On OK, the choice is stored in config and the app restarts; the next constructor
            // reads the stored "language" value to build ci.
            if (MessageBox.Show(this, rm.GetString("restart", ci), "", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                ci = new CultureInfo("en");
                Thread.CurrentThread.CurrentUICulture = ci;
                ConfigInfo.SetConfigValue("language", "en");
                Application.Restart();
            }
        }
        private void Zh_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, rm.GetString("restart", ci), "", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                ci = new CultureInfo("zh");
                Thread.CurrentThread.CurrentUICulture = ci;
                ConfigInfo.SetConfigValue("language", "zh");
                Application.Restart();
            }
        }

        private void Guide_Click(object sender, EventArgs e)
        {
            // Runs on a background task so the Sleep calls do not freeze the UI. Each hint goes
            // back to the UI thread through Invoke, and they appear one after another,
            // Hint.showTime apart.
            Task.Run(() =>{
                Invoke(new Action(()=>Hint.Show(this, ConfigFileButton, rm.GetString("config_tip", ci))));
                Thread.Sleep(Hint.showTime);
                Invoke(new Action(()=>Hint.Show(this, Cloud.CloudButton, rm.GetString("cloud_tip", ci))));
                Thread.Sleep(Hint.showTime);
                Invoke(new Action(()=>Hint.Show(this, RunButton, rm.GetString("open_tip", ci))));
                Thread.Sleep(Hint.showTime);
                Invoke(new Action(()=>Hint.Show(this, StopButton, rm.GetString("close_tip", ci))));
                Thread.Sleep(Hint.showTime);
                Invoke(new Action(()=>Hint.Show(this, DataTableButton, rm.GetString("datatable_tip", ci))));
                Thread.Sleep(Hint.showTime);
                Invoke(new Action(()=>Hint.Show(this, toolStripButton_Log, rm.GetString("log_tip", ci))));
            });
        }



        #region code generated by designer
        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            // components is created in InitializeComponent, so this check only guards against a
            // null container.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer2
            //     
            this.splitContainer2.Size = new System.Drawing.Size(273, 450);
            this.splitContainer2.SplitterDistance = 235;
            // 
            // Client
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);

            this.Name = "Client";
            this.Text = "Client";
            this.Load += new System.EventHandler(this.Client_Load);
            this.splitContainer1.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
            this.splitContainer2.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        /// <summary>
        /// Can be called from non-UI threads, so the log update is marshalled with Invoke. The
        /// empty catch swallows failures, such as a null msg or a form whose handle is gone, so
        /// such messages are dropped silently.
        /// </summary>
        public override void ShowMsg(object msg)
        {
            try
            {
                Invoke(new Action(() =>
                {
                    toolStripButton_Log.BackColor = System.Drawing.Color.OrangeRed;
                    Log.AddLog(msg.ToString());
                }));
            }
            catch
            {

            }
        }
    }
}
