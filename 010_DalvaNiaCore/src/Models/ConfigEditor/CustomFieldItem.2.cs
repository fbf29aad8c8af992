using DalvaNia.Core.ViewModels;

namespace DalvaNia.Core.Models.ConfigEditor
{
    /// <summary>
    /// 폼에 타입 프로퍼티가 없는 임의의 &lt;Key&gt;Value&lt;/Key&gt;
    /// 설정 필드에 대한 키/값 항목.
    /// </summary>
    public class CustomFieldItem : ViewModelBase
    {
        private string _key;
        private string _value;

        public CustomFieldItem(string key, string value)
        {
            _key = key ?? "";
            _value = value ?? "";
        }

        public string Key
        {
            get => _key;
            set => Set(ref _key, value);
        }

        public string Value
        {
            get => _value;
            set => Set(ref _value, value);
        }
    }
}
