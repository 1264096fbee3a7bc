using System;
using System.IO;
using System.Xml;
using Obnevio.RepositoryAccess.Properties;
using Obnevio.HttpClient;

using System.Globalization;

namespace Obnevio.RepositoryAccess.Discussions
{
    /// <summary>
    /// Provides static methods and functions for alert templates.
    /// </summary>
    /// <threadsafety static="true" instance="false"/>
    public static class AlertTemplate
    {
        #region Create

        /// <summary>
        /// Creates an alert template on the server.
        /// </summary>
        /// <param name="info">The info that describes the template to create.</param>
        /// <param name="session">The server session to use for communicating with the repository.</param>
        /// <returns>A new <see cref="AlertTemplateInfo"/> object that references the new template.</returns>
        /// <exception cref="ArgumentNullException">If either parameter is null.</exception>
        /// <exception cref="System.ObjectDisposedException">If the session has been closed.</exception>
        /// <exception cref="System.InvalidOperationException">If the session is in an invalid state 
        /// for this operation (such as being unauthenticated).</exception>
        /// <exception cref="System.IO.IOException">If a connection error occurs in a streaming operation.</exception>
        /// <exception cref="System.Net.WebException">If a connection error occurs.</exception>
        /// <exception cref="LfResponseException">If a server error occurs.</exception>
        /// <exception cref="LfProtocolException">If a protocol error occurs.</exception>
        /// <exception cref="LfSecurityException">If the session does not have adequate rights to execute the request.</exception>
        public static AlertTemplateInfo Create(AlertTemplateInfo info, Session session)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            // The caller's object is copied, so the id assigned by the server goes to the returned
            // object and the argument is left as it was.
            AlertTemplateInfo newTempl = new AlertTemplateInfo(info);
            // The session must be attached before Save, because the save uses it to reach the
            // server.
            newTempl.mySession = session;
            newTempl.Save();
            return newTempl;
        }
        #endregion

        #region Delete

        /// <summary>
        /// Removes an existing alert template from the server.
        /// </summary>
        /// <remarks>Delete requests to non-existent alert templates are a no-op and not an error.
        /// In addition, you can delete the built-in alert templates.</remarks>
        /// <param name="folderId">The Entry ID of the folder that the alert template is attached to.</param>
        /// <param name="alertTemplateId">The Id of the template.</param>
        /// <param name="session">The server session to use for communicating with the repository.</param>
        /// <exception cref="ArgumentNullException">If session is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException">If the folder or alert template Ids 
        /// are not positive numbers.</exception>
        /// <exception cref="System.ObjectDisposedException">If the session has been closed.</exception>
        /// <exception cref="System.InvalidOperationException">If the session is in an invalid state 
        /// for this operation (such as being unauthenticated).</exception>
        /// <exception cref="System.IO.IOException">If a connection error occurs in a streaming operation.</exception>
        /// <exception cref="System.Net.WebException">If a connection error occurs.</exception>
        /// <exception cref="LfResponseException">If a server error occurs.</exception>
        /// <exception cref="LfProtocolException">If a protocol error occurs.</exception>
        /// <exception cref="LfSecurityException">If the session does not have adequate rights to execute the request.</exception>
        public static void Delete(int folderId, int alertTemplateId, Session session)
        {
            // Ids are checked before the session, so a bad id is reported even when the session is
            // also null.
            if (folderId < 1)
            {
                throw new ArgumentOutOfRangeException("folderId");
            }
            if (alertTemplateId < 1)
            {
                throw new ArgumentOutOfRangeException("alertTemplateId");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            // Delete has no check of its own for missing templates; whether a delete of a missing
            // template succeeds depends on the server's status code.
            DeleteFromServer(GetUri(folderId, alertTemplateId), session);
        }

        #endregion

        #region Get Info

        /// <summary>
        /// Gets an <see cref="AlertTemplateInfo"/> object for a particular
        /// alert template on the server.
        /// </summary>
        /// <param name="folderId">The Entry ID for the folder for folder containing the templates.</param>
        /// <param name="alertTemplateId">The Id of the template.</param>
        /// <param name="session">The server session to use for communicating with the repository.</param>
        /// <returns>A <see cref="AlertTemplateInfo"/> object.</returns>
        /// <exception cref="ArgumentOutOfRangeException">If either Id parameter is not a positive number.</exception>
        /// <exception cref="ArgumentNullException">If session is null.</exception>
        /// <exception cref="System.ObjectDisposedException">If the session has been closed.</exception>
        /// <exception cref="System.InvalidOperationException">If the session is in an invalid state 
        /// for this operation (such as being unauthenticated).</exception>
        /// <exception cref="System.IO.IOException">If a connection error occurs in a streaming operation.</exception>
        /// <exception cref="System.Net.WebException">If a connection error occurs.</exception>
        /// <exception cref="LfResponseException">If a server error occurs (such as a 404 not-found).</exception>
        /// <exception cref="LfProtocolException">If a protocol error occurs.</exception>
        /// <exception cref="LfSecurityException">If the session does not have adequate rights to execute the request.</exception>
        public static AlertTemplateInfo GetInfo(int folderId, int alertTemplateId,
            Session session)
        {
            if (folderId < 1)
            {
                throw new ArgumentOutOfRangeException("folderId");
            }
            if (alertTemplateId < 1)
            {
                throw new ArgumentOutOfRangeException("alertTemplateId");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // The object is created from ids alone and then filled from the server; a template
            // that does not exist surfaces as an error from Refresh.
            AlertTemplateInfo info = new AlertTemplateInfo(alertTemplateId, folderId, session);
            info.Refresh(false);
            return info;
        }
        #endregion

        #region Enum

        /// <summary>
        /// Gets a forward-only, read-only cursor over a folder's alert templates.
        /// Each read from the cursor produces a new <see cref="AlertTemplateInfo"/> object.
        /// </summary>
        /// <param name="folderId">The Entry ID of the folder containing the templates.</param>
        /// <param name="session">The server session to use for communicating with the repository.</param>
        /// <returns>Returns an enumerator over the alert templates.</returns>
        /// <exception cref="ArgumentOutOfRangeException">If folderId is not a positive number.</exception>
        /// <exception cref="ArgumentNullException">If session is null.</exception>
        /// <exception cref="System.ObjectDisposedException">If the session has been closed.</exception>
        /// <exception cref="System.InvalidOperationException">If the session is in an invalid state 
        /// for this operation (such as being unauthenticated).</exception>
        /// <exception cref="System.IO.IOException">If a connection error occurs in a streaming operation.</exception>
        /// <exception cref="System.Net.WebException">If a connection error occurs.</exception>
        /// <exception cref="LfResponseException">If a server error occurs.</exception>
        /// <exception cref="LfProtocolException">If a protocol error occurs.</exception>
        /// <exception cref="LfSecurityException">If the session does not have adequate rights to execute the request.</exception>
        public static AlertTemplateInfoReader Enum(int folderId, Session session)
        {
            if (folderId < 1)
            {
                throw new ArgumentOutOfRangeException("folderId");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }
            // The list is requested from the folder's entry URL, for example
            // /+LF/entry/42?atempl=all.
            HttpUrl uri = new HttpUrl("/+LF/entry");
            uri.AddPathComponent(folderId);
            uri.InsertQuery("atempl", "all");
            // The returned reader holds an open connection, which the caller must close.
            return new AlertTemplateInfoReader(uri, session);
        }
        #endregion


        #region Helper functions

        /// <summary>
        /// Gets the contents of a AlertTemplateInfo from the server.
        /// </summary>
        /// <param name="info">The object to fill.</param>
        /// <param name="uri">The URI to get the object info from.</param>
        /// <param name="session">The server session to use for communicating with the repository.</param>
        /// <exception cref="System.ObjectDisposedException">If the session has been closed.</exception>
        /// <exception cref="System.InvalidOperationException">If the session is in an invalid state 
        /// for this operation (such as being unauthenticated).</exception>
        /// <exception cref="System.IO.IOException">If a connection error occurs in a streaming operation.</exception>
        /// <exception cref="System.Net.WebException">If a connection error occurs.</exception>
        /// <exception cref="LfResponseException">If a server error occurs (including a 404 not-found).</exception>
        /// <exception cref="LfProtocolException">If a protocol error occurs.</exception>
        /// <exception cref="LfSecurityException">If the session does not have adequate rights to execute the request.</exception>
        internal static void GetFromServer(AlertTemplateInfo info, HttpUrl uri, Session session)
        {
            using (HttpRequest req = session.CreateRequest(uri))
            {
                using (HttpResponse res = session.SendRequest(req))
                {
                    if (res.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(res);

                    XmlReader reader = XmlUtil.GetStdReader(res.GetResponseStream());

                    // strip off some guff at the top
                    if (reader.ReadToFollowing("alertempl", XmlUtil.LfNamespace))
                        info.FromXml(reader);
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Saves an AlertTemplateInfo object.
        /// </summary>
        /// <param name="info">The object to save.</param>
        /// <param name="uri">The URI to save the object to.</param>
        /// <param name="create">Determines if this is a create action.</param>
        /// <param name="session">The server session to use for communicating with the repository.</param>
        /// <exception cref="System.ObjectDisposedException">If the session has been closed.</exception>
        /// <exception cref="System.InvalidOperationException">If the session is in an invalid state 
        /// for this operation (such as being unauthenticated).</exception>
        /// <exception cref="System.IO.IOException">If a connection error occurs in a streaming operation.</exception>
        /// <exception cref="System.Net.WebException">If a connection error occurs.</exception>
        /// <exception cref="LfResponseException">If a server error occurs.</exception>
        /// <exception cref="LfSecurityException">If the session does not have adequate rights to execute the request.</exception>
        internal static void SaveToServer(AlertTemplateInfo info, HttpUrl uri, bool create, Session session)
        {
            using (HttpRequest req = session.CreateRequest(uri))
            {
                // Create uses POST with overwrite set to false, and update uses PUT with overwrite
                // set to true, so a create never replaces an existing template.
                req.Method = create ? HttpVerb.POST : HttpVerb.PUT;
                req.ContentType = ProtocolUtil.XmlContentType;

                // Set overwrite
                req.Headers.Add(ProtocolUtil.HDR_OVERWRITE, create ? ProtocolUtil.OVERWRITE_FALSE : ProtocolUtil.OVERWRITE_TRUE);

                // Write the Xml
                XmlWriter writer = XmlWriter.Create(req.GetRequestStream());

                info.ToXml(writer, create);
                writer.Close();

                using (HttpResponse res = session.SendRequest(req))
                {
                    // A create must return 201 and an update must return 200; any other status is
                    // turned into the server's decoded error.
                    if (res.StatusCode != (create ? System.Net.HttpStatusCode.Created : System.Net.HttpStatusCode.OK))
                        throw ProtocolUtil.DecodeError(res);
                    if (create)
                    {
                        // The new id comes only from the response header, and without it the
                        // response counts as malformed.
                        string id = res.GetResponseHeader(ProtocolUtil.HDR_LF_ID);
                        if (id != null)
                            info.Id = Int32.Parse(id, NumberStyles.Integer, CultureInfo.InvariantCulture);
                        else
                            throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes an AlertTemplate object.
        /// </summary>
        /// <param name="uri">The URI to delete from.</param>
        /// <param name="session">The server session to use for communicating with the repository.</param>
        /// <exception cref="System.ObjectDisposedException">If the session has been closed.</exception>
        /// <exception cref="System.InvalidOperationException">If the session is in an invalid state 
        /// for this operation (such as being unauthenticated).</exception>
        /// <exception cref="System.IO.IOException">If a connection error occurs in a streaming operation.</exception>
        /// <exception cref="System.Net.WebException">If a connection error occurs.</exception>
        /// <exception cref="LfResponseException">If a server error occurs (including a 404 not-found).</exception>
        /// <exception cref="LfProtocolException">If a protocol error occurs.</exception>
        /// <exception cref="LfSecurityException">If the session does not have adequate rights to execute the request.</exception>
        internal static void DeleteFromServer(HttpUrl uri, Session session)
        {
            using (HttpRequest req = session.CreateRequest(uri))
            {
                req.Method = HttpVerb.DELETE;
                using (HttpResponse res = session.SendRequest(req))
                {
                    // Both 200 and 204 count as a successful delete.
                    if (res.StatusCode != System.Net.HttpStatusCode.OK && res.StatusCode != System.Net.HttpStatusCode.NoContent)
                        throw ProtocolUtil.DecodeError(res);
                }
            }
        }

        /// <summary>
        /// Gets a URI to use for manipulating a template on the server.
        /// </summary>
        /// <param name="folderId">The Entry ID of the folder that the template is attached to.</param>
        /// <param name="atemplId">The Id of the template.</param>
        /// <returns>The URI.</returns>
        internal static HttpUrl GetUri(int folderId, int atemplId)
        {
            // The template id is added as a query on the folder's entry URL, for example
            // ?atempl=7.
            HttpUrl uri = Entry.GetUri(folderId);
            uri.InsertQuery("atempl", atemplId);
            return uri;
        }
        #endregion

    }
}
