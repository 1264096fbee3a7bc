using System;
using System.Collections;
using System.Collections.Generic;

namespace Obnevio.RepositoryAccess.Admin
{
    /// <summary>
    /// A collection of ObnevioNamedUser.
    /// </summary>
    [Serializable]
    public sealed class ObnevioNamedUserCollection : System.Collections.ObjectModel.ReadOnlyCollection<ObnevioNamedUser>
    {
        /// <summary>
        /// The list is wrapped rather than copied, so later changes to the caller's list show
        /// through this collection.
        /// </summary>
        internal ObnevioNamedUserCollection(IList<ObnevioNamedUser> lfNamedUsers) : base(lfNamedUsers) { }

        /// <summary>
        /// Copies the elements of the ObnevioNamedUserCollection to an System.Array, starting at a particular System.Array index.
        /// </summary>
        /// <param name="array">The one-dimensional System.Array that is the destination of the elements copied 
        /// from ObnevioNamedUserCollection. The System.Array must have zero-based indexing.</param>
        public void CopyTo(ObnevioNamedUser[] array)
        {
            // Copies every element starting at array index 0, so the array needs room for Count
            // elements.
            base.CopyTo(array, 0);
        }

        /// <summary>
        /// Copies a range of elements from the ObnevioNamedUserCollection to an System.Array,
        ///     starting at the specified destination System.Array index.
        /// </summary>
        /// <param name="index">The zero-based index in this ObnevioNamedUserCollection at which 
        ///     copying begins.</param>
        /// <param name="array">The one-dimensional System.Array that is the destination of the elements copied from
        ///     ObnevioNamedUserCollection. The System.Array must have zero-based indexing</param>
        /// <param name="arrayIndex">The zero-based index in array at which copying begins.</param>
        /// <param name="count">The number of elements to copy.</param>
        public void CopyTo(int index, ObnevioNamedUser[] array, 
            int arrayIndex, int count)
        {
            // Count is checked before the array, so a null array with a negative count is reported
            // as a bad count.
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }
            // The source range runs from index for count elements and must end within Count; count
            // 0 with index equal to Count copies nothing.
            if ((index < 0) || ((index + count) > this.Count))
            {
                throw new ArgumentOutOfRangeException("index");
            }
            if ((arrayIndex < 0) || ((arrayIndex + count) > array.Length))
            {
                throw new ArgumentOutOfRangeException("arrayIndex");
            }

            int j = 0;
            int sourceIndex = index;
            int destinationIndex = arrayIndex;
            while (j < count)
            {
                array[destinationIndex++] = this.Items[sourceIndex++];
                j++;
            }
        }
    }

}
