using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorvetec.Driver.App.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Any that gives false for a null sequence instead of throwing.
        /// </summary>
        public static bool NullSafeAny<T>(this IEnumerable<T> source)
        {
            return source != null && source.Any();
        }

        public static bool NullSafeAny<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            return source != null && source.Any(predicate);
        }

        /// <summary>
        /// True when every item of the other sequence is in this one; duplicates count once.
        /// </summary>
        public static bool ContainsAll<T>(this IEnumerable<T> source, IEnumerable<T> items)
        {
            return !items.Except(source).Any();
        }
    }
}
