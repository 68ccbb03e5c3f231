// Stand-in (replacement) for the maker's view-model framework library, written from its callers in this repository.
using System;
using System.Windows.Input;

namespace Ixbelio.Framework
{
    /// <summary>
    /// An ICommand that runs a delegate. CanExecuteChanged follows CommandManager.RequerySuggested.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        /// <summary>
        /// Creates the command; without canExecute it can always run.
        /// </summary>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            this._execute = execute;
            this._canExecute = canExecute;
        }

        /// <summary>
        /// Raised when WPF asks commands to re-check whether they can run.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }

        /// <summary>
        /// True when there is no predicate or the predicate allows it.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return this._canExecute == null || this._canExecute(parameter);
        }

        /// <summary>
        /// Runs the action.
        /// </summary>
        public void Execute(object parameter)
        {
            this._execute(parameter);
        }
    }
}
