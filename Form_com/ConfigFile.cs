/*
 * Puts a separate ConfigFileForm between the main window's config button and the reload. Clicking
 * the button disables the main panel and shows the form, and closing the form enables the panel
 * again. The form's open button reloads first and then resets the form. Save and save-as reload
 * only when the form reports success. The form's messages go to the main window's ShowMsg.
 */
using System;
using System.IO;
using System.Windows.Forms;

using Infos;

namespace Form_com
{
    public class ConfigFile
    {
        MainForm1 MainForm;
        public event ShowMsgHandle ShowMsg;
        public ConfigFileForm ConfigFileForm = new ConfigFileForm();
        public ConfigFile(MainForm1 mainForm1)
        {
            MainForm = mainForm1;

            // Removing ConfigFile_Click first means the button no longer reloads by itself; it
            // only opens the form.
            MainForm.ConfigFileButton.Click -= MainForm.ConfigFile_Click;
            MainForm.ConfigFileButton.Click += Click;

            ConfigFileForm.FormClosing += ConfigFileForm_FormClosing;
            // Handlers run in the order they were added, so the reload finishes before
            // OpenButton_Click resets the form.
            ConfigFileForm.openButton.Click += MainForm.ConfigFile_Click;
            ConfigFileForm.openButton.Click += OpenButton_Click;

            ConfigFileForm.saveButton.Click += SaveButton_Click;
            ConfigFileForm.saveasButton.Click += SaveasButton_Click;

            ShowMsg += MainForm.ShowMsg;
            // This passes ShowMsg's current delegate, MainForm.ShowMsg, to the form; handlers
            // added to ShowMsg later do not reach it.
            ConfigFileForm.ShowMsg += ShowMsg;

        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            if (ConfigFileForm.IsSaved)
            {
                MainForm.ConfigFile_Click(sender, e);
            }
        }
        private void SaveasButton_Click(object sender, EventArgs e)
        {
            if (ConfigFileForm.IsSavedAs)
            {
                MainForm.ConfigFile_Click(sender, e);
            }
        }
        private void OpenButton_Click(object sender, EventArgs e)
        {
            ConfigFileForm.Reset();
        }
        private void ConfigFileForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            MainForm.MainPanel.Enabled = true;
        }
        public void Click(object sender, EventArgs e)
        {
            MainForm.MainPanel.Enabled = false;
            ConfigFileForm.Show();
        }
    }
}
