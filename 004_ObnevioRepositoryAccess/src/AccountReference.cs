using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// Represents the security principal of an account used in ACLs. An account can be a
	/// local or domain Windows account, or an LDAP account. This class only provides read-only information.
	/// </summary>
	public sealed class AccountReference : IComparable<AccountReference>, IEquatable<AccountReference>
	{
		#region Fields

		SecurityIdentifier accountSid;
		int accountId;
		string friendlyName;
		string accountName;
		bool isWinComplete;
		bool isUser;

		/// <summary>
		/// Pipe-separated field lists sent as the "fields" query value. ParseResponse only
		/// recognises the attribute and element names listed here, so both must change together.
		/// </summary>
		const string LfFieldsString = "id|name|sid|tt";
		const string LdapFieldsString = "name|distinguishedname|isuser|sid";

		#endregion

		#region Properties

		/// <summary>
		/// Gets the type of account this object 'refers' to.
		/// </summary>
		public TrusteeType TrusteeType { get; private set; }

		/// <summary>
		/// Gets the distinguished name of the account or an empty string if the name has not been retrieved.
		/// </summary>
		public string AccountName
		{
			get
			{
				// Only Windows accounts fill in a missing name, by a local lookup from the SID.
				// Other types keep whatever the constructor or server supplied.
				if (string.IsNullOrEmpty(accountName) && TrusteeType == TrusteeType.WindowsAccount)
					CheckWindowsAccount();
				// Never returns null, so callers can compare the result without a null check.
				return accountName ?? "";
			}
		}

		/// <summary>
		/// Gets the display name of the account or an empty string if the name has not been retrieved.
		/// </summary>
		public string LdapFriendlyName => friendlyName ?? "";

		/// <summary>
		/// Gets if the trustee is a Windows domain user or local account, or if it is an LDAP user account.
		/// </summary>
		public bool IsUser
		{
			get
			{
				// For a Windows account, IsUser is known only after the local lookup, so the
				// getter runs it first and may throw if the name cannot be resolved.
				if (TrusteeType == TrusteeType.WindowsAccount)
					CheckWindowsAccount();
				return isUser;
			}
			private set { isUser = value; }
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Constructs an <code>AccountReference</code> from an account distinguished name, which will then
		/// attempt to retrieve the corresponding Windows account SID.
		/// </summary>
		/// <param name="accountName">The distinguished name of an account.</param>
		/// <param name="session">A repository session object.</param>
		/// <exception cref="System.ArgumentException">If <paramref name="accountName"/> is null or an empty string.</exception>
		/// <exception cref="System.ArgumentNullException"><paramref name="session"/> is null.</exception>
		/// <exception cref="ObnevioRepositoryException">The <paramref name="accountName"/> does not represent an existing account identifiable by the repository.</exception>
		/// <remarks>If the account name begins with 'CN=', the argument is assumed to be an LDAP DN, otherwise
		/// it is assumed to be a Windows domain or local account.</remarks>
		public AccountReference(string accountName, Session session)
		{
			if (string.IsNullOrEmpty(accountName))
				throw new ArgumentException(
					Properties.Resources.EIC_INVALID_NAME, "accountName");
			if (session == null)
				throw new ArgumentNullException("session");

			this.accountName = accountName;

			// The lowercased copy is used only to classify the name; accountName keeps the
			// caller's casing.
			var name = accountName.ToLowerInvariant();

			if (name.Contains("\\"))
			{
				TrusteeType = TrusteeType.WindowsAccount;
				return;
			}
			else if (name.Contains("@"))
			{
				// An '@' name serves as both the friendly name and the account name, and is looked
				// up on the LDAP endpoint.
				friendlyName = accountName;
				TrusteeType = TrusteeType.LdapAccount;
			}
			else if (name.StartsWith("cn=", StringComparison.OrdinalIgnoreCase))
				TrusteeType = TrusteeType.LdapAccount;

			// A name that matches none of the patterns keeps the default TrusteeType and is looked
			// up on the trustee endpoint, as a path component.
			GetFromServer(GetUri(), session);
		}

		/// <summary>
		/// Constructs an <code>AccountReference</code> from an account user name or SAM account name,
		/// or an LDAP friendly name or user name.
		/// </summary>
		/// <param name="accountId">The identifier corresponding to the trustee.</param>
		/// <param name="session">A repository session object.</param>
		/// <exception cref="ArgumentOutOfRangeException">If <paramref name="accountId"/> is an invalid (less than 1) ID.</exception>
		/// <exception cref="System.ArgumentNullException"><paramref name="session"/> is null.</exception>
		public AccountReference(int accountId, Session session)
		{
			// IDs start at 1 because GetUri treats 0 as "no ID" and falls back to the SID or the
			// name.
			if (accountId < 1)
				throw new ArgumentOutOfRangeException("accountId");
			if (session == null)
				throw new ArgumentNullException("session");

			this.accountId = accountId;
			GetFromServer(GetUri(), session);
		}

		/// <summary>
		/// Constructs an <code>AccountReference</code> from a <code>SecurityIdentifier</code>.
		/// </summary>
		/// <param name="accountSid">A SecurityIdentifier representing the account.</param>
		/// <param name="session">A repository session object.</param>
		/// <exception cref="System.ArgumentNullException">If <paramref name="accountSid"/> is null.</exception>
		/// <exception cref="System.ArgumentNullException"><paramref name="session"/> is null.</exception>
		/// <exception cref="ObnevioRepositoryException">The <paramref name="accountSid"/> does not represent an existing account identifiable by the repository.</exception>
		public AccountReference(SecurityIdentifier accountSid, Session session)
		{
			if (accountSid == null)
				throw new ArgumentNullException("accountSid");

			this.accountSid = accountSid;
			// Windows SIDs are resolved locally, so the session is checked only after this return
			// and may be null for them.
			if (IsWindowsAccountSid(accountSid))
			{
				TrusteeType = TrusteeType.WindowsAccount;
				return;
			}
			if (session == null)
				throw new ArgumentNullException("session");

			// A SID that is neither Windows nor LDAP keeps the default type and is sent to the
			// trustee endpoint as a path component.
			if (IsLdapAccountSid(accountSid))
				TrusteeType = TrusteeType.LdapAccount;

			GetFromServer(GetUri(), session);
		}

		/// <summary>
		/// Constructs an <code>AccountReference</code> from an <code>IdentityReference</code> object.
		/// </summary>
		/// <param name="ident">An <code>IdentityReference</code>.</param>
		/// <param name="session">A repository session object.</param>
		/// <exception cref="ObnevioRepositoryException">The <paramref name="ident"/> does not represent an existing account identifiable by the repository.</exception>
		/// <remarks>The identity reference must be translatable to a Windows SID.</remarks>
		public AccountReference(IdentityReference ident, Session session) : this((SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier)), session)
		{ }

		#endregion

		#region Internal Members

		/// <summary>
		/// Constructs an <code>AccountReference</code> from an <see cref="AccountInfo"/> object.
		/// </summary>
		/// <param name="account">A valid <see cref="AccountInfo"/> object.</param>
		/// <remarks>The constructor copies all values of <paramref name="account"/>,
		/// so further changes to it will not be reflected in this object.</remarks>
		public AccountReference(AccountInfo account)
		{
			friendlyName = accountName = account.Name;
			accountSid = account.Sid;
			TrusteeType = account.TrusteeType;
			// Only ObnevioUser counts as a user here. For a Windows account, the IsUser getter
			// may still overwrite this after the local lookup.
			IsUser = TrusteeType == TrusteeType.ObnevioUser;
		}

		/// <summary>
		/// Constructs an <code>AccountReference</code> with all the given information.
		/// This constructor is internal to the API.
		/// </summary>
		/// <param name="accountSid">A security identifier representing the account.</param>
		/// <param name="accountName">The distinguished name of an account.</param>
		/// <param name="friendlyName">The SAM account name or friendly name of an account.</param>
		/// <param name="isUser">True if the account is that of a user.</param>
		/// <param name="type">The trustee type.</param>
		internal AccountReference(SecurityIdentifier accountSid, string accountName, string friendlyName, bool isUser, TrusteeType type)
		{
			IsUser = isUser;
			this.accountSid = accountSid;
			this.accountName = accountName;
			this.friendlyName = friendlyName;
			TrusteeType = type;
		}

		/// <summary>
		/// Constructs an <code>AccountReference</code> from an <code>XmlReader</code>.
		/// This constructor is used internally to the API.
		/// </summary>
		/// <param name="reader"></param>
		internal AccountReference(XmlReader reader)
		{
			string value;
			// The reader must already be positioned on the element. Its attributes are read in
			// place, and only the trustee branch advances the reader.
			if (reader.LocalName == "winacct")
			{
				value = reader.GetAttribute("name");
				if (value != null)
					accountSid = new SecurityIdentifier(value);
				TrusteeType = TrusteeType.WindowsAccount;
			}
			else if (reader.LocalName == "ldapacct")
			{
				accountName = reader.GetAttribute("distinguishedname");
				friendlyName = reader.GetAttribute("name");
				value = reader.GetAttribute("sid");
				if (value != null)
					accountSid = new SecurityIdentifier(value);
				IsUser = reader.GetAttribute("isuser") == "1";
				TrusteeType = TrusteeType.LdapAccount;
			}
			else if (reader.LocalName == "trustee")
			{
				accountName = reader.GetAttribute("name");
				value = reader.GetAttribute("sid");
				if (!string.IsNullOrEmpty(value))
					accountSid = new SecurityIdentifier(value);
				// A trustee with content is scanned up to its own end element, and only the tt
				// child is used.
				if (!reader.IsEmptyElement)
				{
					while (reader.Read())
					{
						if (reader.LocalName == "trustee"
							&& reader.NodeType == XmlNodeType.EndElement
							&& reader.NamespaceURI == XmlUtil.LfNamespace)
							break;
						else if (reader.LocalName == "tt" && reader.NodeType == XmlNodeType.Element
							&& reader.NamespaceURI == XmlUtil.LfNamespace)
						{
							// Any tt text other than "group" marks a user. Without a tt element
							// IsUser stays false, which yields ObnevioGroup.
							IsUser = reader.ReadString() != "group";
						}
					}
				}
				else
					reader.Read();
				TrusteeType = IsUser ? TrusteeType.ObnevioUser : TrusteeType.ObnevioGroup;
			}
		}

		#endregion

		/// <summary>
		/// Converts the account account to a <code>SecurityIdentifier</code>.
		/// </summary>
		/// <returns></returns>
		/// <exception cref="ObnevioRepositoryException">If the Windows account cannot be found.</exception>
		[SecuritySafeCritical]
		public SecurityIdentifier ToSecurityIdentifier()
		{
			// The lookup acts only for Windows accounts, so other types can still return null
			// here.
			if (accountSid == null)
				CheckWindowsAccount();
			return accountSid;
		}

		/// <summary>
		/// Tests if lhs is the principal of this instance.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			if (!(obj is AccountReference lhs))
				return false;
			// Goes through ToSecurityIdentifier, so comparing may trigger a Windows lookup and
			// throw if the account name cannot be resolved.
			return ToSecurityIdentifier().Equals(lhs.ToSecurityIdentifier());
		}

		/// <summary>
		/// Returns a hashcode.
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode() => ToSecurityIdentifier().GetHashCode();

		/// <summary>
		/// Returns the <see cref="AccountName"/> or the <see cref="SecurityIdentifier"/>.
		/// </summary>
		/// <returns></returns>
		[SecuritySafeCritical]
		public override string ToString()
		{
			// Unlike AccountName, this returns the raw field, so a non-Windows account with no
			// name gives null.
			if (TrusteeType == TrusteeType.WindowsAccount)
				CheckWindowsAccount();
			return accountName;
		}

		#region IComparable Members

		/// <summary>
		/// Compares this instance to another <see cref="AccountReference"/> object.
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public int CompareTo(AccountReference other)
		{
			// Any instance sorts after null.
			if (other == null)
				return int.MaxValue;
			// Compares the SIDs, after the lookup of a Windows account that Equals(object) performs.
			return ToSecurityIdentifier().CompareTo(other.ToSecurityIdentifier());
		}

		#endregion

		#region IEquatable<AccountReference> Members

		/// <summary>
		/// Compares this instance to another <see cref="AccountReference"/> object.
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public bool Equals(AccountReference other)
		{
			return !ReferenceEquals(other, null) && ToSecurityIdentifier().Equals(other.ToSecurityIdentifier());
		}

		#endregion

		#region Operators

		/// <summary>
		/// Returns if <paramref name="lhs"/> is equal to <paramref name="rhs"/>.
		/// </summary>
		/// <param name="lhs"></param>
		/// <param name="rhs"></param>
		/// <returns></returns>
		public static bool operator ==(AccountReference lhs, AccountReference rhs)
		{
			// Two nulls are equal. Otherwise the result comes from Equals(AccountReference), which
			// compares the SIDs.
			return ReferenceEquals(lhs, null) && ReferenceEquals(rhs, null) || !ReferenceEquals(lhs, null) && lhs.Equals(rhs);
		}

		/// <summary>
		/// Returns if <paramref name="lhs"/> does not equal <paramref name="rhs"/>.
		/// </summary>
		/// <param name="lhs"></param>
		/// <param name="rhs"></param>
		/// <returns></returns>
		public static bool operator !=(AccountReference lhs, AccountReference rhs)
		{
			return !(lhs == rhs);
		}

		#endregion

		#region Static utilities

		/// <summary>
		/// Tests if a PSID represents a repository user or group.
		/// </summary>
		/// <param name="sid"></param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException"><paramref name="sid"/> is null.</exception>
		public static bool IsAccountSid(SecurityIdentifier sid)
		{
			if (sid == null)
				throw new ArgumentNullException("sid");
			// Repository and LDAP SIDs are recognised only by a 32-byte length and a fixed header
			// pattern. The two patterns differ only in byte 8.
			if (sid.BinaryLength == 32)
			{
				var raw = new byte[32];
				sid.GetBinaryForm(raw, 0);
				if (raw[0] == 0x1 && raw[1] == 0x6 && raw[7] == 0x9 && raw[8] == 0xad && raw[9] == 0xdc && raw[10] == 0xba)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Tests if a PSID represents an LDAP user or group.
		/// </summary>
		/// <param name="sid"></param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException"><paramref name="sid"/> is null.</exception>
		public static bool IsLdapAccountSid(SecurityIdentifier sid)
		{
			if (sid == null)
				throw new ArgumentNullException("sid");
			if (sid.BinaryLength == 32)
			{
				var raw = new byte[32];
				sid.GetBinaryForm(raw, 0);
				if (raw[0] == 0x1 && raw[1] == 0x6 && raw[7] == 0x9 && raw[8] == 0xab && raw[9] == 0xdc && raw[10] == 0xba)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Tests if a PSID represents a Windows SID.
		/// </summary>
		/// <param name="sid"></param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException"><paramref name="sid"/> is null.</exception>
		public static bool IsWindowsAccountSid(SecurityIdentifier sid)
		{
			if (sid == null)
				throw new ArgumentNullException("sid");
			// Byte 0 of a binary SID is its revision and byte 1 its sub-authority count. Requiring
			// at most 5 keeps out the 32-byte forms, which carry 6 sub-authorities (8 + 6 × 4 = 32
			// bytes).
			if (sid.BinaryLength > 5)
			{
				var raw = new byte[sid.BinaryLength];
				sid.GetBinaryForm(raw, 0);
				if (raw[0] == 0x1 && raw[1] <= 0x5)
					return true;
			}
			return false;
		}

		#endregion

		/// <summary>
		/// Converts the account name into a SID or converts the SID into an account name if the account name is empty.
		/// </summary>
		/// <exception cref="ObnevioRepositoryException">If the Windows account cannot be found.</exception>
		[SecuritySafeCritical]
		private void CheckWindowsAccount()
		{
			// Runs at most once per instance. isWinComplete is set even when the SID-to-name
			// lookup fails.
			if (isWinComplete || TrusteeType != TrusteeType.WindowsAccount)
				return;

			// look up the account and see what's goin' down
			if (!string.IsNullOrEmpty(accountName))
			{
				// Both sizes are passed by reference and overwritten with the actual lengths. A
				// result that does not fit makes the call fail, which throws below.
				uint saslen = (uint)SecurityIdentifier.MaxBinaryLength;
				var sasraw = new byte[(int)saslen];
				var refBuffer = new StringBuilder(128);
				uint refLen = (uint)refBuffer.Capacity;

				// A null system name means the lookup is made on the local machine.
				if (NativeMethods.LookupAccountName(null, accountName, sasraw, ref saslen, refBuffer, ref refLen, out var use))
				{
					accountSid = new SecurityIdentifier(sasraw, 0);
					IsUser = use == NativeMethods.SID_NAME_USE.User;
				}
				else
					throw new ObnevioRepositoryException(Properties.Resources.EIC_TRUSTEE_INVALID_DOMAIN_ACCOUNT, null);
			}
			else if (accountSid != null)
			{
				// convert to username
				var sasraw = new byte[accountSid.BinaryLength];
				accountSid.GetBinaryForm(sasraw, 0);

				var sb = new StringBuilder(256);
				var sbRef = new StringBuilder(128);
				uint size = (uint)sb.Capacity;
				uint refSize = (uint)sbRef.Capacity;

				if (NativeMethods.LookupAccountSid(null, sasraw, sb, ref size, sbRef, ref refSize, out var use))
				{
					accountName = sb.ToString();
					if (!accountName.Contains(@"\") && sbRef.Length != 0)
						accountName = sbRef + "\\" + accountName;
					IsUser = use == NativeMethods.SID_NAME_USE.User;
				}
				else
					// failed, so let's just keep the username as the PSID
					accountName = accountSid.ToString();
			}

			// Also set when neither a name nor a SID is present, so later calls return at once.
			isWinComplete = true;
		}

		private void GetFromServer(HttpUrl uri, Session session)
		{
			using (var req = session.CreateRequest(uri))
			using (var resp = session.SendRequest(req))
			{
				// Any status other than 200 is turned into an exception before the body is parsed.
				if ((int)resp.StatusCode != 200)
					throw ProtocolUtil.DecodeError(resp);

				var reader = XmlUtil.GetStdReader(resp.GetResponseStream());
				ParseResponse(reader);
				reader.Close();
			}
		}

		private void ParseResponse(XmlReader reader)
		{
			// LDAP lookups answer with an ldapacct element and all others with trustee. A missing
			// element means a malformed response.
			bool isLdap = TrusteeType == TrusteeType.LdapAccount; 
			if (isLdap ? !reader.ReadToFollowing("ldapacct", XmlUtil.LfNamespace) : !reader.ReadToFollowing("trustee", XmlUtil.LfNamespace))
				throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

			// The first pass is on the element itself, whose name matches no case; each later pass
			// reads one attribute.
			do
			{
				if (reader.LocalName == "name")
				{
					// Outside LDAP mode the name moves to accountName and the friendly name is
					// cleared.
					friendlyName = reader.Value;
					if (TrusteeType != TrusteeType.LdapAccount)
					{
						accountName = friendlyName;
						friendlyName = null;
					}
				}
				else if (reader.LocalName == "id")
					accountId = reader.ReadContentAsInt();
				else if (reader.LocalName == "sid")
					accountSid = new SecurityIdentifier(reader.Value);
				else if (reader.LocalName == "distinguishedname")
					accountName = reader.Value;
				else if (reader.LocalName == "sid")
					accountSid = new SecurityIdentifier(reader.Value);
				else if (reader.LocalName == "isuser")
					IsUser = reader.Value == "1";
			}
			while (reader.MoveToNextAttribute());

			// Child elements are read until the closing trustee or ldapacct element.
			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace)
				{
					if (reader.LocalName == "id")
					{
						// An id element must be followed directly by a text node.
						if (!reader.Read() || reader.NodeType != XmlNodeType.Text)
							throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
						accountId = reader.ReadContentAsInt();
					}
					else if (reader.LocalName == "sid")
						accountSid = new SecurityIdentifier(reader.ReadString());
					else if (reader.LocalName == "tt")
					{
						// Any value other than "user" becomes ObnevioGroup. This overrides the
						// type set by the constructor.
						TrusteeType = reader.ReadString() == "user" ? TrusteeType.ObnevioUser : TrusteeType.ObnevioGroup;
						IsUser = TrusteeType == TrusteeType.ObnevioUser;
					}
					else if (reader.LocalName == "isuser") // Data in LDAP mode
						IsUser = reader.ReadString() == "isuser";
				}
				else if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == XmlUtil.LfNamespace)
				{
					if (reader.LocalName == "trustee" || reader.LocalName == "ldapacct")
					{
						// Steps past the end element so the reader rests on the following node.
						reader.Read(); // advance to next element
						return;
					}
				}
			}
		}

		private HttpUrl GetUri()
		{
			// LDAP prefers a SID query, then the name as a path. Trustee prefers the id, then the
			// SID, then the name. With none of these set, it throws.
			if (TrusteeType == TrusteeType.LdapAccount)
			{
				var uri = new HttpUrl("/+LF/ldapacct");
				if (accountSid != null)
					uri.InsertQuery("sid", accountSid.Value);
				else if (!string.IsNullOrEmpty(accountName))
					uri.AddPathComponent(accountName);
				else
					throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
				uri.InsertQuery("fields", LdapFieldsString);
				return uri;
			}
			else
			{
				var uri = new HttpUrl("/+LF/trustee");
				if (accountId > 0)
					uri.InsertQuery("id", accountId.ToString(CultureInfo.InvariantCulture));
				else if (accountSid != null)
					uri.AddPathComponent(accountSid.Value);
				else if (!string.IsNullOrEmpty(accountName))
					uri.AddPathComponent(accountName);
				else
					throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);

				uri.InsertQuery("fields", LfFieldsString);
				return uri;
			}
		}
	}

}
