using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Xml;

using Properties = Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a cryptographic signature of a document managed
    /// by the Obnevio Repository.
    /// </summary>
    public class DocumentSignatureInfo : ObnevioObject, IRawTimeStamp
    {
        /// <summary>
        /// Setting this through EntryId drops the cached document so it is rebuilt for the new
        /// entry.
        /// </summary>
        private int entryId;

        private int version;

        private byte[] image;

        private byte[] signatureValue;

        /// <summary>
        /// Holds either a timestamp token or nothing; setting one clears serverTsa, and setting
        /// serverTsa clears this.
        /// </summary>
        private byte[] digitalTimestamp;

        private string imageMimeType;

        private string comments;

        private string method;

        private string serverTsa;

        private DocumentSignatureInfo[] targetSigs;

        private DateTime timestamp;

        private bool deleteOption;

        /// <summary>
        /// Derived from method by SetCategory; it has no setter of its own.
        /// </summary>
        private AsymmetricAlgorithmCategory keyCategory;

        private X509Certificate2 certificate;

        /// <summary>
        /// Cached by GetDocument and cleared whenever entryId or version change, or after FromXml
        /// finishes.
        /// </summary>
        private IDocumentContents document;

        internal DocumentSignatureInfo(Session session)
            : base(session)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DocumentSignatureInfo"/>
        /// class with no session and default property settings.
        /// </summary>
        public DocumentSignatureInfo()
        {
            // This space intentionally left blank.
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DocumentSignatureInfo"/>
        /// class with the specified session.
        /// </summary>
        /// <param name="entryId">
        /// The entry ID of the document being signed.
        /// </param>
        /// <param name="session">
        /// The session.
        /// </param>
        public DocumentSignatureInfo(int entryId, Session session)
            : this(entryId, 0, session)
        {
            // This space intentionally left blank.
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DocumentSignatureInfo"/>
        /// class for the specified revision of a document.
        /// </summary>
        /// <param name="entryId">
        /// The entry ID.
        /// </param>
        /// <param name="version">
        /// The document version number.
        /// </param>
        /// <param name="session">
        /// The session.
        /// </param>
        public DocumentSignatureInfo(int entryId, int version, Session session)
            : base(session)
        {
            // Goes through the property setters so the cached document is invalidated.
            this.EntryId = entryId;
            this.Version = version;
        }

        /// <summary>
        /// Gets the identifier for the signature.
        /// </summary>
        public int Id { get; private set; }

        /// <summary>
        /// Gets or sets the entry ID of the document this
        /// signature was obtained for.
        /// </summary>
        public int EntryId
        {
            get
            {
                return this.entryId;
            }
            
            set
            {
                // Only a real change clears the cache; setting the same value keeps the loaded
                // document.
                if (this.entryId != value)
                {
                    this.entryId = value;
                    this.document = null;
                }
            }
        }

        /// <summary>
        /// Gets or sets the version number of the document this
        /// signature was obtained for, or zero if the signature
        /// was obtained for any version of the document.
        /// </summary>
        public int Version
        {
            get
            {
                return this.version;
            }

            set
            {
                // Zero means no specific version, and GetDocument then uses the document itself
                // rather than a DocumentVersion.
                if (this.version != value)
                {
                    this.version = value;
                    this.document = null;
                }
            }
        }

        /// <summary>
        /// Gets the asymmetric key algorithm category applicable to the signature.
        /// </summary>
        public AsymmetricAlgorithmCategory KeyCategory
        {
            get
            {
                return this.keyCategory;
            }
        }

        /// <summary>
        /// Gets or sets the hashing and padding algorithm to use for the signature.
        /// </summary>
        public string Method
        {
            get
            {
                return this.method;
            }
            
            set
            {
                // If this has been signed on the server, it should not be possible
                // to modify this value.
                if (!this.IsNew)
                {
                    throw new InvalidOperationException();
                }

                this.method = value;
                // Keeps keyCategory in step with the method name, since signing and verifying
                // branch on it.
                SetCategory();
            }
        }

        /// <summary>
        /// Gets or sets the X509 certificate used to sign this document.
        /// </summary>
        public X509Certificate2 Certificate
        {
            get
            {
                // If we've already loaded the cert, return it.
                if (this.certificate != null)
                {
                    return this.certificate;
                }

                // If this is an exisitng signature, load the certificate from thumbprint.
                if (!this.IsNew)
                {
                    // Throws when no store holds the thumbprint, so reading this on a saved
                    // signature may raise a repository exception.
                    this.LoadCertificate();
                }

                return this.certificate;
            }
            set
            {
                // If this has been signed on the server, it should not be possible
                // to modify this value.
                if (!this.IsNew)
                {
                    throw new InvalidOperationException();
                }

                this.certificate = value;
                // Assigning null throws NullReferenceException here, after the field has already
                // been set.
                this.SigningCertificateThumbprint = this.certificate.Thumbprint;
            }
        }

        /// <summary>
        /// Gets the thumbprint used to lookup the signing certificate.
        /// </summary>
        public string SigningCertificateThumbprint { get; private set; }

        /// <summary>
        /// Gets or sets the signatures that the receiver is counter-signing.
        /// </summary>
        /// <remarks>
        /// Vital signatures are not identified by a value indexed from zero. Rather,
        /// they are defined by a non-zero identification number assigned at the time
        /// of signing. Signatures that are counter-signing an existing signature
        /// must identify themselves as such and include the identification number of
        /// the target signature in the signing manifest. In this way it is possible
        /// to verify that a signature has a co-signing relationship with another
        /// signature.
        /// </remarks>
        public DocumentSignatureInfo[] TargetSignatures
        {
            get
            {
                // NOTE: Rebuilding lazily is important for the server-side
                // scenario.
                if (this.targetSigs == null && !this.IsNew)
                {
                    // Fetched from the server only once for a saved signature; a new signature
                    // returns whatever was assigned, possibly null.
                    this.targetSigs = DocumentSignature
                        .GetTargetSignatures(this.Id, this.Session)
                        .ToArray();
                }

                return this.targetSigs;
            }

            set
            {
                // If this has been signed on the server, it should not be possible
                // to modify this value.
                if (!this.IsNew)
                {
                    throw new InvalidOperationException();
                }

                this.targetSigs = value;

                // When we are setting this property manually, we are implying
                // a counter-signing scenario.
                this.IsCounterSignature =
                                           value != null && value.Length > 0;
            }
        }

        /// <summary>
        /// Gets or sets an image captured at the time of signing.
        /// </summary>
        public byte[] Image
        {
            get
            {
                return this.image;
            }

            set
            {
                // This doesn't belong to a signature we have yet to sign.
                if (!this.IsNew)
                {
                    throw new InvalidOperationException();
                }

                this.image = value;
            }
        }

        /// <summary>
        /// Gets or sets the MIME type of <see cref="Image"/> if it is available.
        /// </summary>
        public string ImageMimeType
        {
            get
            {
                return this.imageMimeType;
            }
            set
            {
                // This doesn't belong to a signature we have yet to sign.
                if (!this.IsNew)
                {
                    throw new InvalidOperationException();
                }

                this.imageMimeType = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this signature is a
        /// counter-signature upon another signature. See
        /// <see cref="DocumentSignatureInfo.TargetSignatures"/> for more information.
        /// </summary>
        /// <value>
        /// True if this signature is a counter-signature upon another signature,
        /// false otherwise.
        /// </value>
        /// <remarks>
        /// There is no need to set this property manually. It is indicated
        /// when setting the <see cref="DocumentSignatureInfo.TargetSignatures" /> property.
        /// </remarks>
        public bool IsCounterSignature { get; private set; }

        public string Comments
        {
            get
            {
                return this.comments;
            }
            set
            {
                // This doesn't belong to a signature we have yet to sign.
                if (!this.IsNew)
                {
                    throw new InvalidOperationException();
                }

                this.comments = value;
            }
        }

        /// <summary>
        /// Gets the identity of the user who signed the document.
        /// </summary>
        public SecurityIdentifier Signer { get; private set; }

        /// <summary>
        /// Gets the time of the initial document signing.
        /// </summary>
        public DateTime Timestamp
        {
            get { return this.timestamp; }
        }

        public string ServerTsaProfile
        {
            get
            {
                return this.serverTsa;
            }
            set
            {
                // This doesn't belong to a signature we have yet to sign.
                if (!this.IsNew)
                {
                    throw new InvalidOperationException();
                }

                this.serverTsa = value;
                // Only a non-empty profile name clears the timestamp; setting null or empty leaves
                // it untouched.
                if (!string.IsNullOrEmpty(this.serverTsa))
                {
                    // The server will return an error to us if we set both of
                    // these values at the time of signing, therefore clear it
                    // here to save an expensive round-trip to the server.
                    this.digitalTimestamp = null;
                }
            }
        }

        public byte[] DigitalTimestamp
        {
            get
            {
                return this.digitalTimestamp;
            }
            set
            {
                // This doesn't belong to a signature we have yet to sign.
                if (!this.IsNew)
                {
                    throw new InvalidOperationException();
                }

                this.digitalTimestamp = value;
                // A null or empty array leaves any server TSA profile untouched.
                if (this.digitalTimestamp != null &&
                    this.digitalTimestamp.Length > 0)
                {
                    // The server will return an error to us if we set both of
                    // these values at the time of signing, therefore clear it
                    // here to save an expensive round-trip to the server.
                    this.serverTsa = null;
                }
            }
        }

        /// <summary>
        /// Gets or sets the cryptographic signature of this document.
        /// </summary>
        /// <remarks>
        /// For the <see cref="AsymmetricAlgorithmCategory.Rsa"/>
        /// category of algorithms, Windows CSPs indicate private keys in
        /// little-endian order, whereas common cryptographic systems (such
        /// as PGP) use big-endian ordering. This means that signature blobs
        /// are generated such that the most significant bit of the signature
        /// appears first. See PKCS #1 specification for more details.
        /// </remarks>
        public byte[] Value
        {
            get
            {
                return this.signatureValue;
            }

            set
            {
                // This doesn't belong to a signature we have yet to sign.
                if (!this.IsNew)
                {
                    throw new InvalidOperationException();
                }

                this.signatureValue = value;
            }
        }

        /// <summary>
        /// Gets the public key used to sign the document.
        /// </summary>
        /// <remarks>
        /// This value is only useful if it has been retrieved directly
        /// from the license of a trusted source.
        /// </remarks>
        public byte[] PublicKey { get; private set; }

        /// <summary>
        /// Gets the document manifest used to create this signature.
        /// </summary>
        /// <returns>
        /// A <see cref="System.Byte" /> array representing the document
        /// metadata at the time of signing.
        /// </returns>
        /// <exception cref="System.InvalidOperationException">
        /// This object has not been initialized properly.
        /// </exception>
        public byte[] GetDocumentManifest()
        {
            // Read first so a saved signature has its target list loaded before the manifest is
            // built from it.
            DocumentSignatureInfo[] signatures = this.TargetSignatures;

            return this.GetDocument().GetManifest(signatures);
        }

        /// <summary>
        /// Gets a value indicating whether the specified field has been
        /// modified.
        /// </summary>
        /// <value>
        /// <c>True</c> if this object has been modified, otherwise
        /// <c>false</c>.
        /// </value>
        public override bool IsModified
        {
            get
            {
                // NOTE: The concept of a signature being modified is
                // a non-sense; you either have a signature, or you don't.
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this object has
        /// been committed.
        /// </summary>
        /// <value>
        /// <c>True</c> if this object has been committed, otherwise
        /// <c>false</c>.
        /// </value>
        public override bool IsNew
        {
            get
            {
                // Zero means no server-assigned ID yet; Save also resets the ID to zero after a
                // delete.
                return this.Id == 0;
            }
        }

        /// <summary>
        /// Refreshes this object.
        /// </summary>
        /// <param name="keepChanges">
        /// Keeps dirty changes (if any) instead of discarding the changes.
        /// </param>
        public override void Refresh(bool keepChanges)
        {
            if (this.IsNew)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            }

            // This only checks state and reloads nothing; a saved, connected signature returns
            // without change.
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }
        }

        /// <summary>
        /// Plans the deletion of this object.
        /// </summary>
        public void Delete(bool invalidateCounterSignatures)
        {
            // This docSig had not been committed when it was retrieved.
            if (this.IsNew)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            }

            // Indicate our intent to delete this item when Commit is called
            this.WillDelete = true;
            // Stored for Save, which passes it to the server delete call.
            this.deleteOption = invalidateCounterSignatures;
        }

        /// <summary>
        /// Performs a pending delete, signs a new signature, or throws, since a saved signature
        /// cannot be changed.
        /// </summary>
        public override void Save()
        {
            // Make sure we are connected.
            if (!IsConnected)
            {
                throw new NoConnectionException();
            }

            // Are we deleting?
            if (this.WillDelete)
            {
                // We're totally going to delete this document signature.
                DocumentSignature.DeleteFromServer(this.Id, this.deleteOption, Session);

                // Set the Id for this object to 0, to mark it
                // as needing to requisition a new ID when it is recommitted.
                this.Id = 0;
            }
            else if (this.IsNew)
            {
                // Signing happens through the document, which is expected to call back into
                // HashAndSign.
                GetDocument().Sign(this);
            }
            else
            {
                throw new InvalidOperationException("Signature could not be modified.");
            }
        }

        /// <summary>
        /// Returns the signatures that counter-sign this one, as opposed to TargetSignatures, which
        /// this one signs.
        /// </summary>
        public DocumentSignatureInfoCollection GetCounterSignatures()
        {
            if (this.IsNew)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            }

            return DocumentSignature.GetCounterSignatures(this.Id, this.Session);
        }

        /// <summary>
        /// Hashes the manifest plus the image and comments, exactly as signing does, and discards
        /// the method name.
        /// </summary>
        public byte[] ComputeHash()
        {
            string method;
            return CalculateHash(this.GetDocumentManifest(), out method);
        }

        public byte[] ComputeHash(out string method)
        {
            return CalculateHash(this.GetDocumentManifest(), out method);
        }

        /// <summary>
        /// Returns true only for Success; every other status maps to false.
        /// </summary>
        public bool Verify(SignatureVerificationFlags flags)
        {
            SignatureVerificationOptions options = new SignatureVerificationOptions();
            options.VerificationFlags = flags;

            // Expiry is judged at signing time in local time, not at the present moment.
            if (options.HasFlag(SignatureVerificationFlags.CheckSignatureDateForExpiration))
            {
                options.VerificationTime = this.Timestamp.ToLocalTime();
            }

            return this.Verify(options) == VerificationStatus.Success;
        }

        public VerificationStatus Verify(SignatureVerificationOptions param)
        {
            // Cannot operate on new signature.
            if (this.IsNew)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            }

            if (param == null)
            {
                throw new ArgumentNullException("param");
            }

            VerificationStatus status = VerificationStatus.Success;

            // Verify the validity of the certificate.
            if (!param.HasFlag(SignatureVerificationFlags.IgnoreKeyValidity) ||
                param.HasFlag(SignatureVerificationFlags.CheckSignatureDateForExpiration))
            {
                // Throws rather than returning Untrusted when the thumbprint is missing from both
                // stores.
                this.LoadCertificate();

                if (this.certificate == null)
                {
                    status = VerificationStatus.Untrusted;
                }
                else if (!MireVio509Certificate.VerifyKeyValidity(this.certificate, param))
                {
                    status = VerificationStatus.Untrusted;
                }
            }

            // Check of the signing certificate was trusted.
            if (status != VerificationStatus.Success)
            {
                // The signature value is not checked when the certificate fails.
                return status;
            }

            string hashMethod;
            byte[] document = null;

            // NOTE: The latest version of the document may not match what
            // the signature was on. We'll try latest anyway, in case the
            // timestamps, etc. are the same, which is the norm.
            if (param.HasFlag(SignatureVerificationFlags.VerifyCurrentVersion))
            {
                // Inspect the metadata for the latest version.
                document = this.GetDocument().GetLatestVersion()
                    .GetManifest(this.TargetSignatures);
            }
            else
            {
                // This value may contain large amounts of binary data to
                // fully account for the digital signature. This is an expesive
                // operation if performed frequently.
                document = this.GetDocument()
                    .GetManifest(this.TargetSignatures);
            }

            // Generate the hash of the provided data.
            byte[] hashedContent = this.CalculateHash(document, out hashMethod);

            if (this.keyCategory == AsymmetricAlgorithmCategory.Rsa)
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // Uses the certificate's key when it is loaded, else the stored public key
                    // blob, so a verify can succeed without the certificate when key validity is
                    // ignored.
                    if (this.certificate != null)
                    {
                        rsa.ImportParameters(((RSA)this.certificate.PublicKey.Key).ExportParameters(false));
                    }
                    else
                    {
                        rsa.ImportCspBlob(this.PublicKey);
                    }
                    RSAPKCS1SignatureDeformatter rsaDeformatter =
                        new RSAPKCS1SignatureDeformatter(rsa);
                    rsaDeformatter.SetHashAlgorithm(hashMethod);

                    if (!rsaDeformatter.VerifySignature(
                        hashedContent, this.Value))
                    {
                        status = VerificationStatus.Invalid;
                    }
                }
            }
            else if (this.keyCategory == AsymmetricAlgorithmCategory.Dsa)
            {
                using (DSACryptoServiceProvider dsa = new DSACryptoServiceProvider())
                {
                    if (this.certificate != null)
                    {
                        dsa.ImportParameters(((DSA)this.certificate.PublicKey.Key).ExportParameters(false));
                    }
                    else
                    {
                        dsa.ImportCspBlob(this.PublicKey);
                    }
                    DSASignatureDeformatter dsaDeformatter =
                        new DSASignatureDeformatter(dsa);
                    dsaDeformatter.SetHashAlgorithm(hashMethod);

                    if (!dsaDeformatter.VerifySignature(
                        hashedContent, this.Value))
                    {
                        status = VerificationStatus.Invalid;
                    }
                }
            }
            else
            {
                // Thrown for None and also for Ecdsa, which has no branch here.
                throw new NotSupportedException(
                    Properties.Resources.EIC_UNSUPPORTED_CRYPTO_ALGORITHM);
            }

            // Did everything verify okay?
            if (status != VerificationStatus.Success)
            {
                return status;
            }

            // Check if we should verify all vital signatures recursively as well.
            if (param.HasFlag(SignatureVerificationFlags.CheckRecursively))
            {
                // Always refetched from the server, replacing any cached or assigned targets
                // before recursing.
                this.targetSigs = DocumentSignature.GetTargetSignatures(this.Id, this.Session)
                                                        .ToArray();

                // Verify each signature.
                for (int index = 0; index < TargetSignatures.Length; ++index)
                {
                    // Each target is checked with the same options; the first failure is returned
                    // and the rest are skipped.
                    status = this.TargetSignatures[index].Verify(param);

                    // We found something invalid, bail
                    if (status != VerificationStatus.Success)
                    {
                        return status;
                    }
                }
            }

            return status;
        }

        public bool VerifyTimestamp(ServerTimeStampAuthority tsa)
        {
            if (tsa == null)
            {
                throw new ArgumentNullException("tsa");
            }

            return tsa.VerifyTimestamp(this);
        }

        /// <summary>
        /// Needs certificate set with an accessible private key; the cast fails if the key type
        /// does not match keyCategory.
        /// </summary>
        internal void HashAndSign()
        {
            string hashMethod;
            byte[] manifest = CalculateHash(this.GetDocumentManifest(), out hashMethod);

            if (keyCategory == AsymmetricAlgorithmCategory.Rsa)
            {
                RSACryptoServiceProvider csp = (RSACryptoServiceProvider)this.certificate.PrivateKey;
                RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter(csp);
                formatter.SetHashAlgorithm(hashMethod);
                // Goes through the Value setter, which throws unless the signature is still new.
                this.Value = formatter.CreateSignature(manifest);
            }
            else if (keyCategory == AsymmetricAlgorithmCategory.Dsa)
            {
                DSACryptoServiceProvider csp = (DSACryptoServiceProvider)this.certificate.PrivateKey;
                DSASignatureFormatter formatter = new DSASignatureFormatter(csp);
                formatter.SetHashAlgorithm(hashMethod);
                this.Value = formatter.CreateSignature(manifest);
            }
            else
            {
                throw new NotSupportedException(Obnevio.RepositoryAccess.Properties.Resources.EIC_UNSUPPORTED_CRYPTO_ALGORITHM);
            }
        }

        /// <summary>
        /// Writes PublicKey as a CSP blob that Verify can later load with ImportCspBlob.
        /// </summary>
        internal void ExportPublicKey()
        {
            if (this.keyCategory == AsymmetricAlgorithmCategory.Rsa)
            {
                // A non-CSP RSA key makes this null and falls through to NotSupportedException.
                var rsa = this.certificate.PublicKey.Key as RSACryptoServiceProvider;

                if (rsa != null)
                {
                    this.PublicKey = rsa.ExportCspBlob(false);
                    return;
                }
            }
            else if (this.keyCategory == AsymmetricAlgorithmCategory.Dsa)
            {
                DSACryptoServiceProvider dsa =
                    this.certificate.PublicKey.Key as DSACryptoServiceProvider;

                // There is no way to extract the signing public key from the
                // certificate in CSP format that is usable by the decode system.

                if (dsa != null)
                {
                    // Extract the buffers from the asymmetric key container.
                    DSAParameters param = dsa.ExportParameters(false);

                    // Missing parameters become empty arrays so the reversals and writes below
                    // never hit null.
                    byte[] seed = param.Seed ?? new byte[0];
                    byte[] g = param.G ?? new byte[0];
                    byte[] j = param.J ?? new byte[0];
                    byte[] p = param.P ?? new byte[0];
                    byte[] q = param.Q ?? new byte[0];
                    byte[] x = param.X ?? new byte[0];
                    byte[] y = param.Y ?? new byte[0];

                    // Fix the byte ordering on the numerically large values.
                    Array.Reverse(g);
                    Array.Reverse(j);
                    Array.Reverse(p);
                    Array.Reverse(q);
                    Array.Reverse(x);
                    Array.Reverse(y);

                    // Only a starting capacity; the stream grows as needed.
                    MemoryStream stream = new MemoryStream(128);

                    // All DSS keys blobs are prepended by this header.
                    stream.WriteByte(0x06);
                    stream.WriteByte(0x03);
                    stream.Write(new byte[2], 0, 2);
                    // Each integer is written as 4 bytes in machine byte order, little-endian on
                    // Windows.
                    stream.Write(BitConverter.GetBytes(0x2200), 0, 4);
                    stream.Write(BitConverter.GetBytes(0x33535344), 0, 4);

                    // Bit lengths of P, Q and J.
                    stream.Write(BitConverter.GetBytes(p.Length * 8), 0, 4);
                    stream.Write(BitConverter.GetBytes(q.Length * 8), 0, 4);
                    stream.Write(BitConverter.GetBytes(j.Length * 8), 0, 4);

                    byte[] counter;
                    byte[] seedBuffer;

                    // FIPS-186-2 implies some seeds aren't valid.
                    if (seed.Length != 20)
                    {
                        counter = BitConverter.GetBytes(0xFFFFFFFF);
                        byte[] zeros = new byte[20];
                        Array.Clear(zeros, 0, zeros.Length);
                        seedBuffer = zeros;
                    }
                    else
                    {
                        counter = BitConverter.GetBytes(param.Counter);
                        seedBuffer = seed;
                    }

                    stream.Write(counter, 0, 4);

                    // Write the seed and key components.
                    stream.Write(seedBuffer, 0, seedBuffer.Length);
                    stream.Write(p, 0, p.Length);
                    stream.Write(q, 0, q.Length);
                    stream.Write(g, 0, g.Length);
                    stream.Write(j, 0, j.Length);
                    // Y goes last; the private X is reversed but never written, so the blob holds
                    // only the public key.
                    stream.Write(y, 0, y.Length);

                    stream.Seek(0, SeekOrigin.Begin);
                    this.PublicKey = stream.ToArray();
                    return;
                }
            }

            throw new NotSupportedException(Obnevio.RepositoryAccess.Properties.Resources.EIC_UNSUPPORTED_CRYPTO_ALGORITHM);
        }

        /// <summary>
        /// Produces a hashed document manifest based upon its meta-data and the digital
        /// signature options.
        /// </summary>
        /// <param name="manifest">
        /// The document and associated file as a byte array.
        /// </param>
        /// <param name="hashMethod">
        /// The hash method used to sign the document.
        /// </param>
        /// <returns>
        /// Returns a low-level byte array containing the document's meta-data
        /// and associated physical file.
        /// </returns>
        private byte[] CalculateHash(byte[] manifest, out string hashMethod)
        {
            // Order is manifest, then image, then UTF-16 comments; changing it breaks every
            // earlier signature.
            MemoryStream stream = new MemoryStream();

            // Create the raw stream which will hold the metadata about the document
            // and physical file only.
            stream.Write(manifest, 0, manifest.Length);

            if (this.image != null)
            {
                stream.Write(this.image, 0, this.image.Length);
            }

            // An empty comment adds no bytes, the same as null.
            if (!string.IsNullOrEmpty(this.comments))
            {
                byte[] utf16 = Encoding.Unicode.GetBytes(this.comments);
                stream.Write(utf16, 0, utf16.Length);
            }

            stream.Seek(0, SeekOrigin.Begin);

            using (HashHelper helper = new HashHelper())
            {
                helper.Initialize(this.Method);
                // Reports the name the helper resolved, which Verify and HashAndSign pass to the
                // deformatter or formatter.
                hashMethod = helper.Method;

                // Return the resultant hashed file contents.
                return helper.HashStream(stream);
            }
        }

        /// <summary>
        /// This function loads the certificate associated with the thumbprint.
        /// </summary>
        private void LoadCertificate()
        {
            // Searches the current user's personal store first and then the root store, and takes
            // the first match.
            X509Certificate2Collection col = new X509Certificate2Collection();

            // NOTE: The person certificate may be accessible to the non-administrative
            // user context (hopefully)
            X509Store personal = new X509Store(StoreName.My);
            personal.Open(OpenFlags.OpenExistingOnly);
            col.AddRange(personal.Certificates);
            personal.Close();

            X509Store machine = new X509Store(StoreName.Root);
            machine.Open(OpenFlags.OpenExistingOnly);
            col.AddRange(machine.Certificates);
            machine.Close();

            // False keeps expired or untrusted certificates, so validity is judged apart in
            // Verify.
            X509Certificate2Collection results = col.Find(
                                            X509FindType.FindByThumbprint,
                                            this.SigningCertificateThumbprint,
                                            false);

            if (results.Count == 0)
            {
                throw new ObnevioRepositoryException(Properties.Resources.EIC_CERTIFICATE_LOAD_FAILED);
            }

            this.certificate = results[0];
        }

        /// <summary>
        /// Determines the asymmetric key algorithm category applicable to this signature.
        /// </summary>
        private void SetCategory()
        {
            // Matching is a case-insensitive prefix, so "rsa-sha256" gives Rsa; any other name
            // gives None.
            if (string.IsNullOrEmpty(this.method))
            {
                this.keyCategory = AsymmetricAlgorithmCategory.None;
                return;
            }

            if (this.method.StartsWith(
                "RSA", StringComparison.OrdinalIgnoreCase))
            {
                this.keyCategory = AsymmetricAlgorithmCategory.Rsa;
            }
            else if (this.method.StartsWith(
                "DSA", StringComparison.OrdinalIgnoreCase))
            {
                this.keyCategory = AsymmetricAlgorithmCategory.Dsa;
            }
            else
            {
                this.keyCategory = AsymmetricAlgorithmCategory.None;
            }
        }

        /// <summary>
        /// Writes the request body for signing; Value, PublicKey and certificate must be set, since
        /// Base64 conversion and GetNameInfo do not take null.
        /// </summary>
        internal void ToXml(XmlWriter writer)
        {
            writer.WriteStartElement("LF",
                                        "documentsignature",
                                        "http://obnevio.com/namespaces/cr/");
            writer.WriteElementString("LF",
                                      "signaturealgorithm",
                                       "http://obnevio.com/namespaces/cr/",
                                       this.Method);
            writer.WriteElementString("LF",
                                      "signaturevalue",
                                      "http://obnevio.com/namespaces/cr/", 
                                      Convert.ToBase64String(this.Value));
            writer.WriteElementString("LF", "publickey",
                                       "http://obnevio.com/namespaces/cr/", 
                                       Convert.ToBase64String(this.PublicKey));

            if (!string.IsNullOrEmpty(this.comments))
            {
                writer.WriteElementString("LF", "comment",
                                          "http://obnevio.com/namespaces/cr/", this.comments);
            }

            writer.WriteElementString("LF", "thumbprint",
                                       "http://obnevio.com/namespaces/cr/",
                                       this.SigningCertificateThumbprint);
            writer.WriteElementString("LF", "subject",
                                       "http://obnevio.com/namespaces/cr/",
                                       this.certificate.GetNameInfo(X509NameType.SimpleName, false));

            if ((this.targetSigs != null) && (this.targetSigs.Length > 0))
            {
                DocumentSignature.TargetSignatureToXml(this.targetSigs, writer);
            }

            if ((this.image != null) && (this.image.Length > 0))
            {
                writer.WriteElementString("LF", "signatureimage",
                                          "http://obnevio.com/namespaces/cr/",
                                          Convert.ToBase64String(this.image));
                writer.WriteElementString("LF", "signatureimagemime",
                                          "http://obnevio.com/namespaces/cr/",
                                          this.imageMimeType ?? "");
            }

            // Only one timestamp source is written; a TSA profile name wins over raw timestamp
            // data.
            if (!string.IsNullOrEmpty(this.serverTsa))
            {
                writer.WriteStartElement("LF", "tsaprofile",
                                         "http://obnevio.com/namespaces/cr/");
                writer.WriteElementString("LF", "name", "http://obnevio.com/namespaces/cr/", 
                                          this.serverTsa);
                writer.WriteEndElement();
            }
            else if (this.digitalTimestamp != null &&
                     this.digitalTimestamp.Length > 0)
            {
                writer.WriteElementString("LF", 
                                            "digitaltimestampdata", 
                                            "http://obnevio.com/namespaces/cr/", 
                                            Convert.ToBase64String(this.digitalTimestamp));
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads until the closing documentsignature element, skipping unknown elements; fields are
        /// set directly, bypassing the IsNew checks in the setters.
        /// </summary>
        internal void FromXml(XmlReader reader)
        {
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.EndElement &&
                  reader.LocalName == "documentsignature" &&
                  reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                {
                    // entryId and version may have been set directly above, so the cached document
                    // is dropped.
                    this.document = null;
                    break;
                }
                else if (reader.NodeType == XmlNodeType.Element &&
                         reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                {
                    switch (reader.LocalName)
                    {
                        case "signaturealgorithm":
                            this.method = reader.ReadString();
                            this.SetCategory();
                            break;
                        case "signaturevalue":
                            this.signatureValue = Convert.FromBase64String(reader.ReadString());
                            break;
                        case "publickey":
                            this.PublicKey = Convert.FromBase64String(reader.ReadString());
                            break;
                        case "comment":
                            this.comments = reader.ReadString();
                            break;
                        case "thumbprint":
                            this.SigningCertificateThumbprint = reader.ReadString();
                            break;
                        case "signatureimagemime":
                            this.imageMimeType = reader.ReadString();
                            break;
                        case "signatureimage":
                            this.image = Convert.FromBase64String(reader.ReadString());
                            break;
                        case "id":
                            this.Id = XmlConvert.ToInt32(reader.ReadString());
                            break;
                        case "sid":
                            this.Signer = new SecurityIdentifier(reader.ReadString());
                            break;
                        case "timestamp":
                            // A value that fails to parse leaves timestamp as DateTime.MinValue,
                            // not an error.
                            DateTime.TryParseExact(reader.ReadString(), "r",
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.AdjustToUniversal,
                                out this.timestamp);
                            break;
                        case "tocid":
                            this.entryId = XmlConvert.ToInt32(reader.ReadString());
                            break;
                        case "docversionnumber":
                            this.version = XmlConvert.ToInt32(reader.ReadString());
                            break;
                        case "iscountersignature":
                            this.IsCounterSignature = XmlUtil.ToBoolean(reader.ReadString());
                            break;
                        case "digitaltimestampdata":
                            this.digitalTimestamp = Convert.FromBase64String(reader.ReadString());
                            break;
                    }
                }

                // ReadString has already moved the reader, so this extra Read may step past a node
                // that comes right after.
                reader.Read();
            }
        }

        internal IDocumentContents GetDocument()
        {
            if (this.Session == null)
            {
                throw new NoConnectionException();
            }

            if (this.document == null)
            {
                // A version of zero or below means the entry itself, not one revision.
                if (this.version > 0)
                {
                    this.document = new DocumentVersion(this.entryId, this.version, this.Session);
                }
                else
                {
                    this.document = new DocumentInfo(this.entryId, this.Session);
                }
            }

            return this.document;
        }
    }
}
