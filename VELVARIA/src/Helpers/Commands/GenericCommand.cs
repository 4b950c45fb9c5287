/*
 * Typed relay command that converts the command parameter to T with CustomTypeConverter and passes
 * it to its own typed delegates, using none of the base's.
 */
using System;
using VELVARIA.Core.Utils;

namespace VELVARIA.Helpers.Commands
{
    public class GenericCommand<T> : RelayCommand
    {
        private readonly Predicate<T> canExecute;
        private readonly Action<T> execute;

        // Init with action implementation
        public GenericCommand(Predicate<T> canExecute, Action<T> execute)
        {
            this.canExecute = canExecute;
            this.execute = execute;
        }

        // Router to simple action will all the time
        // return true at implementation
        public GenericCommand(Action<T> execute)
            : this(null, execute)
        {

        }

        public override bool CanExecute(object parameter)
        {
            // The single-argument constructor passes null here, so such a command is always
            // available and the parameter is not converted for this check.
            if (canExecute == null)
            {
                return true;
            }
            else
            {
                T param = CustomTypeConverter.ConvertValue<T>(parameter);
                return canExecute(param);
            }
        }

        public override void Execute(object parameter)
        {
            T param = CustomTypeConverter.ConvertValue<T>(parameter);
            execute(param);
        }
    }
}
