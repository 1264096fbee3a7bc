using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Security.Principal;

using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// These are static wrappers that check their arguments and then send requests on the given
	/// Session to /+LF/prop. Fields are addressed by numeric ID in the query or by name as a path
	/// segment.
	/// </summary>
	public static class Field
	{
        // Create a field
        public static FieldInfo Create(FieldInfo info, bool autoRename, Session session)
		{
			if( info == null )
				throw new ArgumentNullException("info");
            if (session == null)
                throw new ArgumentNullException("session");

			// Saves and renames act on newField, and the method returns newField. info is read
			// only for its Name when building candidates.
			FieldInfo newField = new FieldInfo(info);
			newField.mySession = session;

			if( autoRename )
			{
				bool keepTrying = true;
				// The loop has no fixed limit. It ends only when Save returns. Only
				// DuplicateObjectException leads to another try; any other exception leaves the
				// loop and reaches the caller.
				for( int counter = 0; keepTrying; ++counter )
				{
					try
					{
						newField.Save();
						keepTrying = false;
					}
					catch( DuplicateObjectException )
					{
						// Each retry builds the candidate from info.Name, the caller's original
						// name, never from the last rejected one. counter + 1 starts at 1, so the
						// first renamed try uses index 1. The third argument is passed through as
						// given.
						newField.Name = LFUtil.GetCandidateName(info.Name, counter + 1, 63);
					}
				}
			}
			else
				newField.Save();

			return newField;
		}

        // Create or update a field using the field ID
        public static void Update(int fieldId, FieldInfo info, Session session)
		{
			if( fieldId < 1 )
				throw new ArgumentOutOfRangeException("fieldId");
			if( info == null )
				throw new ArgumentNullException("info");
            if (session == null)
                throw new ArgumentNullException("session");

            // create is false, so this sends Overwrite "T" and requires 200.
            SaveToServer(info, GetUri(fieldId), false, session);
		}

        // Delete a field using the field ID
        public static void Delete(int fieldId, Session session)
		{
			if( fieldId < 1 )
				throw new ArgumentOutOfRangeException("fieldId");
            if (session == null)
                throw new ArgumentNullException("session");
            
            DeleteFromServer(GetUri(fieldId), session);
		}

        // Delete a field using the field name
        public static void Delete(string fieldName, Session session)
		{
			if( string.IsNullOrEmpty(fieldName) )
				throw new ArgumentException(Resources.EIC_INVALID_NAME, "fieldName");
			if( session == null )
				throw new ArgumentNullException("session");

			DeleteFromServer(GetUri(fieldName), session);
		}

        // Get a field using a field ID
		public static FieldInfo GetInfo(int fieldId, Session session)
		{
			if( fieldId < 1 )
				throw new ArgumentOutOfRangeException("fieldId");
			if( session == null )
				throw new ArgumentNullException("session");

			FieldInfo info = new FieldInfo(fieldId, session);
			info.Refresh(false);
			return info;
		}

        // Get a field using the field name
		public static FieldInfo GetInfo(string fieldName, Session session)
		{
			if( string.IsNullOrEmpty(fieldName) )
				throw new ArgumentException(Resources.EIC_INVALID_NAME, "fieldName");
			if( session == null )
				throw new ArgumentNullException("session");

			FieldInfo info = new FieldInfo(fieldName, session);
			info.Refresh(false);
			return info;
		}

        // Get field security using the field ID
        public static FieldSecurity GetAccessControl(int fieldId, Session session)
		{
			if( fieldId < 1 )
				throw new ArgumentOutOfRangeException("fieldId");
			if( session == null )
				throw new ArgumentNullException("session");

			FieldSecurity sec = new FieldSecurity();
			// The Common section returns the field's security entries. The CurrentUserRights
			// section used in GetEffectiveRights returns only the rights of the session's own
			// user.
			ObnevioObjectSecurity.GetSecurityFromServer(sec, GetUri(fieldId), LFRightsSections.Common, session);
			return sec;
		}

        // Get field security using the field name
		public static FieldSecurity GetAccessControl(string fieldName, Session session)
		{
			if( string.IsNullOrEmpty(fieldName) )
				throw new ArgumentException(Resources.EIC_INVALID_NAME, "fieldName");
			if( session == null )
				throw new ArgumentNullException("session");

			FieldSecurity sec = new FieldSecurity();
			ObnevioObjectSecurity.GetSecurityFromServer(sec, GetUri(fieldName), LFRightsSections.Common, session);
			return sec;
		}

        // Set field security using the field ID
		public static void SetAccessControl(int fieldId, FieldSecurity fieldSecurity, Session session)
		{
			if( fieldId < 1 )
				throw new ArgumentOutOfRangeException("fieldId");
			if( fieldSecurity == null )
				throw new ArgumentNullException("fieldSecurity");
			if( session == null )
				throw new ArgumentNullException("session");

			ObnevioObjectSecurity.SaveSecurityToServer(fieldSecurity, GetUri(fieldId), session);
		}

		// Set field security using the field name
        public static void SetAccessControl(string fieldName, FieldSecurity fieldSecurity, Session session)
		{
			if( string.IsNullOrEmpty(fieldName) )
				throw new ArgumentException(Resources.EIC_INVALID_NAME, "fieldName");
			if( fieldSecurity == null )
				throw new ArgumentNullException("fieldSecurity");
			if( session == null )
				throw new ArgumentNullException("session");

			ObnevioObjectSecurity.SaveSecurityToServer(fieldSecurity, GetUri(fieldName), session);
		}

		// Get effective rights for a field using the field ID and accesing the username in the session parameter
		public static FieldRights GetEffectiveRights(int fieldId, Session session)
		{
			if( fieldId < 1 )
				throw new ArgumentOutOfRangeException("fieldId");
			if( session == null )
				throw new ArgumentNullException("session");

			FieldSecurity sec = new FieldSecurity();
			ObnevioObjectSecurity.GetSecurityFromServer(sec, GetUri(fieldId), LFRightsSections.CurrentUserRights, session);
			return sec.EffectiveRights;
		}

        // Get effective rights for a field using the field name and accesing the username in the session parameter
        public static FieldRights GetEffectiveRights(string fieldName, Session session)
		{
			if( string.IsNullOrEmpty(fieldName) )
				throw new ArgumentException(Resources.EIC_INVALID_NAME, "fieldName");
			if( session == null )
				throw new ArgumentNullException("session");

			FieldSecurity sec = new FieldSecurity();
			ObnevioObjectSecurity.GetSecurityFromServer(sec, GetUri(fieldName), LFRightsSections.CurrentUserRights, session);
			return sec.EffectiveRights;
		}

		// Get ACL effective rights for a field using the field ID and trustee details
		public static FieldRights GetAclDisplayRights(int fieldId, AccountReference lfAcct, Session session)
		{
			if( lfAcct == null )
				throw new ArgumentNullException("lfAcct");
			if( session == null )
				throw new ArgumentNullException("session");

			FieldSecurity sec = new FieldSecurity();
			// This differs from the GetEffectiveRights overloads for another trustee only in the
			// flag passed to GetOtherTrusteeRights: true here, false there.
			return (FieldRights) ObnevioObjectSecurity.GetOtherTrusteeRights(sec, GetUri(fieldId), lfAcct, true, session);
		}

        // Get ACL effective rights for a field using the field ID and trustee details
        // ident should be an IdentityReference object.
        // If this parameter is either from the System.Security.Principal.WindowsIdentity class (an NTLogin), or an NTAccount object, then it must represent a local or domain account, not a local or domain group.
        // If it is from the SecurityIdentifier class, then either a user or group account will work
		public static FieldRights GetAclDisplayRights(int fieldId, IdentityReference ident, Session session)
		{
			if( fieldId < 1 )
				throw new ArgumentOutOfRangeException("fieldId");
			if( ident == null )
				throw new ArgumentNullException("ident");
			if( session == null )
				throw new ArgumentNullException("session");

			// Translate throws IdentityNotMappedException when the identity cannot be resolved to
			// a SID. That happens before any request is sent.
			SecurityIdentifier sid = (SecurityIdentifier) ident.Translate(typeof(SecurityIdentifier));
			return GetAclDisplayRights(fieldId, new AccountReference(sid, session), session);
		}

        // Get ACL effective rights for a field using the field name and trustee details
		public static FieldRights GetAclDisplayRights(string fieldName, AccountReference lfAcct, Session session)
		{
			if( string.IsNullOrEmpty(fieldName) )
				throw new ArgumentException(Resources.EIC_INVALID_NAME, "fieldName");
			if( lfAcct == null )
				throw new ArgumentNullException("lfAcct");
			if( session == null )
				throw new ArgumentNullException("session");

			FieldSecurity sec = new FieldSecurity();
			return (FieldRights) ObnevioObjectSecurity.GetOtherTrusteeRights(sec, GetUri(fieldName), lfAcct, true, session);
		}

        // Get ACL effective rights for a field using the field name and trustee details
        // ident should be an IdentityReference object.
        // If this parameter is either from the System.Security.Principal.WindowsIdentity class (an NTLogin), or an NTAccount object, then it must represent a local or domain account, not a local or domain group.
        // If it is from the SecurityIdentifier class, then either a user or group account will work
		public static FieldRights GetAclDisplayRights(string fieldName, IdentityReference ident, Session session)
		{
			if( string.IsNullOrEmpty(fieldName) )
				throw new ArgumentException(Resources.EIC_INVALID_NAME, "fieldName");
			if( ident == null )
				throw new ArgumentNullException("ident");
			if( session == null )
				throw new ArgumentNullException("session");

			SecurityIdentifier sid = (SecurityIdentifier) ident.Translate(typeof(SecurityIdentifier));
			return GetAclDisplayRights(fieldName, new AccountReference(sid, session), session);
		}

        // Get ACL actual rights for a field using the field ID and trustee details
		public static FieldRights GetEffectiveRights(int fieldId, AccountReference lfAcct, Session session)
		{
			if( fieldId < 1 )
				throw new ArgumentOutOfRangeException("fieldId");
			if( lfAcct == null )
				throw new ArgumentNullException("lfAcct");
			if( session == null )
				throw new ArgumentNullException("session");

			FieldSecurity sec = new FieldSecurity();
			return (FieldRights) ObnevioObjectSecurity.GetOtherTrusteeRights(sec, GetUri(fieldId), lfAcct, false, session);
		}

        // Get ACL actual rights for a field using the field ID and trustee details
        // ident should be an IdentityReference object.
        // If this parameter is either from the System.Security.Principal.WindowsIdentity class (an NTLogin), or an NTAccount object, then it must represent a local or domain account, not a local or domain group.
        // If it is from the SecurityIdentifier class, then either a user or group account will work
		public static FieldRights GetEffectiveRights(int fieldId, IdentityReference ident, Session session)
		{
			if( fieldId < 1 )
				throw new ArgumentOutOfRangeException("fieldId");
			if( ident == null )
				throw new ArgumentNullException("ident");
			if( session == null )
				throw new ArgumentNullException("session");

			SecurityIdentifier sid = (SecurityIdentifier) ident.Translate(typeof(SecurityIdentifier));
			return GetEffectiveRights(fieldId, new AccountReference(sid, session), session);
		}

        // Get ACL actual rights for a field using the field name and trustee details
		public static FieldRights GetEffectiveRights(string fieldName, AccountReference lfAcct, Session session)
		{
			if( string.IsNullOrEmpty(fieldName) )
				throw new ArgumentException(Resources.EIC_INVALID_NAME, "fieldName");
			if( lfAcct == null )
				throw new ArgumentNullException("lfAcct");
			if( session == null )
				throw new ArgumentNullException("session");

			FieldSecurity sec = new FieldSecurity();
			return (FieldRights) ObnevioObjectSecurity.GetOtherTrusteeRights(sec, GetUri(fieldName), lfAcct, false, session);
		}

        // Get ACL actual rights for a field using the field name and trustee details
        // ident should be an IdentityReference object.
        // If this parameter is either from the System.Security.Principal.WindowsIdentity class (an NTLogin), or an NTAccount object, then it must represent a local or domain account, not a local or domain group.
        // If it is from the SecurityIdentifier class, then either a user or group account will work
        public static FieldRights GetEffectiveRights(string fieldName, IdentityReference ident, Session session)
		{
			if( string.IsNullOrEmpty(fieldName) )
				throw new ArgumentException(Resources.EIC_INVALID_NAME, "fieldName");
			if( ident == null )
				throw new ArgumentNullException("ident");
			if( session == null )
				throw new ArgumentNullException("session");

			SecurityIdentifier sid = (SecurityIdentifier) ident.Translate(typeof(SecurityIdentifier));
			return GetEffectiveRights(fieldName, new AccountReference(sid, session), session);
		}

        // Get field security default (we'll refer to this as predefined security) for all fields
		public static FieldSecurity GetDefaultAccessControl(Session session)
		{
			if( session == null )
				throw new ArgumentNullException("session");

			FieldSecurity sec = new FieldSecurity();
			// The default entry is read with the Access section, not Common as in the per-field
			// GetAccessControl.
			ObnevioObjectSecurity.GetSecurityFromServer(sec, GetUri(0), LFRightsSections.Access, session);
			return sec;
		}

        // Set field security default for all fields
		public static void SetDefaultAccessControl(FieldSecurity fieldSecurity, Session session)
		{
			if( fieldSecurity == null )
				throw new ArgumentNullException("fieldSecurity");
			if( session == null )
				throw new ArgumentNullException("session");

			ObnevioObjectSecurity.SaveSecurityToServer(fieldSecurity, GetUri(0), session);
		}

        // Get the user's effective rights on fields
		public static FieldRights GetDefaultEffectiveRights(Session session)
		{
			if( session == null )
				throw new ArgumentNullException("session");

			FieldSecurity sec = new FieldSecurity();
			ObnevioObjectSecurity.GetSecurityFromServer(sec, GetUri(0), LFRightsSections.CurrentUserRights, session);
			return sec.EffectiveRights;
		}

        // Get the trustee's ACL effective rights for all fields using the trustee
		public static FieldRights GetDefaultAclDisplayRights(AccountReference lfAcct, Session session)
		{
			if( lfAcct == null )
				throw new ArgumentNullException("lfAcct");
			if( session == null )
				throw new ArgumentNullException("session");

			FieldSecurity sec = new FieldSecurity();
			return (FieldRights) ObnevioObjectSecurity.GetOtherTrusteeRights(sec, GetUri(0), lfAcct, true, session);
		}

        // Get ACL effective rights for all fields using trustee details
        // ident should be an IdentityReference object.
        // If this parameter is either from the System.Security.Principal.WindowsIdentity class (an NTLogin), or an NTAccount object, then it must represent a local or domain account, not a local or domain group.
        // If it is from the SecurityIdentifier class, then either a user or group account will work
		public static FieldRights GetDefaultAclDisplayRights(IdentityReference ident, Session session)
		{
			if( ident == null )
				throw new ArgumentNullException("ident");
			if( session == null )
				throw new ArgumentNullException("session");

			SecurityIdentifier sid = (SecurityIdentifier) ident.Translate(typeof(SecurityIdentifier));
			return GetDefaultAclDisplayRights(new AccountReference(sid, session), session);
		}

        // Enumerate all fields in repository. The returned fields will not have rights, description, or whether they are used in a template
		public static FieldInfoReader EnumAll(Session session)
		{
			if( session == null )
				throw new ArgumentNullException("session");

			return Enumerate(FieldCollectionType.All, session);
		}

        // Enumerate fields. Returned fields will include rights, description, and whether they are used in a template
		public static FieldInfoReader Enumerate(FieldCollectionType type, Session session)
		{
			if( session == null )
				throw new ArgumentNullException("session");

			HttpUrl uri = new HttpUrl("/+LF/prop");
			// Only Assigned and Unassigned add a type filter. All, and any other value, request
			// the list with no filter.
			if( type == FieldCollectionType.Assigned )
				uri.InsertQuery("type", "assigned");
			else if( type == FieldCollectionType.Unassigned )
				uri.InsertQuery("type", "unassigned");

			return new FieldInfoReader(uri, type, session);
		}
        
        // Get a list of templates that contain a field using the field ID
        public static ICollection<TemplateInfo> GetContainingTemplates(int fieldId, Session session)
		{
			if( fieldId < 1 )
				throw new ArgumentOutOfRangeException("fieldId");
			if( session == null )
				throw new ArgumentNullException("session");

			return GetContainingTemplatesFromServer(GetLevel2Uri(fieldId), session);
		}

		// Get a list of templates that contain a field using the field name
		public static ICollection<TemplateInfo> GetContainingTemplates(string fieldName, Session session)
		{
			if( string.IsNullOrEmpty(fieldName) )
				throw new ArgumentException(Resources.EIC_INVALID_NAME, "fieldName");
			if( session == null )
				throw new ArgumentNullException("session");

			return GetContainingTemplatesFromServer(GetLevel2Uri(fieldName), session);
		}

        //Merge fields provided using FieldInfo objects
		public static int MergeFields(IEnumerable<FieldInfo> sourceFields, string newFieldName, FieldMergeResolutionStrategy onConflict, FieldMergeOptions options, Session session)
		{
			if( sourceFields == null )
				throw new ArgumentNullException("sourceFields");
			if( string.IsNullOrEmpty(newFieldName) )
				throw new ArgumentException(Resources.EIC_INVALID_NAME, "newFieldName");
			if( session == null )
				throw new ArgumentNullException("session");

			List<string> sourceFieldNames = new List<string>();
			foreach( FieldInfo sourceField in sourceFields )
				if( !sourceField.IsNew)
					sourceFieldNames.Add(sourceField.Name);

			return MergeFields(sourceFieldNames, newFieldName, onConflict, options, session);
		}

        // Merge fields provided using strings
		public static int MergeFields(IEnumerable<string> sourceFields, string newFieldName, FieldMergeResolutionStrategy onConflict, FieldMergeOptions options, Session session)
		{
			if( sourceFields == null )
				throw new ArgumentNullException("sourceFields");
			if( string.IsNullOrEmpty(newFieldName) )
				throw new ArgumentException(Resources.EIC_INVALID_NAME, "newFieldName");
			if( session == null )
				throw new ArgumentNullException("session");

			List<string> newSourceFields = new List<string>();
			foreach( string sourceField in sourceFields )
			{
				// Null and empty names are rejected up front, before any request is built.
				if( string.IsNullOrEmpty(sourceField) )
					throw new ArgumentException(Resources.EIC_INVALID_NAME, "sourceFields");

				newSourceFields.Add(sourceField);
			}

			return MergeFields(newSourceFields, newFieldName, onConflict, options, session);
		}

		/// <summary>
		/// The codes here must match ParseType pair for pair. DateTime uses "A" because "D" is
		/// taken by Date. An unlisted FieldType returns null rather than throwing.
		/// </summary>
		public static string TypeToString(FieldType type)
		{
			switch( type )
			{
				case FieldType.String:
					return "S";
				case FieldType.List:
					return "L";
				case FieldType.Blob:
					return "B";
				case FieldType.Date:
					return "D";
				case FieldType.DateTime:
					return "A";
				case FieldType.Time:
					return "T";
				case FieldType.Number:
					return "N";
				case FieldType.ShortInteger:
					return "H";
				case FieldType.LongInteger:
					return "I";
				default:
					return null;
			}
		}

		/// <summary>
		/// This is the inverse of TypeToString. The match is exact and case-sensitive, so any other
		/// code from the server is treated as a malformed response.
		/// </summary>
		internal static FieldType ParseType(string str)
		{
			switch( str )
			{
				case "S":
					return FieldType.String;
				case "L":
					return FieldType.List;
				case "B":
					return FieldType.Blob;
				case "D":
					return FieldType.Date;
				case "A":
					return FieldType.DateTime;
				case "T":
					return FieldType.Time;
				case "N":
					return FieldType.Number;
				case "H":
					return FieldType.ShortInteger;
				case "I":
					return FieldType.LongInteger;
				default:
					throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
			}
		}

        // Convert a field value to a string using the data type 
		public static string ValueToString(object value)
		{
			if( value == null )
				return "";

			// Types are matched exactly with ==, not by assignability. So float, byte, ulong,
			// sbyte, enums and other types all return "", the same result as null.
			Type type = value.GetType();
			if( type == typeof(string) )
				return XmlUtil.EscapeXML((string) value);
			else if( type == typeof(DateTime) )
				return ((DateTime) value).ToString("r", CultureInfo.InvariantCulture);
			else if( type == typeof(TimeOfDay) )
			{
				TimeOfDay tod = (TimeOfDay) value;
				// With zero milliseconds the fraction is left out. For example 9:05:03 gives
				// "09:05:03", and 9:05:03 plus 7 ms gives "09:05:03.007".
				if( tod.Millisecond == 0 )
					return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", tod.Hour, tod.Minute, tod.Second);
				else
					return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}.{3:000}", tod.Hour, tod.Minute, tod.Second, tod.Millisecond);
			}
			else if( type == typeof(double) )
				return ((double) value).ToString("g", CultureInfo.InvariantCulture);
			else if( type == typeof(decimal) )
				return ((decimal) value).ToString("g", CultureInfo.InvariantCulture);
			else if( type == typeof(long) )
				return ((long) value).ToString("g", CultureInfo.InvariantCulture);
			else if( type == typeof(uint) )
				return ((uint) value).ToString("g", CultureInfo.InvariantCulture);
			else if( type == typeof(int) )
				return ((int) value).ToString("g", CultureInfo.InvariantCulture);
			else if( type == typeof(ushort) )
				return ((ushort) value).ToString("g", CultureInfo.InvariantCulture);
			else if( type == typeof(short) )
				return ((short) value).ToString("g", CultureInfo.InvariantCulture);
			else if( type == typeof(byte[]) )
				return Convert.ToBase64String((byte[]) value, Base64FormattingOptions.None);
			else
				return "";
		}

        // (SERVER) Merge fields provided by parameter as a list of strings 
		private static int MergeFields(List<string> sourceFields, string newFieldName, FieldMergeResolutionStrategy onConflict, FieldMergeOptions options, Session session)
		{
			if( session == null )
				throw new ArgumentNullException("session");
			if( string.IsNullOrEmpty(newFieldName) )
				throw new ArgumentException(Resources.EIC_INVALID_NAME, "newFieldName");
			// This check runs after the public overloads have built the list. The FieldInfo
			// overload drops fields whose IsNew is set, so passing two fields where one is unsaved
			// fails here.
			if( sourceFields.Count < 2 )
				throw new ArgumentException("Two or more fields must be specified to complete a merge.", "sourceFields");

			int newFieldId = 0;
			// The request goes to the URI of the target name. The source fields travel only in the
			// XML body.
			using( HttpRequest req = session.CreateRequest(GetUri(newFieldName)) )
			{
				req.Method = "XLFPROPMERGE";
				req.ContentType = "application/xml; charset=\"utf-8\"";
				// AutoRename and RemoveFromTemplates are independent flag bits. Each becomes its
				// own "T"/"F" value, one in a header and one in the body.
				req.Headers.Add("X-LF-Autorename", (options & FieldMergeOptions.AutoRename) != 0 ? "T" : "F");

				XmlWriter xmlReq = XmlWriter.Create(req.GetRequestStream());
				xmlReq.WriteStartElement("D", "propmerge", "DAV:");
				xmlReq.WriteAttributeString("xmlns", "LF", null, "http://obnevio.com/namespaces/cr/");
				// The conflict codes are 0, 1 and 2. Any strategy value not listed falls through
				// the default label to Fail, so it is sent as "2".
				switch( onConflict )
				{
					case FieldMergeResolutionStrategy.MakeMultivalue:
						xmlReq.WriteElementString("onpropmergeconflict", "0");
						break;
					case FieldMergeResolutionStrategy.UseFirstField:
						xmlReq.WriteElementString("onpropmergeconflict", "1");
						break;
					default:
					case FieldMergeResolutionStrategy.Fail:
						xmlReq.WriteElementString("onpropmergeconflict", "2");
						break;
				}
				xmlReq.WriteElementString("removefrompsets", (options & FieldMergeOptions.RemoveFromTemplates) != 0 ? "T" : "F");

				xmlReq.WriteStartElement("properties");
				foreach( string sourceField in sourceFields )
				{
					xmlReq.WriteStartElement("prop");
					xmlReq.WriteAttributeString("name", sourceField);
					xmlReq.WriteEndElement();
				}
				xmlReq.WriteEndElement();
				xmlReq.WriteEndElement();
				// The writer must be closed before SendRequest so the whole XML body has been
				// written to the request stream.
				xmlReq.Close();

				using( HttpResponse resp = session.SendRequest(req) )
				{
					// A merge succeeds only with 204. 200 or any other status is decoded as an
					// error.
					if( (int)resp.StatusCode != 204 )
						throw ProtocolUtil.DecodeError(resp);

					// If the server omits X-LF-ID, the method returns 0, which is not a valid
					// field ID.
					string str = resp.GetResponseHeader("X-LF-ID");
					if( str != null )
						newFieldId = int.Parse(str, NumberStyles.Integer, CultureInfo.InvariantCulture);
				}
			}

			return newFieldId;
		}

        // (SERVER) get a field from the server using the uri and the field information and updates it in the function
		internal static void GetFromServer(FieldInfo info, HttpUrl uri, Session session)
		{
			using( HttpRequest req = session.CreateRequest(uri) )
			{
				// Expunged fields are asked for with X-LF-DeletedObject set to "T".
				if( info.IsExpunged )
					req.Headers.Add("X-LF-DeletedObject", "T");

				using( HttpResponse resp = session.SendRequest(req) )
				{
					if( (int)resp.StatusCode != 200 )
						throw ProtocolUtil.DecodeError(resp);

					XmlReader xmlResp = XmlUtil.GetStdReader(resp.GetResponseStream());
					// If no LF prop element is present, info is left unchanged and no error is
					// raised.
					if( xmlResp.ReadToFollowing("prop", "http://obnevio.com/namespaces/cr/") )
						info.FromXml(xmlResp);
					xmlResp.Close();
				}
			}
		}

        // (SERVER) Get list values of the field from the server using the uri and the field information and updates it in the function
		internal static void GetListValuesFromServer(FieldInfo info, HttpUrl uri, Session session)
		{
			using( HttpRequest req = session.CreateRequest(uri) )
			{
				req.Method = "GET";
				req.ContentType = "application/xml; charset=\"utf-8\"";

				using( HttpResponse resp = session.SendRequest(req) )
				{
					// A 404 is not an error here. The method returns and leaves info's list values
					// unchanged.
					if( (int)resp.StatusCode == 404 /* not found */ )
						return;
					else if( (int)resp.StatusCode != 200 /* "OK" */ )
						throw ProtocolUtil.DecodeError(resp);

					XmlReader xmlResp = XmlUtil.GetStdReader(resp.GetResponseStream());
					info.ListValuesFromXml(xmlResp);
					xmlResp.Close();
				}
			}
		}

        // (SERVER) Save a field to the server using the uri and the field information, and overwrite if [create] is false
		internal static void SaveToServer(FieldInfo info, HttpUrl uri, bool create, Session session)
		{
			using( HttpRequest req = session.CreateRequest(uri) )
			{
				req.Method = "PUT";
				req.ContentType = "application/xml; charset=\"utf-8\"";
				// Creating sends Overwrite "F" and expects 201. Updating sends "T" and expects
				// exactly 200. Any other status throws, even another 2xx.
				req.Headers.Add("Overwrite", create ? "F" : "T");

				XmlWriter xmlReq = XmlWriter.Create(req.GetRequestStream());
				info.ToXml(xmlReq, create);
				xmlReq.Close();

				using( HttpResponse resp = session.SendRequest(req) )
				{
					if( (int)resp.StatusCode != (create ? 201 : 200) )
						throw ProtocolUtil.DecodeError(resp);

					// Only a create reads the new ID from X-LF-ID. An update leaves info.Id as it
					// was. A create with no header also leaves Id unchanged.
					if( create )
					{
						string str;

						if( (str = resp.GetResponseHeader("X-LF-ID")) != null )
							info.Id = int.Parse(str, NumberStyles.Integer, CultureInfo.InvariantCulture);
					}
				}
			}
		}

        // (SERVER) Delete a field from the server using the uri 
		internal static void DeleteFromServer(HttpUrl uri, Session session)
		{
			using( HttpRequest req = session.CreateRequest(uri) )
			{
				req.Method = "DELETE";

				using( HttpResponse resp = session.SendRequest(req) )
				{
					// The delete succeeds with either 200 or 204.
					if( (int)resp.StatusCode != 200 && (int)resp.StatusCode != 204 )
						throw ProtocolUtil.DecodeError(resp);
				}
			}
		}

        // (SERVER) Get all the templates that contain the field from the server using the uri, and save and return it to the calling function
		internal static List<TemplateInfo> GetContainingTemplatesFromServer(HttpUrl uri, Session session)
		{
			List<TemplateInfo> templates = new List<TemplateInfo>();

			using( HttpRequest req = session.CreateRequest(uri) )
			{
				using( HttpResponse resp = session.SendRequest(req) )
				{
					if( (int)resp.StatusCode != 200 )
						throw ProtocolUtil.DecodeError(resp);

					XmlReader xmlResp = XmlUtil.GetStdReader(resp.GetResponseStream());
					// The text of each pset element becomes one TemplateInfo. If there is no such
					// element, the result is an empty list.
					while( xmlResp.ReadToFollowing("pset", "http://obnevio.com/namespaces/cr/") )
						templates.Add(new TemplateInfo(xmlResp.ReadString(), session));
				}
			}

			return templates;
		}

        //Helper functions for URI parsing
		internal static HttpUrl GetUri(int fieldId)
		{
			HttpUrl uri = new HttpUrl("/+LF/prop");

            //Field 0 refers to the "Default" field for Access Control (which is called "Predefined" element in the Obnevio Client)
			if( fieldId == 0 )
				uri.InsertQuery("id", "default");
			else
				uri.InsertQuery("id", fieldId);

			return uri;
		}

		internal static HttpUrl GetUri(string fieldName)
		{
			HttpUrl uri = new HttpUrl("/+LF/prop");
			
            //Name is in the path because characters normally invalid in a URI can be used in field names, and they get encoded  
			uri.AddPathComponent(fieldName);

			return uri;
		}

		internal static HttpUrl GetLevel2Uri(int fieldId)
		{
			HttpUrl uri = new HttpUrl("/+LF/prop");
			uri.InsertQuery("id", fieldId);
			// The "l" value is passed through as given. GetContainingTemplates uses level 2.
			uri.InsertQuery("l", "2");
			return uri;
		}

		internal static HttpUrl GetLevel2Uri(string fieldName)
		{
			HttpUrl uri = new HttpUrl("/+LF/prop");
			uri.AddPathComponent(fieldName);
			uri.InsertQuery("l", "2");
			return uri;
		}

		internal static HttpUrl GetLevel3Uri(int fieldId)
		{
			HttpUrl uri = new HttpUrl("/+LF/prop");
			uri.InsertQuery("id", fieldId);
			uri.InsertQuery("l", "3");
			return uri;
		}

		internal static HttpUrl GetLevel3Uri(string fieldName)
		{
			HttpUrl uri = new HttpUrl("/+LF/prop");
			uri.AddPathComponent(fieldName);
			uri.InsertQuery("l", "3");
			return uri;
		}

		internal static HttpUrl GetLevel5Uri(int fieldId)
		{
			HttpUrl uri = new HttpUrl("/+LF/prop");
			uri.InsertQuery("id", fieldId);
			uri.InsertQuery("l", "5");
			return uri;
		}

		internal static HttpUrl GetLevel5Uri(string fieldName)
		{
			HttpUrl uri = new HttpUrl("/+LF/prop");
			uri.AddPathComponent(fieldName);
			uri.InsertQuery("l", "5");
			return uri;
		}
	}
}
