using DalvaNia.Core.ViewModels;

namespace DalvaNia.Core.Models.ConfigEditor
{
    /// <summary>
    /// An arbitrary XML key/value pair preserved on save for fields we
    /// don't have an explicit FieldSchema entry for (e.g. device-specific
    /// $ flags like $Redis).
    /// </summary>
    public class CustomFieldItem : ViewModelBase
    {
        private string _key;
        private string _value;

        public CustomFieldItem()
        {
            _key = "";
            _value = "";
        }

        public CustomFieldItem(string key, string value)
        {
            _key = key ?? "";
            _value = value ?? "";
        }

        public string Key
        {
            get { return _key; }
            set { Set(ref _key, value, nameof(Key)); }
        }

        public string Value
        {
            get { return _value; }
            set { Set(ref _value, value, nameof(Value)); }
        }
    }
}
