using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obnevio.RepositoryAccess
{
   /// <summary>
   /// Represents an immutable collection of entry links.
   /// </summary>
   [Serializable()]
   public sealed class EntryLinkCollection : ReadOnlyCollection<EntryLinkInfo>
   {
      internal EntryLinkCollection(IList<EntryLinkInfo> entryLinks)
         : base(entryLinks)
      {
      }
      /// <summary>
      /// Copies the entire sequence to a one-dimensional array.
      /// </summary>
      public void CopyTo(EntryLinkInfo[] array)
      {
         this.CopyTo(array, 0);
      }
      /// <summary>
      /// Copies a range of elements from the sequence to a one-dimensional array.
      /// </summary>
      public void CopyTo(int index, EntryLinkInfo[] array, int arrayIndex, int count)
      {
         if (count < 0)
            throw new ArgumentOutOfRangeException("count");

         if (array == null)
            throw new ArgumentNullException("array");

         // Any count of zero or more that stays within both bounds is accepted; for example, index
         // 3 with count 2 needs Count to be at least 5.
         if (index < 0 || index + count > this.Count)
            throw new ArgumentOutOfRangeException("index");

         if (arrayIndex < 0 || arrayIndex + count > array.Length)
            throw new ArgumentOutOfRangeException("arrayIndex");

         for (int ix = 0, sourceIndex = index, destIndex = arrayIndex; ix < count; ++ix)
         {
            // Items is the wrapped list, so copying from it avoids another bounds check per
            // element.
            array[destIndex++] = this.Items[sourceIndex++];
         }
      }
   }
}
