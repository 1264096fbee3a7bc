using System;
using System.Xml;
using System.IO;
using System.Security.Principal;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Globalization;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// This is class provides static methods used for managing templates, such as creating, modifying, deleting,
	/// and setting rights on templates.
	/// </summary>
	public static class Template
	{
		#region Methods (26)

		/// <summary>
		/// Creates a template on the Obnevio repository server.
		/// </summary>
		/// <remarks>Pass <B>true</B> to the <PARAM REF="autoRename" /> parameter to have Obnevio automatically
		/// rename the template name to avoid conflicts.  For example, <PARAM REF="info" /> contains a <PARAM
		/// REF="TemplateInfo.Name" /> of 'MyTemplate' and that name already exists on the Obnevio repository
		/// server.  If the <PARAM REF="autoRename" /> parameter is <B>true</B>, the template will created with
		/// 'MyTemplate(1)' as the name.  If the <PARAM REF="autoRename" /> parameter is <B>false</B>, an exception
		/// will become thrown if the name already exists on the server.
		/// </remarks>
		/// <param name="info">TemplateInfo object that contains the information for this template.</param>
		/// <param name="autoRename">Flag that indicates whether to have Obnevio automatically pick a name that does
		/// not conflict with the requested name.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateInfo object containing information about the template.</returns>
		/// <exception cref="InvalidDataException">field information is invalid or is
		/// incompatible</exception>
		/// <exception cref="DuplicateObjectException">A template with the
		/// same name already exists on the repository server and the<PARAM REF="autoRename" /> parameter was <B>false</B></exception>
		public static TemplateInfo Create(TemplateInfo info, bool autoRename, Session session)
		{
			if (info == null)
				throw new ArgumentNullException("info");
			if (session == null)
				throw new ArgumentNullException("session");
			// The caller's object is copied, so renaming and the id assigned on save touch only
			// the returned object. The caller's info keeps its original name.
			TemplateInfo newInfo = new TemplateInfo(info);
			newInfo.mySession = session;
			// do auto-renaming if requested
			if (autoRename)
			{
				bool keepTrying = true;
				int postfix = 0;
				// The loop tries to save, and each DuplicateObjectException moves to the next
				// suffix. It ends only on a successful save, or when Save throws some other
				// exception, which propagates. There is no retry limit, so a server that always
				// reports a duplicate keeps it looping.
				for (; keepTrying; )
				{
					try
					{
						// attempt to create
						newInfo.Save();
						keepTrying = false;
					}
					catch (DuplicateObjectException)
					{
						// get new suggestion outside preexisting set
						newInfo.Name = LFUtil.GetCandidateName(info.Name, ++postfix, 63);
					}
				}
			}
			else
			{
				// create without autorename
				newInfo.Save();
			}
			return newInfo;
		} //Create()

		/// <summary>
		/// Updates a template on the repository server.
		/// </summary>
		/// <remarks>Modifications can be made to the template, such as changing its name.
		/// These changes will not be reflected unless they are saved to the repository server.
		/// If the name of the template is changed, an exception will be thrown if the new name
		/// conflicts with another template.
		/// </remarks>
		/// <param name="templateId">Id of the template.</param>
		/// <param name="info">TemplateInfo object containing the information for this template.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		public static void Update(int templateId, TemplateInfo info, Session session)
		{
			if (templateId < 1)
				throw new ArgumentOutOfRangeException("templateId");
			if (info == null)
				throw new ArgumentNullException("info");
			if (session == null)
				throw new ArgumentNullException("session");
			SaveToServer(info, GetUri(templateId), false, session);
		} //Update()

		/// <summary>
		/// Delete a template from a Obnevio repository server.
		/// </summary>
		/// <param name="templateId">Id of the template you wish to delete.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <exception cref="RelationshipExistsException">The template is in use.</exception>
		public static void Delete(int templateId, Session session)
		{
			if (templateId < 1)
				throw new ArgumentOutOfRangeException("templateId");
			if (session == null)
				throw new ArgumentNullException("session");
			DeleteFromServer(GetUri(templateId), session);
		} //Delete()

		/// <summary>
		/// Delete a template from a Obnevio repository server.
		/// </summary>
		/// <param name="templateName">Name of the template you wish to delete.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <exception cref="RelationshipExistsException">The template is in use.</exception>
		public static void Delete(string templateName, Session session)
		{
			if (string.IsNullOrEmpty(templateName))
				throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "templateName");
			if (session == null)
				throw new ArgumentNullException("session");
			DeleteFromServer(GetUri(templateName), session);
		} //Delete()

		/// <summary>
		/// Gets basic information about and parameters of a template.  It will preload field information if applicable.
		/// </summary>
		/// <param name="templateId">Id of the template.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateInfo object.</returns>
		public static TemplateInfo GetInfo(int templateId, Session session)
		{
			return GetInfo(templateId, true, session);
		} //GetInfo()

		/// <summary>
		/// Gets basic information about a template and optionally load in field information.
		/// </summary>
		/// <remarks>
		/// Loading in field information will require additional work on the server, so set
		/// preloadFields to false to prevent the loading of field information only if the
		/// fields will not be used.
		/// </remarks>
		/// <param name="templateId">Id of the template.</param>
		/// <param name="preloadFields">Whether to preload field information.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateInfo object.</returns>
		public static TemplateInfo GetInfo(int templateId, bool preloadFields, Session session)
		{
			if (templateId < 1)
				throw new ArgumentOutOfRangeException("templateId");
			if (session == null)
				throw new ArgumentNullException("session");
			TemplateInfo info = new TemplateInfo(templateId, session);
			// Refresh loads the template from the server, so an unknown id fails here rather than
			// returning an empty object.
			info.Refresh(false, preloadFields);
			return info;
		} //GetInfo()

		/// <summary>
		/// Gets basic information about and parameters of a template.  It will preload field information if applicable.
		/// </summary>
		/// <param name="templateName">Name of the template.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateInfo object.</returns>
		public static TemplateInfo GetInfo(string templateName, Session session)
		{
			return GetInfo(templateName, true, session);
		} //GetInfo()

		/// <summary>
		/// Gets basic information about a template and optionally load in field information.
		/// </summary>
		/// <remarks>
		/// Loading in field information will require additional work on the server, so set
		/// preloadFields to false to prevent the loading of field information only if the
		/// fields will not be used.
		/// </remarks>
		/// <param name="templateName">Name of the template.</param>
		/// <param name="preloadFields">Whether to preload field information.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateInfo object.</returns>
		public static TemplateInfo GetInfo(string templateName, bool preloadFields, Session session)
		{
			if (string.IsNullOrEmpty(templateName))
				throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "templateName");
			if (session == null)
				throw new ArgumentNullException("session");
			TemplateInfo info = new TemplateInfo(templateName, session);
			info.Refresh(false, preloadFields);
			return info;
		} //GetInfo()

		/// <summary>
		/// Gets the access control list and the list of Windows security related tasks (
		/// tasks that depend on group membership in Windows AD) for a template.
		/// </summary>
		/// <param name="templateId">Id of the template.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateSecurity object.</returns>
		public static TemplateSecurity GetAccessControl(int templateId, Session session)
		{
			if (templateId < 1)
				throw new ArgumentOutOfRangeException("templateId");
			if (session == null)
				throw new ArgumentNullException("session");
			TemplateSecurity psetSec = new TemplateSecurity();
			ObnevioObjectSecurity.GetSecurityFromServer(psetSec, GetUri(templateId),
				LFRightsSections.Common, session);
			return psetSec;
		} //GetAccessControl()

		/// <summary>
		/// Gets the access control list and the list of Windows security related tasks (
		/// tasks that depend on group membership in Windows AD) for a template.
		/// </summary>
		/// <param name="templateName">Name of the template.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateSecurity object.</returns>
		public static TemplateSecurity GetAccessControl(string templateName, Session session)
		{
			if (string.IsNullOrEmpty(templateName))
				throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "templateName");
			if (session == null)
				throw new ArgumentNullException("session");
			TemplateSecurity psetSec = new TemplateSecurity();
			ObnevioObjectSecurity.GetSecurityFromServer(psetSec, GetUri(templateName),
				LFRightsSections.Common, session);
			return psetSec;
		} //GetAccessControl()

		/// <summary>
		/// Sets the access control list for a template.
		/// </summary>
		/// <remarks>
		/// This method will completely replace the access control on a template.  To modify
		/// the existing access control list, first download the list with the
		/// <PARAM REF="GetAccessControl(int,Session)" /> method and make the modifications to
		/// that TemplateSecurity object before setting it.
		/// <para />
		/// This method only sets the permissions of the access control list. To create a new
		/// Template, use the <PARAM REF="Create(TemplateInfo,bool,Session)" /> method.
		/// </remarks>
		/// <param name="templateId">Id of the template.</param>
		/// <param name="templateSecurity">Access control list object for the template.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		public static void SetAccessControl(int templateId, TemplateSecurity templateSecurity, Session session)
		{
			if (templateId < 1)
				throw new ArgumentOutOfRangeException("templateId");
			if (templateSecurity == null)
				throw new ArgumentNullException("templateSecurity");
			if (session == null)
				throw new ArgumentNullException("session");
			ObnevioObjectSecurity.SaveSecurityToServer(templateSecurity, GetUri(templateId), session);
		} //SetAccessControl()

		/// <summary>
		/// Sets the access control list for a template.
		/// </summary>
		/// <remarks>
		/// This method will completely replace the access control on a template.  To modify
		/// the existing access control list, first download the list with the
		/// <PARAM REF="GetAccessControl(string,Session)" /> method and make the modifications to
		/// that TemplateSecurity object before setting it.
		/// <para />
		/// This method only sets the permissions of the access control list. To create a new
		/// Template, use the <PARAM REF="Create(TemplateInfo,bool,Session)" /> method.
		/// </remarks>
		/// <param name="templateName">Name of the template.</param>
		/// <param name="templateSecurity">Access control list object for the template.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		public static void SetAccessControl(string templateName, TemplateSecurity templateSecurity, Session session)
		{
			if (string.IsNullOrEmpty(templateName))
				throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "templateName");
			if (templateSecurity == null)
				throw new ArgumentNullException("templateSecurity");
			if (session == null)
				throw new ArgumentNullException("session");
			ObnevioObjectSecurity.SaveSecurityToServer(templateSecurity, GetUri(templateName), session);
		} //SetAccessControl()

		/// <summary>
		/// Gets the effective rights of the current user on a template.
		/// </summary>
		/// <param name="templateId">Id of the template.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateRights object representing the rights on the template's access
		/// control list of the currently logged in user. If the template does not explicitly
		/// specify the permission flag, the default permissions (PsetDefaultPerms) will be
		/// used instead. </returns>
		public static TemplateRights GetEffectiveRights(int templateId, Session session)
		{
			if (templateId < 1)
				throw new ArgumentOutOfRangeException("templateId");
			if (session == null)
				throw new ArgumentNullException("session");
			TemplateSecurity psetSec = new TemplateSecurity();
			ObnevioObjectSecurity.GetSecurityFromServer(psetSec, GetUri(templateId),
				LFRightsSections.CurrentUserRights, session);
			return psetSec.EffectiveRights;
		} //GetEffectiveRights()

		/// <summary>
		/// Gets the effective rights of the current user on a template.
		/// </summary>
		/// <param name="templateName">Name of the template.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateRights object representing the rights on the template's access
		/// control list of the currently logged in user. If the template does not explicitly
		/// specify the permission flag, the default permissions (PsetDefaultPerms) will be
		/// used instead. </returns>
		public static TemplateRights GetEffectiveRights(string templateName, Session session)
		{
			if (string.IsNullOrEmpty(templateName))
				throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "templateName");
			if (session == null)
				throw new ArgumentNullException("session");
			TemplateSecurity psetSec = new TemplateSecurity();
			ObnevioObjectSecurity.GetSecurityFromServer(psetSec, GetUri(templateName),
				LFRightsSections.CurrentUserRights, session);
			return psetSec.EffectiveRights;
		} //GetEffectiveRights()

		/// <overloads>
		/// <summary>
		/// Gets the rights of another user on a template.
		/// <para />
		/// Normally, rights on templates are inheritable. Thus, rights that are not explicitly defined on the access control
		/// list will be evaluated by inheriting from the default access control list.
		/// However, for display purposes, the ACL Editor requires that the exact rights on the access control.
		/// When non-explicit rights are encountered, rather than displaying the inherited rights, the ACL Editor displays
		/// these rights as UNKNOWN so that the user can explicitly define their rights here.
		/// </summary>
		/// </overloads>
		/// <remarks>The
		/// <PARAM REF="GetAclDisplayRights(int,AccountReference,Session)"/> and
		/// <PARAM REF="GetAclDisplayRights(string,IdentityReference,Session)"/> methods are provided
		/// for the purpose of implementing an acl editor user interface.</remarks>
		/// <param name="templateId">Id of the template.</param>
		/// <param name="lfAcct">Account reference object for the account being queried.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateRights object representing the rights on the template's access
		/// control list compared to the default access control list. </returns>
		public static TemplateRights GetAclDisplayRights(int templateId, AccountReference lfAcct, Session session)
		{
			if (templateId < 1)
				throw new ArgumentOutOfRangeException("templateId");
			if (lfAcct == null)
				throw new ArgumentNullException("lfAcct");
			if (session == null)
				throw new ArgumentNullException("session");
			TemplateSecurity psetSec = new TemplateSecurity();
			// Passing true asks for the rights as stated on this ACL, for an editor to show. The
			// GetEffectiveRights overloads pass false to get the rights after falling back to the
			// defaults.
			return (TemplateRights)ObnevioObjectSecurity.GetOtherTrusteeRights(psetSec, GetUri(templateId), lfAcct,
				true, session);
		} //GetAclDisplayRights()

		/// <summary>
		/// Gets the rights of another user on a template.
		/// </summary>
		/// <param name="templateId">Id of the template.</param>
		/// <param name="ident">IdentityReference object for the account being queried.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateRights object representing the rights on the template's access
		/// control list compared to the default access control list. </returns>
		public static TemplateRights GetAclDisplayRights(int templateId, IdentityReference ident, Session session)
		{
			if (templateId < 1)
				throw new ArgumentOutOfRangeException("templateId");
			if (ident == null)
				throw new ArgumentNullException("ident");
			if (session == null)
				throw new ArgumentNullException("session");
			// Translate throws if the identity cannot be mapped to a SID, before any request is
			// made.
			SecurityIdentifier sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
			return GetAclDisplayRights(templateId, new AccountReference(sid, session), session);
		} //GetAclDisplayRights()

		/// <summary>
		/// Gets the rights of another user on a template.
		/// </summary>
		/// <param name="templateName">Name of the template.</param>
		/// <param name="lfAcct">Account reference object for the account being queried.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateRights object representing the rights on the template's access
		/// control list compared to the default access control list. </returns>
		public static TemplateRights GetAclDisplayRights(string templateName, AccountReference lfAcct,
			Session session)
		{
			if (string.IsNullOrEmpty(templateName))
				throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "templateName");
			if (lfAcct == null)
				throw new ArgumentNullException("lfAcct");
			if (session == null)
				throw new ArgumentNullException("session");
			TemplateSecurity psetSec = new TemplateSecurity();
			return (TemplateRights)ObnevioObjectSecurity.GetOtherTrusteeRights(psetSec, GetUri(templateName), lfAcct,
				true, session);
		} //GetAclDisplayRights()

		/// <summary>
		/// Gets the rights of another user on a template.
		/// </summary>
		/// <param name="templateName">Name of the template.</param>
		/// <param name="ident">IdentityReference object for the account being queried.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateRights object representing the rights on the template's access
		/// control list compared to the default access control list. </returns>
		public static TemplateRights GetAclDisplayRights(string templateName, IdentityReference ident,
			Session session)
		{
			if (string.IsNullOrEmpty(templateName))
				throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "templateName");
			if (ident == null)
				throw new ArgumentNullException("ident");
			if (session == null)
				throw new ArgumentNullException("session");
			SecurityIdentifier sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
			return GetAclDisplayRights(templateName, new AccountReference(sid, session), session);
		} //GetAclDisplayRights()

		/// <overloads>
		/// <summary>
		/// Gets the rights of another user on a pset.
		/// <para />
		/// This method follows the same rules as Obnevio when calculating the effective rights.
		/// </summary>
		/// </overloads>
		/// <param name="templateId">Id of the template.</param>
		/// <param name="lfAcct">Account reference object for the account being queried.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateRights object representing the rights on the template's access
		/// control list of the account passed in.  If the template does not explicitly
		/// specify the permission flag, the default permissions will be used instead. </returns>
		public static TemplateRights GetEffectiveRights(int templateId, AccountReference lfAcct, Session session)
		{
			if (templateId < 1)
				throw new ArgumentOutOfRangeException("templateId");
			if (lfAcct == null)
				throw new ArgumentNullException("lfAcct");
			if (session == null)
				throw new ArgumentNullException("session");
			TemplateSecurity psetSec = new TemplateSecurity();
			return (TemplateRights)ObnevioObjectSecurity.GetOtherTrusteeRights(psetSec, GetUri(templateId), lfAcct,
				false, session);
		} //GetEffectiveRights()

		/// <summary>
		/// Gets the rights of another user on a template.
		/// </summary>
		/// <param name="templateId">Id of the template.</param>
		/// <param name="ident">IdentityReference object for the account being queried.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateRights object representing the rights on the template access
		/// control list of the account passed in.  If the template does not explicitly
		/// specify the permission flag, the default permissions will be used instead. </returns>
		public static TemplateRights GetEffectiveRights(int templateId, IdentityReference ident, Session session)
		{
			if (templateId < 1)
				throw new ArgumentOutOfRangeException("templateId");
			if (ident == null)
				throw new ArgumentNullException("ident");
			if (session == null)
				throw new ArgumentNullException("session");
			SecurityIdentifier sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
			return GetEffectiveRights(templateId, new AccountReference(sid, session), session);
		} //GetEffectiveRights()

		/// <summary>
		/// Gets the rights of another user on a template.
		/// </summary>
		/// <param name="templateName">Name of the template.</param>
		/// <param name="lfAcct">Account reference object for the account being queried.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateRights object representing the rights on the template's access
		/// control list of the account passed in.  If the template does not explicitly
		/// specify the permission flag, the default permissions will be used instead. </returns>
		public static TemplateRights GetEffectiveRights(string templateName, AccountReference lfAcct,
			Session session)
		{
			if (string.IsNullOrEmpty(templateName))
				throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "templateName");
			if (lfAcct == null)
				throw new ArgumentNullException("lfAcct");
			if (session == null)
				throw new ArgumentNullException("session");
			TemplateSecurity psetSec = new TemplateSecurity();
			return (TemplateRights)ObnevioObjectSecurity.GetOtherTrusteeRights(psetSec, GetUri(templateName), lfAcct,
				false, session);
		} //GetEffectiveRights()

		/// <summary>
		/// Gets the rights of another user on a template.
		/// </summary>
		/// <param name="templateName">Name of the template.</param>
		/// <param name="ident">IdentityReference object for the account being queried.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateRights object representing the rights on the template's access
		/// control list of the account passed in.  If the template does not explicitly
		/// specify the permission flag, the default permissions will be used instead. </returns>
		public static TemplateRights GetEffectiveRights(string templateName, IdentityReference ident,
			Session session)
		{
			if (string.IsNullOrEmpty(templateName))
				throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "templateName");
			if (ident == null)
				throw new ArgumentNullException("ident");
			if (session == null)
				throw new ArgumentNullException("session");
			SecurityIdentifier sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
			return GetEffectiveRights(templateName, new AccountReference(sid, session), session);
		} //GetEffectiveRights()

		/// <summary>
		/// Gets the access control list and the list of Windows security related tasks (
		/// tasks that depend on group membership in Windows AD) for the template's default
		/// access control list.
		/// </summary>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateSecurity object.</returns>
		public static TemplateSecurity GetDefaultAccessControl(Session session)
		{
			if (session == null)
				throw new ArgumentNullException("session");
			TemplateSecurity psetSec = new TemplateSecurity();
			// The Access section is requested here for the default ACL. The per-template
			// GetAccessControl requests the Common section.
			ObnevioObjectSecurity.GetSecurityFromServer(psetSec, GetUri(0),
				LFRightsSections.Access, session);
			return psetSec;
		} //GetDefaultAccessControl()

		/// <summary>
		/// Sets the access control list for the default access control list for templates.
		/// </summary>
		/// <remarks>
		/// This method will completely replace the access control on the template default access
		/// control list.  To modify the existing access control list, first download the list with the
		/// <PARAM REF="GetDefaultAccessControl" /> method and make the modifications to
		/// that TemplateSecurity object before setting it.
		/// </remarks>
		/// <param name="templateSecurity">Access control list object for the default access control list.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		public static void SetDefaultAccessControl(TemplateSecurity templateSecurity, Session session)
		{
			if (templateSecurity == null)
				throw new ArgumentNullException("templateSecurity");
			if (session == null)
				throw new ArgumentNullException("session");
			ObnevioObjectSecurity.SaveSecurityToServer(templateSecurity, GetUri(0), session);
		} //SetDefaultAccessControl()

		/// <summary>
		/// Gets the effective rights of the current user on a template's default access control
		/// list.
		/// </summary>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateRights object representing the rights on the template's default access
		/// control list of the currently logged in user. </returns>
		public static TemplateRights GetDefaultEffectiveRights(Session session)
		{
			if (session == null)
				throw new ArgumentNullException("session");
			TemplateSecurity psetSec = new TemplateSecurity();
			ObnevioObjectSecurity.GetSecurityFromServer(psetSec, GetUri(0),
				LFRightsSections.CurrentUserRights, session);
			return psetSec.EffectiveRights;
		} //GetDefaultEffectiveRights()

		/// <overloads>
		/// <summary>
		/// Gets the rights of an account on a template's default access control list.
		/// </summary>
		/// </overloads>
		/// <remarks>The
		/// <PARAM REF="GetDefaultAclDisplayRights(AccountReference,Session)"/> and
		/// <PARAM REF="GetDefaultAclDisplayRights(IdentityReference,Session)"/> methods are provided
		/// for the purpose of implementing an acl editor user interface.</remarks>
		/// <param name="lfAcct">Account reference object for the account being queried.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateRights object representing the rights on the template's default
		/// access control list compared to the uninitialized acl. </returns>
		public static TemplateRights GetDefaultAclDisplayRights(AccountReference lfAcct, Session session)
		{
			if (lfAcct == null)
				throw new ArgumentNullException("lfAcct");
			if (session == null)
				throw new ArgumentNullException("session");
			TemplateSecurity psetSec = new TemplateSecurity();
			return (TemplateRights)ObnevioObjectSecurity.GetOtherTrusteeRights(psetSec, GetUri(0), lfAcct,
				true, session);
		} //GetDefaultAclDisplayRights()

		/// <summary>
		/// Gets the rights of an account on a template's default access control list.
		/// </summary>
		/// <param name="ident">IdentityReference object for the account being queried.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateRights object representing the rights on the template's default access
		/// control list compared to the uninitialized acl. </returns>
		public static TemplateRights GetDefaultAclDisplayRights(IdentityReference ident, Session session)
		{
			if (ident == null)
				throw new ArgumentNullException("ident");
			if (session == null)
				throw new ArgumentNullException("session");
			SecurityIdentifier sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
			return GetDefaultAclDisplayRights(new AccountReference(sid, session), session);
		} //GetDefaultAclDisplayRights()

		/// <summary>
		/// Enumerates all templates on a repository server.
		/// </summary>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateInfoReader object for reading in the list of templates.</returns>
		/// <example>
		/// This example shows how to enumerate all templates from a template server.
		/// <code>
		/// static void ListTemplates(Session session)
		/// {
		///		using(TemplateInfoReader templates = Template.EnumAll(session))
		///			while(templates.Read())
		///			{
		///				Console.WriteLine("Name: {0}, ID: {1}",
		///					templates.CurrentItem.Name, templates.CurrentItem.Id);
		///			}
		/// }
		/// </code>
		/// </example>
		public static TemplateInfoReader EnumAll(Session session)
		{
			if (session == null)
				throw new ArgumentNullException("session");
			return new TemplateInfoReader(GetUri(), session);
		} //EnumAll()

		/// <summary>
		/// Enumerates all templates on a repository server.
		/// </summary>
		/// <remarks>
		/// Loading in field information will require additional work on the server, so set
		/// preloadFields to false to prevent the loading of field information only if the
		/// fields will not be used.
		/// </remarks>
		/// <param name="preloadFields">true to preload field information, false otherwise.</param>
		/// <param name="session">A Session object that specifies how to communicate and authenticate with
		/// the repository server.</param>
		/// <returns>A TemplateInfoReader object for reading in the list of templates.</returns>
		public static TemplateInfoReader EnumAll(bool preloadFields, Session session)
		{
			if (session == null)
				throw new ArgumentNullException("session");
			HttpUrl uri = GetUri();
			// The flag is sent as 1 or 0 in the "preloadprops" query. The overload without this
			// flag sends no such parameter, so the server default applies.
			uri.InsertQuery("preloadprops", preloadFields ? 1 : 0);
			return new TemplateInfoReader(uri, session);
		} //EnumAll()

		internal static void GetFromServer(TemplateInfo info, HttpUrl uri, Session session)
		{
			using (HttpRequest request = session.CreateRequest(uri))
			{
				using (HttpResponse response = session.SendRequest(request))
				{
					// Any status other than 200 is turned into an exception by
					// ProtocolUtil.DecodeError before the body is read.
					if ((int)response.StatusCode != 200)
						throw ProtocolUtil.DecodeError(response);
					XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
					// If no "pset" element is found, info is left unchanged and no error is
					// raised.
					if (reader.ReadToFollowing("pset", "http://obnevio.com/namespaces/cr/"))
						info.FromXml(reader);
					reader.Close();
				}
			}
		} //GetFromServer()

		internal static void SaveToServer(TemplateInfo info, HttpUrl uri, bool create, Session session)
		{
			using (HttpRequest request = session.CreateRequest(uri))
			{
				request.Method = "PUT";
				request.ContentType = "application/xml; charset=\"utf-8\"";
				((IDictionary<string, object>)request.Headers).Add("Overwrite", create ? "F" : "T");
				// The body must be fully written and the writer closed before SendRequest, or the
				// request would go out with incomplete XML.
				XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
				info.ToXml(writer, session.LFVersion, create);
				writer.Close();
				using (HttpResponse response = session.SendRequest(request))
				{
					// Create expects 201 Created and update expects 200 OK. Any other status,
					// including 200 on create, is decoded into an exception.
					if ((int)response.StatusCode != (create ? 201 : 200))
						throw ProtocolUtil.DecodeError(response);
					if (create)
					{
						// the server reports the id of the new template
						string id = response.GetResponseHeader("X-LF-ID");
						// A missing X-LF-ID header leaves info.Id unchanged. If the header is
						// present but not an integer, int.Parse throws after the template has
						// already been created on the server.
						if (id != null)
							info.Id = int.Parse(id, NumberStyles.Integer, CultureInfo.InvariantCulture);
					}
				}
			}
		} //SaveToServer()

		internal static void DeleteFromServer(HttpUrl uri, Session session)
		{
			using (HttpRequest request = session.CreateRequest(uri))
			{
				request.Method = "DELETE";
				using (HttpResponse response = session.SendRequest(request))
				{
					// Both 200 and 204 No Content count as a successful delete.
					if ((int)response.StatusCode != 200 && (int)response.StatusCode != 204)
						throw ProtocolUtil.DecodeError(response);
				}
			}
		} //DeleteFromServer()

		internal static HttpUrl GetUri()
		{
			return new HttpUrl("/+LF/pset");
		} //GetUri()

		internal static HttpUrl GetUri(int psetId)
		{
			HttpUrl uri = new HttpUrl("/+LF/pset");
			// id 0 addresses the default access control list
			uri.InsertQuery("id", psetId == 0 ? "default" : psetId.ToString(CultureInfo.InvariantCulture));
			return uri;
		} //GetUri()

		internal static HttpUrl GetUri(string psetName)
		{
			HttpUrl uri = new HttpUrl("/+LF/pset");
			// The name becomes a path segment. How it is escaped is left to
			// HttpUrl.AddPathComponent.
			uri.AddPathComponent(psetName);
			return uri;
		} //GetUri()

		#endregion
	} //Template

    #region SessionInfo

    /// <summary>
    /// This class represents information about a session from the describe session task.
    /// This object can be obtained via <PARAM REF="Session.GetInfo" />.
    /// </summary>
    /// <seealso cref="Session.GetInfo" />
    [Serializable]
    public sealed class SessionInfo
    {
        #region Fields (10)

        private string repositoryName;
        private string appName;
        private bool readOnly;
        private bool shareable;
        private bool passwordExpired;
        private int sessionId;
        private int passwordExpireDays;
        private string userName;
        [NonSerialized]
        private IdentityReference userIdent;
        private string clientHost;
        internal DateTime lastActivity;
        internal DateTime logOnTime;
        internal DateTime lastLogon;
        internal DateTime lastLogout;
        private List<LongOperation> operations = new List<LongOperation>();

        #endregion Fields

        #region Properties (17)

        /// <summary>
        /// Gets the name of the repository that the session is (or was) accessing.
		/// </summary>
		public string RepositoryName
		{
			get { return repositoryName; }
			internal set { repositoryName = value; }
		} // RepositoryName

		/// <summary>
        /// Gets the name of the application that is using the session.
		/// </summary>
		public string ApplicationName
		{
			get { return appName; }
			internal set { appName = value; }
		} // ApplicationName

		/// <summary>
		/// Gets the name of the host that is using the session.
		/// </summary>
		public string ClientHostName
		{
			get { return clientHost; }
			internal set { clientHost = value; }
		} // ClientHostName

		/// <summary>
		/// Gets the remote IP address of the host that is using the session.
		/// </summary>
        public string RawHostName { get; private set; }

        /// <summary>
        /// Gets whether the Session was opened in readonly mode.
		/// </summary>
		public bool IsReadOnly
		{
			get { return readOnly; }
			internal set { readOnly = value; }
		} // IsReadOnly

        /// <summary>
        /// Gets whether the Session was opened in secure mode.
        /// </summary>
        public bool IsSecure { get; private set; }

        /// <summary>
        /// Gets whether the current connection can share a license. For example, a
        /// repository-admin connection opened using Session.OpenSessionExclusive is
        /// not shareable.
        /// </summary>
        public bool CanShareLicense
		{
			get { return shareable; }
			internal set { shareable = value; }
		} // CanShareLicense

		/// <summary>
        /// Gets the ID of the session used to identify it.
		/// </summary>
		public int SessionId
		{
			get { return sessionId; }
			internal set { sessionId = value; }
		} // SessionId

		/// <summary>
		/// Gets the fully-qualified name of the user within the repository.
		/// </summary>
		public string UserName
		{
			get { return userName; }
			internal set { userName = value; }
		} // UserName

		/// <summary>
		/// Gets an IdentityReference representation for the user within the repository.
		/// </summary>
		public IdentityReference UserIdentity
		{
			get { return userIdent; }
			internal set { userIdent = value; }
		} // UserIdentity

		/// <summary>
		/// Gets the last time any operation was performed by this session.
		/// </summary>
		public DateTime LastActivity
		{
			get
			{
				// DateTime.MinValue marks a time the server did not supply. It is returned as is,
				// because converting it to local time could shift it to an unrepresentable or
				// misleading value.
				if (lastActivity == DateTime.MinValue)
					return lastActivity;
				return lastActivity.ToLocalTime();
			}
		} // LastActivity

		/// <summary>
		/// Gets the last time any operation was performed by this session.
		/// </summary>
		public DateTime LastActivityUtc
		{
			get{ return lastActivity; }
		} // LastActivityUtc

		/// <summary>
		/// Gets the time that this session was initially created.
		/// </summary>
		public DateTime LogInTime
		{
			get
			{
				if (logOnTime == DateTime.MinValue)
					return logOnTime;
				return logOnTime.ToLocalTime();
			}
		} // LogInTime

		/// <summary>
		/// Gets the time that this session was initially created.
		/// </summary>
		public DateTime LogInTimeUtc
		{
			get { return logOnTime; }
		} // LogInTimeUtc

		/// <summary>
		/// Gets the last time the user logged on under this session.
		/// </summary>
		/// <remarks>
		/// Every time the user logs on, the session is re-used, so the last logon
		/// time will be updated.  The user can also log off and back on again.
		/// </remarks>
		public DateTime LastLogon
		{
			get
			{
				if (lastLogon == DateTime.MinValue)
					return lastLogon;
				return lastLogon.ToLocalTime();
			}
		} // LastLogon

		/// <summary>
		/// Gets the last time the user logged on under this session.
		/// </summary>
		/// <remarks>
		/// Every time the user logs on, the session is re-used, so the last logon
        /// time will be updated.  The user can also log off and back on again.
		/// </remarks>
		public DateTime LastLogonUtc
		{
			get { return lastLogon; }
		} // LastLogonUtc

		/// <summary>
		/// Gets the last time the user logged off of this session.
		/// </summary>
		/// <remarks>
		/// Every time the user logs on and off, the session is re-used.
		/// </remarks>
		public DateTime LastLogOff
		{
			get
			{
				if (lastLogout == DateTime.MinValue)
					return lastLogout;
				return lastLogout.ToLocalTime();
			}
		} // LastLogOff

		/// <summary>
		/// Gets the last time the user logged off of this session.
		/// </summary>
		/// <remarks>
		/// Every time the user logs on and off, the session is re-used.
		/// </remarks>
		public DateTime LastLogOffUtc
		{
			get { return lastLogout; }
		} // LastLogOffUtc

		/// <summary>
		/// Gets whether the password for the user has expired.
		/// </summary>
		public bool PasswordHasExpired
		{
			get { return passwordExpired; }
		} // PasswordHasExpired

        /// <summary>
        /// Gets the number of days in advance the user will be given warning
        /// for password expiration.
        /// </summary>
        public int PasswordExpirationWarningDays
        {
            get { return passwordExpireDays; }
        } // PasswordExpirationWarningDays

        /// <summary>
        /// Gets the identity of the operating system user for this session.
        /// </summary>
        public string OSUserName
        {
            get;
            internal set;
        } // OSUserName

        /// <summary>
        /// Gets whether this session was created using Integrated Security.
        /// </summary>
        public bool IntegratedSecurity
        {
            // Integrated Security is inferred only from a non-empty OS user name. A null or empty
            // "osusername" both read as false.
            get { return !string.IsNullOrEmpty(OSUserName); }
        } // IntegratedSecurity

        /// <summary>
        /// Gets an enumeration of the list of tasks currently running under this session.
        /// </summary>
        public IEnumerable<LongOperation> Tasks
		{
			get { return operations; }
		} // Tasks

		#endregion Properties

		#region Constructors (2)

		internal SessionInfo()
		{
		} // SessionInfo()()

		internal SessionInfo(XmlReader reader, Session session)
		{
			this.FromXml(reader, session);
		} // SessionInfo()

		#endregion Constructors

		#region Methods (1)

		// Private Methods (1) 

		private void FromXml(XmlReader reader, Session session)
		{
			// The namespace string is added to the reader's own NameTable so the returned atom can
			// be compared by reference with NamespaceURI below. That works only because the reader
			// hands back atomized strings from that same table. A plain string literal would not
			// be guaranteed to be the same instance.
			object ns = reader.NameTable.Add("http://obnevio.com/namespaces/cr/");
			while (!reader.EOF)
			{
				// The loop ends at the closing "sess" element in the repository namespace, so the
				// reader is left on that end tag for the caller. If the reader never meets it, the
				// loop runs on to EOF and every element after the session data is read as well.
				if (reader.NodeType == XmlNodeType.EndElement && object.ReferenceEquals(reader.NamespaceURI, ns) &&
					 reader.LocalName == "sess")
				{
					// this is the end of the data we're reading
					return;
				}
				if (reader.NodeType == XmlNodeType.Element && object.ReferenceEquals(reader.NamespaceURI, ns))
				{
					if (reader.LocalName == "sessid")
						sessionId = XmlConvert.ToInt32(reader.ReadString());
					else if (reader.LocalName == "username")
						userName = reader.ReadString() ?? "";
					else if (reader.LocalName == "repositoryname")
						repositoryName = reader.ReadString() ?? "";
					else if (reader.LocalName == "useragent")
						appName = reader.ReadString() ?? "";
                    else if (reader.LocalName == "osusername")
                        OSUserName = reader.ReadString() ?? "";
					else if (reader.LocalName == "hostname")
						clientHost = reader.ReadString();
					else if (reader.LocalName == "rawhostname")
						RawHostName = reader.ReadString();
                    else if (reader.LocalName == "secure")
                        IsSecure = reader.ReadString() == "T";
                    else if (reader.LocalName == "readonly")
						readOnly = reader.ReadString() == "T";
					else if (reader.LocalName == "shared")
						shareable = reader.ReadString() == "T";
					else if (reader.LocalName == "sid")
						userIdent = new SecurityIdentifier(reader.ReadString());
					else if (reader.LocalName == "logintime" && !reader.IsEmptyElement)
					{
						// Times come in RFC1123 form ("r"), for example "Sun, 06 Nov 1994 08:49:37
						// GMT", and are stored as UTC. A value that fails to parse becomes
						// DateTime.MinValue. The local-time properties above treat MinValue as
						// "not set" and return it unchanged.
						if (!DateTime.TryParseExact(reader.ReadString(), "r",
							CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal,
							out logOnTime))
						{
							// TryParseExact already sets the out value to MinValue on failure.
							// This assignment keeps that rule stated in the code.
							logOnTime = DateTime.MinValue;
						}
					}
					else if (reader.LocalName == "lastact" && !reader.IsEmptyElement)
					{
						if (!DateTime.TryParseExact(reader.ReadString(), "r",
							CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal,
							out lastActivity))
						{
							lastActivity = DateTime.MinValue;
						}
					}
					else if (reader.LocalName == "lastlogon" && !reader.IsEmptyElement)
					{
						if (!DateTime.TryParseExact(reader.ReadString(), "r",
							CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal,
							out lastLogon))
						{
							lastLogon = DateTime.MinValue;
						}
					}
					else if (reader.LocalName == "lastlogout" && !reader.IsEmptyElement)
					{
						if (!DateTime.TryParseExact(reader.ReadString(), "r",
							CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal,
							out lastLogout))
						{
							lastLogout = DateTime.MinValue;
						}
					}
					else if (reader.LocalName == "passwdexp")
					{
						string pe = reader.ReadString();
						// The server may send the expired flag as either "1" or "T", so both are
						// accepted. Anything else means the password has not expired.
						passwordExpired = (pe == "1" || pe == "T");
					}
					else if (reader.LocalName == "passwdexpwarn" && !reader.IsEmptyElement)
						passwordExpireDays = XmlConvert.ToInt32(reader.ReadString());
					else if (reader.LocalName == "col" && !reader.IsEmptyElement)
					{
						// This inner loop walks the "col" collection until its own end tag, so the
						// outer Read at the bottom then steps past that end tag. Only "opstatus"
						// elements in the repository namespace become tasks, and any other node is
						// skipped one Read at a time.
						while (!reader.EOF)
						{
							if (reader.LocalName == "col" && reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
								break;
							if (reader.LocalName == "opstatus" && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/" && reader.NodeType == XmlNodeType.Element)
							{
								LongOperation task = new LongOperation(session);
								// LongOperation.FromXml moves the reader forward. The Read after
								// this call then steps on from wherever that method left the
								// reader.
								task.FromXml(reader);
								operations.Add(task);
							}
							reader.Read();
						}
					}
				}
				reader.Read();
			}
		} // FromXml()
		#endregion
	}
	#endregion SessionInfo

	#region Tag
	/// <summary>
	/// Holds tag information
	/// </summary>
	[Serializable]
	public sealed class EntryTag
	{
		#region Properties (6)

		/// <summary>
		/// Gets its tag id
		/// </summary>
		public int TagId { get; internal set; }

		/// <summary>
		/// Gets the entry Id that is associated with the tag
		/// </summary>
		public int EntryId { get; internal set; }

		/// <summary>
		/// Gets this tag's security status.
		/// </summary>
		public bool IsSecure { get; internal set; }

		/// <summary>
		/// Gets the tag's description
		/// </summary>
		public string Description { get; internal set; }

		/// <summary>
		/// Gets the tag's comment
		/// </summary>
		public string Comment { get; internal set; }
		#endregion Properties

		#region Methods (2)

		// Internal Methods (2)

        internal static bool FromXml(XmlReader reader, EntryTag et)
        {
            // This returns false when no "tagapp" element follows, and in that case no field of et
            // is touched. Otherwise the reader is left on the closing "tagapp" tag, or at EOF.
            if (!reader.ReadToFollowing("tagapp", "http://obnevio.com/namespaces/cr/"))
                return false; // we didn't find it

            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                {
                    if (reader.LocalName == "tag")
                    {
                        // Attributes on "tag" set the secure flag and the id. Secure is true only
                        // for the value "1", and an id that is not numeric throws.
                        while (reader.MoveToNextAttribute())
                        {
                            if (reader.LocalName == "secure")
                                et.IsSecure = reader.Value == "1";
                            else if (reader.LocalName == "id")
                                et.TagId = XmlConvert.ToInt32(reader.Value);
                        }
                    }
                    else if (reader.LocalName == "entryId")
                    {
                        // The element must hold a text node. An empty element or one with child
                        // markup is reported as a bad response rather than read as 0.
                        if (!reader.Read() || reader.NodeType != XmlNodeType.Text)
                            throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                        et.EntryId = reader.ReadContentAsInt();
                    }
                    else if (reader.LocalName == "descrip")
                    {
                        // An empty description leaves Description at its previous value, null for
                        // a new object.
                        if (!reader.IsEmptyElement)
                        {
                            if (!reader.Read() || reader.NodeType != XmlNodeType.Text)
                                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                            et.Description = reader.ReadContentAsString();
                        }
                    }
                    else if (reader.LocalName == "comment" && !reader.IsEmptyElement)
                    {
                        if (!reader.Read() || reader.NodeType != XmlNodeType.Text)
                            throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                        et.Comment = reader.ReadContentAsString();
                    }

                }
                // This is checked after each element is handled, so reading stops at the end of
                // this "tagapp" and not at the end of the document.
                if (reader.NodeType == XmlNodeType.EndElement &&
                     reader.LocalName == "tagapp" && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                    break;
                reader.Read();
            }
            return true;
        }

		internal static void ToXml(XmlWriter writer, EntryTag et)
		{
			// Only the comment is written. Id, entry id, secure flag and description are not sent,
			// so an update through this path changes the comment alone.
			writer.WriteStartElement("LF", "tagapp", "http://obnevio.com/namespaces/cr/");
			// This declares the "D" prefix for the DAV: namespace on the element.
			writer.WriteAttributeString(
				"xmlns", "D", "", "DAV:");

			// do not write node id because it is read only
			writer.WriteElementString("comment", "http://obnevio.com/namespaces/cr/", et.Comment);
			writer.WriteEndElement();
		}

		#endregion Methods

	} // EntryTag
	#endregion Tag
}
