/*
 * A small fixed tool window, centred on screen and filled by one centred label with the loading
 * text. It keeps no state and does nothing but show that text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Form_com
{
    /// <summary>A small window that says the devices are loading.</summary>
    public class DeviceLoading : Form
    {
        public DeviceLoading()
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(260, 90);
            Text = "Loading";
            Controls.Add(new Label { Text = "Loading devices...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        }
    }
}
