/*
 * Adapts delegates to WPF's ICommand: execution forwards to the run action, and availability comes
 * from the optional predicate or defaults to enabled, with re-query notifications routed through
 * CommandManager.
 */
using System.Windows.Input;
using System;

namespace GarneVel.Models
{
    class RelayCommand : ICommand
    {
        private readonly Action<object> _runAction;
        private readonly Func<object, bool> _canExecuteAction;

        public RelayCommand(Action<object> runAction, Func<object, bool> canExecuteAction = null)
        {
            _runAction = runAction ?? throw new ArgumentNullException(nameof(runAction));
            _canExecuteAction = canExecuteAction;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // Without a predicate this yields true, so the command is then always enabled.
            return _canExecuteAction?.Invoke(parameter) ?? true;
        }

        public void Execute(object parameter)
        {
            _runAction?.Invoke(parameter);
        }
    }
}
