using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Encapsulates a collection of TagWatermark objects.
    /// </summary>
    public sealed class TagWatermarkCollection : ReadOnlyCollection<TagWatermark>
    {
        internal TagWatermarkCollection(IList<TagWatermark> watermarks) : base(watermarks)
        {
        }

        /// <summary>
        /// Copies all the elements of the collection to the specified one-dimensional array.
        /// </summary>
        /// <param name="array">The one-dimensional array that is the destination of the elements copied from collection. The array must have zero-based indexing.</param>
        public void CopyTo(TagWatermark[] array)
        {
            // Passes to the base CopyTo, which does its own bounds checks.
            CopyTo(array, 0);
        }

        /// <summary>
        /// Copies a range of elements from the collection to a one-dimensional array.
        /// </summary>
        /// <param name="index">The zero-based index in the collection at which copying begins.</param>
        /// <param name="array">The one-dimensional array that is the destination of the elements copied from collection. The array must have zero-based indexing.</param>
        /// <param name="arrayIndex">The zero-based index in array at which copying begins.</param>
        /// <param name="count">The number of elements to copy.</param>
        public void CopyTo(int index, TagWatermark[] array, int arrayIndex, int count)
        {
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");
            if (array == null)
                throw new ArgumentNullException("array");
            // The count check comes first, so these sums can only grow with count.
            if (index < 0 || index + count > Count)
                throw new ArgumentOutOfRangeException("index");
            if (arrayIndex < 0 || arrayIndex + count > array.Length)
                throw new ArgumentOutOfRangeException("arrayIndex");
            // Copies in order; a range that passes the checks always fits both the collection and
            // the array.
            for (int i = 0, iColl = index, iArray = arrayIndex; i < count; i++)
                array[iArray++] = Items[iColl++];
        }
    }
}
