/*
 * Gives view models change notification through Set, which compares with the type's default
 * equality, stores the value, raises PropertyChanged only on a real change and returns whether it
 * did. Derived setters use that result to run their own callbacks only on change.
 * WriteControlViewModel holds an editable expression plus a command that passes the current
 * expression to a callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using DalvaNia.Core.Commands;

namespace DalvaNia.Core.ViewModels
{
    /// <summary>Base class for all ViewModels. Implements INotifyPropertyChanged.</summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // For strings this compares text, so assigning the same text again returns false and
            // raises nothing.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            // CallerMemberName fills in the calling property's name, so setters need not pass it.
            OnPropertyChanged(name);
            return true;
        }
    }

    /// <summary>ViewModel for a single write-control row in the Write tab.</summary>
    public class WriteControlViewModel : ViewModelBase
    {
        private string _expression;

        public string ControlName { get; }

        public IReadOnlyList<string> Options { get; }

        public string Expression
        {
            get => _expression;
            // Editing the expression only notifies the view; the callback runs only through
            // ConfirmCommand.
            set => Set(ref _expression, value);
        }

        public ICommand ConfirmCommand { get; }

        public WriteControlViewModel(
            string controlName,
            string initialExpression,
            IReadOnlyList<string> options,
            Action<string> onConfirm)
        {
            ControlName = controlName;
            Options     = options;
            _expression = initialExpression;

            // Expression is read when the command runs, so confirm sends the latest edited text,
            // not initialExpression.
            ConfirmCommand = new RelayCommand(() => onConfirm(Expression), null);
        }
    }
}
