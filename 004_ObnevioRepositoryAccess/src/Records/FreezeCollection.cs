using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obnevio.RepositoryAccess.Records
{
    /// <summary>
    /// Represents a collection of <see cref="FreezeInfo"/> items.
    /// </summary>
    [Serializable]
    public sealed class FreezeCollection : ReadOnlyCollection<FreezeInfo>
    {
        internal FreezeCollection(IList<FreezeInfo> freezes)
            : base(freezes)
        {
        }

        /// <summary>
        /// Copies the elements of the collection to the specified array.
        /// </summary>
        /// <param name="array">The destination array.</param>
        /// <remarks>
        /// The specified array must be of sufficient size. True with all array indexing, the initial position of
        /// the destination array is 0.
        /// </remarks>
        public void CopyTo(FreezeInfo[] array)
        {
            CopyTo(array, 0);
        }

        /// <summary>
        /// Starts to copy the elements of the collection to the specified array from the specified source and destination indices.
        /// </summary>
        /// <param name="index">The zero-based index in the source collection at which copying begins.</param>
        /// <param name="array">The destination array.</param>
        /// <param name="arrayIndex">The zero-based index in array at which the copying begins.</param>
        /// <param name="count">The count of the copy operation.</param>
        /// <exception cref="System.ArgumentOutOfRangeException"><paramref name="arrayIndex"/>, <paramref name="index"/> or
        /// <paramref name="count"/> is out of bounds.</exception>
        /// <remarks>
        /// The specified array must be of sufficient size. True with all array indexing, the initial position of
        /// the destination array is 0.
        /// </remarks>
        public void CopyTo(int index, FreezeInfo[] array, int arrayIndex, int count)
        {
            // Checked in this order so that the index check can rely on count being nonnegative.
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            // Rejects ranges that run past the end. Example: Count 5, index 3, count 3 throws
            // because 3 + 3 > 5.
            if (index < 0 || index + count > Count)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            if (arrayIndex < 0 || arrayIndex + count > array.Length)
            {
                throw new ArgumentOutOfRangeException("arrayIndex");
            }

            for (int i = 0, j = index, k = arrayIndex; i < count; i++)
            {
                array[k++] = Items[j++];
            }
        }
    }
}
