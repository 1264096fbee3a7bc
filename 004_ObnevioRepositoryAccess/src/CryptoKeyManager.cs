using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Contains a collection of CryptoKeys.
    /// </summary>
    public class CryptoKeyManager : Dictionary<string, CryptoKey>
    {
        /// <summary>
        /// The version of this manager
        /// </summary>
        public const int VERSION = 1;

        /// <summary>
        /// Loads CryptoKeys from an XML document.
        /// </summary>
        /// <param name="reader">The XML document to read.</param>
        /// <exception cref="MalformedDataException">There was a problem reading the data due to the
        /// data not being in an expected format.</exception>
        /// <remarks>This method calls ReadToFollowing("lfkeycollection") on the specified XmlReader.
        /// If the attempt fails, or the collection has no supported version, no data is read.</remarks>
        public void Load(XmlReader reader)
        {
            // Searches for the collection element by local name in any namespace. If it is
            // missing, the method returns quietly and adds nothing.
            if (!reader.ReadToFollowing(ProtocolUtil.CryptoKeyCol))
            {
                return;
            }

            // A missing version attribute, or one newer than VERSION, is ignored without error. A
            // version that is not numeric throws from XmlConvert.
            string ver = reader.GetAttribute(ProtocolUtil.VersionAttribute);

            if (ver == null || XmlConvert.ToInt32(ver) > VERSION)
            {
                return;
            }

            // The scan runs to the end of the document, not just to the end of the collection, so
            // matching elements after it are loaded as well.
            while (true)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.LocalName == ProtocolUtil.CryptoKeyElem || reader.LocalName == ProtocolUtil.CertifateElem)
                    {
                        string name = reader.GetAttribute(ProtocolUtil.NameAttribute);
                        // Entries with no name attribute are skipped. A duplicate name makes Add
                        // throw ArgumentException, and keys loaded before it stay in the
                        // dictionary.
                        if (name != null)
                        {
                            // Whatever the CryptoKey constructor leaves the reader on is then
                            // checked by the next loop pass before Read moves on.
                            Add(name, new CryptoKey(reader));
                        }
                    }
                }

                if (!reader.Read())
                {
                    // If we move to the end of the document, stop
                    break;
                }
            }
        }


        /// <summary>
        /// Loads CryptoKeys from a Stream.
        /// </summary>
        /// <param name="stream">The stream that contains the CryptoKeys.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="stream"/> is null.</exception>
        /// <exception cref="System.NotSupportedException"><paramref name="stream"/> does not support reading.</exception>
        /// <exception cref="System.ObjectDisposedException"><paramref name="stream"/> is closed.</exception>
        /// <exception cref="MalformedDataException">There was a problem reading the data due to the
        /// data not being in an expected format.</exception>
        /// <seealso cref="CryptoKeyManager.Load(XmlReader)"/>
        public void Load(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException("stream");

            // Disposing the XmlReader may also close the caller's stream, depending on the reader
            // settings used by GetStdReader.
            using (XmlReader reader = XmlUtil.GetStdReader(stream))
            {
                Load(reader);
            }
        }


        /// <summary>
        /// Loads CryptoKeys from an array of bytes.
        /// </summary>
        /// <param name="data">The byte array containing the CryptoKeys.</param>
        /// <param name="count">The number of bytes in the array to read.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="data"/> is null.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException"><paramref name="count"/> is less than zero.</exception>
        /// <exception cref="System.ArgumentException"><paramref name="count"/> is greater than the number of bytes in <paramref name="data"/>.</exception>
        /// <exception cref="MalformedDataException">There was a problem reading the data due to the
        /// data not being in an expected format.</exception>
        /// <remarks>The byte array is precessed as if it contained UTF-8 encoded text data.</remarks>
        /// <seealso cref="CryptoKeyManager.Load(XmlReader)"/>
        public void Load(byte[] data, int count)
        {
            // The MemoryStream is read-only and wraps data without copying it. Bounds and null
            // checks happen in the MemoryStream constructor.
            Load(new MemoryStream(data, 0, count, false));
        }
    }
}
