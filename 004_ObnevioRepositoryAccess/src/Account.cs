using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Xml;
using System.Security.Principal;
using System.Globalization;
using Obnevio.HttpClient;
using LF=Obnevio.RepositoryAccess.Properties.Resources;

namespace Obnevio.RepositoryAccess
{
	public static class Account
	{
		#region Public methods

		#region Create/Update/Delete

		/// <summary>Creates either a user or group account on the server depending upon the derived class of the <paramref name="info"/> object</summary>
		/// <param name="info">The account info object that describes the account to be created.</param>
		/// <param name="autoRename">Takes a boolean. When set to true, the account will are automatically renamed if name conflicts occur.</param>
		/// <param name="session">A session object that was opened with administrative rights to the account being created.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="info"/>,or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the request with an error condition.
		/// For example:<list type="bullet">
		/// <listheader>
		///		<description>If a duplicate user/group is already saved on the server, server returns:</description>
		/// </listheader>
		/// <item><term><see cref="ObnevioErrorCodes.DuplicateObjectFound"/></term> <description>if autoRename is set to false.</description></item>
		/// <item><term><see cref="ObnevioErrorCodes.InvalidTrusteeName"/></term> <description>if the name is blank or longer than 80 characters.</description></item>
		/// <item><term><see cref="ObnevioErrorCodes.InvalidTrusteeSID"/></term> <description>if the sid is longer than 64 characters and not null.</description></item>
		/// <item><term><see cref="ObnevioErrorCodes.InvalidTrusteeTemporaryPassword"/></term> <description>if the temporary password is not null and not alphanumeric.</description></item>
		/// <item><term><see cref="ObnevioErrorCodes.InvalidTrusteeType"/></term> <description>if the type field is not <see cref="TrusteeType.ObnevioUser">user</see>, <see cref="TrusteeType.ObnevioGroup">group</see>, or <see cref="TrusteeType.ObnevioNamedUser">named user</see>.</description></item>
		/// </list></exception>
		/// <example>
		/// <para>This
		/// example creates a user, and a group named "Application Users" whose members
		/// will be the user.
		/// </para>
		/// <code>
		/// LF.AccountInfo user = new LF.UserInfo("TestUser1");
		/// LF.Session session = new LF.Session("administrator", "admin@repository.example:19989/Repo1");
		/// LF.Account.Create(user);
		/// // auto-rename the group if a group with the same name already exists
		/// LF.AccountInfo group =new LF.GroupInfo("Application Users");
		/// group = LF.Account.Create(group, true, session);
		/// Console.WriteLine("{0} was saved as {1}", "Application Users", group.Name);	
		/// LF.AccountReference temp = new LF.AccountReference("Application Users", session);
		/// LF.AccountReference[] members = { new LF.AccountReference("TestUser1", session) };
		/// LF.Account.AddMembersToGroup(temp, members, session);
		/// </code>
		/// </example>
		public static AccountInfo Create(AccountInfo info, bool autoRename, Session session)
		{
			if (info == null)
				throw new ArgumentNullException("info");
			if (session == null)
				throw new ArgumentNullException("session");

			// A copy is saved instead of the caller's object, so the caller's info keeps its
			// original name and session while the returned object carries the server-assigned id,
			// sid and possibly a renamed name.
			AccountInfo newInfo;
			Type type = info.GetType();
			// The exact runtime type is compared, not assignability, so any subclass of GroupInfo
			// or UserInfo is rejected as unrecognized.
			if (type == typeof(GroupInfo))
				newInfo = new GroupInfo((GroupInfo)info);
			else if (type == typeof(UserInfo))
				newInfo = new UserInfo((UserInfo)info);
			else
				throw new ArgumentException("Unrecognized account type", "info");
			// The copy needs the session before Save, because Save talks to the server through it.
			newInfo.mySession = session;

			if (autoRename)
			{
				bool retry = true;
				int tries = 0;
				while (retry)
				{
					try
					{
						// Only a duplicate-name failure is retried; every other exception
						// propagates out of the loop at once.
						newInfo.Save();
						retry = false;

					}
					catch (DuplicateObjectException)
					{
						// The candidate name is always derived from the caller's original name and
						// a rising try count, never from the last rejected candidate, so suffixes
						// do not pile up. The loop has no upper bound: it ends only when Save
						// succeeds or throws something other than DuplicateObjectException.
						newInfo.Name = LFUtil.GetCandidateName(info.Name, ++tries, 47);
					}
				}
			}
			else
				newInfo.Save();

			// When autoRename is on, the returned Name may differ from info.Name; callers must
			// read it back from the result.
			return newInfo;
		}

		/// <summary>Update the specified account on the server with the supplied account info.</summary>
		/// <param name="accountId">The repository ID of the account to update (a user or group).</param>
		/// <param name="info">Specifies the information to send to the server.</param>
		/// <param name="session">A session with rights to modify membership of the account.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="info"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The <paramref name="accountId"/> must be a number greater than 0.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the request with an error condition.
		/// For example:<list type="bullet">
		/// <listheader>
		/// <description>If a duplicate user/group is already saved on the server, server returns </description>
		/// </listheader>
		/// <item><term><see cref="DuplicateObjectException"/></term> <description>if autoRename is set to false.</description></item>
		/// <item><term><see cref="InvalidAccountNameException"/></term> <description>if the name is blank.</description></item>
		/// <item><term><see cref="ObnevioErrorCodes.InvalidTrusteeSID"/></term> <description>if the sid is longer than 64 characters and not null</description></item>
		/// <item><term><see cref="ObnevioErrorCodes.InvalidTrusteeTemporaryPassword"/></term> <description>if the temporary password is not null and not alphanumeric</description></item>
		/// <item><term><see cref="ObnevioErrorCodes.InvalidTrusteeType"/></term> <description>if the type field is not <see cref="TrusteeType.ObnevioUser">user</see>, <see cref="TrusteeType.ObnevioGroup">group</see>, or <see cref="TrusteeType.ObnevioNamedUser">named user</see>.</description></item></list>
		/// </exception>
		public static void Update(int accountId, AccountInfo info, Session session)
		{
			// Ids below 1 are rejected before any request is built.
			if (accountId < 1)
				throw new ArgumentOutOfRangeException("accountId");
			if (info == null)
				throw new ArgumentNullException("info");
			if (session == null)
				throw new ArgumentNullException("session");

			// An update always sends Overwrite "T" and expects 200 back from the server.
			SaveToServer(info, GetUri(accountId), false, session);
		}

		/// <summary>Updates the specified account on the server with the supplied account info.</summary>
		/// <param name="info">Specifies the information to send to the server.</param>
		/// <param name="accountSid">The Windows SID of the account to update (a user or group).</param>
		/// <param name="session">A session with rights to modify membership of the account.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="info"/>, <paramref name="accountSid"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the request with an error condition.
		/// For example:<list type="bullet">
		/// <listheader>
		/// <description>If a duplicate user/group is already saved on the server, server returns </description>
		/// </listheader>
		/// <item><term><see cref="DuplicateObjectException"/></term> <description>if autoRename is set to false.</description></item>
		/// <item><term><see cref="InvalidAccountNameException"/></term> <description>if the name is longer than 80 characters or blank.</description></item>
		/// <item><term><see cref="ObnevioErrorCodes.InvalidTrusteeSID"/></term> <description>if the sid is longer than 64 characters and not null.</description></item>
		/// <item><term><see cref="ObnevioErrorCodes.InvalidTrusteeTemporaryPassword"/></term> <description>if the temporary password is not null and not alphanumeric.</description></item>
		/// <item><term><see cref="ObnevioErrorCodes.InvalidTrusteeType"/></term> <description>if the type field is not <see cref="TrusteeType.ObnevioUser">user</see>, <see cref="TrusteeType.ObnevioGroup">group</see>, or <see cref="TrusteeType.ObnevioNamedUser">named user</see>.</description></item></list>
		/// </exception>
		public static void Update(SecurityIdentifier accountSid, AccountInfo info, Session session)
		{
			if (accountSid == null)
				throw new ArgumentNullException("accountSid");
			if (info == null)
				throw new ArgumentNullException("info");
			if (session == null)
				throw new ArgumentNullException("session");

			SaveToServer(info, GetUri(accountSid), false, session);
		}

		/// <summary>Deletes the specified account from the server.</summary>
		/// <param name="accountId">The server-assigned ID of the account to delete (a user, group, or namedUser).</param>
		/// <param name="session">A session with rights to modify membership of the account.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the request with an error condition (e.g., the account was not found, the <paramref name="session"/> has invalid/insufficient privileges).</exception>
		/// <exception cref="ArgumentOutOfRangeException">The <paramref name="accountId"/> must be a number greater than 0.</exception>
		public static void Delete(int accountId, Session session)
		{
			if (accountId < 1)
				throw new ArgumentOutOfRangeException("accountId");
			if (session == null)
				throw new ArgumentNullException("session");

			DeleteFromServer(GetUri(accountId), session);
		}

		/// <summary>Deletes the specified account from the server.</summary>
		/// <param name="accountSid">Deletes the account with the matching sid from the server.</param>
		/// <param name="session">A session with rights to modify membership of the account.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="accountSid"/> or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the request with an error condition (e.g.,
		/// the account was not found, the <paramref name="session"/> has invalid/insufficient privileges).</exception>
		public static void Delete(SecurityIdentifier accountSid, Session session)
		{
			if (accountSid == null)
				throw new ArgumentNullException("accountSid");
			if (session == null)
				throw new ArgumentNullException("session");

			DeleteFromServer(GetUri(accountSid), session);
		}

		/// <summary>Deletes the specified account from the server.</summary>
		/// <param name="session">A session with rights to modify membership of the account.</param>
		/// <param name="accountName">Deletes the account with the matching name from the server.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the request with an error condition (e.g., the account was not found, the <paramref name="session"/> has invalid/insufficient privileges).</exception>
		/// <exception cref="ArgumentException">The <paramref name="accountName"/> is null or empty.</exception>
		public static void Delete(string accountName, Session session)
		{
			if (string.IsNullOrEmpty(accountName))
				throw new ArgumentException("Account name cannot be null or empty.", "accountName");
			if (session == null)
				throw new ArgumentNullException("session");

			DeleteFromServer(GetUri(accountName), session);
		}
		#endregion 

		#region Get info

		/// <summary>Get the account's info using its repository ID.</summary>
		/// <param name="accountId">The repository ID of the account.</param>
		/// <param name="session">A session that has rights to retrieve the account info.</param>
		/// <returns>Returns an instance of a concrete subclass of the <see cref="AccountInfo"/>: <see cref="UserInfo"/> or <see cref="GroupInfo"/>.
		/// The caller can use the <c>Sid</c> property of the acct to create an <see cref="AccountReference"/>
		/// object or pass the account name to an operation that requires an <see cref="AccountReference"/> object.</returns>
		/// <exception cref="ArgumentOutOfRangeException">The <paramref name="accountId"/> must be 1 or greater.</exception>
		/// <exception cref="ArgumentNullException">The <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the request with an error condition (e.g., the account was not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static AccountInfo GetInfo(int accountId, Session session)
		{
			return GetInfo(accountId, AccountInfo.AccountFields.All, session);
		}

		/// <summary>Get the account's info from the server.</summary>
		/// <param name="accountId">The repository ID of the account.</param>
		/// <param name="fields">Specifies which fields should be included in the account info.</param>
		/// <param name="session">A session with rights to view information on the specified account.</param>
		/// <returns>Returns an instance of a concrete subclass of the <see cref="AccountInfo"/>: <see cref="UserInfo"/> or <see cref="GroupInfo"/>.
		/// The caller can use the <c>Sid</c> property of the account to create an <see cref="AccountReference"/>
		/// object or pass the account name to an operation that requires an <see cref="AccountReference"/> object.</returns>
		/// <exception cref="ArgumentNullException">The <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the request with an error condition (e.g., the account was not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The <paramref name="accountId"/> must be 1 or greater.</exception>
		public static AccountInfo GetInfo(int accountId, AccountInfo.AccountFields fields, Session session)
		{
			if (accountId < 1)
				throw new ArgumentOutOfRangeException("accountId");
			if (session == null)
				throw new ArgumentNullException("session");
			AccountInfo info = null;
			GetFromServer(ref info, GetUri(accountId, GetFragmentFromFields(fields)), session);
			return info;
		}

		/// <summary>Get a user or group's information using it's Sid.</summary>
		/// <param name="accountSid">The Sid of the account to retrieve information on.</param>
		/// <param name="session">A session with rights to view information on the specified account.</param>
		/// <returns>Returns an instance of a concrete subclass of the <see cref="AccountInfo"/>: <see cref="UserInfo"/> or <see cref="GroupInfo"/>.</returns>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">If the account name is not found or on the server or if the session does not have privileges to view information on the specified account.</exception>
		/// <exception cref="ArgumentNullException">The <paramref name="accountSid"/>, <paramref name="session"/> is null.</exception>
		public static AccountInfo GetInfo(SecurityIdentifier accountSid, Session session)
		{
			return GetInfo(accountSid, AccountInfo.AccountFields.All, session);
		}

		/// <summary>Get a user or group's information using it's Sid.</summary>
		/// <param name="accountSid">The Sid of the account to retrieve information on.</param>
		/// <param name="fields">Specifies which fields should be included in the account info.</param>
		/// <param name="session">A session with rights to view information on the specified account.</param>
		/// <returns>Returns an instance of a concrete subclass of the <see cref="AccountInfo"/>: <see cref="UserInfo"/> or <see cref="GroupInfo"/>.</returns>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the request with an error condition (e.g., the account was not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		/// <exception cref="ArgumentNullException">The <paramref name="accountSid"/>, <paramref name="session"/> is null.</exception>
		public static AccountInfo GetInfo(SecurityIdentifier accountSid, AccountInfo.AccountFields fields, Session session)
		{
			if (accountSid == null)
				throw new ArgumentNullException("accountSid");
			if (session == null)
				throw new ArgumentNullException("session");
			AccountInfo info = null;
			GetFromServer(ref info, GetUri(accountSid, GetFragmentFromFields(fields)), session);
			return info;
		}

		/// <summary>Get a user or group's information using it's account name.</summary>
		/// <param name="accountName">The accountName of the account to retrieve information on.</param>
		/// <param name="session">A session with rights to view information on the specified account.</param>
		/// <returns>Returns an instance of a concrete subclass of the <see cref="AccountInfo"/>: <see cref="UserInfo"/> or <see cref="GroupInfo"/>.</returns>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">If the account name is not found or on the server or if the session does not have privileges to view information on the specified account.</exception>
		/// <exception cref="ArgumentException">The <paramref name="accountName"/> is null or empty.</exception>
		public static AccountInfo GetInfo(string accountName, Session session)
		{
			return GetInfo(accountName, AccountInfo.AccountFields.All, session);
		}

		/// <summary>Get a user or group's information using it's account name.</summary>
		/// <param name="accountName">The accountName of the account to retrieve information on.</param>
		/// <param name="fields">Specifies which fields should be included in the account info.</param>
		/// <param name="session">A session with rights to view information on the specified account.</param>
		/// <returns>Returns an instance of a concrete subclass of the <see cref="AccountInfo"/>: <see cref="UserInfo"/> or <see cref="GroupInfo"/>.</returns>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the request with an error condition (e.g., the account was not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		/// <exception cref="ArgumentException">The <paramref name="accountName"/> is null or empty.</exception>
		public static AccountInfo GetInfo(string accountName, AccountInfo.AccountFields fields, Session session)
		{
			if (string.IsNullOrEmpty(accountName))
				throw new ArgumentException(LF.EIC_INVALID_NAME, "accountName");
			if (session == null)
				throw new ArgumentNullException("session");
			AccountInfo info = null;
			GetFromServer(ref info, GetUri(accountName, GetFragmentFromFields(fields)), session);
			return info;
		}

		#endregion

		#region Windows account linking

		/// <summary>Adds the specified windows principal to the list of linked accounts.</summary>
		/// <param name="accountId">The repository ID of the Obnevio account.</param>
		/// <param name="idrefs">A collection of user/group names identifying users or groups to link
		/// to the repository account.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="idrefs"/> or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The <paramref name="accountId"/> must be 1 or greater.</exception>
		public static void LinkWindowsAccounts(int accountId, IdentityReferenceCollection idrefs, Session session)
		{
			if (accountId < 1)
				throw new ArgumentOutOfRangeException("accountId");
			if (idrefs == null)
				throw new ArgumentNullException("idrefs");
			if (session == null)
				throw new ArgumentNullException("session");
			LinkWindowsAccounts(new AccountReference(accountId, session), idrefs, session);
		}

		/// <summary>Adds the specified windows principal to the list of linked accounts.</summary>
		/// <param name="accountId">The repository ID of the Obnevio account.</param>
		/// <param name="winIdents">A collection of user/group names identifying users or groups to link
		/// to the repository account.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="winIdents"/> or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The <paramref name="accountId"/> must be 1 or greater.</exception>
		public static void LinkWindowsAccounts(int accountId, IEnumerable<IdentityReference> winIdents, Session session)
		{
			if (accountId < 1)
				throw new ArgumentOutOfRangeException("accountId");
			if (winIdents == null)
				throw new ArgumentNullException("winIdents");
			if (session == null)
				throw new ArgumentNullException("session");
			LinkWindowsAccounts(new AccountReference(accountId, session), winIdents, session);
		}

		/// <summary>Adds the specified windows principal to the list of linked accounts.</summary>
		/// <param name="accountId">The repository ID of the Obnevio account.</param>
		/// <param name="winSids">A collection of Windows security credentials.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="winSids"/> or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The <paramref name="accountId"/> must be 1 or greater.</exception>
		public static void LinkWindowsAccounts(int accountId, IEnumerable<SecurityIdentifier> winSids, Session session)
		{
			if (accountId < 1)
				throw new ArgumentOutOfRangeException("accountId");
			if (winSids == null)
				throw new ArgumentNullException("winSids");
			if (session == null)
				throw new ArgumentNullException("session");
			LinkWindowsAccounts(new AccountReference(accountId, session), winSids, session);
		}

		/// <summary>Adds the specified windows principal to the list of linked accounts.</summary>
		/// <param name="accountSid">The SID of the Obnevio account.</param>
		/// <param name="idrefs">A collection of user/group names identifying users or groups to link
		/// to the repository account.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="idrefs"/>, <paramref name="accountSid"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static void LinkWindowsAccounts(SecurityIdentifier accountSid, IdentityReferenceCollection idrefs, Session session)
		{
			if (accountSid == null)
				throw new ArgumentNullException("accountSid");
			if (idrefs == null)
				throw new ArgumentNullException("idrefs");
			if (session == null)
				throw new ArgumentNullException("session");
			LinkWindowsAccounts(new AccountReference(accountSid, session), idrefs, session);
		}

		/// <summary>Adds the specified windows principal to the list of linked accounts.</summary>
		/// <param name="accountSid">The SID of the Obnevio account.</param>
		/// <param name="winIdents">A collection of user/group names identifying users or groups to link
		/// to the repository account.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="winIdents"/>, <paramref name="accountSid"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static void LinkWindowsAccounts(SecurityIdentifier accountSid, IEnumerable<IdentityReference> winIdents, Session session)
		{
			if (accountSid == null)
				throw new ArgumentNullException("accountSid");
			if(winIdents == null)
				throw new ArgumentNullException("winIdents");
			if (session == null)
				throw new ArgumentNullException("session");
			LinkWindowsAccounts(new AccountReference(accountSid, session), winIdents, session);
		}

		/// <summary>Adds the specified windows principal to the list of linked accounts.</summary>
		/// <param name="accountSid">The SID of the Obnevio account.</param>
		/// <param name="winSids">A collection of Windows security credentials.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="winSids"/>, <paramref name="accountSid"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static void LinkWindowsAccounts(SecurityIdentifier accountSid, IEnumerable<SecurityIdentifier> winSids, Session session)
		{
			if (accountSid == null)
				throw new ArgumentNullException("accountSid");
			if (winSids == null)
				throw new ArgumentNullException("winSids");
			if (session == null)
				throw new ArgumentNullException("session");
			LinkWindowsAccounts(new AccountReference(accountSid, session), winSids, session);
		}

		/// <summary>Adds the specified windows principal to the list of linked accounts.</summary>
		/// <param name="accountName">The name of the Obnevio account.</param>
		/// <param name="idrefs">A collection of user/group names identifying users or groups to link
		/// to the repository account.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		/// <exception cref="ArgumentNullException">The <paramref name="idrefs"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ArgumentException">The <paramref name="accountName"/> is null or empty.</exception>
		public static void LinkWindowsAccounts(string accountName, IdentityReferenceCollection idrefs, Session session)
		{
			if (string.IsNullOrEmpty((accountName)))
				throw new ArgumentException("Account name cannot be null or empty.", "accountName");
			if (idrefs == null)
				throw new ArgumentNullException("idrefs");
			if (session == null)
				throw new ArgumentNullException("session");
			LinkWindowsAccounts(new AccountReference(accountName, session), idrefs, session);
		}

		/// <summary>Adds the specified windows principal to the list of linked accounts.</summary>
		/// <param name="accountName">The name of the Obnevio account.</param>
		/// <param name="winIdents">A collection of user/group names identifying users or groups to link
		/// to the repository account.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		/// <exception cref="ArgumentException">The <paramref name="accountName"/> is null or empty.</exception>
		/// <exception cref="ArgumentNullException">The <paramref name="winIdents"/>, or <paramref name="session"/> is null.</exception>
		public static void LinkWindowsAccounts(string accountName, IEnumerable<IdentityReference> winIdents, Session session)
		{
			if (string.IsNullOrEmpty((accountName)))
				throw new ArgumentException("Account name cannot be null or empty.", "accountName");
			if (winIdents == null)
				throw new ArgumentNullException("winIdents");
			if (session == null)
				throw new ArgumentNullException("session");
			LinkWindowsAccounts(new AccountReference(accountName, session), winIdents, session);
		}

		/// <summary>Adds the specified windows principal to the list of linked accounts.</summary>
		/// <param name="accountName">The name of the Obnevio account.</param>
		/// <param name="winSids">>A collection of Windows security credentials.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		/// <exception cref="ArgumentException">The <paramref name="accountName"/> is null or empty.</exception>
		/// <exception cref="ArgumentNullException">The <paramref name="winSids"/>, or <paramref name="session"/> is null.</exception>
		public static void LinkWindowsAccounts(string accountName, IEnumerable<SecurityIdentifier> winSids, Session session)
		{
			if (string.IsNullOrEmpty((accountName)))
				throw new ArgumentException("Account name cannot be null or empty.", "accountName");
			if (winSids == null)
				throw new ArgumentNullException("winSids");
			if (session == null)
				throw new ArgumentNullException("session");
			LinkWindowsAccounts(new AccountReference(accountName, session), winSids, session);
		}

		/// <summary>Adds the specified windows principal to the list of linked accounts.</summary>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <param name="lfAcctRef">The repository account to manipulate.</param>
		/// <param name="idrefs">A collection of user/group names identifying users or groups to link
		/// to the repository account.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="lfAcctRef"/>, <paramref name="idrefs"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static void LinkWindowsAccounts(AccountReference lfAcctRef, IdentityReferenceCollection idrefs, Session session)
		{
			if (lfAcctRef == null)
				throw new ArgumentNullException("lfAcctRef");
			if (idrefs == null)
				throw new ArgumentNullException("idrefs");
			if (session == null)
				throw new ArgumentNullException("session");

			// The names are translated to SIDs up front; passing true forces the translation to
			// throw IdentityNotMappedException if any name cannot be mapped, rather than returning
			// partial results.
			IdentityReferenceCollection sids = idrefs.Translate(typeof(SecurityIdentifier), true);
			LinkWindowsAccounts(lfAcctRef, (IEnumerable<IdentityReference>)sids, session);
		}

		/// <summary>Adds the specified windows principal to the list of linked accounts.</summary>
		/// <param name="lfAcctRef">The repository account to manipulate.</param>
		/// <param name="winIdents">A collection of user/group names identifying users or groups to link
		/// to the repository account.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="lfAcctRef"/>, <paramref name="winIdents"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static void LinkWindowsAccounts(AccountReference lfAcctRef, IEnumerable<IdentityReference> winIdents, Session session)
		{
			if (lfAcctRef == null)
				throw new ArgumentNullException("lfAcctRef");
			if (winIdents == null)
				throw new ArgumentNullException("winIdents");
			if (session == null)
				throw new ArgumentNullException("session");

			List<SecurityIdentifier> winSids = new List<SecurityIdentifier>();
			foreach (IdentityReference ident in winIdents)
				winSids.Add((SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier)));
			LinkWindowsAccounts(lfAcctRef, winSids, session);
		}

		/// <summary>Adds the specified windows principal to the list of linked accounts.</summary>
		/// <param name="lfAcctRef">The repository account to manipulate.</param>
		/// <param name="winSids">A collection of Windows security credentials.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="lfAcctRef"/>, <paramref name="winSids"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static void LinkWindowsAccounts(AccountReference lfAcctRef, IEnumerable<SecurityIdentifier> winSids, Session session)
		{
			if (lfAcctRef == null)
				throw new ArgumentNullException("lfAcctRef");
			if (winSids == null)
				throw new ArgumentNullException("winSids");
			if (session == null)
				throw new ArgumentNullException("session");
			HttpUrl uri = new HttpUrl("/+LF/linkacct");
			// Any trustee type other than a user, including a named user, is sent under the
			// "group" query key.
			uri.InsertQuery((lfAcctRef.TrusteeType == TrusteeType.ObnevioUser ? "user" : "group"), lfAcctRef.AccountName);
			SendLinkRequest(winSids, uri, session);
		}

		/// <summary>Removes the specified windows principal from the list of linked accounts.</summary>
		/// <param name="accountId">The repository ID of the Obnevio account.</param>
		/// <param name="idrefs">A collection of user/group names identifying users or groups to unlink
		/// from the repository account.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="idrefs"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The <paramref name="accountId"/> must be 1 or greater.</exception>
		public static void UnlinkWindowsAccounts(int accountId, IdentityReferenceCollection idrefs, Session session)
		{
			if (accountId < 1)
				throw new ArgumentOutOfRangeException("accountId");
			if (idrefs == null)
				throw new ArgumentNullException("idrefs");
			if (session == null)
				throw new ArgumentNullException("session");

			UnlinkWindowsAccounts(new AccountReference(accountId, session), idrefs, session);
		}

		/// <summary>Removes the specified windows principal from the list of linked accounts.</summary>
		/// <param name="accountId">The repository ID of the Obnevio account.</param>
		/// <param name="winIdents">A collection of user/group names identifying users or groups to unlink
		/// from the repository account.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="winIdents"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The <paramref name="accountId"/> must be 1 or greater.</exception>
		public static void UnlinkWindowsAccounts(int accountId, IEnumerable<IdentityReference> winIdents, Session session)
		{
			if (accountId < 1)
				throw new ArgumentOutOfRangeException("accountId");
			if (winIdents == null)
				throw new ArgumentNullException("winIdents");
			if (session == null)
				throw new ArgumentNullException("session");
			UnlinkWindowsAccounts(new AccountReference(accountId, session), winIdents, session);
		}

		/// <summary>Removes the specified windows principal from the list of linked accounts.</summary>
		/// <param name="accountId">The repository ID of the Obnevio account.</param>
		/// <param name="winSids">A collection of Windows security credentials.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="winSids"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The <paramref name="accountId"/> must be 1 or greater.</exception>
		public static void UnlinkWindowsAccounts(int accountId, IEnumerable<SecurityIdentifier> winSids, Session session)
		{
			if (accountId < 1)
				throw new ArgumentOutOfRangeException("accountId");
			if (winSids == null)
				throw new ArgumentNullException("winSids");
			if (session == null)
				throw new ArgumentNullException("session");
			UnlinkWindowsAccounts(new AccountReference(accountId, session), winSids, session);
		}

		/// <summary>Removes the specified windows principal from the list of linked accounts.</summary>
		/// <param name="accountSid">The SID of the Obnevio account.</param>
		/// <param name="idrefs">A collection of user/group names identifying users or groups to unlink
		/// from the repository account.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="idrefs"/>, <paramref name="accountSid"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static void UnlinkWindowsAccounts(SecurityIdentifier accountSid, IdentityReferenceCollection idrefs, Session session)
		{
			if (accountSid == null)
				throw new ArgumentNullException("accountSid");
			if (idrefs == null)
				throw new ArgumentNullException("idrefs");
			if (session == null)
				throw new ArgumentNullException("session");
			UnlinkWindowsAccounts(new AccountReference(accountSid, session), idrefs, session);
		}

		/// <summary>Unlinks the specified windows principal from the specified Obnevio account.</summary>
		/// <param name="accountSid">The SID of the Obnevio account.</param>
		/// <param name="winIdents">The name of the account to be unlinked from this account.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="winIdents"/>, <paramref name="accountSid"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static void UnlinkWindowsAccounts(SecurityIdentifier accountSid, IEnumerable<IdentityReference> winIdents, Session session)
		{
			if (accountSid == null)
				throw new ArgumentNullException("accountSid");
			if (winIdents == null)
				throw new ArgumentNullException("winIdents");
			if (session == null)
				throw new ArgumentNullException("session");
			UnlinkWindowsAccounts(new AccountReference(accountSid, session), winIdents, session);
		}

		/// <summary>Unlinks the specified windows principal from the specified Obnevio account.</summary>
		/// <param name="accountSid">The SID of the Obnevio account.</param>
		/// <param name="winSids">The name of the account to be unlinked from this account.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="winSids"/>, <paramref name="accountSid"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static void UnlinkWindowsAccounts(SecurityIdentifier accountSid, IEnumerable<SecurityIdentifier> winSids, Session session)
		{
			if (accountSid == null)
				throw new ArgumentNullException("accountSid");
			if (winSids == null)
				throw new ArgumentNullException("winSids");
			if (session == null)
				throw new ArgumentNullException("session");
			UnlinkWindowsAccounts(new AccountReference(accountSid, session), winSids, session);
		}

		/// <summary>Unlinks the specified windows principal from the specified Obnevio account.</summary>
		/// <param name="accountName">The name of the Obnevio account.</param>
		/// <param name="idrefs">The name of the account to be unlinked from this account.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="idrefs"/> or <paramref name="session"/> is null.</exception>
		/// <exception cref="ArgumentException">The <paramref name="accountName"/> is null or empty.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static void UnlinkWindowsAccounts(string accountName, IdentityReferenceCollection idrefs, Session session)
		{
			if (string.IsNullOrEmpty(accountName))
				throw new ArgumentException("Account name cannot be null or empty.", "accountName");
			if (idrefs == null)
				throw new ArgumentNullException("idrefs");
			if (session == null)
				throw new ArgumentNullException("session");
			UnlinkWindowsAccounts(new AccountReference(accountName, session), idrefs, session);
		}

		/// <summary>Unlinks the specified windows principal from the specified Obnevio account.</summary>
		/// <param name="accountName">The name of the Obnevio account.</param>
		/// <param name="winIdents">The name of the account to be unlinked from this account.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="winIdents"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ArgumentException">The <paramref name="accountName"/> is null or empty.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static void UnlinkWindowsAccounts(string accountName, IEnumerable<IdentityReference> winIdents, Session session)
		{
			if (string.IsNullOrEmpty(accountName))
				throw new ArgumentException("Account name cannot be null or empty.", "accountName");
			if (winIdents == null)
				throw new ArgumentNullException("winIdents");
			if (session == null)
				throw new ArgumentNullException("session");
			UnlinkWindowsAccounts(new AccountReference(accountName, session), winIdents, session);
		}

		/// <summary>Unlinks the specified windows principal from the specified Obnevio account.</summary>
		/// <param name="accountName">The name of the Obnevio account.</param>
		/// <param name="winSids">The name of the account to be unlinked from this account.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="winSids"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ArgumentException">The <paramref name="accountName"/> is null or empty.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static void UnlinkWindowsAccounts(string accountName, IEnumerable<SecurityIdentifier> winSids, Session session)
		{
			if (string.IsNullOrEmpty(accountName))
				throw new ArgumentException("Account name cannot be null or empty.", "accountName");
			if (winSids == null)
				throw new ArgumentNullException("winSids");
			if (session == null)
				throw new ArgumentNullException("session");
			UnlinkWindowsAccounts(new AccountReference(accountName, session), winSids, session);
		}

		/// <summary>Unlinks the specified windows principal from the specified Obnevio account.</summary>
		/// <param name="lfAcctRef">The repository account to manipulate.</param>
		/// <param name="idrefs">The name of the account to be unlinked from this account.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="lfAcctRef"/>, <paramref name="idrefs"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static void UnlinkWindowsAccounts(AccountReference lfAcctRef, IdentityReferenceCollection idrefs, Session session)
		{
			if (lfAcctRef == null)
				throw new ArgumentNullException("lfAcctRef");
			if (idrefs == null)
				throw new ArgumentNullException("idrefs");
			if (session == null)
				throw new ArgumentNullException("session");

			// Translation happens before the request, so one unknown name aborts the whole unlink.
			IdentityReferenceCollection sids = idrefs.Translate(typeof(SecurityIdentifier), true);
			UnlinkWindowsAccounts(lfAcctRef, (IEnumerable<IdentityReference>)sids, session);
		}

		/// <summary>Unlinks the specified windows principal from the specified Obnevio account.</summary>
		/// <param name="lfAcctRef">The repository account to manipulate.</param>
		/// <param name="winIdents">The name of the account to be unlinked from this account.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="lfAcctRef"/>, <paramref name="winIdents"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static void UnlinkWindowsAccounts(AccountReference lfAcctRef, IEnumerable<IdentityReference> winIdents, Session session)
		{
			if (lfAcctRef == null)
				throw new ArgumentNullException("lfAcctRef");
			if (winIdents == null)
				throw new ArgumentNullException("winIdents");
			if (session == null)
				throw new ArgumentNullException("session");

			List<SecurityIdentifier> winSids = new List<SecurityIdentifier>();
			foreach (IdentityReference ident in winIdents)
				winSids.Add((SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier)));
			UnlinkWindowsAccounts(lfAcctRef, winSids, session);
		}

		/// <summary>Unlinks the specified windows principal from the specified Obnevio account.</summary>
		/// <param name="lfAcctRef">The repository account to manipulate.</param>
		/// <param name="winSids">The name of the account to be unlinked from this account.</param>
		/// <param name="session">A session that has rights to link and unlink the specified accounts.</param>
		/// <exception cref="ArgumentNullException">The <paramref name="lfAcctRef"/>, <paramref name="winSids"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static void UnlinkWindowsAccounts(AccountReference lfAcctRef, IEnumerable<SecurityIdentifier> winSids, Session session)
		{
			if (lfAcctRef == null)
				throw new ArgumentNullException("lfAcctRef");
			if (winSids == null)
				throw new ArgumentNullException("winSids");
			if (session == null)
				throw new ArgumentNullException("session");
			HttpUrl uri = new HttpUrl("/+LF/unlinkacct");
			// As with linking, every non-user type is sent under the "group" key.
			uri.InsertQuery((lfAcctRef.TrusteeType == TrusteeType.ObnevioUser ? "user" : "group"), lfAcctRef.AccountName);
			SendLinkRequest(winSids, uri, session);
		}
		#endregion

		#region Group membership

		/// <summary>Adds members to a specified group.</summary>
		/// <param name="session">A session that has rights to add members to the specified account.</param>
		/// <param name="newMembers">The accounts that will become members of this group.If the account is a group, all of the members of that account will also be added to the
		/// current group recursively.</param>
		/// <param name="groupAcct">The account to which the new members should be added.</param>
		/// <example>This example finds and adds a the user "TestUser1" as a member of the group named "Application Users."
		/// <code>
		/// LF.Session session = new LF.Session("administrator", "admin@repository.example:19989/Repo1");
		/// LF.AccountReference temp = new LF.AccountReference("Application Users", session);
		/// LF.AccountReference[] members = { new LF.AccountReference("TestUser1", session) };
		/// LF.Account.AddMembersToGroup(temp, members, session);
		/// </code>
		/// </example>
		/// <exception cref="ArgumentNullException">The <paramref name="newMembers"/>, <paramref name="groupAcct"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static void AddMembersToGroup(AccountReference groupAcct, IEnumerable<string> newMembers, Session session)
		{
			if (groupAcct == null)
				throw new ArgumentNullException("groupAcct");
			if (newMembers == null)
				throw new ArgumentNullException("newMembers");
			if (session == null)
				throw new ArgumentNullException("session");

			// The group is identified by its ToString form, which becomes the name query value.
			SendMembershipRequest(newMembers, GetAddMemberUri(groupAcct.ToString()), session);
		}

		/// <summary>Adds members to a specified group.</summary>
		/// <param name="newMembers">The accounts that will become members of this group.If the account is a group, all of the members of that account will also be added to the
		/// current group recursively.</param>
		/// <param name="session">A session that has rights to add members to the specified account.</param>
		/// <param name="groupName">The account to which the new members should be added.</param>
		/// <example>This example finds and adds a the user "TestUser1" as a member of the group named "Application Users."
		/// <code>
		/// LF.Session session = new LF.Session("administrator", "admin@repository.example:19989/Repo1");
		/// LF.AccountReference temp = new LF.AccountReference("Application Users", session);
		/// LF.AccountReference[] members = { new LF.AccountReference("TestUser1", session) };
		/// LF.Account.AddMembersToGroup(temp, members, session);
		/// </code>
		/// </example>
		/// <exception cref="ArgumentNullException">The <paramref name="newMembers"/> or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		/// <exception cref="ArgumentException">The <paramref name="groupName"/> is null.</exception>
		public static void AddMembersToGroup(string groupName, IEnumerable<string> newMembers, Session session)
		{
			// Only null is rejected here; an empty group name is passed on to the server.
			if (groupName == null)
				throw new ArgumentException(LF.EIC_INVALID_NAME, "groupName");
			if (newMembers == null)
				throw new ArgumentNullException("newMembers");
			if (session == null)
				throw new ArgumentNullException("session");

			SendMembershipRequest(newMembers, GetAddMemberUri(groupName), session);
		}

		/// <summary>Removes members from a specified group.</summary>
		/// <param name="session">A session that has rights to remove members from the specified account.</param>
		/// <param name="oldMembers">The accounts that will no longer be members of this group. If the account is a group, it's members will also be recursively removed from
		/// the specified group.</param>
		/// <param name="groupAcct">The account that will have memebers removed.</param>
		/// <example>This example finds and removes the user "TestUser1" from the group named "Application Users."
		/// <code>
		/// LF.Session session = new LF.Session("administrator", "admin@repository.example:19989/Repo1");
		/// LF.AccountReference temp = new LF.AccountReference("Application Users", session);
		/// LF.AccountReference[] members = { new LF.AccountReference("TestUser1", session) };
		/// LF.Account.RemoveMembersFromGroup(temp, members, session);
		/// </code></example>
		/// <exception cref="ArgumentNullException">The <paramref name="oldMembers"/>, <paramref name="groupAcct"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static void RemoveMembersFromGroup(AccountReference groupAcct, IEnumerable<string> oldMembers, Session session)
		{
			if (groupAcct == null)
				throw new ArgumentNullException("groupAcct");
			if (oldMembers == null)
				throw new ArgumentNullException("oldMembers");
			if (session == null)
				throw new ArgumentNullException("session");

			// The group is identified by its ToString form, which becomes the name query value.
			SendMembershipRequest(oldMembers, GetDelMemberUri(groupAcct.ToString()), session);
		}

		/// <summary>Removes members from a specified group.</summary>
		/// <param name="session">A session that has rights to remove members from the specified account.</param>
		/// <param name="oldMembers">The accounts that will no longer be members of this group. If the account is a group, it's members will also be recursively removed from
		/// the specified group.</param>
		/// <param name="groupName">The account that will have memebers removed.</param>
		/// <example>This example finds and removes the user "TestUser1" from the group named "Application Users."
		/// <code>
		/// LF.Session session = new LF.Session("administrator", "admin@repository.example:19989/Repo1");
		/// LF.AccountReference temp = new LF.AccountReference("Application Users", session);
		/// LF.AccountReference[] members = { new LF.AccountReference("TestUser1", session) };
		/// LF.Account.RemoveMembersFromGroup(temp, members, session);
		/// </code></example>
		/// <exception cref="ArgumentNullException">The <paramref name="oldMembers"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the link request with an error condition.
		/// (e.g., the accounts were not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		/// <exception cref="ArgumentException">The <paramref name="groupName"/> is null.</exception>
		public static void RemoveMembersFromGroup(string groupName, IEnumerable<string> oldMembers, Session session)
		{
			if (groupName == null)
				throw new ArgumentException(LF.EIC_INVALID_NAME, "groupName");
			if (oldMembers == null)
				throw new ArgumentNullException("oldMembers");
			if (session == null)
				throw new ArgumentNullException("session");

			SendMembershipRequest(oldMembers, GetDelMemberUri(groupName), session);
		}
		#endregion

		#region Trustee enumeration

		/// <summary>Enumerates the list of members for a group.</summary>
		/// <param name="groupId">Repository ID of the group to enumerate.</param>
		/// <param name="session">A session that has rights to view the members of this group.</param>
		/// <returns>An enumerator that contains references to the groups members.</returns>
		/// <exception cref="ArgumentNullException">The <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the memebership request with an error condition.
		/// (e.g., the account was not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The <paramref name="groupId"/> must be 0 or greater.</exception>
		public static AccountReferenceReader EnumGroupMembers(int groupId, Session session)
		{
			// Unlike the other id overloads, this one accepts 0.
			if (groupId < 0)
				throw new ArgumentOutOfRangeException("groupId");
			if (session == null)
				throw new ArgumentNullException("session");
			return new AccountReferenceReader("members", GetUri(groupId, "members"), session);
		}

		/// <summary>Enumerates the list of members for a group.</summary>
		/// <param name="groupName">Account name of the group to enumerate.</param>
		/// <param name="session">A session that has rights to view the members of this group.</param>
		/// <returns>An enumerator that contains references to the groups members.</returns>
		/// <exception cref="ArgumentNullException">The <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the memebership request with an error condition.
		/// (e.g., the account was not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		/// <exception cref="ArgumentException">The <paramref name="groupName"/> is null or empty.</exception>
		public static AccountReferenceReader EnumGroupMembers(string groupName, Session session)
		{
			if (string.IsNullOrEmpty(groupName))
				throw new ArgumentException("Group name cannot be null or empty.", "groupName");
			if (session == null)
				throw new ArgumentNullException("session");
			return new AccountReferenceReader("members", GetUri(groupName, "members"), session);
		}

		/// <summary>Enumerates the list of members for a group.</summary>
		/// <param name="session">A session that has rights to view the members of this group.</param>
		/// <param name="groupAcct">Account reference of the group to enumerate.</param>
		/// <returns>An enumerator that contains references to the groups members.</returns>
		/// <exception cref="ArgumentNullException">The <paramref name="groupAcct"/>, or <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the memebership request with an error condition.
		/// (e.g., the account was not found, the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static AccountReferenceReader EnumGroupMembers(AccountReference groupAcct, Session session)
		{
			if (groupAcct == null)
				throw new ArgumentNullException("groupAcct");
			if (session == null)
				throw new ArgumentNullException("session");
			// Only the name is used; the id and sid of the reference are not consulted.
			return EnumGroupMembers(groupAcct.AccountName, session);
		}

		/// <summary>Enumerates all user and group accounts.</summary>
		/// <param name="session">A session that has rights to view the accounts.</param>
		/// <returns>An enumerator that contains the info of the accounts.</returns>
		/// <exception cref="ArgumentNullException">The <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the request with an error condition.
		/// (e.g., the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static AccountInfoReader EnumAll(Session session)
		{
			if (session == null)
				throw new ArgumentNullException("session");
			// Undefined adds no tt query, so both users and groups are listed.
			return Enum(TrusteeType.Undefined, AccountInfo.AccountFields.All, session);
		}

		/// <summary>Enumerates all user and group accounts.</summary>
		/// <param name="session">A session that has rights to view the accounts.</param>
		/// <param name="fields">Specifies that account fields that should be returned.</param>
		/// <returns>An enumerator that contains the info of the accounts.</returns>
		/// <exception cref="ArgumentNullException">The <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the request with an error condition.
		/// (e.g., the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static AccountInfoReader EnumAll(AccountInfo.AccountFields fields, Session session)
		{
			if (session == null)
				throw new ArgumentNullException("session");
			return Enum(TrusteeType.Undefined, fields, session);
		}

		/// <summary>Enumerates all user accounts.</summary>
		/// <param name="session">A session that has rights to view the accounts.</param>
		/// <returns>An enumerator that contains the info of the users.</returns>
		/// <exception cref="ArgumentNullException">The <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the request with an error condition.
		/// (e.g., the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static AccountInfoReader EnumUsers(Session session)
		{
			if (session == null)
				throw new ArgumentNullException("session");
			return Enum(TrusteeType.ObnevioUser, AccountInfo.AccountFields.All, session);
		}

		/// <summary>Enumerates all user accounts.</summary>
		/// <param name="session">A session that has rights to view the accounts.</param>
		/// <param name="fields">Specifies that account fields that should be returned.</param>
		/// <returns>An enumerator that contains the info of the users.</returns>
		/// <exception cref="ArgumentNullException">The <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the request with an error condition.
		/// (e.g., the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static AccountInfoReader EnumUsers(AccountInfo.AccountFields fields, Session session)
		{
			if (session == null)
				throw new ArgumentNullException("session");
			return Enum(TrusteeType.ObnevioUser, fields, session);
		}

		/// <summary>Enumerates all group accounts.</summary>
		/// <param name="session">A session that has rights to view the accounts.</param>
		/// <returns>An enumerator that contains the info of the groups.</returns>
		/// <exception cref="ArgumentNullException">The <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the request with an error condition.
		/// (e.g., the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static AccountInfoReader EnumGroups(Session session)
		{
			if (session == null)
				throw new ArgumentNullException("session");
			return Enum(TrusteeType.ObnevioGroup, AccountInfo.AccountFields.All, session);
		}

		/// <summary>Enumerates all group accounts.</summary>
		/// <param name="session">A session that has rights to view the accounts.</param>
		/// <param name="fields">Specifies that account fields that should be returned.</param>
		/// <returns>An enumerator that contains the info of the groups.</returns>
		/// <exception cref="ArgumentNullException">The <paramref name="session"/> is null.</exception>
		/// <exception cref="ProtocolNetworkException">A network-level error has prevented a response from being received.</exception>
		/// <exception cref="RepositoryAccessException">The server responded to the request with an error condition.
		/// (e.g., the <paramref name="session"/> has invalid/insufficient privileges.</exception>
		public static AccountInfoReader EnumGroups(AccountInfo.AccountFields fields, Session session)
		{
			if (session == null)
				throw new ArgumentNullException("session");
			return Enum(TrusteeType.ObnevioGroup, fields, session);
		}
		#endregion

		#endregion

		#region Private and internal

		/// <summary>
		/// Field names in the order that matches the AccountFields bit positions;
		/// GetFragmentFromFields depends on this order.
		/// </summary>
		internal const string FIELDS_URI_FRAGMENT = "id|sid|name|tt|descrip|readonlyaccess|priv|uif|flags|auditmaskassigned|lastlogon|lastlogout|passwdchanged|members|linkedaccts|groups|temppassword|lfnameduserstatus|auditmask";

		private static AccountInfoReader Enum(TrusteeType type, AccountInfo.AccountFields fields, Session session)
		{
			HttpUrl uri = new HttpUrl("/+LF/trustee");
			// Only the user and group types add a filter; any other type lists every trustee.
			if (type == TrusteeType.ObnevioUser)
				uri.InsertQuery("tt", "user");
			else if (type == TrusteeType.ObnevioGroup)
				uri.InsertQuery("tt", "group");
			// else the type is undefined and we should not specify anything
			uri.InsertQuery("fields", GetFragmentFromFields(fields));

			return new AccountInfoReader(uri, session);
		}
				
		/// <summary>
		/// Fills info from the response XML; info is passed by ref so that FromXml can create the
		/// concrete UserInfo or GroupInfo when it is null.
		/// </summary>
		internal static void GetFromServer(ref AccountInfo info, HttpUrl uri, Session session)
		{
			using (HttpRequest request = session.CreateRequest(uri))
			{
				using (HttpResponse response = session.SendRequest(request))
				{
					// Any status other than 200 is decoded into an exception before the body is
					// parsed.
					if (response.StatusCode != HttpStatusCode.OK)
						throw ProtocolUtil.DecodeError(response);

					XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
					AccountInfo.FromXml(reader, ref info, session);
					reader.Close();
				}
			}
		}

		internal static void SaveToServer(AccountInfo info, HttpUrl uri, bool create, Session session)
		{
			using (HttpRequest request = session.CreateRequest(uri))
			{
				request.Method = "PUT";
				request.ContentType = "application/xml; charset=\"utf-8\"";
				// Overwrite is "F" on create so that an existing account is not replaced, and "T"
				// on update so that the existing one is.
				request.Headers.Add("Overwrite", create ? "F" : "T");
				XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
				info.ToXml(writer, create);
				// The writer must be closed before the request is sent so that the whole XML body
				// is flushed into the request stream.
				writer.Close();

				using (HttpResponse response = session.SendRequest(request))
				{
					// if you are creating, you get CREATED back from the server; if you are updating, you get OK back from the server
					if (response.StatusCode != (create ? HttpStatusCode.Created : HttpStatusCode.OK))
						throw ProtocolUtil.DecodeError(response);

					// Id and sid are read back only after a create, and each one only when its
					// header is present; otherwise the info keeps its previous values.
					if (create)
					{
						string idStr = response.GetResponseHeader("X-LF-ID");
						if (idStr != null)
							info.Id = int.Parse(idStr, NumberStyles.Integer, CultureInfo.InvariantCulture);
						string sidStr = response.GetResponseHeader("X-LF-SID");
						if (sidStr != null)
							info.Sid = new SecurityIdentifier(sidStr);
					}
				}
			}
		}

		/// <summary>
		/// Sends only the name, sid and named-user status of the account; info.sid must be non-null
		/// or reading its Value throws.
		/// </summary>
		internal static void SaveNamedUserStatus(AccountInfo info, Session session)
		{
			using (HttpRequest request = session.CreateRequest(new HttpUrl("/+LF/lfnameduser")))
			{
				request.Method = "POST";
				request.ContentType = "application/xml; charset=\"utf-8\"";

				XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
				writer.WriteStartElement("LF", "nameduser", "http://obnevio.com/namespaces/cr/");
				writer.WriteElementString("name", "http://obnevio.com/namespaces/cr/", info.name);
				writer.WriteElementString("sid", "http://obnevio.com/namespaces/cr/", info.sid.Value);
				// The status is sent as its integer value, formatted with the invariant culture.
				writer.WriteElementString("lfnameduserstatus", "http://obnevio.com/namespaces/cr/", ((int)info.status).ToString(CultureInfo.InvariantCulture));
				writer.WriteEndElement();
				writer.Close();

				using (HttpResponse response = session.SendRequest(request))
				{
					if (response.StatusCode != HttpStatusCode.OK)
						throw ProtocolUtil.DecodeError(response);
				}
			}
		}

		internal static void DeleteFromServer(HttpUrl uri, Session session)
		{
			// Create an HTTP DELETE request
			using (HttpRequest request = session.CreateRequest(uri))
			{
				request.Method = "DELETE";

				using (HttpResponse response = session.SendRequest(request))
				{
					// DELETE command may return 200 or 204 on success.
					if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.NoContent)
						throw ProtocolUtil.DecodeError(response);
				}
			}
		}

		/// <summary>
		/// Posts one winacct element per SID, using the SID string as the name attribute. An empty
		/// sequence still sends an empty collection element.
		/// </summary>
		internal static void SendLinkRequest(IEnumerable<SecurityIdentifier> winSids,HttpUrl uri, Session session)
		{
			using (HttpRequest request = session.CreateRequest(uri))
			{
				request.Method = "POST";
				request.ContentType = "application/xml; charset=\"utf-8\"";

				XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
				// add link requests must be formatted as an AccountCollection
				writer.WriteStartElement("LF", "col", "http://obnevio.com/namespaces/cr/");
				foreach (SecurityIdentifier winSid in winSids)
				{
					writer.WriteStartElement("winacct", "http://obnevio.com/namespaces/cr/");
					writer.WriteAttributeString("name", winSid.Value);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
				writer.Close();

				using (HttpResponse response = session.SendRequest(request))
				{
					if (response.StatusCode != HttpStatusCode.OK)
						throw ProtocolUtil.DecodeError(response);
				}
			}
		}

		/// <summary>
		/// Posts one trustee element per member name, in the order given; duplicates are sent as
		/// they are.
		/// </summary>
		internal static void SendMembershipRequest(IEnumerable<string> members, HttpUrl uri, Session session)
		{
			using (HttpRequest request = session.CreateRequest(uri))
			{
				request.Method = "POST";
				request.ContentType = "application/xml; charset=\"utf-8\"";

				XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
				// membership requests must be formatted as an TrusteeCollection
				writer.WriteStartElement("LF", "members", "http://obnevio.com/namespaces/cr/");
				foreach (string memberName in members)
				{
					writer.WriteStartElement("trustee", "http://obnevio.com/namespaces/cr/");
					writer.WriteAttributeString("name", memberName);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
				writer.Close();

				using (HttpResponse response = session.SendRequest(request))
				{
					if (response.StatusCode != HttpStatusCode.OK)
						throw ProtocolUtil.DecodeError(response);
				}
			}
		}

		/// <summary>
		/// Returns null for a null identity instead of throwing.
		/// </summary>
		private static SecurityIdentifier TranslateSecurityIdentifier(IdentityReference ident)
		{
			if (ident == null)
				return null;
			return (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
		}
		#region GetUri methods

		internal static HttpUrl GetUri(int trusteeId)
		{
			HttpUrl opUri = new HttpUrl("/+LF/trustee");
			opUri.InsertQuery("id", trusteeId);
			return opUri;
		}

		/// <summary>Internal method to get the URI for doing operations on specific user pointed to by the trusteeId</summary>
		/// <param name="trusteeId">The TrusteeId of the target trustee.</param>
		/// <param name="fields">Specifies that fields that should be included in the 
		/// account</param>
		/// <returns>The URL for operations on that trustee</returns>
		internal static HttpUrl GetUri(int trusteeId, string fields)
		{
			HttpUrl opUri = new HttpUrl("/+LF/trustee");
			opUri.InsertQuery("id", trusteeId);
			opUri.InsertQuery("fields", fields);
			return opUri;
		}

		internal static HttpUrl GetUri(SecurityIdentifier trusteeSid)
		{
			HttpUrl opUri = new HttpUrl("/+LF/trustee");
			// The SID string is placed in the path rather than in the query, unlike the id form.
			opUri.AddPathComponent(trusteeSid.Value);
			return opUri;
		}

		/// <summary>Internal method to get the URI for doing operations on specific user pointed to by the trusteeSid</summary>
		/// <param name="fields">Specifies that fields that should be included in the 
		/// account</param>
		/// <param name="trusteeSid">The trusteesid of the desired trustee</param>
		/// <returns>The URL for operations on that trustee</returns>
		internal static HttpUrl GetUri(SecurityIdentifier trusteeSid, string fields)
		{
			HttpUrl opUri = new HttpUrl("/+LF/trustee");
			opUri.AddPathComponent(trusteeSid.Value);
			opUri.InsertQuery("fields",fields);
			return opUri;
		}

		internal static HttpUrl GetUri(string trusteeName)
		{
			HttpUrl opUri = new HttpUrl("/+LF/trustee");
			// The name is placed in the path, so its encoding is left to HttpUrl.AddPathComponent.
			opUri.AddPathComponent(trusteeName);
			return opUri;
		}

		/// <summary>Internal method to get the URI for doing operations on specific user pointed to by the trusteeName</summary>
		/// <param name="fields">Specifies that fields that should be included in the 
		/// account</param>
		/// <param name="trusteeName">The name of the trustee to modify</param>
		/// <returns>The URL for operations on that trustee</returns>
		internal static HttpUrl GetUri(string trusteeName, string fields)
		{
			HttpUrl opUri = new HttpUrl("/+LF/trustee");
			opUri.AddPathComponent(trusteeName);
			opUri.InsertQuery("fields", fields);
			return opUri;
		}

		/// <summary>Internal method to get the URI for adding members to the named group</summary>
		/// <param name="groupName">The name of the group to which members are added or removed</param>
		/// <returns>The URI for doing operations on that trustee</returns>
		internal static HttpUrl GetAddMemberUri(string groupName)
		{
			HttpUrl opUri = new HttpUrl("/+LF/addmembers");
			opUri.InsertQuery("name", groupName);
			return opUri;
		}

		/// <summary>Internal method to get the URI for removing members from the named group</summary>
		/// <param name="groupName">The name of the group to which members are added or removed</param>
		/// <returns>The URI for doing operations on that trustee</returns>
		internal static HttpUrl GetDelMemberUri(string groupName)
		{
			HttpUrl opUri = new HttpUrl("/+LF/delmembers");
			opUri.InsertQuery("name", groupName);
			return opUri;
		}

		#endregion
		internal static string GetFragmentFromFields(AccountInfo.AccountFields fields)
		{
			// A zero mask would select no fields and produce an empty query value, so it is
			// rejected here rather than sent to the server.
			if (fields == (AccountInfo.AccountFields)0)
				throw new ArgumentOutOfRangeException("fields");
			// All returns the constant unchanged, so the All value must cover every listed name
			// for the two paths to agree.
			if (fields == AccountInfo.AccountFields.All)
				return FIELDS_URI_FRAGMENT;

			// lets stringparse the fields in the xmlns:uri
			string fields_all = FIELDS_URI_FRAGMENT;
			// RemoveEmptyEntries means a stray "||" in the fragment would drop an entry and shift
			// the index-to-bit mapping for every later name.
			string[] split_fields = fields_all.Split(new Char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
			StringBuilder sb_fields = new StringBuilder(16);
			for (int i = 0; i < split_fields.Length; ++i)
			{
				// Bit i of the flags selects the i-th name in FIELDS_URI_FRAGMENT, so the flag
				// enum's bit order must match this string's order exactly. For example, bit 0
				// selects "id", bit 2 selects "name", and a value of 5 (bits 0 and 2) yields
				// "id|name". Inserting or reordering a name in the fragment silently shifts every
				// flag after it.
				AccountInfo.AccountFields flag = (AccountInfo.AccountFields)(1 << i);
				if ((fields & flag) == flag)
				{
					// The separator goes only between names, so the result never starts or ends
					// with '|'.
					if (sb_fields.Length != 0)
						sb_fields.Append('|');
					sb_fields.Append(split_fields[i]);
				}
			}
			// Bits beyond the number of listed names are ignored, so an unknown flag contributes
			// nothing and does not raise an error.
			return sb_fields.ToString();
		}
		#endregion
	}
}
