// Stand-in for the BetterFolderBrowser library, which is not served here: the members BasicTool.Dialog
// calls, over WinForms' folder dialog (one folder is picked at a time).
using System.Windows.Forms;

namespace WK.Libraries.BetterFolderBrowserNS
{
    public class BetterFolderBrowser
    {
        public bool Multiselect { get; set; }
        public string RootFolder { get; set; } = "";
        public string Title { get; set; } = "";
        public string[] SelectedFolders { get; private set; } = new string[0];

        public DialogResult ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog { Description = Title, SelectedPath = RootFolder })
            {
                DialogResult result = dialog.ShowDialog();
                SelectedFolders = result == DialogResult.OK ? new[] { dialog.SelectedPath } : new string[0];
                return result;
            }
        }
    }
}
