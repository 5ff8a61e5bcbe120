/*
 * An ICommand that starts an asynchronous delegate and awaits it; the command parameter is passed
 * to canExecute only. Without a canExecute delegate it is always enabled.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MisaZa.Commands
{
    public class RelayCommandAsync : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommandAsync(Func<Task> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public async void Execute(object parameter)
        {
            await _execute();
        }
    }
}
