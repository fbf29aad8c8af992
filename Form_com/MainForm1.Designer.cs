using System;
using ZedGraph;
using System.Windows.Forms;

namespace Form_com
{
    public abstract partial class MainForm1 : Form
    {
        // <summary>
        // 必需的设计器变量。
        // </summary>
        private System.ComponentModel.IContainer components = null;

        // <summary>
        // 清理所有正在使用的资源。
        // </summary>
        // <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        // <summary>
        // 设计器支持所需的方法 - 不要
        // 使用代码编辑器修改此方法的内容。
        // </summary>
        protected void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm1));
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.deviceTab = new System.Windows.Forms.TabControl();
            this.portTab = new System.Windows.Forms.TabControl();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.panel3 = new System.Windows.Forms.Panel();
            this.AxisSet_Tab = new System.Windows.Forms.TabControl();
            this.panel1 = new System.Windows.Forms.Panel();
            this.zedGraph1 = new ZedGraph.ZedGraphControl();
            this.panel2 = new System.Windows.Forms.Panel();
            this.groupCombox = new System.Windows.Forms.ComboBox();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.RunButton = new System.Windows.Forms.ToolStripButton();
            this.StopButton = new System.Windows.Forms.ToolStripButton();
            this.SMButton = new System.Windows.Forms.ToolStripButton();
            this.ResultLabel = new System.Windows.Forms.ToolStripLabel();
            this.SaveDataButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton_Log = new System.Windows.Forms.ToolStripButton();
            this.ConfigFileButton = new System.Windows.Forms.ToolStripButton();
            this.y_axis = new System.Windows.Forms.ComboBox();
            this.x_axis = new System.Windows.Forms.ComboBox();
            this.poll = new System.Windows.Forms.Timer(this.components);
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.setConfigFileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.infoToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.portsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.devicesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.MainPanel = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.panel3.SuspendLayout();
            this.panel1.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.MainPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            resources.ApplyResources(this.splitContainer1, "splitContainer1");
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.splitContainer2);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.tableLayoutPanel2);
            // 
            // splitContainer2
            // 
            resources.ApplyResources(this.splitContainer2, "splitContainer2");
            this.splitContainer2.Name = "splitContainer2";
            // 
            // splitContainer2.Panel1
            // 
            this.splitContainer2.Panel1.Controls.Add(this.deviceTab);
            // 
            // splitContainer2.Panel2
            // 
            this.splitContainer2.Panel2.Controls.Add(this.portTab);
            // 
            // deviceTab
            // 
            resources.ApplyResources(this.deviceTab, "deviceTab");
            this.deviceTab.Multiline = true;
            this.deviceTab.Name = "deviceTab";
            this.deviceTab.SelectedIndex = 0;
            // 
            // portTab
            // 
            resources.ApplyResources(this.portTab, "portTab");
            this.portTab.Multiline = true;
            this.portTab.Name = "portTab";
            this.portTab.SelectedIndex = 0;
            // 
            // tableLayoutPanel2
            // 
            resources.ApplyResources(this.tableLayoutPanel2, "tableLayoutPanel2");
            this.tableLayoutPanel2.Controls.Add(this.panel3, 0, 2);
            this.tableLayoutPanel2.Controls.Add(this.groupCombox, 0, 1);
            this.tableLayoutPanel2.Controls.Add(this.toolStrip1, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.y_axis, 2, 1);
            this.tableLayoutPanel2.Controls.Add(this.x_axis, 1, 1);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            // 
            // panel3
            // 
            resources.ApplyResources(this.panel3, "panel3");
            this.tableLayoutPanel2.SetColumnSpan(this.panel3, 3);
            this.panel3.Controls.Add(this.AxisSet_Tab);
            this.panel3.Controls.Add(this.panel1);
            this.panel3.Name = "panel3";
            // 
            // AxisSet_Tab
            // 
            resources.ApplyResources(this.AxisSet_Tab, "AxisSet_Tab");
            this.AxisSet_Tab.Multiline = true;
            this.AxisSet_Tab.Name = "AxisSet_Tab";
            this.AxisSet_Tab.SelectedIndex = 0;
            this.AxisSet_Tab.MouseHover += new System.EventHandler(this.TabControl1_MouseHover);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.zedGraph1);
            this.panel1.Controls.Add(this.panel2);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // zedGraph1
            // 
            resources.ApplyResources(this.zedGraph1, "zedGraph1");
            this.zedGraph1.Name = "zedGraph1";
            this.zedGraph1.ScrollGrace = 0D;
            this.zedGraph1.ScrollMaxX = 0D;
            this.zedGraph1.ScrollMaxY = 0D;
            this.zedGraph1.ScrollMaxY2 = 0D;
            this.zedGraph1.ScrollMinX = 0D;
            this.zedGraph1.ScrollMinY = 0D;
            this.zedGraph1.ScrollMinY2 = 0D;
            this.zedGraph1.UseExtendedPrintDialog = true;
            this.zedGraph1.DoubleClickEvent += new ZedGraph.ZedGraphControl.ZedMouseEventHandler(this.zedGraph1_DoubleClickEvent);
            // 
            // panel2
            // 
            resources.ApplyResources(this.panel2, "panel2");
            this.panel2.Name = "panel2";
            // 
            // groupCombox
            // 
            resources.ApplyResources(this.groupCombox, "groupCombox");
            this.groupCombox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.groupCombox.FormattingEnabled = true;
            this.groupCombox.Name = "groupCombox";
            this.groupCombox.SelectedIndexChanged += new System.EventHandler(this.Controlselect_SelectedIndexChanged);
            // 
            // toolStrip1
            // 
            this.tableLayoutPanel2.SetColumnSpan(this.toolStrip1, 3);
            resources.ApplyResources(this.toolStrip1, "toolStrip1");
            this.toolStrip1.ImageScalingSize = new System.Drawing.Size(40, 40);
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.RunButton,
            this.StopButton,
            this.SMButton,
            this.ResultLabel,
            this.SaveDataButton,
            this.toolStripButton_Log,
            this.ConfigFileButton});
            this.toolStrip1.Name = "toolStrip1";
            // 
            // RunButton
            // 
            resources.ApplyResources(this.RunButton, "RunButton");
            this.RunButton.Name = "RunButton";
            this.RunButton.Click += new System.EventHandler(this.OpenPorts_Click);
            // 
            // StopButton
            // 
            resources.ApplyResources(this.StopButton, "StopButton");
            this.StopButton.Name = "StopButton";
            this.StopButton.Click += new System.EventHandler(this.ClosePorts_Click);
            // 
            // SMButton
            // 
            resources.ApplyResources(this.SMButton, "SMButton");
            this.SMButton.Name = "SMButton";
            this.SMButton.Click += new System.EventHandler(this.SingleMultiple_Click);
            // 
            // ResultLabel
            // 
            this.ResultLabel.Name = "ResultLabel";
            resources.ApplyResources(this.ResultLabel, "ResultLabel");
            // 
            // SaveDataButton
            // 
            resources.ApplyResources(this.SaveDataButton, "SaveDataButton");
            this.SaveDataButton.Name = "SaveDataButton";
            this.SaveDataButton.Click += new System.EventHandler(this.SaveData_Click);
            // 
            // toolStripButton_Log
            // 
            this.toolStripButton_Log.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.toolStripButton_Log.BackColor = System.Drawing.SystemColors.Control;
            this.toolStripButton_Log.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            resources.ApplyResources(this.toolStripButton_Log, "toolStripButton_Log");
            this.toolStripButton_Log.Name = "toolStripButton_Log";
            this.toolStripButton_Log.Click += new System.EventHandler(this.Debug_Click);
            // 
            // ConfigFileButton
            // 
            this.ConfigFileButton.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.ConfigFileButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            resources.ApplyResources(this.ConfigFileButton, "ConfigFileButton");
            this.ConfigFileButton.Name = "ConfigFileButton";
            this.ConfigFileButton.Click += new System.EventHandler(this.ConfigFile_Click);
            // 
            // y_axis
            // 
            resources.ApplyResources(this.y_axis, "y_axis");
            this.y_axis.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.y_axis.FormattingEnabled = true;
            this.y_axis.Name = "y_axis";
            this.y_axis.SelectedIndexChanged += new System.EventHandler(this.Y_axis_SelectedIndexChanged);
            // 
            // x_axis
            // 
            resources.ApplyResources(this.x_axis, "x_axis");
            this.x_axis.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.x_axis.FormattingEnabled = true;
            this.x_axis.Name = "x_axis";
            this.x_axis.SelectedIndexChanged += new System.EventHandler(this.X_axis_SelectedIndexChanged);
            // 
            // poll
            // 
            this.poll.Interval = 500;
            this.poll.Tick += new System.EventHandler(this.Poll_Tick);
            // 
            // statusStrip1
            // 
            this.statusStrip1.ImageScalingSize = new System.Drawing.Size(40, 40);
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
            resources.ApplyResources(this.statusStrip1, "statusStrip1");
            this.statusStrip1.Name = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            resources.ApplyResources(this.toolStripStatusLabel1, "toolStripStatusLabel1");
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.ImageScalingSize = new System.Drawing.Size(40, 40);
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.setConfigFileToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            resources.ApplyResources(this.contextMenuStrip1, "contextMenuStrip1");
            // 
            // setConfigFileToolStripMenuItem
            // 
            this.setConfigFileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.infoToolStripMenuItem,
            this.portsToolStripMenuItem,
            this.devicesToolStripMenuItem});
            this.setConfigFileToolStripMenuItem.Name = "setConfigFileToolStripMenuItem";
            resources.ApplyResources(this.setConfigFileToolStripMenuItem, "setConfigFileToolStripMenuItem");
            // 
            // infoToolStripMenuItem
            // 
            this.infoToolStripMenuItem.Name = "infoToolStripMenuItem";
            resources.ApplyResources(this.infoToolStripMenuItem, "infoToolStripMenuItem");
            // 
            // portsToolStripMenuItem
            // 
            this.portsToolStripMenuItem.Name = "portsToolStripMenuItem";
            resources.ApplyResources(this.portsToolStripMenuItem, "portsToolStripMenuItem");
            // 
            // devicesToolStripMenuItem
            // 
            this.devicesToolStripMenuItem.Name = "devicesToolStripMenuItem";
            resources.ApplyResources(this.devicesToolStripMenuItem, "devicesToolStripMenuItem");
            // 
            // MainPanel
            // 
            this.MainPanel.Controls.Add(this.splitContainer1);
            resources.ApplyResources(this.MainPanel, "MainPanel");
            this.MainPanel.Name = "MainPanel";
            // 
            // MainForm1
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.MainPanel);
            this.Controls.Add(this.statusStrip1);
            this.Name = "MainForm1";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.MainForm1_Load);
            this.SizeChanged += new System.EventHandler(this.MainForm1_SizeChanged);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
            this.splitContainer2.ResumeLayout(false);
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel2.PerformLayout();
            this.panel3.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.contextMenuStrip1.ResumeLayout(false);
            this.MainPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        protected System.Windows.Forms.TabControl deviceTab;
        protected System.Windows.Forms.SplitContainer splitContainer1;
        protected System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        protected System.Windows.Forms.ComboBox y_axis;
        protected System.Windows.Forms.ComboBox x_axis;
        protected System.Windows.Forms.StatusStrip statusStrip1;
        protected System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        protected System.Windows.Forms.ComboBox groupCombox;
        protected System.Windows.Forms.SplitContainer splitContainer2;
        protected System.Windows.Forms.TabControl portTab;
        protected System.Windows.Forms.SaveFileDialog saveFileDialog1;
        protected System.Windows.Forms.ToolStripLabel ResultLabel;
        protected System.Windows.Forms.ToolStripButton SaveDataButton;
        protected System.Windows.Forms.ToolStripButton toolStripButton_Log;
        protected System.Windows.Forms.ToolStrip toolStrip1;
        protected System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.ToolStripMenuItem setConfigFileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem infoToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem portsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem devicesToolStripMenuItem;
        protected ContextMenuStrip contextMenuStrip1;
        protected TabControl AxisSet_Tab;        
        public ToolStripButton RunButton;
        public ToolStripButton StopButton;
        public ToolStripButton ConfigFileButton;
        public ToolStripButton SMButton;
        public Panel MainPanel;
        public System.Windows.Forms.Timer poll;
        private System.Windows.Forms.Panel panel2;
        private ZedGraphControl zedGraph1;
        private System.Windows.Forms.Panel panel3;
    }

}
