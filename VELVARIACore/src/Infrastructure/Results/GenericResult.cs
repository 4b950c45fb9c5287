/*
 * Carries either a value or an error message, set by one of two constructors. HasError tests for a
 * non-empty message, and IsEmpty compares the value with its type default.
 */
using System;
using System.Collections.Generic;

namespace VELVARIA.Core.Infrastructure.Results
{
    public class GenericResult<T>
    {
        public GenericResult(T result)
        {
            Value = result;
        }

        public GenericResult(string error)
        {
            Error = error;
        }

        public T Value { get; }

        public string Error { get; }

        public bool HasError => !string.IsNullOrEmpty(Error);

        public bool IsEmpty => EqualityComparer<T>.Default.Equals(Value, default(T));

        /// <summary>
        /// The decorator does not receive Value and runs only when there is no error; an error is
        /// copied into the new result type.
        /// </summary>
        public GenericResult<V> Decorate<V>(Func<V> decorator)
        {
            if (HasError)
                return new GenericResult<V>(Error);

            return new GenericResult<V>(decorator.Invoke());
        }
    }
}
