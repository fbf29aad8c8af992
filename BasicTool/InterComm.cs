/*
 * Sends a string to another window with the Windows WM_COPYDATA message. FindWindow gets a window
 * handle by class name or title. InterSendString then packs the text into COPYDATASTRUCT and
 * blocks in SendMessage until the receiving window has handled it.
 */
using System;
using System.Runtime.InteropServices;

namespace BasicTool
{
    /// <summary>Finds another program's window by its title and hands it a string (WM_COPYDATA).</summary>
    public static class InterComm
    {
        private const int WM_COPYDATA = 0x004A;

        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpData;
        }

        [DllImport("User32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("User32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        public static void InterSendString(IntPtr hWnd, string s)
        {
            // cbData counts UTF-16 bytes including the terminating null, so "abc" gives (3 + 1) *
            // 2 = 8.
            var data = new COPYDATASTRUCT { dwData = IntPtr.Zero, cbData = (s.Length + 1) * 2, lpData = s };
            SendMessage(hWnd, WM_COPYDATA, IntPtr.Zero, ref data);
        }
    }
}
