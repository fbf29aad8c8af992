/*
 * Runs the main window from startup to close: it picks and loads a configuration, builds the
 * legacy modules, keeps the UI in step with reloads, enforces the trial and subscription rules,
 * and saves the window layout. The constructor wires the view model, the message-bus log feed and
 * the chart bridge. InitializeAsync then chooses a configuration from update-restart JSON
 * arguments, a file argument or the welcome wizard, loads it on a worker thread, and builds
 * DataTable, NoteBook, Cloud, ConfigFile and Update in that order, with later modules taking
 * earlier ones. ApplyConfigToUI runs again on every ConfigReloaded message; its first call also
 * hooks the static cloud licensing events and a five-minute timer that can show reminders, block
 * the user or restart the process. Window bounds and splitter sizes are written on close and after
 * debounced changes, and LoadLayout reads them back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using DalvaNia.Bootstrap;
using DalvaNia.Core.Messages;
using DalvaNia.Core.ViewModels;
using Newtonsoft.Json.Linq;
using DalvaNiaWPF.Localization;

namespace DalvaNiaWPF
{
    /// <summary>
    /// Main window. The code-behind is thin glue:
    ///   * device controls live in XAML,
    ///   * data to WPF comes from <see cref="ViewModel"/> (config values, port runtime state),
    ///   * the chart is hosted through MainFormBridge (a legacy MainForm1),
    ///   * buttons delegate to the legacy _dataTable/_cloud/_log/_configFile/_noteBook/_update modules.
    /// </summary>
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>Cap on the number of lines kept in the log list.</summary>
        private const int LogMessagesCap = 2000;

        /// <summary>
        /// Set once in the constructor and also used as the DataContext, so XAML bindings and the
        /// command CanExecute refresh below all read this same instance.
        /// </summary>
        public MainViewModel ViewModel { get; }

        /// <summary>
        /// Created in the constructor before any module, because DataTable, Cloud, ConfigFile and
        /// Update all take it at construction. OnClosed sets it back to null, so handlers that can
        /// run late copy or check it first.
        /// </summary>
        private MainFormBridge? _bridge;
        /// <summary>
        /// Each of these modules is built inside its own try block in InitializeAsync. A module
        /// whose constructor throws stays null, its error is logged, and startup goes on with the
        /// modules after it.
        /// </summary>
        private M_DataTable.DataTableButton? _dataTable;
        private M_Cloud.Cloud? _cloud;
        /// <summary>
        /// Holds the full exception text from a failed Cloud construction. Cloud_Click and
        /// WebUI_Click show it in place of the plain "not initialized" message.
        /// </summary>
        private string? _cloudInitError;
        private M_NoteBook.NoteBook? _noteBook;
        private Form_com.LogForm? _log;
        private Form_com.Cover? _cover; // startup splash
        private Form_com.ConfigFile? _configFile;
        private Form_com.Update? _update;
        /// <summary>
        /// Never null after the constructor, which falls back to an empty array. JoinStartupArgs
        /// glues the entries together to detect update JSON, and TryApplyFileLaunchArgs reads only
        /// the first entry as a file path.
        /// </summary>
        private readonly string[] _startupArgs;
        /// <summary>
        /// Message-bus subscriptions taken in the constructor; OnClosed disposes each one so the
        /// bus stops calling into a closed window.
        /// </summary>
        private readonly List<IDisposable> _subs = new();
        /// <summary>
        /// True only until the first ApplyConfigToUI finishes. That first call skips the module
        /// Reset calls because the modules have only just been built.
        /// </summary>
        private bool _firstApplyConfigToUI = true;
        /// <summary>
        /// Set by the AI-assistant choice of the new-workspace flow and by trial registration.
        /// ApplyFirstRunPostShow reads it once and clears it.
        /// </summary>
        private bool _openAiTabAfterStartup = false;
        /// <summary>
        /// Guards both sides of the static CloudCore subscriptions: ApplyConfigToUI hooks the five
        /// events only while this is false, and OnClosed unhooks them only while it is true.
        /// </summary>
        private bool _trialBannerHooked = false; // subscription 类横幅（trial / subscription）共用一次性挂钩上限事件

        // ---- ConfigEditor 内存模型（右侧 Config 面板） ----
        private DalvaNia.Core.Models.ConfigEditor.ConfigDocument? _configDoc; // 内存中的 .lab 文档
        /// <summary>
        /// Set only around the programmatic revert in MainTabs_SelectionChanged and cleared in a
        /// finally block, so an exception cannot leave tab checks switched off.
        /// </summary>
        private bool _suppressTabRevert = false;             // 程序化还原 SelectedItem 时屏蔽 SelectionChanged 递归

        // ---- 运行时倒计时 ----
        private System.Windows.Threading.DispatcherTimer? _trialTickTimer; // 运行时每 5 分钟重判一次是否过期
        /// <summary>
        /// These once-only flags matter because each handler stops the timer, shows a dialog and
        /// restarts. A second event of the same kind, queued before the process exits, returns at
        /// once and cannot open a second dialog or start a second process.
        /// </summary>
        private bool _workspaceLimitHandled = false;    // 触发工作区软限后，确保只弹一次对话 + 一次重启
        private bool _credentialFailureHandled = false; // 触发凭据软故障后，同上
        private bool _workspaceExistedHandled = false; // 同 Id 二次打开软故障：弹窗 + 重启

        // ---- 离线提示 ----
        private const long OfflineReminderIntervalSec = 3600L;  // Trial：每小时弹一次
        /// <summary>
        /// 300 seconds. TryShowOfflineReminder uses it as the final-reminder window, and
        /// RuntimeTrialTick uses it as the offline age that starts a server check.
        /// </summary>
        private const long FinalReminderBeforeForceSec = 300L;  // 到期前 5 分钟内弹末次提示；离线满 5 分钟时尝试联网校验
        /// <summary>
        /// Offline-reminder bookkeeping in Unix seconds. TryShowOfflineReminder resets all three
        /// whenever TrialGate.LastSeenUtc differs from _trackedLastSeenUtc, so each new offline
        /// period starts with no reminder shown.
        /// </summary>
        private long _lastOfflineReminderUnix = 0;
        private bool _finalReminderShown = false;
        private long _trackedLastSeenUtc = 0;

        /// <summary>
        /// Both parameters are optional. A null args becomes an empty array, and a null cover
        /// simply skips every status update.
        /// </summary>
        public MainWindow(string[]? args = null, Form_com.Cover? cover = null)
        {
            InitializeComponent();
            _startupArgs = args ?? Array.Empty<string>();
            _cover = cover;
            _cover?.ShowStatus("Initializing services...");

            // SetServices runs before the view model becomes the DataContext, so its services are
            // in place before any binding reads from it.
            ViewModel = new MainViewModel();
            ViewModel.SetServices(AppServices.PortManager, AppServices.Config, AppServices.MessageBus);
            DataContext = ViewModel;
            // 初始化锁状态样式：按当前 ViewModel.LockStatus 对齐。
            if (this.LockToggle != null)
                this.LockToggle.IsChecked = !ViewModel.LockStatus;
            // PropertyChanged may be raised off the UI thread. The command refresh is therefore
            // marshalled with Dispatcher.Invoke, which blocks the raising thread until the UI work
            // is done. The lock toggle is shown inverted: IsChecked is the negation of LockStatus.
            ViewModel.PropertyChanged += (s, e) =>
            {
                // CanExecute for commands is read in WPF; without this, the buttons never flip.
                if (e.PropertyName == nameof(MainViewModel.LockStatus)
                    || e.PropertyName == nameof(MainViewModel.PortsOpen)
                    || e.PropertyName == nameof(MainViewModel.IsRunning)
                    || e.PropertyName == nameof(MainViewModel.CanModifyConfig))
                {
                    Dispatcher.Invoke(() =>
                    {
                        (ViewModel.OpenPortsCommand as DalvaNia.Core.Commands.RelayCommand)?.RaiseCanExecuteChanged();
                        (ViewModel.ClosePortsCommand as DalvaNia.Core.Commands.RelayCommand)?.RaiseCanExecuteChanged();
                        (ViewModel.ReloadConfigCommand as DalvaNia.Core.Commands.RelayCommand)?.RaiseCanExecuteChanged();
                        // 全局『锁定配置文件』按钮样式按 LockStatus 同步。
                        if (e.PropertyName == nameof(MainViewModel.LockStatus) && this.LockToggle != null)
                            this.LockToggle.IsChecked = !ViewModel.LockStatus;
                    });
                    // On open: clear the chart and lock the config panel. On close: keep the
                    // chart and unlock.
                    if (e.PropertyName == nameof(MainViewModel.PortsOpen))
                    {
                        // The port state is captured here, on the raising thread, before
                        // BeginInvoke, so the queued chart action acts on the value at the moment
                        // of the change. The bridge is copied to a local so that OnClosed setting
                        // _bridge to null cannot null it in the middle. IsHandleCreated is checked
                        // because a WinForms control cannot BeginInvoke before its handle exists.
                        bool open = ViewModel.PortsOpen;
                        var bridge = _bridge;
                        if (bridge != null && bridge.IsHandleCreated)
                        {
                            bridge.BeginInvoke(new Action(() =>
                            {
                                if (open) bridge.ChartReset();
                                // The panel call gets the inverse of the port state: false while
                                // the ports are open and true once they close. The chart is reset
                                // only on the open transition.
                                bridge.LockPanel(!open);
                            }));
                        }
                    }
                }
            };

            // Each log message is formatted as "[HH:mm:ss] text" and appended on the UI thread.
            // Entries are then removed from the front until at most LogMessagesCap remain. For
            // example, a 2001st entry makes the loop remove index 0 once, so the oldest line is
            // dropped. The list then scrolls to its newest item.
            _subs.Add(AppServices.MessageBus.Subscribe<LogMessage>(msg =>
                Dispatcher.Invoke(() =>
                {
                    var msgs = ViewModel.LogMessages;
                    msgs.Add($"[{msg.Timestamp:HH:mm:ss}] {msg.Text}");
                    while (msgs.Count > LogMessagesCap)
                        msgs.RemoveAt(0);

                    if (LogList.Items.Count > 0)
                    {
                        LogList.ScrollIntoView(LogList.Items[LogList.Items.Count - 1]);
                    }
                })));
            // Each configuration reload, including those started by the Config panel's Saved and
            // DocumentLoaded handlers, reaches the UI through this subscription. ApplyConfigToUI
            // then runs on the dispatcher thread.
            _subs.Add(AppServices.MessageBus.Subscribe<ConfigReloaded>(_ => Dispatcher.Invoke(ApplyConfigToUI)));

            // Chart host: MainFormBridge owns the chart panel.
            _bridge = new MainFormBridge(ViewModel, AppServices.MessageBus, Dispatcher);
            // The chart is attached here in the constructor so it already exists when
            // InitializeAsync hands _bridge to the modules.
            _bridge.AttachChart(ChartHost);

            // 顶层 Log 窗口继续沿用 LogForm（控件名是 WinForms TextBox：LogText）。
            _log = new Form_com.LogForm();
        }

        /// <summary>
        /// Async initialization: select the configuration, load it on a background thread, then build
        /// DataTable / NoteBook / Cloud / ConfigFile / Update in sequence, yielding to the dispatcher
        /// between the first modules.
        /// </summary>
        public async Task InitializeAsync()
        {
            // This first block only chooses the configuration. Any exception in it is swallowed,
            // and startup goes on to the load phase with whatever path is set at that point.
            try
            {
                _cover?.ShowStatus("Selecting configuration...");
                // Update restart: the process arguments carry a JSON status; apply it to the config
                // before loading.
                bool isUpdateRestart = IsUpdateRestart();
                // The update-restart check runs first. When it matches, both the file-argument
                // check and the welcome wizard are skipped, because the JSON has already set the
                // info file.
                if (isUpdateRestart)
                    ApplyUpdateArgsToConfig();

                // Launched with a .lab / .xml file as argument: open it directly, skipping the
                // first-run wizard.
                bool launchedWithFile = !isUpdateRestart && TryApplyFileLaunchArgs();

                // RecallConfigPath runs only while nothing is loaded yet, so it cannot replace a
                // configuration that is already active.
                if (!ViewModel.IsConfigLoaded)
                    ViewModel.RecallConfigPath();
                if (!isUpdateRestart && !launchedWithFile)
                {
                    // If the wizard returns false (cancelled, or the user chose to exit a block),
                    // Shutdown is requested. The explicit return follows because Shutdown does not
                    // end this method by itself.
                    if (!RunFirstRunWizard())
                    {
                        Application.Current.Shutdown();
                        return;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // If neither the wizard nor the recall produced a path, the user is asked to pick
                // one before loading.
                if (string.IsNullOrEmpty(ViewModel.ConfigFilePath))
                    ViewModel.ChooseConfigPath();
                _cover?.ShowStatus("Loading configuration...");

                // step 0
                try
                {
                    // LoadConfig, InitialLoad and WireMessageBus run in that order on a pool
                    // thread so the UI stays responsive. If one throws, the rest of the three are
                    // skipped, and the failure is logged with the inner message of a
                    // TargetInvocationException when there is one.
                    await Task.Run(() =>
                    {
                        ViewModel.LoadConfig();
                        ViewModel.InitialLoad();
                        ViewModel.WireMessageBus();
                    });
                }
                catch (Exception ex)
                {
                    // A partial load failure is logged and startup continues.
                    Exception root = ex is TargetInvocationException ti && ti.InnerException != null
                        ? ti.InnerException : ex;
                    AppServices.MessageBus.Publish(new LogMessage($"Config load partial failure (continuing): {root.Message}"));
                }

                // If another window already shows this workspace's title, reset and let the user
                // choose another configuration, then load it.
                if (BasicTool.InterComm.FindWindow(null, $"{Infos.Info.ProductName} {ViewModel.Version} - {ViewModel.Workspace}") != IntPtr.Zero)
                {
                    // FindWindow found a top-level window whose title exactly matches the one
                    // RefreshTitle would build for this workspace, so this workspace is already
                    // open elsewhere. The configuration is reset, the user picks another one, and
                    // it is loaded once more. The second choice is not checked against other
                    // windows again.
                    ViewModel.ResetConfig();
                    ViewModel.ChooseConfigPath();
                    try
                    {
                        await Task.Run(() =>
                        {
                            ViewModel.LoadConfig();
                            ViewModel.InitialLoad();
                            ViewModel.WireMessageBus();
                        });
                    }
                    catch (Exception ex2)
                    {
                        Exception root2 = ex2 is TargetInvocationException ti2 && ti2.InnerException != null
                            ? ti2.InnerException : ex2;
                        AppServices.MessageBus.Publish(new LogMessage($"Config load partial failure (continuing): {root2.Message}"));
                    }
                }

                // The path that was actually loaded is stored as InfoFilePath, which is the value
                // a later start reads back.
                BasicTool.ConfigInfo.SetConfigValue("InfoFilePath", ViewModel.ConfigFilePath);

                // 1) DataTable (buttons + AddData*)
                _cover?.ShowStatus("Loading DataTable...");
                try
                {
                    // DataTable is built first because NoteBook and Cloud take it in their
                    // constructors. The tab is initialised before AttachUi hands it to the module.
                    _dataTable = new M_DataTable.DataTableButton(_bridge!);
                    DataTableTab?.Initialize();
                    _dataTable.AttachUi(DataTableTab!);
                }
                catch (Exception e)
                {
                    AppServices.MessageBus.Publish(new LogMessage($"DataTable init error: {e}"));
                }

                // Task.Yield hands control back to the dispatcher, so queued UI work such as the
                // splash status text can run before the next module is built.
                await Task.Yield();

                // 2) NoteBook
                _cover?.ShowStatus("Loading NoteBook...");
                try
                {
                    // NoteBook receives _dataTable even when DataTable construction failed and the
                    // field is still null.
                    _noteBook = new M_NoteBook.NoteBook(_dataTable!);
                }
                catch (Exception e)
                {
                    AppServices.MessageBus.Publish(new LogMessage($"NoteBook init error: {e}"));
                }

                await Task.Yield();

                // 3) Cloud
                _cover?.ShowStatus("Loading Cloud...");
                try
                {
                    // Cloud takes the bridge, the data table and the notebook, so it has to come
                    // after both of them. Its failure text is kept for the Cloud and WebUI
                    // buttons.
                    _cloud = new M_Cloud.Cloud(_bridge!, _dataTable, _noteBook);
                }
                catch (Exception e)
                {
                    _cloudInitError = e.ToString();
                    AppServices.MessageBus.Publish(new LogMessage($"Cloud init error: {_cloudInitError}"));
                }

                await Task.Yield();

                // AI start requests from the log window go to Cloud; the AI tab is bound to Cloud.
                if (_cloud != null)
                {
                    // The log window's AI start requests and the AI tab are wired only when Cloud
                    // was built; if it was not, both stay unconnected.
                    _log.OnAIstart += _cloud.AIstart;
                    AiAssistantTab?.Initialize(_cloud);
                }

                // 4) ConfigFile view
                _cover?.ShowStatus("Loading ConfigFile...");
                try
                {
                    // The ConfigFile form is handed to Cloud after both exist, which is why this
                    // runs after the Cloud step.
                    _configFile = new Form_com.ConfigFile(_bridge!);
                    if (_cloud != null)
                        _cloud.ConfigFileForm = _configFile.ConfigFileForm;
                }
                catch (Exception e)
                {
                    AppServices.MessageBus.Publish(new LogMessage($"ConfigFile init error: {e.Message}"));
                }

                // 5) Update
                _cover?.ShowStatus("Checking updates...");
                try
                {
                    // Update receives the raw startup arguments. ApplyUpdateStatusPreShow reads
                    // its Status just below.
                    _update = new Form_com.Update(_bridge!, _startupArgs);
                }
                catch (Exception e)
                {
                    AppServices.MessageBus.Publish(new LogMessage($"Update init error: {e.Message}"));
                }

                // The version is read only after ApplyUpdateArgsToConfig may have written a new
                // one, so the title built by ApplyConfigToUI shows it.
                RefreshVersionFromConfig();
                ApplyUpdateStatusPreShow();

                // Reload port/device controls + chart once all modules are in place
                ApplyConfigToUI();
            }
            catch (Exception e)
            {
                // Errors outside the per-module try blocks end this phase with an error dialog.
                // The splash still moves to "Ready" afterwards.
                MessageBox.Show(LocalizationService.Format("Str_Dlg_LoadErrorFmt", e.Message), LocalizationService.Get("Str_Dlg_AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }

            _cover?.ShowStatus("Ready");
        }

        private void RefreshVersionFromConfig()
        {
            var v = BasicTool.ConfigInfo.GetConfigValue("Version");
            // An empty or whitespace "Version" value gives " v4.0"; any other value v gives " v" +
            // v, for example "4.2" becomes " v4.2". The leading space is part of the stored
            // string.
            ViewModel.Version = string.IsNullOrWhiteSpace(v) ? " v4.0" : $" v{v}";
        }

        /// <summary>
        /// Applies the update status: window state (Minimized / Maximized) and, when "Port" is true,
        /// opens the ports 5 seconds after the window has loaded.
        /// </summary>
        private void ApplyUpdateStatusPreShow()
        {
            // Without an Update module, or when it has no status, the window keeps its default
            // state and the ports stay closed.
            JObject? status = _update?.Status;
            if (status == null)
                return;

            try
            {
                if (status["Window"] != null)
                {
                    string w = status["Window"]!.ToString();
                    // This is an ordinal substring test, so any value containing "Minimized" wins,
                    // and "Maximized" is checked only when that first test fails.
                    if (w.IndexOf("Minimized", StringComparison.Ordinal) >= 0)
                        WindowState = WindowState.Minimized;
                    else if (w.IndexOf("Maximized", StringComparison.Ordinal) >= 0)
                        WindowState = WindowState.Maximized;
                }

                // "Port" must parse as the boolean true. The local handler unhooks itself the
                // first time Loaded fires. It then starts a Background-priority timer that waits 5
                // s, stops itself so it fires only once, and opens the ports only if the command's
                // CanExecute allows it at that moment.
                if (status["Port"] != null && bool.TryParse(status["Port"]!.ToString(), out bool port) && port)
                {
                    void once(object _, RoutedEventArgs __)
                    {
                        Loaded -= once;
                        var t = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
                        {
                            Interval = TimeSpan.FromSeconds(5)
                        };
                        t.Tick += (___, ____) =>
                        {
                            t.Stop();
                            try
                            {
                                if (ViewModel.OpenPortsCommand?.CanExecute(null) == true)
                                    ViewModel.OpenPortsCommand.Execute(null);
                            }
                            catch (Exception ex)
                            {
                                AppServices.MessageBus.Publish(new LogMessage($"Recall port open failed: {ex.Message}"));
                            }
                        };
                        t.Start();
                    }
                    Loaded += once;
                }
            }
            catch (Exception e)
            {
                AppServices.MessageBus.Publish(new LogMessage($"ApplyUpdateStatus error: {e.Message}"));
            }
        }

        /// <summary>
        /// Rebuild the device tabs, chart groups and module state after the configuration changed.
        /// Runs on UI thread only.
        /// </summary>
        private void ApplyConfigToUI()
        {
            // Order matters here: the title comes first, then the one-time hooks, the log window
            // title, the device tabs, the chart groups, the chart clear, the module resets and
            // finally the Config panel.
            RefreshTitle();
            // Subscription-class banner events + the 5-minute runtime timer, hooked once.
            if (!_trialBannerHooked)
            {
                _trialBannerHooked = true;
                // These are static events and may fire on worker threads. Each handler below only
                // queues work on this window's dispatcher.
                M_Cloud.CloudCore.TrialDaysLeftChanged += OnCloudTrialDaysLeftChanged;
                M_Cloud.CloudCore.SubscriptionDaysLeftChanged += OnCloudSubscriptionDaysLeftChanged;
                M_Cloud.CloudCore.TrialWorkspaceLimitHit += OnCloudTrialWorkspaceLimitHit;
                M_Cloud.CloudCore.InvalidCredentialsHit += OnCloudInvalidCredentialsHit;
                M_Cloud.CloudCore.WorkspaceExistedHit += OnCloudWorkspaceExistedHit;
                StartTrialTickTimer();
            }

            // Top-level LogForm title.
            if (_log != null)
                _log.Text = $"{ViewModel.Workspace} {LocalizationService.Get("Str_LogWindowSuffix")}";

            // The device tab view models are rebuilt from the new configuration, and the first tab
            // is selected when there is at least one.
            ViewModel.LoadTabViewModels();
            if (DeviceTabControl.Items.Count > 0)
                DeviceTabControl.SelectedIndex = 0;

            // Groups and their default axes are rebuilt before ClearChart, so the chart is emptied
            // of data while keeping the new group set.
            RefreshGroupCombo();
            ClearChart();
            if (!_firstApplyConfigToUI)
            {
                // Module state is reset only on reloads after the first, because the modules were
                // just built on the first run.
                _dataTable?.Reset();
                DataTableTab?.Reset();
                _cloud?.Reset();
                _noteBook?.Reset();
            }

            _firstApplyConfigToUI = false;

            // 右侧 Config 面板：首次调用时构建 ConfigDocument；之后只要面板上没有未保存改动，
            // 就把当前工作区文件重新读回面板。
            if (_configDoc == null)
            {
                // The first call builds the in-memory config document. Later calls reload it from
                // disk only while the panel has no unsaved edits, so pending edits are never
                // overwritten, and a failed reload is ignored.
                InitializeConfigFileTab();
            }
            else if (!ConfigFileTab!.HasUnsavedChanges)
            {
                var path = AppServices.Config?.FilePath;
                if (!string.IsNullOrEmpty(path))
                {
                    try { _configDoc.Load(path); } catch { /* 静默重读失败不阻塞 */ }
                }
            }
        }

        private void RefreshTitle()
        {
            // A trial banner takes precedence; the subscription banner is added only when
            // ComputeTrialDaysLeft returns null. A subscription count of zero or less shows the
            // expired text in place of a day count.
            string title = $"{Infos.Info.ProductName} {ViewModel.Version} - {ViewModel.Workspace}";
            // 软授权体系：试用 / 订阅横幅
            int? trialLeft = ComputeTrialDaysLeft();
            bool trialActive = trialLeft.HasValue;
            if (trialActive)
            {
                title += $"  ［{LocalizationService.Format("Str_Wel_TrialBannerFmt", trialLeft!.Value)}］";
            }
            else
            {
                int? subLeft = M_Cloud.CloudCore.SubscriptionDaysLeft;
                if (subLeft.HasValue)
                {
                    if (subLeft.Value <= 0)
                        title += $"  ［{LocalizationService.Get("Str_Sub_BannerExpired")}］";
                    else
                        title += $"  ［{LocalizationService.Format("Str_Sub_BannerActiveFmt", subLeft.Value)}］";
                }
            }
            Title = title;
            // The contact-support link is shown only while the trial banner is active.
            if (ContactSupportLink != null)
                ContactSupportLink.Visibility = trialActive ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 剩余试用天数：试用状态下优先用授权票据里的到期时间（向上取整），否则退回云端解析值。
        /// 供横幅使用。
        /// </summary>
        private static int? ComputeTrialDaysLeft()
        {
            // The count is rounded up to whole days. For example, 90000 s left gives (90000 +
            // 86399) / 86400 = 2 days, and any remaining time of zero or less gives 0. With no
            // stored expiry, or outside the Trial state, the cloud's value is returned, which may
            // be null and then means no trial banner.
            if (M_Cloud.TrialGate.Subscription == M_Cloud.SubscriptionState.Trial)
            {
                long exp = M_Cloud.TrialGate.ExpiryUnix;
                if (exp > 0)
                {
                    long remain = exp - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    if (remain <= 0) return 0;
                    return (int)((remain + 86399) / 86400);
                }
            }
            return M_Cloud.CloudCore.TrialDaysLeft;
        }

        private void StartTrialTickTimer()
        {
            // Calling this again does nothing. A DispatcherTimer ticks on the UI thread, so
            // RuntimeTrialTick can show dialogs directly.
            if (_trialTickTimer != null) return;
            _trialTickTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            _trialTickTimer.Tick += (_, __) =>
            {
                RuntimeTrialTick();
            };
            _trialTickTimer.Start();
        }

        private void OnTrialWorkspaceLimitHit()
        {
            ShowWorkspaceLimitAndRestart();
        }

        private void ShowWorkspaceLimitAndRestart()
        {
            // The once-only flag, the timer stop and the swallowed dialog error together lead to
            // exactly one restart. RestartApp ends the process, so nothing after it runs.
            if (_workspaceLimitHandled) return;
            _workspaceLimitHandled = true;
            try { _trialTickTimer?.Stop(); } catch { }
            try
            {
                MessageBox.Show(this, LocalizationService.Get("Str_Wel_Err_TrialWorkspaceLimit"),
                    LocalizationService.Get("Str_Trial_BlockTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch { }
            RestartApp();
        }

        private void OnInvalidCredentials()
        {
            // Same pattern as the workspace limit, but the stored credentials are also cleared
            // before the restart, so the new process goes back through the first-run wizard.
            if (_credentialFailureHandled) return;
            _credentialFailureHandled = true;
            try { _trialTickTimer?.Stop(); } catch { }
            try
            {
                MessageBox.Show(this, LocalizationService.Get("Str_Cred_InvalidMsg"),
                    LocalizationService.Get("Str_Cred_InvalidTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch { }
            ClearLocalCredentials();
            RestartApp();
        }

        /// <summary>清除本机 GroupKey/GroupCode/Cloud/授权票据/InfoFilePath → 重启后强制走首次向导。</summary>
        private static void ClearLocalCredentials()
        {
            // Each removal has its own try block, so one failure does not skip the rest.
            // InfoFilePath is blanked last so the restarted process does not reopen the workspace.
            try { BasicTool.RegistryForm.DeleteSubKey(@"SOFTWARE\PelsaTor\CloudCore", "GroupKey"); } catch { }
            try { BasicTool.RegistryForm.DeleteSubKey(@"SOFTWARE\PelsaTor\CloudCore", "GroupCode"); } catch { }
            try { BasicTool.RegistryForm.DeleteSubKey(@"SOFTWARE\PelsaTor\CloudCore", "Cloud"); } catch { }
            try { M_Cloud.TrialGate.DebugClearAll(); } catch { }
            // InfoFilePath 清空，确保下次启动不会直接加载原工作区文件。
            try { BasicTool.ConfigInfo.SetConfigValue("InfoFilePath", ""); } catch { }
        }

        private void OnWorkspaceExisted()
        {
            // Same once-only dialog-and-restart sequence as the workspace limit. No credentials
            // are cleared here.
            if (_workspaceExistedHandled) return;
            _workspaceExistedHandled = true;
            try { _trialTickTimer?.Stop(); } catch { }
            try
            {
                MessageBox.Show(this,
                    LocalizationService.Get("Str_Ws_ExistedMsg"),
                    LocalizationService.Get("Str_Ws_ExistedTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch { }
            RestartApp();
        }

        /// <summary>
        /// 重启 EXE 并关闭当前进程：不带命令行参数直接 <c>Process.Start()</c>。
        /// </summary>
        private void RestartApp()
        {
            try
            {
                // The new process gets no arguments, so it runs the normal startup path.
                // Environment.Exit(0) then ends this process at once, without running window
                // closing handlers, so neither the layout save nor the Config unsaved-changes
                // prompt runs.
                var selfExe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(selfExe))
                    System.Diagnostics.Process.Start(selfExe);
            }
            catch
            {
            }
            Environment.Exit(0);
        }

        /// <summary>
        /// Runs at runtime。三个动作：
        /// 1) 刷新横幅天数；
        /// 2) 按离线时长弹自有提示窗（不调网络）；
        /// 3) 从未联网或离线 ≥5min 时再发起一次联网校验；
        /// 然后调 TrialGate.ComputeBlockReason 决定是否阻塞。
        /// </summary>
        private void RuntimeTrialTick()
        {
            // Each step has its own try block, so a failure while refreshing the banner or showing
            // a reminder cannot skip the block check further down.
            try { RefreshTitle(); } catch { /* 防御：UI 刷新失败不影响过期判断 */ }
            try { TryShowOfflineReminder(); } catch { }

            // 从未联网或离线满 5 分钟时尝试一次联网校验。
            try
            {
                // A LastSeenUtc of 0 means the gate has never recorded contact. The sync is
                // started without awaiting it, so it runs synchronously only up to its first
                // await, and the block check below still sees the state from before the server
                // answers.
                long offlineSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - M_Cloud.TrialGate.LastSeenUtc;
                if (M_Cloud.TrialGate.LastSeenUtc == 0 || offlineSec >= FinalReminderBeforeForceSec)
                    TryServerSyncAsync();
            }
            catch { }

            M_Cloud.TrialBlockReason reason;
            // If ComputeBlockReason throws, this tick does nothing more and the timer keeps
            // running.
            try { reason = M_Cloud.TrialGate.ComputeBlockReason(); }
            catch { return; }
            if (reason == M_Cloud.TrialBlockReason.None) return;

            // The timer is stopped while the dialog is open so another tick cannot re-enter this
            // method. A dialog that throws counts as Exit.
            _trialTickTimer?.Stop();
            Views.TrialBlockedResult decision;
            try { decision = Views.TrialBlockedDialog.Show(this, reason); }
            catch { decision = Views.TrialBlockedResult.Exit; }
            switch (decision)
            {
                case Views.TrialBlockedResult.Verified:
                    // After verification the timer starts again and the banner is refreshed with
                    // the new state.
                    _trialTickTimer?.Start();
                    try { RefreshTitle(); } catch { }
                    break;
                case Views.TrialBlockedResult.NeedsWorkspaceChange:
                    // Needing a workspace change leads to the limit dialog and a restart. The
                    // timer stays stopped.
                    ShowWorkspaceLimitAndRestart();
                    return;
                case Views.TrialBlockedResult.Exit:
                default:
                    // Exit or any unrecognised result shuts the application down; the timer is not
                    // restarted.
                    Application.Current.Shutdown();
                    break;
            }
        }

        /// <summary>
        /// 离线提示（不调网络）：Trial 离线满 1h 后每小时提示一次，时限订阅每天提示一次；
        /// 距离线期限不足 5 分钟时弹一次末次提示。
        /// </summary>
        private void TryShowOfflineReminder()
        {
            var state = M_Cloud.TrialGate.Subscription;
            // Only the Trial state and a time-limited Subscription get reminders. Other states and
            // open-ended subscriptions return here.
            if (state != M_Cloud.SubscriptionState.Trial && state != M_Cloud.SubscriptionState.Subscription) return;
            if (state == M_Cloud.SubscriptionState.Subscription && !M_Cloud.TrialGate.IsTimeLimitedSubscription) return;

            long lastSeen = M_Cloud.TrialGate.LastSeenUtc;
            // No reminder is shown before any online contact has been recorded.
            if (lastSeen <= 0) return;

            // A new last-seen time means contact was recorded again, so the reminder clock and the
            // final-reminder flag are reset for the new offline period.
            if (lastSeen != _trackedLastSeenUtc)
            {
                _trackedLastSeenUtc = lastSeen;
                _lastOfflineReminderUnix = 0;
                _finalReminderShown = false;
            }

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long offlineSec = now - lastSeen;
            // A clock earlier than the last contact gives an offline time of zero or less, and
            // nothing is shown.
            if (offlineSec <= 0) return;

            long reminderIntervalSec;  // 提示间隔
            long limitDays;            // 能容忍的最大离线天数
            long expiryForceToleranceSec;
            // Trial allows 7 days offline and reminds hourly across the whole period. A
            // subscription allows 365 days and reminds daily, but only within its last 7 days.
            if (state == M_Cloud.SubscriptionState.Trial)
            {
                limitDays = 7;
                reminderIntervalSec = OfflineReminderIntervalSec;
                expiryForceToleranceSec = limitDays * 24 * 3600;
            }
            else
            {
                limitDays = 365;
                reminderIntervalSec = 24 * 3600;
                expiryForceToleranceSec = 7 * 24 * 3600;
            }

            // Worked Trial example: 3 h offline (10800 s) gives toExpiry = 604800 − 10800 =
            // 594000. That is above 300, so there is no final reminder. The hourly branch passes,
            // because offline ≥ 3600 and the last reminder time starts at 0, and it reports 10800
            // / 3600 = 3 hours and (594000 + 3599) / 3600 = 165 hours left.
            long expiry = lastSeen + limitDays * 24 * 3600;
            long toExpirySec = expiry - now;

            // The final reminder appears once per offline period, in the last 300 s, with minutes
            // rounded up; for example, 130 s gives (130 + 59) / 60 = 3. The return stops a regular
            // reminder from following in the same tick.
            if (toExpirySec > 0 && toExpirySec <= FinalReminderBeforeForceSec && !_finalReminderShown)
            {
                _finalReminderShown = true;
                var minutesLeft = (toExpirySec + 59) / 60;
                ShowReminderBox(LocalizationService.Format("Str_Trial_OfflineReminderFinalFmt", minutesLeft));
                return;
            }

            // The one-hour offline minimum applies only to Trial. For a subscription with 200000 s
            // left, the daily text shows (200000 + 86399) / 86400 = 3 days.
            if (toExpirySec > 0 && toExpirySec <= expiryForceToleranceSec
                && (state != M_Cloud.SubscriptionState.Trial || offlineSec >= OfflineReminderIntervalSec)
                && (now - _lastOfflineReminderUnix) >= reminderIntervalSec)
            {
                _lastOfflineReminderUnix = now;
                ShowReminderBox(state == M_Cloud.SubscriptionState.Trial
                    ? LocalizationService.Format("Str_Trial_OfflineReminderHourlyFmt",
                        offlineSec / OfflineReminderIntervalSec,
                        (toExpirySec + 3599) / OfflineReminderIntervalSec)
                    : LocalizationService.Format("Str_Sub_OfflineReminderDailyFmt",
                        (toExpirySec + 86399) / 86400));
            }
        }

        /// <summary>离线提示窗（不调网络）。</summary>
        private void ShowReminderBox(string msg)
        {
            // A failing dialog is ignored so it cannot break the timer tick.
            try
            {
                MessageBox.Show(this, msg, LocalizationService.Get("Str_Trial_OfflineReminderTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch { }
        }

        /// <summary>
        /// 联网校验：用已存的 GroupKey+GroupCode 向云端校验一次。
        /// 整条链路 best-effort，失败全部吞掉并保留本地状态。
        /// </summary>
        private async Task TryServerSyncAsync()
        {
            string cloud = "";
            string gk = "";
            string gc = "";
            try
            {
                // A registry read failure, or a missing key or code, means there is no server
                // check. An empty cloud name falls back to the default service name.
                cloud = (BasicTool.RegistryForm.GetValue(@"SOFTWARE\PelsaTor\CloudCore", "Cloud") ?? "").Trim();
                gk = (BasicTool.RegistryForm.GetValue(@"SOFTWARE\PelsaTor\CloudCore", "GroupKey") ?? "").Trim();
                gc = (BasicTool.RegistryForm.GetValue(@"SOFTWARE\PelsaTor\CloudCore", "GroupCode") ?? "").Trim();
            }
            catch { return; }
            if (string.IsNullOrEmpty(gk) || string.IsNullOrEmpty(gc)) return;
            if (string.IsNullOrEmpty(cloud)) cloud = "Azure(East-US)";

            try
            {
                // ConfigureAwait(false) lets the rest of this method continue off the UI thread.
                // The validation result is not read here, and any exception is dropped.
                await M_Cloud.CloudCore.ValidateGroupCodeAsync(cloud, gk, gc).ConfigureAwait(false);
            }
            catch { /* 静默失败：票据保留旧状态 */ }
        }

        private void ContactSupport_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(this,
                LocalizationService.Get("Str_Wel_TrialContactSupportMsg"),
                LocalizationService.Get("Str_Wel_TrialContactSupportTitle"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Without a bridge nothing is reset. Otherwise the port start time is reset, then each
        /// device's result lists, and the chart is reset last.
        /// </summary>
        private void ClearChart()
        {
            if (_bridge == null) return;
            PortWrapper.Port.ResetStartTime();
            // Also clear each device's internal result lists.
            foreach (PortWrapper.Port p in PortWrapper.Port.PortList.Values)
            {
                foreach (Devices.Device d in p.DeviceList.Values)
                    d.ResultList_initial();
            }
            _bridge.ChartReset();
        }

        // ----- Top menu bar -----

        private void Cloud_Click(object sender, RoutedEventArgs e)
        {
            // The form opens only when Cloud was built; otherwise a warning explains why, with the
            // stored error text when there is one.
            if (_cloud != null)
            {
                _cloud.ShowForm();
                return;
            }
            MessageBox.Show(string.IsNullOrEmpty(_cloudInitError)
                ? "Cloud module not initialized."
                : "Cloud module failed to initialize:\r\n\r\n" + _cloudInitError,
                "Cloud", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            // With no active client the click does nothing. Otherwise a JSON message with forwhat
            // "CVDStop" and data "all" goes to the lab client.
            var client = M_Cloud.CloudCore.ActiveClient;
            if (client == null) return;
            var msg = new JObject { { "forwhat", "CVDStop" }, { "data", "all" } };
            client.ToLabClient(msg);
        }

        private async void WebUI_Click(object sender, RoutedEventArgs e)
        {
            // Same guard as Cloud_Click, after which the web UI opens asynchronously.
            if (_cloud == null)
            {
                MessageBox.Show(string.IsNullOrEmpty(_cloudInitError)
                    ? "Cloud module not initialized."
                    : "Cloud module failed to initialize:\r\n\r\n" + _cloudInitError,
                    "WebUI", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            await _cloud.OpenWebUI();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's own context menu is placed below it and opened. A sender that is not a
            // button, or has no menu, is ignored.
            if (sender is not Button btn) return;
            if (btn.ContextMenu == null) return;
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Both help entries go through the same confirm, save and restart path; only the stored
        /// code differs.
        /// </summary>
        private void HelpEn_Click(object sender, RoutedEventArgs e) => SwitchLanguage("en");
        private void HelpZh_Click(object sender, RoutedEventArgs e) => SwitchLanguage("zh");

        /// <summary>
        /// 全局语言切换：保存语言偏好并重启进程。<paramref name="lang"/> 取值为 <c>"en"</c> / <c>"zh"</c>。
        /// </summary>
        private void SwitchLanguage(string lang)
        {
            // Cancelling leaves the language unchanged. On OK the value is saved, the layout is
            // saved, a new process is started, and the current one shuts down even if the start
            // failed.
            var confirm = MessageBox.Show(
                LocalizationService.Get("Str_Dlg_LanguagePrompt"),
                LocalizationService.Get("Str_Dlg_LanguageTitle"),
                MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;

            BasicTool.ConfigInfo.SetConfigValue("language", lang);
            // 重启前保存当前布局，避免窗口大小/分栏位置丢失
            SaveLayout();
            try
            {
                System.Diagnostics.Process.Start(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(LocalizationService.Format("Str_Dlg_RestartFailedFmt", ex.Message),
                                LocalizationService.Get("Str_Dlg_RestartTitle"));
            }
            Application.Current.Shutdown();
        }

        private void HelpGuide_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                LocalizationService.Get("Str_Dlg_HelpGuideBody"),
                LocalizationService.Get("Str_Dlg_HelpGuideTitle"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>手动检查更新：把版本哨兵写成 "0" 并立即检查一次。</summary>
        private void HelpUpdate_Click(object sender, RoutedEventArgs e)
        {
            // "0" is written as the stored version before the check, so the next version
            // comparison does not match the current release.
            BasicTool.ConfigInfo.SetConfigValue("Version", "0");
            _update?.CheckNow();
            MessageBox.Show(
                LocalizationService.Get("Str_Dlg_UpdateBody"),
                LocalizationService.Get("Str_Dlg_UpdateTitle"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void HelpAbout_Click(object sender, RoutedEventArgs e)
        {
            // The entry assembly's version is shown, or "?" when it cannot be read.
            var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "?";
            MessageBox.Show(LocalizationService.Format("Str_Dlg_AboutBodyFmt", version),
                LocalizationService.Get("Str_Dlg_AboutTitle"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        private void Log_Click(object sender, RoutedEventArgs e)
        {
            // After showing the log form, the caret moves to the end of its text box and scrolls
            // there, so the newest lines are visible.
            _log?.Show();
            if (_log != null)
            {
                _log.LogText.SelectionStart = _log.LogText.TextLength;
                _log.LogText.ScrollToCaret();
            }
        }

        private void ClearLogBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only the list bound to ViewModel.LogMessages is cleared here.
            ViewModel.LogMessages.Clear();
        }

        // ----- 折叠 Log 面板 -----
        private double _lastLogHeight = 140;

        private void LogToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (LogPanelRow == null || LogSplitter == null) return;
            // A remembered height below 60 falls back to 140, so the panel never reopens at an
            // unusable size.
            if (_lastLogHeight < 60) _lastLogHeight = 140;
            LogPanelRow.Height = new GridLength(_lastLogHeight);
            LogSplitter.Visibility = Visibility.Visible;
        }

        private void LogToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (LogPanelRow == null || LogSplitter == null) return;
            // 折叠前记下当前高度（用户在拖拽 splitter 改变高度后保留）
            if (LogPanelRow.ActualHeight > 0) _lastLogHeight = LogPanelRow.ActualHeight;
            // Collapsing sets the row to 0 and hides the splitter. The height before collapsing
            // was kept just above, if it was positive.
            LogPanelRow.Height = new GridLength(0);
            LogSplitter.Visibility = Visibility.Collapsed;
        }

        // ----- 锁定配置文件开关（工具栏按钮） -----
        /// <summary>
        /// 工具栏锁按钮：未选中 = 锁定。
        /// 切换走 <see cref="MainViewModel.LockStatus"/>，进而更新 ViewModel.CanModifyConfig 等门控。
        /// </summary>
        private void LockToggle_Click(object sender, RoutedEventArgs e)
        {
            // ToggleButton.IsChecked 在 Click 触发时已经翻好；真正的状态联动走 ViewModel.LockStatus。
            if (sender is System.Windows.Controls.Primitives.ToggleButton btn && ViewModel is not null)
            {
                // By the time Click runs, IsChecked already holds its new value. Checked means
                // unlocked, so LockStatus is its negation, and a null IsChecked counts as
                // unchecked, which means locked.
                ViewModel.LockStatus = !btn.IsChecked.GetValueOrDefault();
            }
        }
        // ----- 左侧面板上端口与设备之间的 GridSplitter -----

        /// <summary>
        /// 拖完之后端口区保持当前的像素高度，剩下都给设备区。
        /// </summary>
        private void MonitorPortsSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // The ports row is fixed at its current pixel height and the devices row takes the
            // rest as star size. A height below 1 pixel is ignored.
            if (PortsRow == null || DevicesRow == null) return;
            double actual = PortsRow.ActualHeight;
            if (actual < 1) return;
            PortsRow.Height = new GridLength(actual, GridUnitType.Pixel);
            DevicesRow.Height = new GridLength(1, GridUnitType.Star);
        }
        /// <summary>
        /// This handler only moves the view: while the Config tab (index 2) is shown, it switches
        /// back to Monitor. It prefers checking the nav button, whose Checked handler then sets the
        /// index.
        /// </summary>
        private void OpenPorts_Click(object sender, RoutedEventArgs e)
        {
            // When on the Config tab, switch back to the Monitor tab.
            if (MainTabs != null && MainTabs.SelectedIndex == 2)
            {
                if (NavMonitor != null)
                    NavMonitor.IsChecked = true;
                else
                    MainTabs.SelectedIndex = 0;
            }
        }

        // ----- 导航按钮（通过 Tag 解析 TabControl 的 SelectedIndex） -----

        private void Nav_Checked(object sender, RoutedEventArgs e)
        {
            // A Tag that does not parse as an integer is ignored and leaves the selected tab as it
            // is.
            if (MainTabs == null) return;
            if (sender is RadioButton rb && rb.Tag != null)
            {
                if (int.TryParse(rb.Tag.ToString(), out int idx))
                    MainTabs.SelectedIndex = idx;
            }
        }

        // ----- Config 页签 -----

        /// <summary>
        /// 初始化右侧 Config 面板：用 AppServices.Config.FilePath 在内存中构建一个 <see cref="DalvaNia.Core.Models.ConfigEditor.ConfigDocument"/>，
        /// 交给 ConfigFileView 显示（只读取，不写盘）。
        /// <para>
        /// 为此订阅：
        /// - <c>ConfigFileTab.DocumentLoaded</c>：用户打开了另一份文件 → 写入 InfoFilePath 并重载运行时；
        /// - <c>ConfigFileTab.Saved</c>：用户保存后 → 若路径变化则写入 InfoFilePath，然后重载运行时。
        /// </para>
        /// </summary>
        private void InitializeConfigFileTab()
        {
            // Without a config service there is no panel. A document is still built when there is
            // no path yet, and a load error is logged without stopping the panel setup.
            var configRepo = AppServices.Config;
            if (configRepo == null) return;

            try
            {
                _configDoc = new DalvaNia.Core.Models.ConfigEditor.ConfigDocument();
                if (!string.IsNullOrEmpty(configRepo.FilePath))
                {
                    try { _configDoc.Load(configRepo.FilePath); }
                    catch (Exception ex) { AppServices.MessageBus.Publish(new LogMessage($"ConfigFile load error: {ex.Message}")); }
                }
                ConfigFileTab!.Initialize(_configDoc);

                // Open 切换到另一份文件时：写入 InfoFilePath 并重载运行时，让通讯/监控页跟着新工作区走。
                ConfigFileTab.DocumentLoaded += async () =>
                {
                    // An empty path after loading is ignored. Otherwise the info file and
                    // InfoFilePath are pointed at the new file before the runtime reload, so the
                    // reload reads it.
                    var newPath = _configDoc.FilePath;
                    if (string.IsNullOrEmpty(newPath)) return;
                    Infos.Info.SetInfoFileName(newPath);
                    BasicTool.ConfigInfo.SetConfigValue("InfoFilePath", newPath);
                    AppServices.MessageBus.Publish(new LogMessage($"ConfigFile path updated: {newPath} — reloading runtime..."));
                    try { await ViewModel.ReloadConfigAsync(); }
                    catch (Exception exLoad) { AppServices.MessageBus.Publish(new LogMessage($"ReloadConfigAsync failed: {exLoad.Message}")); }
                };

                // 保存 → 路径变化时同步 InfoFilePath，然后重载运行时。
                ConfigFileTab.Saved += async savedPath =>
                {
                    try
                    {
                        // The stored path is updated only when the saved path differs from the
                        // current one, compared without regard to case. The runtime is reloaded in
                        // both cases.
                        var prevPath = AppServices.Config?.FilePath;
                        if (!string.IsNullOrEmpty(savedPath) &&
                            !string.Equals(savedPath, prevPath, StringComparison.OrdinalIgnoreCase))
                        {
                            Infos.Info.SetInfoFileName(savedPath);
                            BasicTool.ConfigInfo.SetConfigValue("InfoFilePath", savedPath);
                        }
                        await ViewModel.ReloadConfigAsync();
                    }
                    catch (Exception ex) { AppServices.MessageBus.Publish(new LogMessage($"Reload after config edit failed: {ex.Message}")); }
                };
            }
            catch (Exception ex)
            {
                AppServices.MessageBus.Publish(new LogMessage($"ConfigFile tab init error: {ex.Message}"));
            }
        }

        private string JoinStartupArgs()
        {
            // The entries are joined with no separator. JSON split by spaces across several
            // arguments is rejoined without those spaces; for example, ["{\"Version\":",
            // "\"4.1\"}"] becomes {"Version":"4.1"}.
            if (_startupArgs == null || _startupArgs.Length == 0) return "";
            return string.Concat(_startupArgs);
        }

        private bool IsUpdateRestart()
        {
            // An update restart is recognised when the joined arguments, after leading whitespace,
            // start with "{" and contain the quoted key "Version".
            string s = JoinStartupArgs().TrimStart();
            return s.StartsWith("{") && s.IndexOf("\"Version\"", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// If the first startup argument is an existing .lab / .xml file, use it as the configuration.
        /// </summary>
        private bool TryApplyFileLaunchArgs()
        {
            try
            {
                // Only the first argument is checked. It must be non-blank, must not start with
                // "{", must exist, and must end in .lab or .xml, compared without regard to case.
                if (_startupArgs == null || _startupArgs.Length == 0) return false;
                string first = _startupArgs[0];
                if (string.IsNullOrWhiteSpace(first)) return false;
                if (first.TrimStart().StartsWith("{")) return false; // update JSON handled elsewhere
                if (!File.Exists(first)) return false;
                var ext = Path.GetExtension(first);
                if (!string.Equals(ext, ".lab", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(ext, ".xml", StringComparison.OrdinalIgnoreCase))
                    return false;

                // Only the info file is set here. InitializeAsync writes InfoFilePath once loading
                // is done.
                Infos.Info.SetInfoFileName(first);
                AppServices.MessageBus.Publish(new LogMessage($"Launched with config file: {first}"));
                return true;
            }
            catch (Exception e)
            {
                AppServices.MessageBus.Publish(new LogMessage($"TryApplyFileLaunchArgs error: {e.Message}"));
                return false;
            }
        }

        private void ApplyUpdateArgsToConfig()
        {
            try
            {
                string jsonStr = JoinStartupArgs();
                if (string.IsNullOrEmpty(jsonStr)) return;
                // The InfoFilePath field is tried as Base64 UTF-8 first and used as plain text
                // when decoding fails. A non-empty Version field is written to the stored config.
                // Invalid JSON is only logged.
                var updateStatus = JObject.Parse(jsonStr);
                var infoB64 = updateStatus["InfoFilePath"]?.ToString();
                if (!string.IsNullOrEmpty(infoB64))
                {
                    string infoPath;
                    try
                    {
                        infoPath = Encoding.UTF8.GetString(Convert.FromBase64String(infoB64));
                    }
                    catch
                    {
                        infoPath = infoB64;
                    }
                    Infos.Info.SetInfoFileName(infoPath);
                }
                var ver = updateStatus["Version"]?.ToString();
                if (!string.IsNullOrEmpty(ver))
                    BasicTool.ConfigInfo.SetConfigValue("Version", ver);
            }
            catch (Exception e)
            {
                AppServices.MessageBus.Publish(new LogMessage($"ApplyUpdateArgsToConfig: {e.Message}"));
            }
        }

        /// <summary>
        /// 试用新建检查：
        /// - 未被限额 → true；
        /// - 被限额 → 弹 Str_Wel_Err_TrialWorkspaceLimit + false；
        /// - 异常 → 宽容放行 true，避免网络问题影响用户体验。
        /// </summary>
        private bool CheckTrialNewAllowedOrWarn()
        {
            bool blocked;
            try
            {
                // The probe runs on a pool thread and this thread waits on it. Because it runs
                // there, its continuations do not need the UI thread that is blocked here.
                blocked = Task.Run(() =>
                    DalvaNia.Core.Services.TrialLimitProbe.IsBlockedAsync()).GetAwaiter().GetResult();
            }
            catch
            {
                // Any probe failure allows the action, so a network problem never blocks creating
                // a workspace.
                return true;
            }
            if (!blocked) return true;

            MessageBox.Show(
                LocalizationService.Get("Str_Wel_Err_TrialWorkspaceLimit"),
                LocalizationService.Get("Str_Trial_BlockTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// 打开已有文件前的门控：本机带有 GroupKey+GroupCode 时，以文件里的工作区名和 ID 向服务端登记。
        /// <para>结果含 "TrialWorkspaceLimit" 则弹限额窗并拒绝。
        /// 未带 GroupKey / GroupCode、文件无工作区名、网络异常时宽容放行。</para>
        /// </summary>
        private bool CheckTrialLoadAllowed(string labPath)
        {
            string cloud = "";
            string gk = "";
            string gc = "";
            try
            {
                cloud = (BasicTool.RegistryForm.GetValue(@"SOFTWARE\PelsaTor\CloudCore", "Cloud") ?? "").Trim();
                gk = (BasicTool.RegistryForm.GetValue(@"SOFTWARE\PelsaTor\CloudCore", "GroupKey") ?? "").Trim();
                gc = (BasicTool.RegistryForm.GetValue(@"SOFTWARE\PelsaTor\CloudCore", "GroupCode") ?? "").Trim();
            }
            catch { return true; }
            if (string.IsNullOrEmpty(gk) || string.IsNullOrEmpty(gc)) return true;
            if (string.IsNullOrEmpty(cloud)) cloud = "Azure(East-US)";

            // The file's workspace name and id are read for the server check. No name means the
            // file is allowed, and a missing id is sent as an empty string.
            var (ws, id) = Views.WelcomeFlow.PeekWorkspaceAndId(labPath);
            if (string.IsNullOrEmpty(ws)) return true;

            string result;
            try
            {
                result = Task.Run(() => M_Cloud.CloudCore.RegisterWorkspaceAsync(cloud, gk, gc, ws, id ?? "", "none"))
                    .GetAwaiter().GetResult();
            }
            catch { return true; }

            // Only a result that contains "TrialWorkspaceLimit", in any case, blocks the open.
            // Empty or other results allow it.
            if (!string.IsNullOrEmpty(result) && result.IndexOf("TrialWorkspaceLimit", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                MessageBox.Show(
                    LocalizationService.Get("Str_Wel_Err_TrialWorkspaceLimit"),
                    LocalizationService.Get("Str_Trial_BlockTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// First-run wizard: welcome page → open last / open existing / new workspace / start trial.
        /// Runs before ViewModel.LoadConfig.
        /// </summary>
        private bool RunFirstRunWizard()
        {
            // Hide the startup cover while the wizard dialogs are shown, so it doesn't sit on top of
            // them; show it again afterwards.
            bool coverVisible = _cover != null && _cover.Visible;
            // The splash is hidden only if it was visible, and the finally block shows it again
            // even when the wizard throws.
            if (coverVisible) _cover!.Hide();
            try
            {
                return RunFirstRunWizardCore();
            }
            finally
            {
                if (coverVisible) _cover?.Show();
            }
        }

        private bool RunFirstRunWizardCore()
        {
            // 软试用 + 订阅计费体系：先统一判定是否阻塞。
            // 阻塞时弹拦截窗：验证通过继续 / 退出 / 需要减少工作区（清空当前配置后继续）。
            var preReason = M_Cloud.TrialGate.ComputeBlockReason();
            if (preReason != M_Cloud.TrialBlockReason.None)
            {
                var preDecision = Views.TrialBlockedDialog.Show(null, preReason);
                switch (preDecision)
                {
                    case Views.TrialBlockedResult.Verified:
                        break;
                    case Views.TrialBlockedResult.Exit:
                        return false;
                    case Views.TrialBlockedResult.NeedsWorkspaceChange:
                        MessageBox.Show(
                            LocalizationService.Get("Str_Wel_Err_TrialWorkspaceLimit"),
                            LocalizationService.Get("Str_Trial_BlockTitle"),
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        try
                        {
                            ViewModel.ResetConfig();
                            BasicTool.ConfigInfo.SetConfigValue("InfoFilePath", "");
                        }
                        catch { }
                        break;
                }
            }

            // The welcome page is shown again until a choice returns true or the user cancels;
            // each failed path comes back here.
            while (true)
            {
                var choice = Views.WelcomeFlow.ShowWelcome(null);
                switch (choice)
                {
                    case Views.WelcomeChoice.Cancelled:
                        return false;
                    // The last workspace opens only when its path exists and the server check
                    // allows it; otherwise the welcome page returns.
                    case Views.WelcomeChoice.OpenLastClosed:
                        // 打开上次工作区前先做试用登记检查；不通过则回到欢迎页。
                        if (!string.IsNullOrEmpty(ViewModel.ConfigFilePath)
                            && File.Exists(ViewModel.ConfigFilePath)
                            && CheckTrialLoadAllowed(ViewModel.ConfigFilePath))
                        {
                            return true;
                        }
                        break;
                    case Views.WelcomeChoice.OpenExisting:
                        // 打开已有文件前先确保本机带着 GroupKey+GroupCode，
                        // 这样打开的工作区能经过试用登记检查。
                        if (EnsureGroupKeyForOpenExisting())
                        {
                            // The file picker is shown only after credentials are present, so the
                            // chosen file can go through the server check.
                            ViewModel.ChooseConfigPath();
                            if (!string.IsNullOrEmpty(ViewModel.ConfigFilePath)
                                && File.Exists(ViewModel.ConfigFilePath)
                                && CheckTrialLoadAllowed(ViewModel.ConfigFilePath))
                            {
                                return true;
                            }
                        }
                        break;
                    case Views.WelcomeChoice.NewEmpty:
                    case Views.WelcomeChoice.AIAssistant:
                        // Both new-workspace choices share one flow, which is told which one was
                        // picked. Exceptions in it are shown, and the loop goes on.
                        try
                        {
                            if (RunNewWorkspaceFlow(choice))
                                return true;
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show($"新建工作区流程异常：{e.GetType().Name}\r\n{e.Message}",
                                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        break;
                    case Views.WelcomeChoice.StartTrial:
                        // Trial registration returns to the welcome page when it is cancelled or
                        // fails.
                        if (HandleTrialRegister())
                            return true;
                        break;
                }
            }
        }
        
        /// <summary>
        /// 打开已有 .lab / .xml 前确认 GroupKey + GroupCode：注册表里已有则直接通过；
        /// 缺省则弹出输入框让用户输入。校验通过后写入注册表 CloudCore 并返回 true，
        /// 用户取消返回 false，调用方应停留在欢迎页不打开文件。
        /// </summary>
        private bool EnsureGroupKeyForOpenExisting()
        {
            // Stored key and code are enough, and no prompt is shown. Otherwise the prompt
            // validates what the user types against the cloud before returning it, and returns
            // null on cancel.
            var existingKey = TryReadRegistry("GroupKey");
            var existingCode = TryReadRegistry("GroupCode");
            if (!string.IsNullOrEmpty(existingKey) && !string.IsNullOrEmpty(existingCode))
                return true;

            string cloudName = "Azure(East-US)";
            try
            {
                var c = BasicTool.RegistryForm.GetValue(@"SOFTWARE\PelsaTor\CloudCore", "Cloud");
                if (!string.IsNullOrEmpty(c)) cloudName = c.Trim();
            }
            catch { }

            var prompt = Views.WelcomeFlow.ShowGroupKeyPrompt(null,
                async (key, codeRaw) => await M_Cloud.CloudCore.ValidateGroupCodeAsync(cloudName, key, BasicTool.Encryption.MD5Encrypt16(codeRaw)));
            if (prompt is null) return false;

            // The entered pair and the cloud name are written only after the prompt succeeded, and
            // a failure to write the cloud name is ignored.
            Views.WelcomeFlow.SaveCloudGroupIfProvided(prompt.Value.Item1, prompt.Value.Item2);
            try
            {
                BasicTool.RegistryForm.CreateKey(@"SOFTWARE\PelsaTor\CloudCore\Cloud");
                BasicTool.RegistryForm.SetValue(@"SOFTWARE\PelsaTor\CloudCore", "Cloud", cloudName);
            }
            catch { }
            return true;
        }

        private static string TryReadRegistry(string name)
        {
            try
            {
                // A missing value or a read failure returns an empty string, so callers only need
                // a single empty check.
                return (BasicTool.RegistryForm.GetValue(@"SOFTWARE\PelsaTor\CloudCore", name) ?? "").Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// 新建工作区：试用限额检查 → 新建工作区对话框（校验 Group Key / Code、查重名、登记）→ 创建 .lab 并写入注册表。
        /// <c>nwCloudName</c> 注册表里没有就用 "Azure(East-US)"。
        /// </summary>
        private bool RunNewWorkspaceFlow(Views.WelcomeChoice choice)
        {
            // 试用限额先行检查。
            if (!CheckTrialNewAllowedOrWarn())
                return false;

            // 读 Cloud 服务名
            string nwCloudName = "Azure(East-US)";
            try
            {
                var c = BasicTool.RegistryForm.GetValue(@"SOFTWARE\PelsaTor\CloudCore", "Cloud");
                if (!string.IsNullOrEmpty(c)) nwCloudName = c.Trim();
            }
            catch { }

            // Probe id used for the workspace-name check.
            string nwProbeWs = Guid.NewGuid().ToString();
            var workspaceChoice = Views.WelcomeFlow.ShowNewWorkspace(
                null,
                async (gk, gcRaw) => await M_Cloud.CloudCore.ValidateGroupCodeAsync(nwCloudName, gk, BasicTool.Encryption.MD5Encrypt16(gcRaw)),
                async (gk, gcMd5, name) => await M_Cloud.CloudCore.CheckWorkspaceNameAsync(nwCloudName, gk, gcMd5, name, nwProbeWs),
                async (gk, gcMd5, name, wsId) => await M_Cloud.CloudCore.RegisterWorkspaceAsync(nwCloudName, gk, gcMd5, name, wsId, "none"),
                "NewWorkspace");
            if (workspaceChoice is null)
                return false;

            try
            {
                // The skeleton file is created with the name and id the dialog returned. If
                // creating it fails, the flow returns false before anything is written to the
                // registry.
                Views.WelcomeFlow.SkeletonLab.CreateAt(
                    workspaceChoice.FilePath,
                    workspaceChoice.Workspace,
                    workspaceChoice.WorkspaceId);
            }
            catch (Exception e)
            {
                MessageBox.Show("无法创建工作区文件：" + e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            Views.WelcomeFlow.SaveCloudGroupIfProvided(workspaceChoice.GroupKey, workspaceChoice.GroupCode);
            try
            {
                BasicTool.RegistryForm.CreateKey(@"SOFTWARE\PelsaTor\CloudCore\Cloud");
                BasicTool.RegistryForm.SetValue(@"SOFTWARE\PelsaTor\CloudCore", "Cloud", nwCloudName);
            }
            catch { }

            // The info file and InfoFilePath point at the new file, so the load that follows in
            // InitializeAsync opens it.
            Infos.Info.SetInfoFileName(workspaceChoice.FilePath);
            BasicTool.ConfigInfo.SetConfigValue("InfoFilePath", workspaceChoice.FilePath);

            // Only the AI-assistant choice sets the AI tab to open after startup.
            _openAiTabAfterStartup = (choice == Views.WelcomeChoice.AIAssistant);
            return true;
        }

        /// <summary>
        /// 试用注册流程：用 Key + Code + 姓名 + 邮箱 + 机构向云端登记试用，
        /// 创建空工作区并写入注册表 CloudCore。</summary>
        private bool HandleTrialRegister()
        {
            string cloudName = "Azure(East-US)";
            try
            {
                var c = BasicTool.RegistryForm.GetValue(@"SOFTWARE\PelsaTor\CloudCore", "Cloud");
                if (!string.IsNullOrEmpty(c)) cloudName = c.Trim();
            }
            catch { }

            // The dialog sends the key, raw code, name, email and organisation to the cloud. A
            // null outcome or one without Success sends the user back to the welcome page.
            var trialOutcome = Views.WelcomeFlow.ShowTrialRegister(null, async form =>
                await M_Cloud.CloudCore.RegisterTrialAsync(cloudName, form.GroupKey, form.GroupCodeRaw, form.Name, form.Email, form.Org),
                "TrialWorkspace");
            if (trialOutcome == null || !trialOutcome.Success) return false;
            var form = trialOutcome.Form;

            // 创建空工作区
            try
            {
                // A trial workspace is created without a workspace id.
                Views.WelcomeFlow.SkeletonLab.CreateAt(form.FilePath, form.Workspace, null);
            }
            catch (Exception e)
            {
                MessageBox.Show("无法创建工作区文件：" + e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // 写注册表
            Views.WelcomeFlow.SaveCloudGroupIfProvided(form.GroupKey, form.GroupCodeRaw);
            try
            {
                BasicTool.RegistryForm.CreateKey(@"SOFTWARE\PelsaTor\CloudCore\Cloud");
                BasicTool.RegistryForm.SetValue(@"SOFTWARE\PelsaTor\CloudCore", "Cloud", cloudName);
            }
            catch { }

            Infos.Info.SetInfoFileName(form.FilePath);
            BasicTool.ConfigInfo.SetConfigValue("InfoFilePath", form.FilePath);

            // 记下服务端给出的试用到期时间。
            try
            {
                // The expiry sent by the server is stored in the gate, which ComputeTrialDaysLeft
                // then reads for the banner.
                M_Cloud.TrialGate.OnTrialRegistered(trialOutcome.ExpiryUnix);
            }
            catch { }
            Views.WelcomeFlow.ShowFeatureIntro(null);
            _openAiTabAfterStartup = true;
            return true;
        }

        /// <summary>从欢迎页路线进入工作区后切到 AI 页签。</summary>
        public void ApplyFirstRunPostShow()
        {
            // This runs at most once per flag set. Index 3 is the AI tab, and the nav button is
            // checked to match.
            if (!_openAiTabAfterStartup) return;
            _openAiTabAfterStartup = false;
            try
            {
                if (MainTabs != null) MainTabs.SelectedIndex = 3;
                if (NavAi != null) NavAi.IsChecked = true;
            }
            catch { }
        }

        /// <summary>
        /// 切到数据表页签，并把 prompt 交给数据表的 AI 面板。
        /// </summary>
        public void RouteToAiPanelGenerate(string prompt)
        {
            // 切页是纯 UI 操作：等价于用户点击数据表导航按钮；AI 面板在之后的 dispatcher 轮次里处理。
            try
            {
                // The tab switch happens first. The AI call is queued at Background priority so it
                // runs after the switch has been processed.
                if (MainTabs != null) MainTabs.SelectedIndex = 1;
                if (NavDataTable != null) NavDataTable.IsChecked = true;
            }
            catch { }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { DataTableTab?.TriggerAiPanelGenerate(prompt); } catch { }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // ----- Save data -----

        private async void SaveData_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling the dialog saves nothing. The export is built and written on a pool
            // thread.
            var dlg = new SaveFileDialog
            {
                Title = "Save Data",
                Filter = "Text file (*.txt)|*.txt",
                FileName = "data"
            };
            if (dlg.ShowDialog() != true) return;

            await Task.Run(() =>
            {
                // Each column is one control of a primary device. Row 0 holds "Device_Control" and
                // later rows hold values, with "Null" where the control has fewer entries than the
                // longest one. Every cell ends with a tab.
                var devices = ViewModel.GetPrimaryDeviceExportData();
                int rowCount = 0;
                foreach (var d in devices)
                    foreach (var ctrl in d.Controls)
                        if (rowCount < ctrl.Count) rowCount = ctrl.Count;

                var rows = new string[rowCount];
                foreach (var d in devices)
                {
                    foreach (var ctrl in d.Controls)
                    {
                        rows[0] += d.DeviceName + "_" + ctrl.ControlName + "\t";
                        for (int i = 1; i < rowCount; i++)
                            rows[i] += (i < ctrl.Count ? ctrl.Values[i - 1].ToString() : "Null") + "\t";
                    }
                }
                File.WriteAllLines(dlg.FileName, rows);
            });
            MessageBox.Show("Saved: " + dlg.FileName);
        }

        private void ClearChart_Click(object sender, RoutedEventArgs e) => ClearChart();

        // ----- Chart Panel group/axis selectors -----

        /// <summary>
        /// 分组下拉里要被过滤掉的项目：分组为空或写成「无 / None / none」就表示不参与图表。
        /// trim 之后比较。
        /// </summary>
        private static bool IsHiddenGroup(string? group)
        {
            // Blank or whitespace groups are hidden, as are exactly "无", "None" and "none" after
            // trimming. Other spellings such as "NONE" stay visible.
            if (string.IsNullOrWhiteSpace(group)) return true;
            string g = group.Trim();
            return g == "无"
                || g == "None"
                || g == "none";
        }

        private void RefreshGroupCombo()
        {
            // The combo box and the chart groups are cleared together so they stay in step. Each
            // distinct visible group of a named primary device is added to both, and the Contains
            // check stops duplicates.
            GroupCombo.Items.Clear();
            _bridge?.ClearChartGroups();
            foreach (var port in ViewModel.GetPortInfos())
            {
                foreach (var di in port.PrimaryDevices)
                {
                    if (string.IsNullOrWhiteSpace(di.Name)) continue;
                    if (IsHiddenGroup(di.Group)) continue;
                    var g = di.Group;
                    if (!GroupCombo.Items.Contains(g))
                    {
                        GroupCombo.Items.Add(g);
                        _bridge?.AddChartGroup(g);
                    }
                }
            }
            if (_bridge != null)
            {
                foreach (string g in GroupCombo.Items)
                {
                    // Only groups with both axes empty get defaults: X becomes the time label, and
                    // Y becomes the group's first control, or the time label when the group has no
                    // controls.
                    var existing = _bridge.GetChartAxis(g);
                    if (string.IsNullOrEmpty(existing[0]) && string.IsNullOrEmpty(existing[1]))
                    {
                        var ctls = ViewModel.GetGroupControls(g);
                        var timeLabel = Devices.Device.TimeLabel;
                        var defaultY = ctls.Count > 0 ? ctls[0] : Devices.Device.TimeLabel;
                        _bridge.SetChartAxis(g, timeLabel, defaultY);
                    }
                }
            }
            // Selecting the first group raises SelectionChanged, which fills the axis combo boxes.
            if (GroupCombo.Items.Count > 0) GroupCombo.SelectedIndex = 0;
        }

        private void GroupCombo_SelectionChanged(object sender, SelectionChangedEventArgs? e)
        {
            var group = GroupCombo.SelectedItem as string;
            if (group == null) return;
            // Both axis lists get every control of the group plus the time label. The selection is
            // restored from the bridge, and an empty axis clears the selection.
            var ctls = ViewModel.GetGroupControls(group);
            XAxisCombo.Items.Clear();
            YAxisCombo.Items.Clear();
            foreach (var c in ctls)
            {
                XAxisCombo.Items.Add(c);
                YAxisCombo.Items.Add(c);
            }
            // 坐标轴下拉（X/Y 轴）额外带上时间一项，让用户能把任一轴选成时间。
            XAxisCombo.Items.Add(Devices.Device.TimeLabel);
            YAxisCombo.Items.Add(Devices.Device.TimeLabel);

            if (_bridge != null)
            {
                var axis = _bridge.GetChartAxis(group);
                XAxisCombo.SelectedItem = string.IsNullOrEmpty(axis[0]) ? null : axis[0];
                YAxisCombo.SelectedItem = string.IsNullOrEmpty(axis[1]) ? null : axis[1];
            }
        }

        private void XAxisCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var group = GroupCombo.SelectedItem as string;
            if (group == null) return;

            if (XAxisCombo.SelectedItem is string x)
            {
                // Changing X keeps the Y value already stored for the group; a selection that is
                // not a string is ignored.
                _bridge?.SetChartAxis(group, x, _bridge.GetChartAxis(group)[1]);
            }
        }

        private void YAxisCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var group = GroupCombo.SelectedItem as string;
            if (group == null) return;

            if (YAxisCombo.SelectedItem is string y)
            {
                // Changing Y keeps the X value already stored for the group.
                _bridge?.SetChartAxis(group, _bridge.GetChartAxis(group)[0], y);
            }
        }

        // ----- Closing -----

        protected override void OnClosing(CancelEventArgs e)
        {
            // 右侧 Config 面板的未保存改动检查 —— 取消则阻止关窗
            if (ConfigFileTab != null && !ConfigFileTab.ConfirmCloseAndMaybeSave())
            {
                // If the Config panel check returns false, closing is cancelled before the cloud
                // is notified or the layout is saved.
                e.Cancel = true;
                return;
            }
            try
            {
                // While running, tell the cloud that the workspace stops running (wait at most 2 s).
                if (ViewModel != null && ViewModel.IsRunning)
                {
                    var request = new JObject { { "forwhat", "UpdateWorkspace" }, { "RunningState", false } };
                    // The UI thread waits at most 2 s for the cloud request. A timeout or an error
                    // is ignored, and closing goes on.
                    M_Cloud.CloudCore.CloudRequestAsync("post", request.ToString()).Wait(2000);
                }
            }
            catch { }
            // The layout is saved after the close has been confirmed and before the base class
            // finishes closing.
            SaveLayout();
            base.OnClosing(e);
        }
        /// <summary>
        /// 当用户离开 Config 页签时，若 <see cref="DalvaNiaWPF.Views.ConfigFileView.HasUnsavedChanges"/> 为真，
        /// 由 ConfirmCloseAndMaybeSave 询问保存；用户取消（或保存失败）则还原 SelectedItem 到 Config 页签（不会重新弹窗）。
        /// </summary>
        private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event, so selectors inside the tabs also reach this
            // handler. The TabItem check below filters everything except a real move away from the
            // Config tab.
            if (_suppressTabRevert) return;
            if (e.RemovedItems.Count == 0 || ConfigFileTab == null) return;
            // 只对「离开 Config 页签」这件事做拦截；其它页签切换不动。
            bool leavingConfigTab = false;
            foreach (var old in e.RemovedItems)
            {
                if (old is TabItem ti && ti.Content == ConfigFileTab) { leavingConfigTab = true; break; }
            }
            if (!leavingConfigTab) return;

            if (!ConfigFileTab.ConfirmCloseAndMaybeSave())
            {
                // 用户取消（或保存失败）→ 原地还原
                _suppressTabRevert = true;
                try
                {
                    // The removed Config tab is selected again and its nav button checked. The
                    // suppress flag stops this change from triggering the check again.
                    MainTabs.SelectedItem = e.RemovedItems[0];
                    if (NavConfig != null) NavConfig.IsChecked = true;
                }
                finally { _suppressTabRevert = false; }
            }
        }
        protected override void OnClosed(EventArgs e)
        {
            // Bus subscriptions and the log form are disposed first. The timer is then stopped,
            // and the static CloudCore events are unhooked so they no longer reference this
            // window.
            foreach (var s in _subs) s.Dispose();
            _log?.Dispose();
            try { _trialTickTimer?.Stop(); } catch { }
            _trialTickTimer = null;
            if (_trialBannerHooked)
            {
                try { M_Cloud.CloudCore.TrialDaysLeftChanged -= OnCloudTrialDaysLeftChanged; } catch { }
                try { M_Cloud.CloudCore.SubscriptionDaysLeftChanged -= OnCloudSubscriptionDaysLeftChanged; } catch { }
                try { M_Cloud.CloudCore.TrialWorkspaceLimitHit -= OnCloudTrialWorkspaceLimitHit; } catch { }
                try { M_Cloud.CloudCore.InvalidCredentialsHit -= OnCloudInvalidCredentialsHit; } catch { }
                try { M_Cloud.CloudCore.WorkspaceExistedHit -= OnCloudWorkspaceExistedHit; } catch { }
                _trialBannerHooked = false;
            }
            // Each tab and the bridge is disposed in its own try block, so one failure does not
            // skip the rest, and _bridge is cleared afterwards.
            try { DataTableTab?.Dispose(); } catch { }
            try { ConfigFileTab?.Dispose(); } catch { }
            try { _bridge?.Dispose(); } catch { }
            _bridge = null;
            base.OnClosed(e);
        }

        private void OnCloudTrialDaysLeftChanged()
        {
            // BeginInvoke queues the refresh without blocking the thread that raised the event.
            try { Dispatcher.BeginInvoke(new Action(RefreshTitle)); } catch { }
        }

        private void OnCloudSubscriptionDaysLeftChanged()
        {
            try { Dispatcher.BeginInvoke(new Action(RefreshTitle)); } catch { }
        }

        /// <summary>
        /// The limit, credential and existing-workspace handlers all queue their dialog and restart
        /// on the dispatcher, where the once-only flags are checked.
        /// </summary>
        private void OnCloudTrialWorkspaceLimitHit()
        {
            // 事件可能在工作线程上触发，切回 UI dispatcher 再弹窗 + 重启。
            try { Dispatcher.BeginInvoke(new Action(OnTrialWorkspaceLimitHit)); } catch { }
        }

        private void OnCloudInvalidCredentialsHit()
        {
            try { Dispatcher.BeginInvoke(new Action(OnInvalidCredentials)); } catch { }
        }

        private void OnCloudWorkspaceExistedHit()
        {
            try { Dispatcher.BeginInvoke(new Action(OnWorkspaceExisted)); } catch { }
        }

        // ----- Window/column/row layout persistence -----

        private const string CfgLeft        = "WinLeft";
        /// <summary>
        /// These are the key names shared by LoadLayout and SaveLayout in LayoutPersistence.
        /// </summary>
        private const string CfgTop         = "WinTop";
        private const string CfgWidth       = "WinWidth";
        private const string CfgHeight      = "WinHeight";
        private const string CfgState       = "WinState";
        private const string CfgLeftCol     = "LeftColWidth";
        private const string CfgDevicesRow  = "DevicesRowHeight";
        private const string CfgPortsRow    = "PortsRowHeight";

        /// <summary>
        /// Load saved window/column/row sizes from LayoutPersistence and apply them. The saved position
        /// is only used if it intersects some screen.
        /// </summary>
        public void LoadLayout()
        {
            // Values are used only above the minimums: width 400, height 300, left column 100, and
            // 60 for each row. The two rows are applied only together. The auto-save hooks are
            // installed last, so applying the loaded sizes does not trigger a save.
            try
            {
                // Saved in the invariant culture (SaveLayout), read in it.
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                if (double.TryParse(DalvaNiaWPF.Services.LayoutPersistence.Get(CfgWidth, ""), System.Globalization.NumberStyles.Float, ci, out double w) && w > 400)
                    Width = w;
                if (double.TryParse(DalvaNiaWPF.Services.LayoutPersistence.Get(CfgHeight, ""), System.Globalization.NumberStyles.Float, ci, out double h) && h > 300)
                    Height = h;

                // The saved position is used only when the window at the new size still touches
                // some screen; otherwise the default position stays.
                if (double.TryParse(DalvaNiaWPF.Services.LayoutPersistence.Get(CfgLeft, ""), System.Globalization.NumberStyles.Float, ci, out double left)
                    && double.TryParse(DalvaNiaWPF.Services.LayoutPersistence.Get(CfgTop, ""), System.Globalization.NumberStyles.Float, ci, out double top)
                    && IsOnAnyScreen(left, top, Width, Height))
                {
                    Left = left;
                    Top = top;
                }

                if (DalvaNiaWPF.Services.LayoutPersistence.Get(CfgState, "") == nameof(WindowState.Maximized))
                    WindowState = WindowState.Maximized;

                if (double.TryParse(DalvaNiaWPF.Services.LayoutPersistence.Get(CfgLeftCol, ""), System.Globalization.NumberStyles.Float, ci, out double col) && col > 100)
                    LeftColumn.Width = new GridLength(col);

                bool hasDeviceRow = double.TryParse(DalvaNiaWPF.Services.LayoutPersistence.Get(CfgDevicesRow, ""), System.Globalization.NumberStyles.Float, ci, out double drow) && drow > 60;
                bool hasPortsRow  = double.TryParse(DalvaNiaWPF.Services.LayoutPersistence.Get(CfgPortsRow, ""), System.Globalization.NumberStyles.Float, ci, out double prow) && prow > 60;
                if (hasDeviceRow && hasPortsRow)
                {
                    DevicesRow.Height = new GridLength(drow);
                    PortsRow.Height = new GridLength(prow);
                }

                HookAutoSaveLayout();
            }
            catch { }
        }

        /// <summary>
        /// Write current window bounds + column/row sizes to LayoutPersistence; called on window close
        /// and (debounced) whenever window/splitter positions change.
        /// </summary>
        private void SaveLayout()
        {
            try
            {
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                // Maximized: persist normal bounds from RestoreBounds.
                var r = WindowState == WindowState.Maximized ? RestoreBounds : new Rect(Left, Top, Width, Height);
                DalvaNiaWPF.Services.LayoutPersistence.Set(CfgLeft,    r.Left.ToString(ci));
                DalvaNiaWPF.Services.LayoutPersistence.Set(CfgTop,     r.Top.ToString(ci));
                DalvaNiaWPF.Services.LayoutPersistence.Set(CfgWidth,   r.Width.ToString(ci));
                DalvaNiaWPF.Services.LayoutPersistence.Set(CfgHeight,  r.Height.ToString(ci));
                DalvaNiaWPF.Services.LayoutPersistence.Set(CfgState,   WindowState == WindowState.Maximized ? nameof(WindowState.Maximized) : nameof(WindowState.Normal));
                DalvaNiaWPF.Services.LayoutPersistence.Set(CfgLeftCol,     LeftColumn.ActualWidth.ToString(ci));
                DalvaNiaWPF.Services.LayoutPersistence.Set(CfgDevicesRow,  DevicesRow.ActualHeight.ToString(ci));
                DalvaNiaWPF.Services.LayoutPersistence.Set(CfgPortsRow,    PortsRow.ActualHeight.ToString(ci));
                // Flush is called after all keys are set, so every value is written in one step.
                DalvaNiaWPF.Services.LayoutPersistence.Flush();
            }
            catch { }
        }

        private bool _autoSaveHooked = false;
        private System.Windows.Threading.DispatcherTimer? _saveLayoutDebounce;
        private void HookAutoSaveLayout()
        {
            if (_autoSaveHooked) return;
            _autoSaveHooked = true;
            // Each window or splitter change restarts a 500 ms timer, so a save runs only once
            // changes stop for that long. GridSplitter derives from Thumb, so its DragCompleted
            // event also reaches this window-level handler.
            _saveLayoutDebounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _saveLayoutDebounce.Tick += (s, e) => { _saveLayoutDebounce!.Stop(); SaveLayout(); };
            LocationChanged += (s, e) => { _saveLayoutDebounce!.Stop(); _saveLayoutDebounce.Start(); };
            SizeChanged += (s, e) => { _saveLayoutDebounce!.Stop(); _saveLayoutDebounce.Start(); };
            StateChanged += (s, e) => { _saveLayoutDebounce!.Stop(); _saveLayoutDebounce.Start(); };
            AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,
                new System.Windows.Controls.Primitives.DragCompletedEventHandler((s, e) => { _saveLayoutDebounce!.Stop(); _saveLayoutDebounce.Start(); }));
        }

        /// <summary>
        /// Treat the window as on-screen when any part of its rect intersects some screen, so a changed
        /// monitor setup doesn't strand the window off-screen.
        /// </summary>
        private static bool IsOnAnyScreen(double left, double top, double w, double h)
        {
            // The window rectangle is tested for intersection with each screen's bounds; a single
            // overlap is enough.
            var rect = new Rect(left, top, w, h);
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                var bounds = screen.Bounds;
                var screenRect = new Rect(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
                if (rect.IntersectsWith(screenRect)) return true;
            }
            return false;
        }
    }
}
