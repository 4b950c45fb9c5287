/*
 * Typed variant of the async command that converts the command parameter to T with
 * CustomTypeConverter before it reaches the predicate or the callback. CanExecuteChanged is routed
 * to CommandManager.RequerySuggested, so WPF's own requery drives re-evaluation.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using VELVARIA.Core.Utils;

namespace VELVARIA.Helpers.Commands
{
    public class GenericAsyncCommand<T> : AsyncRelayCommand
    {
        private readonly Func<T, Task> callback;
        private readonly Predicate<T> predicate;

        // Init with action implementation
        public GenericAsyncCommand(Predicate<T> predicate, Func<T, Task> callback)
        {
            this.callback = callback;
            this.predicate = predicate;
        }

        // Router to simple action will all the time
        // return true at implementation
        public GenericAsyncCommand(Func<T, Task> callback)
            : this((p) => true, callback)
        {

        }

        public override event EventHandler CanExecuteChanged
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
        /// Only the predicate decides here; IsExecuting is not checked.
        /// </summary>
        public override bool CanExecute(object parameter)
        {
            T param = CustomTypeConverter.ConvertValue<T>(parameter);
            return predicate(param);
        }

        public override async void Execute(object parameter)
        {
            T param = CustomTypeConverter.ConvertValue<T>(parameter);
            IsExecuting = true;
            try
            {
                await callback(param);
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
    }
}
