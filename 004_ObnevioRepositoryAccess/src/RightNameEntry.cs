using System;

namespace Obnevio.RepositoryAccess
{
    using FeatureRightsInteger = Int32;

    /// <summary>
    /// Pairs a rights value with its local element name; IsLfNS marks names in the default
    /// feature-rights namespace.
    /// </summary>
    internal struct RightNameEntry
    {
        public FeatureRightsInteger Rights;
        public String LocalName;
        public Boolean IsLfNS;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rights">Right integer of a right name</param>
        /// <param name="name">Local name</param>
        /// <param name="lfNs">Actually is default feature-rights NS. </param>
        public RightNameEntry(FeatureRightsInteger rights, String name, Boolean lfNs)
        {
            Rights = rights;
            LocalName = name;
            IsLfNS = lfNs;
        }
    }
}
