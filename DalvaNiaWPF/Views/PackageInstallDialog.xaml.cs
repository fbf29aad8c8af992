using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using MahApps.Metro.Controls;
using DalvaNiaWPF.Localization;

namespace DalvaNiaWPF.Views
{
    /// <summary>
    /// Modal-but-hideable progress dialog for in-app Python package install.
    /// Hosts a spinner, a non-technical status line, and a collapsible
    /// log. The owner's `work` delegate drives pip, streaming output lines via
    /// `onLine`; the dialog has no pip knowledge.
    /// </summary>
    public partial class PackageInstallDialog : MetroWindow
    {
        public bool Success { get; private set; }

        private bool _hidden;      // user clicked "Hide" while running
        private bool _done;

        private PackageInstallDialog(string statusInitial)
        {
            InitializeComponent();
            if (!string.IsNullOrEmpty(statusInitial))
                StatusText.Text = statusInitial;
        }

        /// <summary>Append one pip output line to the log.</summary>
        public void AppendLog(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    LogBox.AppendText(line + "\r\n");
                    LogBox.ScrollToEnd();
                    // Lift recognizable pip steps into the friendly status line.
                    string t = line.TrimStart();
                    if (t.StartsWith("Collecting ", StringComparison.OrdinalIgnoreCase) ||
                        t.StartsWith("Downloading ", StringComparison.OrdinalIgnoreCase) ||
                        t.StartsWith("Installing ", StringComparison.OrdinalIgnoreCase) ||
                        t.StartsWith("Building ", StringComparison.OrdinalIgnoreCase))
                    {
                        StatusText.Text = t;
                    }
                }));
            }
            catch { /* dialog may be closing */ }
        }

        private void MarkDone(bool ok)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Success = ok;
                    _done = true;
                    Spinner.IsActive = false;
                    StatusText.Text = LocalizationService.Get(ok
                        ? "Str_PkgInstall_Done"
                        : "Str_PkgInstall_Failed");
                    StatusText.Foreground = new SolidColorBrush(ok
                        ? Color.FromRgb(0x2E, 0x7D, 0x32)
                        : Color.FromRgb(0xC6, 0x28, 0x28));
                    CloseBtn.IsEnabled = true;
                }));
            }
            catch { }
        }

        private void Hide_Click(object sender, RoutedEventArgs e)
        {
            _hidden = true;
            try { Close(); } catch { }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosing(CancelEventArgs e)
        {
            // Hiding mid-run must NOT kill the install; the task keeps running.
            if (!_done)
                _hidden = true;
            base.OnClosing(e);
        }

        /// <summary>
        /// Show the dialog (modal to owner) and await the install. `work`
        /// receives an action to stream output lines into the log and returns
        /// true on success.
        /// </summary>
        public static async Task<bool> RunAsync(Window owner, string statusInitial,
            Func<Action<string>, Task<bool>> work)
        {
            if (work == null) return false;
            if (owner == null || !owner.IsVisible)
            {
                // No owner window to host the modal — just run the work headless.
                return await work(_ => { });
            }

            PackageInstallDialog dlg = null;
            var tcs = new TaskCompletionSource<bool>();
            RoutedEventHandler onLoaded = null;
            onLoaded = (s, e) =>
            {
                dlg.Loaded -= onLoaded;
                dlg.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    bool ok = false;
                    try
                    {
                        ok = await work(line => dlg.AppendLog(line));
                    }
                    catch (Exception ex)
                    {
                        dlg.AppendLog("[error] " + ex.Message);
                    }
                    dlg.MarkDone(ok);
                    tcs.TrySetResult(ok);
                }));
            };

            dlg = new PackageInstallDialog(statusInitial) { Owner = owner };
            dlg.Loaded += onLoaded;
            dlg.ShowDialog();   // modal: synchronous until user closes
            return await tcs.Task;
        }
    }
}
