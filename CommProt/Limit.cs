/*
 * Holds a mutable lower/upper pair with value equality, so two Limit objects with equal bounds
 * compare equal and hash alike.
 */
using System.Collections.Generic;

namespace CommProt
{
    /// <summary>
    /// A lower and an upper limit that may be changed; equal when both limits are equal.
    /// </summary>
    public class Limit<T>
    {
        #region public properties
        public T Lower { get; set; }
        public T Upper { get; set; }
        #endregion

        #region ctor(s)
        public Limit(T lower, T upper)
        {
            Lower = lower;
            Upper = upper;
        }
        #endregion

        #region hash functions
        /// <summary>
        /// The hash mixes both bounds through the default comparer of T, which hashes null as 0.
        /// Because the bounds are settable, a Limit must not change while it is a key in a hash set
        /// or dictionary.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 13;
            hash = (hash * 7) + EqualityComparer<T>.Default.GetHashCode(Lower);
            hash = (hash * 7) + EqualityComparer<T>.Default.GetHashCode(Upper);
            return hash;
        }

        public override bool Equals(object obj)
        {
            if (obj is Limit<T>)
            {
                Limit<T> other = (Limit<T>)obj;
                return EqualityComparer<T>.Default.Equals(other.Lower, Lower)
                    && EqualityComparer<T>.Default.Equals(other.Upper, Upper);
            }
            return false;
        }
        #endregion
    }
}
