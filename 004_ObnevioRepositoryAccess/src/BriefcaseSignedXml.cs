/*
 * Builds and checks a signature document that ties three optional digests (briefcase data, images
 * and attachments, comments) to an X.509 certificate, using the XML-DSig types of
 * System.Security.Cryptography.Xml. Build serializes the digests through DigestContent, hashes
 * that serialization into the single reference of a SignedInfo held by SignedContent, signs the
 * canonicalized SignedInfo with the certificate's private key, and appends a ds:Signature carrying
 * the certificate chain under the root. CheckedLoad parses such a document and collects its
 * embedded certificates without judging the signature. Verify reads the same parts back, compares
 * the embedded digests with this instance's properties, recomputes the reference digest and tries
 * each embedded certificate against the signature value.
 */
namespace Obnevio.RepositoryAccess
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Xml;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// This class represents the Xml document with Briefcase signature information.
    /// </summary>
    internal class BriefcaseSignedXml
    {
        #region Private Constants
        /// <summary>
        /// The xml element for the briefcase signature.
        /// </summary>
        private const string ELEMENT_BRIEFCASE_SIGNATURE = "BriefcaseSignature";

        /// <summary>
        /// The xml element for the briefcase data hash.
        /// </summary>
        private const string ELEMENT_BRIEFCASE_DATA_HASH = "BriefcaseDataHash";

        /// <summary>
        /// The xml element for the image data hash.
        /// </summary>
        private const string ELEMENT_BRIEFCASE_IMAGE_HASH = "BriefcaseImageHash";

        /// <summary>
        /// The xml element for the comments data hash.
        /// </summary>
        private const string ELEMENT_BRIEFCASE_COMMENT_HASH = "BriefcaseCommentHash";
        #endregion
        #region Public Properties

        /// <summary>
        /// Gets or sets binary representation of briefcase content(excluding content image, content link and comment) digest value.
        /// </summary>
        public byte[] BriefcaseHash { get; set; }

        /// <summary>
        /// Gets or sets the binary representation of digest value for images and other attachment files.
        /// </summary>
        public byte[] ImageHash { get; set; }

        /// <summary>
        /// Gets or sets the binary representation of digest value for comments.
        /// </summary>
        public byte[] CommentHash { get; set; }
        #endregion

        /// <summary>
        /// Build the Briefcase signature Xml.
        /// </summary>
        /// <param name="cert">X509Certificate</param>
        /// <returns>The xml document in a byte array.</returns>
        public byte[] Build(X509Certificate2 cert)
        {
            // The digest XML is produced from these three properties, and Verify regenerates it
            // the same way from the parsed document, so the digest covers this serialization
            // rather than the raw bytes of the signed file.
            DigestContent dig = new DigestContent()
            {
                BriefcaseHash = BriefcaseHash,
                CommentHash = CommentHash,
                ImageHash = ImageHash,
            };
            Stream digcontent = dig.GetStream();
            XmlDocument doc = new XmlDocument();
            // The loaded document becomes the output; the ds:Signature element is appended under
            // its BriefcaseSignature root further down.
            doc.Load(digcontent);

            AsymmetricAlgorithm asym = cert.PrivateKey;
            SignedContent sc = new SignedContent();
            // The signature algorithm URL is chosen from the private key's type: RSA keys get
            // RSA-SHA1 and DSA keys get the DSA URL. Any other key type, or a null key, throws
            // NotSupportedException.
            if (asym is RSA)
            {
                sc.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
            }
            else if (asym is DSA)
            {
                sc.SignatureMethod = SignedXml.XmlDsigDSAUrl;
            }
            else
            {
                throw new NotSupportedException("signing key");
            }
            // DigestValue must be set before the first GetCanonicalBlock or GetXml call, because
            // SignedContent builds its SignedInfo once and caches it; a value assigned later would
            // not appear in the signed block.
            using (HashHelper h = new HashHelper())
            {
                // The stream was read to its end by doc.Load, so it is rewound before hashing.
                // DigestMethod still holds its SHA-1 default here.
                digcontent.Seek(0, SeekOrigin.Begin);
                h.Initialize(sc.DigestMethod);
                sc.DigestValue = h.HashStream(digcontent);
            }

            // The URL is mapped to a SignatureDescription, which supplies both the digest
            // algorithm and the formatter matching the key.
            SignatureDescription sigdesc = CryptoConfig.CreateFromName(sc.SignatureMethod) as SignatureDescription;
            byte[] sigbuilled = null;
            using (HashAlgorithm digest = sigdesc.CreateDigest())
            {
                // ComputeHash finalizes the digest over the C14N form of SignedInfo;
                // CreateSignature then signs that finished hash, so this call has to come first.
                digest.ComputeHash(sc.GetCanonicalBlock());
                AsymmetricSignatureFormatter formatter = sigdesc.CreateFormatter(asym);
                sigbuilled = formatter.CreateSignature(digest);
            }

            KeyInfo ki = new KeyInfo();
            // WholeChain asks for the certificate's chain to be included as well, so a verifier
            // can find issuers among the embedded certificates.
            KeyInfoX509Data cd = new KeyInfoX509Data(cert, X509IncludeOption.WholeChain);
            ki.AddClause(cd);

            XmlElement el = doc.CreateElement(string.Empty, "Signature", "http://www.w3.org/2000/09/xmldsig#");
            XmlElement parent = doc.DocumentElement;
            // SignedInfo's element belongs to a separate document and has to be imported before it
            // can be appended here.
            el.AppendChild(doc.ImportNode(sc.GetXml(), true));
            XmlElement sigVal = doc.CreateElement(string.Empty, "SignatureValue", "http://www.w3.org/2000/09/xmldsig#");
            // The raw signature bytes are stored as base64 text, which Verify decodes with
            // Convert.FromBase64String.
            sigVal.InnerText = Convert.ToBase64String(sigbuilled);
            el.AppendChild(sigVal);
            el.AppendChild(doc.ImportNode(ki.GetXml(), true));

            parent.AppendChild(el);

            // The result is UTF-8 without a byte order mark and without indentation. ToArray
            // copies the whole buffer whatever the stream position.
            MemoryStream resStream = new MemoryStream(256);
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.CheckCharacters = true;
            settings.CloseOutput = false;
            settings.Encoding = new UTF8Encoding(false);
            settings.Indent = false;
            settings.OmitXmlDeclaration = false;
            using (XmlWriter w = XmlWriter.Create(resStream, settings))
            {
                doc.WriteContentTo(w);
            }

            resStream.Seek(0, SeekOrigin.Begin);
            return resStream.ToArray();
        }

        /// <summary>
        /// Check all the necessary components exist.
        /// </summary>
        /// <param name="sigXml">Briefcase xml document as a string.</param>
        /// <param name="certificates">X509 Certificate Store</param>
        /// <returns>The xml document object.</returns>
        public XmlDocument CheckedLoad(string sigXml, out X509Certificate2Collection certificates)
        {
            XmlDocument doc = new XmlDocument();
            // Whitespace is kept so the parsed tree matches the received text, and with no
            // resolver, external resources referenced by the XML are not fetched.
            doc.PreserveWhitespace = true;
            doc.XmlResolver = null;
            certificates = null;

            try
            {
                doc.LoadXml(sigXml);
                XmlNamespaceManager nm = new XmlNamespaceManager(doc.NameTable);
                nm.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);

                // Returns null only for a well-formed document whose root has another name. Every
                // other path returns the document, including parse failures and unsigned
                // documents.
                if (doc.DocumentElement.LocalName != BriefcaseSignedXml.ELEMENT_BRIEFCASE_SIGNATURE)
                {
                    return null;
                }

                XmlNode sigNode = doc.DocumentElement.SelectSingleNode("ds:Signature", nm);
                if (sigNode == null)
                {
                    // An unsigned briefcase document is still returned, with certificates left
                    // null.
                    return doc;
                }

                XmlElement kiElement = sigNode.SelectSingleNode("ds:KeyInfo", nm) as XmlElement;
                if (kiElement != null)
                {
                    X509KeyInfo kiObj = new X509KeyInfo();
                    // Certificates are taken only when KeyInfo has at least one clause. A KeyInfo
                    // without X509Data clauses yields an empty collection, not null.
                    if (kiObj.Load(kiElement) == VerificationStatus.Success)
                    {
                        certificates = kiObj.Certificates;
                    }
                }
            }
            catch (XmlException)
            {
                return doc;
            }

            return doc;
        }

        /// <summary>
        /// Verify signatures on document and its components.
        /// </summary>
        /// <param name="bcSig">The Xml document of a briefcase.</param>
        /// <param name="timeStamp">The instant of time when the certificate chain was built.</param>
        /// <param name="flags">Verification flags.</param>
        /// <returns>A status indicating if briefcase verification passed.</returns>
        public VerificationStatus Verify(XmlDocument bcSig, DateTime timeStamp, SignatureVerificationFlags flags)
        {
            XmlNamespaceManager nm = new XmlNamespaceManager(bcSig.NameTable);
            nm.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);

            // The structural checks run in order and return the first failing status: root name,
            // digest elements, ds:Signature, then its SignedInfo, SignatureValue and KeyInfo
            // children.
            if (bcSig.DocumentElement.LocalName != BriefcaseSignedXml.ELEMENT_BRIEFCASE_SIGNATURE)
            {
                return VerificationStatus.Malformed;
            }

            // Verifying embedded hash
            VerificationStatus res = VerificationStatus.Success;
            BriefcaseSignedXml.DigestContent dig = new DigestContent();
            if ((res = dig.Load(bcSig.DocumentElement)) != VerificationStatus.Success)
            {
                return res;
            }

            XmlNode sigNode = bcSig.DocumentElement.SelectSingleNode("ds:Signature", nm);
            if (sigNode == null)
            {
                return VerificationStatus.Malformed;
            }

            XmlElement signedInfo = sigNode.SelectSingleNode("ds:SignedInfo", nm) as XmlElement;
            XmlElement kiElement = sigNode.SelectSingleNode("ds:KeyInfo", nm) as XmlElement;
            XmlElement sigValEl = sigNode.SelectSingleNode("ds:SignatureValue", nm) as XmlElement;
            if ((signedInfo == null) || (sigValEl == null) || (kiElement == null))
            {
                return VerificationStatus.Malformed;
            }

            BriefcaseSignedXml.X509KeyInfo kiObj = new X509KeyInfo();
            if ((res = kiObj.Load(kiElement)) != VerificationStatus.Success)
            {
                return res;
            }

            BriefcaseSignedXml.SignedContent sc = new SignedContent();
            if ((res = sc.Load(signedInfo)) != VerificationStatus.Success)
            {
                return res;
            }

            // A SignatureValue that is not valid base64 throws FormatException here instead of
            // returning a status.
            byte[] sigValue = Convert.FromBase64String(sigValEl.InnerText);

            // The caller must set BriefcaseHash, ImageHash and CommentHash to the expected digests
            // before calling. Each is compared with the value embedded in the document, where null
            // and empty count as equal.
            if (!AreArraysEqual(this.BriefcaseHash, dig.BriefcaseHash))
            {
                return VerificationStatus.Invalid;
            }
            if (!AreArraysEqual(this.ImageHash, dig.ImageHash))
            {
                return VerificationStatus.Invalid;
            }
            if (!AreArraysEqual(this.CommentHash, dig.CommentHash))
            {
                return VerificationStatus.Invalid;
            }

            // Recomputes the reference digest from a fresh DigestContent serialization using the
            // method named in the reference. Any change to GetStream's element order, encoding or
            // declaration handling would make documents signed earlier fail this step.
            using (HashAlgorithm hasher = CryptoConfig.CreateFromName(sc.DigestMethod) as HashAlgorithm)
            {
                byte[] actual = hasher.ComputeHash(dig.GetStream());
                if (!AreArraysEqual(actual, sc.DigestValue))
                {
                    return VerificationStatus.Invalid;
                }
            }

            // In Verify, sc was filled by Load, so GetCanonicalBlock reuses the parsed SignedInfo
            // rather than building a new one.
            SignatureDescription sd = CryptoConfig.CreateFromName(sc.SignatureMethod) as SignatureDescription;
            Stream cs = sc.GetCanonicalBlock();
            using (HashAlgorithm hasher = sd.CreateDigest())
            {
                hasher.ComputeHash(cs);

                // Each certificate is tried in turn against the one precomputed hash. The first
                // certificate whose key verifies the signature decides between Success and
                // Untrusted.
                foreach (var crt in kiObj.Certificates)
                {
                    if (crt.PublicKey == null)
                    {
                        continue;
                    }

                    AsymmetricAlgorithm key = crt.PublicKey.Key;
                    if (key == null)
                    {
                        // A certificate whose public key yields null ends the search, so later
                        // certificates are not tried and the method returns Invalid.
                        break;
                    }

                    AsymmetricSignatureDeformatter deformatter = sd.CreateDeformatter(key);
                    if (deformatter.VerifySignature(hasher, sigValue))
                    {
                        SignatureVerificationOptions options = new SignatureVerificationOptions();
                        options.VerificationFlags = flags;
                        // All embedded certificates go into the extra store, and revocation is not
                        // checked. The time stamp is converted to local time before it is used as
                        // the verification time.
                        options.ExtraStore.AddRange(kiObj.Certificates);
                        options.RevocationCheckMode = X509RevocationCheckMode.None;
                        options.VerificationTime = timeStamp.ToLocalTime();
                        if (options.HasFlag(SignatureVerificationFlags.IgnoreKeyValidity))
                        {
                            return VerificationStatus.Success;
                        }
                        else if (MireVio509Certificate.VerifyKeyValidity(crt, options))
                        {
                            return VerificationStatus.Success;
                        }

                        // Reaching this line means the signature matched, but the certificate
                        // failed the key validity check for these options.
                        return VerificationStatus.Untrusted;
                    }
                }
            }

            // No certificate verified the signature. This includes an empty certificate
            // collection, where the loop body never runs.
            return VerificationStatus.Invalid;
        }

        /// <summary>
        /// Compare two arrays.  It assumes all possible combinations of a null and an empty array are equal.
        /// </summary>
        /// <param name="byte1">The first byte array.</param>
        /// <param name="byte2">The second byte array.</param>
        /// <returns>Whether the two arrays are equal.</returns>
        private static bool AreArraysEqual(byte[] byte1, byte[] byte2)
        {
            // assume all possible combinations of a null and an empty array are equal
            // this makes sense since sometimes null may be passed a byte array and we would like an empty to always be equal to null
            if (byte1 == null && byte2 == null)
            {
                return true;
            }
            else if (byte1 == null && byte2.Length == 0)
            {
                return true;
            }
            else if (byte2 == null && byte1.Length == 0)
            {
                return true;
            }

            // Example: null against {1} reaches this check and gives false. {1,2} against {1,3}
            // passes the length check, then fails at index 1.
            if (byte1 == null || byte2 == null)
            {
                return false;
            }

            if (byte1.Length != byte2.Length)
            {
                return false;
            }

            for (int i = 0; i < byte1.Length; i++)
            {
                if (byte1[i] != byte2[i])
                {
                    return false;
                }
            }

            return true;
        }
        #region Private Class
        /// <summary>
        /// Collects the certificates from every X509Data clause of a ds:KeyInfo element into one
        /// collection.
        /// </summary>
        private class X509KeyInfo
        {
            private X509Certificate2Collection x509Collection = new X509Certificate2Collection();

            public X509Certificate2Collection Certificates
            {
                get { return this.x509Collection; }
            }

            public VerificationStatus Load(XmlElement elKeyInfo)
            {
                if (elKeyInfo == null)
                {
                    return VerificationStatus.Malformed;
                }

                KeyInfo keyInfo = new KeyInfo();
                keyInfo.LoadXml(elKeyInfo);
                // A KeyInfo with no clauses at all is Malformed. Clauses of other kinds are
                // skipped, so Success can come with an empty collection.
                if (keyInfo.Count == 0)
                {
                    return VerificationStatus.Malformed;
                }

                var en = keyInfo.GetEnumerator();
                while (en.MoveNext())
                {
                    KeyInfoX509Data kiX509Data = en.Current as KeyInfoX509Data;
                    if (kiX509Data != null && kiX509Data.Certificates != null)
                    {
                        foreach (X509Certificate2 crt in kiX509Data.Certificates)
                        {
                            this.x509Collection.Add(crt);
                        }
                    }
                }

                return VerificationStatus.Success;
            }
        }

        /// <summary>
        /// Holds the SignedInfo of the signature: either built from SignatureMethod, DigestMethod
        /// and DigestValue when signing, or parsed from the document when verifying.
        /// </summary>
        private class SignedContent
        {
            private string digestMethod = SignedXml.XmlDsigSHA1Url;

            private SignedInfo signedInfo;

            public byte[] DigestValue { get; set; }

            public string SignatureMethod { get; set; }

            public string DigestMethod
            {
                get { return this.digestMethod; }
                set { this.digestMethod = value; }
            }

            /// <summary>
            /// Requires exactly one reference with exactly one transform, and that transform must
            /// be enveloped-signature; anything else is Malformed. Its digest value and method then
            /// replace the defaults.
            /// </summary>
            public VerificationStatus Load(XmlElement elSignedInfo)
            {
                if (elSignedInfo == null)
                {
                    return VerificationStatus.Malformed;
                }

                this.signedInfo = new SignedInfo();
                this.signedInfo.LoadXml(elSignedInfo);
                this.SignatureMethod = this.signedInfo.SignatureMethod;
                if (this.signedInfo.References.Count != 1)
                {
                    return VerificationStatus.Malformed;
                }

                Reference rf = (Reference)this.signedInfo.References[0];
                if (rf.TransformChain.Count != 1)
                {
                    return VerificationStatus.Malformed;
                }

                Transform tr = rf.TransformChain[0];
                if (!(tr is XmlDsigEnvelopedSignatureTransform))
                {
                    return VerificationStatus.Malformed;
                }

                this.DigestValue = rf.DigestValue;
                this.DigestMethod = rf.DigestMethod;

                return VerificationStatus.Success;
            }

            /// <summary>
            /// Serializes SignedInfo as UTF-8 and runs it through Canonical XML, giving the byte
            /// stream that both Build and Verify hash for the signature.
            /// </summary>
            public Stream GetCanonicalBlock()
            {
                XmlDsigC14NTransform tr = new XmlDsigC14NTransform();
                tr.LoadInput(this.GetStream());

                return tr.GetOutput(typeof(Stream)) as Stream;
            }

            public Stream GetStream()
            {
                this.ConstructSignedInfo();

                return new MemoryStream(Encoding.UTF8.GetBytes(this.signedInfo.GetXml().OuterXml));
            }

            public XmlElement GetXml()
            {
                this.ConstructSignedInfo();

                return this.signedInfo.GetXml();
            }

            /// <summary>
            /// Builds SignedInfo only when none exists. Later changes to SignatureMethod,
            /// DigestMethod or DigestValue are ignored once it has been built or loaded.
            /// </summary>
            private void ConstructSignedInfo()
            {
                if (this.signedInfo == null)
                {
                    this.signedInfo = new SignedInfo();
                    this.signedInfo.SignatureMethod = this.SignatureMethod;

                    Reference rf = new Reference();
                    rf.DigestMethod = this.DigestMethod;
                    rf.DigestValue = this.DigestValue;

                    XmlDsigEnvelopedSignatureTransform tr = new XmlDsigEnvelopedSignatureTransform();
                    rf.AddTransform(tr);
                    this.signedInfo.AddReference(rf);
                }
            }
        }

        /// <summary>
        /// Carries the three digests and converts them to and from the child elements of the
        /// BriefcaseSignature root.
        /// </summary>
        private class DigestContent
        {
            public byte[] BriefcaseHash { get; set; }

            public byte[] ImageHash { get; set; }

            public byte[] CommentHash { get; set; }

            public VerificationStatus Load(XmlElement bcSig)
            {
                if (bcSig == null)
                {
                    return VerificationStatus.Malformed;
                }

                // The namespace manager has no prefixes added, so the names below match only
                // unprefixed children in no namespace.
                XmlNamespaceManager nm = new XmlNamespaceManager(bcSig.OwnerDocument.NameTable);

                // A missing element leaves its property null, and the method still returns
                // Success. Text that is not valid base64 throws FormatException.
                XmlElement bcHashNode = bcSig.SelectSingleNode(BriefcaseSignedXml.ELEMENT_BRIEFCASE_DATA_HASH, nm) as XmlElement;
                if (bcHashNode != null)
                {
                    this.BriefcaseHash = Convert.FromBase64String(bcHashNode.InnerText);
                }

                XmlElement imHashNode = bcSig.SelectSingleNode(BriefcaseSignedXml.ELEMENT_BRIEFCASE_IMAGE_HASH, nm) as XmlElement;
                if (imHashNode != null)
                {
                    this.ImageHash = Convert.FromBase64String(imHashNode.InnerText);
                }

                XmlElement combineCmtHash = bcSig.SelectSingleNode(BriefcaseSignedXml.ELEMENT_BRIEFCASE_COMMENT_HASH, nm) as XmlElement;
                if (combineCmtHash != null)
                {
                    this.CommentHash = Convert.FromBase64String(combineCmtHash.InnerText);
                }

                return VerificationStatus.Success;
            }

            /// <summary>
            /// Writes the digests in a fixed order (data, image, comment) as base64 elements under
            /// one BriefcaseSignature root. There is no declaration and no indentation. Example:
            /// BriefcaseHash {1,2,3} alone gives
            /// &lt;BriefcaseSignature&gt;&lt;BriefcaseDataHash&gt;AQID&lt;/BriefcaseDataHash&gt;&lt;/BriefcaseSignature&gt;.
            /// </summary>
            public Stream GetStream()
            {
                MemoryStream ms = new MemoryStream(256);
                XmlWriterSettings set = new XmlWriterSettings();
                set.CheckCharacters = true;
                set.CloseOutput = false;
                set.Encoding = new UTF8Encoding(false);
                set.Indent = false;
                set.OmitXmlDeclaration = true;

                using (XmlWriter w = XmlWriter.Create(ms, set))
                {
                    w.WriteStartElement(BriefcaseSignedXml.ELEMENT_BRIEFCASE_SIGNATURE);
                    // Null and empty digests are both left out, which makes them serialize
                    // identically and matches how AreArraysEqual treats them.
                    if (this.BriefcaseHash != null && this.BriefcaseHash.Length > 0)
                    {
                        w.WriteElementString(BriefcaseSignedXml.ELEMENT_BRIEFCASE_DATA_HASH, Convert.ToBase64String(this.BriefcaseHash));
                    }

                    if (this.ImageHash != null && this.ImageHash.Length > 0)
                    {
                        w.WriteElementString(BriefcaseSignedXml.ELEMENT_BRIEFCASE_IMAGE_HASH, Convert.ToBase64String(this.ImageHash));
                    }

                    if (this.CommentHash != null && this.CommentHash.Length > 0)
                    {
                        w.WriteElementString(BriefcaseSignedXml.ELEMENT_BRIEFCASE_COMMENT_HASH, Convert.ToBase64String(this.CommentHash));
                    }

                    w.WriteEndElement();
                }

                // The stream is returned rewound to its start, ready for XmlDocument.Load or a
                // hash. The caller owns it.
                ms.Seek(0, SeekOrigin.Begin);
                return ms;
            }
        }
        #endregion
    }
}
