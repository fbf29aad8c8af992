/*
 * Wraps Windows Forms pickers behind a type string: "open" picks one file, "mopen" several, "dir"
 * one folder and "mdir" several folders through BetterFolderBrowser, while "save" builds and shows
 * nothing. The constructor builds the dialog and Show displays it, both through Invoke on the
 * static parent form, which runs them on that form's thread and waits. With parent null, neither
 * runs and Show returns null. Show returns a path, a string array for the multi-select types, or
 * null on cancel.
 */
using System;
using System.Windows.Forms;
using WK.Libraries.BetterFolderBrowserNS;

namespace BasicTool
{
    public class Dialog
    {
        /// <summary>
        /// Must be set before construction as well as before Show, since the dialog object itself
        /// is created inside parent.Invoke.
        /// </summary>
        public static Form parent;
        /// <summary>
        /// The picker for Dtype: an OpenFileDialog, FolderBrowserDialog or BetterFolderBrowser, or
        /// null for "save" or an unknown type.
        /// </summary>
        private object dialog;
        private string Dtype;
        /// <summary>
        /// Starting folder for "mdir" dialogs, shared by all instances: the desktop at first, then
        /// the parent of the last multi-folder choice.
        /// </summary>
        private static string rootPath;

        /// <summary>
        /// Only "open" and "mopen" take a filter; other types ignore it. The setter casts the
        /// dialog built by the constructor, so it works only after a construction that ran with
        /// parent set.
        /// </summary>
        public string Filter
        {
            set
            {
                switch (Dtype)
                {
                    case "save": break;
                    case "open":
                        ((OpenFileDialog)dialog).Filter = value;
                        break;
                    case "mopen":
                        ((OpenFileDialog)dialog).Filter = value;
                        break;
                    case "dir": break;
                    case "mdir": break;
                }
            }
        }

        static Dialog()
        {
            rootPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        /// <summary>
        /// args[0], when present, becomes the title, or the description for "dir"; otherwise a
        /// default text is used.
        /// </summary>
        public Dialog(string type, params string[] args)
        {
            //文件=》对话框
            Dtype = type;

            parent?.Invoke(new Action(() =>
            {
                switch (Dtype)
                {
                    case "save":
                        break;
                    case "open":
                        dialog = new OpenFileDialog();
                        if (args.Length != 0)
                        {
                            ((OpenFileDialog)dialog).Title = args[0];
                        }
                        else
                        {
                            ((OpenFileDialog)dialog).Title = "Open";
                        }
                        ((OpenFileDialog)dialog).RestoreDirectory = true;
                        break;
                    case "mopen":
                        dialog = new OpenFileDialog();
                        if (args.Length != 0)
                        {
                            ((OpenFileDialog)dialog).Title = args[0];
                        }
                        else
                        {
                            ((OpenFileDialog)dialog).Title = "Open";
                        }
                        ((OpenFileDialog)dialog).Multiselect = true;
                        ((OpenFileDialog)dialog).RestoreDirectory = true;
                        break;
                    case "dir":
                        dialog = new FolderBrowserDialog();
                        if (args.Length != 0)
                        {
                            ((FolderBrowserDialog)dialog).Description = args[0];
                        }
                        else
                        {
                            ((FolderBrowserDialog)dialog).Description = "Select folder";
                        }
                        break;
                    case "mdir":
                        dialog = new BetterFolderBrowser();
                        ((BetterFolderBrowser)dialog).Multiselect = true;
                        ((BetterFolderBrowser)dialog).RootFolder = rootPath;
                        if (args.Length != 0)
                        {
                            ((BetterFolderBrowser)dialog).Title = args[0];
                        }
                        else
                        {
                            ((BetterFolderBrowser)dialog).Title = "Select folders";
                        }
                        break;
                }
            }));
        }

        public object Show()
        {
            // Stays null unless the user confirms with OK.
            object s = null;
            parent?.Invoke(new Action(() =>
            {
                switch (Dtype)
                {
                    case "save": break;
                    case "open":
                        if (((OpenFileDialog)dialog).ShowDialog() == DialogResult.OK)
                        {
                            s = ((OpenFileDialog)dialog).FileName;
                        }
                        break;
                    case "mopen":
                        if (((OpenFileDialog)dialog).ShowDialog() == DialogResult.OK)
                        {
                            s = ((OpenFileDialog)dialog).FileNames;
                        }
                        break;
                    case "dir":
                        if (((FolderBrowserDialog)dialog).ShowDialog() == DialogResult.OK)
                        {
                            s = ((FolderBrowserDialog)dialog).SelectedPath;
                        }
                        break;
                    case "mdir":
                        if (((BetterFolderBrowser)dialog).ShowDialog() == DialogResult.OK)
                        {
                            s = ((BetterFolderBrowser)dialog).SelectedFolders;
                            if (((string[])s).Length != 0)
                            {
                                // The folder before the last backslash of the first selected path
                                // becomes the root for the next "mdir" dialog in any instance.
                                int len = ((string[])s)[0].LastIndexOf('\\');
                                rootPath = ((string[])s)[0].Substring(0, len);
                            }
                        }
                        break;
                }
            }));

            return s;
        }
    }
}
