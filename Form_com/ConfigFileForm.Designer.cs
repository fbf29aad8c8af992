namespace Form_com
{
    partial class ConfigFileForm
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfigFileForm));
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.newButton = new System.Windows.Forms.ToolStripButton();
            this.openButton = new System.Windows.Forms.ToolStripButton();
            this.saveButton = new System.Windows.Forms.ToolStripButton();
            this.saveasButton = new System.Windows.Forms.ToolStripButton();
            this.expandButton = new System.Windows.Forms.ToolStripButton();
            this.collapseButton = new System.Windows.Forms.ToolStripButton();
            this.moveupButton = new System.Windows.Forms.ToolStripButton();
            this.movedownButton = new System.Windows.Forms.ToolStripButton();
            this.treeView1 = new System.Windows.Forms.TreeView();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.propertiesView = new System.Windows.Forms.DataGridView();
            this.Keys = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Values = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.xPath = new System.Windows.Forms.Label();
            this.propertiesMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.addlineButton = new System.Windows.Forms.ToolStripMenuItem();
            this.removelineButton = new System.Windows.Forms.ToolStripMenuItem();
            this.treeMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.addport = new System.Windows.Forms.ToolStripMenuItem();
            this.adddevice = new System.Windows.Forms.ToolStripMenuItem();
            this.addcontrol = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.removeport = new System.Windows.Forms.ToolStripMenuItem();
            this.removedevice = new System.Windows.Forms.ToolStripMenuItem();
            this.removecontrol = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.copyButton = new System.Windows.Forms.ToolStripMenuItem();
            this.pasteButton = new System.Windows.Forms.ToolStripMenuItem();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.toolStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.propertiesView)).BeginInit();
            this.propertiesMenu.SuspendLayout();
            this.treeMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStrip1
            // 
            this.toolStrip1.ImageScalingSize = new System.Drawing.Size(40, 40);
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.newButton,
            this.openButton,
            this.saveButton,
            this.saveasButton,
            this.expandButton,
            this.collapseButton,
            this.moveupButton,
            this.movedownButton});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(2218, 50);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // newButton
            // 
            this.newButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.newButton.Image = ((System.Drawing.Image)(resources.GetObject("newButton.Image")));
            this.newButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.newButton.Name = "newButton";
            this.newButton.Size = new System.Drawing.Size(86, 43);
            this.newButton.Text = "New";
            this.newButton.Click += new System.EventHandler(this.NewButton_Click);
            // 
            // openButton
            // 
            this.openButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.openButton.Image = ((System.Drawing.Image)(resources.GetObject("openButton.Image")));
            this.openButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.openButton.Name = "openButton";
            this.openButton.Size = new System.Drawing.Size(99, 43);
            this.openButton.Text = "Open";
            this.openButton.Click += new System.EventHandler(this.openButton_Click);
            // 
            // saveButton
            // 
            this.saveButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.saveButton.Image = ((System.Drawing.Image)(resources.GetObject("saveButton.Image")));
            this.saveButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new System.Drawing.Size(88, 43);
            this.saveButton.Text = "Save";
            this.saveButton.Click += new System.EventHandler(this.SaveButton_Click);
            // 
            // saveasButton
            // 
            this.saveasButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.saveasButton.Image = ((System.Drawing.Image)(resources.GetObject("saveasButton.Image")));
            this.saveasButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.saveasButton.Name = "saveasButton";
            this.saveasButton.Size = new System.Drawing.Size(132, 43);
            this.saveasButton.Text = "Save As";
            this.saveasButton.Click += new System.EventHandler(this.SaveasButton_Click);
            // 
            // expandButton
            // 
            this.expandButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.expandButton.Image = ((System.Drawing.Image)(resources.GetObject("expandButton.Image")));
            this.expandButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.expandButton.Name = "expandButton";
            this.expandButton.Size = new System.Drawing.Size(172, 43);
            this.expandButton.Text = "Expand All";
            this.expandButton.Click += new System.EventHandler(this.ExpandButton_Click);
            // 
            // collapseButton
            // 
            this.collapseButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.collapseButton.Image = ((System.Drawing.Image)(resources.GetObject("collapseButton.Image")));
            this.collapseButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.collapseButton.Name = "collapseButton";
            this.collapseButton.Size = new System.Drawing.Size(189, 43);
            this.collapseButton.Text = "Collapse All";
            this.collapseButton.Click += new System.EventHandler(this.CollapseButton_Click);
            // 
            // moveupButton
            // 
            this.moveupButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.moveupButton.Image = ((System.Drawing.Image)(resources.GetObject("moveupButton.Image")));
            this.moveupButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.moveupButton.Name = "moveupButton";
            this.moveupButton.Size = new System.Drawing.Size(152, 43);
            this.moveupButton.Text = "Move Up";
            this.moveupButton.Click += new System.EventHandler(this.MoveupButton_Click);
            // 
            // movedownButton
            // 
            this.movedownButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.movedownButton.Image = ((System.Drawing.Image)(resources.GetObject("movedownButton.Image")));
            this.movedownButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.movedownButton.Name = "movedownButton";
            this.movedownButton.Size = new System.Drawing.Size(195, 43);
            this.movedownButton.Text = "Move Down";
            this.movedownButton.Click += new System.EventHandler(this.MovedownButton_Click);
            // 
            // treeView1
            // 
            this.treeView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeView1.LabelEdit = true;
            this.treeView1.Location = new System.Drawing.Point(0, 0);
            this.treeView1.Name = "treeView1";
            this.treeView1.Size = new System.Drawing.Size(621, 1082);
            this.treeView1.TabIndex = 1;
            this.treeView1.BeforeLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.TreeView1_BeforeLabelEdit);
            this.treeView1.AfterLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.TreeView1_AfterLabelEdit);
            this.treeView1.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.TreeView1_AfterSelect);
            this.treeView1.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.TreeView1_NodeMouseClick);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 50);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.treeView1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.propertiesView);
            this.splitContainer1.Panel2.Controls.Add(this.xPath);
            this.splitContainer1.Size = new System.Drawing.Size(2218, 1082);
            this.splitContainer1.SplitterDistance = 621;
            this.splitContainer1.TabIndex = 2;
            // 
            // propertiesView
            // 
            this.propertiesView.AllowUserToAddRows = false;
            this.propertiesView.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.propertiesView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.propertiesView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Keys,
            this.Values});
            this.propertiesView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.propertiesView.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnEnter;
            this.propertiesView.Location = new System.Drawing.Point(0, 47);
            this.propertiesView.MultiSelect = false;
            this.propertiesView.Name = "propertiesView";
            this.propertiesView.RowHeadersVisible = false;
            this.propertiesView.RowHeadersWidth = 102;
            this.propertiesView.RowTemplate.Height = 21;
            this.propertiesView.RowTemplate.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.propertiesView.Size = new System.Drawing.Size(1593, 1035);
            this.propertiesView.TabIndex = 3;
            this.propertiesView.CellBeginEdit += new System.Windows.Forms.DataGridViewCellCancelEventHandler(this.PropertiesView_CellBeginEdit);
            this.propertiesView.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler(this.PropertiesView_CellEndEdit);
            this.propertiesView.CellMouseClick += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.propertiesView_CellMouseClick);
            this.propertiesView.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.PropertiesView_CellValueChanged);
            this.propertiesView.Leave += new System.EventHandler(this.PropertiesView_Leave);
            // 
            // Keys
            // 
            this.Keys.FillWeight = 50F;
            this.Keys.HeaderText = "Keys";
            this.Keys.MinimumWidth = 12;
            this.Keys.Name = "Keys";
            this.Keys.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // Values
            // 
            this.Values.HeaderText = "Values";
            this.Values.MinimumWidth = 12;
            this.Values.Name = "Values";
            this.Values.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // xPath
            // 
            this.xPath.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.xPath.Dock = System.Windows.Forms.DockStyle.Top;
            this.xPath.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.1F);
            this.xPath.Location = new System.Drawing.Point(0, 0);
            this.xPath.Name = "xPath";
            this.xPath.Size = new System.Drawing.Size(1593, 47);
            this.xPath.TabIndex = 2;
            // 
            // propertiesMenu
            // 
            this.propertiesMenu.ImageScalingSize = new System.Drawing.Size(40, 40);
            this.propertiesMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.addlineButton,
            this.removelineButton});
            this.propertiesMenu.Name = "propertiesMenu";
            this.propertiesMenu.Size = new System.Drawing.Size(279, 96);
            // 
            // addlineButton
            // 
            this.addlineButton.Name = "addlineButton";
            this.addlineButton.Size = new System.Drawing.Size(278, 46);
            this.addlineButton.Text = "Add Line";
            this.addlineButton.Click += new System.EventHandler(this.AddlineButton_Click);
            // 
            // removelineButton
            // 
            this.removelineButton.Name = "removelineButton";
            this.removelineButton.Size = new System.Drawing.Size(278, 46);
            this.removelineButton.Text = "Remove Line";
            this.removelineButton.Click += new System.EventHandler(this.RemovelineButton_Click);
            // 
            // treeMenu
            // 
            this.treeMenu.ImageScalingSize = new System.Drawing.Size(40, 40);
            this.treeMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.addport,
            this.adddevice,
            this.addcontrol,
            this.toolStripSeparator1,
            this.removeport,
            this.removedevice,
            this.removecontrol,
            this.toolStripSeparator2,
            this.copyButton,
            this.pasteButton});
            this.treeMenu.Name = "portMenu";
            this.treeMenu.Size = new System.Drawing.Size(327, 384);
            // 
            // addport
            // 
            this.addport.Name = "addport";
            this.addport.Size = new System.Drawing.Size(326, 46);
            this.addport.Text = "Add Port";
            this.addport.Click += new System.EventHandler(this.Addport_Click);
            // 
            // adddevice
            // 
            this.adddevice.Name = "adddevice";
            this.adddevice.Size = new System.Drawing.Size(326, 46);
            this.adddevice.Text = "Add Device";
            this.adddevice.Click += new System.EventHandler(this.Adddevice_Click);
            // 
            // addcontrol
            // 
            this.addcontrol.Name = "addcontrol";
            this.addcontrol.Size = new System.Drawing.Size(326, 46);
            this.addcontrol.Text = "Add Control";
            this.addcontrol.Click += new System.EventHandler(this.Addcontrol_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(323, 6);
            // 
            // removeport
            // 
            this.removeport.Name = "removeport";
            this.removeport.Size = new System.Drawing.Size(326, 46);
            this.removeport.Text = "Remove Port";
            this.removeport.Click += new System.EventHandler(this.Remove_Click);
            // 
            // removedevice
            // 
            this.removedevice.Name = "removedevice";
            this.removedevice.Size = new System.Drawing.Size(326, 46);
            this.removedevice.Text = "Remove Device";
            this.removedevice.Click += new System.EventHandler(this.Remove_Click);
            // 
            // removecontrol
            // 
            this.removecontrol.Name = "removecontrol";
            this.removecontrol.Size = new System.Drawing.Size(326, 46);
            this.removecontrol.Text = "Remove Control";
            this.removecontrol.Click += new System.EventHandler(this.Remove_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(323, 6);
            // 
            // copyButton
            // 
            this.copyButton.Name = "copyButton";
            this.copyButton.Size = new System.Drawing.Size(326, 46);
            this.copyButton.Text = "Copy";
            this.copyButton.Click += new System.EventHandler(this.CopyButton_Click);
            // 
            // pasteButton
            // 
            this.pasteButton.Enabled = false;
            this.pasteButton.Name = "pasteButton";
            this.pasteButton.Size = new System.Drawing.Size(326, 46);
            this.pasteButton.Text = "Paste";
            this.pasteButton.Click += new System.EventHandler(this.PasteButton_Click);
            // 
            // ConfigFileForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(16F, 31F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(2218, 1132);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.toolStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ConfigFileForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ConfigForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ConfigFileForm_FormClosing);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.propertiesView)).EndInit();
            this.propertiesMenu.ResumeLayout(false);
            this.treeMenu.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.TreeView treeView1;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.ContextMenuStrip treeMenu;
        private System.Windows.Forms.ToolStripMenuItem addport;
        private System.Windows.Forms.ToolStripMenuItem removeport;
        private System.Windows.Forms.ToolStripMenuItem adddevice;
        private System.Windows.Forms.ToolStripMenuItem removedevice;
        private System.Windows.Forms.ToolStripMenuItem addcontrol;
        private System.Windows.Forms.ToolStripMenuItem removecontrol;
        public System.Windows.Forms.ToolStripButton openButton;
        private System.Windows.Forms.ToolStripButton newButton;
        private System.Windows.Forms.DataGridView propertiesView;
        private System.Windows.Forms.Label xPath;
        private System.Windows.Forms.ContextMenuStrip propertiesMenu;
        private System.Windows.Forms.ToolStripMenuItem addlineButton;
        private System.Windows.Forms.ToolStripMenuItem removelineButton;
        public System.Windows.Forms.ToolStripButton saveButton;
        public System.Windows.Forms.ToolStripButton saveasButton;
        protected System.Windows.Forms.SaveFileDialog saveFileDialog1;
        public System.Windows.Forms.ToolStripButton expandButton;
        public System.Windows.Forms.ToolStripButton collapseButton;
        private System.Windows.Forms.DataGridViewTextBoxColumn Keys;
        private System.Windows.Forms.DataGridViewTextBoxColumn Values;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem copyButton;
        private System.Windows.Forms.ToolStripMenuItem pasteButton;
        public System.Windows.Forms.ToolStripButton moveupButton;
        public System.Windows.Forms.ToolStripButton movedownButton;
    }
}
