using System.Collections;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// A collection of server time stamp authority
	/// </summary>
	public class ServerTimeStampAuthorityCollection: CollectionBase
	{
		/// <summary>
		/// Indexing property for server time stamp authority selections
		/// </summary>
		public ServerTimeStampAuthority this[int index]
		{
			// Public callers get read access through this indexer, and this class adds items only
			// through its internal Add.
			get { return (ServerTimeStampAuthority)this.InnerList[index]; }
		}

		/// <summary>
		/// Add a ServerTimeStampAuthority object to the collection
		/// </summary>
		internal void Add(ServerTimeStampAuthority tsaProfile)
		{
			this.InnerList.Add(tsaProfile);
		}
	}
}
