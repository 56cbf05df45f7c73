/*
 * Compares by object identity, ignoring any overridden Equals or GetHashCode, for use as a
 * dictionary or set comparer.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MiraVia.Core
{
    /// <summary>Referans esitligiyle karsilastirir.</summary>
    internal sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
    {
        public static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();
        public bool Equals(T x, T y) => ReferenceEquals(x, y);
        /// <summary>
        /// RuntimeHelpers.GetHashCode gives the identity hash even when T overrides GetHashCode, so
        /// it stays consistent with ReferenceEquals.
        /// </summary>
        public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
