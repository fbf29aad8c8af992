/*
 * Stand-in for the updater (Update.exe, not here), as the client's Update.LaunchUpdate starts it:
 * `Update.exe {"FileNames":"a|b","Url":"<cloud>/update/DalvaNia/win64/","Sender":"DalvaNia"}`.
 * It shows a window titled "<Sender> Update", waits for the client's status over WM_COPYDATA (the
 * User32 stand-in's ReceiveCopyData), fetches each of FileNames from Url into its working folder,
 * waits for the client to have closed, and starts "<Sender>.exe" with the status as its argument.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Updater
{
    public static class Program
    {
        [DllImport("User32.dll")]
        private static extern int ReceiveCopyData(IntPtr hWnd, byte[] buffer, int size);

        [STAThread]
        public static void Main(string[] args)
        {
            JObject update = JObject.Parse(string.Join(" ", args));
            string sender = (string)update["Sender"];
            var window = new Form { Text = sender + " Update", Width = 400, Height = 120 };
            var label = new Label { Dock = DockStyle.Fill, Text = "Waiting for " + sender + "..." };
            window.Controls.Add(label);
            var poll = new System.Windows.Forms.Timer { Interval = 200 };
            poll.Tick += (s, e) =>
            {
                int n = ReceiveCopyData(window.Handle, null, 0);
                if (n < 0)
                    return;
                poll.Stop();
                var buffer = new byte[n + 1];
                n = ReceiveCopyData(window.Handle, buffer, buffer.Length);
                string status = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, n)).ToString(Newtonsoft.Json.Formatting.None);
                Console.WriteLine("status: " + status);
                using (var client = new WebClient())
                    foreach (string file in ((string)update["FileNames"]).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        label.Text = "Fetching " + file;
                        Application.DoEvents();
                        client.DownloadFile((string)update["Url"] + file, file);
                        Console.WriteLine("fetched " + file);
                    }
                label.Text = "Restarting " + sender;
                Application.DoEvents();
                Thread.Sleep(5000);
                Process.Start(sender + ".exe", "\"" + status.Replace("\"", "\\\"") + "\"");
                window.Close();
            };
            window.Shown += (s, e) => poll.Start();
            Application.Run(window);
        }
    }
}
