using System.Security.AccessControl;
using System.Security.Principal;
using Obnevio.RepositoryAccess;

namespace Obnevio.RepositoryAccess.Discussions
{
    /// <summary>
    /// Discussion ACLs control access to folders, documents, annotations, and comments.
    /// </summary>
    /// <example>
    /// <code source="..\Obnevio.RepositoryAccess\CodeExamples.cs" region="Discussions" lang="C#"/>
    /// </example>
    public sealed class DiscussionAccessRule : CommonAccessRule
    {
        /// <summary>
        /// Determines the rights that are affected by the ACE.
        /// </summary>
        public DiscussionRights FieldRights
        {
            get
            {
                // The base access mask is the raw DiscussionRights value, so converting back does
                // not lose bits.
                return (DiscussionRights)AccessMask;
            }
        }

        /// <summary>
        /// Initializes an instance of the <see cref="DiscussionAccessRule"/> representing discussion rights.
        /// </summary>
        /// <param name="identity">Account to which the access rule applies.</param>
        /// <param name="discussionRights">Which discussion rights the user has.</param>
        /// <param name="type">Whether the rights are allowed or denied.</param>
        public DiscussionAccessRule(IdentityReference identity, DiscussionRights discussionRights, AccessControlType type) :
            base(identity, (int)discussionRights, false, InheritanceFlags.None, PropagationFlags.None, type)
        {
        }

        /// <summary>
        /// Initializes an instance of the <see cref="DiscussionAccessRule"/> representing discussion rights.
        /// </summary>
        /// <param name="identity">Account to which the access rule applies.</param>
        /// <param name="discussionRights">Which discussion rights the user has.</param>
        /// <param name="type">Whether the rights are allowed or denied.</param>
        public DiscussionAccessRule(AccountReference identity, DiscussionRights discussionRights, AccessControlType type) :
            base(identity, (int)discussionRights, false, InheritanceFlags.None, PropagationFlags.None, type)
        {
        }
    }
}
