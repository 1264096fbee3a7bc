namespace Obnevio.RepositoryAccess
{
    using System;
    using System.Security.Principal;
    using System.Security.AccessControl;

    using Obnevio.HttpClient;

    /// <summary>
    /// Represents an access rule for volumes.
    /// </summary>
    public sealed class VolumeAccessRule : CommonAccessRule
    {
        /// <summary>
        /// Gets the volume rights in this access rule.
        /// </summary>
        public VolumeRights VolumeRights
        {
            // The enum is the base access mask reinterpreted, so it carries exactly the bits
            // passed to the constructor.
            get { return (VolumeRights)base.AccessMask; }
        }

        /// <summary>
        /// Initializes an instance of <see cref="VolumeAccessRule"/> class.
        /// </summary>
        /// <param name="identity">The user or group the access rules applies to. 
        /// It must be an instance of SecurityIdentifier or NTAccount.</param>
        /// <param name="volumeRights">The volume rights.</param>
        /// <param name="type">Allow or Deny.</param>
        public VolumeAccessRule(IdentityReference identity, VolumeRights volumeRights, AccessControlType type)
            : base(identity, (int)volumeRights, false, InheritanceFlags.None, PropagationFlags.None, type)
        {
        }

        /// <summary>
        /// Initializes an instance of <see cref="VolumeAccessRule"/> class.
        /// </summary>
        /// <param name="identity">The user or group the access rules applies to. 
        /// It must be an instance of NTAccount.</param>
        /// <param name="volumeRights">The volume rights.</param>
        /// <param name="type">Allow or Deny.</param>
        public VolumeAccessRule(AccountReference identity, VolumeRights volumeRights, AccessControlType type)
            : base(identity, (int)volumeRights, false, InheritanceFlags.None, PropagationFlags.None, type)
        {
        }
    }

    /// <summary>
    /// Represents a read-only collection of <see cref="Server"/> descendants.
    /// </summary>
    [Serializable]
    public sealed class ServerCollection : System.Collections.ObjectModel.ReadOnlyCollection<Server>
    {
        internal ServerCollection(System.Collections.Generic.IList<Server> servers)
            : base(servers)
        {
        }

        /// <summary>
        /// Gets a <see cref="Server"/> object by its name.
        /// </summary>
        /// <param name="name">The server name.</param>
        /// <returns>A Server object if there's one of the specified name; null otherwise.</returns>
        public Server this[string name]
        {
            get
            {
                // Name comparison is ordinal and case sensitive, and the first match wins if names
                // repeat.
                foreach (Server serv in Items)
                    if (serv.Name == name)
                        return serv;

                return null;
            }
        }

        /// <summary>
        /// Copies the entire collection to an array of Servers.
        /// </summary>
        /// <param name="array">The array.</param>
        public void CopyTo(Server[] array)
        {
            base.CopyTo(array, 0);
        }

        /// <summary>
        /// Copies a range of items to an array of Servers.
        /// </summary>
        /// <param name="index">The position in the collection at which to begin copying.</param>
        /// <param name="array">Destination array.</param>
        /// <param name="arrayIndex">The position in the destination array at which to begin copying data.</param>
        /// <param name="count">The number of items to copy.</param>
        public void CopyTo(int index, Server[] array, int arrayIndex, int count)
        {
            // Bounds are checked against both the collection and the array before any element is
            // copied, so a failing call copies nothing.
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");
            if (array == null)
                throw new ArgumentNullException("array");
            // Example: with 5 items, index 3 and count 3 exceed Count and are rejected.
            if (index < 0 || index + count > Count)
                throw new ArgumentOutOfRangeException("index");
            if (arrayIndex < 0 || arrayIndex + count > array.Length)
                throw new ArgumentOutOfRangeException("arrayIndex");

            for (int i = 0, iColl = index, iArray = arrayIndex; i < count; i++)
                array[iArray++] = Items[iColl++];
        }
    }
}
