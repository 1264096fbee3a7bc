using System;
using System.Linq;
using System.Collections.Specialized;
using System.DirectoryServices;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Obtains user and group information from an Ldap server profile via Obnevio Server.
    /// </summary>
    /// <remarks>
    /// LfDirectorySearcher is a wrapper for Ldap queries. Creating 
    /// a new LfDirectorySearcher object is the same as setting up an Ldap query
    /// to access the Obnevio Server.
    /// <para>
    /// Obnevio Server receives Ldap queries from LfDirectorySearcher, extracts 
    /// the information according to the Ldap server profile's rules in obtaining attribute values 
    /// (which results to <see cref="LfSearchResult"/> and <see cref="LfSearchResultCollection"/>), 
    /// passes the information back, or converts to an exception when a failure occurs.
    /// </para>
    /// </remarks>
    /// <example>
    /// <code>
    /// Imports System
    /// Imports System.DirectoryServices
    /// Imports Obnevio.RepositoryAccess
    /// Imports Obnevio.RepositoryAccess.Configuration
    /// 
    /// Module Module1
    ///    Sub Main()
    ///      Dim connection As Session = Nothing
    ///
    ///      Console.WriteLine("Enter an integer specifying the LDAP Server Profile ID")
    ///      Dim intLdapServerProfileId As Integer = Integer.Parse(Console.ReadLine())
    /// 
    ///      Console.WriteLine("Enter a valid LDAP filter")
    ///      Dim toFilter As String = Console.ReadLine()
    ///
    ///      Try
    ///          Connection = new Session(true)
    ///          
    ///          Dim objSearch As New LfDirectorySearcher(Connection)
    ///          objSearch.LdapServerProfileId = intLdapServerProfileId
    ///          objSearch.Filter = toFilter
    ///          objSearch.PropertiesToLoad.Add("name")
    ///          objSearch.PropertiesToLoad.Add("description")
    ///          objSearch.PropertiesToLoad.Add("mail")
    ///          
    ///          Dim objResults As LfSearchResultCollection
    ///          objResults = objSearch.FindAll()
    /// 
    ///          Dim result As LfSearchResult
    ///          For Each result In objResults
    ///              Dim strOut As String = ""
    ///              If (result.Properties.Contains("name")) Then
    ///                  strOut = "Name: " & result.Properties("name")(0) & vbCrLf
    ///              End If
    ///              If (result.Properties.Contains("description")) Then
    ///                  strOut = strOut & "Description: " & result.Properties("description")(0) & vbCrLf
    ///              End If
    ///              If (result.Properties.Contains("mail")) Then
    ///                  strOut = strOut & "Email: " & result.Properties("mail")(0) & vbCrLf
    ///              End If
    ///              Console.WriteLine(strOut)
    ///          Next result
    /// 
    ///      Catch ex As Exception
    ///          Console.WriteLine(ex)
    ///         
    ///      Finally
    ///          if (Connection IsNot Nothing)
    ///              Connection.Close()
    ///          End If
    ///
    ///      End Try
    ///    End Sub
    /// End Module
    /// </code>
    /// </example>
    public class LfDirectorySearcher
    {
        #region constructors

        /// <summary>
        /// Construct a new <see cref="LfDirectorySearcher"/> from a <see cref="Session"/>.
        /// </summary>
        /// <param name="session">A <see cref="Session"/> to use for obtaining data from Obnevio Server.</param>
        public LfDirectorySearcher(Session session)
        {
            // The session is not checked here. It is validated when a search runs.
            Session = session;
        }

        #endregion

        #region public properties

        /// <summary>
        /// Gets or sets the <see cref="Session"/> to use for obtaining data from Obnevio Server.
        /// </summary>
        public Session Session { get; set; }
        
        /// <summary>
        /// Gets or sets the Id of the the Ldap Server Profile to use when searching.
        /// </summary>
        public int LdapServerProfileId { get; set; }

        /// <summary>
        /// Gets or sets the LDAP query string to use when searching for objects in Ldap Server Profile.
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// Any value of 0 or less disables paging, and then no pagesize element is sent.
        /// </summary>
        int pagesize = 1000;
        /// <summary>
        /// Gets or sets the page size for this search.
        /// </summary>
        /// <value>The page size to use when searching. If this property is set to 0,
        /// then paging is disabled. The default is 1000. </value>
        public int PageSize
        {
            get { return this.pagesize; }
            set { this.pagesize = value; }
        }

        /// <summary>
        /// Gets or sets the <see cref="LfDirectorySearchFlags">search flags</see> that are used by the search.
        /// </summary>
        /// <remarks>
        /// <seealso cref="LfDirectorySearchFlags"/>.
        /// </remarks>
        public LfDirectorySearchFlags Flags { get; set; }

        /// <summary>
        /// Gets or sets a collection of the names of the properties to load for
        /// each entry that is returned from the server. 
        /// </summary>
        /// <remarks>
        /// If null, then all properties will be returned. When doing large searches on users and groups,
        /// usually only the name, description, and email attributes are needed.
        /// </remarks>
        public StringCollection PropertiesToLoad { get; set; }

        /// <summary>
        /// Searches are recursive unless the scope is changed.
        /// </summary>
        System.DirectoryServices.SearchScope scope = System.DirectoryServices.SearchScope.Subtree;
        /// <summary>
        /// Gets or sets the <see cref="System.DirectoryServices.SearchScope"/> used by the search.
        /// </summary>
        public System.DirectoryServices.SearchScope SearchScope { get { return this.scope; } set { this.scope = value; } }

        /// <summary>
        /// Gets or sets the <see cref="LfDirectoryEntry">LfDirectoryEntry</see> where the search should begin.
        /// </summary>
        public LfDirectoryEntry SearchRoot { get; set; }

        /// <summary>
        /// Gets or sets whether Obnevio Server should return results as they
        /// are found or wait for the search to complete before returning.
        /// </summary>
        /// <value>
        /// Set this property to true if a longer search time is acceptable and the request should
        /// be made to run in the background. Set this property to false if a
        /// quicker search time is preferred and finding all the matches is acceptable.
        /// </value>
        public bool Asynchronous { get; set; }

        /// <summary>
        /// Gets or sets whether asynchronous calls will load the server-side properties of the search object.
        /// </summary>
        /// <value>The default is false.</value>
        /// <remarks> 
        /// If this property is false, all search results will be nearly empty and the search results 
        /// will be populated as the user iterates through them. Note that setting this property to false
        /// will cause the call to FindAll() or FindChildren() to reach out to Obnevio Server once for every
        /// search result - and if it is true, it will only occur once. In certain cases, setting this
        /// property to false will be more efficient, for example, if the results will not be iterated through.
        /// </remarks>
        public bool LoadProperties { get; set; }

        #endregion
        
        #region public methods

        /// <summary>
        /// Searches Ldap Server Profile and returns all directory (recursive) results.
        /// </summary>
        /// <returns>A collection of all results returned from searching Ldap Server Profile.</returns>
        public LfSearchResultCollection FindAll()
        {
            return DoSearch(true);
        }

        /// <summary>
        /// Searches LDAP and returns the first-level directory results.
        /// </summary>
        /// <returns>A collection of all direct descendent results.</returns>
        public LfSearchResultCollection FindChildren()
        {
            return DoSearch(false);
        }

        /// <summary>
        /// findAll selects a recursive search. When it is false, type=children is added to the
        /// request URI.
        /// </summary>
        LfSearchResultCollection DoSearch(bool findAll)
        {
            // Both checks run before any request is built, so a misconfigured searcher fails
            // without contacting the server.
            if (this.Session == null || !this.Session.IsAuthenticated)
            {
                throw new InvalidOperationException("Connection hasn't been initialized");
            }

            // A profile id must be positive, and 0 is the property's unset default.
            if (LdapServerProfileId <= 0)
            {
                throw new InvalidOperationException("Ldap Server profile must be specified.");
            }

            using (HttpRequest request = this.Session.CreateRequest(GetUri(findAll)))
            {
                // The query goes out with the custom XQUERYLDAP method, and the repository is
                // named in a header.
                request.Method = "XQUERYLDAP";
                request.ContentType = "application/xml; charset=\"utf-8\"";
                request.Headers.Add("X-LF-Repository", this.Session.Repository.GetIdnName());

                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                ToXml(writer);
                // The writer must be closed before SendRequest so the whole XML body is flushed
                // into the request stream.
                writer.Close();

                using (HttpResponse response = this.Session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);

                    using (XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream()))
                    {
                        // The collection must read what it needs while it is constructed, because
                        // the reader and response are disposed when this method returns.
                        return new LfSearchResultCollection(reader, this.LdapServerProfileId, this.Session);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the ldapquery body. Optional parts are left out when unset: the attribute list
        /// when no names are given, the search base without a distinguished name, the filter when
        /// empty, and the page size unless positive. Scope, flags and wait-until-finished are
        /// always sent.
        /// </summary>
        void ToXml(XmlWriter writer)
        {
            writer.WriteStartElement("LF", "ldapquery", XmlUtil.LfNamespace);
            writer.WriteAttributeString("xmlns", "D", null, XmlUtil.DavNamespace);
            writer.WriteStartElement("LF", "ldapserverprofile", XmlUtil.LfNamespace);
            writer.WriteElementString("LF", "id", XmlUtil.LfNamespace, LdapServerProfileId.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();

            if (PropertiesToLoad != null && PropertiesToLoad.Count > 0)
            {
                writer.WriteStartElement("LF", "ldapattributes", XmlUtil.LfNamespace);
                foreach (string name in PropertiesToLoad)
                {
                    // Null or empty names are skipped. If every name is skipped, an empty
                    // ldapattributes element is still written.
                    if (!string.IsNullOrEmpty(name))
                    {
                        writer.WriteStartElement("LF", "ldapattribute", XmlUtil.LfNamespace);
                        writer.WriteAttributeString("name", name);
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
            }

            if (SearchRoot != null && !String.IsNullOrEmpty(SearchRoot.DistinguishedName))
            {
                writer.WriteElementString("LF", "searchbase", XmlUtil.LfNamespace, SearchRoot.DistinguishedName);
            }

            if (!string.IsNullOrEmpty(Filter))
            {
                writer.WriteElementString("LF", "searchfilter", XmlUtil.LfNamespace, Filter);
            }

            if (PageSize > 0)
            {
                writer.WriteElementString("LF", "pagesize", XmlUtil.LfNamespace, PageSize.ToString(CultureInfo.InvariantCulture));
            }

            // Scope and flags are sent as integers, so SearchScope.Subtree becomes "2".
            writer.WriteElementString("LF", "searchscope", XmlUtil.LfNamespace, ((int)SearchScope).ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("LF", "flags", XmlUtil.LfNamespace, ((int)Flags).ToString(CultureInfo.InvariantCulture));
            // The value is inverted: Asynchronous true sends 0, asking the server not to wait for
            // the search to finish.
            writer.WriteElementString("LF", "wait-until-finished", XmlUtil.LfNamespace, Asynchronous ? "0" : "1");

            writer.WriteEndElement();
        }

        HttpUrl GetUri(bool findall)
        {
            HttpUrl url = new HttpUrl("/+LF/ldapquery/execute");
            if (!findall)
            {
                url.InsertQuery("type", "children");
            }
            // loadvals is always sent, as 1 or 0 from LoadProperties.
            url.InsertQuery("loadvals", LoadProperties ? "1" : "0");
            return url;
        }
        #endregion
    }
}
