/*
 * Two WPF validation rules check that the bound text parses as an int or as a decimal. Each rule
 * also has an owner-aware overload that copies the outcome into the bound view model: it adds the
 * format error under the source property name when the value is invalid and removes it when the
 * value is valid. Only the int rule treats null as valid.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using VELVARIA.ViewModels;

namespace VELVARIA.Helpers.Validation
{
    /// <summary>
    /// Правило проверки соответствия значения типу целого числа
    /// </summary>
    public class StringToIntValidationRule : ValidationRule
    {
        public override ValidationResult Validate(Object value, CultureInfo cultureInfo)
        {
            // A null value counts as valid, so an empty binding produces no error.
            if (value == null) return new ValidationResult(true, null);

            // Parsing uses the current culture and the default integer style, so " 42" and "-7"
            // pass while "4.2" and "3000000000" fail.
            if (Int32.TryParse(value.ToString(), out int result))
            {
                return new ValidationResult(true, null);
            }

            return new ValidationResult(false, "Поле невірного формату");
        }

        public override ValidationResult Validate(Object value, CultureInfo cultureInfo, BindingExpressionBase owner)
        {
            var binding = (BindingExpression)owner;
            // When the bound item isn't a ViewModelBase this is null, and the AddError or
            // RemoveError call below then throws.
            var viewModel = binding.DataItem as ViewModelBase;
            var result = Validate(value, cultureInfo);

            if (!result.IsValid)
            {
                viewModel.AddError(binding.ResolvedSourcePropertyName, "Поле невірного формату");
                return result;
            }
            
            viewModel.RemoveError(binding.ResolvedSourcePropertyName, "Поле невірного формату");
            return result;
        }
    }

    /// <summary>
    /// Правило проверки соответствия значения типу десятичного числа
    /// </summary>
    public class StringToDecimalValidationRule : ValidationRule
    {
        public override ValidationResult Validate(Object value, CultureInfo cultureInfo)
        {
            // Unlike the int rule, a null value reaches ToString and throws. Parsing uses the
            // current culture's decimal separator.
            if (decimal.TryParse(value.ToString(), out decimal result))
            {
                return new ValidationResult(true, null);
            }

            return new ValidationResult(false, "Поле невірного формату");
        }

        public override ValidationResult Validate(Object value, CultureInfo cultureInfo, BindingExpressionBase owner)
        {
            var binding = (BindingExpression)owner;
            var viewModel = binding.DataItem as ViewModelBase;
            var result = Validate(value, cultureInfo);

            if (!result.IsValid)
            {
                viewModel.AddError(binding.ResolvedSourcePropertyName, "Поле невірного формату");
                return result;
            }

            viewModel.RemoveError(binding.ResolvedSourcePropertyName, "Поле невірного формату");
            return result;
        }
    }
}
