/*
 * Adds WhereIf, which applies a LINQ Where filter only when the condition holds. Otherwise it
 * returns the source sequence itself, unfiltered.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.Core.Utils
{
    public static class IEnumerableExtension
    {
        public static IEnumerable<TSource> WhereIf<TSource>(this IEnumerable<TSource> source, bool condition, Func<TSource, bool> predicate)
        {
            if(condition)
                return source.Where(predicate);
            return source;
        }
    }
}
