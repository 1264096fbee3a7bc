namespace Obnevio.RepositoryAccess
{
    using System;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Resources;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Xml;

    using Obnevio.HttpClient;

    /// <summary>
    ///     Encapsulates a streamlined hashing API.
    /// </summary>
    sealed class HashHelper : IDisposable
    {
        /// <summary>
        ///     From WinCrypt.h, the crypto API header file.
        /// </summary>
        public const int CALG_SHA1 = 0x00008004;

        //
        // Private instance fields.
        //

        private HashAlgorithm alg;

        /// <summary>
        ///     Gets a boolean value indicating if the underlying
        ///     hash object has already been closed.
        /// </summary>
        public bool IsClosed { get { return alg == null; } }

        /// <summary>
        ///     Gets the method used for hashing.
        /// </summary>
        public string Method { get; private set; }

        /// <summary>
        ///     Gets the current hash of the underlying hash object, or
        ///     null if the hash object has been closed.
        /// </summary>
        public byte[] Hash { get { return IsClosed ? null : alg.Hash; } }

        /// <summary>
        ///     Instantiates a hashing object using one of the
        ///     <see cref="HashHelper"/> provided types.
        /// </summary>
        /// <param name="algoID">
        ///     A CryptoAPI hashing algoirthm identifier.
        /// </param>
        /// <returns>
        ///     True if succeeded, False otherwise.
        /// </returns>
        public bool Initialize(int algoID)
        {
            // Only the SHA1 CryptoAPI identifier is recognised; any other id returns false without
            // creating a hash object.
            return algoID == CALG_SHA1 && Initialize("SHA1");
        }

        /// <summary>
        ///     Instantiates a hashing object using a named algorithm
        ///     (is not thread safe).
        /// </summary>
        /// <param name="method">
        ///     Name of a hashing method, may be one of the types with
        ///     configuration mapping, i.e.:
        ///     <list type="definition">
        ///         <item>
        ///             <term>MD2</term>
        ///             <description>Microsoft.CryptoAPI.MD2Managed</description>
        ///         </item>
        ///         <item>
        ///             <term>MD4</term>
        ///             <description>Microsoft.CryptoAPI.MD4Managed</description>
        ///         </item>
        ///         <item>
        ///             <term>MD5</term>
        ///             <description>System.Security.Cryptography.MD5CryptoServiceProvider</description>
        ///         </item>
        ///     </list>
        /// </param>
        /// <returns>
        ///     True if succeeded, False otherwise.
        /// </returns>
        /// <remarks>
        ///     Always clears a previous hash if exists.
        /// </remarks>
        public bool Initialize(string method)
        {
            if (method == null) throw new ArgumentNullException (nameof(method));

            // Clears a previous hash if exists.

            if (alg != null) Close();

            // Signature method names such as RSA-SHA256 map to their digest, so Method always
            // holds the bare hash name for the known cases.
            switch (method.ToUpperInvariant())
            {
                // Force CAPI to use System.Security.Cryptography.SHA1Managed

                case "SHA1": case "RSA-SHA1": case "DSA-SHA1":
                    alg = new SHA1Managed();
                    Method = "SHA1";
                    break;

                // Force CAPI to use System.Security.Cryptography.SHA256Managed

                case "SHA256": case "RSA-SHA256":
                    alg = new SHA256Managed();
                    Method = "SHA256";
                    break;

                // Force CAPI to use System.Security.Cryptography.SHA384Managed

                case "SHA384":
                    alg = new SHA384Managed();
                    Method = "SHA384";
                    break;

                // Force CAPI to use System.Security.Cryptography.SHA512Managed

                case "SHA512": case "RSA-SHA512":
                    alg = new SHA512Managed();
                    Method = "SHA512";
                    break;

                // Force CAPI to use System.Security.Cryptography.MD5CryptoServiceProvider
                
                case "MD5":
                    alg = new MD5CryptoServiceProvider();
                    Method = "MD5";
                    break;

                // Force CAPI to use Microsoft.CryptoAPI.MD4Managed

                case "MD4":
                    alg = new MD4Managed();
                    Method = "MD4";
                    break;

                // Force CAPI to use Microsoft.CryptoAPI.MD2Managed

                case "MD2": 
                    Method = "MD2";
                    alg = new MD2Managed();
                    break;

                // Attempt resolve other types thru CryptoCOnfig
            }

            // In the end attempt resolve as configured in machine/app-level configs
            
            if (alg != null) alg.Initialize();
            else alg = CryptoConfig.CreateFromName(method) as HashAlgorithm;
               
            // False means neither the built-in list nor CryptoConfig knew the name, and later
            // hashing calls would then fail on a null algorithm.
            return alg != null;
        }

        /// <summary>
        ///     Calculates the entire hash value of the given byte array.
        /// </summary>
        /// <param name="buffer">
        ///     Input to compute hash code for.
        /// </param>
        /// <returns>
        ///     The hash value of the whole input data.
        /// </returns>
        public byte[] ComputeHash(byte[] buffer)
        {
            // A null buffer throws here when reading its Length.
            return (ComputeHash(buffer, 0, buffer.Length));
        }

        /// <summary>
        ///     Calculates the hash value of the given data area defined
        ///     by the offset position and count of bytes from start position.
        /// </summary>
        /// <param name="buffer">
        ///     Input to compute hash code for.
        /// </param>
        /// <param name="offset">
        ///     The offset into the byte array from which to begin using data.
        /// </param>
        /// <param name="count">
        ///     The number of bytes in the byte array to use as data.
        /// </param>
        /// <returns>
        ///     The computed hash code.
        /// </returns>
        public byte[] ComputeHash(byte[] buffer, int offset, int count)
        {
            return alg.ComputeHash(buffer, offset, count);
        }

        /// <summary>
        ///     Calculates the entire hash value from a stream.
        ///     Read the stream entirely until end-of-file has been
        ///     reached.
        /// </summary>
        /// <param name="inputStream">
        ///     Input stream to compute hash code for.
        /// </param>
        /// <returns>
        ///     The computed hash code.
        /// </returns>
        public byte[] HashStream(Stream inputStream)
        {
            return alg.ComputeHash(inputStream);
        }

        /// <summary>
        ///     Hashes an input block and writes the transformed block into the output
        ///     block.
        /// </summary>
        /// <param name="inputBuffer">
        ///     Input to compute hash code for.
        /// </param>
        /// <param name="inputOffset">
        ///     The offset into the input byte array from which to begin using data.
        /// </param>
        /// <param name="inputCount">
        ///     The number of bytes in the byte array to use as data.
        /// </param>
        /// <param name="outputBuffer">
        ///     A copy of the part of the input array used.
        /// </param>
        /// <param name="outputOffset">
        ///     The offset into the output byte array from which to begin writing data.
        /// </param>
        /// <returns></returns>
        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            return alg.TransformBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
        }

        /// <summary>
        ///     Computes the hash for the last input block of data.
        /// </summary>
        /// <param name="inputBuffer">
        ///     Input to compute hash code for.
        /// </param>
        /// <param name="inputOffset">
        ///     The offset into the input byte array from which to begin using data.
        /// </param>
        /// <param name="inputCount">
        ///     The number of bytes in the byte array to use as data.
        /// </param>
        /// <returns>
        ///     The computed hash code.
        /// </returns>
        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            return alg.TransformFinalBlock(inputBuffer, inputOffset, inputCount);
        }

        /// <summary>
        ///     Clears and releases the underlying hash object.
        /// </summary>
        public void Close()
        {
            // Clear releases the algorithm's state; setting the field to null is what makes
            // IsClosed true and Hash return null.
            if (alg != null)
            {
                alg.Clear();
                alg = null;
            }
        }

        /// <summary>
        ///     Creates a hexadecimal string representation of a byte array.
        /// </summary>
        /// <param name="hash">
        ///     Byte array to convert.
        /// </param>
        /// <returns>
        ///     A hexdecimal string representation of the descriptor.
        /// </returns>
        public static string ToHex(byte[] hash)
        {
            // Null and empty input both give an empty string rather than throwing.
            if (hash == null || hash.Length == 0) return "";

            // Each byte becomes two uppercase hex digits, for example 0x0A then 0xFF gives 0AFF,
            // so the capacity is twice the length.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(hash.Length * 2);

            for (int i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("X2"));

            return sb.ToString();
        }

        public static string FromAlgID(int algoID)
        {
            // Only the SHA1 identifier has a name; every other value throws NotSupportedException.
            if (algoID == CALG_SHA1) return "SHA1";
            else throw new System.NotSupportedException();
        }

        void IDisposable.Dispose()
        {
            Close();
        }
    }

    /// <summary>
    /// Provides methods to perform actions on document signatures.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A document signature proves that a document has not been changed since it was
    /// signed by the document's creator (or its counter signer). This class allows you 
    /// to delete a signature and to retrieve a certain/all signature(s) on a specific
    /// document.</para>
    /// </remarks>
    public static class DocumentSignature
    {
        /// <summary>
        ///     RSA with SHA1 signing algorithm
        /// </summary>
        public static readonly string RSA_SHA1 = "RSA-SHA1";
        /// <summary>
        ///     RSA with SHA256 signing algorithm
        /// </summary>
        public static readonly string RSA_SHA256 = "RSA-SHA256";
        /// <summary>
        ///     RSA with SHA512 signing algorithm
        /// </summary>
        public static readonly string RSA_SHA512 = "RSA-SHA512";
        /// <summary>
        ///     DSA with SHA1 signing algorithm
        /// </summary>
        public static readonly string DSA_SHA1 = "DSA-SHA1";

        /// <summary>
        /// Deletes a signature on a document.
        /// </summary>
        /// <param name="sigId">The signature's ID (obtained by calling the 
        /// <see cref="Obnevio.RepositoryAccess.DocumentSignatureInfo.Id"/>
        /// property).</param>
        /// <param name="invalidateCounterSignatures">Specify <b>true</b> to delete 
        /// all counter signatures on this signature.</param>
        /// <param name="session">Connected repository session.</param>
        public static void Delete(int sigId, bool invalidateCounterSignatures, Session session)
        {
            // Signature IDs start at 1, so zero and negative values are rejected before any
            // request is made.
            if (sigId < 1)
                throw new ArgumentOutOfRangeException("sigId");

            if (session == null)
                throw new ArgumentNullException("session");

            DocumentSignature.DeleteFromServer(sigId, invalidateCounterSignatures, session);
        }

        /// <summary>
        ///  Gets all the signatures on the specified document.
        /// </summary>		
        /// <param name="entryId">The document ID.</param>
        /// <param name="session">The connected repository session.</param>
        /// <returns>A collection of signatures applied on this document.</returns>
        public static DocumentSignatureInfoCollection GetSignatures(int entryId, Session session)
        {
            if (entryId < 1)
                throw new ArgumentOutOfRangeException("entryId");

            if (session == null)
                throw new ArgumentNullException("session");

            HttpUrl uri = new HttpUrl("/+LF/documentsignature");
            // The doc query selects signatures on a document, while the sig query used below
            // selects by signature.
            uri.InsertQuery("doc", entryId);

            return DocumentSignature.GetFromServer(uri, session);
        }

        /// <summary>
        ///     Returns signatures targeted by a signature.
        /// </summary>
        /// <param name="sigId">
        ///     The signature's ID (obtained by calling the 
        ///     <see cref="Obnevio.RepositoryAccess.DocumentSignatureInfo.Id"/>
        ///     property).
        /// </param>
        /// <param name="session">The connected repository session.</param>
        /// <returns>
        ///     A collection of signatures being targeted by the specified signature.
        /// </returns>
        /// <remarks>
        ///         For example, counter-signing a signature will creates a new signature
        ///     that targets the original signature.  To obtain the targeted singatures,
        ///     you can call this method on a counter-signature.
        /// </remarks>
        public static DocumentSignatureInfoCollection GetTargetSignatures(int sigId, Session session)
        {
            if (sigId < 1)
                throw new ArgumentOutOfRangeException("sigId");

            if (session == null)
                throw new ArgumentNullException("session");

            var uri = new HttpUrl("/+LF/documentsignature");
            // Without the countersigs flag the sig query returns the signatures this one targets,
            // not those targeting it.
            uri.InsertQuery("sig", sigId);

            return DocumentSignature.GetFromServer(uri, session);
        }

        /// <summary>
        ///     Gets all the counter signatures on the specified signature.
        /// </summary>		
        /// <param name="sigId">
        ///     The signature's ID (obtained by calling the 
        ///     <see cref="Obnevio.RepositoryAccess.DocumentSignatureInfo.Id"/>
        ///     property).
        /// </param>
        /// <param name="session">The connected repository session.</param>
        /// <returns>A collection of counter signatures applied on this
        /// signature.</returns>
        public static DocumentSignatureInfoCollection GetCounterSignatures(int sigId, Session session)
        {
            if (sigId < 1)
                throw new ArgumentOutOfRangeException("sigId");

            if (session == null)
                throw new ArgumentNullException("session");

            var uri = new HttpUrl("/+LF/documentsignature");
            uri.InsertQuery("sig", sigId);
            // Same URL as GetTargetSignatures; this flag alone switches the result to
            // counter-signatures.
            uri.InsertQuery("countersigs", "1");

            return DocumentSignature.GetFromServer(uri, session);
        }

        /// <summary>
        ///     Returns the current digest on a document (and signatures targeting it).
        /// </summary>		
        /// <param name="entryId">The document ID.</param>
        /// <param name="targetSigs">List of targeted signatures to include in the manifest.</param>
        /// <param name="session">The connected repository session.</param>
        /// <returns>An XML string listing the items in the document.</returns>
        public static byte[] GetManifest(int entryId, IEnumerable<DocumentSignatureInfo> targetSigs, Session session)
        {
            // Version 0 asks for the current version, as documented on the version overloads.
            return GetManifest(entryId, 0, targetSigs, session);
        }

        /// <summary>
        ///     Returns the current digest on a document (and signatures targeting it).
        /// </summary>		
        /// <param name="entryId">The document ID.</param>
        /// <param name="targetSigIds">List of targeted signature IDs to include in the manifest.</param>
        /// <param name="session">The connected repository session.</param>
        /// <returns>An XML string listing the items in the document.</returns>
        public static byte[] GetManifest(int entryId, IEnumerable<int> targetSigIds, Session session)
        {
            return GetManifest(entryId, 0, targetSigIds, session);
        }

        /// <summary>
        ///     Returns the digest on a document version (and signatures targeting it).
        /// </summary>		
        /// <param name="entryId">The document ID.</param>
        /// <param name="version">The document version number. 
        /// If 0 or -1 is specified, the current version number is 
        /// used. This version must be the current published version or older. Versions in progress are not
        /// supported. Niether version history not delta files are supported.
        /// </param>
        /// <param name="targetSigs">List of targeted signatures to include in the manifest.</param>
        /// <param name="session">The connected repository session.</param>
        /// <returns>An XML string listing the items in the document.</returns>
        /// <remarks>
        ///     Counter-signatures and co-signatures are two types of targeted signatures.
        ///     In a co signature, more than one user authored the same signature on a document
        ///     while a counter-signature co-signs the original author's signature (the client
        ///     typically would not target the original signature, or the counter-signature
        ///     may not validate) to prove that the counter-signer has witnessed the contents
        ///     of the signed document.
        ///     
        ///     <para>If a signature is to be included in the manifest, the client will
        ///     need to specify its signer's SID by calling 
        ///     DocumentSignatureInfo.Signer property.</para>
        ///     
        /// </remarks>
        public static byte[] GetManifest(int entryId, int version, IEnumerable<DocumentSignatureInfo> targetSigs, Session session)
        {
            if (entryId < 1)
                throw new ArgumentOutOfRangeException("entryId");

            if (session == null)
                throw new ArgumentNullException("session");

            // Both overload families meet in the internal GetManifest, which accepts a plain
            // IEnumerable so signature objects and IDs share one serializer.
            return GetManifest(Entry.GetUri(entryId, version), targetSigs, session);
        }

        /// <summary>
        ///     Returns the digest on a document version (and signatures targeting it).
        /// </summary>		
        /// <param name="entryId">The document ID.</param>
        /// <param name="version">The document version number. 
        /// If 0 or -1 is specified, the current version number is 
        /// used. This version must be the current published version or older. Versions in progress are not
        /// supported. Niether version history not delta files are supported.
        /// </param>
        /// <param name="targetSigIds">List of targeted signature IDs to include in the manifest.</param>
        /// <param name="session">The connected repository session.</param>
        /// <returns>An XML string listing the items in the document.</returns>
        /// <remarks>
        ///     Counter-signatures and co-signatures are two types of targeted signatures.
        ///     In a co signature, more than one user authored the same signature on a document
        ///     while a counter-signature co-signs the original author's signature (the client
        ///     typically would not target the original signature, or the counter-signature
        ///     may not validate) to prove that the counter-signer has witnessed the contents
        ///     of the signed document.
        ///     
        ///     <para>If a signature is to be included in the manifest, the client will
        ///     need to specify its signer's SID by calling 
        ///     DocumentSignatureInfo.Signer property.</para>
        ///     
        /// </remarks>
        public static byte[] GetManifest(int entryId, int version, IEnumerable<int> targetSigIds, Session session)
        {
            if (entryId < 1)
                throw new ArgumentOutOfRangeException("entryId");

            if (session == null)
                throw new ArgumentNullException("session");

            return GetManifest(Entry.GetUri(entryId, version), targetSigIds, session);
        }

        #region internal methods

        /// <summary>
        /// Deletes the specified signature from the document and returns successfully, provided
        /// that no other signature would be broken.
        /// </summary>
        /// <param name="sigId">The signatre's ID.</param>
        /// <param name="invalidateCounterSignatures">Whether to also mark counter-signatures
        /// as invalid.</param>
        /// <param name="session">The session.</param>
        internal static void DeleteFromServer(int sigId, bool invalidateCounterSignatures, Session session)
        {
            HttpUrl uri = new HttpUrl("/+LF/documentsignature");
            // Invariant formatting keeps the ID free of culture group separators in the path.
            uri.AddPathComponent(sigId.ToString(NumberFormatInfo.InvariantInfo));
            // The flag is sent as 1 or 0 on every request, so the server never falls back to a
            // default.
            uri.InsertQuery("InvalidateCounterSignatures", invalidateCounterSignatures ? "1" : "0");

            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = HttpVerb.DELETE;

                // Both OK and NoContent count as success because the server may reply to a delete
                // without a body.
                using (HttpResponse resp = session.SendRequest(request))
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK && 
                        resp.StatusCode != System.Net.HttpStatusCode.NoContent)
                        throw ProtocolUtil.DecodeError(resp);
            }
        }

        internal static void SaveToServer(HttpUrl uri, DocumentSignatureInfo signature, Session session)
        {
            // A signature already returned by the server cannot be sent again; only new objects
            // are uploaded.
            if (!signature.IsNew)
                throw new InvalidOperationException("Only new objects support this operation.");
            else if (signature.Certificate == null || !signature.Certificate.HasPrivateKey)
                throw new InvalidOperationException(Properties.Resources.EIC_NO_PRIVATE_KEY);
            else if (string.IsNullOrEmpty(signature.Method))
                throw new InvalidOperationException(Properties.Resources.EIC_UNSUPPORTED_CRYPTO_ALGORITHM);

            // The public key and the signature value are produced only when missing, so
            // caller-supplied values are kept as they are.
            if (signature.PublicKey == null)
                signature.ExportPublicKey();

            // HashAndSign needs the private key checked above; the order of these checks
            // guarantees signing is not attempted without it.
            if (signature.Value == null)
                signature.HashAndSign();

            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = HttpVerb.XLFADDSIGNATURE;
                request.ContentType = "application/xml; charset=\"utf-8\"";
                // The body must be complete and the writer closed before the request is sent.
                System.Xml.XmlWriter writer = System.Xml.XmlTextWriter.Create(request.GetRequestStream());
                signature.ToXml(writer);
                writer.Close();

                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK &&
                         response.StatusCode != System.Net.HttpStatusCode.NoContent)
                        throw ProtocolUtil.DecodeError(response);

                    if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                        return;

                    System.Xml.XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    // The server reply is read back into the same object, so the caller's
                    // signature becomes the stored one.
                    signature.FromXml(reader);
                    reader.Close();
                }
            }
        }

        internal static DocumentSignatureInfoCollection GetFromServer(HttpUrl uri, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);

                    DocumentSignatureInfoCollection sigs = new DocumentSignatureInfoCollection();
                    System.Xml.XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    sigs.FromXml(reader, session);
                    reader.Close();
                    return sigs;
                }
            }
        }

        /// <summary>
        /// A null targetSigs sends the request with no body; an empty sequence still sends an empty
        /// targetsignatures element.
        /// </summary>
        internal static byte[] GetManifest(HttpUrl uri, IEnumerable targetSigs, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = HttpVerb.XLFGETMANIFEST;
                if (targetSigs != null)
                {
                    request.ContentType = "application/xml; charset=\"utf-8\"";
                    System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(request.GetRequestStream());
                    TargetSignatureToXml(targetSigs, writer);
                    writer.Close();
                }

                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);

                    // The response is copied in 4096-byte chunks into memory so the manifest bytes
                    // survive disposal of the response.
                    Stream src = response.GetResponseStream();
                    MemoryStream memory = new MemoryStream();
                    byte[] buffer = new byte[4096];
                    int bytesRead;
                    while ((bytesRead = src.Read(buffer, 0, buffer.Length)) > 0)
                        memory.Write(buffer, 0, bytesRead);
                    src.Close();
                    return memory.ToArray();
                }
            }
        }

        internal static void TargetSignatureToXml(IEnumerable targetSigs, XmlWriter writer)
        {
            writer.WriteStartElement("LF", "targetsignatures", XmlUtil.LfNamespace);
            // Items that are neither DocumentSignatureInfo nor int still produce a
            // documentsignature element, but without an id attribute.
            foreach (object obj in targetSigs)
            {
                writer.WriteStartElement("LF", "documentsignature", XmlUtil.LfNamespace);
                if (obj is DocumentSignatureInfo)
                    writer.WriteAttributeString("id", ((DocumentSignatureInfo)obj).Id.ToString(CultureInfo.InvariantCulture));
                else if (obj is int)
                    writer.WriteAttributeString("id", ((int)obj).ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        #endregion
    }
}
