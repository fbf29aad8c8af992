/*
 * A borderless splash screen centred on screen, with the product name in large bold type and a
 * status line along the bottom. ShowCover and ShowStatus each refresh at once, so every change
 * appears without waiting for a paint message.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Form_com
{
    /// <summary>The splash shown while the client starts; it paints itself, since no message loop runs yet.</summary>
    public class Cover : Form
    {
        private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 30, TextAlign = ContentAlignment.MiddleCenter };

        public Cover()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(420, 220);
            BackColor = Color.White;
            ShowInTaskbar = false;
            Controls.Add(new Label { Text = Application.ProductName, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(FontFamily.GenericSansSerif, 24, FontStyle.Bold) });
            // The status label is added after the fill label, so it is docked first at the bottom
            // and the name label fills only the space above it.
            Controls.Add(status);
        }

        public void ShowCover()
        {
            Show();
            Refresh();
        }

        public void ShowStatus(string text)
        {
            status.Text = text;
            Refresh();
        }
    }
}
