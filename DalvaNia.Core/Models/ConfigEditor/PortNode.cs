/*
 * Editor model for one communication port. As in DeviceNode, known keys sit in a case-insensitive
 * Fields map and other keys in CustomFields, typed properties read missing keys as "", edits
 * through SetField notify and mark the document dirty, and SetFieldFromXml loads without doing so.
 * Renames are reported to the ConfigDocument with the old and new name. A snapshot taken by
 * CaptureGatewayPushBaseline lets IsGatewayPushDirty tell whether the push fields changed since
 * that call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DalvaNia.Core.ViewModels;

namespace DalvaNia.Core.Models.ConfigEditor
{
    /// <summary>
    /// 통신 포트(&lt;Port name="..."&gt;) 노드.
    /// </summary>
    public class PortNode : ViewModelBase
    {
        /// <summary>
        /// Keys outside this set are loaded into CustomFields.
        /// </summary>
        public static readonly HashSet<string> KnownKeys = new HashSet<string>(
            new[]
            {
                "Type", "Enable", "PortName", "BaudRate", "Parity", "DataBits", "StopBits",
                "IP", "Port", "ReceiveAddress", "RequestMethod", "ReceiveData",
                "GPIBAddress", "ClientName", "User", "Username", "Password",
                "GatewayPort", "SerialMode",
                "Interval_read_min", "Interval_write_min", "Interval_read", "Interval_write"
            },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only these seven keys take part in the push check; edits to Username, Password,
        /// SerialMode or the intervals leave IsGatewayPushDirty unchanged.
        /// </summary>
        private static readonly string[] GatewayPushFields =
            { "Enable", "IP", "GatewayPort", "BaudRate", "DataBits", "StopBits", "Parity" };

        private string _name;
        private ConfigDocument _document;
        /// <summary>
        /// Stays null until CaptureGatewayPushBaseline is first called.
        /// </summary>
        private Dictionary<string, string> _gatewayPushBaseline;

        public PortNode(ConfigDocument doc, string name)
        {
            _document = doc;
            _name = name ?? "";
            Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            CustomFields = new ObservableCollection<CustomFieldItem>();
        }

        /// <summary>파일 로드 후 문서를 뒤늦게 붙일 때 사용.</summary>
        public ConfigDocument Document
        {
            get => _document;
            internal set => _document = value;
        }

        /// <summary>
        /// 포트 이름 - identity. 변경 시 ConfigDocument에 이전 이름과 새 이름을 알린다.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                // The old name is captured before Set overwrites the field; a rename calls
                // OnPortRenamed instead of MarkDirty.
                var oldName = _name;
                if (!Set(ref _name, value))
                    return;
                _document?.OnPortRenamed(this, oldName, value);
            }
        }

        public Dictionary<string, string> Fields { get; }
        public ObservableCollection<CustomFieldItem> CustomFields { get; }

        // ---------- 타이핑된 편의 프로퍼티 ----------
        public string Type
        {
            get => Get("Type");
            set { if (SetField("Type", value)) OnPropertyChanged(nameof(Type)); }
        }

        public bool IsEnabled
        {
            get => string.Equals(Get("Enable"), "true", StringComparison.OrdinalIgnoreCase) || Get("Enable") == "1";
            // SetField raises the key name, "Enable", which differs from the property name, so
            // IsEnabled is raised separately.
            set { if (SetField("Enable", value ? "true" : "false")) OnPropertyChanged(nameof(IsEnabled)); }
        }

        /// <summary>포트 타입에 따라 연결 주소 또는 포트 번호를 한 줄로 요약.</summary>
        public string Summary
        {
            get
            {
                switch (Type)
                {
                    case "SerialPort":
                        var baud = Get("BaudRate");
                        var com = Get("PortName");
                        // Both values give "COM3 · 9600", no baud rate gives "COM3", and with an
                        // empty PortName the Trim strips the leading separator, leaving "9600".
                        return (com + (string.IsNullOrEmpty(baud) ? "" : " · " + baud)).Trim('·', ' ');
                    case "GPIB-USB":
                        return Get("GPIBAddress");
                    case "LabElfPort":
                        return Get("ClientName");
                    case "VirtualPort":
                        return "";
                    default:
                        var ip = Get("IP");
                        var p = Get("Port");
                        if (string.IsNullOrEmpty(ip) && string.IsNullOrEmpty(p)) return "";
                        return string.IsNullOrEmpty(p) ? ip : ip + ":" + p;
                }
            }
        }

        private string Get(string key)
        {
            return Fields.TryGetValue(key, out var v) ? v : "";
        }

        private bool SetField(string key, string value)
        {
            var newValue = value ?? "";
            // The bool result lets the typed setters raise their own notification only when
            // something actually changed.
            if (Fields.TryGetValue(key, out var old) && old == newValue)
                return false;
            Fields[key] = newValue;
            OnPropertyChanged(key);
            // Summary depends on several fields, so it is refreshed after every field edit.
            OnPropertyChanged(nameof(Summary));
            _document?.MarkDirty();
            return true;
        }

        /// <summary>XML 로드 시 사용 - dirty 플래그 없이 필드 설정.</summary>
        public void SetFieldFromXml(string key, string value)
        {
            // GatewayDefaultIP is dropped while loading, so it never reaches Fields or
            // CustomFields.
            if (string.Equals(key, "GatewayDefaultIP", StringComparison.OrdinalIgnoreCase))
                return; // legacy read-only
            if (KnownKeys.Contains(key))
                Fields[key] = value ?? "";
            else
                CustomFields.Add(new CustomFieldItem(key, value ?? ""));
        }

        /// <summary>YouRen 포트의 푸시 전용 필드에 대한 dirty 비교 기준을 기록.</summary>
        public void CaptureGatewayPushBaseline()
        {
            // Replaces any earlier baseline, recording missing keys as "" so that a key still
            // absent later compares equal.
            _gatewayPushBaseline = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in GatewayPushFields)
                _gatewayPushBaseline[key] = Fields.TryGetValue(key, out var v) ? (v ?? "") : "";
        }

        /// <summary>마지막 기준 시점 이후로 푸시 전용 필드 중 무엇이라도 변경됐는지.</summary>
        public bool IsGatewayPushDirty
        {
            get
            {
                if (_gatewayPushBaseline == null) return true; // 기준 없음 - 푸시해야 함
                foreach (var key in GatewayPushFields)
                {
                    var cur = Fields.TryGetValue(key, out var v) ? (v ?? "") : "";
                    var baseV = _gatewayPushBaseline.TryGetValue(key, out var b) ? (b ?? "") : "";
                    // Values are compared ordinally, so "True" against "true" counts as a change
                    // even though key lookup ignores case.
                    if (!string.Equals(cur, baseV, StringComparison.Ordinal))
                        return true;
                }
                return false;
            }
        }
    }
}
