using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace VELVARIA.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// Each property name maps to its error messages; a key is present only while its list is
        /// non-empty, except for an empty list left by AddChildError when there were no errors.
        /// </summary>
        private Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();

        //знаходиться в помилковому стані
        [JsonIgnore]
        public virtual bool HasErrors => errors.Count > 0;

        //Вертає список помилок переданої назви параметру
        public IEnumerable GetErrors(string propertyName)
        {
            if (!string.IsNullOrEmpty(propertyName) && errors.ContainsKey(propertyName))
                return errors[propertyName];
            // Returns null rather than an empty sequence when there are no errors, because
            // PropertyHasError relies on null meaning "no errors".
            return null;
        }

        //Повертає чи є помилка переданого параметру
        public bool PropertyHasError(string propertyName) => GetErrors(propertyName) != null;

        //Повертає лист всіх помилок в модельці
        public IEnumerable<string> GetAllErros() => errors.SelectMany(kv => kv.Value);

        /// <summary>
        /// Unlike GetErrors, this does not guard against a null name; a null key makes ContainsKey
        /// throw.
        /// </summary>
        public bool HasAnyErrors(string propertyName) => errors.ContainsKey(propertyName);

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // No notification is raised when the value is unchanged according to the default
            // equality for T.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// An empty property name tells WPF bindings that every property has changed.
        /// </summary>
        protected virtual void RefreshEntireViewModel() => OnPropertyChanged(string.Empty);

        //додає помилку з переданою назвою властивості і текстом
        public void AddError(string propertyName, string error, bool isWarning = false)
        {
            if (!errors.ContainsKey(propertyName))
                errors[propertyName] = new List<string>();

            // A message that is already present is skipped, so a property never holds the same
            // text twice. Errors go to the front of the list and warnings to the back, so the
            // first item is an error whenever one exists.
            if (!errors[propertyName].Contains(error))
            {
                if (isWarning)
                    errors[propertyName].Add(error);
                else
                    errors[propertyName].Insert(0, error);
                RaiseErrorsChanged(propertyName);
            }
        }

        //Видаляє помилку з передаїної назви властивості і текстом помилки
        public void RemoveError(string propertyName, string error)
        {
            if (errors.ContainsKey(propertyName) && errors[propertyName].Contains(error))
            {
                errors[propertyName].Remove(error);
                if (errors[propertyName].Count == 0)
                    errors.Remove(propertyName);
                RaiseErrorsChanged(propertyName);
            }
        }

        //Видаляє всі помилки модельки
        public void RemoveAllErrors()
        {
            // The keys are copied first because the loop removes entries from the dictionary as it
            // runs.
            foreach (var propName in errors.Keys.ToArray())
                RemoveAllErrors(propName);
        }

        //Видаляє всі помилки передаваемої назви властивості
        public void RemoveAllErrors(string propertyName)
        {
            errors.Remove(propertyName);
            // Raises the event even when the property had no errors.
            RaiseErrorsChanged(propertyName);
        }

        //Ініціює події для відмальовки помилок
        protected void RaiseErrorsChanged(string propertyName)
        {
            if (ErrorsChanged != null)
                ErrorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
        }

        //Перевіряє чи передаване значення не нуль і не строка з пробілами. Якщо так, то записує в загальний список помилок з назвою
        //передаваємої назви властивості. В інакшому випадку видаляє помилку з зазначеною назвою збю
        protected void ValidateEmptyField(object val, [CallerMemberName] string propertyName = null)
        {
            if (val == null || string.IsNullOrWhiteSpace(val.ToString()))
                AddError(propertyName, "Необхідно заповнити поле",false);
            else
                RemoveError(propertyName, "Необхідно заповнити поле");
        }

        //Перевіряє чи дробове число більше нуля
        protected void ValidatePositiveDecimal(string propertyName, decimal val)
        {
            // Zero counts as invalid as well as negative amounts.
            if (val <= 0)
                AddError(propertyName, "Сума повинна бути більше нуля",false);
            else
                RemoveError(propertyName, "Сума повинна бути більше нуля");
        }

        //Валідує передаваний вираз зазначеній назві з вказанимсм текстом помилки
        protected void Validate(string error, Func<bool> condition, [CallerMemberName] string propertyName = null)
        {
            // The error is added when the condition returns true, so the condition must describe
            // the failure, not the valid state.
            if (condition())
                AddError(propertyName, error,false);
            else
                RemoveError(propertyName, error);
        }

        protected void AddChildError(ViewModelBase viewModel, string parentPropertyName)
        {
            if (!viewModel.HasErrors)
                return;
            // The child's messages are flattened under a single parent key, and none are ever
            // removed here.
            foreach (string error in viewModel.GetAllErros())
            {
                AddError(parentPropertyName, error,false);
            }
        }
    }
}
