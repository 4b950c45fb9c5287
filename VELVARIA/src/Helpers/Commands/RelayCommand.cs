/*
 * Synchronous WPF command built from a predicate and an action that takes either the command
 * parameter or nothing. Availability is not tracked per command: CanExecuteChanged subscribers are
 * attached to CommandManager.RequerySuggested, and RaiseCanExecuteChanged asks WPF to requery
 * commands.
 */
using System;
using System.Windows.Input;

namespace VELVARIA.Helpers.Commands
{
    public class RelayCommand : ICommand
    {
        private readonly Predicate<object> canExecute;
        private readonly Action<object> execute;
        private readonly Action executeWithoutParameter;

        /// <summary>
        /// Leaves both delegates null, for subclasses that override CanExecute and Execute.
        /// </summary>
        public RelayCommand()
        {

        }

        // Init with action implementation
        public RelayCommand(Predicate<object> canExecute, Action<object> execute)
        {
            this.canExecute = canExecute;
            this.execute = execute;
        }

        // Router to simple action will all the time
        // return true at implementation
        public RelayCommand(Action<object> execute)
            : this(p => true, execute)
        {

        }

        // Init with action implementation
        public RelayCommand(Predicate<object> canExecute, Action execute)
        {
            this.canExecute = canExecute;
            executeWithoutParameter = execute;
        }

        // Router to simple action will all the time
        // return true at implementation
        public RelayCommand(Action execute)
            : this(p => true, execute)
        {

        }

        /// <summary>
        /// Adapts a parameterless condition by ignoring the command parameter.
        /// </summary>
        public RelayCommand(Func<bool> canExecute, Action execute)
            : this(p => canExecute(), execute)
        { }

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

        public void RaiseCanExecuteChanged()
        {
            // InvalidateRequerySuggested makes WPF raise RequerySuggested later, so every command
            // listening through it re-evaluates CanExecute, not just this one.
            CommandManager.InvalidateRequerySuggested();
        }

        public virtual bool CanExecute(object parameter)
        {
            return canExecute(parameter);
        }

        public virtual void Execute(object parameter)
        {
            // Each constructor sets at most one of the two actions. With neither set, as after the
            // parameterless constructor, Execute does nothing.
            if(execute !=null)
            {
                execute(parameter);
            }
            else if(executeWithoutParameter != null)
            {
                executeWithoutParameter();
            }
        }
    }
}
