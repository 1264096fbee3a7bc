// Stand-in for the briefcase files the repository server writes on export and reads on import.
// A briefcase is a gzip-compressed ustar archive (at compression level 0 in stored deflate
// blocks; any other level compresses at the one level Mono's gzip has): "manifest.xml" first (an
// LF:manifest, holding LF:LFSignedBriefcase when the briefcase is prepared for signing), then the
// files 008's import engine writes: "prop.xml" (the fields and templates), "tag.xml" (the tags),
// "link.xml" (the entry link types), "toc.xml" (the folders, documents and shortcuts with their
// tags, links, field values, electronic documents, alternate ones and pages, a page's
// annotations under LF:annotations), each electronic document, alternate and attachment
// annotation's file under its store path (e00\00\00\00000001) and each page part under its page's store path
// and extension (00\00\00\00000001.TXT). 008's import engine streams the archive uncompressed
// and without a manifest; that is read as well. With passwords the archive is encrypted: a header
// (magic 1111903326, version 1.0, the IV, the length of the key XML), the key XML (an
// LFBriefcaseHeader whose "Obnevio Encrypted Briefcase" key is sealed once per password) and the
// AES-128-CBC ciphertext. A briefcase prepared for signing ends with a hash trailer: the SHA-1 of
// all bytes before it, the trailer's length (4 bytes), its type (0) and a zero (8 bytes); clients
// append signature trailers (type 1) after it, and so does the server when it signs a briefcase
// with its own certificate (a self-signed one written here). The time-stamp authority is not
// rebuilt: a server signature carries no time stamp.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    internal static class BriefcaseFile
    {
        private const int Magic = 1111903326;
        private const int TrailerSize = 13;
        private const string KeyName = "Obnevio Encrypted Briefcase";
        // The CryptoAPI numbers of the algorithms named in the key XML.
        private const int Sha1Algorithm = 0x8004;
        private const int Aes128Algorithm = 0x660E;

        /// <summary>
        /// The page part names with the extensions of their files.
        /// </summary>
        public static readonly Dictionary<string, string> PartExtensions = new Dictionary<string, string>
        {
            { "img", "TIF" }, { "txt", "TXT" }, { "loc", "LOC" }, { "lft", "LFT" },
        };

        /// <summary>
        /// A page's store path: the three high bytes of its store id as folders, then the id, all
        /// in hex (0x12345678 is 12\34\56\12345678).
        /// </summary>
        public static string PagePath(int storeId)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}\\{1:X2}\\{2:X2}\\{3:X8}", (storeId >> 24) & 0xFF, (storeId >> 16) & 0xFF, (storeId >> 8) & 0xFF, storeId);
        }

        /// <summary>
        /// An electronic document's store path: the page's with an "e" before it.
        /// </summary>
        public static string EdocPath(int storeId)
        {
            return "e" + PagePath(storeId);
        }

        public static byte[] Write(XElement manifest, IEnumerable<KeyValuePair<string, byte[]>> files, IList<string> passwords, int compressionLevel)
        {
            bool signable = manifest.Element(Protocol.Cr + "LFSignedBriefcase") != null;
            MemoryStream file = new MemoryStream();
            byte[] archive = Compress(manifest, files, compressionLevel);
            if (passwords.Count == 0)
            {
                file.Write(archive, 0, archive.Length);
            }
            else
            {
                using (Aes aes = Aes.Create())
                {
                    aes.KeySize = 128;
                    XElement key = new XElement("cryptokey", new XAttribute("name", KeyName),
                        new XAttribute("hashalg", Sha1Algorithm), new XAttribute("encryptalg", Aes128Algorithm));
                    foreach (string password in passwords)
                    {
                        key.Add(SealKey(aes.Key, password));
                    }
                    XElement header = new XElement("LFBriefcaseHeader", signable ? new XElement("LFSignedBriefcase") : null,
                        new XElement("lfkeycollection", new XAttribute("version", 1), key));
                    byte[] xml = Encoding.UTF8.GetBytes(header.ToString(SaveOptions.DisableFormatting));
                    BinaryWriter writer = new BinaryWriter(file);
                    writer.Write(Magic);
                    writer.Write((short)1);
                    writer.Write((short)0);
                    writer.Write(aes.IV);
                    writer.Write(xml.Length);
                    writer.Write(xml);
                    byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(archive, 0, archive.Length);
                    writer.Write(cipher);
                    writer.Flush();
                }
            }
            if (signable)
            {
                byte[] hash;
                using (SHA1 sha = SHA1.Create())
                {
                    hash = sha.ComputeHash(file.ToArray());
                }
                BinaryWriter writer = new BinaryWriter(file);
                writer.Write(hash);
                writer.Write(hash.Length);
                writer.Write((byte)0);
                writer.Write(0L);
                writer.Flush();
            }
            return file.ToArray();
        }

        /// <summary>
        /// The briefcase with a signature trailer added as clients add theirs: the image's type,
        /// the image and the comment (texts in UTF-16), the time, the signer's SID, the signed XML
        /// and an empty time stamp, each with its length, then the trailer's length, its type (1)
        /// and that length with both footers.
        /// </summary>
        public static byte[] Sign(byte[] briefcase, X509Certificate2 certificate, RSA key, string comment, byte[] image, string imageType, byte[] signer)
        {
            byte[] signedXml;
            using (SHA1 sha = SHA1.Create())
            {
                signedXml = SignatureXml(sha.ComputeHash(briefcase, 0, HashedLength(briefcase)), image.Length == 0 ? null : sha.ComputeHash(image),
                    comment.Length == 0 ? null : sha.ComputeHash(Encoding.Unicode.GetBytes(comment)), certificate, key);
            }
            MemoryStream trailer = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(trailer);
            foreach (byte[] part in new[] { Encoding.Unicode.GetBytes(imageType), image, Encoding.Unicode.GetBytes(comment) })
            {
                writer.Write(part.Length);
                writer.Write(part);
            }
            writer.Write(DateTime.UtcNow.ToFileTimeUtc());
            writer.Write((byte)signer.Length);
            writer.Write(signer);
            writer.Write(signedXml.Length);
            writer.Write(signedXml);
            writer.Write(0);
            int length = (int)trailer.Length;
            writer.Write(length);
            writer.Write((byte)1);
            writer.Write((long)length + 2 * TrailerSize);
            writer.Flush();
            return briefcase.Concat(trailer.ToArray()).ToArray();
        }

        /// <summary>
        /// A BriefcaseSignature element holding the base-64 SHA-1 hashes of the briefcase, image
        /// and comment (those given) and an XML signature (RSA-SHA1) of them: one reference, with
        /// the enveloped-signature transform, to their digest, and the certificate in its key info.
        /// </summary>
        private static byte[] SignatureXml(byte[] hash, byte[] imageHash, byte[] commentHash, X509Certificate2 certificate, RSA key)
        {
            XElement signature = new XElement("BriefcaseSignature", new XElement("BriefcaseDataHash", Convert.ToBase64String(hash)),
                imageHash == null ? null : new XElement("BriefcaseImageHash", Convert.ToBase64String(imageHash)),
                commentHash == null ? null : new XElement("BriefcaseCommentHash", Convert.ToBase64String(commentHash)));
            SignedInfo info = new SignedInfo { SignatureMethod = SignedXml.XmlDsigRSASHA1Url };
            Reference reference = new Reference { DigestMethod = SignedXml.XmlDsigSHA1Url };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            XmlDsigC14NTransform canonical = new XmlDsigC14NTransform();
            byte[] value;
            using (SHA1 sha = SHA1.Create())
            {
                reference.DigestValue = sha.ComputeHash(Encoding.UTF8.GetBytes(signature.ToString(SaveOptions.DisableFormatting)));
                info.AddReference(reference);
                canonical.LoadInput(new MemoryStream(Encoding.UTF8.GetBytes(info.GetXml().OuterXml)));
                RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter(key);
                formatter.SetHashAlgorithm("SHA1");
                value = formatter.CreateSignature(sha.ComputeHash((Stream)canonical.GetOutput(typeof(Stream))));
            }
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificate));
            XNamespace ds = SignedXml.XmlDsigNamespaceUrl;
            signature.Add(new XElement(ds + "Signature", XElement.Parse(info.GetXml().OuterXml),
                new XElement(ds + "SignatureValue", Convert.ToBase64String(value)), XElement.Parse(keyInfo.GetXml().OuterXml)));
            return Encoding.UTF8.GetBytes(signature.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// A self-signed certificate of the key, written in DER here (version 3, SHA-256 with RSA,
        /// valid from a day ago for ten years), as Mono has no CertificateRequest.
        /// </summary>
        public static X509Certificate2 SelfSignedCertificate(RSA key, string commonName)
        {
            RSAParameters rsa = key.ExportParameters(false);
            byte[] algorithm = Der(0x30, Der(0x06, new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x0B }), Der(0x05));
            byte[] name = Der(0x30, Der(0x31, Der(0x30, Der(0x06, new byte[] { 0x55, 0x04, 0x03 }), Der(0x0C, Encoding.UTF8.GetBytes(commonName)))));
            byte[] publicKey = Der(0x30, Der(0x30, Der(0x06, new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 }), Der(0x05)),
                Der(0x03, new byte[1], Der(0x30, Integer(rsa.Modulus), Integer(rsa.Exponent))));
            byte[] serial = Guid.NewGuid().ToByteArray();
            serial[0] &= 0x7F;
            DateTime now = DateTime.UtcNow;
            byte[] tbs = Der(0x30, Der(0xA0, Integer(new byte[] { 2 })), Integer(serial), algorithm, name,
                Der(0x30, Der(0x17, Encoding.ASCII.GetBytes(now.AddDays(-1).ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + "Z")),
                    Der(0x17, Encoding.ASCII.GetBytes(now.AddYears(10).ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + "Z"))),
                name, publicKey);
            RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter(key);
            formatter.SetHashAlgorithm("SHA256");
            using (SHA256 sha = SHA256.Create())
            {
                return new X509Certificate2(Der(0x30, tbs, algorithm, Der(0x03, new byte[1], formatter.CreateSignature(sha.ComputeHash(tbs)))));
            }
        }

        /// <summary>
        /// A DER element: the tag, the contents' length (long form from 128 bytes) and the contents.
        /// </summary>
        private static byte[] Der(byte tag, params byte[][] contents)
        {
            byte[] body = contents.SelectMany(c => c).ToArray();
            byte[] length = BitConverter.GetBytes(body.Length).Reverse().SkipWhile(b => b == 0).ToArray();
            byte[] head = body.Length < 0x80 ? new[] { tag, (byte)body.Length } : new[] { tag, (byte)(0x80 | length.Length) }.Concat(length).ToArray();
            return head.Concat(body).ToArray();
        }

        /// <summary>
        /// A DER integer of unsigned big-endian bytes (a zero before a high first bit).
        /// </summary>
        private static byte[] Integer(byte[] value)
        {
            return Der(0x02, (value[0] & 0x80) != 0 ? new byte[1] : new byte[0], value);
        }

        /// <summary>
        /// The files of a briefcase by name. A briefcase that is not well formed, whose hash does
        /// not match or that cannot be read is refused with 9112, a wrong password with 9231.
        /// </summary>
        public static Dictionary<string, byte[]> Read(byte[] data, string password)
        {
            try
            {
                if (data.Length >= 28 && BitConverter.ToInt32(data, 0) == Magic)
                {
                    int xmlLength = BitConverter.ToInt32(data, 24);
                    XElement header = XElement.Parse(Encoding.UTF8.GetString(data, 28, xmlLength));
                    int end = header.Element("LFSignedBriefcase") != null ? HashedLength(data) : data.Length;
                    byte[] iv = new byte[16];
                    Array.Copy(data, 8, iv, 0, 16);
                    byte[] key = OpenKey(header, password ?? "");
                    using (Aes aes = Aes.Create())
                    {
                        byte[] archive = aes.CreateDecryptor(key, iv).TransformFinalBlock(data, 28 + xmlLength, end - 28 - xmlLength);
                        return Decompress(archive, archive.Length, false);
                    }
                }
                byte[] manifest;
                bool signable = Decompress(data, data.Length, true).TryGetValue("manifest.xml", out manifest)
                    && Xml(manifest).Element(Protocol.Cr + "LFSignedBriefcase") != null;
                return Decompress(data, signable ? HashedLength(data) : data.Length, false);
            }
            catch (Exception e)
            {
                if (e is RepositoryError)
                {
                    throw;
                }
                if (e is InvalidDataException || e is IOException || e is XmlException || e is CryptographicException
                    || e is KeyNotFoundException || e is ArgumentException || e is FormatException || e is EndOfStreamException)
                {
                    throw RepositoryError.BadRequest(ErrorCode.BadBriefcase, "The briefcase is damaged: " + e.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// One of the briefcase's XML files; one that is missing or damaged is refused with 9112.
        /// </summary>
        public static XElement Table(Dictionary<string, byte[]> files, string name)
        {
            byte[] table;
            if (!files.TryGetValue(name, out table))
            {
                throw RepositoryError.BadRequest(ErrorCode.BadBriefcase, "The briefcase holds no " + name);
            }
            try
            {
                return Xml(table);
            }
            catch (XmlException e)
            {
                throw RepositoryError.BadRequest(ErrorCode.BadBriefcase, "The briefcase's " + name + " is damaged: " + e.Message);
            }
        }

        private static XElement Xml(byte[] data)
        {
            return XElement.Load(new MemoryStream(data));
        }

        /// <summary>
        /// The length of the briefcase before its hash trailer, once the trailers (walked back
        /// from the end) are well formed and the hash matches.
        /// </summary>
        private static int HashedLength(byte[] data)
        {
            int end = data.Length;
            while (end >= TrailerSize)
            {
                int length = BitConverter.ToInt32(data, end - TrailerSize);
                byte type = data[end - TrailerSize + 4];
                long briefcaseLength = BitConverter.ToInt64(data, end - TrailerSize + 5);
                int start = end - TrailerSize - length;
                if (type > 1 || length < 0 || start < 0)
                {
                    break;
                }
                if (briefcaseLength == 0)
                {
                    using (SHA1 sha = SHA1.Create())
                    {
                        byte[] hash = sha.ComputeHash(data, 0, start);
                        if (type != 0 || !hash.SequenceEqual(data.Skip(start).Take(length)))
                        {
                            break;
                        }
                    }
                    return start;
                }
                end = start;
            }
            throw RepositoryError.BadRequest(ErrorCode.BadBriefcase, "The briefcase's trailer or hash is damaged.");
        }

        /// <summary>
        /// One blob of the key: the content key after its MD5, sealed with AES-CBC (zero IV) under
        /// a key derived from the password and a salt as CryptDeriveKey derives it from a SHA-1.
        /// </summary>
        private static XElement SealKey(byte[] contentKey, string password)
        {
            byte[] salt = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            byte[] plain;
            using (MD5 md5 = MD5.Create())
            {
                plain = md5.ComputeHash(contentKey).Concat(contentKey).ToArray();
            }
            using (Aes aes = Aes.Create())
            {
                byte[] sealedKey = aes.CreateEncryptor(DeriveKey(password, salt, contentKey.Length), new byte[16]).TransformFinalBlock(plain, 0, plain.Length);
                return new XElement("blob", new XAttribute("encryptalg", Aes128Algorithm), new XAttribute("hashalg", Sha1Algorithm),
                    new XAttribute("key", Hex(sealedKey)), new XAttribute("salt", Hex(salt)));
            }
        }

        private static byte[] OpenKey(XElement header, string password)
        {
            foreach (XElement blob in header.Descendants("cryptokey").Where(k => (string)k.Attribute("name") == KeyName).Elements("blob"))
            {
                byte[] sealedKey = Unhex((string)blob.Attribute("key"));
                try
                {
                    using (Aes aes = Aes.Create())
                    using (MD5 md5 = MD5.Create())
                    {
                        byte[] plain = aes.CreateDecryptor(DeriveKey(password, Unhex((string)blob.Attribute("salt")), 16), new byte[16]).TransformFinalBlock(sealedKey, 0, sealedKey.Length);
                        byte[] key = plain.Skip(16).ToArray();
                        if (plain.Length > 16 && md5.ComputeHash(key).SequenceEqual(plain.Take(16)))
                        {
                            return key;
                        }
                    }
                }
                catch (CryptographicException)
                {
                    // Another password's blob.
                }
            }
            throw new RepositoryError(403, ErrorCode.InvalidPassword, "The password does not open the briefcase.");
        }

        private static byte[] DeriveKey(string password, byte[] salt, int size)
        {
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(password).Concat(salt).ToArray());
                byte[] inner = Enumerable.Repeat((byte)0x36, 64).ToArray();
                byte[] outer = Enumerable.Repeat((byte)0x5c, 64).ToArray();
                for (int i = 0; i < hash.Length; i++)
                {
                    inner[i] ^= hash[i];
                    outer[i] ^= hash[i];
                }
                return sha.ComputeHash(inner).Concat(sha.ComputeHash(outer)).Take(size).ToArray();
            }
        }

        private static string Hex(byte[] bytes)
        {
            return "0x" + string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        private static byte[] Unhex(string text)
        {
            return Enumerable.Range(0, (text.Length - 2) / 2).Select(i => Convert.ToByte(text.Substring(2 + 2 * i, 2), 16)).ToArray();
        }

        /// <summary>
        /// The archive gzip-compressed; at level 0 in stored (uncompressed) deflate blocks, which
        /// are written here, as Mono's GZipStream compresses at its one level whatever it is asked.
        /// </summary>
        private static byte[] Compress(XElement manifest, IEnumerable<KeyValuePair<string, byte[]>> files, int level)
        {
            MemoryStream tar = new MemoryStream();
            WriteTarEntry(tar, "manifest.xml", Encoding.UTF8.GetBytes(manifest.ToString(SaveOptions.DisableFormatting)));
            foreach (KeyValuePair<string, byte[]> file in files)
            {
                WriteTarEntry(tar, file.Key, file.Value);
            }
            tar.Write(new byte[1024], 0, 1024);
            MemoryStream archive = new MemoryStream();
            if (level != 0)
            {
                using (GZipStream gzip = new GZipStream(archive, CompressionMode.Compress, true))
                {
                    tar.WriteTo(gzip);
                }
                return archive.ToArray();
            }
            byte[] data = tar.ToArray();
            BinaryWriter writer = new BinaryWriter(archive);
            writer.Write(new byte[] { 0x1F, 0x8B, 8, 0, 0, 0, 0, 0, 0, 0xFF });
            for (int at = 0; at < data.Length; at += 0xFFFF)
            {
                ushort length = (ushort)Math.Min(0xFFFF, data.Length - at);
                writer.Write((byte)(at + length == data.Length ? 1 : 0));
                writer.Write(length);
                writer.Write((ushort)~length);
                writer.Write(data, at, length);
            }
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
                }
            }
            writer.Write(~crc);
            writer.Write(data.Length);
            return archive.ToArray();
        }

        private static void WriteTarEntry(Stream tar, string name, byte[] data)
        {
            byte[] header = new byte[512];
            Encoding.ASCII.GetBytes(name).CopyTo(header, 0);
            Encoding.ASCII.GetBytes("0000644\0" + "0000000\0" + "0000000\0").CopyTo(header, 100);
            Encoding.ASCII.GetBytes(Convert.ToString(data.Length, 8).PadLeft(11, '0') + "\0").CopyTo(header, 124);
            Encoding.ASCII.GetBytes(Convert.ToString(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 8).PadLeft(11, '0') + "\0").CopyTo(header, 136);
            header[156] = (byte)'0';
            Encoding.ASCII.GetBytes("ustar\0" + "00").CopyTo(header, 257);
            // The checksum counts its own field as spaces.
            Encoding.ASCII.GetBytes("        ").CopyTo(header, 148);
            Encoding.ASCII.GetBytes(Convert.ToString(header.Sum(b => b), 8).PadLeft(6, '0') + "\0 ").CopyTo(header, 148);
            tar.Write(header, 0, 512);
            tar.Write(data, 0, data.Length);
            tar.Write(new byte[(512 - data.Length % 512) % 512], 0, (512 - data.Length % 512) % 512);
        }

        /// <summary>
        /// The files of the archive (gzip-compressed or not), or only its first one.
        /// </summary>
        private static Dictionary<string, byte[]> Decompress(byte[] data, int length, bool firstOnly)
        {
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            Stream archive = new MemoryStream(data, 0, length);
            using (Stream tar = length > 2 && data[0] == 0x1F && data[1] == 0x8B ? new GZipStream(archive, CompressionMode.Decompress) : archive)
            {
                byte[] header = new byte[512];
                while (ReadFully(tar, header) && header[0] != 0)
                {
                    string name = Encoding.ASCII.GetString(header, 0, 100).TrimEnd('\0');
                    int size = Convert.ToInt32(Encoding.ASCII.GetString(header, 124, 11), 8);
                    byte[] body = new byte[(size + 511) / 512 * 512];
                    if (!ReadFully(tar, body))
                    {
                        throw new EndOfStreamException("The archive ends inside " + name);
                    }
                    Array.Resize(ref body, size);
                    files[name] = body;
                    if (firstOnly)
                    {
                        return files;
                    }
                }
            }
            return files;
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            for (int n; read < buffer.Length && (n = stream.Read(buffer, read, buffer.Length - read)) > 0; read += n)
            {
            }
            return read == buffer.Length;
        }
    }
}
