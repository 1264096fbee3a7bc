namespace Obnevio.RepositoryAccess
{
    using System;
    using System.Text;
    using System.Xml;
    using System.Resources;
    using System.Security.Principal;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Xml;
    using System.Security.Cryptography.X509Certificates;

    using Obnevio.HttpClient;

    /// <summary>
    /// Represents a signature that typically targets the briefcase 
    /// document.
    /// </summary>
    /// <remarks>Although all signatures have an image-, comment-
    /// and timestamp-field, the "NULL" verifier does not check a 
    /// briefcase signature's image, comment, or 
    /// timestamp.</remarks>
    public sealed class BriefcaseSignature : IRawTimeStamp
    {
        private byte[] image;
        private string imageMime;
        private string comments;
        private DateTime timestamp = DateTime.Now;
        private SecurityIdentifier signer;
        private X509Certificate2Collection certs;

        /// <summary>
        /// Gets a boolean that indicates whether this object is new to the server.
        /// </summary>
        public bool IsNew { get { return this.SignedXml == null; } }
        /// <summary>
        /// Gets or sets an image associated with this signature. Once the object has been 
        /// sent to the server, this object is read-only.
        /// </summary>
        public byte[] Image
        {
            get { return this.image; }
            set
            {
                if (!IsNew) throw new InvalidOperationException();
                this.image = value;
            }
        }
        /// <summary>
        /// Gets or sets the image's MIME type. Once the object has been sent to the server, 
        /// this object is read-only.
        /// </summary>
        public string ImageMimeType
        {
            get { return this.imageMime; }
            set
            {
                if (!IsNew) throw new InvalidOperationException();
                this.imageMime = value;
            }
        }
        /// <summary>
        /// Gets or sets the comments of this signature. Once the object has been sent to the server, 
        /// this object is read-only.
        /// </summary>
        public string Comments
        {
            get { return this.comments; }
            set
            {
                if (!IsNew) throw new InvalidOperationException();
                this.comments = value;
            }
        }
        /// <summary>
        /// Gets the timestamp of this signature.
        /// </summary>
        public DateTime Timestamp
        {
            get { return this.timestamp; }
            internal set { this.timestamp = value; }
        }
        /// <summary>
        /// Gets or sets the <see cref="SecurityIdentifier" /> of the signer of this signature. 
        /// Once the object has been sent to the server, this object is read-only.
        /// </summary>
        public SecurityIdentifier Signer
        {
            get { return this.signer; }
            set
            {
                if (!IsNew) throw new InvalidOperationException();
                this.signer = value;
            }
        }
        /// <summary>
        /// This property contains the verification result, if the signature is 
        /// downloaded; or <see cref="Obnevio.RepositoryAccess.VerificationStatus.NotStarted"/> if the signature
        /// is a new one that the user is building (but has not been sent to the server).
        /// </summary>
        public VerificationStatus Status { get; internal set; }
        /// <summary>
        /// Gets a list of public certificates that are contained within the signature.
        /// </summary>
        public X509Certificate2Collection Certificates
        {
            get
            {
                var c = new X509Certificate2Collection();
                if (this.certs != null) c.AddRange(this.certs);
                return c;
            }
            internal set { this.certs = value; }
        }

        /// <summary>
        /// Verifies the signature.
        /// </summary>
        /// <param name="flags">Verification flags.</param>
        /// <returns>The verification result.</returns>
        public VerificationStatus Verify(SignatureVerificationFlags flags)
        {
            // Status is reset first so a failed earlier result never leaks into this call.
            Status = VerificationStatus.Unknown;

            // A signature never received from the server has no signed XML to check, so it is
            // reported as malformed.
            if (IsNew)
                Status = VerificationStatus.Malformed;
            else
            {
                byte[] imageHash = null;
                byte[] commentsHash = null;
                using (var hash = new HashHelper())
                {
                    hash.Initialize(HashHelper.CALG_SHA1);
                    // Empty images and comments leave their hash null, which is what the verifier
                    // receives for absent fields.
                    if (Image != null && Image.Length > 0)
                        imageHash = hash.ComputeHash(Image);

                    if (!string.IsNullOrEmpty(Comments))
                    {
                        // Comments are hashed as UTF-16 bytes, so the same text in another
                        // encoding would give a different hash.
                        byte[] comments = System.Text.Encoding.Unicode.GetBytes(Comments);
                        commentsHash = hash.ComputeHash(comments);
                    }
                }

                // Create and populate a manager object
                var manager = new BriefcaseSignedXml();

                // Populate properties
                manager.BriefcaseHash = BriefcaseHash;
                manager.CommentHash = commentsHash;
                manager.ImageHash = imageHash;

                // The stored Timestamp is passed to the verifier together with the signed XML and
                // the three hashes.
                var status = manager.Verify(this.SignedXml, Timestamp, flags);
                Status = status;
            }

            return Status;
        }

        internal byte[] BriefcaseHash { get; set; }
        internal XmlDocument SignedXml { get; set; }
        /// <summary>
        /// Gets or sets the value of the signature. 
        /// </summary>
        public byte[] Value { get; set; }
        /// <summary>
        /// Gets or sets the 'basic' timestamp as returned by the signature service (typically RFC3161). 
        /// If the service returns more than just the 'basic' timestamp, some additional code is required 
        /// to deserialize the bytes.
        /// </summary>
        public byte[] DigitalTimestamp { get; set; }
    }
}
