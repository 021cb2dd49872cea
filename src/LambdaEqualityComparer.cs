using System;
using System.Collections.Generic;

namespace VTS_ServiceHost
{
    /// <summary>
    /// Creates an equality comparer via delegates
    /// </summary>
    public class LambdaEqualityComparer<T> : IEqualityComparer<T>
    {
        private Func<T, T, bool> m_equals;
        private Func<T, int> m_getHashCode;

        /// <summary>
        /// Creates a new instance of <see cref="LambdaEqualityComparer{T}"/>
        /// </summary>
        /// <param name="a_equals">A delegate representing a custom equality operation</param>
        public LambdaEqualityComparer(Func<T, T, bool> a_equals)
            : this(a_equals, a => 0)
        {

        }

        /// <summary>
        /// Creates a new instance of <see cref="LambdaEqualityComparer{T}"/>
        /// </summary>
        /// <param name="a_equals">A delegate representing a custom equality operation</param>
        /// <param name="a_getHashCode">A delegate representing a custom get hash operation</param>
        public LambdaEqualityComparer(Func<T, T, bool> a_equals, Func<T, int> a_getHashCode)
        {
            m_equals = a_equals;
            m_getHashCode = a_getHashCode;
        }

        /// <inheritdoc />
        public bool Equals(T x, T y)
        {
            return m_equals(x, y);
        }

        /// <inheritdoc />
        public int GetHashCode(T obj)
        {
            // Must return equal values for items the equals delegate treats as equal, or
            // hash-based set operations will miss matches.
            return m_getHashCode(obj);
        }
    }
}
