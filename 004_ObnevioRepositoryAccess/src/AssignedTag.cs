using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Obnevio.RepositoryAccess.Common;

namespace Obnevio.RepositoryAccess
{
    /// <summary>                                                                                                                                                               
    /// Object representing an assigned tag on an Entry.
    /// </summary>  
    /// <remarks><para>Public read-only struct.</para>   
    /// </remarks>
    [Serializable]
    public struct AssignedTag
    {
        /// <summary>
        /// Indicates The EntryId of the Tag.
        /// </summary>
        private int tagId;

        /// <summary>
        /// Indicate the name of the Tag.
        /// </summary>
        private string tagName;

        /// <summary>
        /// Indicates whether the tag is secure for the session
        /// </summary>
        private bool isSecure;

        /// <summary>
        /// Gets the EntryId of the Tag.
        /// </summary>
        public int TagId
        {
            get { return tagId; }
        }

        /// <summary>
        /// Gets the name of the Tag.
        /// </summary>
        public string TagName
        {
            get { return tagName; }
        }

        /// <summary>
        /// Gets whether the tag is secure for the session.
        /// </summary>
        public bool IsSecure
        {
            get { return isSecure; }
        }

        /// <summary>
        /// Constructor for AssignedTag given a tagId and tagName. Defaults to not secure.
        /// </summary>
        /// <param name="tagId"> an int of the EntryId of the tag. </param>
        /// <param name="tagName"> a string of the tag name. </param>
        public AssignedTag(int tagId, string tagName)
            : this(tagId, tagName, false)
        { }

        /// <summary>
        /// Constructor for AssignedTag given a tagId, tagName, and isSecure.
        /// </summary>
        /// <param name="tagId"> an int of the EntryId of the tag. </param>
        /// <param name="tagName"> a string of the tag name. </param>
        /// <param name="isSecure"> a bool of whether the tag is secure for the session. </param> 
        public AssignedTag(int tagId, string tagName, bool isSecure)
        {
            // Tag ids start at 1, and zero is rejected; only default(AssignedTag) can have a tagId
            // of 0.
            if (tagId < 1)
                throw new ArgumentOutOfRangeException("tagId");
            else
                this.tagId = tagId;
            this.tagName = tagName;
            this.isSecure = isSecure;
        }

        /// <summary>
        /// Compares this AssignedTag object to another object.
        /// </summary>
        /// <param name="obj">an object.</param>
        /// <returns>Returns true if obj is an AssignedTag and the tagId is the same for both. Otherwise false.</returns>
        public override bool Equals(object obj)
        {
            if (!(obj is AssignedTag)) 
                return false;

            // Equality compares tagId only, so two tags with the same id but different names or
            // security flags are equal.
            return this == (AssignedTag)obj;
        }

        /// <summary>
        /// Returns the hashcode of the AssignedTag object.
        /// </summary>
        /// <returns>Returns the hashcode based on the tagId.</returns>
        public override int GetHashCode()
        {
            // Hashing only the id keeps GetHashCode in step with the equality that uses only the
            // id.
            return tagId.GetHashCode();
        }

        #region Equality Operators

        /// <summary>
        /// Determines whether two Obnevio assigned tags have the same value.
        /// </summary>
        /// <param name="tag1">a tag object.</param>
        /// <param name="tag2">a tag object.</param>
        /// <returns>Returns true if both tags have the same tagId. Otherwise false.</returns>
        public static bool operator ==(AssignedTag tag1, AssignedTag tag2)
        {
            return tag1.tagId == tag2.tagId;
        }


        /// <summary>
        /// Determines whether two Obnevio tags have different values.
        /// </summary>
        /// <param name="tag1">a tag object.</param>
        /// <param name="tag2">a tag object.</param>
        /// <returns>Returns true if the tags have different tagIds. Otherwise false.</returns>
        public static bool operator !=(AssignedTag tag1, AssignedTag tag2)
        {
            return !(tag1 == tag2);
        }

        #endregion

    }

    /// <summary>
    /// Collection of AssignedTag, it is read only.
    /// </summary>
    [Serializable]
    public sealed class AssignedTagCollection : ReadOnlyCollection<AssignedTag>
    {
        /// <summary>
        /// Returns an AssignedTag object given the tagName
        /// </summary>
        /// <param name="name">The name that the object was created with.</param>
        /// <returns>Returns the AssignedTag with the given name.</returns>
        public AssignedTag this[string name]
        {
            get
            {
                // A linear search using ordinal, case-sensitive comparison; if names repeat, the
                // first match wins.
                foreach (AssignedTag tag in Items)
                {
                    if (tag.TagName == name) return tag;
                }

                // A missing name throws instead of returning a default tag, because
                // default(AssignedTag) would look like a valid value.
                throw new ArgumentOutOfRangeException("name", "Tag name not found in collection.");
            }
        }

        /// <summary>
        /// Initialization of AssignedTag collection with IList<AssignedTag>. 
        /// </summary> 
        internal AssignedTagCollection(IList<AssignedTag> tags)
            : base(tags)
        {
        }

        /// <summary>
        /// Copies the elements of the AssignedTag collection to an array, starting at the beginning.
        /// </summary>
        /// <param name="array"> the destination AssignTag array.</param>
        public void CopyTo(AssignedTag[] array)
        {
            CopyTo(array, 0);
        }

        /// <summary>
        /// Copies a range of elements from the collection to an arry, starting at the arrayIndex.
        /// </summary>
        /// <param name="index"> The starting AssignTag in the collection used to copy.</param>
        /// <param name="array"> The destination AssignTag array.</param>
        /// <param name="arrayIndex"> The index of the destination array where copying begins.</param>
        /// <param name="count">  The number of elements to copy.</param>
        public void CopyTo(int index, AssignedTag[] array, int arrayIndex, int count)
        {
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");

            if (array == null)
                throw new ArgumentNullException("array");

            // Together with the count check, this rejects a source range that runs past the end,
            // for example index 3 with count 2 in a collection of 4.
            if (index < 0 || index + count > this.Count)
                throw new ArgumentOutOfRangeException("index");

            if (arrayIndex < 0 || arrayIndex + count > array.Length)
                throw new ArgumentOutOfRangeException("arrayIndex");

            for (int i = 0, j = index, k = arrayIndex; i < count; i++, j++, k++)
                array[k] = this.Items[j];

        }
    }
}
