using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Obnevio.RepositoryAccess
{
    using FeatureRightsInteger = System.Int32;

    /// <summary>
    /// Represents a collection of feature rights associated with an account.
    /// </summary>
    public sealed class TagEntryAccessRule : CommonAccessRule
    {
        /// <summary>
        /// Gets the feature rights of this tag entry.
        /// </summary>
        public FeatureRights FeatureRights
        {
            // The constructors keep only bits 2 and 4 of the requested rights (mask 6), and the
            // rule is never inherited and has no inheritance or propagation flags. Passing 7
            // therefore gives 6 here.
            get { return (FeatureRights)this.AccessMask; }
        }

        /// <summary>
        /// Creates instance of TagEntryAccessRule.
        /// </summary>
        /// <param name="identity">A trustee identity.</param>
        /// <param name="tagFRs">Tag entry's feature rights.</param>
        /// <param name="type">Allow or deny.</param>
        public TagEntryAccessRule(
            IdentityReference identity,
            FeatureRights tagFRs,
            AccessControlType type) : base (
                identity, 
                (int)(tagFRs) & 6,
                false, 
                InheritanceFlags.None,
                PropagationFlags.None,
                type)
        {}

        /// <summary>
        /// Creates instance of TagEntryAccessRule.
        /// </summary>
        /// <param name="identity">A trustee account.</param>
        /// <param name="tagFRs">Tag entry's feature rights.</param>
        /// <param name="type">Allow or deny.</param>
        public TagEntryAccessRule(
            AccountReference identity,
            FeatureRights tagFRs,
            AccessControlType type) 
            : base(
                identity,
                (int)(tagFRs) & 6,
                false,
                InheritanceFlags.None,
                PropagationFlags.None,
                type)
        { }
    }
}
