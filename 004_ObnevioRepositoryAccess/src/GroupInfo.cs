using System;
using System.Collections.Generic;
#pragma warning disable 1591

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Encapsulates information about a group account.
    /// </summary>
    [Serializable()]
    public sealed class GroupInfo : AccountInfo
    {
        /// <summary>
        /// Gets the kind of the account.  Overridden to return <see cref="TrusteeType.ObnevioGroup"/>.
        /// </summary>
        public override TrusteeType TrusteeType
        {
            // Fixed for every instance, so a GroupInfo is always reported as a group account.
            get { return TrusteeType.ObnevioGroup; }
        }

        /// <summary>
        /// Gets a collection of <see cref="AccountReference"/> objects referring to the
        /// group's members.
        /// </summary>
        public AccountReferenceCollection Members
        {
            // Wraps members_ without copying it, or wraps a fresh empty list when no member is
            // loaded yet, so null is never returned.
            get { return new AccountReferenceCollection((members_ == null) ? new List<AccountReference>() : members_); }
        }

        #region constructors

        /// <summary>
        /// Creates an empty object.
        /// </summary>
        public GroupInfo() { }

        /// <summary>
        /// Initializes a GroupInfo object encapsulating information about a group.
        /// </summary>
        /// <param name="groupId">Group ID.</param>
        /// <param name="session">Session object.</param>
        internal GroupInfo(int groupId, Session session)
            : this(session)
        {
            this.id = groupId;
        }

        /// <summary>
        /// Initializes a GroupInfo object encapsulating information about a group,
        /// not yet modified, but assigned to a particular session.
        /// </summary>
        /// <param name="session">Session object.</param>
        internal GroupInfo(Session session)
            : base(session) { }

        /// <summary>
        /// Creates a shallow copy of another GroupInfo object.
        /// </summary>
        /// <param name="source">Object to copy.</param>
        public GroupInfo(GroupInfo source)
            : base(source)
        {
            // Adding through AddMember means every copied member is also queued in membersToAdd
            // and marked as a modification.
            if (source.members_ != null)
            {
                foreach (AccountReference reference in source.members_)
                    AddMember(reference);
            }
        }

        #endregion

        /// <summary>
        /// Adds a group member.
        /// </summary>
        /// <param name="newMember">
        /// <see cref="GroupInfo"/> object representing the new member.
        /// </param>
        public void AddMember(GroupInfo newMember)
        {
            if (newMember == null)
                throw new ArgumentNullException("newMember");

            // The account name is passed as both the account name and the display name. false
            // marks the member as not a user.
            AddMember(new AccountReference(newMember.Sid, newMember.Name, newMember.Name, 
                false, TrusteeType.ObnevioGroup));
        }

        /// <summary>
        /// Adds a group member.
        /// </summary>
        /// <param name="newMember">
        /// <see cref="UserInfo"/> object representing the new member.
        /// </param>
        public void AddMember(UserInfo newMember)
        {
            if (newMember == null)
                throw new ArgumentNullException("newMember");

            // Same as the group overload, except that true marks the member as a user.
            AddMember(new AccountReference(newMember.Sid, newMember.Name, newMember.Name, 
                true, TrusteeType.ObnevioUser));
        }

        /// <summary>
        /// Adds a group member.
        /// </summary>
        /// <param name="newMember"><see cref="AccountReference"/> object representing the 
        /// new member.</param>
        public void AddMember(AccountReference newMember)
        {
            if (newMember == null)
                throw new ArgumentNullException("newMember");

            // Members are matched by AccountName only. A name already queued for adding is
            // silently ignored.
            if (this.membersToAdd == null)
                this.membersToAdd = new List<AccountReference>();
            else if (this.membersToAdd.Find(delegate(AccountReference rule) { 
                    return rule.AccountName == newMember.AccountName; }) != null)
                return;

            // Re-adding a name that is queued for removal cancels the removal. The member goes
            // back into members_ without being queued for adding and without a new modification
            // mark, because the server still has it.
            if (this.membersToRemove != null && 
                this.membersToRemove.RemoveAll(delegate(AccountReference rule) { 
                    return rule.AccountName == newMember.AccountName; }) > 0)
            {
                if (this.members_ == null)
                    this.members_ = new List<AccountReference>();
                this.members_.Add(newMember);
                return;
            }

            // A name that is already a member and not pending removal is ignored, which leaves
            // membersToAdd unchanged.
            if (this.members_ == null)
                this.members_ = new List<AccountReference>();
            else if (this.members_.Find(delegate(AccountReference rule) { 
                    return rule.AccountName == newMember.AccountName; }) != null)
                return;

            // Both lists are updated so that Members shows the addition before the change is
            // saved.
            this.membersToAdd.Add(newMember);
            this.members_.Add(newMember);

            NoteModification(AccountProperties.Members);
        }

        /// <summary>
        /// Removes a group member.
        /// </summary>
        /// <param name="acctName">Name of account to remove.</param>
        public void RemoveMember(string acctName)
        {
            if (acctName == null)
                throw new ArgumentNullException("acctName");

            // Removing a name that is already queued for removal does nothing.
            if (this.membersToRemove == null)
                this.membersToRemove = new List<AccountReference>();
            else if (this.membersToRemove.Find(delegate(AccountReference rule) { 
                    return rule.AccountName == acctName; }) != null)
                return;

            // Removing a name that was added but never saved only undoes the pending add, so
            // nothing is sent to the server for it.
            if (this.membersToAdd != null && membersToAdd.RemoveAll(delegate(AccountReference rule) { 
                    return rule.AccountName == acctName; }) > 0)
            {
                if (this.members_ != null)
                    members_.RemoveAll(delegate(AccountReference rule) {
                        return rule.AccountName == acctName; });
                return;
            }

            if (this.members_ == null)
                this.members_ = new List<AccountReference>();

            // Only a current member is queued for removal. An unknown name is a no-op and does not
            // mark a modification.
            AccountReference acct = this.members_.Find(delegate(AccountReference rule) {
                return rule.AccountName == acctName; });
            if (acct != null)
            {
                membersToRemove.Add(acct);
                members_.RemoveAll(delegate(AccountReference rule) { 
                    return rule.AccountName == acctName; });

                NoteModification(AccountProperties.Members);
            }
        }

        /// <summary>
        /// Clears the member list.
        /// </summary>
        public void ClearMembers()
        {
            if (this.members_ != null && this.members_.Count > 0)
            {
                if (this.membersToRemove == null)
                    this.membersToRemove = new List<AccountReference>();

                // Members added but not yet saved are skipped, because the server never had them.
                // All other members are queued for removal.
                foreach (AccountReference acct in members_)
                {
                    if (this.membersToAdd == null ||
                        this.membersToAdd.Find(delegate(AccountReference rule) { 
                            return rule.AccountName == acct.AccountName; }) == null)
                        this.membersToRemove.Add(acct);   
                }

                // Pending adds are dropped together with the visible list, so nothing added before
                // the clear is still sent.
                members_.Clear();
                if (this.membersToAdd != null)
                    this.membersToAdd.Clear();

                NoteModification(AccountProperties.Members);
            }
        }
    }
}
