/*
 * Holds the view-model data for one chat message: its role, text, status, attachments, proposal,
 * questions and actions. Two action cards depend on the Actions list: a gateway scan with its
 * results and selection, and a pick of a target client. The Enabled properties are computed from
 * busy flags, used flags and the selection. Only the two selection setters raise PropertyChanged;
 * for other changes, callers must call Raise.
 */
using Microsoft.Win32;
using M_Cloud;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DalvaNiaWPF.Views
{
    public class ChatMessageVM : INotifyPropertyChanged
    {
        private GatewayOptionVM _selectedGateway;
        public ObservableCollection<string> AttachmentLabels { get; } = new ObservableCollection<string>();
        public string Role { get; set; }
        public string Text { get; set; }

        public string Status { get; set; }

        public AIProposal Proposal { get; set; }
        public bool Applied { get; set; }
        public string AppliedState { get; set; }
        public ObservableCollection<string> Questions { get; } = new ObservableCollection<string>();
        public ObservableCollection<AIAction> Actions { get; } = new ObservableCollection<AIAction>();

        // proposal 相关 UI 可见性
        public bool ProposalHasConfig => Proposal != null && !string.IsNullOrEmpty(Proposal.Configuration);
        public bool ProposalHasRecipe => Proposal != null && Proposal.Recipe != null;

        // 请求扫描网关 卡
        public bool HasScanGatewayAction
        {
            get
            {
                // The action type is matched without regard to case, and any one match shows the
                // card; an empty Actions list hides it.
                foreach (var a in Actions)
                    if (string.Equals(a.Type, "scan_youren_gateway", StringComparison.OrdinalIgnoreCase))
                        return true;
                return false;
            }
        }

        // 扫描网关 流程状态（绑卡片按钮/列表）
        public ObservableCollection<GatewayOptionVM> ScanResults { get; } = new ObservableCollection<GatewayOptionVM>();
        public string ScanStatus { get; set; } = "";
        public GatewayOptionVM SelectedGateway
        {
            get => _selectedGateway;
            set
            {
                // The comparison is by reference, so assigning the same instance raises nothing,
                // while a new instance with equal values still does.
                if (ReferenceEquals(_selectedGateway, value)) return;
                _selectedGateway = value;
                Raise(nameof(SelectedGateway));
                // UseButtonEnabled depends on the selection, so its change is announced together
                // with it.
                Raise(nameof(UseButtonEnabled));
            }
        }
        public bool IsScanning { get; set; }
        public bool ActionUsed { get; set; }
        /// <summary>
        /// IsScanning and ActionUsed announce nothing when set, so callers must Raise these
        /// computed names themselves.
        /// </summary>
        public bool ScanButtonEnabled => !IsScanning && !ActionUsed;
        public bool UseButtonEnabled => !IsScanning && !ActionUsed && SelectedGateway != null;

        // 选标的软件（pick_labelf_client）卡
        public bool HasPickLabElfClientAction
        {
            get
            {
                foreach (var a in Actions)
                    if (string.Equals(a.Type, "pick_labelf_client", StringComparison.OrdinalIgnoreCase))
                        return true;
                return false;
            }
        }
        public ObservableCollection<string> LabElfTargets { get; } = new ObservableCollection<string>();
        private string _selectedLabElfTarget;
        public string SelectedLabElfTarget
        {
            get => _selectedLabElfTarget;
            set
            {
                // The comparison is ordinal and case-sensitive, and null equals null, so clearing
                // an empty selection raises nothing.
                if (string.Equals(_selectedLabElfTarget, value, StringComparison.Ordinal)) return;
                _selectedLabElfTarget = value;
                Raise(nameof(SelectedLabElfTarget));
                Raise(nameof(PickLabElfButtonEnabled));
            }
        }
        public string PickLabElfStatus { get; set; } = "";
        public bool IsLoadingLabElfTargets { get; set; }
        public bool LoadLabElfButtonEnabled => !IsLoadingLabElfTargets && !ActionUsed;
        /// <summary>
        /// A selection of only spaces, such as "  ", keeps the pick button disabled.
        /// </summary>
        public bool PickLabElfButtonEnabled => !IsLoadingLabElfTargets && !ActionUsed && !string.IsNullOrWhiteSpace(SelectedLabElfTarget);

        public event PropertyChangedEventHandler PropertyChanged;
        public void Raise(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    /// <summary>扫描网关候选（IP / 型号 / 端口）。</summary>
    public class GatewayOptionVM
    {
        public string IP { get; set; }
        public string Model { get; set; }
        public int PortCount { get; set; }
        public string DisplayText { get; set; }
    }

    /// <summary>
    /// FileName, Type, MediaType and Base64 are plain fields, so unlike Label they cannot be
    /// targets of WPF data binding.
    /// </summary>
    public class PendingAttachment
    {
        public string Label { get; set; }
        public string FileName;
        public string Type;
        public string MediaType;
        public string Base64;
    }
}
