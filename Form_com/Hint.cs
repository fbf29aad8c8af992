using System.Drawing;
using System.Windows.Forms;

namespace Form_com
{
    /// <summary>Guide balloons pointing at toolbar items.</summary>
    public static class Hint
    {
        /// <summary>How long a balloon stays, in ms.</summary>
        public static int showTime = 3000;

        public static void Show(Form owner, ToolStripItem item, string text)
        {
            Point at = owner.PointToClient(item.Owner.PointToScreen(new Point(item.Bounds.Left + item.Bounds.Width / 2, item.Bounds.Bottom)));
            new ToolTip { IsBalloon = true }.Show(text, owner, at, showTime);
        }
    }
}
