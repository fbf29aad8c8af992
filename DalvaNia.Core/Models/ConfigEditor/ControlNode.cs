/*
 * Models one device control as a case-insensitive field dictionary for Method, Expression and
 * Addr, plus a list of other key/value pairs. Property setters mark the owning document dirty
 * through the parent device, while SetFieldFromXml fills values during load without doing so.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DalvaNia.Core.ViewModels;

namespace DalvaNia.Core.Models.ConfigEditor
{
    public class ControlNode : ViewModelBase
    {
        /// <summary>
        /// Keys that SetFieldFromXml stores in Fields, compared ignoring case. Any other key goes
        /// to CustomFields.
        /// </summary>
        public static readonly HashSet<string> KnownKeys = new HashSet<string>(
            new[]
            {
                "Method", "Expression", "Addr"
            },
            StringComparer.OrdinalIgnoreCase);

        private string _name;
        private DeviceNode _parent;

        public ControlNode(DeviceNode parent, string name)
        {
            _parent = parent;
            _name = name ?? "";
            Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            CustomFields = new ObservableCollection<CustomFieldItem>();
        }

        public DeviceNode Parent
        {
            get { return _parent; }
            set { Set(ref _parent, value, nameof(Parent)); }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                // Dirty is marked only when Set reports a change. A control with no parent, or
                // whose parent has no document, just updates its name.
                if (Set(ref _name, value, nameof(Name)))
                    _parent?.Document?.MarkDirty();
            }
        }

        public Dictionary<string, string> Fields { get; }
        public ObservableCollection<CustomFieldItem> CustomFields { get; }

        // ---- Typed convenience ----
        public string Method
        {
            get { return Get("Method"); }
            set { SetField("Method", value); }
        }

        public string Expression
        {
            get { return Get("Expression"); }
            set { SetField("Expression", value); }
        }

        public string Addr
        {
            get { return Get("Addr"); }
            set { SetField("Addr", value); }
        }

        private string Get(string key)
        {
            string v;
            // Absent keys read as an empty string.
            return Fields.TryGetValue(key, out v) ? v : "";
        }

        private void SetField(string key, string value)
        {
            var val = value ?? "";
            string cur;
            // Null is stored as empty, and setting the same value again returns early with no
            // notice or dirty mark. The notice uses the key, which matches the property names
            // above.
            if (Fields.TryGetValue(key, out cur) && cur == val) return;
            Fields[key] = val;
            OnPropertyChanged(key);
            _parent?.Document?.MarkDirty();
        }

        /// <summary>
        /// Used while loading, so it neither raises a notice nor marks dirty. A repeated known key
        /// keeps the last value, and each repeated unknown key adds another custom field.
        /// </summary>
        public void SetFieldFromXml(string key, string value)
        {
            if (KnownKeys.Contains(key))
                Fields[key] = value ?? "";
            else
                CustomFields.Add(new CustomFieldItem(key, value ?? ""));
        }
    }
}
