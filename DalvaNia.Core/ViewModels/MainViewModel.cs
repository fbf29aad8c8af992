using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DalvaNia.Core.Commands;
using DalvaNia.Core.Interfaces;
using DalvaNia.Core.Messages;
using DalvaNia.Core.Models;

namespace DalvaNia.Core.ViewModels
{
    /// <summary>
    /// Main window view-model.
    /// Service references are injected via <see cref="SetServices"/> after construction
    /// so that the ViewModel can be created early and the services assigned later.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        private IPortManager?  _portManager;
        private IConfigRepository? _config;
        private IMessageBus?   _messageBus;

        // ── Run-state flags ──────────────────────────────────────────────────
        private bool _isRunning;
        private bool _portsOpen;
        private bool _lockStatus  = true;
        private bool _messageBusWired;

        /// <summary>Assigns the services used by this view-model.</summary>
        public void SetServices(IPortManager portManager, IConfigRepository config, IMessageBus messageBus)
        {
            _portManager = portManager;
            _config      = config;
            _messageBus  = messageBus;
        }

        /// <summary>Whether the polling thread is running.</summary>
        public bool IsRunning
        {
            get => _isRunning;
            set { if (Set(ref _isRunning, value)) { OnPropertyChanged(nameof(CanModifyConfig)); RunningStateChanged?.Invoke(value); } }
        }

        /// <summary>True when neither running nor ports open.</summary>
        public bool CanModifyConfig => !_isRunning && !_portsOpen;

        /// <summary>Raised when <see cref="IsRunning"/> changes. Used by View to update button Bkgd.</summary>
        public event Action<bool>? RunningStateChanged;

        /// <summary>Whether polled ports are open.</summary>
        public bool PortsOpen
        {
            get => _portsOpen;
            set { if (Set(ref _portsOpen, value)) OnPropertyChanged(nameof(CanModifyConfig)); }
        }

        /// <summary>All enabled ports are open — used to enable the "Start Polling" button.</summary>
        public bool AreAllPortsOpen => _portManager?.IsAllOpen ?? false;

        /// <summary>
        /// Returns names of enabled ports that are not connected.
        /// Used by the View to show a warning before starting polling.
        /// </summary>
        public IReadOnlyList<string> GetDisconnectedEnabledPorts() =>
            _portManager?.GetDisconnectedEnabledPorts() ?? new List<string>();

        /// <summary>Lock status — when true all hardware readbacks are disabled.</summary>
        public bool LockStatus
        {
            get => _lockStatus;
            set => Set(ref _lockStatus, value);
        }

        // ── Version string ───────────────────────────────────────────────────

        private string _version = " v4.0";

        public string Version
        {
            get => _version;
            set => Set(ref _version, value);
        }

        // ── Config path passthrough (delegated to IConfigRepository) ─────────

        public bool   IsConfigLoaded => _config?.IsLoaded   ?? false;
        public string ConfigFilePath  => _config?.FilePath   ?? "";
        public string Workspace       => _config?.Workspace  ?? "";

        /// <summary>Recall last used config path into the repository (View applies to combo box).</summary>
        public void RecallConfigPath() => _config?.RecallFilePath();

        /// <summary>Open file dialog to select a config file (View applies the chosen path to combo box).</summary>
        public void ChooseConfigPath() => _config?.ChooseFilePath();

        /// <summary>Load all device sections listed in the config file.</summary>
        public void LoadConfig() => _config?.Load(_config.FilePath);

        /// <summary>Clear all config data (ResetParms).</summary>
        public void ResetConfig() => _config?.Reset();

        // ── Port load / unload ───────────────────────────────────────────────

        /// <summary>Initial one-time load (without open).</summary>
        public void InitialLoad() => _portManager?.Load();

        // ── Port open / close ────────────────────────────────────────────────

        public async Task OpenPortsAsync()
        {
            if (_portManager is null) return;
            LockStatus = true;
            PortsOpen  = true;
            await _portManager.OpenAllAsync();
            foreach (var name in _portManager.PortNames)
                _messageBus?.Publish(new PortStatusChanged(name, true));
        }

        public async Task ClosePortsAsync()
        {
            if (_portManager is null) return;
            _portManager.PollAbortAll();
            await Task.Delay(1000);
            _portManager.CloseAll();
            PortsOpen = false;
            foreach (var name in _portManager.PortNames)
                _messageBus?.Publish(new PortStatusChanged(name, false));
        }

        /// <summary>
        /// Reloads config from the same file and notifies subscribers so
        /// <see cref="MainViewModel"/> tabs are rebuilt.
        /// </summary>
        public void ReloadConfig()
        {
            if (_portManager is null || _config is null) return;
            _portManager.Unload();
            _config.Reset();
            _config.Load(_config.FilePath);
            _portManager.Load();
            _messageBus?.Publish(new ConfigReloaded(_config.FilePath, _config.Workspace));
        }

        /// <summary>Async variant — runs portManager.Load() on a background thread.</summary>
        public async Task ReloadConfigAsync()
        {
            if (_portManager is null || _config is null) return;
            _portManager.Unload();
            _config.Reset();
            _config.Load(_config.FilePath);
            await Task.Run(() => _portManager.Load());
            _messageBus?.Publish(new ConfigReloaded(_config.FilePath, _config.Workspace));
        }

        public IReadOnlyList<PortRuntimeInfo> GetPortInfos() =>
            _portManager?.GetPortInfos() ?? new List<PortRuntimeInfo>();

        public IReadOnlyList<string> GetDeviceNames(string portName)
            => _portManager?.GetDeviceNames(portName) ?? new List<string>();

        public Task SetPortEnabledAsync(string portName, bool enabled)
            => _portManager?.SetPortEnabledAsync(portName, enabled) ?? Task.CompletedTask;

        public void SetDeviceEnabled(string portName, string deviceName, bool enabled)
            => _portManager?.SetDeviceEnabled(portName, deviceName, enabled);

        public void SetPortInterval(string portName, bool isRead, int intervalMs)
            => _portManager?.SetPortInterval(portName, isRead, intervalMs);

        public void SetExpression(string deviceId, string control, string value)
            => _portManager?.SetExpression(deviceId, control, value);

        public string? GetPrimaryPort(string deviceName)
            => _portManager?.GetPrimaryPort(deviceName);

        public IReadOnlyList<string> GetGroupControls(string group)
            => _portManager?.GetGroupControls(group) ?? new List<string>();

        public double[]? GetControlAllValues(string deviceId, string control)
            => _portManager?.GetControlAllValues(deviceId, control);

        public ControlDelta? GetControlNewValues(string deviceId, string control)
            => _portManager?.GetControlNewValues(deviceId, control);

        public IReadOnlyList<DeviceExportData> GetPrimaryDeviceExportData()
            => _portManager?.GetPrimaryDeviceExportData() ?? new List<DeviceExportData>();

        public void WireMessageHandler(Action<string> handler)
        {
            if (_portManager is null) return;
            _portManager.MessageReceived += handler;   // direct wire — still used by View
            WireMessageBus();                          // also publish to message bus
        }

        /// <summary>
        /// Subscribes the ViewModel to port-manager message events and re-publishes
        /// them as <see cref="LogMessage"/> instances on the injected message bus.
        /// </summary>
        public void WireMessageBus()
        {
            if (_portManager is null || _messageBusWired) return;
            _portManager.MessageReceived += msg => _messageBus?.Publish(new LogMessage(msg));
            _messageBusWired = true;
        }

        // ── Plot model (set by View when Plot.Visible) ────────────────────────

        /// <summary>
        /// The plot model instance. Stored as <c>object</c> to keep
        /// the Core layer free of UI charting references.
        /// </summary>
        private object? _plotModel;
        public object? PlotModel
        {
            get => _plotModel;
            set => Set(ref _plotModel, value);
        }

        // ── Observable collections ────────────────────────────────────────────

        /// <summary>
        /// Real-time log line buffer.
        /// </summary>
        public ObservableCollection<string> LogMessages { get; } = new();

        /// <summary>Runtime port rows for the Ports tab — rebuilt after config load.</summary>
        public ObservableCollection<PortTabViewModel> PortTabs
        {
            get => _portTabs;
            private set => Set(ref _portTabs, value);
        }
        private ObservableCollection<PortTabViewModel> _portTabs = new();

        /// <summary>Runtime device rows for the Devices tab — rebuilt after config load.</summary>
        public ObservableCollection<DeviceTabViewModel> DeviceTabs
        {
            get => _deviceTabs;
            private set => Set(ref _deviceTabs, value);
        }
        private ObservableCollection<DeviceTabViewModel> _deviceTabs = new();

        // ── Commands ─────────────────────────────────────────────────────────

        private ICommand? _openPortsCommand;
        private ICommand? _closePortsCommand;
        private ICommand? _reloadConfigCommand;

        public ICommand OpenPortsCommand =>
            _openPortsCommand ??= new RelayCommand(
                () => _ = OpenPortsAsync(),
                () => !PortsOpen);

        public ICommand ClosePortsCommand =>
            _closePortsCommand ??= new RelayCommand(
                () => _ = ClosePortsAsync(),
                () => PortsOpen);

        public ICommand ReloadConfigCommand =>
            _reloadConfigCommand ??= new RelayCommand(
                () => _ = ReloadConfigAsync(),
                () => CanModifyConfig);

        // ── Tab ViewModel builder ─────────────────────────────────────────────

        /// <summary>Rebuilds DeviceTab and PortTab view-models from the current port manager state.</summary>
        public void LoadTabViewModels()
        {
            var devices = new List<DeviceTabViewModel>();
            var ports   = new List<PortTabViewModel>();

            foreach (var port in GetPortInfos())
            {
                var portName = port.Name;

                foreach (var dev in port.PrimaryDevices)
                {
                    var devName = dev.Name;
                    devices.Add(new DeviceTabViewModel(dev,
                        enabled => SetDeviceEnabled(portName, devName, enabled),
                        (ctrl, val) => SetExpression(devName, ctrl, val)));
                }

                ports.Add(new PortTabViewModel(port,
                    enabled  => SetPortEnabledAsync(portName, enabled),
                    (isRead, ms) => SetPortInterval(portName, isRead, ms)));
            }

            DeviceTabs = new ObservableCollection<DeviceTabViewModel>(devices);
            PortTabs   = new ObservableCollection<PortTabViewModel>(ports);
        }
    }
}
