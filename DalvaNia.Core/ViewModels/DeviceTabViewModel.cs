/*
 * Builds one device's tab state from a DeviceRuntimeInfo: its name, its enabled switch and one
 * WriteControlViewModel per write control. Enabled changes go to the callback given by the caller,
 * and each control's confirm sends its own control name plus the chosen text to onSetExpression.
 */
using System;
using System.Collections.ObjectModel;
using DalvaNia.Core.Models;

namespace DalvaNia.Core.ViewModels
{
    /// <summary>
    /// ViewModel for one device tab. Holds WriteControlViewModel list for all write controls.
    /// </summary>
    public class DeviceTabViewModel : ViewModelBase
    {
        private bool _isEnabled;
        private readonly Action<bool> _onEnabledChanged;

        public string Name { get; }

        public bool IsEnabled
        {
            get => _isEnabled;
            // The callback fires only when the value really changes; the constructor writes the
            // field directly, so no callback runs at construction.
            set { if (Set(ref _isEnabled, value)) _onEnabledChanged(value); }
        }

        public ObservableCollection<WriteControlViewModel> WriteControls { get; } = new();

        public DeviceTabViewModel(DeviceRuntimeInfo info, Action<bool> onEnabledChanged, Action<string, string> onSetExpression)
        {
            Name             = info.Name;
            _isEnabled       = info.IsEnabled;
            _onEnabledChanged = onEnabledChanged;

            foreach (var ctrl in info.WriteControls)
            {
                // A missing key leaves expr null, which the blank check treats as no options,
                // giving one empty option and an empty initial expression.
                info.Parameters.TryGetValue(ctrl + "_expression", out var expr);
                // For example, "a;b" yields options {"a","b"} and "a" becomes the initial
                // expression.
                var options = string.IsNullOrWhiteSpace(expr) ? new[] { "" } : expr.Split(';');
                WriteControls.Add(new WriteControlViewModel(ctrl, options[0], options,
                    value => onSetExpression(ctrl, value)));
            }
        }
    }
}
