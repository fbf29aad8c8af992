/*
 * Holds workspace-wide settings as a case-insensitive key/value map: missing keys read as "", and
 * Set stores a changed value, notifies under the key name, marks the attached document dirty and
 * reports whether anything changed.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DalvaNia.Core.ViewModels;

namespace DalvaNia.Core.Models.ConfigEditor
{
    /// <summary>
    /// 시스템 전체 설정.
    /// </summary>
    public class SystemSettings : ViewModelBase
    {
        private ConfigDocument _document;
        /// <summary>
        /// Until Attach is called, edits still notify but mark no document dirty.
        /// </summary>
        internal void Attach(ConfigDocument doc) => _document = doc;

        public Dictionary<string, string> Fields { get; } =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        public ObservableCollection<CustomFieldItem> CustomFields { get; }
            = new ObservableCollection<CustomFieldItem>();

        public string Get(string key)
        {
            return Fields.TryGetValue(key, out var v) ? v : "";
        }

        public bool Set(string key, string value)
        {
            var newValue = value ?? "";
            if (Fields.TryGetValue(key, out var old) && old == newValue)
                return false;
            Fields[key] = newValue;
            OnPropertyChanged(key);
            _document?.MarkDirty();
            return true;
        }

        /// <summary>XML 로드 시 사용 - dirty 플래그 없이 설정.</summary>
        public void SetFieldFromXml(string key, string value)
        {
            // Unlike in PortNode and DeviceNode, every key goes into Fields on load, and this
            // class never fills CustomFields.
            Fields[key] = value ?? "";
        }
    }
}
