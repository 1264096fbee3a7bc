using System;
using System.Collections.ObjectModel;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Read-only list of <see cref="AccountReference"/> objects.
    /// </summary>
    public sealed class AccountReferenceCollection : ReadOnlyCollection<AccountReference>
    {
        /// <summary>
        /// The list is wrapped, not copied, so later changes to it show through this collection.
        /// </summary>
        internal AccountReferenceCollection(System.Collections.Generic.IList<AccountReference> accounts)
            : base(accounts)
        {

        }
        
        /// <summary>
        /// Copies all elements from this <see cref="AccountReferenceCollection"/> into a one-dimensional array of 
        /// <see cref="AccountReference"/> objects.
        /// </summary>
        /// <param name="array">The array into which to copy.</param>
        public void CopyTo(AccountReference[] array)
        {
            CopyTo(array, 0);
        }

        /// <summary>
        /// Copies a section of the <see cref="AccountReferenceCollection"/> to a one-dimensional array of <see cref="AccountReference"/> objects.
        /// </summary>
        /// <param name="index">The zero-based index in the collection to start copying from.</param>
        /// <param name="array">The array into which to copy.</param>
        /// <param name="arrayIndex">The zero-based index in the array at which copying begins.</param>
        /// <param name="count">The number of items to copy.</param>
        public void CopyTo(int index, AccountReference[] array, int arrayIndex, int count)
        {
            // Checks run in this order, so a negative count is reported before a null array.
            // Example: with Count 5, index 3 and count 2 pass, but count 3 throws for index.
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");

            if (array == null)
                throw new ArgumentNullException("array");

            if (index < 0 || index + count > Count)
                throw new ArgumentOutOfRangeException("index");

            if (arrayIndex < 0 || arrayIndex + count > array.Length)
                throw new ArgumentOutOfRangeException("arrayIndex");

            for (int i = 0, pos = index, destIndex = arrayIndex; i < count; i += 1)
            {
                array[destIndex++] = Items[pos++];
            }
        }
    }
}
