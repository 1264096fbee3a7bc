/*
 * Holds a key read from a cryptokey XML element, together with password-protected copies of it,
 * and checks a password against those copies. The constructor reads the element's attributes and
 * its child blob elements from an XmlReader positioned on the element. Decrypt then tries each AES
 * blob in turn. For each one it derives an AES key from the password and the blob's salt, decrypts
 * the blob and tests the digest stored at its start. In the shown code only the constructor sets
 * Key, the algorithm ids and the blob list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
    public class CryptoKey
    {
        // These are taken from the CryptoAPI header.
        public const int CALG_AES_128 = 0x0000660E;
        public const int CALG_AES_192 = 0x0000660F;
        public const int CALG_AES_256 = 0x00006610;

        string name;
        int hashAlgorithm;
        int encryptionAlgorithm;
        /// <summary>
        /// Raw key bytes from the key attribute; empty when the attribute is missing or not in
        /// 0x-prefixed, even-length hex form.
        /// </summary>
        byte[] key;
        /// <summary>
        /// Password-protected copies read from child blob elements; Decrypt tries them in list
        /// order and stops at the first that verifies.
        /// </summary>
        List<KeyBlob> blobs = new List<KeyBlob>(8);

        public string Name
        {
            get { return name; }
            private set { name = value; }
        }

        public int HashAlgorithm
        {
            get { return hashAlgorithm; }
            private set { hashAlgorithm = value; }
        }

        public int EncryptionAlgorithm
        {
            get { return encryptionAlgorithm; }
            private set { encryptionAlgorithm = value; }
        }

        public byte[] Key
        {
            get { return key; }
            private set { key = value; }
        }

        /// <summary>
        /// Expects the reader on a start element. A cert element, or any element other than
        /// cryptokey, leaves every property at its default and the blob list empty. Missing hashalg
        /// or encryptalg attributes are read as 0.
        /// </summary>
        public CryptoKey(XmlReader reader)
        {
            if (reader.LocalName == "cert")
            {
                // skip
                return;
            }

            if (reader.LocalName == "cryptokey")
            {
                HashAlgorithm = XmlConvert.ToInt32(reader.GetAttribute("hashalg") ?? "0");
                EncryptionAlgorithm = XmlConvert.ToInt32(reader.GetAttribute("encryptalg") ?? "0");
                Key = DecodeHexString(reader.GetAttribute("key"));

                if (reader.IsEmptyElement)
                {
                    // no blobs
                    return;
                }

                // Reads forward until the closing cryptokey tag, so on return the reader sits on
                // that end element; blob elements found on the way are added and anything else is
                // passed over.
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "cryptokey")
                    {
                        return;
                    }

                    if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "blob")
                    {
                        blobs.Add(new KeyBlob
                        {
                            EncryptAlgId = XmlConvert.ToInt32(reader.GetAttribute("encryptalg") ?? "0"),
                            HashAlgId = XmlConvert.ToInt32(reader.GetAttribute("hashalg") ?? "0"),
                            Key = DecodeHexString(reader.GetAttribute("key")),
                            Salt = DecodeHexString(reader.GetAttribute("salt")),
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Returns true as soon as one blob decrypts to a buffer whose first 16 bytes equal the MD5
        /// digest of the remaining decrypted bytes. Returns false if no blob does, which includes
        /// the case of no blobs at all.
        /// </summary>
        public bool Decrypt(string password)
        {
            byte[] bytesPw = Encoding.UTF8.GetBytes(password);

            foreach (KeyBlob blob in blobs)
            {
                // We basically only know how to decrypt AES

                try
                {
                    // Blobs with any other algorithm id are skipped, so GetAlgorithmKeySize below
                    // never gets an id it would reject.
                    if (blob.EncryptAlgId != CALG_AES_128 && blob.EncryptAlgId != CALG_AES_192 && blob.EncryptAlgId != CALG_AES_256)
                        continue;

                    AESPasswordDeriveBytes pwKey = new AESPasswordDeriveBytes(bytesPw, blob.Salt);
                    byte[] ruskkey = pwKey.CryptDeriveKey(blob.HashAlgId, GetAlgorithmKeySize(blob.EncryptAlgId));

                    RijndaelManaged rm = new RijndaelManaged();
                    rm.Mode = CipherMode.CBC;
                    rm.Padding = PaddingMode.PKCS7;
                    // A padding mismatch during Read throws CryptographicException, which the
                    // catch below absorbs so the loop moves on to the next blob.
                    ICryptoTransform ct = rm.CreateDecryptor(ruskkey, new byte[16]);

                    MemoryStream ms = new MemoryStream(blob.Key);
                    CryptoStream s = new CryptoStream(ms, ct, CryptoStreamMode.Read);
                    byte[] decbuf = new byte[blob.Key.Length];
                    int read = s.Read(decbuf, 0, decbuf.Length);

                    using (HashHelper hm = new HashHelper())
                    {
                        hm.Initialize("MD5");
                        // Example: with 48 bytes read, bytes 16 to 47 are hashed and the 16-byte
                        // digest is compared with bytes 0 to 15.
                        byte[] expectedHash = hm.HashStream(new MemoryStream(decbuf, 16, read - 16));

                        int i;
                        for (i = 0; i < expectedHash.Length; i++)
                        {
                            if (expectedHash[i] != decbuf[i])
                                break;
                        }

                        if (i == expectedHash.Length)
                            return true;
                    }
                }
                catch (CryptographicException)
                {
                }
            }

            return false;
        }

        private static int GetAlgorithmKeySize(int algId)
        {
            switch (algId)
            {
                case CALG_AES_128: return 16;
                case CALG_AES_192: return 24;
                case CALG_AES_256: return 32;
            }

            throw new NotSupportedException();
        }

        private static byte[] DecodeHexString(string rawKey)
        {
            if (rawKey == null ||
                (rawKey.Length % 2) != 0 ||
                !rawKey.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return new byte[0];
            }

            // Two hex digits per byte after the prefix: "0x0AFF" has length 6, giving 6 / 2 - 1 =
            // 2 bytes, 0x0A and 0xFF. A non-hex digit makes Convert.ToByte throw FormatException.
            byte[] keybuf = new byte[rawKey.Length / 2 - 1];
            for (int i = 0, p = 2; i < keybuf.Length; i++, p += 2)
            {
                keybuf[i] = Convert.ToByte(rawKey.Substring(p, 2), 16);
            }

            return keybuf;
        }

        struct KeyBlob
        {
            public byte[] Key { get; set; }
            public byte[] Salt { get; set; }
            public int HashAlgId { get; set; }
            public int EncryptAlgId { get; set; }
        }
    }
}
