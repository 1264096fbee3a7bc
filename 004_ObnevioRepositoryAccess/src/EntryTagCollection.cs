using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obnevio.RepositoryAccess
{

    /// <summary>
    /// A read-only collection of <see cref="EntryTag">EntryTags</see> from a repository.
    /// <remarks>
    /// <para>
    /// Use the <see cref="Tag.GetTags(FolderEntry)">Tag.GetTags</see> method to
    /// get a list of <see cref="Tag">Tags</see> assigned to an entry.
    /// </para>
    /// <para>
    /// <see cref="EntryTag">EntryTag Items</see> are serializable to a set of XML tags
    /// in Obnevio Repository Access XML format.   You can embed these XML tags 
    /// in a SOAP or formatted document.to transmit Obnevio EntryTag Collection
    /// information when using Repository Access over the web.
    /// </para>
    /// </remarks>
    /// </summary>
    /// <seealso cref="EntryTag"/>
    [Serializable]
    public sealed class EntryTagCollection : ReadOnlyCollection<EntryTag>
    {

        /// <summary>
        /// Initializes a new instance of the EntryTagCollection class.
        /// </summary>
        /// <param name="entryTags">A list of <see cref="EntryTag"/>s.</param>
        internal EntryTagCollection(IList<EntryTag> entryTags)
            : base(entryTags)
        {
        }

        /// <summary>
        /// Copies the entire EntryTagCollection to a compatible one-dimensional System.Array, starting at the beginning of the target array.
        /// </summary>
        /// <param name="array">The one-dimensional System.Array that is the destination of the entries copied from EntryTagCollection. The System.Array must have zero-based indexing.</param>
        /// <exception cref="System.ArgumentNullException">Array is a null reference (Nothing in Visual Basic)</exception>
        /// <exception cref="System.ArgumentException"> The number of elements in the source EntryTagCollection is greater than the available space from arrayIndex to the end of the destination array</exception>
        public void CopyTo(EntryTag[] array)
        {
            // This calls the base ReadOnlyCollection.CopyTo(T[], int), not the four-argument
            // overload below, so the base class's checks and exceptions apply.
            CopyTo(array, 0);
        }

        /// <summary>
        /// Copies a range of elements from the EntryTagCollection to a compatible one-dimensional System.Array, starting at the specified index of the target array.
        /// </summary>
        /// <param name="index">The zero-based index in the source EntryTagCollection at which copying begins.</param>
        /// <param name="array">The one-dimensional System.Array that is the destination of the entries copied from EntryTagCollection. The System.Array must have zero-based indexing.</param>
        /// <param name="arrayIndex">The zero-based index in array at which copying begins.</param>
        /// <param name="count">The number of elements to copy.</param>
        /// <exception cref="System.ArgumentNullException">Array is null</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Count, index, or arrayIndex is less than zero</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Index plus count is greater than the EntryTagCollections length</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">ArrayIndex plus count is greater than the length of array</exception>
        public void CopyTo(int index, EntryTag[] array, int arrayIndex, int count)
        {
            // count is checked first so that a negative count cannot pass the range sums below.
            // For example, index 5 and count -3 would give 2 and look in range.
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");
            if (array == null)
                throw new ArgumentNullException("array");
            // The source range must fit: index 3 with count 4 needs a Count of at least 7.
            if (index < 0 || index + count > this.Count)
                throw new ArgumentOutOfRangeException("index");
            // The destination range must fit: arrayIndex 2 with count 4 needs an array.Length of
            // at least 6.
            if (arrayIndex < 0 || arrayIndex + count > array.Length)
                throw new ArgumentOutOfRangeException("arrayIndex");
            // index_i moves in the body while i and arrayIndex_i move in the header, so all three
            // advance one element per pass. Items is the wrapped list, so its current contents are
            // read.
            for (int i = 0, index_i = index, arrayIndex_i = arrayIndex; i < count; arrayIndex_i++, i++)
                array[arrayIndex_i] = this.Items[index_i++];
        }
    }
}
