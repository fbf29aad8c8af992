/*
 * Checks once a minute, in the background, whether the current cloud offers a newer client, and
 * hands the update off to a separate updater program. The timer tick downloads an update list and
 * compares its version with the stored one. If the list is newer and nothing is running, it passes
 * the file list and URL to WaitUpdate. WaitUpdate sets a flag, waits until the form stops running,
 * then calls LaunchUpdate, which starts the updater, sends it the client's state and closes the
 * form. After the restart, the constructor and RecallStatus read that state back from the start
 * arguments.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using BasicTool;
using M_Cloud;

namespace Form_com
{
    public class Update
    {
        #region private para

        MainForm1 MainForm;
        /// <summary>
        /// Set once an update is pending: later WaitUpdate calls do nothing and the next tick
        /// disables the timer. It is cleared only when launching the updater fails.
        /// </summary>
        bool WaitUpdate_flag;
        System.Windows.Forms.Timer CheckUpdate;

        #endregion

        #region public para

        /// <summary>
        /// The raw start arguments as given.
        /// </summary>
        public string[] Arg_status;

        #endregion

        #region event function

        /// <summary>
        /// Version from the update list, handed to the restarted client by LaunchUpdate.
        /// </summary>
        private double version;
        private string AppName;
        private JObject status;
        /// <summary>The status the start arguments handed over (empty when they were none).</summary>
        public JObject Status => status;
        public event ShowMsgHandle ShowMsg;
        /// <summary>
        /// Rebuilt on every check; by launch time it ends in the win64 folder.
        /// </summary>
        private string UpdateUrl;

        /// <summary>
        /// Keeps the form and the start arguments. After an update restart they hold the status
        /// the old client handed over (JSON: Version, InfoFilePath in base64, Port, Window): the
        /// version and workspace are applied before the form loads, the window and the run when
        /// it is shown. Then the update check runs on its timer.
        /// </summary>
        public Update(MainForm1 mainForm, string[] args)
        {
            MainForm = mainForm;
            Arg_status = args;
            AppName = "DalvaNia";
            try
            {
                // Joining with spaces lets JSON that the command line split into several arguments
                // parse as one object; no arguments or non-JSON text leave an empty status.
                status = JObject.Parse(string.Join(" ", args));
            }
            catch (Exception)
            {
                status = new JObject();
            }
            if (status.ContainsKey("Version"))
                ConfigInfo.SetConfigValue("Version", status["Version"].ToString());
            if (status.ContainsKey("InfoFilePath"))
                Infos.Info.SetInfoFileName(Encoding.UTF8.GetString(Convert.FromBase64String(status["InfoFilePath"].ToString())));
            ShowMsg += MainForm.ShowMsg;
            // Window state and run are restored on Shown, after the form is visible.
            MainForm.Shown += RecallStatus;
            // 60000 ms gives one check a minute; the tick runs on the UI thread and moves its work
            // to Task.Run.
            CheckUpdate = new System.Windows.Forms.Timer { Interval = 60000 };
            CheckUpdate.Tick += CheckUpdate_Tick;
            CheckUpdate.Start();
        }

        /// <summary>
        /// Attached only when the form closes for an update; it holds the close for up to five
        /// pings of the cloud host, two seconds apart, stopping at the first success.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            Ping pingSender = new Ping();
            IPStatus status = IPStatus.Unknown;
            int tries = 0;
            while (status != IPStatus.Success && tries++ < 5)
            {
                try
                {
                    Thread.Sleep(2000);
                    PingReply reply = pingSender.Send(new Uri(CloudCore.CloudUrl).Host);
                    status = reply.Status;
                }
                catch
                {
                }
            }
        }
        public void RecallStatus(object sender, EventArgs e)
        {
            if (status.ContainsKey("Window"))
            {
                // Window holds a FormWindowState name; Normal matches neither test and leaves the
                // state unchanged.
                if (status["Window"].ToString().IndexOf("Minimized") >= 0)
                {
                    MainForm.WindowState = FormWindowState.Minimized;
                }
                if (status["Window"].ToString().IndexOf("Maximized") >= 0)
                {
                    MainForm.WindowState = FormWindowState.Maximized;
                }
            }

            // Port is "True" when the port was open before the update; the run resumes after
            // pending messages are processed and five seconds have passed.
            if (status.ContainsKey("Port") && bool.Parse(status["Port"].ToString()))
            {
                Application.DoEvents();
                Thread.Sleep(5000);
                try
                {
                    MainForm.RunButton.PerformClick();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
        }
        /// <summary>One update check at once, as the timer's.</summary>
        public void CheckNow()
        {
            CheckUpdate_Tick(CheckUpdate, EventArgs.Empty);
        }
        private void CheckUpdate_Tick(object sender, EventArgs e)
        {
            Task.Run(async () =>
            {
                if (WaitUpdate_flag)
                {
                    CheckUpdate.Enabled = false;
                    return;
                }
                var updateArgs = new JObject();
                var wClient = new WebClient();
                string[] updateInfo;
                try
                {
                    // CurrentCloud names a second config key, and that key's value is the cloud
                    // base URL; trailing slashes are trimmed so exactly one slash joins it to the
                    // path.
                    UpdateUrl = ConfigInfo.GetConfigValue(ConfigInfo.GetConfigValue("CurrentCloud")).Trim('/');
                    UpdateUrl += "/update/DalvaNia/";
                    var content = wClient.DownloadString(UpdateUrl + "Update.txt");
                    // Lines are split on CRLF. The first line is tab-separated with the version in
                    // its second field, and the rest are file names; for example "x\t2.0" gives
                    // version 2.0.
                    updateInfo = content.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    var fields = updateInfo[0].Split('\t');
                    version = double.Parse(fields[1]);
                    // Only a strictly higher version continues (2.0 against a stored 2.0 returns).
                    // A stored version that does not parse is replaced by the downloaded one, and
                    // no update happens.
                    if (double.TryParse(ConfigInfo.GetConfigValue("Version"), out var ver))
                    {
                        if (version <= ver)
                            return;
                    }
                    else
                    {
                        ConfigInfo.SetConfigValue("Version", version.ToString());
                        return;
                    }
  

                    // The reply is checked with CloudInError and then parsed as a boolean; true
                    // ends the check.
                    var response = await CloudCore.IsLocalMachineRunning();
                    if (CloudCore.CloudInError(response))
                        return;
                    if (bool.Parse(response))
                        return;

                    if (MainForm.IsRunning)//if in server or in machine, no upate
                        return;

                    var fileNames = "";
                    // Lines "x\t2.0", "a.dll", "b.exe" give FileNames "a.dll|b.exe".
                    for (int i = 1; i < updateInfo.Length; i++)
                        fileNames += updateInfo[i] + "|";
                    updateArgs.Add("FileNames", fileNames.Trim('|'));
                    UpdateUrl += "win64/";
                    updateArgs.Add("Url", UpdateUrl);
                    updateArgs.Add("Sender", AppName);
                    // Any download, parse or index error is swallowed, and the next tick tries
                    // again.
                    WaitUpdate(updateArgs);
                }
                catch (Exception)
                {
                }
            });
            
        }
        public void WaitUpdate(JObject updateArgs)
        {
            if (!WaitUpdate_flag)
            {
                WaitUpdate_flag = true;
                Task.Run(() =>
                {
                    // Polls every ten seconds until the form stops running.
                    while (MainForm.IsRunning)
                    {
                        Thread.Sleep(10000);
                    }
                                           
                    LaunchUpdate(updateArgs);
                });
            }
        }

        private void LaunchUpdate(JObject updateArgs)
        {
            Thread.Sleep(10000);
            var wClient = new WebClient();
            // The updater is downloaded and started only when no window titled with the app name
            // plus " Update" exists.
            IntPtr updateWindow = InterComm.FindWindow(null, AppName + " Update");
            try
            {
                if (updateWindow == IntPtr.Zero)
                {
                    string updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update.exe");
                    // UpdateUrl is cut just after "pdate/" (six characters), so the updater comes
                    // from the update folder, not from win64.
                    wClient.DownloadFile(UpdateUrl.Substring(0, UpdateUrl.IndexOf("pdate/")+6) + "Update.exe", updater);
                    Thread.Sleep(1000);
                    var args = updateArgs.ToString();
                    // Quotes are escaped so the JSON survives as command-line text.
                    args = args.Replace("\"", "\\\"");
                    Process.Start(updater, args);
                    Thread.Sleep(3000);
                    updateWindow = InterComm.FindWindow(null, AppName + " Update");
                }
                // Carries the same keys the constructor and RecallStatus read back.
                var status = new JObject();
                status.Add("Version", version.ToString());
                status.Add("InfoFilePath", Convert.ToBase64String(Encoding.UTF8.GetBytes(Infos.Info.InfoFilePath)));
                status.Add("Port", PortWrapper.Port.Is_Open().ToString());
                status.Add("Window", MainForm.WindowState.ToString());
                InterComm.InterSendString(updateWindow, status.ToString());
                // Invoke is needed because this runs on a worker thread.
                MainForm.Invoke(new Action(() =>
                 {
                     MainForm.FormClosed += MainForm_FormClosed;
                   MainForm.Close();
               }
                 ));
            }
            catch (Exception ex)
            {
                // Resetting the flag and re-enabling the timer lets a later tick retry.
                WaitUpdate_flag = false;
                MainForm.Invoke(new Action(() => CheckUpdate.Enabled = true));
                if (ShowMsg != null)
                    ShowMsg($"Can not open Update.exe\r\n{ex}");
            }
        }
        #endregion
    }
}
