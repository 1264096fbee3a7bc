/*
 * Wraps a fixed list of document versions as a reader that steps through it in order, and also
 * gives access by position.
 */
using System.Collections.Generic;
using System.Collections;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Encapsulates metadata about document versions.
    /// </summary>
    public sealed class VersionHistory : ObnevioObjectReader<DocumentVersion>
    {
        private IList<DocumentVersion> versions_;
        /// <summary>
        /// Starts before the first item, so the first Read moves to index 0.
        /// </summary>
        private int iterIndex = -1;

        /// <summary>
        /// Construct a history object.
        /// </summary>
        /// <param name="versions">The document versions.</param>
        internal VersionHistory(IList<DocumentVersion> versions)
        {
            versions_ = versions;
        }

        public int Count
        {
            get { return versions_.Count; }
        }

        public DocumentVersion this[int index]
        {
            get { return versions_[index]; }
        }

        #region IEnumerable Members

        public override bool IsClosed
        {
            // Nothing is held open, so the reader never reports closed and Close does nothing.
            get { return false; }
        }

        public override void Close()
        {
        }

        public override bool Read()
        {
            // With two versions, Read returns true at indexes 0 and 1, then false without moving
            // further.
            if (iterIndex < versions_.Count - 1)
            {
                iterIndex++;
                current = versions_[iterIndex];
                return true;
            }
            return false;
        }

        public override void Reset()
        {
            // Rewinds so that the next Read starts again at the first version.
            iterIndex = -1;
        }
        #endregion
    }
}
