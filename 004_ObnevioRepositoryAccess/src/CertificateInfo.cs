/*
 * Holds a serializable snapshot of certificate details built from one of three sources: the HTTP
 * client's certificate record, an X509Certificate2, or a plain X509Certificate. The two X509
 * constructors reject null and leave EncryptionAlgorithmName, KeySize and ProtocolName at their
 * defaults. The plain one also has to parse its dates from strings and build its thumbprint by
 * hand.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public class CertificateInfo
    {
        public string EncryptionAlgorithmName { get; private set; }

        public DateTime Expiry { get; private set; }

        public string Issuer { get; private set; }

        public int KeySize { get; private set; }

        public string ProtocolName { get; private set; }

        public string SignatureAlgorithmName { get; private set; }

        public string Subject { get; private set; }

        public string Thumbprint { get; private set; }

        public DateTime ValidFrom { get; private set; }

        /// <summary>
        /// Copies all nine properties straight across from the HTTP client's certificate record.
        /// </summary>
        internal CertificateInfo(HttpCertificateInfo cert)
        {
            EncryptionAlgorithmName = cert.EncryptionAlgorithmName;
            Expiry = cert.Expiry;
            Issuer = cert.Issuer;
            KeySize = cert.KeySize;
            ProtocolName = cert.ProtocolName;
            SignatureAlgorithmName = cert.SignatureAlgorithmName;
            Subject = cert.Subject;
            Thumbprint = cert.Thumbprint;
            ValidFrom = cert.ValidFrom;
        }

        public CertificateInfo(X509Certificate2 cert)
        {
            if (cert == null)
            {
                throw new ArgumentNullException("cert");
            }

            Expiry = cert.NotAfter;
            Issuer = cert.IssuerName.Name;
            SignatureAlgorithmName = cert.GetKeyAlgorithm();
            Subject = cert.Subject;
            Thumbprint = cert.Thumbprint;
            ValidFrom = cert.NotBefore;
        }

        public CertificateInfo(X509Certificate cert)
        {
            if (cert == null)
            {
                throw new ArgumentNullException("cert");
            }

            System.Globalization.CultureInfo currentCulture = System.Globalization.CultureInfo.CurrentCulture;
            // GetExpirationDateString and GetEffectiveDateString return text in the current
            // culture, so the exact format is rebuilt from that culture's short date and long time
            // patterns; if the text does not match, ParseExact throws FormatException.
            string format = currentCulture.DateTimeFormat.ShortDatePattern + " " + currentCulture.DateTimeFormat.LongTimePattern;
            Expiry = DateTime.ParseExact(cert.GetExpirationDateString(), format, currentCulture);
            ValidFrom = DateTime.ParseExact(cert.GetEffectiveDateString(), format, currentCulture);
            Issuer = cert.Issuer;
            SignatureAlgorithmName = cert.GetKeyAlgorithm();
            Subject = cert.Subject;
            byte[] certHash = cert.GetCertHash();
            // Each hash byte becomes two hex characters, so a 20-byte SHA-1 hash yields a
            // 40-character thumbprint.
            StringBuilder stringBuilder = new StringBuilder(certHash.Length * 2);
            for (int i = 0; i < certHash.Length; i++)
            {
                // The high nibble is written before the low nibble, and hex digits A-F are
                // uppercase (55 + 10 is 'A'), e.g. byte 0x1F gives "1F".
                int highNibble = certHash[i] >> 4;
                stringBuilder.Append((char)((highNibble >= 10) ? (55 + highNibble) : (48 + highNibble)));
                int lowNibble = certHash[i] & 0xF;
                stringBuilder.Append((char)((lowNibble >= 10) ? (55 + lowNibble) : (48 + lowNibble)));
            }

            Thumbprint = stringBuilder.ToString();
        }
    }
}
