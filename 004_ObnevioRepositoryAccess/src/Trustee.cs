/*
 * Reads and writes trustee data for user and group accounts over HTTP. Each public method checks
 * its arguments, turns the identity into a SecurityIdentifier where needed, builds an HttpUrl
 * under /+LF/ and hands it to an internal request helper. Reads return a TrusteeInfo filled
 * through GetFromServer or Refresh, attribute or account collections, or reader objects given a
 * prepared URL. Writes and deletes post XML bodies built with XmlWriter. Every helper throws the
 * decoded server error for any status other than 200 OK. GetFragmentFromFields turns field
 * selections into query text, using the Fields constant for bit order.
 */
using System;
using Obnevio.RepositoryAccess.Properties;
using System.Xml;
using System.Collections.Generic;
using Obnevio.HttpClient;
using Obnevio.I18n;
using System.Security.Principal;
using System.Text;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a User or Group
    /// </summary>
    public static class Trustee
    {
        /// <summary>
        /// Pipe-separated field names sent in the fields query. GetFragmentFromFields maps bit 1
        /// &lt;&lt; i of TrusteeFields to the i-th name here, so reordering or inserting a name
        /// changes which field each flag requests; TrusteeFields.All sends this string unchanged.
        /// </summary>
        internal const string Fields = "sid|tt|uif|priv|auditmask|auditmaskassigned|readonlyaccess|tags|lastlogon|lastlogout|linkedaccts";

        ///<overloads><summary>Gets information about a trustee.</summary></overloads>
        public static TrusteeInfo GetInfo(int trusteeId, Session session)
        {
            return GetInfo(trusteeId, TrusteeInfo.TrusteeFields.All, session);
        }

        ///<overloads><summary>Gets information about a trustee.</summary></overloads>
        public static TrusteeInfo GetInfo(int trusteeId, TrusteeInfo.TrusteeFields fields, Session session)
        {
            // Ids start at 1; a zero or negative id is rejected before any request is built.
            if (trusteeId < 1) throw new ArgumentOutOfRangeException("trusteeId");
            if (session == null) throw new ArgumentNullException("session");

            // Unlike the SID overloads, which call Refresh on the new object, this overload builds
            // its own URL with the id and field list and fills info directly through
            // GetFromServer.
            TrusteeInfo info = new TrusteeInfo(session);
            HttpUrl url = new HttpUrl("/+LF/trustee");
            url.InsertQuery("fields", GetFragmentFromFields(fields));
            url.InsertQuery("id", trusteeId);
            GetFromServer(info, url, session);
            return info;
        }

        ///<overloads><summary>Gets information about a trustee.</summary></overloads>
        public static TrusteeInfo GetInfo(string trusteeName, Session session)
        {
            if (String.IsNullOrEmpty(trusteeName)) throw new ArgumentException("Trustee name cannot be null or empty.", "trusteeName");
            if (session == null) throw new ArgumentNullException("session");

            // The name becomes an AccountReference, whose SID is then passed on, so this path ends
            // in the SecurityIdentifier overload.
            var acctRef = new AccountReference(trusteeName, session);
            return GetInfo(acctRef, session);
        }

        ///<overloads><summary>Gets information about a trustee.</summary></overloads>
        public static TrusteeInfo GetInfo(IdentityReference ident, Session session)
        {
            if (ident == null) throw new ArgumentNullException("ident");
            if (session == null) throw new ArgumentNullException("session");

            // A SecurityIdentifier is used as is; any other IdentityReference is translated, and
            // Translate throws if it cannot be mapped to a SID.
            var sid = ident as SecurityIdentifier;
            if (sid == null) sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
            return GetInfo(sid, session);
        }

        ///<overloads><summary>Gets information about a trustee.</summary></overloads>
        public static TrusteeInfo GetInfo(SecurityIdentifier sid, Session session)
        {
            if (sid == null) throw new ArgumentNullException("sid");
            if (session == null) throw new ArgumentNullException("session");

            TrusteeInfo info = new TrusteeInfo(sid, session);
            // The new object is filled by Refresh(false) before being returned.
            info.Refresh(false);
            return info;
        }

        ///<overloads><summary>Gets information about a trustee.</summary></overloads>
        public static TrusteeInfo GetInfo(AccountReference lfIdent, Session session)
        {
            if (lfIdent == null) throw new ArgumentNullException("lfIdent");
            if (session == null) throw new ArgumentNullException("session");

            return GetInfo(lfIdent.ToSecurityIdentifier(), session);
        }

        /// <overloads><summary>Sets information about a trustee.</summary></overloads>
        public static void SetInfo(int trusteeId, TrusteeInfo info, Session session)
        {
            if (trusteeId < 1) throw new ArgumentOutOfRangeException("trusteeId");
            if (info == null) throw new ArgumentNullException("info");
            if (session == null) throw new ArgumentNullException("session");

            // No account reference is passed, so SaveToServer sends this update as a PUT without
            // the repository header.
            var url = new HttpUrl("/+LF/trustee");
            url.InsertQuery("id", trusteeId);
            SaveToServer(info, null, url, session);
        }

        /// <overloads><summary>Sets information about a trustee.</summary></overloads>
        public static void SetInfo(string trusteeName, TrusteeInfo info, Session session)
        {
            if (string.IsNullOrEmpty(trusteeName)) throw new ArgumentException("Trustee name cannot be null or empty.", "trusteeName");
            if (info == null) throw new ArgumentNullException("info");
            if (session == null) throw new ArgumentNullException("session");

            AccountReference acctRef = new AccountReference(trusteeName, session);
            SetInfo(acctRef, info, session);
        }

        /// <overloads><summary>Sets information about a trustee.</summary></overloads>
        public static void SetInfo(AccountReference acctRef, TrusteeInfo info, Session session)
        {
            if (acctRef == null) throw new ArgumentNullException("acctRef");
            if (info == null) throw new ArgumentNullException("info");
            if (session == null) throw new ArgumentNullException("session");

            // LDAP and Windows accounts go to /+LF/setacctsec, and every other trustee type is
            // saved at /+LF/trustee/ followed by the SID string. SaveToServer makes the same split
            // between POST and PUT, so the URL and the method stay matched.
            bool useOldRequest = (acctRef.TrusteeType != TrusteeType.LdapAccount &&
                acctRef.TrusteeType != TrusteeType.WindowsAccount);
            HttpUrl url = new HttpUrl(useOldRequest ? "/+LF/trustee/" + acctRef.ToSecurityIdentifier().Value : "/+LF/setacctsec");
            SaveToServer(info, acctRef, url, session);
        }

        ///<overloads><summary>Deletes security information about a Trustee.</summary></overloads>
        public static void DeleteSecurity(IdentityReference ident, Session session)
        {
            if (ident == null) throw new ArgumentNullException("ident");
            if (session == null) throw new ArgumentNullException("session");

            var sid = ident as SecurityIdentifier;
            if (sid == null) sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
            DeleteSecurity(sid, session);
        }

        ///<overloads><summary>Deletes security information about a Trustee.</summary></overloads>
        public static void DeleteSecurity(SecurityIdentifier sid, Session session)
        {
            if (sid == null) throw new ArgumentNullException("sid");
            if (session == null) throw new ArgumentNullException("session");
            // Throws for any SID that AccountReference.IsAccountSid accepts, before a URL is built
            // or a request is sent.
            if (AccountReference.IsAccountSid(sid)) throw new InvalidOperationException("Only Windows and Ldap accounts can have their Obnevio trustee information deleted.");

            HttpUrl url = new HttpUrl("/+LF/delacctsec");
            // All four query flags are set to 1 on one request, so audit reasons, security, tags
            // and watermarks are named together in a single call.
            url.InsertQuery("auditreasons", 1);
            url.InsertQuery("security", 1);
            url.InsertQuery("tags", 1);
            url.InsertQuery("watermarks", 1);
            // The LDAP test decides whether the body names the SID in an ldapacct or a winacct
            // element.
            DeleteFromServer(url, sid, AccountReference.IsLdapAccountSid(sid), session);
        }

        ///<overloads><summary>Deletes security information about a Trustee.</summary></overloads>
        public static void DeleteSecurity(AccountReference acctRef, Session session)
        {
            if (acctRef == null) throw new ArgumentNullException("acctRef");
            if (session == null) throw new ArgumentNullException("session");
            DeleteSecurity(acctRef.ToSecurityIdentifier(), session);
        }

        ///<overloads><summary>Gets a collection of objects that store custom ObneVio values related to the corresponding trustee.</summary></overloads>
        public static TrusteeAttributeCollection GetAttributes(IdentityReference ident, Session session)
        {
            // A null filter is passed, so this is the same as calling the filtered overload with
            // null.
            return GetAttributes(ident, null, session);
        }

        ///<overloads><summary>Gets a collection of objects that store custom ObneVio values related to the corresponding trustee.</summary></overloads>
        public static TrusteeAttributeCollection GetAttributes(AccountReference lfAcct, Session session)
        {
            return GetAttributes(lfAcct, null, session);
        }

        ///<overloads>Gets a collection of objects that store custom ObneVio values related to the corresponding trustee.</overloads>
        public static TrusteeAttributeCollection GetAttributes(IdentityReference ident, string filter, Session session)
        {
            if (ident == null) throw new ArgumentNullException("ident");
            if (session == null) throw new ArgumentNullException("session");

            var sid = ident as SecurityIdentifier;
            // The filter is assigned before Refresh(false) runs, and the collection is returned
            // after that call.
            if (sid == null) sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
            var atts = new TrusteeAttributeCollection(sid, session);
            atts.Filter = filter;
            atts.Refresh(false);
            return atts;
        }

        ///<overloads><summary>Gets a collection of objects that store custom ObneVio values related to the corresponding trustee.</summary></overloads>
        public static TrusteeAttributeCollection GetAttributes(AccountReference lfAcct, string filter, Session session)
        {
            if (lfAcct == null) throw new ArgumentNullException("lfAcct");
            if (session == null) throw new ArgumentNullException("session");

            // Same steps as the IdentityReference overload, with the SID taken from the account
            // reference instead of translated.
            var atts = new TrusteeAttributeCollection(lfAcct.ToSecurityIdentifier(), session);
            atts.Filter = filter;
            atts.Refresh(false);
            return atts;
        }

        ///<overloads><summary>Gets a collection of Windows linked accounts that were automatically created for the Ldap account.</summary></overloads>
        public static AccountReferenceCollection GetLinkedAccounts(IdentityReference ident, Session session)
        {
            if (ident == null) throw new ArgumentNullException("ident");
            if (session == null) throw new ArgumentNullException("session");

            // Translate is applied even when ident is already a SecurityIdentifier.
            SecurityIdentifier sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
            // A SID that is neither an LDAP nor a Windows account gets an empty collection, and no
            // request is sent.
            if (!AccountReference.IsLdapAccountSid(sid) && !AccountReference.IsWindowsAccountSid(sid))
            {
                return new AccountReferenceCollection(new List<AccountReference>());
            }

            var url = new HttpUrl("/+LF/winacct");
            // The granted and denied fields are requested alongside linkedaccts, but only the
            // linkedaccts part is read below.
            url.InsertQuery("fields", "granted|denied|linkedaccts");
            url.InsertQuery("sid", sid.Value);

            var accts = new List<AccountReference>();
            // The using blocks dispose the request and the response, including when the decoded
            // error is thrown.
            using (HttpRequest request = session.CreateRequest(url))
            using (HttpResponse response = session.SendRequest(request))
            {
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    throw ProtocolUtil.DecodeError(response);

                using (XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream()))
                {
                    // If no linkedaccts element is found the list stays empty. Otherwise each
                    // later trustee element in the response adds one account built from its name
                    // attribute.
                    if (reader.ReadToFollowing("linkedaccts", XmlUtil.LfNamespace))
                    {
                        while (reader.ReadToFollowing("trustee", XmlUtil.LfNamespace))
                        {
                            accts.Add(new AccountReference(reader.GetAttribute("name"), session));
                        }
                    }
                }
            }
            return new AccountReferenceCollection(accts);
        }

        ///<overloads><summary>Gets a collection of Windows linked accounts that were automatically created for the Ldap account.</summary></overloads>
        public static AccountReferenceCollection GetLinkedAccounts(AccountReference acct, Session session)
        {
            if (acct == null) throw new ArgumentNullException("acct");
            if (session == null) throw new ArgumentNullException("session");

            // Passes the account's SID, which the IdentityReference overload translates again
            // before checking its type.
            return GetLinkedAccounts(acct.ToSecurityIdentifier(), session);
        }

        ///<overloads><summary>Gets the collection of groups that an Ldap account inherits permissions from.</summary></overloads>
        public static AccountReferenceCollection EnumInheritedGroups(AccountReference acct, Session session)
        {
            if (acct == null) throw new ArgumentNullException("acct");
            if (session == null) throw new ArgumentNullException("session");

            return EnumInheritedGroups(acct.ToSecurityIdentifier(), session);
        }

        ///<overloads><summary>Gets the collection of groups that an Ldap account inherits permissions from.</summary></overloads>
        public static AccountReferenceCollection EnumInheritedGroups(IdentityReference ident, Session session)
        {
            if (ident == null) throw new ArgumentNullException("ident");
            if (session == null) throw new ArgumentNullException("session");

            var sid = (SecurityIdentifier)ident.Translate(typeof(SecurityIdentifier));
            // isLdapAccount is kept so that parsing below looks for ldapacct or winacct elements
            // to match the account kind.
            bool isLdapAccount = AccountReference.IsLdapAccountSid(sid);
            if (!isLdapAccount && !AccountReference.IsWindowsAccountSid(sid))
                return new AccountReferenceCollection(new List<AccountReference>());

            var url = new HttpUrl("/+LF/winacct");
            url.InsertQuery("fields", "groups");
            url.InsertQuery("namesonly", "0");
            url.InsertQuery("sid", sid.Value);
            using (HttpRequest request = session.CreateRequest(url))
            using (HttpResponse response = session.SendRequest(request))
            {
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    throw ProtocolUtil.DecodeError(response);

                var list = new List<AccountReference>();
                // A response with an empty body yields an empty collection instead of being
                // parsed.
                if (response.ContentLength != 0)
                {
                    var reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    // The first matching element is the account itself, and a groups element must
                    // follow it. If either is missing, the reader is closed and an empty
                    // collection is returned. Each later element with the same name is taken as
                    // one group.
                    if (!reader.ReadToFollowing(isLdapAccount ? "ldapacct" : "winacct", XmlUtil.LfNamespace) || !reader.ReadToFollowing("groups", XmlUtil.LfNamespace))
                    {
                        reader.Close();
                        return new AccountReferenceCollection(list);
                    }
                    while (reader.ReadToFollowing(isLdapAccount ? "ldapacct" : "winacct", XmlUtil.LfNamespace))
                    {
                        // SecurityIdentifier's constructor throws when the sid attribute is
                        // missing or not a valid SID string.
                        var tmpSid = new SecurityIdentifier(reader.GetAttribute("sid"));
                        // LDAP groups are built offline from the sid and name attributes, with the
                        // name used for both name arguments and TrusteeType.LdapAccount. Windows
                        // groups are built from the SID and the session.
                        if (isLdapAccount)
                        {
                            var name = reader.GetAttribute("name");
                            list.Add(new AccountReference(tmpSid, name, name, false, TrusteeType.LdapAccount));
                        }
                        else
                        {
                            list.Add(new AccountReference(tmpSid, session));
                        }
                    }
                }
                return new AccountReferenceCollection(list);
            }
        }

        ///<overloads><summary>Gets a list containing all Windows user and group accounts that have been assigned permissions.</summary></overloads>
        public static WindowsAccountReader EnumAllWindowsAccounts(Session session)
        {
            // Overloads without a fields argument pass TrusteeFields.All; every Enum method in
            // this class follows that pattern.
            return EnumAllWindowsAccounts(TrusteeInfo.TrusteeFields.All, session);
        }

        ///<overloads><summary>Gets a list containing all Windows user and group accounts that have been assigned permissions.</summary></overloads>
        public static WindowsAccountReader EnumAllWindowsAccounts(TrusteeInfo.TrusteeFields fields, Session session)
        {
            if (session == null) throw new ArgumentNullException("session");
            // No request is sent in this method; the URL with type=secured and the field list is
            // handed to the returned reader together with the session.
            var url = new HttpUrl("/+LF/winacct");
            url.InsertQuery("type", "secured");
            url.InsertQuery("fields", GetFragmentFromFields(fields));
            return new WindowsAccountReader(url, session);
        }

        ///<overloads><summary>Gets a list containing all Windows user and group accounts that have been granted permissions.</summary></overloads>
        public static WindowsAccountReader EnumGrantedWindowsAccounts(Session session)
        {
            return EnumGrantedWindowsAccounts(TrusteeInfo.TrusteeFields.All, session);
        }

        ///<overloads><summary>Gets a list containing all Windows user and group accounts that have been granted permissions.</summary></overloads>
        public static WindowsAccountReader EnumGrantedWindowsAccounts(TrusteeInfo.TrusteeFields fields, Session session)
        {
            if (session == null) throw new ArgumentNullException("session");
            var url = new HttpUrl("/+LF/winacct");
            // Differs from the secured listing only in the type value, granted.
            url.InsertQuery("type", "granted");
            url.InsertQuery("fields", GetFragmentFromFields(fields));
            return new WindowsAccountReader(url, session);
        }

        ///<overloads><summary>Gets a list containing all Windows user and group accounts that have been denied permissions.</summary></overloads>
        public static WindowsAccountReader EnumDeniedWindowsAccounts(Session session)
        {
            return EnumDeniedWindowsAccounts(TrusteeInfo.TrusteeFields.All, session);
        }

        ///<overloads><summary>Gets a list containing all Windows user and group accounts that have been denied permissions.</summary></overloads>
        public static WindowsAccountReader EnumDeniedWindowsAccounts(TrusteeInfo.TrusteeFields fields, Session session)
        {
            if (session == null) throw new ArgumentNullException("session");
            var url = new HttpUrl("/+LF/winacct");
            // Differs from the secured listing only in the type value, denied.
            url.InsertQuery("type", "denied");
            url.InsertQuery("fields", GetFragmentFromFields(fields));
            return new WindowsAccountReader(url, session);
        }

        ///<overloads><summary>Gets a list containing all Ldap user and group accounts that have been assigned permissions.</summary></overloads>
        public static LdapAccountReferenceReader EnumSecuredLdapAccounts(Session session)
        {
            return EnumSecuredLdapAccounts(TrusteeInfo.TrusteeFields.All, session);
        }

        ///<overloads><summary>Gets a list containing all Ldap user and group accounts that have been assigned permissions.</summary></overloads>
        public static LdapAccountReferenceReader EnumSecuredLdapAccounts(TrusteeInfo.TrusteeFields fields, Session session)
        {
            if (session == null) throw new ArgumentNullException("session");
            // LDAP listings use /+LF/ldapacct with the same type values as the Windows listings
            // and return an LdapAccountReferenceReader.
            var url = new HttpUrl("/+LF/ldapacct");
            url.InsertQuery("type", "secured");
            url.InsertQuery("fields", GetFragmentFromFields(fields));
            return new LdapAccountReferenceReader(url, session);
        }

        ///<overloads><summary>Gets a list containing all Ldap user and group accounts that have been denied permissions.</summary></overloads>
        public static LdapAccountReferenceReader EnumDeniedLdapAccounts(Session session)
        {
            return EnumDeniedLdapAccounts(TrusteeInfo.TrusteeFields.All, session);
        }

        ///<overloads><summary>Gets a list containing all Ldap user and group accounts that have been denied permissions.</summary></overloads>
        public static LdapAccountReferenceReader EnumDeniedLdapAccounts(TrusteeInfo.TrusteeFields fields, Session session)
        {
            if (session == null) throw new ArgumentNullException("session");
            var url = new HttpUrl("/+LF/ldapacct");
            url.InsertQuery("type", "denied");
            url.InsertQuery("fields", GetFragmentFromFields(fields));
            return new LdapAccountReferenceReader(url, session);
        }

        ///<overloads><summary>Gets a list containing all Ldap user and group accounts that have been granted permissions.</summary></overloads>
        public static LdapAccountReferenceReader EnumGrantedLdapAccounts(Session session)
        {
            return EnumGrantedLdapAccounts(TrusteeInfo.TrusteeFields.All, session);
        }

        ///<overloads><summary>Gets a list containing all Ldap user and group accounts that have been granted permissions.</summary></overloads>
        public static LdapAccountReferenceReader EnumGrantedLdapAccounts(TrusteeInfo.TrusteeFields fields, Session session)
        {
            if (session == null) throw new ArgumentNullException("session");
            var url = new HttpUrl("/+LF/ldapacct");
            url.InsertQuery("type", "granted");
            url.InsertQuery("fields", GetFragmentFromFields(fields));
            return new LdapAccountReferenceReader(url, session);
        }

        ///<overloads><summary>Gets information about a user or group's watermarks.</summary></overloads>
        public static WatermarkCollection GetWatermarks(SecurityIdentifier sid, Session session)
        {
            if (sid == null) throw new ArgumentNullException("sid");
            if (session == null) throw new ArgumentNullException("session");

            // The TrusteeInfo is created without a Refresh call here, and its GetWatermarks method
            // produces the collection.
            TrusteeInfo info = new TrusteeInfo(sid, session);
            return info.GetWatermarks();
        }

        ///<overloads><summary>Adds a watermark to a user or group.</summary></overloads>
        public static void AddWatermark(SecurityIdentifier sid, string newWatermark, Session session)
        {
            if (sid == null) throw new ArgumentNullException("sid");
            // A null or empty watermark is rejected with the same invalid-name message that
            // RemoveWatermark uses.
            if (string.IsNullOrEmpty(newWatermark)) throw new ArgumentException(Resources.EIC_INVALID_NAME, "newWatermark");
            if (session == null) throw new ArgumentNullException("session");

            HttpUrl url = new HttpUrl("/+LF/addwatermark");
            url.InsertQuery("sid", sid.Value);
            url.InsertQuery("watermark", newWatermark);
            // The SID and the watermark text travel only in the query, since
            // AddDelWatermarkFromServer posts without a body.
            AddDelWatermarkFromServer(url, session);
        }

        ///<overloads><summary>Removes a watermark from a user or group.</summary></overloads>
        public static void RemoveWatermark(SecurityIdentifier sid, string oldWatermark, Session session)
        {
            if (sid == null) throw new ArgumentNullException("sid");
            if (string.IsNullOrEmpty(oldWatermark)) throw new ArgumentException(Resources.EIC_INVALID_NAME, "oldWatermark");
            if (session == null) throw new ArgumentNullException("session");

            HttpUrl url = new HttpUrl("/+LF/delwatermark");
            url.InsertQuery("sid", sid.Value);
            url.InsertQuery("watermark", oldWatermark);
            AddDelWatermarkFromServer(url, session);
        }

        ///<overloads><summary>Gets the tags assigned to a user or group.</summary></overloads>
        public static AssignedTagCollection GetAssignedTags(SecurityIdentifier sid, Session session)
        {
            if (sid == null) throw new ArgumentNullException("sid");
            if (session == null) throw new ArgumentNullException("session");

            TrusteeInfo info = new TrusteeInfo(sid, session);
            // Refresh is asked for the Tags field alone before Tags is read.
            info.Refresh(TrusteeInfo.TrusteeFields.Tags, false);
            return info.Tags;
        }

        ///<overloads><summary>Assigns a tag to a user or group.</summary></overloads>
        public static void AssignTag(AccountReference acctRef, int tagId, Session session)
        {
            if (acctRef == null) throw new ArgumentNullException("acctRef");
            // Tag ids start at 1, as trustee ids do.
            if (tagId < 1) throw new ArgumentOutOfRangeException("tagId");
            if (session == null) throw new ArgumentNullException("session");

            var url = new HttpUrl("/+LF/assigntag");
            url.InsertQuery("tagid", tagId);
            url.InsertQuery("sid", acctRef.ToSecurityIdentifier().Value);
            // For LDAP accounts, AccountName is sent in an XML body as the distinguished name. For
            // other types null is passed, and the POST carries no body.
            SendTagAssignmentRequest(url, acctRef.TrusteeType == TrusteeType.LdapAccount ? acctRef.AccountName : null, session);
        }

        ///<overloads><summary>Unassigns a tag from a user or group.</summary></overloads>
        public static void UnassignTag(AccountReference acctRef, int tagId, Session session)
        {
            if (acctRef == null) throw new ArgumentNullException("acctRef");
            if (tagId < 1) throw new ArgumentOutOfRangeException("tagId");
            if (session == null) throw new ArgumentNullException("session");

            var url = new HttpUrl("/+LF/unassigntag");
            url.InsertQuery("tagid", tagId);
            url.InsertQuery("sid", acctRef.ToSecurityIdentifier().Value);
            SendTagAssignmentRequest(url, acctRef.TrusteeType == TrusteeType.LdapAccount ? acctRef.AccountName : null, session);

        }

        internal static void GetFromServer(TrusteeInfo info, HttpUrl uri, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            using (HttpResponse response = session.SendRequest(request))
            {
                // A status other than 200 OK is turned into an exception by
                // ProtocolUtil.DecodeError before any parsing.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    throw ProtocolUtil.DecodeError(response);

                var reader = XmlUtil.GetStdReader(response.GetResponseStream());
                // Read advances node by node until it reaches a trustee or winacct element in the
                // LF namespace, or a node named ldapacct. If none is found, the loop stops at end
                // of stream, EOF is true and info is left unchanged.
                while (reader.Read())
                {
                    if ((reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace && (reader.LocalName == "trustee" || reader.LocalName == "winacct")) || reader.LocalName == "ldapacct")
                        break;
                }
                if (!reader.EOF)
                    info.FromXml(reader);
                reader.Close();
            }
        }

        internal static void SaveToServer(TrusteeInfo info, AccountReference acctRef, HttpUrl uri, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                // LDAP and Windows accounts are sent with POST and an X-LF-Repository header
                // holding the repository's IDN name. A null acctRef or any other type uses PUT.
                // acctRef is also handed to ToXml.
                if ((acctRef != null) && (acctRef.TrusteeType == TrusteeType.LdapAccount || acctRef.TrusteeType == TrusteeType.WindowsAccount))
                {
                    request.Method = "POST";
                    request.Headers.Add("X-LF-Repository", session.Repository.GetIdnName());
                }
                else
                {
                    request.Method = "PUT";
                }

                // The method and content type are set before the body stream is opened and
                // written.
                request.ContentType = "application/xml; charset=\"utf-8\"";
                var writer = XmlWriter.Create(request.GetRequestStream());
                info.ToXml(writer, false, acctRef);
                // Closing the writer before SendRequest means the whole XML body has been written
                // to the request stream when the request goes out.
                writer.Close();

                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        internal static void DeleteFromServer(HttpUrl uri, SecurityIdentifier sid, bool isLdap, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                // The SID goes in the XML body, not the query, and the request is always a POST.
                request.Method = "POST";
                request.ContentType = "application/xml; charset=\"utf-8\"";
                var writer = XmlWriter.Create(request.GetRequestStream());
                // The body is one LF:col element with a D prefix bound to DAV:, holding one
                // winacct or ldapacct element whose sid attribute is the SID string.
                writer.WriteStartElement("LF", "col", XmlUtil.LfNamespace);
                writer.WriteAttributeString("xmlns", "D", null, "DAV:");
                if (!isLdap)
                {
                    writer.WriteStartElement("winacct", XmlUtil.LfNamespace);
                }
                else
                {
                    writer.WriteStartElement("ldapacct", XmlUtil.LfNamespace);
                }
                writer.WriteAttributeString("sid", sid.Value);
                // The first WriteEndElement closes the account element, and the second closes col.
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.Close();

                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        internal static void SendTagAssignmentRequest(HttpUrl uri, string distinguishedName, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "POST";
                // A null or empty name leaves the POST without a body or content type. Otherwise
                // the body is one LF:ldapacct element carrying the name in its distinguishedname
                // attribute.
                if (!string.IsNullOrEmpty(distinguishedName))
                {
                    request.ContentType = "application/xml; charset=\"utf-8\"";
                    var writer = XmlWriter.Create(request.GetRequestStream());
                    writer.WriteStartElement("LF", "ldapacct", XmlUtil.LfNamespace);
                    writer.WriteAttributeString("xmlns", "D", null, "DAV:");
                    writer.WriteAttributeString("distinguishedname", distinguishedName);
                    writer.WriteEndElement();
                    writer.Close();
                }

                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        internal static IList<string> GetWatermarksFromServer(HttpUrl uri, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            using (HttpResponse response = session.SendRequest(request))
            {
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    throw ProtocolUtil.DecodeError(response);

                // An empty body is reported as MalformedDataException.
                if (response.ContentLength == 0)
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

                using (XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream()))
                {
                    // A body with no col element is also malformed, while a col with no watermark
                    // elements gives an empty list.
                    if (!reader.ReadToFollowing("col", XmlUtil.LfNamespace))
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

                    var watermarks = new List<string>();
                    while (reader.ReadToFollowing("watermark", XmlUtil.LfNamespace))
                        watermarks.Add(reader.GetAttribute("text"));
                    return watermarks;
                }
            }
        }

        internal static void AddDelWatermarkFromServer(HttpUrl uri, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                // Adding and deleting both use POST with no body, and the endpoint path in uri
                // decides which one runs.
                request.Method = "POST";

                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        internal static String GetFragmentFromFields(TrusteeInfo.TrusteeFields fields)
        {
            // Zero selects no field and is rejected.
            if (fields == 0)
                throw new ArgumentOutOfRangeException("fields");

            // All skips the bit loop and returns the whole Fields string.
            if (fields == TrusteeInfo.TrusteeFields.All)
                return Fields;

            var fieldsList = Fields.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder(16);
            for (int i = 0; i < fieldsList.Length; i++)
            {
                // Bit i selects the i-th name of Fields. Example: fields = 1 | 128 matches bit 0
                // (sid) and bit 7 (tags), giving "sid|tags". Bits from 11 upward have no name and
                // are ignored, so a value whose set bits are all 11 or higher returns an empty
                // string.
                var val = (TrusteeInfo.TrusteeFields)(1 << i);
                if ((fields & val) == val)
                {
                    // A separator goes before every name except the first, so the result has no
                    // leading or trailing pipe.
                    if (sb.Length != 0)
                        sb.Append('|');
                    sb.Append(fieldsList[i]);
                }
            }
            return sb.ToString();
        }
    }
}
