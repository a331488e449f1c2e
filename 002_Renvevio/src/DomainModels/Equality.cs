/*
 * Makes IEqualityComparer instances that treat two items as equal when a selector gives them equal
 * keys, for use with sets, dictionaries or Distinct.
 */
using System;
using System.Collections.Generic;

namespace Renvevio.DomainModels
{
    /// <summary>
    /// Builds equality comparers that compare items by a key, e.g. entities by Id.
    /// </summary>
    public static class Equality<T>
    {
        public static IEqualityComparer<T> CreateComparer<TKey>(Func<T, TKey> keySelector)
            => new KeyComparer<TKey>(keySelector);

        private sealed class KeyComparer<TKey> : IEqualityComparer<T>
        {
            private readonly Func<T, TKey> _keySelector;

            public KeyComparer(Func<T, TKey> keySelector)
            {
                _keySelector = keySelector ?? throw new ArgumentNullException(nameof(keySelector));
            }

            public bool Equals(T x, T y)
            {
                // The same reference, including two nulls, counts as equal, and exactly one null
                // counts as unequal, so the selector never receives null.
                if (ReferenceEquals(x, y)) return true;
                if (x == null || y == null) return false;
                return EqualityComparer<TKey>.Default.Equals(_keySelector(x), _keySelector(y));
            }

            /// <summary>
            /// Null hashes to 0; any other item hashes as its key does, so items with equal keys
            /// get equal hashes.
            /// </summary>
            public int GetHashCode(T obj)
                => obj == null ? 0 : EqualityComparer<TKey>.Default.GetHashCode(_keySelector(obj));
        }
    }
}
