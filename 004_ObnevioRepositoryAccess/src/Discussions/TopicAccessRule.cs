using System.Security.AccessControl;
using System.Security.Principal;

using Obnevio.RepositoryAccess.Common;

namespace Obnevio.RepositoryAccess.Discussions
{
    /// <summary>
    /// Represents a rule for controlling access to a topic.
    /// </summary>
    public sealed class TopicAccessRule : CommonAccessRule
    {
        /// <summary>
        /// Gets a TopicRights value representing the rights permitted or denied by this access rule.
        /// </summary>
        public TopicRights TopicRights
        {
            // The rights travel as an int access mask in the base class; this cast reads them back
            // with no check on the flag values.
            get { return (TopicRights)AccessMask; }
        }

        /// <summary>
        /// Initializes a new instance of the TopicAccessRule class.
        /// </summary>
        /// <param name="identity">IdentityReference representing the user/group to which
        /// this rule applies.</param>
        /// <param name="topicRights">TopicRights value representing the rights that this
        /// rule permits or denies.</param>
        /// <param name="type">AccessControlType value specifying whether the rights should be
        /// allowed or denied.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "identity is validated in base class.")]
        public TopicAccessRule(IdentityReference identity, TopicRights topicRights, AccessControlType type)
            : base(identity, (int)topicRights, false, InheritanceFlags.None, PropagationFlags.None, type)
        {
        }

        /// <summary>
        /// Initializes a new instance of the TopicAccessRule class.
        /// </summary>
        /// <param name="identity">Obnevio account representing the user/group to which
        /// this rule applies.</param>
        /// <param name="topicRights">TopicRights value representing the rights that this
        /// rule permits or denies.</param>
        /// <param name="type">AccessControlType value specifying whether the rights should be
        /// allowed or denied.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "identity is validated in base class.")]
        public TopicAccessRule(AccountReference identity, TopicRights topicRights, AccessControlType type)
            : base(identity, (int)topicRights, false, InheritanceFlags.None, PropagationFlags.None, type)
        {
        }
    }
}
