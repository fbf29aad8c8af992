/*
 * Adapts a delegate, with an optional predicate, to ICommand; the command parameter is ignored,
 * and CanExecuteChanged fires only when a caller invokes RaiseCanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace DalvaNia.Core.Commands
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// With no predicate supplied, the command always reports itself executable.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object parameter) => _execute();

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
