using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Xml;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Encapsulates an X.509 certificate for a user.
    /// </summary>
    public class MireVio509Certificate
    {
        /// <summary>
        /// Creates a new instance of an <see cref="T:MireVio509Certificate"/> object based on XML data.
        /// </summary>
        /// <param name="reader">The XML data.</param>
        internal MireVio509Certificate(XmlReader reader)
        {
            FromXml(reader);
        }

        /// <summary>
        /// Creates a new instance of an <see cref="T:MireVio509Certificate"/> object based on an X.509 certificate object.
        /// </summary>
        /// <param name="certificate">The certificate.</param>
        internal MireVio509Certificate(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }
            this.Certificate = certificate;
        }

        /// <summary>
        /// The baseline Certificate object.
        /// </summary>
        public X509Certificate2 Certificate { get; set; }

        /// <summary>
        /// The user Id associated with this certificate.
        /// </summary>
        public SecurityIdentifier AssociatedSid { get; set; }

        /// <summary>
        /// Verifies the validity of a certificate.
        /// </summary>
        /// <param name="cert">The certificate.</param>
        /// <param name="param">The parameters.</param>
        [System.Security.SecuritySafeCritical]
        internal static bool VerifyKeyValidity(X509Certificate2 cert, SignatureVerificationOptions param)
        {
            // The extra store lets chain building use intermediate certificates that the caller
            // supplies.
            X509ChainPolicy chainPolicy = new X509ChainPolicy();
            chainPolicy.ExtraStore.AddRange(param.ExtraStore);
            // Unless the expiry check is requested, time validity is ignored altogether; when it
            // is, the chain is judged at the given time, converted to local time.
            if (!param.HasFlag(SignatureVerificationFlags.CheckSignatureDateForExpiration))
            {
                chainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
            }
            else
            {
                chainPolicy.VerificationTime = param.VerificationTime.ToLocalTime();
            }
            // Every mode except None checks revocation offline only, so no network fetch takes
            // place; an unknown mode checks the entire chain.
            switch (param.RevocationCheckMode)
            {
                case X509RevocationCheckMode.None:
                    chainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    break;
                case X509RevocationCheckMode.EndCertificateOnly:
                    chainPolicy.RevocationMode = X509RevocationMode.Offline;
                    chainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;
                    break;
                case X509RevocationCheckMode.ExcludeRoot:
                    chainPolicy.RevocationMode = X509RevocationMode.Offline;
                    chainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                    break;
                default:
                    chainPolicy.RevocationMode = X509RevocationMode.Offline;
                    chainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                    break;
            }
            // Build returns false when the chain cannot be validated under this policy; it does
            // not throw for that case.
            return new X509Chain() { ChainPolicy = chainPolicy }.Build(cert);
        }

        /// <summary>
        /// Verifies the validity of a certificate.
        /// </summary>
        /// <param name="cert">The certificate.</param>
        internal static bool VerifyKeyValidity(X509Certificate2 cert)
        {
            // This uses the default options, so the result depends on what those defaults set for
            // expiry and revocation checks.
            return VerifyKeyValidity(cert, new SignatureVerificationOptions());
        }

        /// <summary>
        /// Reads in this object from a Xml Formatted data. 
        /// The reader should be positioned at the start of the object node, and will be placed past the end node upon completion.
        /// </summary>
        /// <param name="reader">The reader.</param>
        internal void FromXml(XmlReader reader)
        {
            // This reads until the closing certificate element or the end of input; the loop
            // leaves the cursor on that end tag, not past it.
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.EndElement
                    && reader.NamespaceURI == XmlUtil.LfNamespace
                    && reader.LocalName == "certificate")
                {
                    break;
                }
                if (reader.NodeType == XmlNodeType.Element
                    && reader.NamespaceURI == XmlUtil.LfNamespace)
                {
                    if (reader.LocalName == "sid")
                    {
                        // Any elements other than the SID and the certificate data are skipped, so
                        // the read-only fields that ToXml writes are ignored on input.
                        this.AssociatedSid = new SecurityIdentifier(reader.ReadString());
                    }
                    else if (reader.LocalName == "certificatedata")
                    {
                        // Certificate data is base64 text; bad text or bad DER makes this throw
                        // and no certificate is stored.
                        this.Certificate = new X509Certificate2(Convert.FromBase64String(
                            reader.ReadString()));
                    }
                }
                reader.Read();
            }
        }

        /// <summary>
        /// Writes out this object as Xml Formatted data to the specified <see cref="T:XmlWriter" />. 
        /// </summary>
        /// <param name="writer">The XmlWriter.</param>
        internal void ToXml(XmlWriter writer)
        {
            writer.WriteStartElement("LF", "certificate", XmlUtil.LfNamespace);
            // The null-coalescing fallbacks write empty elements instead of failing when a field
            // is missing.
            writer.WriteElementString("LF", "serial", XmlUtil.LfNamespace,
                this.Certificate.GetSerialNumberString() ?? "");
            writer.WriteElementString("LF", "signaturealgorithm", XmlUtil.LfNamespace,
                this.Certificate.SignatureAlgorithm.FriendlyName ?? "");
            writer.WriteElementString("LF", "issuer", XmlUtil.LfNamespace,
                this.Certificate.GetNameInfo(X509NameType.SimpleName, true) ?? "");
            writer.WriteElementString("LF", "subject", XmlUtil.LfNamespace,
                this.Certificate.GetNameInfo(X509NameType.SimpleName, false) ?? "");
            // The SID element is left out when no user is associated.
            if (this.AssociatedSid != null)
            {
                writer.WriteElementString("LF", "sid", XmlUtil.LfNamespace,
                    this.AssociatedSid.ToString());
            }
            writer.WriteElementString("LF", "thumbprint", XmlUtil.LfNamespace,
                this.Certificate.Thumbprint ?? "");
            // The dates are written in RFC 1123 form, which is UTC with an invariant culture, for
            // example "Mon, 01 Jan 2024 00:00:00 GMT".
            writer.WriteElementString("LF", "validfrom", XmlUtil.LfNamespace,
                this.Certificate.NotBefore.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture));
            writer.WriteElementString("LF", "validto", XmlUtil.LfNamespace,
                this.Certificate.NotAfter.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture));
            writer.WriteElementString("LF", "certificatedata", XmlUtil.LfNamespace,
                Convert.ToBase64String(this.Certificate.RawData ?? new byte[0]));
            // This reads the public key, so it fails for key types that the framework cannot load
            // as a key object.
            writer.WriteElementString("LF", "keysize", XmlUtil.LfNamespace,
                XmlConvert.ToString(this.Certificate.PublicKey.Key.KeySize));

            writer.WriteEndElement();
        }
    }
}
