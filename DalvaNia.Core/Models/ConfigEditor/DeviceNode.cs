/*
 * Editor model for one device entry: keys from KnownKeys go into the case-insensitive Fields map,
 * other keys into CustomFields, and data controls into Controls. Typed properties read a missing
 * key as "" and store null as "". Edits through SetField notify and mark the owning ConfigDocument
 * dirty, while SetFieldFromXml fills the node during loading without either; the document may be
 * null and attached later.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DalvaNia.Core.ViewModels;

namespace DalvaNia.Core.Models.ConfigEditor
{
    /// <summary>
    /// 설비(&lt;Device&gt;) 노드 - 한 설비의 설정과 데이터 컨트롤들을 보관.
    /// </summary>
    public class DeviceNode : ViewModelBase
    {
        // 편집기 UI가 항상 표현하는 필드 (의미를 모델에 문서화)
        public static readonly HashSet<string> KnownKeys = new HashSet<string>(
            new[] { "Enable", "Port", "Type", "Class", "Driver", "PyDriver", "Script", "Group" },
            StringComparer.OrdinalIgnoreCase);

        private string _name;
        private ConfigDocument _document;       // dirty 알림을 위한 참조 (XML 직렬화에는 미사용)

        public DeviceNode(ConfigDocument doc, string name)
        {
            _document = doc;
            _name = name ?? "";
            Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Controls = new ObservableCollection<ControlNode>();
            CustomFields = new ObservableCollection<CustomFieldItem>();
        }

        /// <summary>파일 로드 후 문서를 뒤늦게 붙일 때 사용.</summary>
        public ConfigDocument Document
        {
            get => _document;
            internal set => _document = value;
        }

        public string Name
        {
            get => _name;
            set
            {
                // Only a real change marks the document dirty; the null-conditional call lets a
                // node without a document be edited.
                if (Set(ref _name, value))
                    _document?.MarkDirty();
            }
        }

        /// <summary>알려진 모든 필드: 키 -> 값 (원본 XML 표현 유지).</summary>
        public Dictionary<string, string> Fields { get; }

        public ObservableCollection<ControlNode> Controls { get; }

        /// <summary>폼에 없는 사용자 정의 필드.</summary>
        public ObservableCollection<CustomFieldItem> CustomFields { get; }

        // ---------- 타이핑된 편의 프로퍼티 ----------
        public bool IsEnabled
        {
            // Accepts "true" in any letter case or "1" as enabled; any other value, including a
            // missing key, reads as false, and writes always store "true" or "false".
            get => string.Equals(Get("Enable"), "true", StringComparison.OrdinalIgnoreCase) || Get("Enable") == "1";
            set => SetField("Enable", value ? "true" : "false");
        }

        public string PortRef
        {
            get => Get("Port");
            // PrimaryPortName is derived from the same field, so its binding must be told to
            // refresh as well.
            set { SetField("Port", value); OnPropertyChanged(nameof(PrimaryPortName)); }
        }

        /// <summary>'Port' 필드의 첫 번째 포트 이름 - 읽기 루프 기준이 되는 포트.</summary>
        public string PrimaryPortName
        {
            get
            {
                // Port may list several names separated by semicolons: "COM3; COM4" yields "COM3",
                // and a value without a semicolon is returned whole, trimmed.
                var raw = Get("Port");
                if (string.IsNullOrEmpty(raw)) return "";
                var i = raw.IndexOf(';');
                return (i < 0 ? raw : raw.Substring(0, i)).Trim();
            }
        }

        public string Type
        {
            get => Get("Type");
            set => SetField("Type", value);
        }

        public string Class
        {
            get => Get("Class");
            set => SetField("Class", value);
        }

        public string Driver
        {
            get => Get("Driver");
            set => SetField("Driver", value);
        }

        public string PyDriver
        {
            get => Get("PyDriver");
            set => SetField("PyDriver", value);
        }

        public string Group
        {
            get => Get("Group");
            set => SetField("Group", value);
        }

        private string Get(string key)
        {
            return Fields.TryGetValue(key, out var v) ? v : "";
        }

        private void SetField(string key, string value)
        {
            var newValue = value ?? "";
            // An unchanged value returns early with no notification or dirty mark; an absent key
            // set to "" still counts as a change and gets stored.
            if (Fields.TryGetValue(key, out var old) && old == newValue)
                return;
            Fields[key] = newValue;
            OnPropertyChanged(key);
            _document?.MarkDirty();
        }

        /// <summary>XML 로드 시 사용 - dirty 플래그 없이 필드 설정.</summary>
        public void SetFieldFromXml(string key, string value)
        {
            // Unknown keys are appended, so a repeated unknown key gives two CustomFieldItems,
            // while a repeated known key keeps only the last value.
            if (KnownKeys.Contains(key))
                Fields[key] = value ?? "";
            else
                CustomFields.Add(new CustomFieldItem(key, value ?? ""));
        }
    }
}
