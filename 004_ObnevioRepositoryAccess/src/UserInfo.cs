using System;
#pragma warning disable 1591

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Encapsulates information about a named user account.
    /// </summary>
    [Serializable()]
    public sealed class UserInfo : AccountInfo
    {
        /// <summary>
        /// Gets the kind of the account.  Overridden to return <see cref="TrusteeType.ObnevioUser"/>.
        /// </summary>
        public override TrusteeType TrusteeType
        {
            // Fixed for every instance, so a UserInfo is always reported to the server as a named
            // user rather than a group.
            get { return TrusteeType.ObnevioUser; }
        }

        /// <summary>
        /// Sets the password for this account.  
        /// </summary>
        /// <exception cref="ArgumentNullException">Value is <b>null</b></exception>
        public string Password
        {
            set
            {
                // A null password is rejected here; an empty string is accepted and passed on as
                // the new password.
                if (value == null)
                    throw new ArgumentNullException("value");

                // There is no getter, so the value is only held until the account is saved; it is
                // marked modified even when it equals the previous value.
                password_ = value;
                NoteModification(AccountProperties.Password);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the user can change his own password.
        /// </summary>
        public bool CanChangePassword
        {
            get { return this.canChangePassword; }
            set
            {
                // Setting the same value again changes nothing and marks nothing, so an unchanged
                // flag is not resent.
                if (value != this.canChangePassword)
                {
                    this.canChangePassword = value;
                    // The flag has inverted meaning: true clears PasswordNotChangable and false
                    // sets it. Other bits in flags are kept.
                    this.flags = (this.canChangePassword ?
                        (this.flags & ~AccountFlags.CannotChangePassword) :
                        (this.flags | AccountFlags.CannotChangePassword));
                    NoteModification(AccountProperties.Flags);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this account is permitted to use passwords
        /// for authentication.
        /// </summary>
        public bool CanUsePassword
        {
            get { return this.canUsePassword; }
            set
            {
                if (value != this.canUsePassword)
                {
                    this.canUsePassword = value;
                    // Inverted like CanChangePassword: allowing passwords clears
                    // PasswordNotUsable.
                    this.flags = (this.canUsePassword ?
                        (this.flags & ~AccountFlags.CannotUsePassword) :
                        (this.flags | AccountFlags.CannotUsePassword));
                    NoteModification(AccountProperties.Flags);
                }
            }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether this account is disabled.
        /// </summary>
        public bool IsDisabled
        {
            get { return this.disabled; }
            set
            {
                if (value != this.disabled)
                {
                    this.disabled = value;
                    // Direct mapping: disabling sets the Disabled bit and enabling clears it, with
                    // the other bits left as they are.
                    this.flags = (this.disabled ?
                        (this.flags | AccountFlags.Disabled) : (this.flags & ~AccountFlags.Disabled));
                    NoteModification(AccountProperties.Flags);
                }
            }
        }

        /// <summary>
        /// Gets the date and time, in Universal Coordinated Time (UTC), 
        /// of the most recent logon by this account.
        /// </summary>
        /// <remarks>Returns <see cref="DateTime.MinValue"/> if the account has never logged on.</remarks>
        public DateTime LastLogOnUtc
        {
            get { return this.lastLogOn; }
        }

        /// <summary>
        /// Gets the date and time, in the session's local time zone,
        /// of this account's most recent log on.
        /// </summary>
        /// <remarks>Returns <see cref="DateTime.MinValue"/> if the account has never logged on.</remarks>
        public DateTime LastLogOn
        {
            get
            {
                // MinValue means "never", so it is returned as is rather than shifted by the
                // session's time zone offset.
                if (LastLogOnUtc == DateTime.MinValue)
                    return LastLogOnUtc;

                // Converted on every read through the session locale, so the result follows the
                // session's current time zone and not the one in effect when the value was loaded.
                return Session.GetSessionLocale().ToLocalTime(LastLogOnUtc);
            }
        }

        /// <summary>
        /// Gets the date and time, in Universal Coordinated Time (UTC),
        /// of the most recent logout by this account.
        /// </summary>
        /// <remarks>Returns <see cref="DateTime.MinValue"/> if the account has never logged out.</remarks>
        public DateTime LastLogOutUtc
        {
            get { return this.lastLogOut; }
        }

        /// <summary>
        /// Gets the date and time, in the session's local time zone,
        /// of this account's most recent log out.
        /// </summary>
        /// <remarks>Returns <see cref="DateTime.MinValue"/> if the account has never logged out.</remarks>
        public DateTime LastLogOut
        {
            get
            {
                // Same rule as LastLogOn: the MinValue sentinel is never converted.
                if (LastLogOutUtc == DateTime.MinValue)
                    return LastLogOutUtc;

                return Session.GetSessionLocale().ToLocalTime(LastLogOutUtc);
            }
        }

        /// <summary>
        /// Gets the date and time, in Universal Coordinated Time (UTC),
        /// of the last change to the password for this account.
        /// </summary>
        /// <remarks>Returns <see cref="DateTime.MinValue"/> if the account has never logged a password change,
        /// as in the case of LDAP users.</remarks>
        public DateTime LastPasswordChangeUtc
        {
            get { return this.lastPasswordChange; }
        }

        /// <summary>
        /// Gets the date and time, in the session's local time zone,
        /// of the last change to the password for this account.
        /// </summary>
        /// <remarks>Returns <see cref="DateTime.MinValue"/> if the account has never logged a password change,
        /// as in the case of LDAP users.</remarks>
        public DateTime LastPasswordChange
        {
            get
            {
                // Same rule as LastLogOn. LDAP users keep MinValue because no password change is
                // recorded.
                if (LastPasswordChangeUtc == DateTime.MinValue)
                    return LastPasswordChangeUtc;

                return Session.GetSessionLocale().ToLocalTime(LastPasswordChangeUtc);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this user must change his password
        /// before logging on.
        /// </summary>
        /// <remarks>
        /// This property is equivalent to the <see cref="TemporaryPasswordAgeLimit"/> property,
        /// which offers fuller control of the properties of a temporary password. The relationship
        /// between these two properties is as follows:
        /// 
        /// <list type="table">
        /// <listheader>
        ///   <term>TemporaryPasswordAgeLimit</term>
        ///   <term>MustChangePassword</term>
        /// </listheader>
        /// <item>
        ///   <description>-1 (temporary password not in effect)</description>
        ///   <description>False</description>
        /// </item>
        /// <item>
        ///   <description>Any zero or positive value</description>
        ///   <description>True</description>
        /// </item>
        /// </list>
        /// 
        /// Setting this property to True causes the <b>TemporaryPasswordAgeLimit</b> to
        /// be set to 0.  Setting this property to False causes <b>TemporaryPasswordAgeLimit</b> to
        /// be set to -1.
        /// </remarks>
        public bool MustChangePassword
        {
            // Derived from TemporaryPasswordAgeLimit alone. Any value of 0 or more, such as 0 or
            // 30, reads as true, and only -1 reads as false.
            get { return (TemporaryPasswordAgeLimit != -1); }
            set
            {
                // Setting true always resets the limit to 0, which discards a larger limit such as
                // 30 that may already be set.
                if (value)
                    TemporaryPasswordAgeLimit = 0;
                else
                    TemporaryPasswordAgeLimit = -1;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this user's password never expires.
        /// </summary>
        public bool PasswordNeverExpires
        {
            get { return this.passwordNeverExpires; }
            set
            {
                if (value != this.passwordNeverExpires)
                {
                    this.passwordNeverExpires = value;
                    // Direct mapping: true sets NoPasswordExpiry.
                    this.flags = (this.passwordNeverExpires ?
                        (this.flags | AccountFlags.PasswordNeverExpires) :
                        (this.flags & ~AccountFlags.PasswordNeverExpires));
                    NoteModification(AccountProperties.Flags);
                }
            }
        }

        /// <summary>
        /// Gets or sets the age limit of a temporary password.
        /// </summary>
        /// <value>
        /// The number of days which a temporary password expires.  Must be -1
        /// (temporary password not in effect) or a number greater than or equal to zero. If the value is equal to -1,
        /// the <see cref="MustChangePassword"/> property will be False. Otherwise, 
        /// the <see cref="MustChangePassword"/> property will be True.
        /// </value>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="value"/>
        /// is less than -1.</exception>
        public int TemporaryPasswordAgeLimit
        {
            get { return this.tempPassword; }
            set
            {
                // -1 is the "not in effect" sentinel, so it is the only negative value accepted.
                if (value < -1)
                    throw new ArgumentOutOfRangeException("value");

                // Only a real change marks TempPassword as modified.
                if (value != this.tempPassword)
                {
                    this.tempPassword = value;
                    NoteModification(AccountProperties.TempPassword);
                }
            }
        }

        /// <summary>
        /// Gets or sets the status of this named user.
        /// </summary>
        public NamedUserStatus NamedUserStatus
        {
            get { return status; }
            set
            {
                // Only a real change marks UserStatus as modified.
                if (status != value)
                {
                    status = value;
                    NoteModification(AccountProperties.UserStatus);
                }
            }
        }

        #region constructors

        /// <summary>
        /// Creates an empty object.
        /// </summary>
        public UserInfo() { }

        /// <summary>
        /// Initializes a UserInfo object encapsulating information about a user.
        /// </summary>
        /// <param name="userId">User ID.</param>
        /// <param name="session">Session object.</param>
        internal UserInfo(int userId, Session session)
            : base(session)
        {
            this.id = userId;
        }

        /// <summary>
        /// Initializes a UserInfo object encapsulating information about a user,
        /// not yet modified, assigned to the specified session.
        /// </summary>
        /// <param name="session">Session object.</param>
        internal UserInfo(Session session)
            : base(session) { }

        /// <summary>
        /// Creates a shallow copy of another UserInfo object.
        /// </summary>
        /// <param name="source">Object to copy.</param>
        public UserInfo(UserInfo source)
            : base(source)
        {
            // The copy goes through the setters, so each copied value is recorded as a
            // modification of the new object. A null source password makes this setter throw
            // ArgumentNullException.
            Password = source.password_;
            IsDisabled = source.disabled;
            // Copies the source's TemporaryPasswordAgeLimit, so a positive age limit on the
            // source is kept and MustChangePassword follows from it.
            TemporaryPasswordAgeLimit = source.TemporaryPasswordAgeLimit;
            PasswordNeverExpires = source.passwordNeverExpires;
            CanChangePassword = source.canChangePassword;
            CanUsePassword = source.canUsePassword;
            NamedUserStatus = source.status;
        }

        #endregion
    }
}
