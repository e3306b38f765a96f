using System;
using System.Collections.Generic;
using System.Linq;

namespace Spine.Collections
{
    public static class CollectionExtensions
    {
        #region ToOrderedDictionary
        /// <summary>
        /// Creates an <see cref="OrderedDictionary{TKey,TValue}"/> from an <see cref="IEnumerable{T}"/> according to a specified key selector function.
        /// </summary>
        public static OrderedDictionary<TKey, TSource> ToOrderedDictionary<TSource, TKey>(this IEnumerable<TSource> source,
            Func<TSource, TKey> keySelector)
        {
            // A null comparer is passed through to the OrderedDictionary constructor.
            return ToOrderedDictionary(source, keySelector, null);
        }

        /// <summary>
        /// Creates an <see cref="OrderedDictionary{TKey,TValue}"/> from an <see cref="IEnumerable{T}"/> according to a specified key selector function
        /// and key comparer.
        /// </summary>
        public static OrderedDictionary<TKey, TSource> ToOrderedDictionary<TSource, TKey>(this IEnumerable<TSource> source,
            Func<TSource, TKey> keySelector, IEqualityComparer<TKey> comparer)
        {
            // Both arguments are checked before enumeration starts, so a null argument throws
            // before any element is read.
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            if (keySelector == null)
            {
                throw new ArgumentNullException("keySelector");
            }

            // Elements are added in enumeration order, so the result keeps the order of the
            // source.
            var d = new OrderedDictionary<TKey, TSource>(comparer);
            foreach (var element in source)
            {
                var key = keySelector(element);
                // Add is used rather than an indexer, so a key that repeats under the comparer is
                // handled by Add and no earlier entry is replaced.
                d.Add(key, element);
            }

            return d;
        }
        #endregion
    }
}
