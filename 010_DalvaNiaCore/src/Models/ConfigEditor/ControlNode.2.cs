using DalvaNia.Core.ViewModels;

namespace DalvaNia.Core.Models.ConfigEditor
{
    /// <summary>
    /// 설비 내부의 &lt;value type="control"&gt; 노드 - 데이터 항목과 계산 수식.
    /// </summary>
    public class ControlNode : ViewModelBase
    {
        private string _item;               // 이름
        private string _method;             // 읽기 / 쓰기 / 읽기/쓰기
        private string _expression;         // 계산 수식
        private ConfigDocument _document;

        public ControlNode(ConfigDocument doc, string item, string method = "R", string expression = "0")
        {
            _document = doc;
            _item = item ?? "";
            _method = method ?? "R";
            _expression = expression ?? "0";
        }

        internal void AttachDocument(ConfigDocument doc) => _document = doc;

        public string Item
        {
            get => _item;
            set { if (Set(ref _item, value)) _document?.MarkDirty(); }
        }

        public string Method
        {
            get => _method;
            set { if (Set(ref _method, value)) _document?.MarkDirty(); }
        }

        public string Expression
        {
            get => _expression;
            set { if (Set(ref _expression, value)) _document?.MarkDirty(); }
        }

        /// <summary>Dirty 추적 없이 설정 - XML 로드 시 사용.</summary>
        public void SetFromXml(string item, string method, string expression)
        {
            _item = item ?? "";
            _method = method ?? "R";
            _expression = expression ?? "0";
            OnPropertyChanged(nameof(Item));
            OnPropertyChanged(nameof(Method));
            OnPropertyChanged(nameof(Expression));
        }
    }
}
