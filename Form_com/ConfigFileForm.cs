/*
 * Edits the workspace settings held in the shared Info.InfoXml document through a tree of ports,
 * devices and controls and a key/value grid. Selecting a tree node writes its element path into
 * the xPath label, and almost every handler appends that label to Info.root, so the label must
 * always match the selection. Grid edits, label edits, add, remove, copy, paste and move change
 * the XML and the tree together, and each clears IsSaved. A floating combo box over the grid
 * offers choices for known keys; some choices reshape a port's settings or merge settings from a
 * driver script. Saving writes the XML file, then copies each device's settings into a marked
 * block in its driver script.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

using BasicTool;
using Infos;
using OneNoteWR;

namespace Form_com
{
    public partial class ConfigFileForm : Form
    {
        /// <summary>
        /// Starts true and is cleared by every editing handler. Only Reset, a completed Save or
        /// Save As, and a successful Open set it back. FormClosing reads it to decide whether to
        /// ask about saving.
        /// </summary>
        public bool IsSaved { get; private set; } = true;
        /// <summary>
        /// Cleared at the start of every Save As attempt and set only after the file is written, so
        /// a cancelled dialog leaves it false.
        /// </summary>
        public bool IsSavedAs { get; private set; }
        /// <summary>
        /// Raised only when a driver template cannot be copied; with no subscriber the message is
        /// dropped.
        /// </summary>
        public event ShowMsgHandle ShowMsg;
        /// <summary>
        /// Key of the grid row at the moment editing began, recorded in CellBeginEdit.
        /// CellValueChanged uses it to find the XML element to replace, and to restore the key cell
        /// when a keyword is typed.
        /// </summary>
        private string oldKey;
        private readonly string Caption = "ConfigFile";
        /// <summary>Opens a driver file for editing: Notepad on Windows, IDLE's editor elsewhere.</summary>
        private static readonly string TextEditor = Environment.OSVersion.Platform == PlatformID.Unix ? "idle3" : "notepad.exe";
        /// <summary>
        /// Loaded once, when the form is constructed, from a path relative to the working
        /// directory; its types fill the device type choices. Assembly.LoadFrom throws if the file
        /// is missing, so the form then cannot be created.
        /// </summary>
        private readonly Assembly assembly = Assembly.LoadFrom("Devices.dll");
        private readonly DeviceLoading deviceLoading = new DeviceLoading();
        /// <summary>
        /// One combo box serves every cell. It is moved over the cell being edited, and its Tag
        /// holds that row's key, which both marks the current edit and chooses the action taken in
        /// SelectedValueChanged.
        /// </summary>
        private readonly ComboBox PropertiesViewComboBox = new ComboBox();
        /// <summary>
        /// Key parts of the node last copied. The initial one-element array makes Paste do nothing
        /// until Copy has stored a node with two or three parts.
        /// </summary>
        private string[] copyKeys = new string[] { "" };
        /// <summary>
        /// A reference to the element in the live document, not a snapshot, so edits made after
        /// Copy are also pasted; its content and attributes are duplicated only at paste time.
        /// </summary>
        private XmlNode copyXml;

        public ConfigFileForm()
        {
            InitializeComponent();
            Text = Caption + " - " + Info.InfoFilePath;
            Info.InfoFilePathChanged += SystemInfo_InfoFilePathChanged;
            // Parented to the grid and hidden; it appears only over a value cell whose key has a
            // list of choices.
            PropertiesViewComboBox.Parent = propertiesView;
            PropertiesViewComboBox.Visible = false;
            PropertiesViewComboBox.SelectedValueChanged += PropertiesViewComboBox_SelectedValueChanged;
            // Builds the tree from whatever document Info already holds when the form is created.
            Reset();
        }

        /// <summary>
        /// Keeps the title in step with the file path whenever Info reports a new path, for example
        /// after Save As.
        /// </summary>
        private void SystemInfo_InfoFilePathChanged()
        {
            Text = Caption + " - " + Info.InfoFilePath;
        }

        /// <summary>
        /// Rebuilds the whole tree from Info.InfoXml: the fixed roots Info, PortInfo and
        /// DeviceInfo, each port and device below them, and each control below its device. The
        /// method is async void, so a caller resumes at the first await; the tree is already built
        /// by then. Any failure, such as a missing PortInfo, DeviceInfo or notebook element, is
        /// caught and answered by creating a new workspace.
        /// </summary>
        public async void Reset()
        {
            try
            {
                // Ends any pending cell edit first, so the change reaches the XML before the rows
                // it belongs to are cleared.
                propertiesView.EndEdit();
                treeView1.Nodes.Clear();
                propertiesView.Rows.Clear();
                // The Info root gets no child nodes; its settings appear only in the grid when it
                // is selected.
                treeView1.Nodes.Add("Info", "Info");
                treeView1.Nodes.Add("PortInfo", "PortInfo");
                foreach (XmlNode node in Info.InfoXml.SelectSingleNode(Info.root + "PortInfo").ChildNodes)
                {
                    AddTreeNodeFromXml("PortInfo", node);
                }
                treeView1.Nodes.Add("DeviceInfo", "DeviceInfo");
                foreach (XmlNode node in Info.InfoXml.SelectSingleNode(Info.root + "DeviceInfo").ChildNodes)
                {
                    AddTreeNodeFromXml("DeviceInfo", node);
                }
                // Selection changes from none to Info here, which raises AfterSelect and fills the
                // grid with the Info settings.
                treeView1.SelectedNode = treeView1.Nodes["Info"];
                // Marked saved only after the selection above, because AfterSelect may rename
                // keyword elements and write the file itself.
                IsSaved = true;
                XmlNode xNode = Info.InfoXml.SelectSingleNode(Info.root + "Info/" + Info.KWs["notebook"]);
                // A notebook value with no backslash or slash that is neither None nor blank is treated as
                // an account and triggers a sign-in. For example, a folder path such as C:\Notes or /home/me/notes
                // skips it, and so does None.
                if (xNode.InnerText.IndexOfAny(new[] { '\\', '/' }) < 0 && xNode.InnerText != "None" && xNode.InnerText.Trim() != "")
                {
                    try
                    {
                        // Awaited inside its own try, so a failed sign-in only shows a notice and
                        // does not reach the outer catch, which would replace the workspace.
                        await Auth.SignIn();
                    }
                    catch
                    {
                        MessageBox.Show("Cannot sign in your Microsoft Onenote account!\r\nPlease sign in again from 'ConfigFile/Info/NoteBook'");
                    }
                }

            }
            catch
            {
                // A failure anywhere while loading discards the current document for a new default
                // workspace. NewButton_Click calls Reset again on that new document.
                NewButton_Click(this, new EventArgs());
                MessageBox.Show("A new Workspace is created!");
            }
        }

        /// <summary>
        /// Adds one XML element as a tree node below the node whose key is key0. The length of the
        /// Hierarchy.Split array for key0 gives the depth. At depth 1 the element becomes a port or
        /// device node, and its children marked type=control become nodes below it. At depth 2 the
        /// element becomes a control node. Reset and Paste both build nodes here, so tree keys are
        /// always made the same way through Hierarchy.Join.
        /// </summary>
        private void AddTreeNodeFromXml(string key0, XmlNode node)
        {
            string key1 = Hierarchy.Join(key0, node.Name);
            int level = Hierarchy.Split(key0).Length;
            switch (level)
            {
                case 1:
                    // The tree key comes from Hierarchy.Join, while the shown text is the bare
                    // element name. Later lookups such as Nodes[key1] only work because keys are
                    // always built this same way.
                    treeView1.Nodes[key0].Nodes.Add(key1, node.Name);
                    foreach (XmlNode subNode in node.ChildNodes)
                    {
                        // Only elements with type=control appear in the tree; other children are
                        // plain settings shown in the grid. The ?. make a comment, or an element
                        // with no type attribute, count as no control rather than throwing.
                        if (subNode.Attributes?["type"]?.Value == "control")
                        {
                            string key2 = Hierarchy.Join(key1, subNode.Name);
                            // The parent node is looked up under the DeviceInfo root by key1,
                            // whichever root key0 names.
                            treeView1.Nodes["DeviceInfo"].Nodes[key1].Nodes.Add(key2, subNode.Name);
                        }
                    }
                    break;
                case 2:
                    // The first part of key0 names the root node, and key0 itself is the key of
                    // the device node below it.
                    treeView1.Nodes[Hierarchy.Split(key0)[0]].Nodes[key0].Nodes.Add(key1, node.Name);
                    break;
            }
        }

        /// <summary>
        /// Closing never disposes the form. It is cancelled and the form hidden, so the same
        /// instance can be shown again. Unsaved changes are either saved through the Save button,
        /// or discarded by reloading and rebuilding the tree.
        /// </summary>
        private void ConfigFileForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            e.Cancel = true;
            if (!IsSaved)
            {
                if (MessageBox.Show("Do you want to save the configuration?", "Notice", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // PerformClick runs SaveButton_Click, which switches to Save As when the file
                    // does not exist yet, or Save As itself for a new workspace, whose Save is
                    // disabled. If that dialog is cancelled, the form still hides and the edits
                    // stay in memory.
                    (saveButton.Enabled ? saveButton : saveasButton).PerformClick();
                }
                else
                {
                    // Info.ReLoadFile runs before Reset, so the tree is rebuilt from whatever
                    // document it leaves in Info.InfoXml instead of from the edited one.
                    Info.ReLoadFile();
                    Reset();
                }
            }
            Hide();
        }

        /// <summary>
        /// The root names are the fixed path heads that every handler builds XPath strings from, so
        /// their labels stay fixed. The text is compared in lowercase, so any spelling of these
        /// three is blocked.
        /// </summary>
        private void TreeView1_BeforeLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            //保护项
            string item = e.Node.Text.ToLower();
            if (item == "info" || item == "portinfo" || item == "deviceinfo")
            {
                e.CancelEdit = true;
            }
        }

        /// <summary>
        /// Main refresh for the selected node. It writes the node's element path to xPath and
        /// enables the move buttons only for non-root nodes that have a neighbour in that
        /// direction. For every node except the PortInfo and DeviceInfo roots, it lists the plain
        /// settings in the grid. Settings whose lowercase name is a known keyword are shown under
        /// the keyword's spelling, with a grey read-only key. Elements whose name differs from that
        /// spelling are renamed in the XML, and the file is saved at once.
        /// </summary>
        private void TreeView1_AfterSelect(object sender, TreeViewEventArgs e)
        {
            try
            {
                // Commits a pending edit while xPath still points at the previous node; the edit
                // is written against that path before the label changes below.
                propertiesView.EndEdit();
                string[] nodeKeys = Hierarchy.Split(e.Node.Name);
                // The path is relative to Info.root. Every later lookup in this form appends it to
                // Info.root, so the label and the selection must stay in step.
                xPath.Text = e.Node.Name.Replace(Hierarchy.Separator, "/");
                // A key with a single part is a root node, and root nodes cannot be moved.
                if (nodeKeys.Length == 1)
                {
                    moveupButton.Enabled = false;
                    movedownButton.Enabled = false;
                }
                else
                {
                    if (e.Node.NextNode == null)
                    {
                        movedownButton.Enabled = false;
                    }
                    else
                    {
                        movedownButton.Enabled = true;
                    }
                    if (e.Node.PrevNode == null)
                    {
                        moveupButton.Enabled = false;
                    }
                    else
                    {
                        moveupButton.Enabled = true;
                    }
                }
                // For the PortInfo and DeviceInfo roots, none of the grid filling below runs.
                if (e.Node.Name != "PortInfo" && e.Node.Name != "DeviceInfo")
                {
                    bool needAdjustKeyWord = false;
                    propertiesView.Rows.Clear();
                    List<XmlNode> keyWords = new List<XmlNode>();
                    // Filling the grid is no edit (Mono's grid reports added rows as changed values).
                    propertiesView.CellValueChanged -= PropertiesView_CellValueChanged;
                    foreach (XmlNode childNode in Info.InfoXml.SelectSingleNode(Info.root + xPath.Text).ChildNodes)
                    {
                        // Comments, the element named by the _workspace keyword and all control
                        // children are left out; controls appear as tree nodes instead.
                        if (childNode is XmlElement && childNode.Name != Info.KWs["_workspace"] && childNode.Attributes["type"]?.Value != "control")
                        {
                            // The match ignores case because the name is lowered before the KWs
                            // lookup. For example, an element named ENABLE is looked up as enable.
                            if (Info.KWs.ContainsKey(childNode.Name.ToLower()))
                            {
                                // A name that matches only after lowering is recorded and renamed
                                // after the loop. Replacing it inside the loop would change the
                                // ChildNodes list being enumerated.
                                if (childNode.Name != Info.KWs[childNode.Name.ToLower()])
                                {
                                    needAdjustKeyWord = true;
                                    keyWords.Add(childNode);
                                }
                                // The key cell shows the keyword's spelling from KWs, not the
                                // stored element name, so the grid already shows the spelling that
                                // the rename below writes.
                                propertiesView.Rows.Add(Info.KWs[childNode.Name.ToLower()], childNode.InnerText);
                                // Keyword keys are made read-only and grey so they cannot be
                                // renamed. RemovelineButton_Click also refuses rows whose key cell
                                // is read-only.
                                propertiesView.Rows[propertiesView.Rows.Count - 1].Cells[0].ReadOnly = true;
                                propertiesView.Rows[propertiesView.Rows.Count - 1].Cells[0].Style = new DataGridViewCellStyle
                                {
                                    BackColor = Color.LightGray
                                };
                            }
                            else
                            {
                                propertiesView.Rows.Add(childNode.Name, childNode.InnerText);
                            }
                        }
                    }
                    // An edit that Mono's grid began on a new, still empty row is dropped, so it does not blank the cell later.
                    propertiesView.CancelEdit();
                    propertiesView.CellValueChanged += PropertiesView_CellValueChanged;
                    if (needAdjustKeyWord)
                    {
                        foreach (XmlNode keyWord in keyWords)
                        {
                            // Each recorded child is swapped for a new element with the keyword's
                            // spelling and the same inner text. ReplaceChild keeps its position
                            // among the siblings.
                            XmlNode newNode = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs[keyWord.Name.ToLower()], "");
                            newNode.InnerText = keyWord.InnerText;
                            Info.InfoXml.SelectSingleNode(Info.root + xPath.Text).ReplaceChild(newNode, keyWord);
                        }
                        // Writes the whole document, including any other unsaved edits, straight
                        // to the current file, and leaves IsSaved as it was.
                        Info.InfoXml.Save(Info.InfoXmlPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as an xPath that no longer resolves, shows the message and
                // then replaces the workspace with a new default one.
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                NewButton_Click(sender, e);
            }
        }

        private void TreeView1_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // On a right click, the clicked node is selected first so that xPath and the grid
            // refer to it. The menu then shows only the items valid at that level: add port at the
            // PortInfo root or on a port, and add device at the DeviceInfo root or on a device.
            // Remove items appear only on a port, device or control, and add control on a device
            // or control. Copy and Paste are never hidden. A right click on the Info root shows no
            // menu.
            if (e.Button == MouseButtons.Right)
            {
                ((TreeView)sender).SelectedNode = e.Node;
                string[] keys = Hierarchy.Split(e.Node.Name);
                if (keys.Length == 1 && keys[0] == "PortInfo")
                {
                    treeMenu.Items["addport"].Visible = true;
                    treeMenu.Items["removeport"].Visible = false;
                    treeMenu.Items["adddevice"].Visible = false;
                    treeMenu.Items["removedevice"].Visible = false;
                    treeMenu.Items["addcontrol"].Visible = false;
                    treeMenu.Items["removecontrol"].Visible = false;
                    treeMenu.Show(sender as TreeView, e.Location, ToolStripDropDownDirection.Default);
                }
                else if (keys.Length == 2 && keys[0] == "PortInfo")
                {
                    treeMenu.Items["addport"].Visible = true;
                    treeMenu.Items["removeport"].Visible = true;
                    treeMenu.Items["adddevice"].Visible = false;
                    treeMenu.Items["removedevice"].Visible = false;
                    treeMenu.Items["addcontrol"].Visible = false;
                    treeMenu.Items["removecontrol"].Visible = false;
                    treeMenu.Show(sender as TreeView, e.Location, ToolStripDropDownDirection.Default);
                }
                else if (keys.Length == 1 && keys[0] == "DeviceInfo")
                {
                    treeMenu.Items["addport"].Visible = false;
                    treeMenu.Items["removeport"].Visible = false;
                    treeMenu.Items["adddevice"].Visible = true;
                    treeMenu.Items["removedevice"].Visible = false;
                    treeMenu.Items["addcontrol"].Visible = false;
                    treeMenu.Items["removecontrol"].Visible = false;
                    treeMenu.Show(sender as TreeView, e.Location, ToolStripDropDownDirection.Default);
                }
                else if (keys.Length == 2 && keys[0].ToLower() == "deviceinfo")
                {
                    treeMenu.Items["addport"].Visible = false;
                    treeMenu.Items["removeport"].Visible = false;
                    treeMenu.Items["adddevice"].Visible = true;
                    treeMenu.Items["removedevice"].Visible = true;
                    treeMenu.Items["addcontrol"].Visible = true;
                    treeMenu.Items["removecontrol"].Visible = false;
                    treeMenu.Show(sender as TreeView, e.Location, ToolStripDropDownDirection.Default);
                }
                else if (keys.Length == 3 && keys[0] == "DeviceInfo")
                {
                    treeMenu.Items["addport"].Visible = false;
                    treeMenu.Items["removeport"].Visible = false;
                    treeMenu.Items["adddevice"].Visible = false;
                    treeMenu.Items["removedevice"].Visible = false;
                    treeMenu.Items["addcontrol"].Visible = true;
                    treeMenu.Items["removecontrol"].Visible = true;
                    treeMenu.Show(sender as TreeView, e.Location, ToolStripDropDownDirection.Default);
                }
            }
        }

        /// <summary>
        /// Shared by all three remove items. It removes the element at xPath from its parent and
        /// the selected node from the tree, so both keep the same shape. A device's controls go
        /// with it, because they are its children in both.
        /// </summary>
        private void Remove_Click(object sender, EventArgs e)
        {
            IsSaved = false;
            XmlNode xNode = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text);
            xNode.ParentNode.RemoveChild(xNode);
            treeView1.SelectedNode.Remove();
        }

        /// <summary>
        /// Adds a port named NewPortN with the lowest free N, under the PortInfo root whether the
        /// root or an existing port was clicked. It fills the port with TCP defaults, selects it
        /// and opens the label editor, so the user names it at once. For example, with NewPort0 and
        /// NewPort1 present, the new port is NewPort2.
        /// </summary>
        private void Addport_Click(object sender, EventArgs e)
        {
            IsSaved = false;
            string[] nodenames = Hierarchy.Split(treeView1.SelectedNode.Name);
            int index = 0;
            // The free number is checked against tree keys, not the XML, so the tree and the
            // document must already agree. nodenames[0] is the root part at either level.
            while (treeView1.Nodes["PortInfo"].Nodes.ContainsKey(Hierarchy.Join(nodenames[0], "NewPort" + index.ToString())))
            {
                index++;
            }
            string name = "NewPort" + index.ToString();
            // Add a node to treeview1
            string fullname = Hierarchy.Join(nodenames[0], name);
            // On the root the new node becomes its child; on a port it becomes a sibling under the
            // same root.
            if (nodenames.Length == 1)
            {
                treeView1.SelectedNode.Nodes.Add(fullname, name);
            }
            else if (nodenames.Length == 2)
            {
                treeView1.SelectedNode.Parent.Nodes.Add(fullname, name);
            }
            // Add a node to xmldoc
            XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, name, "");
            // The defaults describe a TCP port with a fixed default IP, an empty port number and
            // all four read/write intervals at 300. Element names come from KWs, so they already
            // have the spelling that AfterSelect expects and need no renaming.
            XmlNode subnodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["type"], "");
            subnodenew.InnerText = Info.KWs["tcpport"];
            nodenew.AppendChild(subnodenew);
            subnodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["enable"], "");
            subnodenew.InnerText = "True";
            nodenew.AppendChild(subnodenew);
            subnodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["ip"], "");
            subnodenew.InnerText = "192.168.0.7";
            nodenew.AppendChild(subnodenew);
            subnodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["port"], "");
            subnodenew.InnerText = "";
            nodenew.AppendChild(subnodenew);
            subnodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["interval_read_min"], "");
            subnodenew.InnerText = "300";
            nodenew.AppendChild(subnodenew);
            subnodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["interval_write_min"], "");
            subnodenew.InnerText = "300";
            nodenew.AppendChild(subnodenew);
            subnodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["interval_read"], "");
            subnodenew.InnerText = "300";
            nodenew.AppendChild(subnodenew);
            subnodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["interval_write"], "");
            subnodenew.InnerText = "300";
            nodenew.AppendChild(subnodenew);
            Info.InfoXml.SelectSingleNode(Info.root + "PortInfo").AppendChild(nodenew);

            // Selecting the node raises AfterSelect, which sets xPath and fills the grid before
            // BeginEdit. AfterLabelEdit then renames the XML element through that xPath.
            treeView1.SelectedNode = treeView1.Nodes["PortInfo"].Nodes[fullname];
            treeView1.SelectedNode.BeginEdit();
        }

        /// <summary>
        /// Follows the same pattern as Addport_Click for devices: NewDeviceN with the lowest free N
        /// under DeviceInfo, then selection and label edit. The port, script, class and group
        /// defaults are prompts for the user, and the driver starts as the pydriver keyword.
        /// </summary>
        private void Adddevice_Click(object sender, EventArgs e)
        {
            IsSaved = false;
            string[] nodenames = Hierarchy.Split(treeView1.SelectedNode.Name);
            int index = 0;
            while (treeView1.Nodes["DeviceInfo"].Nodes.ContainsKey(Hierarchy.Join(nodenames[0], "NewDevice" + index.ToString())))
            {
                index++;
            }
            string name = "NewDevice" + index.ToString();
            // Add a node to treeview1
            string fullname = Hierarchy.Join(nodenames[0], name);
            if (nodenames.Length == 1)
            {
                treeView1.SelectedNode.Nodes.Add(fullname, name);
            }
            else if (nodenames.Length == 2)
            {
                treeView1.SelectedNode.Parent.Nodes.Add(fullname, name);
            }
            // Add a node to xmldoc
            XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, name, "");
            XmlNode subnodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["enable"], "");
            subnodenew.InnerText = "True";
            nodenew.AppendChild(subnodenew);
            subnodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["port"], "");
            // The prompt stays until the user picks a port from the list that CellBeginEdit builds
            // from the PortInfo nodes.
            subnodenew.InnerText = "Select a port";
            nodenew.AppendChild(subnodenew);
            subnodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["type"], "");
            subnodenew.InnerText = Info.KWs["iogeneral"];
            nodenew.AppendChild(subnodenew);
            subnodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["driver"], "");
            subnodenew.InnerText = Info.KWs["pydriver"];
            nodenew.AppendChild(subnodenew);
            subnodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["script"], "");
            subnodenew.InnerText = "Input driver script file name";
            nodenew.AppendChild(subnodenew);
            subnodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["class"], "");
            // Both prompts start with 'Devices in the same'. Load_Device treats that text as unset
            // and overwrites it with values from a driver script.
            subnodenew.InnerText = "Devices in the same Class show write controls together";
            nodenew.AppendChild(subnodenew);
            subnodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["group"], "");
            subnodenew.InnerText = "Devices in the same Group show read controls together";
            nodenew.AppendChild(subnodenew);
            Info.InfoXml.SelectSingleNode(Info.root + "DeviceInfo").AppendChild(nodenew);

            treeView1.SelectedNode = treeView1.Nodes["DeviceInfo"].Nodes[fullname];
            treeView1.SelectedNode.BeginEdit();
        }

        /// <summary>
        /// Adds NewControlN to the selected device, or to the parent device when a control is
        /// selected. N is the lowest number not yet used among that device's tree children. The
        /// element carries type=control, so Reset and AfterSelect treat it as a tree node and not
        /// as a setting. Its defaults are method W/R and expression 0.
        /// </summary>
        private void Addcontrol_Click(object sender, EventArgs e)
        {
            IsSaved = false;
            string[] nodenames = Hierarchy.Split(treeView1.SelectedNode.Name);
            int index = 0;
            string name = "";
            string fullname = "";
            // nodenames.Length is 2 for a device and 3 for a control; the tree menu offers Add
            // Control only at these two levels.
            if (nodenames.Length == 2)
            {
                while (treeView1.SelectedNode.Nodes.ContainsKey(Hierarchy.Join(treeView1.SelectedNode.Name, "NewControl" + index.ToString())))
                {
                    index++;
                }
                name = "NewControl" + index.ToString();
                fullname = Hierarchy.Join(treeView1.SelectedNode.Name, name);
                treeView1.SelectedNode.Nodes.Add(fullname, name);
            }
            else if (nodenames.Length == 3)
            {
                while (treeView1.SelectedNode.Parent.Nodes.ContainsKey(Hierarchy.Join(treeView1.SelectedNode.Parent.Name, "NewControl" + index.ToString())))
                {
                    index++;
                }
                name = "NewControl" + index.ToString();
                fullname = Hierarchy.Join(treeView1.SelectedNode.Parent.Name, name);
                // The text is the same as name; the key is built from the parent device's key,
                // just as Reset builds it.
                treeView1.SelectedNode.Parent.Nodes.Add(fullname, "NewControl" + index.ToString());
            }
            // Add a node to xmldoc
            XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, name, "");
            // This attribute is what every other method here uses to tell a control apart from a
            // plain setting.
            nodenew.Attributes.Append(Info.InfoXml.CreateAttribute("type"));
            nodenew.Attributes["type"].Value = "control";
            XmlNode subnodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["method"], "");
            subnodenew.InnerText = "W/R";
            nodenew.AppendChild(subnodenew);
            subnodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["expression"], "");
            subnodenew.InnerText = "0";
            nodenew.AppendChild(subnodenew);
            // With a device selected, the element goes under the element at xPath. With a control
            // selected, xPath is the control's own path, so the element goes under that control's
            // parent device.
            if (nodenames.Length == 2)
            {
                Info.InfoXml.SelectSingleNode(Info.root + xPath.Text).AppendChild(nodenew);
                treeView1.SelectedNode = treeView1.SelectedNode.Nodes[fullname];
            }
            else if (nodenames.Length == 3)
            {
                Info.InfoXml.SelectSingleNode(Info.root + xPath.Text).ParentNode.AppendChild(nodenew);
                treeView1.SelectedNode = treeView1.SelectedNode.Parent.Nodes[fullname];
            }
            // Selection was moved to the new node above, so AfterSelect has already pointed xPath
            // at it before the label editor opens.
            treeView1.SelectedNode.BeginEdit();
        }

        /// <summary>
        /// Merges a &lt;device&gt; block from a driver script into the device element at xPath.
        /// Children whose name is absent, ignoring case, are imported; those with any attribute
        /// also get a tree node, as controls do. Existing class and group values are replaced only
        /// while still blank or holding the 'Devices in the same' prompt, so values set by the user
        /// are kept. Any parse or lookup error is swallowed and leaves the merge as far as it got.
        /// </summary>
        private void Load_Device(string xmlText)
        {
            IsSaved = false;
            try
            {
                XmlDocument driverXml = new XmlDocument();
                // The caller passes exactly the text from <device> to </device>, with no
                // declaration before it. ChildNodes[0] is therefore the device element, whose
                // children are looped over.
                driverXml.LoadXml(xmlText);
                XmlNode xNode = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text);
                foreach (XmlNode xn in driverXml.ChildNodes[0].ChildNodes)
                {
                    // An exact-name XPath test comes first, then a scan that ignores case, so an
                    // existing Enable also blocks an incoming ENABLE.
                    if (Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + xn.Name) == null)
                    {
                        bool already = false;
                        foreach (XmlNode x in xNode.ChildNodes)
                        {
                            if (x.Name.ToLower() == xn.Name.ToLower())
                            {
                                already = true;
                                break;
                            }
                        }
                        if (!already)
                        {
                            // Any attribute counts as the mark of a control. Such children also
                            // get a node under the selected tree node, keyed the same way as in
                            // AddTreeNodeFromXml.
                            if (xn.Attributes.Count > 0)
                            {
                                xNode.AppendChild(Info.InfoXml.ImportNode(xn, true));
                                treeView1.SelectedNode.Nodes.Add(Hierarchy.Join(treeView1.SelectedNode.Name, xn.Name), xn.Name);
                            }
                            else
                            {
                                xNode.AppendChild(Info.InfoXml.ImportNode(xn, true));
                            }
                        }
                    }
                    else if (xn.Name == Info.KWs["class"] || xn.Name == Info.KWs["group"])
                    {
                        string current = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + xn.Name).InnerText;
                        // The 'Devices in the same' text is the start of
                        // the prompts written by Adddevice_Click, so only untouched or empty
                        // entries are replaced.
                        if (current.IndexOf("Devices in the same") >= 0 || current == "")
                        {
                            xNode.ReplaceChild(Info.InfoXml.ImportNode(xn, true), Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + xn.Name));
                        }
                    }
                }
                treeView1.SelectedNode.Expand();
            }
            catch
            {
            }
        }

        /// <summary>
        /// For every device whose script file can be found, writes its settings into the script
        /// between &lt;device&gt; and &lt;/device&gt;. The written text is the device's inner XML
        /// with the enable, port, type, driver, script and pydriver entries cut out; controls and
        /// other settings stay. An existing block is replaced; otherwise a new block is put at the
        /// top inside a comment, in the syntax the driver value selects. It runs after every Save
        /// and Save As.
        /// </summary>
        private void Save_Device()
        {
            foreach (XmlNode device in Info.InfoXml.SelectSingleNode(Info.root + "DeviceInfo").ChildNodes)
            {
                // The script path comes from the script element, or from an element named by the
                // pydriver keyword when there is none.
                XmlNode node = Info.InfoXml.SelectSingleNode(Info.root + "DeviceInfo/" + device.Name + "/" + Info.KWs["script"]);
                if (node == null)
                {
                    node = Info.InfoXml.SelectSingleNode(Info.root + "DeviceInfo/" + device.Name + "/" + Info.KWs["pydriver"]);
                }
                if (node != null)
                {
                    string scriptpath = node.InnerText;
                    // A name that is not an existing path is tried under the driverpath setting;
                    // for example, meter.py with driverpath D:\drv becomes D:\drv\meter.py.
                    // Devices whose file still cannot be found are skipped without notice.
                    if (!File.Exists(scriptpath) && Info.InfoList.ContainsKey("driverpath"))
                    {
                        scriptpath = Info.InfoList["driverpath"] + "\\" + scriptpath;
                    }
                    if (File.Exists(scriptpath))
                    {
                        string text = device.InnerXml;
                        // Each entry is cut by plain text search for its first opening and closing
                        // tag. The cut ends a fixed number of characters past the start of the
                        // closing tag. The entry stays when either tag is missing or the closing
                        // tag comes first.
                        int s = text.IndexOf("<" + Info.KWs["enable"] + ">");
                        int e = text.IndexOf("</" + Info.KWs["enable"] + ">");
                        if (s >= 0 && e > s)
                        {
                            text = text.Substring(0, s) + text.Substring(e + 9);
                        }
                        s = text.IndexOf("<" + Info.KWs["port"] + ">");
                        e = text.IndexOf("</" + Info.KWs["port"] + ">");
                        if (s >= 0 && e > s)
                        {
                            text = text.Substring(0, s) + text.Substring(e + 7);
                        }
                        s = text.IndexOf("<" + Info.KWs["type"] + ">");
                        e = text.IndexOf("</" + Info.KWs["type"] + ">");
                        if (s >= 0 && e > s)
                        {
                            text = text.Substring(0, s) + text.Substring(e + 7);
                        }
                        s = text.IndexOf("<" + Info.KWs["port"] + ">");
                        e = text.IndexOf("</" + Info.KWs["port"] + ">");
                        if (s >= 0 && e > s)
                        {
                            text = text.Substring(0, s) + text.Substring(e + 7);
                        }
                        s = text.IndexOf("<" + Info.KWs["driver"] + ">");
                        e = text.IndexOf("</" + Info.KWs["driver"] + ">");
                        if (s >= 0 && e > s)
                        {
                            text = text.Substring(0, s) + text.Substring(e + 9);
                        }
                        s = text.IndexOf("<" + Info.KWs["script"] + ">");
                        e = text.IndexOf("</" + Info.KWs["script"] + ">");
                        if (s >= 0 && e > s)
                        {
                            text = text.Substring(0, s) + text.Substring(e + 9);
                        }
                        s = text.IndexOf("<" + Info.KWs["pydriver"] + ">");
                        e = text.IndexOf("</" + Info.KWs["pydriver"] + ">");
                        if (s >= 0 && e > s)
                        {
                            text = text.Substring(0, s) + text.Substring(e + 11);
                        }
                        string script = File.ReadAllText(scriptpath);
                        // Only the first <device> and the first </device> in the script are looked
                        // for, whatever comment surrounds them.
                        s = script.IndexOf("<device>");
                        e = script.IndexOf("</device>");
                        if (s >= 0 && e > s)
                        {
                            // The kept prefix runs to s + 10: the 8-character <device> tag plus
                            // the two-character line break written after it when the block was
                            // created below. The rest resumes at </device>, so only the settings
                            // between them are replaced and the text around the block is kept.
                            script = script.Substring(0, s + 10) + text + "\r\n" + script.Substring(e);
                        }
                        else
                        {
                            // With no block yet, the driver value picks the wrapper: a C# block
                            // comment, or a Python triple-quoted string, so the settings are not
                            // read as code. Any other driver value adds nothing, and the script is
                            // written back unchanged.
                            switch (Info.InfoXml.SelectSingleNode(Info.root + "DeviceInfo/" + device.Name + "/" + Info.KWs["driver"]).InnerText.ToLower())
                            {
                                case "csharpdriver":
                                    script = "/*\r\n<device>\r\n" + text + "\r\n</device>\r\n*/\r\n" + script;
                                    break;
                                case "pydriver":
                                case "pydriver37x64":
                                    script = "'''\r\n<device>\r\n" + text + "\r\n</device>\r\n'''\r\n" + script;
                                    break;
                            }
                        }
                        File.WriteAllText(scriptpath, script);
                    }
                }
            }
        }

        /// <summary>
        /// Commits the pending cell edit first, so the typed value is in the XML before it is
        /// written. A path with no file on disk goes to Save As instead.
        /// </summary>
        private void SaveButton_Click(object sender, EventArgs e)
        {
            propertiesView.EndEdit();
            if (File.Exists(Info.InfoFilePath))
            {

                Info.SetInfoFileName(Info.InfoFilePath);
                Info.InfoXml.Save(Info.InfoXmlPath);
                // Scripts are synced only after the XML file is written, and IsSaved is set only
                // when both steps finish without throwing.
                Save_Device();
                IsSaved = true;
            }
            else
            {
                saveasButton.PerformClick();
            }
        }

        /// <summary>
        /// Validates a changed key or value, then writes the row back by replacing the element
        /// named oldKey with a new one that has the row's current key and value. Renaming a key and
        /// changing a value both go through this replacement. A corrected cell raises this handler
        /// again, so the corrected text is checked and written in a second pass. Changes to the
        /// header row (index -1) are ignored.
        /// </summary>
        private void PropertiesView_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex != -1)
            {
                IsSaved = false;
                string key = (string)propertiesView.Rows[e.RowIndex].Cells[0].Value;
                if (key == null || key == "")
                {
                    // An empty key becomes Blank, a legal element name, so the XML element created
                    // below always has a name.
                    propertiesView.Rows[e.RowIndex].Cells[0].Value = key = "Blank";
                }
                // && binds tighter than ||, so the tag check applies only when the key column
                // changed, but the leading-digit check applies to the key whichever column
                // changed. The cell gets the corrected text and this pass returns.
                if (e.ColumnIndex == 0 && !ValidateString.IsLegalForTag(key) || ValidateString.IsFirstCharNumber(key))
                {
                    propertiesView.Rows[e.RowIndex].Cells[0].Value = ValidateString.CorrectIllegalTag(key);
                    MessageBox.Show("Illegal input, please avoid special chars and a number begin!", "Notice");
                    return;
                }
                else if (e.ColumnIndex == 0 && key.IndexOf('_') >= 0)
                {
                    // Underscores are removed from edited keys; for example, my_key becomes mykey,
                    // and the re-raised change then checks and writes it.
                    propertiesView.Rows[e.RowIndex].Cells[0].Value = key.Replace("_", "");
                    MessageBox.Show("Illegal input, please avoid special chars and a number begin!", "Notice");
                    return;
                }
                // The workspace value must also be a legal element name and gets the same Blank
                // fallback and correction. Unlike a bad key, a bad value does not return, so the
                // value is still written below.
                if (key == Info.KWs["workspace"])
                {
                    string value = (string)propertiesView.Rows[e.RowIndex].Cells[1].Value;
                    if (value == null || value == "")
                    {
                        propertiesView.Rows[e.RowIndex].Cells[1].Value = value = "Blank";
                    }
                    if (!ValidateString.IsLegalForTag(value) || ValidateString.IsFirstCharNumber(value))
                    {
                        propertiesView.Rows[e.RowIndex].Cells[1].Value = ValidateString.CorrectIllegalTag(value);
                        MessageBox.Show("Illegal input, please avoid special chars and a number begin!", "Notice");
                    }
                }
                // The lookup uses the key as it stands, without lowering it. When found, the key
                // cell goes back to oldKey, and the re-raised change writes that name back.
                if (Info.KWs.ContainsKey(key))
                {
                    propertiesView.Rows[e.RowIndex].Cells[0].Value = oldKey;
                    MessageBox.Show("Illegal input, please try to avoid this Keyword!", "Notice");
                    return;
                }
                if (propertiesView.CurrentCell.ColumnIndex == 0)
                {
                    // When the key column changed and another row has the same key ignoring case,
                    // a number is appended; the while loop only compares against that same row's
                    // key, so the number is 2. For example, typing Gain next to an existing Gain
                    // gives Gain2.
                    foreach (DataGridViewRow row in propertiesView.Rows)
                    {
                        if (propertiesView.CurrentCell.RowIndex != row.Index && propertiesView.CurrentCell.Value.ToString().ToLower() == row.Cells[0].Value.ToString().ToLower())
                        {
                            int n = 2;
                            while (propertiesView.CurrentCell.Value.ToString().ToLower() + n.ToString() == row.Cells[0].Value.ToString().ToLower())
                            {
                                n++;
                            }
                            propertiesView.CurrentCell.Value = key = propertiesView.CurrentCell.Value + n.ToString();
                        }
                    }
                }
                string value2 = (string)propertiesView.Rows[e.RowIndex].Cells[1].Value;
                // The new element takes the row's key and value and replaces the element named
                // oldKey in place, so order is kept; only the text is copied. If no element has
                // that name, nothing is written.
                XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, key, "");
                nodenew.InnerText = value2;
                XmlNode xNode = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text);
                XmlNode oldNode = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + oldKey);
                if (oldNode != null)
                {
                    xNode.ReplaceChild(nodenew, oldNode);
                }
            }
        }

        /// <summary>
        /// Records oldKey on every cell edit. If the combo's Tag already holds this row's key, Tag
        /// is cleared and nothing more happens, so a second begin-edit for the same row does not
        /// reopen the list. Otherwise the combo is moved over the cell. For the value column, it is
        /// filled with choices for the row's key. Keys with no list leave the combo hidden and the
        /// plain text editor in use.
        /// </summary>
        private void PropertiesView_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            oldKey = (string)propertiesView.Rows[e.RowIndex].Cells[0].Value;
            if (PropertiesViewComboBox.Tag?.ToString() == oldKey)
            {
                PropertiesViewComboBox.Tag = "";
                return;
            }
            // The rectangle is relative to the grid, which is the combo's parent, so it serves as
            // the combo's bounds directly.
            Rectangle rect = propertiesView.GetCellDisplayRectangle(propertiesView.CurrentCell.ColumnIndex, propertiesView.CurrentCell.RowIndex, false);
            PropertiesViewComboBox.Tag = oldKey;
            // The combo starts with the cell's current text; CellEndEdit later copies the combo
            // text back into the cell. Setting it up is no choice (Mono's combo also selects the
            // item matching its text when the list drops down).
            PropertiesViewComboBox.SelectedValueChanged -= PropertiesViewComboBox_SelectedValueChanged;
            PropertiesViewComboBox.Text = propertiesView.CurrentCell.Value?.ToString();
            PropertiesViewComboBox.SelectedValueChanged += PropertiesViewComboBox_SelectedValueChanged;
            PropertiesViewComboBox.Left = rect.Left;
            PropertiesViewComboBox.Top = rect.Top;
            PropertiesViewComboBox.Width = rect.Width;
            PropertiesViewComboBox.Height = rect.Height;

            if (e.ColumnIndex == 1)
            {
                PropertiesViewComboBox.Items.Clear();
                // Choices are picked by the lowercase key, so keyword rows match whichever
                // spelling they are shown with.
                switch (oldKey.ToLower())
                {
                    case "enable":
                    case "isonline":
                    case "receivedata":
                        PropertiesViewComboBox.Items.Add("True");
                        PropertiesViewComboBox.Items.Add("False");
                        break;
                    case "portname":
                        // Serial port names are read from the system each time such a cell is
                        // edited, so newly attached ports appear.
                        string[] portNames = SerialPort.GetPortNames();
                        for (int i = 0; i < portNames.Length; i++)
                        {
                            PropertiesViewComboBox.Items.Add(portNames[i]);
                        }
                        break;
                    // Probes GPIB boards 0 to 9 in turn: it clears each board's interface, lists
                    // the listening instruments and sends each the standard *IDN? identity query.
                    // Entries look like GPIB0::5::0 followed by the reply in brackets. The first
                    // board that fails to open or answer ends the scan, so boards after a missing
                    // number are not probed.
                    case "gpibaddress":
                        for (int i = 0; i < 10; i++)
                        {
                            try
                            {
                                NationalInstruments.NI4882.Board board = new NationalInstruments.NI4882.Board(i)
                                {
                                    ListenOnlyMode = false
                                };
                                board.SendInterfaceClear();
                                NationalInstruments.NI4882.AddressCollection listener = board.FindListeners();
                                for (int j = 0; j < listener.Count; j++)
                                {
                                    // A failed write or read on any instrument also reaches the
                                    // catch below, which ends the scan for all later boards too.
                                    NationalInstruments.NI4882.Device device = new NationalInstruments.NI4882.Device(i, listener[j].PrimaryAddress, listener[j].SecondaryAddress);
                                    device.Write("*IDN?");
                                    PropertiesViewComboBox.Items.Add(string.Format("GPIB{0}::{1}::{2}  ({3})", i, listener[j].PrimaryAddress, listener[j].SecondaryAddress, device.ReadString()));
                                    device.Dispose();
                                }
                            }
                            catch
                            {
                                break;
                            }
                        }
                        break;
                    case "port":
                        // A port's own port setting is free text, so no list is shown. For a
                        // device, the list holds the second key part of every port node.
                        if (xPath.Text.IndexOf("PortInfo") >= 0)
                        {
                            return;
                        }
                        foreach (TreeNode tn in treeView1.Nodes["PortInfo"].Nodes)
                        {
                            string[] names = Hierarchy.Split(tn.Name);
                            PropertiesViewComboBox.Items.Add(names[1]);
                        }
                        break;
                    case "requestmethod":
                        PropertiesViewComboBox.Items.Add("GET");
                        PropertiesViewComboBox.Items.Add("POST");
                        break;
                    case "type":
                        // The list depends on whether the selected node is a port or a device.
                        // Port types are fixed names; device types come from Devices.dll.
                        if (treeView1.SelectedNode.Parent.Name == "PortInfo")
                        {
                            PropertiesViewComboBox.Items.Add("TcpPort");
                            PropertiesViewComboBox.Items.Add("SerialPort");
                            PropertiesViewComboBox.Items.Add("GPIB-USB");
                            PropertiesViewComboBox.Items.Add("UdpPort");
                            PropertiesViewComboBox.Items.Add("EthernetIP");
                            PropertiesViewComboBox.Items.Add("SocketPort");
                            PropertiesViewComboBox.Items.Add("WebSocketPort");
                            PropertiesViewComboBox.Items.Add("WebrequestPort");
                            PropertiesViewComboBox.Items.Add("DuplexWebrequest");
                            PropertiesViewComboBox.Items.Add("LabElfPort");
                            PropertiesViewComboBox.Items.Add("VirtualPort");
                        }
                        if (treeView1.SelectedNode.Parent.Name == "DeviceInfo")
                        {
                            Type[] types = assembly.GetTypes();
                            for (int i = 0; i < types.Length; i++)
                            {
                                // Each type name has its first 8 characters dropped. Names
                                // containing device or handle in any case, or still containing a
                                // dot or a ">" (types the compiler adds), are skipped.
                                string device = types[i].ToString().Substring(8);
                                if (device.ToLower().IndexOf("device") >= 0 || device.ToLower().IndexOf("handle") >= 0 || device.IndexOf(".") >= 0 || device.IndexOf(">") >= 0)
                                {
                                    continue;
                                }
                                PropertiesViewComboBox.Items.Add(device);
                            }
                        }
                        break;
                    case "method":
                        PropertiesViewComboBox.Items.Add("W/R");
                        PropertiesViewComboBox.Items.Add("W");
                        PropertiesViewComboBox.Items.Add("R");
                        break;
                    case "notebook":
                        // These three are actions handled in SelectedValueChanged, which replaces
                        // the choice with an account user name, a folder path or None.
                        PropertiesViewComboBox.Items.Add("Microsoft Account");
                        PropertiesViewComboBox.Items.Add("Local Directory");
                        PropertiesViewComboBox.Items.Add("Don't Save");
                        break;
                    case "driver":
                        PropertiesViewComboBox.Items.Add(Info.KWs["pydriver"]);
                        PropertiesViewComboBox.Items.Add(Info.KWs["pydriver37x64"]);
                        PropertiesViewComboBox.Items.Add(Info.KWs["csharpdriver"]);
                        PropertiesViewComboBox.Items.Add(Info.KWs["notice"]);
                        break;
                    case "script":
                    case "pydriver":
                        // Select, New and Edit are actions handled in SelectedValueChanged, which
                        // puts the resulting file name at the top of this list.
                        PropertiesViewComboBox.Items.Add("Select");
                        PropertiesViewComboBox.Items.Add("New");
                        PropertiesViewComboBox.Items.Add("Edit");
                        break;
                    case "driverpath":
                        PropertiesViewComboBox.Items.Add("Select");
                        break;
                    case "privilege":
                        PropertiesViewComboBox.Items.Add("none");
                        PropertiesViewComboBox.Items.Add("autonomous");
                        break;
                    default:
                        return;
                }
                // Only keys with a list reach this point, and the list opens at once.
                PropertiesViewComboBox.Visible = true;
                PropertiesViewComboBox.SelectedValueChanged -= PropertiesViewComboBox_SelectedValueChanged;
                PropertiesViewComboBox.DroppedDown = true;
                PropertiesViewComboBox.SelectedValueChanged += PropertiesViewComboBox_SelectedValueChanged;
            }
        }

        /// <summary>
        /// Opens a driver file in IDLE, found in the first PATH directory whose path matches a
        /// Python folder name and holds both python.exe and lib\idlelib. If no such directory
        /// exists, or its __main__.py is missing, TextEditor opens the file instead.
        /// </summary>
        private void OpenPythonIDE(string filePath)
        {
            string idlepath = "lib\\idlelib";
            string fullpath = "";
            string[] paths = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator);
            foreach (string dir in paths)
            {
                // The pattern is a backslash, Python, up to two digits, an optional hyphen and up
                // to two more digits, ignoring case. For example, C:\Python37\ matches; the match
                // may occur anywhere in the entry.
                bool isPython = Regex.IsMatch(dir, @"\\Python\d{0,2}\-{0,1}\d{0,2}",
                            RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // Trailing backslashes are trimmed so that C:\Python37\ and C:\Python37 give the
                // same base for the checks.
                string baseDir = dir.TrimEnd(new char[] { '\\' });
                if (isPython && File.Exists(Path.Combine(baseDir, "python.exe")) && Directory.Exists(Path.Combine(baseDir, idlepath)))
                {
                    fullpath = Path.Combine(baseDir, idlepath);
                    break;
                }
            }
            if (File.Exists(fullpath + "\\__main__.py"))
            {
                Process myProcess = new Process();
                myProcess.StartInfo.FileName = "python";
                // IDLE's __main__.py is run as a script, with the quoted driver path as its
                // argument.
                myProcess.StartInfo.Arguments = "\"" + fullpath + "\\__main__.py\" \"" + filePath + "\"";
                myProcess.StartInfo.UseShellExecute = false;
                // No window is created for the process itself; Close only releases this Process
                // object, and the started program keeps running.
                myProcess.StartInfo.CreateNoWindow = true;
                myProcess.Start();
                myProcess.Close();
            }
            else
            {
                System.Diagnostics.Process.Start(TextEditor, filePath);
            }
        }

        /// <summary>
        /// Removes the child of the element at xPath named by the keyword for keyWord, if there is
        /// one. The child is found through xPath but removed from xNode, so xNode must be that same
        /// element.
        /// </summary>
        private void RemoveKeyNode(XmlNode xNode, string keyWord)
        {
            XmlNode child = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs[keyWord]);
            if (child != null)
            {
                xNode.RemoveChild(child);
            }
        }

        /// <summary>
        /// Acts on a choice in the floating combo according to its Tag, the row's key. driverpath
        /// and script rows turn Select, New and Edit into dialogs, editors and file paths. A port's
        /// type choice adds and removes settings to fit that type. Notebook choices sign in or out
        /// and set where notes are saved. Unless a case returns early, it ends by reselecting the
        /// tree node shortly afterwards, so the grid is rebuilt from the changed XML.
        /// </summary>
        private async void PropertiesViewComboBox_SelectedValueChanged(object sender, EventArgs e)
        {
            // Tag was set to the row key by CellBeginEdit; lowering it makes keyword rows match
            // whatever their spelling.
            string key = ((ComboBox)sender).Tag.ToString().ToLower();
            switch (key)
            {
                case "driverpath":
                    string path = propertiesView.CurrentCell.Value.ToString();
                    // A blank result from the folder dialog is ignored. Otherwise the path
                    // replaces the first item when more than Select is listed, and it becomes the
                    // cell value, which CellValueChanged writes to the XML.
                    if (((ComboBox)sender).SelectedItem?.ToString() == "Select")
                    {
                        path = new Dialog("dir").Show().ToString();
                        if (path.Trim(new char[] { ' ' }) != "")
                        {
                            if (((ComboBox)sender).Items.Count > 1)
                            {
                                ((ComboBox)sender).Items.RemoveAt(0);
                            }
                            ((ComboBox)sender).Items.Insert(0, path);
                            ((ComboBox)sender).SelectedItem = path;
                            // Mono keeps the text of the item the insert moved down.
                            ((ComboBox)sender).Text = path;
                            propertiesView.CurrentCell.Value = path;
                        }
                    }
                    break;
                case "script":
                case "pydriver":
                    path = propertiesView.CurrentCell.Value.ToString();
                    string driver = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["driver"]).InnerText;
                    switch (((ComboBox)sender).SelectedItem?.ToString())
                    {
                        case "Select":
                            OpenFileDialog openFileDialog = new OpenFileDialog();
                            // The dialog title and filter follow the driver kind; other kinds keep
                            // the dialog's defaults.
                            switch (driver.ToLower())
                            {
                                case "pydriver":
                                case "pydriver37x64":
                                    openFileDialog.Title = "Select Python Driver";
                                    openFileDialog.Filter = "Python (*.py)|*.py|TextBook (*.txt)|*.txt";
                                    break;
                                case "matlabdriver":
                                    openFileDialog.Title = "Select MatLab Driver";
                                    openFileDialog.Filter = "MatLab (*.m)|*.m|TextBook (*.txt)|*.txt";
                                    break;
                                case "csharpdriver":
                                    openFileDialog.Title = "Select CSharp Driver";
                                    openFileDialog.Filter = "CSharp (*.cs)|*.cs|TextBook (*.txt)|*.txt";
                                    break;
                            }
                            // The dialog starts in the driverpath folder when it exists. Otherwise
                            // RestoreDirectory makes the dialog put the process's current
                            // directory back after it closes.
                            if (Info.InfoList.ContainsKey("driverpath") && Directory.Exists(Info.InfoList["driverpath"]))
                            {
                                openFileDialog.InitialDirectory = Info.InfoList["driverpath"];
                            }
                            else
                            {
                                openFileDialog.RestoreDirectory = true;
                            }
                            if (openFileDialog.ShowDialog() == DialogResult.OK)
                            {
                                path = openFileDialog.FileName;
                            }
                            // If the dialog was cancelled, path still holds the cell's current
                            // value, so that file's block is loaded again. A name that is not an
                            // existing path is tried under driverpath; a file found in neither
                            // place loads nothing.
                            string scriptPath = path;
                            if (!File.Exists(path) && Info.InfoList.ContainsKey("driverpath"))
                            {
                                scriptPath = Info.InfoList["driverpath"] + "\\" + path;
                            }
                            string script = File.Exists(scriptPath) ? File.ReadAllText(scriptPath) : "";
                            int s = script.IndexOf("<device>");
                            int end = script.IndexOf("</device>");
                            // The substring ends at end - s + 9 to include the 9-character
                            // </device> tag. For example, <device> at 4 and </device> at 40 give
                            // 45 characters, covering positions 4 to 48.
                            if (s > 0 && end > s)
                            {
                                // Load device info from script file
                                Load_Device(script.Substring(s, end - s + 9));
                            }
                            break;
                        case "Edit":
                            // Opens the current file, resolved against driverpath as for Select.
                            // Python drivers go to OpenPythonIDE; MatLab and C# drivers go to
                            // TextEditor. path keeps the current value, so the cell is rewritten with
                            // the same name below.
                            path = propertiesView.CurrentCell.Value.ToString();
                            scriptPath = path;
                            if (!File.Exists(path) && Info.InfoList.ContainsKey("driverpath"))
                            {
                                scriptPath = Info.InfoList["driverpath"] + "\\" + path;
                            }
                            switch (driver.ToLower())
                            {
                                case "pydriver":
                                case "pydriver37x64":
                                    OpenPythonIDE(scriptPath);
                                    break;
                                case "matlabdriver":
                                case "csharpdriver":
                                    System.Diagnostics.Process.Start(TextEditor, scriptPath);
                                    break;
                            }
                            break;
                        case "New":
                            // Creates a new driver: the template from a folder relative to the
                            // working directory is copied to the chosen path, overwriting any file
                            // there, and then opened for editing. A missing template is reported
                            // through ShowMsg.
                            SaveFileDialog saveFileDialog = new SaveFileDialog();
                            switch (driver.ToLower())
                            {
                                case "pydriver":
                                case "pydriver37x64":
                                    saveFileDialog.Title = "Select Python Driver";
                                    saveFileDialog.Filter = "Python (*.py)|*.py|TextBook (*.txt)|*.txt";
                                    break;
                                case "matlabdriver":
                                    saveFileDialog.Title = "Select MatLab Driver";
                                    saveFileDialog.Filter = "MatLab (*.m)|*.m|TextBook (*.txt)|*.txt";
                                    break;
                                case "csharpdriver":
                                    saveFileDialog.Title = "Select CSharp Driver";
                                    saveFileDialog.Filter = "CSharp (*.cs)|*.cs|TextBook (*.txt)|*.txt";
                                    break;
                            }
                            saveFileDialog.RestoreDirectory = true;
                            if (saveFileDialog.ShowDialog() == DialogResult.OK)
                            {
                                path = saveFileDialog.FileName;
                                switch (driver.ToLower())
                                {
                                    case "pydriver":
                                    case "pydriver37x64":
                                        try
                                        {
                                            File.Copy("pydrivers/template.py", path, true);
                                            OpenPythonIDE(path);
                                        }
                                        catch
                                        {
                                            ShowMsg?.Invoke("Can not find template.py. Please reinstall the program.");
                                        }
                                        break;
                                    case "csharpdriver":
                                        try
                                        {
                                            File.Copy("csharpdrivers/template.cs", path, true);
                                            System.Diagnostics.Process.Start(TextEditor, path);
                                        }
                                        catch
                                        {
                                            ShowMsg?.Invoke("Can not find template.cs. Please reinstall the program.");
                                        }
                                        break;
                                }

                            }
                            break;
                        // Any other item, including a path inserted at the top, leaves at once
                        // without the reselection below. Setting SelectedItem above re-raises this
                        // handler and ends here.
                        default:
                            return;
                    }
                    if (path.Trim(new char[] { ' ' }) != "")
                    {
                        // A path inside the driverpath folder is stored relative to it; for
                        // example, D:\drv\meter.py with driverpath D:\drv becomes meter.py.
                        if (Info.InfoList.ContainsKey("driverpath") && path.IndexOf(Info.InfoList["driverpath"]) >= 0)
                        {
                            path = path.Substring(Info.InfoList["driverpath"].Length).TrimStart(new char[] { '\\' });
                        }
                        // The list holds Select, New and Edit plus at most one path: with more
                        // than three items, the earlier path at index 0 is dropped before the new
                        // one is inserted.
                        if (((ComboBox)sender).Items.Count > 3)
                        {
                            ((ComboBox)sender).Items.RemoveAt(0);
                        }
                        ((ComboBox)sender).Items.Insert(0, path);
                        ((ComboBox)sender).SelectedItem = path;
                        ((ComboBox)sender).Text = path;
                        propertiesView.CurrentCell.Value = path;
                    }
                    break;
                case "type":
                    // Only a port's type change reshapes its settings, and only when the chosen
                    // text differs from the current cell value. Each type removes settings that
                    // belong to other types and adds its own missing ones with defaults right
                    // after the type element. Existing values are kept. The cell receives the
                    // chosen text later, when the deferred EndEdit runs CellEndEdit.
                    if (xPath.Text.IndexOf("PortInfo") >= 0)
                    {
                        if (((ComboBox)sender).Text != propertiesView.CurrentCell.Value.ToString())
                        {
                            XmlNode xNode = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text);
                            switch (((ComboBox)sender).SelectedItem?.ToString())
                            {
                                case "LabElfPort":
                                    RemoveKeyNode(xNode, "gpibaddress");
                                    RemoveKeyNode(xNode, "portname");
                                    RemoveKeyNode(xNode, "stopbits");
                                    RemoveKeyNode(xNode, "baudrate");
                                    RemoveKeyNode(xNode, "databits");
                                    RemoveKeyNode(xNode, "parity");
                                    RemoveKeyNode(xNode, "receivedata");
                                    RemoveKeyNode(xNode, "requestmethod");
                                    RemoveKeyNode(xNode, "port");
                                    RemoveKeyNode(xNode, "ip");
                                    RemoveKeyNode(xNode, "receiveaddress");
                                    // Every addition is inserted directly after the type element,
                                    // so entries end up in reverse order of insertion: here
                                    // clientname comes before user.
                                    XmlNode p0V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["type"]);
                                    XmlNode n0V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["user"]);
                                    if (n0V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["user"], "");
                                        nodenew.InnerText = "";
                                        xNode.InsertAfter(nodenew, p0V);
                                    }
                                    n0V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["clientname"]);
                                    if (n0V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["clientname"], "");
                                        nodenew.InnerText = "";
                                        xNode.InsertAfter(nodenew, p0V);
                                    }
                                    break;
                                // Socket, WebSocket, UDP and TCP ports share one shape, with ip
                                // then port after type: a default IP and an empty port.
                                case "SocketPort":
                                case "WebSocketPort":
                                case "UdpPort":
                                case "TcpPort":
                                    RemoveKeyNode(xNode, "gpibaddress");
                                    RemoveKeyNode(xNode, "portname");
                                    RemoveKeyNode(xNode, "stopbits");
                                    RemoveKeyNode(xNode, "baudrate");
                                    RemoveKeyNode(xNode, "databits");
                                    RemoveKeyNode(xNode, "parity");
                                    RemoveKeyNode(xNode, "receivedata");
                                    RemoveKeyNode(xNode, "requestmethod");
                                    RemoveKeyNode(xNode, "clientname");
                                    RemoveKeyNode(xNode, "user");
                                    RemoveKeyNode(xNode, "receiveaddress");
                                    XmlNode p1V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["type"]);
                                    XmlNode n1V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["port"]);
                                    if (n1V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["port"], "");
                                        nodenew.InnerText = "";
                                        xNode.InsertAfter(nodenew, p1V);
                                    }
                                    n1V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["ip"]);
                                    if (n1V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["ip"], "");
                                        nodenew.InnerText = "192.168.0.7";
                                        xNode.InsertAfter(nodenew, p1V);
                                    }
                                    break;
                                // Inserted last-first, the order after type becomes ip, port,
                                // receivedata, requestmethod, with GET and True as defaults.
                                case "WebrequestPort":
                                    RemoveKeyNode(xNode, "gpibaddress");
                                    RemoveKeyNode(xNode, "portname");
                                    RemoveKeyNode(xNode, "stopbits");
                                    RemoveKeyNode(xNode, "baudrate");
                                    RemoveKeyNode(xNode, "databits");
                                    RemoveKeyNode(xNode, "parity");
                                    RemoveKeyNode(xNode, "clientname");
                                    RemoveKeyNode(xNode, "user");
                                    RemoveKeyNode(xNode, "receiveaddress");
                                    XmlNode p2V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["type"]);
                                    XmlNode n2V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["requestmethod"]);
                                    if (n2V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["requestmethod"], "");
                                        nodenew.InnerText = "GET";
                                        xNode.InsertAfter(nodenew, p2V);
                                    }
                                    n2V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["receivedata"]);
                                    if (n2V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["receivedata"], "");
                                        nodenew.InnerText = "True";
                                        xNode.InsertAfter(nodenew, p2V);
                                    }
                                    n2V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["port"]);
                                    if (n2V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["port"], "");
                                        nodenew.InnerText = "";
                                        xNode.InsertAfter(nodenew, p2V);
                                    }
                                    n2V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["ip"]);
                                    if (n2V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["ip"], "");
                                        nodenew.InnerText = "192.168.0.7";
                                        xNode.InsertAfter(nodenew, p2V);
                                    }
                                    break;
                                // The order after type becomes ip, port, receiveaddress,
                                // receivedata, requestmethod; receiveaddress starts with only its
                                // scheme.
                                case "DuplexWebrequest":
                                    RemoveKeyNode(xNode, "gpibaddress");
                                    RemoveKeyNode(xNode, "portname");
                                    RemoveKeyNode(xNode, "stopbits");
                                    RemoveKeyNode(xNode, "baudrate");
                                    RemoveKeyNode(xNode, "databits");
                                    RemoveKeyNode(xNode, "parity");
                                    RemoveKeyNode(xNode, "clientname");
                                    RemoveKeyNode(xNode, "user");
                                    XmlNode p3V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["type"]);
                                    XmlNode n3V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["requestmethod"]);
                                    if (n3V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["requestmethod"], "");
                                        nodenew.InnerText = "GET";
                                        xNode.InsertAfter(nodenew, p3V);
                                    }
                                    n3V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["receivedata"]);
                                    if (n3V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["receivedata"], "");
                                        nodenew.InnerText = "True";
                                        xNode.InsertAfter(nodenew, p3V);
                                    }
                                    n3V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["receiveaddress"]);
                                    if (n3V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["receiveaddress"], "");
                                        nodenew.InnerText = "http://";
                                        xNode.InsertAfter(nodenew, p3V);
                                    }
                                    n3V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["port"]);
                                    if (n3V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["port"], "");
                                        nodenew.InnerText = "";
                                        xNode.InsertAfter(nodenew, p3V);
                                    }
                                    n3V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["ip"]);
                                    if (n3V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["ip"], "");
                                        nodenew.InnerText = "192.168.0.7";
                                        xNode.InsertAfter(nodenew, p3V);
                                    }
                                    break;
                                // Serial settings after type become portname, baudrate, databits,
                                // parity, stopbits, with defaults COM0, 19200, 8, None and One.
                                case "SerialPort":
                                    RemoveKeyNode(xNode, "gpibaddress");
                                    RemoveKeyNode(xNode, "ip");
                                    RemoveKeyNode(xNode, "port");
                                    RemoveKeyNode(xNode, "receivedata");
                                    RemoveKeyNode(xNode, "requestmethod");
                                    RemoveKeyNode(xNode, "clientname");
                                    RemoveKeyNode(xNode, "user");
                                    RemoveKeyNode(xNode, "receiveaddress");
                                    XmlNode p4V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["type"]);
                                    XmlNode n4V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["stopbits"]);
                                    if (n4V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["stopbits"], "");
                                        nodenew.InnerText = "One";
                                        xNode.InsertAfter(nodenew, p4V);
                                    }
                                    n4V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["parity"]);
                                    if (n4V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["parity"], "");
                                        nodenew.InnerText = "None";
                                        xNode.InsertAfter(nodenew, p4V);
                                    }
                                    n4V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["databits"]);
                                    if (n4V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["databits"], "");
                                        nodenew.InnerText = "8";
                                        xNode.InsertAfter(nodenew, p4V);
                                    }
                                    n4V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["baudrate"]);
                                    if (n4V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["baudrate"], "");
                                        nodenew.InnerText = "19200";
                                        xNode.InsertAfter(nodenew, p4V);
                                    }
                                    n4V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["portname"]);
                                    if (n4V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["portname"], "");
                                        nodenew.InnerText = "COM0";
                                        xNode.InsertAfter(nodenew, p4V);
                                    }
                                    break;
                                // Only an empty gpibaddress is added; the scan in CellBeginEdit
                                // fills its choices when the cell is edited.
                                case "GPIB-USB":
                                    RemoveKeyNode(xNode, "portname");
                                    RemoveKeyNode(xNode, "stopbits");
                                    RemoveKeyNode(xNode, "baudrate");
                                    RemoveKeyNode(xNode, "databits");
                                    RemoveKeyNode(xNode, "parity");
                                    RemoveKeyNode(xNode, "ip");
                                    RemoveKeyNode(xNode, "port");
                                    RemoveKeyNode(xNode, "receivedata");
                                    RemoveKeyNode(xNode, "requestmethod");
                                    RemoveKeyNode(xNode, "clientname");
                                    RemoveKeyNode(xNode, "user");
                                    RemoveKeyNode(xNode, "receiveaddress");
                                    XmlNode p5V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["type"]);
                                    XmlNode n5V = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + Info.KWs["gpibaddress"]);
                                    if (n5V == null)
                                    {
                                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["gpibaddress"], "");
                                        nodenew.InnerText = "";
                                        xNode.InsertAfter(nodenew, p5V);
                                    }
                                    break;
                                // A virtual port keeps only the settings common to all types;
                                // nothing is added.
                                case "VirtualPort":
                                    RemoveKeyNode(xNode, "gpibaddress");
                                    RemoveKeyNode(xNode, "portname");
                                    RemoveKeyNode(xNode, "stopbits");
                                    RemoveKeyNode(xNode, "baudrate");
                                    RemoveKeyNode(xNode, "databits");
                                    RemoveKeyNode(xNode, "parity");
                                    RemoveKeyNode(xNode, "ip");
                                    RemoveKeyNode(xNode, "port");
                                    RemoveKeyNode(xNode, "receivedata");
                                    RemoveKeyNode(xNode, "requestmethod");
                                    RemoveKeyNode(xNode, "clientname");
                                    RemoveKeyNode(xNode, "user");
                                    RemoveKeyNode(xNode, "receiveaddress");
                                    break;
                            }
                        }
                    }
                    break;
                // Turns the choice into the stored notebook value: the signed-in user name, a
                // folder path, or None. As in Reset, a value without a backslash or slash that is neither
                // None nor blank counts as an account, so leaving an account first signs out.
                case "notebook":
                    string notebook = propertiesView.CurrentCell.Value.ToString();
                    switch (((ComboBox)sender).SelectedItem?.ToString())
                    {
                        case "Microsoft Account":
                            {
                                try
                                {
                                    // notebook changes only after a successful sign-in, so on
                                    // failure the cell keeps its previous value.
                                    await Auth.SignOut();
                                    await Auth.SignIn();
                                    notebook = Auth.AuthResult.Account.Username;
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show("Cannot sign in your account!\r\n" + ex.Message, "Notice", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                }
                            }
                            break;
                        case "Local Directory":
                            FolderBrowserDialog dialog = new FolderBrowserDialog
                            {
                                Description = "Select SavePath"
                            };
                            // Either OK or Yes counts as confirmation; on cancel the previous
                            // value stays.
                            DialogResult dialogResult = dialog.ShowDialog();
                            if (dialogResult == DialogResult.OK || dialogResult == DialogResult.Yes)
                            {
                                if (notebook.IndexOfAny(new[] { '\\', '/' }) < 0 && notebook != "None" && notebook.Trim() != "")
                                {
                                    await Auth.SignOut();
                                }
                                notebook = dialog.SelectedPath;
                            }
                            break;
                        case "Don't Save":
                            if (notebook.IndexOfAny(new[] { '\\', '/' }) < 0 && notebook != "None" && notebook.Trim() != "")
                            {
                                await Auth.SignOut();
                            }
                            notebook = "None";
                            break;
                        default:
                            return;
                    }
                    if (notebook.Trim(new char[] { ' ' }) != "")
                    {
                        // Keeps the three action items plus at most one current value, as for
                        // script paths.
                        if (((ComboBox)sender).Items.Count > 3)
                        {
                            ((ComboBox)sender).Items.RemoveAt(0);
                        }
                        ((ComboBox)sender).Items.Insert(0, notebook);
                        ((ComboBox)sender).SelectedItem = notebook;
                        ((ComboBox)sender).Text = notebook;
                        propertiesView.CurrentCell.Value = notebook;
                    }
                    break;
            }
            // The node is captured now and reselected on the UI thread about 10 ms later, after
            // this event has returned. EndEdit commits the combo text through CellEndEdit. Setting
            // the selection to null and then back raises AfterSelect, which rebuilds the grid from
            // the changed XML; setting the same node again would raise nothing.
            TreeNode treeNode = treeView1.SelectedNode;
            Task.Run(() =>
            {
                Thread.Sleep(10);
                Invoke(new Action(() =>
                {
                    propertiesView.EndEdit();
                    treeView1.SelectedNode = null;
                    treeView1.SelectedNode = treeNode;
                }));
            });
        }

        /// <summary>
        /// Replaces the shared document with an empty SysInfo skeleton, then fills Info with a
        /// workspace name, defaults read from ConfigInfo, a notebook prompt and privilege none, and
        /// rebuilds the tree. The document has no file yet, so Save is disabled while Save As stays
        /// available. The file path held by Info is not changed here.
        /// </summary>
        private void NewButton_Click(object sender, EventArgs e)
        {
            Info.InfoXml.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                                 "<SysInfo>\r\n" +
                                 "  <Info>\r\n" +
                                 "</Info>\r\n" +
                                 "<PortInfo>\r\n" +
                                 "</PortInfo>\r\n" +
                                 "<DeviceInfo>\r\n" +
                                 "</DeviceInfo>\r\n" +
                                 "</SysInfo>\r\n");
            XmlNode xNode = Info.InfoXml.SelectSingleNode(Info.root + "Info");
            XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["workspace"], "");
            nodenew.InnerText = "NewWorkspace";
            xNode.AppendChild(nodenew);
            nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["isonline"], "");
            nodenew.InnerText = ConfigInfo.GetConfigValue("isonline");
            xNode.AppendChild(nodenew);
            nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["driverpath"], "");
            nodenew.InnerText = ConfigInfo.GetConfigValue("driverpath");
            xNode.AppendChild(nodenew);
            nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["chartpoints"], "");
            nodenew.InnerText = ConfigInfo.GetConfigValue("chartpoints");
            xNode.AppendChild(nodenew);
            nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["resultpoints"], "");
            nodenew.InnerText = ConfigInfo.GetConfigValue("resultpoints");
            xNode.AppendChild(nodenew);
            nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["notebook"], "");
            // This prompt has no backslash and is neither None nor blank, so the Reset just below
            // attempts a sign-in with it.
            nodenew.InnerText = "Please select...";
            xNode.AppendChild(nodenew);
            nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["notetime"], "");
            nodenew.InnerText = ConfigInfo.GetConfigValue("notetime");
            xNode.AppendChild(nodenew);
            nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, Info.KWs["privilege"], "");
            nodenew.InnerText = "none";
            xNode.AppendChild(nodenew);
            // IsSaved is cleared after Reset, because Reset sets it to true.
            Reset();
            IsSaved = false;
            saveButton.Enabled = false;
        }

        /// <summary>
        /// Inserts a NewKeyN setting with value NewValue after the selected row, in both the grid
        /// and the XML. N is the lowest number with no element of that name under xPath; for
        /// example, NewKey0 and NewKey1 present give NewKey2. In the XML it goes after the element
        /// named by the selected row's key.
        /// </summary>
        private void AddlineButton_Click(object sender, EventArgs e)
        {
            IsSaved = false;
            propertiesView.EndEdit();
            if (propertiesView.SelectedCells == null || propertiesView.SelectedCells.Count == 0)
            {
                return;
            }

            int lastRowidx = propertiesView.SelectedCells[0].RowIndex;
            string key = (string)propertiesView.Rows[lastRowidx].Cells[0].Value;
            string name = "";
            int index = 0;
            while (Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/NewKey" + index.ToString()) != null)
            {
                index++;
            }
            name = "NewKey" + index.ToString();
            XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, name, "");
            nodenew.InnerText = "NewValue";
            XmlNode rowNode = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + key);
            Info.InfoXml.SelectSingleNode(Info.root + xPath.Text).InsertAfter(nodenew, rowNode);
            propertiesView.Rows.Insert(lastRowidx + 1, name, "NewValue");
        }

        /// <summary>
        /// Deletes the selected row and the element with the same name. Rows with a read-only key,
        /// the recognised keywords, are kept.
        /// </summary>
        private void RemovelineButton_Click(object sender, EventArgs e)
        {
            IsSaved = false;
            propertiesView.EndEdit();
            if (propertiesView.SelectedCells == null || propertiesView.SelectedCells.Count == 0)
            {
                return;
            }
            int rowidx = propertiesView.SelectedCells[0].RowIndex;
            if (propertiesView.Rows[rowidx].Cells[0].ReadOnly)
            {
                return;
            }
            string key = (string)propertiesView.Rows[rowidx].Cells[0].Value;
            XmlNode xNode = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text + "/" + key);
            Info.InfoXml.SelectSingleNode(Info.root + xPath.Text).RemoveChild(xNode);
            propertiesView.Rows.RemoveAt(rowidx);
        }

        /// <summary>
        /// Asks for a file name, proposing the workspace name, or ConfigFile when no workspace
        /// entry exists. It writes the document there and syncs the driver scripts. Only then does
        /// it make that file current through Info.SetInfoFileName, so later Saves go to it and find
        /// it on disk.
        /// </summary>
        private void SaveasButton_Click(object sender, EventArgs e)
        {
            IsSavedAs = false;
            propertiesView.EndEdit();
            string workspace = "ConfigFile";
            try
            {
                workspace = Info.InfoXml.SelectSingleNode(Info.root + "Info/" + Info.KWs["workspace"]).InnerText;
            }
            catch { }
            saveFileDialog1.Title = "Save ConfigFile";
            saveFileDialog1.Filter = "Xml（*.xml）|*.xml";
            saveFileDialog1.RestoreDirectory = true;
            saveFileDialog1.FileName = workspace;
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                Info.InfoXml.Save(saveFileDialog1.FileName);
                Save_Device();
                Info.SetInfoFileName(saveFileDialog1.FileName);
                IsSaved = true;
                IsSavedAs = true;
                // Save is enabled only now, because the document finally has a file on disk.
                saveButton.Enabled = true;
            }
        }

        private void ExpandButton_Click(object sender, EventArgs e)
        {
            treeView1.ExpandAll();
        }

        private void CollapseButton_Click(object sender, EventArgs e)
        {
            treeView1.CollapseAll();
        }

        /// <summary>
        /// When the combo was shown, its text becomes the cell value, which raises CellValueChanged
        /// and writes it to the XML. The combo is then hidden and its Tag cleared, so the next
        /// CellBeginEdit opens it afresh.
        /// </summary>
        private void PropertiesView_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (PropertiesViewComboBox.Visible)
            {
                propertiesView.CurrentCell.Value = PropertiesViewComboBox.Text;
                PropertiesViewComboBox.Visible = false;
                PropertiesViewComboBox.Tag = "";
            }
        }

        /// <summary>
        /// Commits any edit when focus leaves the grid, so the typed value reaches the XML.
        /// </summary>
        private void PropertiesView_Leave(object sender, EventArgs e)
        {
            propertiesView.EndEdit();
        }

        /// <summary>
        /// Validates a new node label and renames the element: a new element with the new name
        /// takes the old one's inner XML and replaces it. The node's key, its direct children's
        /// keys and xPath are then rewritten by text replacement. Empty, illegal, keyword and
        /// time-label names are refused, and the label reverts.
        /// </summary>
        private void TreeView1_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            IsSaved = false;
            // Label is null when the edit is cancelled or the text is left unchanged, so nothing
            // is renamed then.
            if (e.Label == null || e.Label == "")
            {
                e.CancelEdit = true;
                return;
            }
            if (!ValidateString.IsLegalForTag(e.Label, new char[] { '_' }) || ValidateString.IsFirstCharNumber(e.Label) || e.Label == Devices.Device.TimeLabel)
            {
                e.CancelEdit = true;
                MessageBox.Show("Illegal input, please avoid special chars and a number begin!", "Notice");
                return;
            }
            if (Info.KWs.ContainsKey(e.Label))
            {
                e.CancelEdit = true;
                MessageBox.Show("Illegal input, please avoid this Keyword!", "Notice");
                return;
            }
            string name = e.Label;
            // A clash is checked among the node's siblings: ports, devices or the controls of its
            // device. A clash gets a number from 2 upward; for example, Meter becomes Meter2, or
            // Meter3 when Meter2 also exists.
            if (e.Node.Parent.Nodes.ContainsKey(Hierarchy.Join(e.Node.Parent.Name, e.Label)))
            {
                int n = 2;
                while (e.Node.Parent.Nodes.ContainsKey(Hierarchy.Join(e.Node.Parent.Name, e.Label + n.ToString())))
                {
                    n++;
                }
                name = e.Label + n.ToString();
            }
            XmlNode xNode = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text);
            XmlNode renamed = Info.InfoXml.CreateNode(XmlNodeType.Element, name, "");


            string[] keys = Hierarchy.Split(e.Node.Name);
            // Three key parts mean a control, so the renamed element gets the type=control
            // attribute again.
            if (keys.Length == 3)
            {
                renamed.Attributes.Append(Info.InfoXml.CreateAttribute("type"));
                renamed.Attributes["type"].Value = "control";
            }

            // Copying the inner XML carries every setting and control over to the renamed element.
            renamed.InnerXml = xNode.InnerXml;
            xNode.ParentNode.ReplaceChild(renamed, xNode);

            // The keys of the node and its direct children, which covers a device's controls, are
            // built again under the new name.
            e.Node.Name = Hierarchy.Join(e.Node.Parent.Name, name);
            foreach (TreeNode n in e.Node.Nodes)
            {
                n.Name = Hierarchy.Join(e.Node.Name, n.Text);
            }
            // Cancelling stops the tree from applying e.Label, so the name set just below, which
            // may carry a number, is what appears.
            e.CancelEdit = true;
            e.Node.Text = name;
            xPath.Text = e.Node.Name.Replace(Hierarchy.Separator, "/");
        }

        /// <summary>
        /// Stores the selected node's key parts and its element. Copying a root still stores its
        /// one-part array, so a later Paste does nothing.
        /// </summary>
        private void CopyButton_Click(object sender, EventArgs e)
        {
            copyKeys = Hierarchy.Split(treeView1.SelectedNode.Name);
            if (copyKeys.Length == 1)
            {
                return;
            }
            copyXml = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text);
            pasteButton.Enabled = true;
        }

        /// <summary>
        /// Pastes a duplicate named name_copyN with the lowest free N. A copied port or device goes
        /// under the root it came from, whichever node of that root is selected. A copied control
        /// goes under the selected device, or the device of the selected control, within the same
        /// root. For example, copying Meter twice gives Meter_copy0, then Meter_copy1. The label
        /// editor then opens on the duplicate.
        /// </summary>
        private void PasteButton_Click(object sender, EventArgs e)
        {
            IsSaved = false;
            string[] keys = Hierarchy.Split(treeView1.SelectedNode.Name);
            switch (copyKeys.Length)
            {
                case 2:
                    // Nothing is pasted when the selection is under a different root, so a device
                    // never lands among ports.
                    if (keys[0] == copyKeys[0])
                    {
                        string name = "";
                        int n = 0;
                        while (Info.InfoXml.SelectSingleNode(Info.root + copyKeys[0] + "/" + copyKeys[1] + "_copy" + n.ToString()) != null)
                        {
                            n++;
                        }
                        name = copyKeys[1] + "_copy" + n.ToString();
                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, name, "");
                        nodenew.InnerXml = copyXml.InnerXml;
                        foreach (XmlAttribute attribute in copyXml.Attributes)
                        {
                            // Attributes are cloned, so a pasted control keeps type=control and
                            // shows in the tree.
                            nodenew.Attributes.Append((XmlAttribute)attribute.Clone());
                        }
                        Info.InfoXml.SelectSingleNode(Info.root + copyKeys[0]).AppendChild(nodenew);
                        // AddTreeNodeFromXml also adds tree nodes for any controls the copy
                        // contains.
                        AddTreeNodeFromXml(keys[0], nodenew);
                        treeView1.SelectedNode = treeView1.Nodes[keys[0]].Nodes[Hierarchy.Join(keys[0], name)];
                        treeView1.SelectedNode.BeginEdit();
                    }
                    break;
                case 3:
                    // keys[1] is the target device taken from the selection; with a root selected,
                    // nothing happens.
                    if (keys.Length >= 2 && keys[0] == copyKeys[0])
                    {
                        string name = "";
                        int n = 0;
                        while (Info.InfoXml.SelectSingleNode(Info.root + keys[0] + "/" + keys[1] + "/" + copyKeys[2] + "_copy" + n.ToString()) != null)
                        {
                            n++;
                        }
                        name = copyKeys[2] + "_copy" + n.ToString();
                        XmlNode nodenew = Info.InfoXml.CreateNode(XmlNodeType.Element, name, "");
                        nodenew.InnerXml = copyXml.InnerXml;
                        foreach (XmlAttribute attribute in copyXml.Attributes)
                        {
                            nodenew.Attributes.Append((XmlAttribute)attribute.Clone());
                        }
                        Info.InfoXml.SelectSingleNode(Info.root + keys[0] + "/" + keys[1]).AppendChild(nodenew);
                        AddTreeNodeFromXml(Hierarchy.Join(keys[0], keys[1]), nodenew);
                        treeView1.SelectedNode = treeView1.Nodes[keys[0]].Nodes[Hierarchy.Join(keys[0], keys[1])].Nodes[Hierarchy.Join(keys[0], keys[1], name)];
                        treeView1.SelectedNode.BeginEdit();
                    }
                    break;
            }
        }

        /// <summary>
        /// Swaps the selected element with its previous sibling in both the XML and the tree. The
        /// tree nodes are cloned, the clones inserted in swapped order after the selected node, and
        /// the originals removed. The expansion state recorded for each node is then applied to its
        /// clone.
        /// </summary>
        private void MoveupButton_Click(object sender, EventArgs e)
        {
            IsSaved = false;
            XmlNode parent = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text).ParentNode;
            XmlNode prev = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text).PreviousSibling.Clone();
            XmlNode temp = Info.InfoXml.CreateNode(XmlNodeType.Element, "_TMptAG_", "");
            // With A before B (selected): inserting the temporary element after B gives A, B, T.
            // Removing A gives B, T, and putting A's clone in place of T gives B, A'. The selected
            // element itself never moves.
            parent.InsertAfter(temp, Info.InfoXml.SelectSingleNode(Info.root + xPath.Text));
            parent.RemoveChild(Info.InfoXml.SelectSingleNode(Info.root + xPath.Text).PreviousSibling);
            parent.ReplaceChild(prev, temp);
            bool selectedExpanded = treeView1.SelectedNode.IsExpanded;
            bool neighbourExpanded = treeView1.SelectedNode.PrevNode.IsExpanded;
            TreeNode selectedClone = (TreeNode)treeView1.SelectedNode.Clone();
            TreeNode neighbourClone = (TreeNode)treeView1.SelectedNode.PrevNode.Clone();
            // Renaming the originals keeps their keys from matching the clones while both exist,
            // so key lookups find only the clones.
            treeView1.SelectedNode.Name = "*#TMPTAG#c";
            treeView1.SelectedNode.PrevNode.Name = "*#TMPTAG#t";
            // With T before C (selected): inserting T's clone after C gives T, C, T'. Inserting
            // C's clone at the same index gives T, C, C', T'. Removing T and C leaves C', T'.
            treeView1.SelectedNode.Parent.Nodes.Insert(treeView1.SelectedNode.Index + 1, neighbourClone);
            treeView1.SelectedNode.Parent.Nodes.Insert(treeView1.SelectedNode.Index + 1, selectedClone);
            treeView1.SelectedNode.PrevNode.Remove();
            treeView1.SelectedNode.Remove();
            if (selectedExpanded)
            {
                treeView1.SelectedNode.Expand();
            }
            else
            {
                treeView1.SelectedNode.Collapse();
            }
            if (neighbourExpanded)
            {
                treeView1.SelectedNode.NextNode.Expand();
            }
            else
            {
                treeView1.SelectedNode.NextNode.Collapse();
            }
        }

        /// <summary>
        /// Mirror of MoveupButton_Click for the next sibling, using the same placeholder and
        /// clone-and-remove steps.
        /// </summary>
        private void MovedownButton_Click(object sender, EventArgs e)
        {
            IsSaved = false;
            XmlNode parent = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text).ParentNode;
            XmlNode next = Info.InfoXml.SelectSingleNode(Info.root + xPath.Text).NextSibling.Clone();
            XmlNode temp = Info.InfoXml.CreateNode(XmlNodeType.Element, "_TMptAG_", "");
            // With A (selected) before B: inserting the temporary element before A gives T, A, B.
            // Removing B gives T, A, and putting B's clone in place of T gives B', A.
            parent.InsertBefore(temp, Info.InfoXml.SelectSingleNode(Info.root + xPath.Text));
            parent.RemoveChild(Info.InfoXml.SelectSingleNode(Info.root + xPath.Text).NextSibling);
            parent.ReplaceChild(next, temp);
            bool selectedExpanded = treeView1.SelectedNode.IsExpanded;
            bool neighbourExpanded = treeView1.SelectedNode.NextNode.IsExpanded;
            TreeNode selectedClone = (TreeNode)treeView1.SelectedNode.Clone();
            TreeNode neighbourClone = (TreeNode)treeView1.SelectedNode.NextNode.Clone();
            treeView1.SelectedNode.Name = "*#TMPTAG#c";
            treeView1.SelectedNode.NextNode.Name = "*#TMPTAG#t";
            // With C (selected) before N: inserting N's clone at C's index gives N', C, N.
            // Inserting C's clone after C gives N', C, C', N. Removing N and C leaves N', C'.
            treeView1.SelectedNode.Parent.Nodes.Insert(treeView1.SelectedNode.Index, neighbourClone);
            treeView1.SelectedNode.Parent.Nodes.Insert(treeView1.SelectedNode.Index + 1, selectedClone);
            treeView1.SelectedNode.NextNode.NextNode.Remove();
            treeView1.SelectedNode.Remove();
            if (selectedExpanded)
            {
                treeView1.SelectedNode.Expand();
            }
            else
            {
                treeView1.SelectedNode.Collapse();
            }
            if (neighbourExpanded)
            {
                treeView1.SelectedNode.PrevNode.Expand();
            }
            else
            {
                treeView1.SelectedNode.PrevNode.Collapse();
            }
        }

        /// <summary>
        /// When Info.LoadInfoFileName reports success, the form is marked saved and Save enabled;
        /// nothing else is refreshed in this method.
        /// </summary>
        private void openButton_Click(object sender, EventArgs e)
        {
            if (Info.LoadInfoFileName())
            {
                IsSaved = true;
                saveButton.Enabled = true;
            }
        }

        /// <summary>
        /// On a right click on a data row, selects the clicked cell and opens the Add Line/Remove
        /// Line menu. e.X and e.Y are relative to the clicked cell, so the point is shifted by the
        /// key column's width times the column index, and by the row height times the row index
        /// plus one. For example, row 2, column 1 with 21-pixel rows adds one column width and 63
        /// pixels.
        /// </summary>
        private void propertiesView_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
            {
                propertiesView.Rows[e.RowIndex].Cells[e.ColumnIndex].Selected = true;
                int dx = propertiesView.Rows[e.RowIndex].Cells[0].Size.Width * e.ColumnIndex;
                int dy = propertiesView.Rows[e.RowIndex].Cells[0].Size.Height * (e.RowIndex + 1);
                propertiesMenu.Show(propertiesView, new Point(e.X + dx, e.Y + dy), ToolStripDropDownDirection.Default);
            }
        }
    }
}
