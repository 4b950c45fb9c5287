/*
 * Base class that raises PropertyChanged only when a property's stored value actually changes.
 * Derived setters pass their backing field to SetField, and CallerMemberName fills in the property
 * name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VELVARIA.Core.Utils
{
    public class NotifyPropertyChangedUtils : INotifyPropertyChanged
    {
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            // Equal values return false without raising the event, so assigning a property its
            // current value notifies no listener.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        protected bool SetField<T>(ref Nullable<T> field, Nullable<T> value, [CallerMemberName] string propertyName = "") where T : struct
        {
            // Compares whole T? values, so setting null over null counts as unchanged.
            if (EqualityComparer<T?>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
