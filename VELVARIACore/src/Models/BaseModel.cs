/*
 * Base for observable models: setters go through SetField, which stores a value and raises
 * PropertyChanged only on change, and ValidateProperty checks a value against the annotation
 * attributes on the named property of this instance.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace VELVARIA.Core.Models
{
    public abstract class BaseModel : INotifyPropertyChanged
    {
        protected virtual void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Returns false without notifying when the values are equal; the property name defaults to
        /// the calling member.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            this.OnPropertyChanged(propertyName);
            return true;
        }
        
        protected void ValidateProperty<T>(T value, string name)
        {
            var validationContext = new ValidationContext(this) { MemberName = name };
            Validator.ValidateProperty(value, validationContext);
        }
    }
}
