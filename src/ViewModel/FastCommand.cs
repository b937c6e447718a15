/*
 * Adapts a parameterless action and an optional enable predicate to WPF's ICommand, ignoring the
 * command parameter in both.
 */
using System;
using System.Windows.Input;

namespace Cyvenix.V3.UniLoader.ViewModel
{
    public class FastCommand : ICommand
    {
        private readonly Func<bool> _canExecute;

        public FastCommand(Action execute, Func<bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Commands built with this constructor are always enabled.
        /// </summary>
        public FastCommand(Action execute) : this(execute, () => true)
        {
        }

        #region Implementation of ICommand

        public bool CanExecute(object parameter)
        {
            return _canExecute();
        }

        /// <summary>
        /// Forwards subscriptions to CommandManager.RequerySuggested, so bound controls re-check
        /// CanExecute whenever WPF suggests a requery, not on a change this class raises itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        private Action _execute = null;
        public void Execute(object parameter)
        {
            _execute();
        }

        #endregion
    }
}
