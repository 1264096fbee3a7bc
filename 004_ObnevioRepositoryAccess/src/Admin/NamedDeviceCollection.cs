using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obnevio.RepositoryAccess.Admin
{
    /// <summary>
    /// Represents a collection of devices.
    /// </summary>
    [Serializable]
    public sealed class NamedDeviceCollection : ReadOnlyCollection<NamedDevice>
    {
        /// <summary>
        /// Wraps the list given, not a copy, so changes to that list show through this collection.
        /// </summary>
        internal NamedDeviceCollection(IList<NamedDevice> nameDevices) : base(nameDevices) { }

        /// <summary>
        /// Copies the entire collection of devices into an array of NamedDevice structures. The elements are copied to the beginning of the destination array.
        /// </summary>
        /// <exception cref="ArgumentNullException">
        /// array is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="ArgumentException">
        /// array is multidimensional.
        /// - or -
        /// The number of elements in the collection is greater than the available space in the destination array.
        /// </exception>
        /// <exception cref="InvalidCastException">
        /// The type of value in the collection cannot be cast automatically to the type of the destination array.
        /// </exception>
        public void CopyTo(NamedDevice[] array)
        {
            // Copies every element starting at index 0 of array through the base CopyTo, which
            // does its own checks.
            this.CopyTo(array, 0);
        }

        /// <summary>
        /// Copies a range of element one collection of devices into an array of NamedDevice structures. The elements are copied to the beginning of the destination array.
        /// </summary>
        /// <param name="index">
        /// The zero-based index in the source collection at which copying begins.
        /// </param>
        /// <param name="array">
        /// The System.Array that is the destination of the elements copied from the collection.
        /// The System.Array must have zero-based indexing.
        /// </param>
        /// <param name="arrayIndex">
        /// The zero-based index in the destination array at which copying begins.
        /// </param>
        /// <param name="count">
        /// The number of elements to copy.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// array is a null reference (Nothing in Visual Basic).
        /// </exception>
        /// <exception cref="ArgumentException">
        /// array is multidimensional.
        /// - or -
        /// count is greater than the number of elements from index to the end of the source collection.
        /// - or -
        /// arrayIndex is greater than the number of elements from arrayIndex to the end of the destination array.
        /// </exception>
        /// <exception cref="InvalidCastException">
        /// The type of the source collection cannot be cast automatically to the type of the destination array.
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// index is less than zero.
        /// - or -
        /// count is less than zero.
        /// - or -
        /// arrayIndex is less than zero.
        /// </exception>
        public void CopyTo(int index, NamedDevice[] array, int arrayIndex, int count)
        {
            // count is checked first so a negative count cannot pass the range sums below.
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");
            if (array == null)
                throw new ArgumentNullException("array");
            // index + count may not run past the end; for example Count 5, index 3, count 3 gives
            // 6 > 5 and throws.
            if (index < 0 || index + count > this.Count)
                throw new ArgumentOutOfRangeException("index");
            // The same bound on the destination; arrayIndex 2, count 3 needs array.Length of at
            // least 5.
            if (arrayIndex < 0 || arrayIndex + count > array.Length)
                throw new ArgumentOutOfRangeException("arrayIndex");

            int itemCount = count;
            int sourceIndex = index;
            int destinationIndex = arrayIndex;
            // Elements are copied one at a time from Items, and count 0 copies nothing.
            for (int i = 0; i < itemCount; ++i)
                array[destinationIndex++] = this.Items[sourceIndex++];
        }
    }
}
