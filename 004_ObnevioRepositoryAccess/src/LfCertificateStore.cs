namespace Obnevio.RepositoryAccess
{
    using System;
    using System.Security.Principal;
    using System.Security.Cryptography.X509Certificates;

    using Obnevio.HttpClient;

    /// <summary>
    /// This class represents a certificate store in a connected repository.
    /// </summary>
    public sealed class LfCertificateStore
    {
        /// <summary>
        /// Attaches a <see cref="LfCertificateStore"/> object to a connected 
        /// Session.
        /// </summary>
        /// <param name="session">A connected repository session.</param>
        public LfCertificateStore(Session session)
        {
            // The session is kept for every later request, so a null here would only fail on first
            // use; rejecting it now surfaces the error at construction.
            if (session == null)
                throw new ArgumentNullException("session");

            this.Session = session;
        }

        /// <summary>
        /// Returns the associated session of this object.
        /// </summary>
        public Session Session { get; private set; }

        /// <summary>
        /// Gets a collection of all certificates in the database.
        /// </summary>
        /// <returns></returns>
        public MireVio509CertificateCollection GetAllCertificates()
        {
            // A null sid leaves the query empty, so the server is asked for every stored
            // certificate rather than one user's.
            return this.GetCertificates(null, false);
        }

        /// <summary>Gets a collection of certificates associated with a user.</summary>
        /// <param name="sid">The user's SecurityIdentifier.</param>
        /// <returns></returns>
        public MireVio509CertificateCollection GetCertificates(SecurityIdentifier sid)
        {
            return this.GetCertificates(sid, false);
        }

        /// <summary>Gets a collection of certificates associated with a user or a group.</summary>
        /// <param name="sid">The user's or the group's SecurityIdentifier.</param>
        /// <param name="recurseGroups">Whether to also return certificates associated with a user's 
        /// groups. If sid refers to a group, this parameter has no effect.</param>
        /// <returns></returns>
        public MireVio509CertificateCollection GetCertificates(SecurityIdentifier sid, bool recurseGroups)
        {
            MireVio509CertificateCollection result = new MireVio509CertificateCollection();
            HttpUrl uri = new HttpUrl("/+LF/certificates");
            // recursegroups is only sent together with a sid; without a sid there is no user whose
            // groups could be followed.
            if (sid != null)
            {
                uri.InsertQuery("sid", sid.ToString());
                if (recurseGroups)
                    uri.InsertQuery("recursegroups", "true");
            }

            using (HttpRequest request = this.Session.CreateRequest(uri))
            {

                using (HttpResponse response = this.Session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                    System.Xml.XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    // Reads every certificate element in the response in order; an empty response
                    // yields an empty collection, not null.
                    while (reader.ReadToFollowing("certificate", XmlUtil.LfNamespace))
                    {
                        MireVio509Certificate c = new MireVio509Certificate(reader);
                        // Certificates returned without their own association are attributed to
                        // the requested sid, so callers can tell which user or group they were
                        // fetched for.
                        if (sid != null && c.AssociatedSid == null)
                            c.AssociatedSid = sid;
                        result.Add(c);
                    }
                    reader.Close();
                }
            }
            return result;
        }


        /// <summary>
        /// Gets the specified certificate from the database.
        /// </summary>
        /// <param name="thumbprint">The thumbprint of the certificate.</param>
        /// <returns>The certificate, or null if it doesn't exist.</returns>
        public MireVio509Certificate GetCertificate(string thumbprint)
        {
            // The thumbprint is appended to the path, so an empty value would address the
            // collection URL itself instead of one certificate.
            if (string.IsNullOrEmpty(thumbprint))
                throw new ArgumentException("Certificate is not identified.", "thumbprint");
            using (HttpRequest request = this.Session.CreateRequest(new HttpUrl("/+LF/certificates/" + thumbprint)))
            {
                using (HttpResponse response = this.Session.SendRequest(request))
                {
                    // A missing certificate is reported as null rather than as an error; every
                    // other non-OK status throws.
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        return null;
                    else if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);

                    MireVio509Certificate cert = null;
                    System.Xml.XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    // A 200 response with no certificate element also yields null.
                    if (reader.ReadToFollowing("certificate", XmlUtil.LfNamespace))
                        cert = new MireVio509Certificate(reader);
                    reader.Close();
                    return cert;
                }
            }
        }

        /// <summary>Removes a certificate from the database.</summary>
        /// <param name="certificate">The certificate to remove.</param>
        /// <returns>true if the certificate is deleted, false if it doesn't
        /// exist.</returns>
        public bool RemoveCertificate(MireVio509Certificate certificate)
        {
            if (certificate == null || certificate.Certificate == null)
                throw new ArgumentNullException("certificate");
            // Removal is keyed only by thumbprint, so any associated sid on the wrapper plays no
            // part.
            return this.RemoveCertificate(certificate.Certificate.Thumbprint);
        }

        /// <summary>Removes a certificate from the database.</summary>
        /// <param name="thumbprint">The thumbprint of the certificate.</param>
        /// <returns>true if the certificate is deleted, false if it doesn't
        /// exist.</returns>
        public bool RemoveCertificate(string thumbprint)
        {
            if (string.IsNullOrEmpty(thumbprint))
                throw new ArgumentException("Certificate is not identified.");

            using (HttpRequest request = this.Session.CreateRequest(new HttpUrl("/+LF/certificates/" + thumbprint)))
            {
                request.Method = HttpVerb.DELETE;
                using (HttpResponse response = this.Session.SendRequest(request))
                {
                    // NotFound maps to false so that deleting an absent certificate is not treated
                    // as a failure.
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        return false;
                    else if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                    return true;
                }
            }
        }

        /// <summary>Adds a certificate to this certificate store. The certificate 
        /// can optionally be associated with a user or group.</summary>
        /// <param name="certificate">The certificate.</param>
        /// <param name="sid">The associated user or group, or null to indicate that 
        /// the certificate should not be registered.</param>
        /// <param name="overwriteExisting">Whether to overwrite if the certificate 
        /// already exists in the database and is associated with the same user or 
        /// group.</param>
        /// <returns>The added certificate.</returns>
        public MireVio509Certificate AddCertificate(X509Certificate2 certificate, SecurityIdentifier sid, bool overwriteExisting)
        {
            // The thumbprint becomes the resource path, so a certificate without one cannot be
            // addressed on the server.
            if (certificate == null)
                throw new ArgumentNullException("certificate");
            else if (string.IsNullOrEmpty(certificate.Thumbprint))
                throw new ArgumentException("Can't retrieve the certificate's thumbprint.", "certificate");

            MireVio509Certificate cert = new MireVio509Certificate(certificate);
            // A null sid is written as is, which per the documented contract stores the
            // certificate unregistered.
            cert.AssociatedSid = sid;
            using (HttpRequest request = this.Session.CreateRequest(new HttpUrl("/+LF/certificates/" + certificate.Thumbprint)))
            {
                request.Method = HttpVerb.PUT;
                // The server receives the overwrite choice as a single letter, T or F.
                request.Headers.Add("Overwrite", overwriteExisting ? "T" : "F");
                request.ContentType = "application/xml; charset=\"utf-8\"";
                // The body must be fully written and the writer closed before SendRequest, or the
                // server would receive a truncated document.
                System.Xml.XmlWriter writer = System.Xml.XmlTextWriter.Create(request.GetRequestStream());
                cert.ToXml(writer);
                writer.Close();

                using (HttpResponse response = this.Session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                    // The returned object is the locally built wrapper, not a server echo; nothing
                    // from the response body is read.
                    return cert;
                }
            }
        }
    }
}
