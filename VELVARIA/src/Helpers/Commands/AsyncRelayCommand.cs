/*
 * Wraps an async callback as a WPF ICommand that reports itself unavailable while the callback
 * runs, unless it was built as always active. Execute sets IsExecuting, and that setter raises
 * CanExecuteChanged so bound controls requery CanExecute. Exceptions from the callback are logged
 * instead of leaving the async void method, and IsExecuting is reset when the run ends.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using VELVARIA.Core.Utils;

namespace VELVARIA.Helpers.Commands
{
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> callback;
        private readonly Predicate<object> predicate;
        private readonly bool alwaysActive;
        private bool isExecuting;

        /// <summary>
        /// Leaves callback and predicate null, for subclasses that replace CanExecute and Execute.
        /// </summary>
        protected AsyncRelayCommand()
        {

        }

        // Init with action implementation
        public AsyncRelayCommand(Predicate<object> predicate, Func<Task> callback)
        {
            this.callback = callback;
            this.predicate = predicate;
        }

        // Router to simple action will all the time
        // return true at implementation
        public AsyncRelayCommand(Func<Task> callback)
            : this((p) => true, callback)
        {

        }

        // Init with action implementation with avoid
        public AsyncRelayCommand(Predicate<object> predicate, Func<Task> callback, bool alwaysActive)
            : this(predicate, callback)
        {
            this.alwaysActive = alwaysActive;
        }

        protected bool IsExecuting
        {
            get { return isExecuting; }
            // Raises CanExecuteChanged only on a real change, so setting the same value again
            // causes no requery.
            set
            {
                if (isExecuting != value)
                {
                    isExecuting = value;
                    RaiseCanExecuteChanged();
                }
            }
        }

        public virtual bool CanExecute(object parameter)
        {
            return predicate(parameter) && !IsExecuting;
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, new EventArgs());
        }

        public virtual async void Execute(object parameter)
        {
            // With alwaysActive the flag stays false, so CanExecute keeps returning the
            // predicate's result and the command can start again while an earlier run is still
            // awaiting.
            if (alwaysActive == false)
                IsExecuting = true;

            try
            {
                await callback();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            finally
            {
                IsExecuting = false;
            }
        }

        public virtual event EventHandler CanExecuteChanged;
    }
}
