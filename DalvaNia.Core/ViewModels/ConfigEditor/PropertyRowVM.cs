/*
 * A view model for one configuration field that keeps no copy of the value. It reads and writes
 * through the getter and setter delegates passed to the constructor, so the backing store stays
 * the source of truth. Value, BoolValue and DriverDisplay are all derived from that getter, so
 * when the store changes elsewhere, NotifyValueChanged refreshes the bindings. Driver fields show
 * a file name to the user but store the full path, and they use DriverOptions to map between the
 * two. The Is* flags tell the view which editor to show. PropertyGroupVM collects rows under a
 * group name.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using DalvaNia.Core.Models.ConfigEditor;

namespace DalvaNia.Core.ViewModels.ConfigEditor
{
    public class PropertyRowVM : ViewModelBase
    {
        /// <summary>
        /// The getter may return null, and every reader here turns that into "".
        /// </summary>
        private readonly Func<string?> _getter;
        private readonly Action<string> _setter;

        // 스캔 진행 중 여부
        private bool _isScanning;

        public FieldSpec Spec { get; }

        private string _errorMessage = "";

        public ObservableCollection<string> DynamicOptions { get; } = new ObservableCollection<string>();
        private readonly ObservableCollection<string> _comboItems = new ObservableCollection<string>();
        public ObservableCollection<DriverOption> DriverOptions { get; } = new ObservableCollection<DriverOption>();

        public PropertyRowVM(FieldSpec spec, Func<string?> getter, Action<string> setter)
        {
            Spec = spec;
            _getter = getter;
            _setter = setter;
            if (spec?.Options != null)
            {
                // Copies spec.Options into the combo list once at construction; later replacements
                // go through SetComboOptions.
                foreach (var o in spec.Options) _comboItems.Add(o);
            }
        }

        public string Value
        {
            get
            {
                return _getter() ?? "";
            }
            set
            {
                // Comparing the normalized strings makes null and "" equal, so an unchanged value
                // causes no write and no notification. Only Value is raised here, not BoolValue or
                // DriverDisplay.
                var current = _getter() ?? "";
                var nv = value ?? "";
                if (current == nv) return;
                _setter(nv);
                OnPropertyChanged();
            }
        }

        /// <summary>검증 실패 메시지 (행 아래 빨강 표시). null/빈문자열이면 에러 없음.</summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                var nv = value ?? "";
                if ((_errorMessage ?? "") == nv) return;
                _errorMessage = nv;
                OnPropertyChanged();
                // HasError is computed from _errorMessage, so it must be raised whenever the
                // message changes.
                OnPropertyChanged(nameof(HasError));
            }
        }
        public bool HasError => !string.IsNullOrEmpty(_errorMessage);

        public bool BoolValue
        {
            get
            {
                var sv = _getter();
                // "TRUE", "True" and "1" read as true; null, "0", "yes" and anything else read as
                // false.
                return string.Equals(sv, "true", StringComparison.OrdinalIgnoreCase) || sv == "1";
            }
            set
            {
                // NOTE: 원래 ini 표기와 무관하게 "true"/"false"로 정규화해서 저장.
                _setter(value ? "true" : "false");
                // Writes every time, even when the value is the same, and raises Value as well
                // because both properties share the same stored string.
                OnPropertyChanged();
                OnPropertyChanged(nameof(Value));
            }
        }

        public ObservableCollection<string> ComboItems => _comboItems;

        /// <summary>Combo 옵션을 교체.</summary>
        public void SetComboOptions(System.Collections.Generic.IEnumerable<string>? options)
        {
            _comboItems.Clear();
            if (options != null) foreach (var o in options) _comboItems.Add(o);
        }

        public bool IsScanning
        {
            get => _isScanning;
            set => Set(ref _isScanning, value);
        }

        public ICommand? ScanCommand { get; set; }

        public ICommand? ChangeIpCommand { get; set; }

        // 편의 속성
        public bool IsText => Spec.Kind == FieldKind.Text || Spec.Kind == FieldKind.Ip;
        public bool IsCombo => Spec.Kind == FieldKind.Combo;
        public bool IsBool => Spec.Kind == FieldKind.Bool;
        public bool IsNumeric => Spec.Kind == FieldKind.Numeric;
        public bool IsFilePath => Spec.Kind == FieldKind.FilePath;
        public bool IsMultiline => Spec.Kind == FieldKind.Multiline;
        public bool IsGatewayIp => Spec.Kind == FieldKind.GatewayIp;
        public bool IsDriver => Spec.Kind == FieldKind.Driver;
        public bool IsDynamicCombo => Spec.Kind == FieldKind.DynamicCombo;

        public string DriverDisplay
        {
            get
            {
                var full = _getter() ?? "";
                if (!string.IsNullOrEmpty(full))
                {
                    // For example, "C:\drivers\abc.dll" is displayed as "abc.dll".
                    return System.IO.Path.GetFileName(full);
                }
                return "";
            }
            set
            {
                var name = value ?? "";
                if (string.IsNullOrEmpty(name))
                {
                    Value = ""; // 비웠을 때 빈값 저장
                    return;
                }
                else
                {
                    // Matches on the display name, ignoring case. If no option matches, the typed
                    // text itself is stored as the path. For example, "ABC.DLL" matching an option
                    // shown as "abc.dll" stores that option's FullPath.
                    var match = DriverOptions.FirstOrDefault(o =>
                        string.Equals(o.Display, name, StringComparison.OrdinalIgnoreCase));
                    Value = match?.FullPath ?? name;
                }

                // The empty branch has already returned before this point, and the Value setter
                // raises Value but not DriverDisplay.
                OnPropertyChanged();
            }
        }

        public void RefreshDriverDisplay()
        {
            OnPropertyChanged(nameof(DriverDisplay));
        }

        public void SetDriverPath(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                Value = "";
                return;
            }

            var display = System.IO.Path.GetFileName(fullPath);

            // 옵션 목록에 없으면 추가
            if (!DriverOptions.Any(o => string.Equals(o.FullPath, fullPath, StringComparison.OrdinalIgnoreCase)))
            {
                DriverOptions.Add(new DriverOption { Display = display, FullPath = fullPath });
            }

            Value = fullPath;
            // Raised explicitly because the Value setter only raises Value, and raises nothing at
            // all when the path is unchanged.
            OnPropertyChanged(nameof(DriverDisplay));
        }

        /// <summary>
        /// Call this after the backing store has changed outside this row, so that all three
        /// derived properties are re-read.
        /// </summary>
        public void NotifyValueChanged()
        {
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(BoolValue));
            OnPropertyChanged(nameof(DriverDisplay));
        }
    }

    public class DriverOption
    {
        public string? Display { get; set; }
        public string? FullPath { get; set; }
        /// <summary>
        /// Lets a combo box that shows items through ToString display the file name, with an empty
        /// string when Display is null.
        /// </summary>
        public override string ToString() => Display ?? "";
    }

    // 그룹 컨테이너는 그냥 POCO
    public class PropertyGroupVM
    {
        public string Name { get; }
        public ObservableCollection<PropertyRowVM> Rows { get; } = new ObservableCollection<PropertyRowVM>();
        public PropertyGroupVM(string name) => Name = name;
    }
}
