using System;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// Holds information about an EntryLink. Also provides methods to associate with the repository.
	/// </summary>
	[Serializable]
	public sealed class EntryLinkInfo
	{
        /// <summary>
        /// Constructs an <c>EntryLinkInfo</c> with data associated with this class.
        /// </summary>
		public EntryLinkInfo()
		{
		}

	    /// <summary>
		/// The id of the object retrieving this link's parent entry ("source") folder.
		/// </summary>
		public int SourceId { get; internal set; }

	    /// <summary>
		/// The path of the folder retrieving this link's parent entry ("source") folder.
		/// This is automatically populated if it is available.
		/// </summary>
		public string SourcePath { get; internal set; }

	    /// <summary>
		/// The id of the folder containing this link's referenced ("target") entry.
		/// </summary>
		public int TargetId { get; internal set; }

	    /// <summary>
		/// The path of the folder containing this link's referenced ("target") entry.
		/// This is automatically populated if it is available.
		/// </summary>
		public string TargetPath { get; internal set; }

		/// <summary>
		/// The id of the visual link type that describes the visual style and link label
		/// for this link.
		/// </summary>
		public int EntryLinkTypeId { get; internal set; }

        internal string description_;

	    /// <summary>
        /// Description of the entry link, which gives more specific information about the link type.
        /// </summary>
		public string Description
        {
            get { return description_; }
            // Null is rejected so Description is never set to null through this setter; the
            // internal field may still be.
            set { if (value == null) throw new ArgumentNullException("value"); description_ = value; }
        }
	}
}
