using System;
using System.Drawing;
using System.Windows.Forms;

namespace Form_com
{
    /// <summary>The log window: messages one a line; AI asks the cloud's AI about the selected text, or the whole log.</summary>
    public class LogForm : Form
    {
        public TextBox LogText = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, BackColor = SystemColors.Window };
        public event AIstartHandle OnAIstart;

        public LogForm()
        {
            var ai = new Button { Text = "AI", Dock = DockStyle.Bottom };
            ai.Click += (sender, e) => OnAIstart?.Invoke(LogText.SelectionLength > 0 ? LogText.SelectedText : LogText.Text);
            Controls.Add(LogText);
            Controls.Add(ai);
            Size = new Size(600, 400);
            StartPosition = FormStartPosition.CenterScreen;
            // Closing only hides the window, so the log goes on and the next Show finds it.
            FormClosing += (sender, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };
        }

        public void AddLog(string text)
        {
            LogText.AppendText(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine);
        }
    }
}
