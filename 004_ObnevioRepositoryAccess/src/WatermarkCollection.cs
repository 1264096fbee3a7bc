using System;
using System.Collections.Generic;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a collection of session-level watermarks.
    /// </summary>
    [Serializable]
    public sealed class WatermarkCollection : System.Collections.ObjectModel.ReadOnlyCollection<String>
    {
        /// <summary>
        /// Initalize A New Collection Of Watermarks From A List Of Names.
        /// </summary>
        /// <param name="watermarkNames">The names of the watermarks.</param>
        internal WatermarkCollection(IList<String> watermarkNames) : base(watermarkNames)
        {
        }

        /// <summary>
        /// Copies all of the watermark names to the destination array, starting at its first element.
        /// </summary>
        /// <param name="array">The destination array to copy the watermark names to.</param>
        public void CopyTo(String[] array)
        {
            CopyTo(array, 0);
        }

        /// <summary>
        /// Copies specified watermark names from the collection to the destination array.
        /// </summary>
        /// <param name="index">The zero-based index in the source list to start copying.</param>
        /// <param name="array">The destination array to copy the watermark names to.</param>
        /// <param name="arrayIndex">The zero-based index in array at which copying begins.</param>
        /// <param name="count">The maximum number of items to copy to the destination array.</param>
        public void CopyTo(int index, String[] array, int arrayIndex, int count)
        {
            // Checks run count first, then array, then bounds, so a negative count is reported
            // before a null array.
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }
            // Sum check keeps the source range inside the list; for Count 5, index 3 with count 3
            // fails since 3 + 3 > 5.
            if (index < 0 || index + count > Count)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            if (arrayIndex < 0 || arrayIndex + count > array.Length)
            {
                throw new ArgumentOutOfRangeException("arrayIndex");
            }
            // Copies exactly count items; a count of zero copies nothing after the checks pass.
            for (int i = 0, j = index, k = arrayIndex; i < count; i++)
            {
                array[k++] = this.Items[j++];
            }
        }
    }
}
