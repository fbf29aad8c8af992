/*
 * Edits a configuration document of ports, devices and controls: devices point at a port by name,
 * and controls live inside a device's Controls collection. Selection cascades Port → Device →
 * Control, and every selection change rebuilds the property panel. The panel rows come from
 * FieldSchema specs, with getter/setter closures that write into the chosen node's Fields and mark
 * the document dirty. Command CanExecute states follow the selection and the clipboard. Saving
 * checks the trial limit, probes the workspace name, fills in driver defaults and may offer an
 * .xml to .lab upgrade, then pushes changed serial settings to gateways in the background. Dialogs
 * are reached only through the events and delegates the view assigns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using DalvaNia.Core.Commands;
using DalvaNia.Core.Models.ConfigEditor;
using DalvaNia.Core.Services;

namespace DalvaNia.Core.ViewModels.ConfigEditor
{
    /// <summary>
    /// Implements IDisposable because WireGatewayIpRow attaches handlers to the static
    /// YouRenGatewayHelper.ScanCacheUpdated event, and a static event keeps the instance reachable
    /// until those handlers are removed.
    /// </summary>
    public class ConfigFileViewModel : ViewModelBase, IDisposable
    {
        #region 公开回调（由 View 层注入弹窗实现）

        /// <summary>普通消息提示（Info）。</summary>
        public event Action<string> ShowInfo;
        /// <summary>错误消息提示（Error）。</summary>
        public event Action<string> ShowError;
        /// <summary>请求用户选择保存路径（Save As）。</summary>
        public event Action RequestSaveAs;
        /// <summary>
        /// 请求用户输入新的网关 IP。
        /// 参数 1：当前 IP（用于预填）。参数 2：回调，传入用户输入的新 IP。
        /// </summary>
        public event Action<string, Action<string>> RequestNewGatewayIP;

        /// <summary>删除前的二次确认（返回 true = 允许删除）。</summary>
        public Func<string, bool> ConfirmDelete { get; set; }
        /// <summary>
        /// 保存为 XML 时提示是否升级为 .lab：返回 true=升级（另存为 .lab）；
        /// false=仍存 .xml；null=取消本次保存。
        /// </summary>
        public Func<string, bool?> ConfirmUpgradeXmlToLab { get; set; }

        /// <summary>保存前的全局试用数据超限确认（Str_Wel_Err_TrialWorkspaceLimit）；返回 true 继续保存。</summary>
        public Func<string, bool> ConfirmTrialOverLimit { get; set; }

        #endregion

        #region Lifecycle（清理事件订阅）

        /// <summary>
        /// Holds exactly the delegates added to YouRenGatewayHelper.ScanCacheUpdated, so
        /// UnsubscribeScanCache can remove those same instances. This happens both when the
        /// property panel is rebuilt and on Dispose.
        /// </summary>
        private readonly List<Action> _scanCacheHandlers = new List<Action>();

        #endregion

        #region 过滤 / Observable 数据

        /// <summary>
        /// Never null, because the PortFilter setter coalesces null to "".
        /// </summary>
        private string _portFilter = "";

        /// <summary>
        /// Refilled only by RefreshVisibleDevices, which clears it first. Its contents are the
        /// orphan devices or the selected port's devices, depending on _showOrphans.
        /// </summary>
        public ObservableCollection<DeviceNode> VisibleDevices { get; } = new ObservableCollection<DeviceNode>();
        /// <summary>
        /// Cleared and rebuilt by BuildPropertyGroups on every selection change. FindRow searches
        /// only this collection, not SystemGroups.
        /// </summary>
        public ObservableCollection<PropertyGroupVM> PropertyGroups { get; } = new ObservableCollection<PropertyGroupVM>();

        /// <summary>
        /// 工作区/系统（WorkPlace）属性组（由 GetSystemFields 动态生成），
        /// 在 Start 树底部单独的 Foldout 区域显示。
        /// </summary>
        public ObservableCollection<PropertyGroupVM> SystemGroups { get; } = new ObservableCollection<PropertyGroupVM>();

        /// <summary>
        /// 当前选中节点的自定义字段列表（Port / Device / Control 统一）。
        /// UI 层 DataTemplate 绑定到此集合渲染"Custom Properties"小节；"+ Add Field" 按钮也往这里添加。
        /// 切换选中节点时由 <see cref="BuildPropertyGroups"/> 刷新。
        /// </summary>
        public ObservableCollection<CustomFieldItem> CurrentCustomFields { get; } = new ObservableCollection<CustomFieldItem>();

        // 运行时缓存：IP → 网关型号，由扫描缓存与 Scan 结果填充。
        // 用于按型号同步 GatewayPort / SerialMode 下拉选项数量。
        private readonly Dictionary<string, string> _discoveredModels =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>按名称或类型过滤后的端口列表。</summary>
        public IEnumerable<PortNode> FilteredPorts
        {
            get
            {
                // A blank or whitespace filter returns the live Ports collection itself. Any other
                // filter returns a lazy query that is re-run on every enumeration, which is why
                // PropertyChanged(FilteredPorts) is raised whenever ports, names or the filter
                // change.
                if (string.IsNullOrWhiteSpace(_portFilter)) return Document.Ports;
                string filter = _portFilter.Trim();
                // Case-insensitive substring match on Name or Type, with a null Type treated as
                // "". Example: filter " tcp " trims to "tcp" and matches a port whose Type is
                // "TcpPort".
                return Document.Ports.Where(p =>
                    p.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ((p.Type ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0));
            }
        }

        #endregion

        #region 核心状态 + 级联清空选中

        /// <summary>
        /// Assigned once in the constructor and guaranteed non-null by the null check there.
        /// </summary>
        public ConfigDocument Document { get; }

        private PortNode _selectedPort;
        private DeviceNode _selectedDevice;
        private ControlNode _selectedControl;
        private bool _showOrphans;
        /// <summary>
        /// Holds one of the three private clipboard wrappers. Each wrapper keeps a reference to the
        /// source node, not a snapshot, so a paste copies whatever field values the source has at
        /// paste time.
        /// </summary>
        private object _clipboard;
        // ApplyGatewayModelToPort 刷新 UI 行时临时置 true，避免 GatewayPort 行的 PropertyChanged
        // 再次触发从网关读取串口参数。
        private bool _suppressPortRefresh;

        /// <summary>
        /// System（WorkPlace）Info 组中 "Workspace" row 的引用；
        /// 用于 debounce 校验（输入停止 250ms 后调 WorkspaceNameProbe）。
        /// </summary>
        private PropertyRowVM _systemWorkspaceRow;
        /// <summary>
        /// Replaced on every keystroke-driven validation request. The previous source is cancelled
        /// first, so only the newest proposed name can set the error text.
        /// </summary>
        private System.Threading.CancellationTokenSource _systemWorkspaceValidateCts;
        /// <summary>
        /// Placeholder value for the Class and Group fields, and the first entry of every dynamic
        /// combo. ApplyDefaultIfUnset treats a field holding it as still unset.
        /// </summary>
        private const string NoneSentinel = "无";

        /// <summary>
        /// 当前选中节点的原始对象（PortNode / DeviceNode / ControlNode / null），
        /// 按 Control → Device → Port 的优先级返回。
        /// </summary>
        public object SelectedNode
        {
            get
            {
                // Deepest selection wins: a selected control hides its device and port from
                // SelectedNode, even though those fields stay set.
                if (_selectedControl != null) return _selectedControl;
                if (_selectedDevice != null)  return _selectedDevice;
                return _selectedPort;
            }
        }

        /// <summary>
        /// 选中的端口（基于 Port 聚焦模式）。
        /// </summary>
        public PortNode SelectedPort
        {
            get { return _selectedPort; }
            set
            {
                // The setter keeps going when the port is unchanged but a device or control is
                // still selected. Example: clicking the already-selected port while a device is
                // shown clears the device and control, skips RefreshVisibleDevices because the
                // port list is unchanged, and rebuilds the panel for the port.
                bool changed = Set(ref _selectedPort, value);
                // ⚠️ 即使端口没变，若下级 Device/Control 还被选中也要强制清下去 —
                // 否则下方面板会继续显示旧设备的属性。
                if (!changed && _selectedDevice == null && _selectedControl == null) return;
                // Port 聚焦模式下切换端口直接退出 orphans 模式（两者互斥）
                _showOrphans = false;
                // The backing field is written directly instead of going through ShowOrphans, so
                // this does not re-enter that setter and trigger an extra RefreshVisibleDevices.
                OnPropertyChanged(nameof(ShowOrphans));
                // Clearing the lower levels can raise OnSelectedNodeChanged several times in one
                // click. Each call rebuilds the panel, and the final call below reflects the port.
                SelectedDevice = null;
                SelectedControl = null;
                if (changed) RefreshVisibleDevices();
                OnSelectedNodeChanged();
            }
        }

        public DeviceNode SelectedDevice
        {
            get { return _selectedDevice; }
            set
            {
                // Only the control is cleared; _selectedPort is left alone, and nothing checks
                // that the device belongs to that port.
                if (!Set(ref _selectedDevice, value)) return;
                // 选中设备时清空控件；下级选中时会再通知一次（可接受）
                SelectedControl = null;
                OnSelectedNodeChanged();
            }
        }

        public ControlNode SelectedControl
        {
            get { return _selectedControl; }
            set
            {
                if (!Set(ref _selectedControl, value)) return;
                OnSelectedNodeChanged();
            }
        }

        /// <summary>
        /// Central refresh after any selection change: notifies the derived header properties,
        /// rebuilds the property and custom-field panels, and re-evaluates every
        /// selection-dependent command.
        /// </summary>
        private void OnSelectedNodeChanged()
        {
            OnPropertyChanged(nameof(SelectedNode));
            OnPropertyChanged(nameof(SelectedNodeHeader));
            OnPropertyChanged(nameof(SelectedNodeIcon));
            BuildPropertyGroups();
            RaiseAllCommands();
        }

        public string PortFilter
        {
            get { return _portFilter; }
            set
            {
                // FilteredPorts is recomputed only when the stored filter actually changes.
                if (Set(ref _portFilter, value ?? ""))
                    OnPropertyChanged(nameof(FilteredPorts));
            }
        }

        /// <summary>
        /// "Show Orphans only" 模式：开启时绕过端口聚焦，VisibleDevices 只显示没 Port 或引用不存在 Port 的设备。
        /// 与 SelectedPort 互斥 — 开启时 SelectedPort 被清空。
        /// </summary>
        public bool ShowOrphans
        {
            get { return _showOrphans; }
            set
            {
                // Leaving orphan mode does not restore a port. With SelectedPort already null,
                // RefreshVisibleDevices then leaves the device list empty until a port is picked.
                if (!Set(ref _showOrphans, value)) return;
                if (value)
                {
                    // 进入孤儿视图：取消端口聚焦以免混淆
                    SelectedPort = null;
                    // SelectedPort setter 会把 _showOrphans 清 false，再重新赋值会丢
                    _showOrphans = true;
                    OnPropertyChanged(nameof(ShowOrphans));
                }
                RefreshVisibleDevices();
            }
        }

        /// <summary>
        /// 顶部"当前选中"小标题：Port/Device/Control 前缀 + 名字。
        /// </summary>
        public string SelectedNodeHeader
        {
            get
            {
                // Uses the same Control → Device → Port priority as SelectedNode, so the header
                // always names the deepest selected node.
                switch (SelectedNode)
                {
                    case PortNode p:    return $"Port · {p.Name}";
                    case DeviceNode d:  return $"Device · {d.Name}";
                    case ControlNode c: return $"Control · {c.Name}";
                    default:            return "(nothing selected)";
                }
            }
        }

        /// <summary>Segoe MDL2 Assets 图标码点（FontFamily Segoe MDL2 Assets）。
        /// Port / Device / Control 对应常用 icon；无选中返回空字符串。</summary>
        public string SelectedNodeIcon
        {
            get
            {
                switch (SelectedNode)
                {
                    case PortNode _:    return "\uE839"; // PluggedIn
                    case DeviceNode _:  return "\uE950"; // MapPin
                    case ControlNode _: return "\uE945"; // Toggle
                    default:            return "";
                }
            }
        }

        /// <summary>孤儿设备数量 —— 显示在"Show Orphans"左侧。</summary>
        public int OrphanCount => Document.OrphanDevices().Count();

        #endregion

        #region 按钮命令

        public RelayCommand SaveCommand { get; }
        public RelayCommand SaveAsCommand { get; }

        // Port 层命令
        public RelayCommand NewPortCommand { get; }
        public RelayCommand DeletePortCommand { get; }
        public RelayCommand CopyPortCommand { get; }
        public RelayCommand PastePortCommand { get; }

        // Device 层命令
        public RelayCommand NewDeviceCommand { get; }

        // Control 层命令
        public RelayCommand NewControlCommand { get; }

        // Device/Control 通用命令（Delete/Copy/Paste 根据 SelectedNode 类型自动分诊）
        public RelayCommand DeleteDeviceOrControlCommand { get; }
        public RelayCommand CopyDeviceOrControlCommand { get; }
        public RelayCommand PasteDeviceOrControlCommand { get; }

        // Custom Properties（Port / Device / Control 统一）
        /// <summary>新增一个自定义字段到当前选中节点（根据 SelectedNode 类型分发）。</summary>
        public RelayCommand AddCustomFieldCommand { get; }

        #endregion

        /// <summary>
        /// Order matters here: the commands must exist before the final SelectedPort assignment,
        /// because that setter ends in RaiseAllCommands, and before Document.PropertyChanged is
        /// hooked, because that handler touches SaveCommand.
        /// </summary>
        public ConfigFileViewModel(ConfigDocument doc)
        {
            Document = doc ?? throw new ArgumentNullException(nameof(doc));
            // Port and device collection changes keep FilteredPorts, OrphanCount, the visible
            // device list and the fallback port selection current without any explicit refresh
            // calls.
            Document.Ports.CollectionChanged += OnPortsChanged;
            Document.AllDevices.CollectionChanged += OnDevicesChanged;

            // 初始化 System Info 组（动态按 schema 生成，仅需建一次）
            BuildSystemGroups();

            // Enabled only once the document has a path. OnDocumentPropertyChanged re-evaluates it
            // when FilePath changes, since RaiseAllCommands does not include it.
            SaveCommand        = new RelayCommand(DoSave,        () => !string.IsNullOrEmpty(Document.FilePath));
            // Save As only raises RequestSaveAs. The actual write happens in SaveAsPath, which
            // receives the chosen path.
            SaveAsCommand      = new RelayCommand(() => RequestSaveAs?.Invoke(), null);
            NewPortCommand     = new RelayCommand(DoNewPort,     null);
            DeletePortCommand  = new RelayCommand(DoDeletePort,  () => _selectedPort != null);
            CopyPortCommand    = new RelayCommand(DoCopyPort,    () => _selectedPort != null);
            // Clipboard-dependent commands are not re-evaluated by the clipboard itself, so the
            // copy methods call RaiseCanExecuteChanged right after filling _clipboard.
            PastePortCommand   = new RelayCommand(DoPastePort,   () => _clipboard is PortClipboard);
            NewDeviceCommand            = new RelayCommand(DoNewDevice,            () => _selectedPort    != null);
            NewControlCommand           = new RelayCommand(DoNewControl,           () => _selectedDevice  != null);
            DeleteDeviceOrControlCommand= new RelayCommand(DoDeleteDeviceOrControl,() => _selectedControl != null || _selectedDevice != null);
            CopyDeviceOrControlCommand  = new RelayCommand(DoCopyDeviceOrControl,  () => _selectedControl != null || _selectedDevice != null);
            // A device paste needs a target port and a control paste needs a target device;
            // otherwise the button stays disabled.
            PasteDeviceOrControlCommand = new RelayCommand(DoPasteDeviceOrControl, () =>
                (_clipboard is DeviceClipboard && _selectedPort   != null) ||
                (_clipboard is ControlClipboard && _selectedDevice != null));
            // Enabled whenever any node is selected, since custom fields exist on all three node
            // types.
            AddCustomFieldCommand       = new RelayCommand(DoAddCustomField,       () => SelectedNode != null);

            Document.PropertyChanged += OnDocumentPropertyChanged;
            // Reload 后刷新 System 组各行的显示值。
            Document.Reloaded += OnDocumentReloaded;

            // 构建初始状态
            if (Document.Ports.Count > 0)
                SelectedPort = Document.Ports[0];
        }

        /// <summary>
        /// Reload keeps the same System schema, so the existing rows are only told to re-read their
        /// values through their getters.
        /// </summary>
        private void OnDocumentReloaded()
        {
            // 无需重建 SystemGroups（列表项数量未变，只需刷新值）：
            // 各 PropertyRowVM 根据 Document.System.Fields 实时读值，
            // 调用 NotifyValueChanged 让 UI 重新计算。
            foreach (var group in SystemGroups)
                foreach (var row in group.Rows)
                    row.NotifyValueChanged();
        }

        /// <summary>
        /// Title and Save availability depend only on IsDirty and FilePath, so other property names
        /// are ignored.
        /// </summary>
        private void OnDocumentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ConfigDocument.IsDirty) ||
                e.PropertyName == nameof(ConfigDocument.FilePath))
            {
                OnPropertyChanged(nameof(Title));
                SaveCommand.RaiseCanExecuteChanged();
            }
        }

        #region Title（显示带星号的文件名）

        public string Title
        {
            get
            {
                // Example: a clean document at "dir\a.lab" shows "a.lab"; once dirty it shows "●
                // a.lab". With no path it shows "(no file)".
                string name = string.IsNullOrEmpty(Document.FilePath)
                    ? "(no file)"
                    : Path.GetFileName(Document.FilePath);
                return (Document.IsDirty ? "● " : "") + name;
            }
        }

        #endregion

        #region Orphans 联动

        /// <summary>
        /// 对外：切换到"只看孤儿"视图（Port 选中清空）。
        /// </summary>
        public void SelectOrphansView()
        {
            // Goes through the ShowOrphans setter, which also clears the port selection.
            ShowOrphans = true;
        }

        /// <summary>
        /// Runs on every add, remove or move in Ports, including the Move calls made by
        /// ReorderPort.
        /// </summary>
        private void OnPortsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(FilteredPorts));
            OnPropertyChanged(nameof(OrphanCount));
            RefreshVisibleDevices();

            // 当前未选中端口或选中的端口已被删除时，自动选中第一个端口
            if (_selectedPort == null || !Document.Ports.Contains(_selectedPort))
            {
                if (Document.Ports.Count > 0) SelectedPort = Document.Ports[0];
            }
        }

        /// <summary>
        /// Device adds, removes and moves can change both which devices are orphans and what the
        /// selected port shows.
        /// </summary>
        private void OnDevicesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(OrphanCount));
            RefreshVisibleDevices();
        }

        /// <summary>
        /// Public so other code can force a refresh after changing a device's port reference. With
        /// orphan mode off and no port selected, the list ends up empty.
        /// </summary>
        public void RefreshVisibleDevices()
        {
            // 合并 Port-Detail 视图与 Orphans 视图：
            //   ShowOrphans=true  → 只显示孤儿设备
            //   ShowOrphans=false → 显示所选端口下属设备（需要 SelectedPort 非空）
            VisibleDevices.Clear();
            if (_showOrphans)
            {
                foreach (var d in Document.OrphanDevices()) VisibleDevices.Add(d);
            }
            else if (_selectedPort != null)
            {
                foreach (var d in Document.DevicesForPort(_selectedPort.Name)) VisibleDevices.Add(d);
            }
            OnPropertyChanged(nameof(OrphanCount));
        }

        #endregion

        #region Command state

        /// <summary>
        /// Save and Save As are excluded because their availability does not depend on selection or
        /// clipboard.
        /// </summary>
        private void RaiseAllCommands()
        {
            DeletePortCommand.RaiseCanExecuteChanged();
            CopyPortCommand.RaiseCanExecuteChanged();
            PastePortCommand.RaiseCanExecuteChanged();
            NewDeviceCommand.RaiseCanExecuteChanged();
            NewControlCommand.RaiseCanExecuteChanged();
            DeleteDeviceOrControlCommand.RaiseCanExecuteChanged();
            CopyDeviceOrControlCommand.RaiseCanExecuteChanged();
            PasteDeviceOrControlCommand.RaiseCanExecuteChanged();
            AddCustomFieldCommand.RaiseCanExecuteChanged();
        }

        #endregion

        #region 重命名 / 拖拽重归属

        /// <summary>TreeView 右键菜单"重命名"调用。name 为新名字；返回 true=成功。</summary>
        public bool RenamePort(PortNode port, string newName)
        {
            // A blank name fails silently with false. Reusing the current name counts as success
            // without touching anything.
            if (port == null || string.IsNullOrWhiteSpace(newName)) return false;
            if (port.Name == newName) return true;
            // Uniqueness uses ordinal, case-sensitive ==, so "Com1" and "COM1" are treated as
            // different names.
            if (Document.Ports.Any(p => !ReferenceEquals(p, port) && p.Name == newName))
            {
                ShowError?.Invoke("A port with this name already exists.");
                return false;
            }
            port.Name = newName;
            // 名字变化后让 FilteredPorts 重新过滤
            OnPropertyChanged(nameof(FilteredPorts));
            return true;
        }

        /// <summary>TreeView 右键菜单"重命名"调用。</summary>
        public bool RenameDevice(DeviceNode dev, string newName)
        {
            // Device names are checked for uniqueness across the whole document, not per port.
            if (dev == null || string.IsNullOrWhiteSpace(newName)) return false;
            if (dev.Name == newName) return true;
            if (Document.AllDevices.Any(d => !ReferenceEquals(d, dev) && d.Name == newName))
            {
                ShowError?.Invoke("A device with this name already exists.");
                return false;
            }
            dev.Name = newName;
            return true;
        }

        /// <summary>TreeView 右键菜单"重命名"调用。</summary>
        public bool RenameControl(ControlNode ctrl, string newName)
        {
            // A control without a parent cannot be renamed. Names only have to be unique among its
            // siblings in the same device.
            if (ctrl == null || ctrl.Parent == null || string.IsNullOrWhiteSpace(newName)) return false;
            if (ctrl.Name == newName) return true;
            if (ctrl.Parent.Controls.Any(c => !ReferenceEquals(c, ctrl) && c.Name == newName))
            {
                ShowError?.Invoke("A control with this name already exists.");
                return false;
            }
            ctrl.Name = newName;
            return true;
        }

        /// <summary>
        /// 拖拽 Device 到另一个端口 → 改 Device.PortRef。
        /// </summary>
        public void MoveDeviceToPort(DeviceNode dev, PortNode targetPort)
        {
            if (dev == null || targetPort == null) return;
            // Dropping a device onto the port it already uses is a no-op. The comparison is
            // ordinal and case-sensitive.
            if (string.Equals(dev.PrimaryPortName, targetPort.Name, StringComparison.Ordinal)) return;
            // The move only rewrites the port reference; the device stays where it is in
            // AllDevices.
            dev.PortRef = targetPort.Name;
            RefreshVisibleDevices();
        }

        /// <summary>
        /// 拖拽 Control 到另一个 Device → 把 Control 移动过去。
        /// Control 没有"引用关系"，物理地从旧 Device.Controls 挪到新 Device.Controls。
        /// </summary>
        public void MoveControlToDevice(ControlNode ctrl, DeviceNode targetDevice)
        {
            // A drop onto the control's own device is ignored. Otherwise the control is detached,
            // appended to the end of the target's Controls, and its Parent is re-pointed after
            // both collections are updated.
            if (ctrl == null || targetDevice == null || ReferenceEquals(ctrl.Parent, targetDevice)) return;
            ctrl.Parent.Controls.Remove(ctrl);
            targetDevice.Controls.Add(ctrl);
            ctrl.Parent = targetDevice;
            Document.MarkDirty();
        }

        /// <summary>拖拽排序 Port：把 src 放到 anchor 之前/之后。
        /// 移动 Ports 集合 + 重建受影响的 Device 分组（因为 Port 集合和 Device 集合没关联索引）。</summary>
        public void ReorderPort(PortNode src, PortNode anchor, bool insertAfter)
        {
            if (src == null || anchor == null || ReferenceEquals(src, anchor)) return;
            int si = Document.Ports.IndexOf(src);
            int ai = Document.Ports.IndexOf(anchor);
            if (si < 0 || ai < 0) return;
            // Target index as seen after src has been taken out. Example: Ports [A,B,C,D], drop A
            // after C: ai=2 gives target 3, then si=0<3 lowers it to 2, and Move(0,2) yields
            // [B,C,A,D]. Dropping A before C gives 2→1, yielding [B,A,C,D].
            int targetIndex = insertAfter ? ai + 1 : ai;
            if (si < targetIndex) targetIndex--; // 删除 src 后索引前移
            // Dropping a port next to itself, for example B after A in [A,B], computes target 1 ==
            // si and does nothing.
            if (targetIndex == si) return;
            Document.Ports.Move(si, targetIndex);
            // Ports 顺序变化后，重建 Device 分组：同一 Port 下的 Device 保持组内 Port 顺序，
            // Port 顺序本身由 ObservableCollection 的 Move → TreeView 自动刷新
            RegroupDevicesByPortOrder();
            Document.MarkDirty();
        }

        /// <summary>让 AllDevices 按 Ports 的顺序分组：同 Port 的设备相邻，Port 顺序即当前 Ports 顺序。
        /// 孤儿设备（Port 为空或引用不存在）排在组尾。原地 Move 保留元素引用，不影响 Selected 状态。</summary>
        private void RegroupDevicesByPortOrder()
        {
            // Maps each port name to its position. Ports.Count is used as the rank for devices
            // with no port or an unknown port, so orphans sort after every real port.
            var portOrder = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < Document.Ports.Count; i++) portOrder[Document.Ports[i].Name] = i;
            int orphanRank = Document.Ports.Count;

            // A stable sort by port rank, then by original position, so devices under the same
            // port keep their relative order. Example: ports [P2,P1] and devices [d1→P1, d2→P2,
            // d3→none, d4→P1] sort to [d2,d1,d4,d3].
            var ordered = Document.AllDevices
                .Select((dev, idx) => new
                {
                    Dev = dev,
                    Group = !string.IsNullOrEmpty(dev.PrimaryPortName) && portOrder.TryGetValue(dev.PrimaryPortName, out var rank) ? rank : orphanRank,
                    Idx = idx
                })
                .OrderBy(x => x.Group).ThenBy(x => x.Idx)
                .Select(x => x.Dev).ToList();

            // 原地 Move（而非 Clear+Add），保留元素引用 —— 避免 WPF 重建 TreeViewItem，
            // 导致 SelectedItem 状态跟着元素走，而不是撞见新创建的临时 TreeViewItem
            for (int i = 0; i < ordered.Count; i++)
            {
                int currIdx = Document.AllDevices.IndexOf(ordered[i]);
                if (currIdx != i) Document.AllDevices.Move(currIdx, i);
            }
            RefreshVisibleDevices();
        }

        /// <summary>拖拽排序 Device（限同 Port）：把 src 放到 anchor 之前/之后。</summary>
        public void ReorderDevice(DeviceNode src, DeviceNode anchor, bool insertAfter)
        {
            if (src == null || anchor == null || ReferenceEquals(src, anchor)) return;
            // Reordering is allowed only within one port, compared ordinally. The indices still
            // count over all of AllDevices, so src and anchor may have devices of other ports
            // between them.
            if (!string.Equals(src.PrimaryPortName, anchor.PrimaryPortName, StringComparison.Ordinal)) return;
            int si = Document.AllDevices.IndexOf(src);
            int ai = Document.AllDevices.IndexOf(anchor);
            if (si < 0 || ai < 0) return;
            // Same index arithmetic as ReorderPort: insertAfter points past the anchor, and the
            // target shifts down by one when src sits before it.
            int targetIndex = insertAfter ? ai + 1 : ai;
            if (si < targetIndex) targetIndex--;
            if (targetIndex == si) return;
            Document.AllDevices.Move(si, targetIndex);
            // 只改 AllDevices 顺序，未引入新的 Parent 关系，必须重建可视展开
            RefreshVisibleDevices();
            Document.MarkDirty();
        }

        /// <summary>拖拽排序 Control（限同 Device）：在父 Device.Controls 内 Move。</summary>
        public void ReorderControl(ControlNode src, ControlNode anchor, bool insertAfter)
        {
            if (src == null || anchor == null || ReferenceEquals(src, anchor)) return;
            // Both controls must share a non-null parent; a drag between devices goes through
            // MoveControlToDevice instead.
            if (!ReferenceEquals(src.Parent, anchor.Parent) || src.Parent == null) return;
            var coll = src.Parent.Controls;
            int si = coll.IndexOf(src);
            int ai = coll.IndexOf(anchor);
            if (si < 0 || ai < 0) return;
            int targetIndex = insertAfter ? ai + 1 : ai;
            if (si < targetIndex) targetIndex--;
            if (targetIndex == si) return;
            coll.Move(si, targetIndex);
            Document.MarkDirty();
        }

        #endregion

        #region 保存流程

        /// <summary>
        /// async void because it is a command handler. Every step sits inside one try, so any
        /// failure surfaces as a "Save failed:" message.
        /// </summary>
        private async void DoSave()
        {
            try
            {
                // 试用限制：全局数据文件数已达上限时先确认
                if (await TrialLimitProbe.IsBlockedAsync().ConfigureAwait(true))
                {
                    // If ConfirmTrialOverLimit is unassigned, the null-conditional yields null,
                    // which is not true, so the save is abandoned. A missing confirmer blocks
                    // saving rather than allowing it.
                    if (ConfirmTrialOverLimit?.Invoke(CoreLocalizer.Get("Str_Wel_Err_TrialWorkspaceLimit")) != true)
                        return;
                }

                // 保存前校验 Workspace 是否与其他人冲突（不允许选择冲突名）
                string wsErr = await EnsureWorkspaceNameAvailableAsync().ConfigureAwait(true);
                if (wsErr != null) { ShowError?.Invoke(wsErr); return; }

                // 保存前为未设置 PyDriver 的设备填入默认驱动模板路径
                EnsureDriverDefaults();

                // 当前文件为 XML 时提示用户是否另存为 .lab。
                if (IsXmlPath(Document.FilePath) && ConfirmUpgradeXmlToLab != null)
                {
                    // Example: "cfg.xml" becomes "cfg.lab" in the same folder. With no
                    // ConfirmUpgradeXmlToLab assigned, the .xml is saved without a prompt.
                    string labPath = Path.ChangeExtension(Document.FilePath, ".lab");
                    bool? upgrade = ConfirmUpgradeXmlToLab(labPath);
                    if (upgrade == null) return; // 取消

                    // true saves to the .lab path and returns, so the plain Save below is skipped.
                    // false falls through to save the .xml unchanged.
                    if (upgrade == true)
                    {
                        Document.SaveAs(labPath);
                        ShowInfo?.Invoke(BuildSavedMessage(labPath));
                        PushYouRenConfigsAsync(); // fire-and-forget
                        return;
                    }
                    // upgrade == false：仍存 .xml，按原 XML 行为继续
                }

                // Reached for non-XML files and for XML files kept as XML. Each successful save
                // path ends by pushing gateway changes.
                Document.Save();
                ShowInfo?.Invoke(BuildSavedMessage(Document.FilePath));
                PushYouRenConfigsAsync(); // fire-and-forget
            }
            catch (Exception ex) { ShowError?.Invoke("Save failed: " + ex.Message); }
        }

        /// <summary>
        /// 保存前检查 Workspace 名是否已被占用。可用时返回 null；
        /// 被占用时在 Workspace 行标出错误并返回保存失败提示。
        /// </summary>
        private async System.Threading.Tasks.Task<string> EnsureWorkspaceNameAvailableAsync()
        {
            // Returns null, meaning the save may go on, in four cases: the name is blank, it
            // matches the name at load time (case-insensitive), the probe throws, or the probe
            // returns an empty result. Only a non-empty probe result blocks the save.
            string current = "";
            if (Document?.System?.Fields != null && Document.System.Fields.TryGetValue("Workspace", out var ws))
                current = (ws ?? "").Trim();
            if (string.IsNullOrEmpty(current)) return null;
            // 和加载时一样的名字 → 无需网络调用
            if (string.Equals(current, _systemWorkspaceOriginal, StringComparison.OrdinalIgnoreCase)) return null;

            string probeResult;
            try
            {
                probeResult = await WorkspaceNameProbe.CheckAsync(current).ConfigureAwait(false);
            }
            catch { probeResult = null; }

            if (string.IsNullOrEmpty(probeResult)) return null;

            var row = _systemWorkspaceRow;
            // Also marks the Workspace row, so the user sees which field caused the blocked save.
            if (row != null)
                row.ErrorMessage = CoreLocalizer.Format("Str_Cfg_Err_WsTakenFmt", current);
            return CoreLocalizer.Format("Str_Cfg_Err_WsTakenSaveFmt", current);
        }

        /// <summary>字段 IP 为 YouRen 设备时，逐个推送串口配置到网关。fire-and-forget，避免阻塞 UI。</summary>
        private async System.Threading.Tasks.Task PushYouRenConfigsAsync()
        {
            // 只推送有修改（IsGatewayPushDirty）的 YouRen 端口，按 Fields["IP"] 分组，
            // 每个网关写完全部串口后发送一次保存并重启。

            // === 1. 按目标 IP 分组待推送的 YouRen 端口 ===
            var targets = new Dictionary<string, List<PortNode>>(StringComparer.OrdinalIgnoreCase);
            var missingIp         = new List<string>();
            var missingGatewayPort= new List<string>();
            var skippedClean      = new List<string>();
            int youRenPortCount   = 0;
            var portsWithSerialMode = new List<string>(); // 记录用户设置了 Serial Mode 的端口（仅 UI 展示用）

            foreach (var p in Document.Ports)
            {
                // Only ports whose Type is YouRenPort, case-insensitive, are considered for a
                // push.
                if (!string.Equals(p.Type, "YouRenPort", StringComparison.OrdinalIgnoreCase)) continue;
                youRenPortCount++;

                // Ports missing an IP or a GatewayPort are skipped before anything else, so they
                // are neither pushed nor listed in the Serial Mode warning.
                if (!p.Fields.TryGetValue("IP", out var ip) || string.IsNullOrWhiteSpace(ip))        { missingIp.Add(p.Name); continue; }
                if (!p.Fields.TryGetValue("GatewayPort", out var gp) || string.IsNullOrWhiteSpace(gp)){ missingGatewayPort.Add(p.Name); continue; }

                // 记录 Serial Mode（实际无法通过 AT 协议设置，仅在保存提示中告知用户）
                if (p.Fields.TryGetValue("SerialMode", out var serialMode) &&
                    !string.IsNullOrWhiteSpace(serialMode))
                {
                    portsWithSerialMode.Add($"{ip} 串口{gp} → {serialMode}");
                }

                // 增量推送：只推 dirty ports。干净的 port 不重写（避免给用户的网关刷无谓 EEPROM 写入）
                if (!p.IsGatewayPushDirty)
                {
                    skippedClean.Add($"{p.Name} ({ip})");
                    continue;
                }

                // Buckets share an IP case-insensitively, so each gateway receives a single pass
                // and a single save-and-reboot, however many of its serial ports changed.
                if (!targets.TryGetValue(ip, out var bucket))
                    targets[ip] = bucket = new List<PortNode>();
                bucket.Add(p);
            }

            // With nothing dirty the method ends silently, and no skipped-port note is shown.
            if (targets.Count == 0) return; // 没有要推的（用户改的不是 YouRen 端口，或没有 dirty 项）

            // === 2. 每个网关推送一次 ===
            int okCount = 0, failCount = 0;
            var failedLogs = new List<string>(); // 累积所有失败的诊断日志

            foreach (var kv in targets)
            {
                string ip = kv.Key;
                var written = new List<PortNode>();
                var diag = new System.Text.StringBuilder();
                diag.AppendLine($"── 网关 {ip} ──");
                // Every helper call writes into one per-gateway diagnostic buffer. The lock guards
                // appends in case the helper logs from another thread.
                YouRenGatewayHelper.AtLog log = line =>
                {
                    lock (diag) diag.AppendLine($"[{DateTime.Now:HH:mm:ss.fff}] {line}");
                };

                try
                {
                    foreach (var p in kv.Value)
                    {
                        p.Fields.TryGetValue("GatewayPort", out var gpVal);
                        // A missing, non-numeric or below-1 GatewayPort falls back to serial port
                        // 1. Example: "0" and "abc" both become 1.
                        if (!int.TryParse(gpVal, out int gp) || gp < 1) gp = 1;

                        // Missing or unparsable values fall back to 9600 baud, 8 data bits, stop
                        // bits "One" and parity "None", and flow control is always "NFC". Example:
                        // BaudRate "115200", Parity "Even", no StopBits gives 115200,8,1,EVEN,NFC.
                        var uart = new YouRenGatewayHelper.UartConfig
                        {
                            BaudRate = int.TryParse(p.Fields.TryGetValue("BaudRate", out var baudText) ? baudText : "9600", out int baud) ? baud : 9600,
                            DataBits = int.TryParse(p.Fields.TryGetValue("DataBits", out var dataBitsText) ? dataBitsText : "8",   out int dataBits) ? dataBits : 8,
                            StopBits = StopBitsToAt(p.Fields.TryGetValue("StopBits", out var stopBits) ? stopBits : "One"),
                            Parity   = ParityToAt  (p.Fields.TryGetValue("Parity",   out var parity) ? parity : "None"),
                            FlowCtrl = "NFC",
                        };
                        log($"端口 {gp}: AT+UART{gp}={uart.BaudRate},{uart.DataBits},{uart.StopBits},{uart.Parity},{uart.FlowCtrl}");
                        // Only ports whose write reports success are collected; the others stay
                        // dirty and are retried on the next save.
                        if (await YouRenGatewayHelper.SetUartAsync(ip, gp, uart, log))
                        {
                            written.Add(p);
                        }
                        else
                        {
                            log($"端口 {gp}: AT+UART 写入失败");
                        }
                    }
                    // Save-and-reboot runs only after at least one write succeeded. Then only the
                    // written ports get a new baseline, so a partial write still counts the
                    // gateway as a failure and keeps its log.
                    if (written.Count > 0)
                    {
                        log("发送 AT+Z 保存并重启");
                        await YouRenGatewayHelper.SaveAndRebootAsync(ip, log);
                        // 推送成功后把写入成功的 port 的当前值记为新的基线（视为干净）；写入失败的 port 仍待推送。
                        foreach (var p in written)
                            p.CaptureGatewayPushBaseline();
                        if (written.Count == kv.Value.Count) okCount++;
                        else { failCount++; failedLogs.Add(diag.ToString()); }
                    }
                    else
                    {
                        failCount++;
                        failedLogs.Add(diag.ToString());
                    }
                }
                catch (Exception ex)
                {
                    // An exception stops the remaining ports of this gateway only; the loop moves
                    // on to the next gateway. Each gateway adds to exactly one of okCount and
                    // failCount.
                    log("异常: " + ex.GetType().Name + ": " + ex.Message);
                    failCount++;
                    failedLogs.Add(diag.ToString());
                }
            }

            // === 3. 反馈 ===
            string serialWarning = portsWithSerialMode.Count > 0
                ? "\n\n⚠️ Serial Mode 未推送（AT 协议不支持）。" +
                  "请访问各网关 Web 设置页面手动选择 RS232/485/422：\n  " +
                  string.Join("\n  ", portsWithSerialMode)
                : "";

            string skipNote = skippedClean.Count > 0
                ? $"\n\n（跳过 {skippedClean.Count} 个未修改的 port：{string.Join(", ", skippedClean)}）"
                : "";

            // All gateways ok gives an info message. A mix gives an error listing the failed logs.
            // Only failures gives an error with network hints. The skipped and Serial Mode notes
            // are appended only when something was pushed successfully.
            if (okCount > 0 && failCount == 0)
                ShowInfo?.Invoke(
                    $"已推送 {okCount} 个网关的串口参数并触发重启。" + skipNote + serialWarning);
            else if (okCount > 0 && failCount > 0)
                ShowError?.Invoke(
                    $"推送网关配置：{okCount} 成功 / {failCount} 失败。" + skipNote + serialWarning +
                    "\n\n失败诊断日志:\n" + string.Join("\n", failedLogs));
            else if (failCount > 0)
                ShowError?.Invoke(
                    "网关配置推送失败，请检查网络（UDP 48899 / 防火墙 / 设备端 AT+SEARCH）。\n\n诊断日志:\n" +
                    string.Join("\n", failedLogs));
        }

        /// <summary>
        /// A case-insensitive suffix test, so "A.XML" counts as XML. A null or empty path never
        /// does.
        /// </summary>
        private static bool IsXmlPath(string path) =>
            !string.IsNullOrEmpty(path) && path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);

        private void EnsureDriverDefaults()
        {
            // A missing or whitespace PyDriver is replaced with the absolute template path.
            // Existing values are kept, and the Driver field is not inferred here.
            if (Document?.AllDevices == null) return;
            string driverPath = DefaultDriverTemplatePath;
            foreach (var dev in Document.AllDevices)
            {
                if (dev == null) continue;
                if (!dev.Fields.TryGetValue("PyDriver", out var pyDriver) || string.IsNullOrWhiteSpace(pyDriver))
                    dev.Fields["PyDriver"] = driverPath;
            }
        }

        /// <summary>
        /// Follows the same trial, workspace and driver steps as DoSave. The given path is used as
        /// is, with no .xml to .lab prompt.
        /// </summary>
        public async System.Threading.Tasks.Task SaveAsPath(string path)
        {
            try
            {
                // 试用限制：全局数据文件数已达上限时先确认
                if (await TrialLimitProbe.IsBlockedAsync().ConfigureAwait(true))
                {
                    if (ConfirmTrialOverLimit?.Invoke(CoreLocalizer.Get("Str_Wel_Err_TrialWorkspaceLimit")) != true)
                        return;
                }

                // 保存前校验 Workspace 是否与其他人冲突
                string wsErr = await EnsureWorkspaceNameAvailableAsync().ConfigureAwait(true);
                if (wsErr != null) { ShowError?.Invoke(wsErr); return; }

                EnsureDriverDefaults();
                Document.SaveAs(path);
                ShowInfo?.Invoke(BuildSavedMessage(path));
                PushYouRenConfigsAsync();
            }
            catch (Exception ex) { ShowError?.Invoke("Save failed: " + ex.Message); }
        }

        /// <summary>
        /// Example: 3 written and 0 skipped gives "Saved: p  (driver metadata: 3 written)". 0
        /// written and 2 skipped gives "(driver metadata: 0 written, 2 skipped)". The note is
        /// omitted when both counts are 0.
        /// </summary>
        private string BuildSavedMessage(string path)
        {
            string msg = "Saved: " + path;
            if (Document.LastDriverSyncWritten > 0 || Document.LastDriverSyncSkipped > 0)
                msg += $"  (driver metadata: {Document.LastDriverSyncWritten} written"
                     + (Document.LastDriverSyncSkipped > 0 ? $", {Document.LastDriverSyncSkipped} skipped" : "")
                     + ")";
            return msg;
        }

        #endregion

        #region Port / Device / Control 增删改复（设备管理层）

        private void DoNewPort()
        {
            // Type is written first, then the TcpPort defaults. Adding the port raises
            // OnPortsChanged before the explicit selection below.
            string name = Document.UniquePortName("NewPort");
            var port = new PortNode(Document, name);
            // Type 先设再应用其他字段默认值，让 FieldSchema.GetPortDefaults 按 Type 给出初始值
            port.Fields["Type"] = "TcpPort";
            foreach (var kv in FieldSchema.GetPortDefaults("TcpPort"))
                port.Fields[kv.Key] = kv.Value;
            Document.Ports.Add(port);
            Document.MarkDirty();
            SelectedPort = port;
        }

        private void DoDeletePort()
        {
            if (_selectedPort == null) return;
            var port = _selectedPort;
            // Related devices are listed before anything is removed, so the dialog can show their
            // count.
            var relatedDevices = Document.DevicesForPort(port.Name).ToList();
            string msg = relatedDevices.Count > 0
                ? $"Delete port '{port.Name}' and its {relatedDevices.Count} associated device(s)?"
                : $"Delete port '{port.Name}'?";
            // Only an explicit false cancels. When ConfirmDelete is unassigned the delete goes
            // ahead, unlike the trial confirmer, whose absence cancels.
            if (ConfirmDelete?.Invoke(msg) == false) return;

            // 级联删除：把该 Port 下所有 Device（及其 Control）一起删，
            // 否则会留下没 Port 可指回去的孤儿数据
            foreach (var d in relatedDevices)
                Document.AllDevices.Remove(d);
            Document.Ports.Remove(port);
            Document.MarkDirty();
            SelectedPort = Document.Ports.FirstOrDefault();
        }

        private void DoCopyPort()
        {
            if (_selectedPort == null) return;
            // Only a reference is stored, so copying does not snapshot the port.
            _clipboard = new PortClipboard(_selectedPort);
            PastePortCommand.RaiseCanExecuteChanged();
            PasteDeviceOrControlCommand.RaiseCanExecuteChanged();
        }

        private void DoPastePort()
        {
            if (!(_clipboard is PortClipboard pc)) return;
            var src = pc.Source;

            // The copy's name is derived from the source's name, and its Fields and custom fields
            // are copied item by item. Devices under the source port are not copied.
            string name = Document.UniquePortName(src.Name);
            var copy = new PortNode(Document, name);
            foreach (var kv in src.Fields) copy.Fields[kv.Key] = kv.Value;
            foreach (var cf in src.CustomFields) copy.CustomFields.Add(new CustomFieldItem(cf.Key, cf.Value));

            Document.Ports.Add(copy);
            Document.MarkDirty();
            SelectedPort = copy;
        }

        private void DoNewDevice()
        {
            if (_selectedPort == null) return;
            // Fields are written directly instead of through the row setter. The PyDriver side
            // effects, such as Driver inference and metadata import, therefore do not run for a
            // new device.
            string name = Document.UniqueDeviceName("NewDevice");
            var dev = new DeviceNode(Document, name);
            dev.Fields["Enable"] = "true";
            // Links the device to the current port by name, which is how DevicesForPort finds it.
            dev.Fields["Port"]   = _selectedPort.Name;
            dev.Fields["Type"]   = "IOGeneral";
            dev.Fields["Class"]  = NoneSentinel;
            dev.Fields["PyDriver"]= DefaultDriverTemplatePath;
            dev.Fields["Group"]  = NoneSentinel;
            Document.AllDevices.Add(dev);
            Document.MarkDirty();
            RefreshVisibleDevices();
            SelectedDevice = dev;
        }

        private void DoNewControl()
        {
            if (_selectedDevice == null) return;
            // The control name only needs to be unique inside the selected device.
            string name = ConfigDocument.UniqueControlName(_selectedDevice, "new");
            var ctrl = new ControlNode(_selectedDevice, name);
            ctrl.Fields["Method"] = "W/R";
            ctrl.Fields["Expression"] = "0";
            _selectedDevice.Controls.Add(ctrl);
            Document.MarkDirty();
            SelectedControl = ctrl;
        }

        private void DoDeleteDeviceOrControl()
        {
            // A selected control is deleted in preference to its device.
            if (_selectedControl != null)
            {
                var ctrl = _selectedControl;
                if (ConfirmDelete?.Invoke($"Delete control '{ctrl.Name}' from '{ctrl.Parent?.Name}'?") == false) return;
                ctrl.Parent?.Controls.Remove(ctrl);
                SelectedControl = null;
                Document.MarkDirty();
            }
            else if (_selectedDevice != null)
            {
                var dev = _selectedDevice;
                // The dialog counts the device's controls because they are removed with it.
                if (ConfirmDelete?.Invoke($"Delete device '{dev.Name}' and its {dev.Controls.Count} control(s)?") == false) return;
                Document.AllDevices.Remove(dev);
                SelectedDevice = null;
                Document.MarkDirty();
                RefreshVisibleDevices();
            }
        }

        private void DoCopyDeviceOrControl()
        {
            // A selected control is copied in preference to its device; with neither selected the
            // clipboard keeps its old content.
            if (_selectedControl != null) _clipboard = new ControlClipboard(_selectedControl);
            else if (_selectedDevice != null) _clipboard = new DeviceClipboard(_selectedDevice);
            PasteDeviceOrControlCommand.RaiseCanExecuteChanged();
        }

        private void DoPasteDeviceOrControl()
        {
            // The device branch is tried first. The copy is re-pointed to the currently selected
            // port, so pasting while another port is selected places the copy under that port.
            if (_clipboard is DeviceClipboard dc && _selectedPort != null)
            {
                string name = Document.UniqueDeviceName(dc.Source.Name);
                var copy = new DeviceNode(Document, name);
                foreach (var kv in dc.Source.Fields) copy.Fields[kv.Key] = kv.Value;
                foreach (var cf in dc.Source.CustomFields) copy.CustomFields.Add(new CustomFieldItem(cf.Key, cf.Value));
                copy.Fields["Port"] = _selectedPort.Name;

                // Controls are rebuilt under the copy with their original names, which are already
                // unique because they came from one device.
                foreach (var src in dc.Source.Controls)
                {
                    var newCtrl = new ControlNode(copy, src.Name);
                    foreach (var kv in src.Fields) newCtrl.Fields[kv.Key] = kv.Value;
                    foreach (var cf in src.CustomFields) newCtrl.CustomFields.Add(new CustomFieldItem(cf.Key, cf.Value));
                    copy.Controls.Add(newCtrl);
                }

                Document.AllDevices.Add(copy);
                Document.MarkDirty();
                RefreshVisibleDevices();
                SelectedDevice = copy;
            }
            else if (_clipboard is ControlClipboard cc && _selectedDevice != null)
            {
                // The control is pasted into the currently selected device, which may differ from
                // the source's device, with a name made unique there.
                string name = ConfigDocument.UniqueControlName(_selectedDevice, cc.Source.Name);
                var copy = new ControlNode(_selectedDevice, name);
                foreach (var kv in cc.Source.Fields) copy.Fields[kv.Key] = kv.Value;
                foreach (var cf in cc.Source.CustomFields) copy.CustomFields.Add(new CustomFieldItem(cf.Key, cf.Value));
                _selectedDevice.Controls.Add(copy);
                Document.MarkDirty();
                SelectedControl = copy;
            }
        }

        /// <summary>
        /// Separate wrapper types let the `is` checks tell which kind of node is on the clipboard.
        /// </summary>
        private class PortClipboard { public PortNode   Source; public PortClipboard(PortNode p)       { Source = p; } }
        private class DeviceClipboard { public DeviceNode Source; public DeviceClipboard(DeviceNode d)   { Source = d; } }
        private class ControlClipboard { public ControlNode Source; public ControlClipboard(ControlNode c){ Source = c; } }

        #region Custom fields (Port / Device / Control 统一实现)

        /// <summary>Add 按钮：根据当前 SelectedNode 类型（Port/Device/Control）把新自定义字段追加到对应的节点集合。</summary>
        private void DoAddCustomField()
        {
            if (SelectedNode == null) return;
            // The same instance is added to the node and to CurrentCustomFields, so edits made
            // through the panel land directly in the node's collection.
            var fresh = new CustomFieldItem("new_field", "");
            switch (SelectedNode)
            {
                case PortNode    p: p.CustomFields.Add(fresh); break;
                case DeviceNode  d: d.CustomFields.Add(fresh); break;
                case ControlNode c: c.CustomFields.Add(fresh); break;
                default: return;
            }
            CurrentCustomFields.Add(fresh);
            Document.MarkDirty();
        }

        /// <summary>Remove 按钮：从当前节点的自定义字段集合里移除。</summary>
        public void RemoveCustomField(CustomFieldItem cf)
        {
            // Removal targets the selected node only. An item that belongs to another node is not
            // found, and nothing changes.
            if (cf == null || SelectedNode == null) return;
            bool removed = false;
            switch (SelectedNode)
            {
                case PortNode    p: removed = p.CustomFields.Remove(cf); break;
                case DeviceNode  d: removed = d.CustomFields.Remove(cf); break;
                case ControlNode c: removed = c.CustomFields.Remove(cf); break;
            }
            if (!removed) return;
            CurrentCustomFields.Remove(cf);
            Document.MarkDirty();
        }

        #endregion

        #endregion

        #region 属性组构建

        private void BuildPropertyGroups()
        {
            // Old rows are discarded, so their scan-cache handlers are detached before new rows
            // subscribe again.
            PropertyGroups.Clear();
            // 旧 IP 行随属性组一起丢弃：退订它们的扫描缓存事件。
            UnsubscribeScanCache();
            CurrentCustomFields.Clear();

            var node = SelectedNode;
            // With nothing selected the panel and custom fields stay empty.
            if (node == null) return;

            List<FieldSpec> specs;
            Func<string, string> getter;
            Action<string, string> setter;
            ObservableCollection<CustomFieldItem> customFields;

            switch (node)
            {
                case PortNode port:
                    specs = FieldSchema.GetPortFields(port.Type);
                    getter = key => port.Fields.TryGetValue(key, out var v) ? v : "";
                    // Each node type gets a getter returning "" for missing keys and a setter that
                    // writes the value and marks the document dirty, plus type-specific side
                    // effects.
                    setter = (key, value) =>
                    {
                        port.Fields[key] = value;
                        Document.MarkDirty();
                        // Changing the port Type fills in defaults only for keys that are missing
                        // or empty, so values the user already typed survive. The panel is then
                        // rebuilt, because the field list depends on Type.
                        if (string.Equals(key, "Type", StringComparison.OrdinalIgnoreCase))
                        {
                            foreach (var kv in FieldSchema.GetPortDefaults(value))
                            {
                                if (!port.Fields.TryGetValue(kv.Key, out var cur) || string.IsNullOrEmpty(cur))
                                    port.Fields[kv.Key] = kv.Value;
                            }
                            BuildPropertyGroups();
                        }
                    };
                    customFields = port.CustomFields;
                    break;

                case DeviceNode dev:
                    specs = FieldSchema.GetDeviceFields();
                    getter = key => dev.Fields.TryGetValue(key, out var v) ? v : "";
                    setter = (key, value) =>
                    {
                        dev.Fields[key] = value;
                        Document.MarkDirty();
                        // A changed Port can move the device out of or into the visible list. A
                        // changed PyDriver triggers Driver inference and metadata import.
                        if (string.Equals(key, "Port", StringComparison.OrdinalIgnoreCase))
                            RefreshVisibleDevices();
                        if (string.Equals(key, "PyDriver", StringComparison.OrdinalIgnoreCase))
                            OnPyDriverChanged(dev, value);
                    };
                    customFields = dev.CustomFields;
                    break;

                case ControlNode ctrl:
                    specs = FieldSchema.GetControlFields();
                    getter = key => ctrl.Fields.TryGetValue(key, out var v) ? v : "";
                    setter = (key, value) =>
                    {
                        ctrl.Fields[key] = value;
                        Document.MarkDirty();
                        // Method "W" defaults the parent device's Group, and "R" its Class, to the
                        // none placeholder if unset, after trimming and case-insensitively.
                        // Example: "W/R" matches neither and changes nothing.
                        if (string.Equals(key, "Method", StringComparison.OrdinalIgnoreCase)
                            && ctrl.Parent != null)
                        {
                            string method = (value ?? "").Trim();
                            if (method.Equals("W", StringComparison.OrdinalIgnoreCase))
                                ApplyDefaultIfUnset(ctrl.Parent, "Group", NoneSentinel);
                            else if (method.Equals("R", StringComparison.OrdinalIgnoreCase))
                                ApplyDefaultIfUnset(ctrl.Parent, "Class", NoneSentinel);
                        }
                    };
                    customFields = ctrl.CustomFields;
                    break;

                default:
                    return;
            }

            // Groups appear in the order their name first occurs in the specs, and rows follow
            // spec order inside each group.
            var groupMap = new Dictionary<string, PropertyGroupVM>(StringComparer.Ordinal);
            foreach (var spec in specs)
            {
                if (!groupMap.TryGetValue(spec.Group, out var groupVM))
                {
                    groupVM = new PropertyGroupVM(spec.Group);
                    groupMap[spec.Group] = groupVM;
                    PropertyGroups.Add(groupVM);
                }
                var row = new PropertyRowVM(spec, () => getter(spec.Key), v => setter(spec.Key, v));
                // Gateway IP wiring applies only to ports; for other nodes the cast is null and
                // WireGatewayIpRow returns at once.
                if (spec.Kind == FieldKind.GatewayIp) WireGatewayIpRow(row, node as PortNode);
                // YouRen 端口：用户改「串口」后从网关读取该串口的真实参数并回填到 GUI。
                var youRenPort = node as PortNode;
                if (youRenPort != null
                    && string.Equals(youRenPort.Type, "YouRenPort", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(spec.Key, "GatewayPort", StringComparison.OrdinalIgnoreCase))
                {
                    row.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName != nameof(PropertyRowVM.Value)) return;
                        // ApplyGatewayModelToPort sets this flag while re-notifying the
                        // GatewayPort row, so its own refresh does not trigger a gateway read.
                        if (_suppressPortRefresh) return;
                        _ = RefreshPortFromGatewayAsync(youRenPort);
                    };
                }
                if (spec.Kind == FieldKind.Driver) WireDriverRow(row);
                // The ClientName row of a LabElfPort gets the workspace list, loaded
                // asynchronously. Every other dynamic combo gets values already used by devices.
                if (spec.Kind == FieldKind.DynamicCombo)
                {
                    var port = node as PortNode;
                    if (port != null
                        && string.Equals(port.Type, "LabElfPort", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(spec.Key, "ClientName", StringComparison.OrdinalIgnoreCase))
                        _ = WireWorkspaceComboRowAsync(row);
                    else
                        WireDynamicComboRow(row, spec.Key);
                }
                groupVM.Rows.Add(row);
            }

            // YouRen 端口：如果 Fields["IP"] 已有值且已知其型号，立即同步 GatewayPort/SerialMode
            // 选项数量以匹配该型号。
            if (node is PortNode savedYouRen
                && string.Equals(savedYouRen.Type, "YouRenPort", StringComparison.OrdinalIgnoreCase)
                && savedYouRen.Fields.TryGetValue("IP", out var savedIp)
                && !string.IsNullOrWhiteSpace(savedIp)
                && _discoveredModels.TryGetValue(savedIp, out var savedModel))
            {
                // Restores the model-specific GatewayPort and SerialMode options when this session
                // already learned the model for the saved IP.
                ApplyGatewayModelToPort(savedYouRen, savedModel);
            }

            foreach (var cf in customFields) CurrentCustomFields.Add(cf);
        }

        /// <summary>
        /// 绑定 YouRen Port 的 IP 行：动态选项 + Scan 按钮 + GatewayPort 级联 + Change IP 按钮。
        /// </summary>
        private void WireGatewayIpRow(PropertyRowVM row, PortNode port)
        {
            if (port == null) return;

            // ── 订阅缓存更新 ──
            // 扫描缓存每次刷新都会触发事件，自动同步本 Port 的 DynamicOptions。
            void reload()
            {
                // Refills the options from the shared scan cache and records each known model. The
                // same function runs now and on every cache update.
                var cached = YouRenGatewayHelper.GetCachedGateways();
                row.DynamicOptions.Clear();
                foreach (var gw in cached)
                {
                    if (string.IsNullOrWhiteSpace(gw.IP)) continue;
                    row.DynamicOptions.Add(gw.IP);
                    if (!string.IsNullOrWhiteSpace(gw.Model))
                        _discoveredModels[gw.IP] = gw.Model;
                }
            }
            reload(); // 先用当前缓存填充一次

            Action handler = reload;
            YouRenGatewayHelper.ScanCacheUpdated += handler;
            _scanCacheHandlers.Add(handler);

            // ── Scan 按钮命令 ──
            // 扫描用户指定 IP（为空则默认 192.168.0.7）。
            row.ScanCommand = new RelayCommand(async () =>
            {
                // IsScanning is reset in finally, so the row leaves its busy state even when
                // discovery throws.
                row.IsScanning = true;
                try
                {
                    string userIp = row.Value;
                    // A blank IP row falls back to a fixed default address for the scan.
                    if (string.IsNullOrWhiteSpace(userIp)) userIp = "192.168.0.7";
                    var gateways = await YouRenGatewayHelper
                        .DiscoverAsync(3000, userIp)
                        .ConfigureAwait(true);
                    // 把结果合并到 _discoveredModels（无论 DynamicOptions 是否已经包含）
                    foreach (var gw in gateways)
                        if (!string.IsNullOrWhiteSpace(gw.IP))
                            _discoveredModels[gw.IP] = gw.Model ?? "";
                    string currentIp = row.Value;
                    // No gateway found gives a hint. If the current IP matches a discovered one,
                    // its model is applied and its settings are read. Otherwise the user is asked
                    // to pick an IP from the list.
                    if (gateways.Count == 0)
                    {
                        ShowInfo?.Invoke("未发现有人网关，请确认网关已通电并接入网络。");
                    }
                    else if (!string.IsNullOrWhiteSpace(currentIp)
                             && _discoveredModels.TryGetValue(currentIp, out var curModel))
                    {
                        // 当前 IP 与扫到的某台匹配 → 同步端口数量
                        ApplyGatewayModelToPort(port, curModel);
                        // 自动从网关读取一份真实串口参数（不写盘）
                        _ = RefreshPortFromGatewayAsync(port);
                        // Serial Mode 无 AT 命令无法自动读取，提示用户用浏览器访问 Web 设置页面
                        ShowInfo?.Invoke(
                            $"发现 {gateways.Count} 个网关。当前 {currentIp} = {curModel}。\n\n⚠️ Serial Mode（RS232/485/422）AT 协议不支持设置，请在浏览器打开 http://{currentIp} 进入网关 Web 设置页面手动配置。");
                    }
                    else
                    {
                        ShowInfo?.Invoke(
                            $"发现 {gateways.Count} 个网关，请从 IP 下拉选择目标网关。");
                    }
                }
                catch (Exception ex)
                {
                    ShowError?.Invoke("扫描失败: " + ex.Message);
                }
                finally
                {
                    row.IsScanning = false;
                }
            }, null);

            // ── IP 选择变化 → 同步 GatewayPort 数量 ──
            row.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != nameof(PropertyRowVM.Value)) return;
                string newIp = row.Value;
                if (string.IsNullOrWhiteSpace(newIp)) return;
                string modelForPort = _discoveredModels.TryGetValue(newIp, out var m)
                    ? m : "";
                ApplyGatewayModelToPort(port, modelForPort);
                // 用户选了新 IP 也刷新当前端口的真实串口参数
                _ = RefreshPortFromGatewayAsync(port);
            };

            // ── Change IP 按钮命令 ──
            row.ChangeIpCommand = new RelayCommand(() =>
            {
                string currentIP = row.Value;
                // The view supplies the new IP through the callback. A blank or unchanged entry is
                // ignored.
                RequestNewGatewayIP?.Invoke(currentIP, async newIP =>
                {
                    if (string.IsNullOrWhiteSpace(newIP) || newIP == currentIP) return;
                    // "admin" is used only when the key is missing; a stored empty string is
                    // passed on as is.
                    string user = port.Fields.TryGetValue("Username", out var u) ? u : "admin";
                    string pass = port.Fields.TryGetValue("Password", out var p) ? p : "admin";
                    try
                    {
                        bool ok = await YouRenGatewayHelper
                            .ChangeGatewayIPAsync(currentIP, newIP, user, pass);
                        if (ok)
                        {
                            // Setting the row value goes through the IP change handler above,
                            // which re-applies the model and reads settings from the new address.
                            row.Value = newIP;  // 自动更新 IP 行
                            ShowInfo?.Invoke("网关 IP 已修改为 " + newIP + "，设备将重启。");
                        }
                        else
                        {
                            ShowError?.Invoke("修改网关 IP 失败，请检查网络连接。");
                        }
                    }
                    catch (Exception ex)
                    {
                        ShowError?.Invoke("修改 IP 失败: " + ex.Message);
                    }
                });
            }, null);
        }

        /// <summary>
        /// 按网关型号同步 GatewayPort（端口数）与 SerialMode（可选项）的选项数量。
        /// 已选的 SerialMode / GatewayPort 若超出新范围会自动重置为该型号的合法首项。
        /// </summary>
        private void ApplyGatewayModelToPort(PortNode port, string model)
        {
            if (port == null) return;

            // Example: a model reporting 4 ports yields GatewayPort options ["1","2","3","4"].
            int portCount = YouRenGatewayHelper.PortCountFromModel(model);
            var newPortOpts = new string[portCount];
            for (int i = 0; i < portCount; i++)
                newPortOpts[i] = (i + 1).ToString();

            var newModeOpts = YouRenGatewayHelper.AvailableSerialModes(model);

            // SerialMode 已选项若不在新选项里，自动重置为首项
            bool modeStillValid = Array.Exists(newModeOpts,
                m => string.Equals(m, port.Fields.TryGetValue("SerialMode", out var curMode) ? curMode : "", StringComparison.OrdinalIgnoreCase));
            if (!modeStillValid)
            {
                port.Fields["SerialMode"] = newModeOpts[0];
                Document.MarkDirty();
            }

            // GatewayPort 已选值若超出端口数，重置为 1
            if (port.Fields.TryGetValue("GatewayPort", out var curGw)
                && int.TryParse(curGw, out int curGwN)
                && curGwN > portCount)
            {
                port.Fields["GatewayPort"] = "1";
                Document.MarkDirty();
            }

            // 只有当前选中该 port 时才更新属性面板上的下拉选项。
            if (!ReferenceEquals(_selectedPort, port)) return;

            var gwRow   = FindRow("GatewayPort");
            var modeRow = FindRow("SerialMode");

            gwRow?.SetComboOptions(newPortOpts);
            modeRow?.SetComboOptions(newModeOpts);

            // The flag is cleared in finally, so an exception cannot leave gateway reads
            // permanently suppressed.
            _suppressPortRefresh = true;
            try
            {
                gwRow?.NotifyValueChanged();
                modeRow?.NotifyValueChanged();
            }
            finally { _suppressPortRefresh = false; }
        }

        /// <summary>
        /// Returns the first row whose key matches case-insensitively, or null when the current
        /// node has no such field.
        /// </summary>
        private PropertyRowVM FindRow(string fieldKey)
        {
            foreach (var g in PropertyGroups)
                foreach (var r in g.Rows)
                    if (string.Equals(r.Spec.Key, fieldKey, StringComparison.OrdinalIgnoreCase))
                        return r;
            return null;
        }

        /// <summary>
        /// 从网关读取该 port 的 UART 串口参数（BaudRate/DataBits/StopBits/Parity）和 TCP 监听端口（Port），
        /// 回填到 port.Fields 并刷新 UI（下次"保存"才落盘）。失败时不抛异常、不清空原值。
        /// </summary>
        public async System.Threading.Tasks.Task RefreshPortFromGatewayAsync(PortNode port)
        {
            if (port == null) return;
            // Without an IP nothing is queried. A bad GatewayPort falls back to serial port 1, as
            // in the push.
            if (!port.Fields.TryGetValue("IP", out var ip) || string.IsNullOrWhiteSpace(ip)) return;
            port.Fields.TryGetValue("GatewayPort", out var gpVal);
            if (!int.TryParse(gpVal, out int gp) || gp < 1) gp = 1;

            var diag = new System.Text.StringBuilder();
            YouRenGatewayHelper.AtLog log = line =>
            {
                lock (diag) diag.AppendLine($"[{DateTime.Now:HH:mm:ss.fff}] {line}");
            };
            try
            {
                // UART settings and the TCP listening port are queried one after the other. Each
                // result is applied on its own when present and marks the document dirty.
                var uart    = await YouRenGatewayHelper.QueryUartAsync(ip, gp, log);

                int? socketPort = await YouRenGatewayHelper.QuerySocketPortAsync(ip, gp, log);

                if (uart != null)
                {
                    port.Fields["BaudRate"] = uart.BaudRate.ToString();
                    port.Fields["DataBits"] = uart.DataBits.ToString();
                    port.Fields["StopBits"] = StopBitsFromAt(uart.StopBits);
                    port.Fields["Parity"]   = ParityFromAt  (uart.Parity);
                    Document.MarkDirty();
                }
                if (socketPort.HasValue)
                {
                    port.Fields["Port"] = socketPort.Value.ToString();
                    Document.MarkDirty();
                }

                // Four outcomes: neither answer gives an error with the log, UART only gives an
                // error about the socket, socket only gives an info about the UART, and both give
                // no message.
                if (uart == null && !socketPort.HasValue)
                {
                    ShowError?.Invoke(
                        $"从网关 {ip} 读取串口 {gp} 参数失败（网关未响应，检查网络连接 / 防火墙 / UDP 48899 是否被屏蔽 / 设备端 AT+SEARCH 是否启用）。\n\n诊断日志:\n" + diag.ToString());
                }
                else if (uart == null)
                {
                    ShowInfo?.Invoke(
                        $"网关 {ip} 串口 {gp}：TCP 监听端口已更新为 {socketPort.Value}，发送链路正常；" +
                        "但 UART 参数（波特率/校验位等）查询超时未同步，可重选一次串口号重试，或在 UI 中手动填入。");
                }
                else if (!socketPort.HasValue)
                {
                    ShowError?.Invoke(
                        $"网关 {ip} 串口 {gp}：UART 参数已同步，但 TCP 监听端口查询失败" +
                        "（Socket A 可能未配置为 TCPS）。请打开 http://" + ip + " 在 Web 设置页确认 Socket A 工作模式为 TCP Server。\n\n诊断日志:\n" + diag.ToString());
                }

                // 只在仍是当前选中 port 时才刷新 UI — 用户可能已切走
                if (ReferenceEquals(_selectedPort, port))
                {
                    FindRow("BaudRate")?.NotifyValueChanged();
                    FindRow("DataBits")?.NotifyValueChanged();
                    FindRow("StopBits")?.NotifyValueChanged();
                    FindRow("Parity")?.NotifyValueChanged();
                }
            }
            catch (Exception ex)
            {
                ShowError?.Invoke("读取网关串口参数失败: " + ex.Message);
            }
        }

        /// <summary>
        /// AT 响应的 stop bits（"1"/"2"）→ UI 枚举（"One"/"Two"）。</summary>
        private static string StopBitsFromAt(string atVal)
        {
            // Only "2" maps to "Two"; anything else, for example "1" or "1.5", maps to "One".
            if (string.IsNullOrEmpty(atVal)) return "One";
            return atVal.Trim() == "2" ? "Two" : "One";
        }

        /// <summary>StopBits 枚举（"One"/"Two"）→ AT 命令可接受的 "1"/"2"。</summary>
        private static string StopBitsToAt(string uiVal)
        {
            // The reverse mapping: only "Two", case-insensitive, becomes "2", and every other
            // value becomes "1".
            if (string.Equals(uiVal, "Two", StringComparison.OrdinalIgnoreCase)) return "2";
            return "1";
        }

        /// <summary>AT 响应的 Parity（大小写不限）→ UI 枚举（"None"/"Odd"/"Even"/"Mark"/"Space"）。</summary>
        private static string ParityFromAt(string atVal)
        {
            if (string.IsNullOrEmpty(atVal)) return "None";
            // Case-insensitive. Unknown tokens fall back to "None".
            switch (atVal.Trim().ToUpperInvariant())
            {
                case "ODD":   return "Odd";
                case "EVEN":  return "Even";
                case "MARK":  return "Mark";
                case "SPACE": return "Space";
                default:      return "None";
            }
        }

        /// <summary>Parity 枚举（"None"/"Odd"/...）→ AT 命令可接受的大写 token。</summary>
        private static string ParityToAt(string uiVal)
        {
            // The value is not checked against a list. Example: "Odd" becomes "ODD", which
            // ParityFromAt maps back to "Odd".
            if (string.IsNullOrEmpty(uiVal)) return "NONE";
            return uiVal.Trim().ToUpperInvariant();
        }

        #endregion

        #region System Info 组（WorkPlace / FieldSchema 驱动）

        /// <summary>"Workspace" row 的原始值（打开时记录，用于判断是否需要校验名字冲突）。</summary>
        private string _systemWorkspaceOriginal = "";

        /// <summary>
        /// 为 System.Fields 动态构建属性行。
        /// 每个字段绑定到 Document.System.Fields；分组依据 FieldSchema.GetSystemFields() 规格。
        /// </summary>
        private void BuildSystemGroups()
        {
            SystemGroups.Clear();
            // The Workspace value at construction is the reference for skipping both the debounced
            // probe and the pre-save probe.
            _systemWorkspaceOriginal = Document?.System?.Fields != null &&
                Document.System.Fields.TryGetValue("Workspace", out var wsOrig) ? wsOrig : "";

            var specs = FieldSchema.GetSystemFields();
            var groupMap = new Dictionary<string, PropertyGroupVM>(StringComparer.Ordinal);
            foreach (var spec in specs)
            {
                if (!groupMap.TryGetValue(spec.Group, out var groupVM))
                {
                    groupVM = new PropertyGroupVM(spec.Group);
                    groupMap[spec.Group] = groupVM;
                    SystemGroups.Add(groupVM);
                }
                // 闭包捕获 key（避免 foreach 变量末端问题）
                var specCopy = spec;
                // Unlike node rows, System values are written through Document.System.Set rather
                // than straight into the dictionary.
                var row = new PropertyRowVM(specCopy
                    , () => Document.System.Fields.TryGetValue(specCopy.Key, out var v) ? v : ""
                    , v => Document.System.Set(specCopy.Key, v));
                groupVM.Rows.Add(row);

                // 记录 "Workspace" row 引用，供 debounce + 保存前 pre-check 使用
                if (specCopy.Key == "Workspace")
                {
                    // Kept so the debounced check and the pre-save check can both set this row's
                    // error text.
                    _systemWorkspaceRow = row;
                    row.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(PropertyRowVM.Value))
                            ScheduleSystemWorkspaceValidation(row.Value);
                    };
                }
            }
        }

        /// <summary>
        /// 输入停顿 250ms 后对 proposed Workspace 跑 WorkspaceNameProbe；
        /// 新输入会取消尚未完成的上一次校验。
        /// </summary>
        private void ScheduleSystemWorkspaceValidation(string proposedName)
        {
            // Cancelling the previous source makes an in-flight validation quit at its delay or at
            // its cancellation check.
            _systemWorkspaceValidateCts?.Cancel();
            var cts = new System.Threading.CancellationTokenSource();
            _systemWorkspaceValidateCts = cts;
            _ = ValidateSystemWorkspaceAsync(proposedName, cts.Token);
        }

        private async System.Threading.Tasks.Task ValidateSystemWorkspaceAsync(
            string proposedName, System.Threading.CancellationToken ct)
        {
            var row = _systemWorkspaceRow;
            if (row == null) return;

            // 错误消息需在 UI 线程更新，先记下当前同步上下文。
            var uiCtx = System.Threading.SynchronizationContext.Current;

            // Blank names and names equal to the loaded one clear the error immediately, without
            // waiting or probing.
            if (string.IsNullOrWhiteSpace(proposedName))
            {
                ClearError();
                return;
            }
            // 和加载时一样的名字 → 无需网络调用
            if (string.Equals(proposedName, _systemWorkspaceOriginal, StringComparison.OrdinalIgnoreCase))
            {
                ClearError();
                return;
            }

            try
            {
                // Debounce trace: typing "ab" and then "abc" within 250 ms cancels the first
                // delay, so only "abc" is probed.
                await System.Threading.Tasks.Task.Delay(250, ct).ConfigureAwait(false);
            }
            catch (System.Threading.Tasks.TaskCanceledException) { return; }

            string msg;
            try
            {
                msg = await WorkspaceNameProbe.CheckAsync(proposedName).ConfigureAwait(false);
            }
            catch { return; }

            // The probe does not take the token, so cancellation is checked again before a stale
            // result could overwrite a newer one.
            if (ct.IsCancellationRequested) return;

            if (!string.IsNullOrEmpty(msg))
                SetError(CoreLocalizer.Format("Str_Cfg_Err_WsTakenFmt", proposedName));
            else
                ClearError();

            // Both helpers post to the captured context when there is one, and otherwise write
            // directly.
            void ClearError()
            {
                if (uiCtx != null)
                    uiCtx.Post(_ => row.ErrorMessage = "", null);
                else
                    row.ErrorMessage = "";
            }

            void SetError(string message)
            {
                if (uiCtx != null)
                    uiCtx.Post(_ => row.ErrorMessage = message, null);
                else
                    row.ErrorMessage = message;
            }
        }

        #endregion

        #region Driver / PyDriver

        /// <summary>将 PyDriver 的路径映射为 DLL 类型标记。</summary>
        private static string InferDriverClassFromPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // Maps only .py, .lua and .cs, case-insensitively. Any other extension returns null,
            // and the caller then leaves Driver unchanged.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".py":  return "PyDriver37x64";
                case ".lua": return "LuaDriver";
                case ".cs":  return "CSharpDriver";
                default:     return null;
            }
        }

        /// <summary>字段为空或为"无"时填入默认值（保留用户已有设置）。</summary>
        private static void ApplyDefaultIfUnset(DeviceNode dev, string fieldKey, string defaultValue)
        {
            // A field counts as set only if it is non-blank and, after trimming, is not the none
            // placeholder.
            if (dev.Fields.TryGetValue(fieldKey, out var cur)
                && !string.IsNullOrWhiteSpace(cur)
                && cur.Trim() != NoneSentinel)
                return;
            dev.Fields[fieldKey] = defaultValue;
        }

        /// <summary>驱动样板路径（程序目录下 PyDrivers/template.py）。</summary>
        private static string DefaultDriverTemplatePath
        {
            get
            {
                // Resolved against the application base directory on every access.
                return Path.Combine(AppContext.BaseDirectory, "PyDrivers", "template.py");
            }
        }

        /// <summary>
        /// 为 DynamicCombo 行填充下拉选项：扫描所有设备中 fieldKey 字段的已用值
        /// （distinct + "无"兜底）。用户仍可手动输入新值写入字段。
        /// </summary>
        private void WireDynamicComboRow(PropertyRowVM row, string fieldKey)
        {
            row.DynamicOptions.Clear();
            row.DynamicOptions.Add(NoneSentinel);
            // Seeded with the placeholder so it is listed once and first. Example: device values
            // "b", "A", "B" give options [placeholder, "A", "b"], because the first-seen casing is
            // kept and the sort ignores case.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { NoneSentinel };
            foreach (var dev in Document.AllDevices)
            {
                if (!dev.Fields.TryGetValue(fieldKey, out var v) || string.IsNullOrWhiteSpace(v)) continue;
                seen.Add(v);
            }
            foreach (var v in seen.Where(s => s != NoneSentinel).OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
                row.DynamicOptions.Add(v);
            // An empty row shows the placeholder instead of a blank value.
            if (string.IsNullOrWhiteSpace(row.Value))
                row.Value = NoneSentinel;
        }

        /// <summary>
        /// 异步拉取其他工作空间名，填入 row.DynamicOptions 下拉。
        /// </summary>
        private async System.Threading.Tasks.Task WireWorkspaceComboRowAsync(PropertyRowVM row)
        {
            // Captured before the await so the options are filled on the calling context.
            var uiCtx = System.Threading.SynchronizationContext.Current;
            row.DynamicOptions.Clear();
            var currentWs = Document?.System?.Fields != null && Document.System.Fields.TryGetValue("Workspace", out var ws) ? ws : "";
            List<string> list;
            try
            {
                list = await WorkspaceDirectory.GetOthersAsync(currentWs);
            }
            catch (Exception ex) { ShowInfo?.Invoke("Workspace list fetch failed: " + ex.Message); return; }

            void fill()
            {
                foreach (var w in list) row.DynamicOptions.Add(w);
                if (list.Count == 0)
                    ShowInfo?.Invoke("No other workspaces found under current GroupKey (24h activity window).");
            }

            // fill runs directly when the continuation is already back on the captured context;
            // otherwise it is posted there.
            if (uiCtx != null && uiCtx != System.Threading.SynchronizationContext.Current)
                uiCtx.Post(_ => fill(), null);
            else
                fill();
        }

        /// <summary>
        /// 为 Driver 字段行填充下拉选项：扫描全局文档中所有已有 PyDriver 路径的文件名，
        /// 去重后按名称排序显示。
        /// </summary>
        private void WireDriverRow(PropertyRowVM row)
        {
            row.DriverOptions.Clear();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<DriverOption>();
            foreach (var dev in Document.AllDevices)
            {
                if (!dev.Fields.TryGetValue("PyDriver", out var p) || string.IsNullOrWhiteSpace(p)) continue;
                var fileName = Path.GetFileName(p);
                if (string.IsNullOrEmpty(fileName)) continue;
                // Options are deduplicated by file name, case-insensitively; the first device's
                // full path wins. Example: "x\a.py" and "y\a.py" give one option "a.py" pointing
                // to "x\a.py".
                if (seen.Add(fileName))
                    list.Add(new DriverOption { Display = fileName, FullPath = p });
            }
            foreach (var o in list.OrderBy(o => o.Display, StringComparer.OrdinalIgnoreCase))
                row.DriverOptions.Add(o);
        }

        private void OnPyDriverChanged(DeviceNode dev, string newPath)
        {
            // Driver（驱动类型）由 PyDriver 路径的扩展名推导。
            var inferredClass = InferDriverClassFromPath(newPath);
            // Driver is overwritten only when the extension is recognised.
            if (inferredClass != null)
                dev.Fields["Driver"] = inferredClass;

            var (propAdded, ctrlAdded) = DriverMetadata.TryApplyFromFile(newPath, dev);
            // Nothing is refreshed or reported when the driver file adds no new properties or
            // controls.
            if (propAdded == 0 && ctrlAdded == 0) return;
            // 如果当前设备就是正在编辑的设备，立刻刷新 UI 让新属性/控件可见
            if (ReferenceEquals(SelectedNode, dev))
            {
                CurrentCustomFields.Clear();
                foreach (var cf in dev.CustomFields) CurrentCustomFields.Add(cf);
                foreach (var g in PropertyGroups)
                    foreach (var r in g.Rows)
                        r.NotifyValueChanged();
            }
            ShowInfo?.Invoke(
                $"已从驱动文件导入 {propAdded} 个属性、{ctrlAdded} 个控件（已存在的同名项保持不变）。");
        }

        #endregion

        #region IDisposable（取消事件订阅）
        /// <summary>
        /// Only the scan-cache subscriptions need releasing; the document's event subscriptions are
        /// left in place.
        /// </summary>
        public void Dispose() => UnsubscribeScanCache();

        private void UnsubscribeScanCache()
        {
            // Each removal is wrapped in try so one failing handler does not stop the rest from
            // being removed, and the list is cleared afterwards.
            foreach (var h in _scanCacheHandlers)
                try { YouRenGatewayHelper.ScanCacheUpdated -= h; } catch { }
            _scanCacheHandlers.Clear();
        }
        #endregion
    }
}
