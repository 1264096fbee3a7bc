using System;
namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a file type configuration.
    /// </summary>
    [Serializable]
    public struct FileType : IComparable, IComparable<FileType>, IEquatable<FileType>
    {
        #region Public Fields

        /// <summary>
        /// The file extension name.
        /// </summary>
        public string Extension
        {
            get;
            set;
        }

        /// <summary>
        /// The mime type associated with the file extension.
        /// </summary>
        public string MimeType
        {
            get;
            set;
        }
		
        /// <summary>
        /// The file description.
        /// </summary>
        public string Description
        {
            get;
            set;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Compares the file type with another, affected by the file extension first.
        /// </summary>
        /// <param name="obj">Another object to compare.</param>
        /// <returns>Positive 1 if greater. Negative 1 if smaller. Otherwise, zero.</returns>
        public int CompareTo(object obj)
        {
            // Anything that is not a FileType, including null, sorts before this one.
            FileType? ftobj = obj as FileType?;
            if (ftobj.HasValue)
            {
                return CompareTo(ftobj.Value);
            }
            return -1;
        }

        /// <summary>
        /// Compares the file type with another, affected by the file extension first.
        /// </summary>
        /// <param name="other">Another file type to compare.</param>
        /// <returns>Positive 1 if greater. Negative 1 if smaller. Otherwise, zero.</returns>
        public int CompareTo(FileType other)
        {
            // Ordering is by extension, then MIME type; Description plays no part, matching
            // Equals.
            int eCmp = string.Compare(this.Extension, other.Extension);
            if (eCmp != 0)
            {
                return eCmp;
            }
            return string.Compare(this.MimeType, other.MimeType);
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="other">The FileType object to compare with the current object.</param>
        /// <returns>true if both the extension and the MIME type in this FileType are the same as in the other FileType object.</returns>
        public bool Equals(FileType other)
        {
            // Description is ignored, so two types differing only in description are equal.
            return (string.Equals(this.Extension, other.Extension) && string.Equals(this.MimeType, other.MimeType));
        }

        /// <summary>
        /// Determines whether the specified object is an equal FileType.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>true if obj is a FileType with the same extension and MIME type.</returns>
        public override bool Equals(object obj)
        {
            return obj is FileType && Equals((FileType)obj);
        }

        /// <summary>
        /// Returns a hash code based on the extension and the MIME type.
        /// </summary>
        /// <returns>The hash code.</returns>
        public override int GetHashCode()
        {
            int eHash = this.Extension == null ? 0 : this.Extension.GetHashCode();
            int mHash = this.MimeType == null ? 0 : this.MimeType.GetHashCode();
            return unchecked(eHash * 31 + mHash);
        }

        #endregion
    }
}
