namespace Obnevio.RepositoryAccess
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Xml;
    using Obnevio.RepositoryAccess.Properties;

    /// <summary>
    /// Specifies volume statistics.
    /// </summary>
    [Serializable]
    public sealed class VolumeStatistics
    {
        /// <summary>
        /// The session is not serialized, so after deserialization the local-time properties have
        /// no session to convert with.
        /// </summary>
        [NonSerialized] private Session session;
        /// <summary>
        /// Raw element text keyed by local name; the typed getters parse on each read.
        /// </summary>
        private Dictionary<string, string> props = new Dictionary<string, string>(8);

        internal VolumeStatistics(Session session)
        {
            this.session = session;
        }

        /// <summary>
        /// Accepts a reader already on the volume element or searches forward for one; without
        /// either the response is rejected.
        /// </summary>
        internal void FromXml(XmlReader reader)
        {
            if ((reader.NodeType != XmlNodeType.Element
                    || reader.NamespaceURI != "http://obnevio.com/namespaces/cr/"
                    || reader.LocalName != "volume")
                && !reader.ReadToFollowing("volume", "http://obnevio.com/namespaces/cr/"))
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }
            // Reads to the end of the stream, so every later element, including ones outside the
            // volume element, is added.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.IsEmptyElement)
                    {
                        // An empty element is stored as an empty string, which the getters treat
                        // as absent.
                        props.Add(reader.LocalName, "");
                    }
                    else
                    {
                        // Add throws if an element name repeats, so a duplicate statistic fails
                        // the whole parse.
                        props.Add(reader.LocalName, reader.ReadString());
                    }
                }
            }
        }

        /// <summary>
        /// Missing or empty values read as 0; a non-integer value throws from XmlConvert.
        /// </summary>
        private int GetInt(string key)
        {
            if (props.ContainsKey(key) && !string.IsNullOrEmpty(props[key]))
            {
                return XmlConvert.ToInt32(props[key]);
            }
            return 0;
        }

        private long GetLong(string key)
        {
            if (props.ContainsKey(key) && !string.IsNullOrEmpty(props[key]))
            {
                return ParseLong(props[key]);
            }
            return 0;
        }

        /// <summary>
        /// Unlike GetLong, a missing or empty size reads as -1, separating "not returned" from a
        /// true size of 0.
        /// </summary>
        private long GetLongSize(string key)
        {
            if (props.ContainsKey(key) && !string.IsNullOrEmpty(props[key]))
            {
                return ParseLong(props[key]);
            }
            return -1;
        }

        /// <summary>
        /// Parses the RFC 1123 pattern ("r") as UTC; a missing or unparsable value yields
        /// DateTime.MinValue.
        /// </summary>
        private DateTime GetDateTime(string key)
        {
            if (props.ContainsKey(key) && !string.IsNullOrEmpty(props[key]))
            {
                DateTime result = DateTime.MinValue;
                DateTime.TryParseExact(props[key], "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out result);
                return result;
            }
            return System.DateTime.MinValue;
        }

        private long ParseLong(String value)
        {
            // Parsed as decimal first so values up to the unsigned 64-bit maximum fit before
            // wrapping.
            decimal decimalValue = XmlConvert.ToDecimal(value);

            // Values above long.MaxValue are unsigned; wrap them into the signed range
            if (decimalValue > long.MaxValue)
            {
                // Subtracting 2^64 reinterprets the bits as signed; 18446744073709551615 becomes
                // -1 and 9223372036854775808 becomes long.MinValue.
                decimalValue -= 18446744073709551616m;
            }
            return Convert.ToInt64(decimalValue);
        }

        /// <summary>
        /// Specifies which statistics to retrieve.
        /// </summary>
        /// <remarks>
        /// Use this enumeration with the <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/> method.
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        [Flags]
        [Serializable]
        public enum Flags : int
        {
            /// <summary>
            /// Do not retrieve any statistics.
            /// </summary>
            None = 0,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.RemovableFileCount" />.
            /// </summary>
            RemovableFileCount = 0x1,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.FixedFileCount" />.
            /// </summary>
            FixedFileCount = 0x2,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.RemovableSize" />.
            /// </summary>
            RemovableSize = 0x4,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.FixedSize" />.
            /// </summary>
            FixedSize = 0x8,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.DocumentCount" />.
            /// </summary>
            DocumentCount = 0x10,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.IndexedDocumentCount" />.
            /// </summary>
            IndexedDocumentCount = 0x20,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.PageCount" />.
            /// </summary>
            PageCount = 0x40,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.UniqueTemplateCount" />.
            /// </summary>
            UniqueTemplateCount = 0x80,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.OldestDocumentCreation" />
            /// and <see cref="Obnevio.RepositoryAccess.VolumeStatistics.OldestDocumentCreationUtc" />.
            /// </summary>
            OldestDocumentCreation = 0x100,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.NewestDocumentCreation" />
            /// and <see cref="Obnevio.RepositoryAccess.VolumeStatistics.NewestDocumentCreationUtc" />.
            /// </summary>
            NewestDocumentCreation = 0x200,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.MostRecentModification" />
            /// and <see cref="Obnevio.RepositoryAccess.VolumeStatistics.MostRecentModificationUtc" />.
            /// </summary>
            MostRecentModification = 0x400,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.SizeOnDisk" />.
            /// </summary>
            SizeOnDisk = 0x800,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.LiveRemovableFileCount" />.
            /// </summary>
            LiveRemovableFileCount = 0x1000,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.LiveFixedFileCount" />.
            /// </summary>
            LiveFixedFileCount = 0x2000,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.LiveRemovableFileSize" />.
            /// </summary>
            LiveRemovableFileSize = 0x4000,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.LiveFixedFileSize" />.
            /// </summary>
            LiveFixedFileSize = 0x8000,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.LiveDocumentCount" />.
            /// </summary>
            LiveDocumentCount = 0x10000,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.LiveIndexedDocumentCount" />.
            /// </summary>
            LiveIndexedDocumentCount = 0x20000,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.LivePageCount" />.
            /// </summary>
            LivePageCount = 0x40000,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.LiveUniqueTemplateCount" />.
            /// </summary>
            LiveUniqueTemplateCount = 0x80000,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.OldestLiveDocumentCreation" />
            /// and <see cref="Obnevio.RepositoryAccess.VolumeStatistics.OldestLiveDocumentCreationUtc" />.
            /// </summary>
            OldestLiveDocumentCreation = 0x100000,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.NewestLiveDocumentCreation" />
            /// and <see cref="Obnevio.RepositoryAccess.VolumeStatistics.NewestLiveDocumentCreationUtc" />.
            /// </summary>
            NewestLiveDocumentCreation = 0x200000,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.LiveMostRecentModification" />
            /// and <see cref="Obnevio.RepositoryAccess.VolumeStatistics.LiveMostRecentModificationUtc" />.
            /// </summary>
            LiveMostRecentModification = 0x400000,

            /// <summary>
            /// Port to the server version of this property at <see cref="Obnevio.RepositoryAccess.VolumeStatistics.FreeDiskSpace" />.
            /// </summary>
            FreeDiskSpace = 0x800000
        }

        /// <summary>
        /// Retrieves the creation time (in UTC) of the oldest document in a volume.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// </note>
        /// <para>
        /// The time is given in UTC (GMT or Zulu time).
        /// </para>
        /// <para>
        /// To use this property, include <b>Flags.OldestDocumentCreation</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        /// <seealso cref="OldestDocumentCreation" />
        public DateTime OldestDocumentCreationUtc
        {
            get { return this.GetDateTime("oldestdoc"); }
        }

        /// <summary>
        /// Returns the creation time of the oldest document in the volume.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.OldestDocumentCreation</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// <para>
        /// The time is given in the time zone of the client's session locale.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        /// <seealso cref="OldestDocumentCreationUtc" />
        public DateTime OldestDocumentCreation
        {
            get 
            {
                // MinValue marks a missing value and is returned as is rather than shifted into
                // the session time zone.
                if(this.OldestDocumentCreationUtc == DateTime.MinValue)
                {
                    return this.OldestDocumentCreationUtc;
                }
                return session.GetSessionLocale().ToLocalTime(this.OldestDocumentCreationUtc);
            }
        }

        /// <summary>
        /// Retrieves the creation time (in UTC) of the newest document of a volume.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// </note>
        /// <para>
        /// The time is given in UTC (GMT or Zulu time).
        /// </para>
        /// <para>
        /// To use this property, include <b>Flags.NewestDocumentCreation</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        /// <seealso cref="NewestDocumentCreation" />
        public DateTime NewestDocumentCreationUtc
        {
            get { return this.GetDateTime("newestdoc"); }
        }


        /// <summary>
        /// Returns the creation time of the newest document in the volume.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.NewestDocumentCreation</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// <para>
        /// The time is given in the time zone of the client's session locale.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        /// <seealso cref="NewestDocumentCreationUtc" />
        public DateTime NewestDocumentCreation
        {
            get
            {
                // A missing value stays DateTime.MinValue instead of being converted.
                if (this.NewestDocumentCreationUtc == DateTime.MinValue)
                {
                    return this.NewestDocumentCreationUtc;
                }
                return session.GetSessionLocale().ToLocalTime(this.NewestDocumentCreationUtc);
            }
        }

        /// <summary>
        /// Retrieves the time (in UTC) of the most recent edit to any document in the volume.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// </note>
        /// <para>
        /// The time is given in UTC (GMT or Zulu time).
        /// </para>
        /// <para>
        /// To use this property, include <b>Flags.MostRecentModification</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        /// <seealso cref="MostRecentModification" />
        public DateTime MostRecentModificationUtc
        {
            get { return this.GetDateTime("lastmodified"); }
        }

        /// <summary>
        /// Returns the time of the most recent edit to any document in the volume.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.MostRecentModification</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// <para>
        /// The time is given in the time zone of the client's session locale.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        /// <seealso cref="MostRecentModificationUtc" />
        public DateTime MostRecentModification
        {
            get
            {
                // A missing value stays DateTime.MinValue instead of being converted.
                if (this.MostRecentModificationUtc == DateTime.MinValue)
                {
                    return this.MostRecentModificationUtc;
                }
                return session.GetSessionLocale().ToLocalTime(this.MostRecentModificationUtc);
            }
        }

        /// <summary>
        /// Gets the size of all fixed files (bytes).
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.FixedSize</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        public long FixedSize
        {
            // Returns -1 when the server sent no value.
            get { return this.GetLongSize("fixsize"); }
        }

        /// <summary>
        /// Gets the size in bytes of all removable files.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.RemovableSize</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        public long RemovableSize
        {
            get { return this.GetLongSize("remsize"); }
        }

        /// <summary>
        /// Gets the total number of fixed files.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.FixedFileCount</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        public long FixedFileCount
        {
            // Returns 0 when absent, unlike the size properties which return -1.
            get { return this.GetLong("fixfiles"); }
        }

        /// <summary>
        /// Gets the number of removable files.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.RemovableFileCount</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        public long RemovableFileCount
        {
            get { return this.GetLong("remfiles"); }
        }

        /// <summary>
        /// Returns the number of documents in the volume.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.DocumentCount</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        public int DocumentCount
        {
            get { return this.GetInt("doc-count"); }
        }

        /// <summary>
        /// Returns the number of documents that are searchable by content.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.IndexedDocumentCount</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        public int IndexedDocumentCount
        {
            get { return this.GetInt("indexed-count"); }
        }

        /// <summary>
        /// Gets the most number of unique templates.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.UniqueTemplateCount</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        public int UniqueTemplateCount
        {
            get { return this.GetInt("pset-count"); }
        }

        /// <summary>
        /// Returns the total number of pages in a volume.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.PageCount</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        public int PageCount
        {
            get { return this.GetInt("page-count"); }
        }

        /// <summary>
        /// Gets the number of removable live files.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.LiveRemovableFileCount</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        public int LiveRemovableFileCount
        {
            get { return this.GetInt("remfiles-live"); }
        }

        /// <summary>
        /// Gets the number of live fixed files.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.LiveFixedFileCount</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        public int LiveFixedFileCount
        {
            get { return this.GetInt("fixfiles-live"); }
        }

        /// <summary>
        /// Gets the size (in bytes) of all removable live files.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.LiveRemovableFileSize</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        public long LiveRemovableFileSize
        {
            get { return this.GetLongSize("remsize-live"); }
        }

        /// <summary>
        /// Gets the size (in bytes) of all fixed live files.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.LiveFixedFileSize</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        public long LiveFixedFileSize
        {
            get { return this.GetLongSize("fixsize-live"); }
        }

        /// <summary>
        /// Retrieves the count of documents that are not deleted in a volume.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.LiveDocumentCount</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        public int LiveDocumentCount
        {
            get { return this.GetInt("doc-count-live"); }
        }

        /// <summary>
        /// Retrieves the count of documents that are not deleted and are searchable by content in a volume.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.LiveIndexedDocumentCount</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        public int LiveIndexedDocumentCount
        {
            get { return this.GetInt("indexed-count-live"); }
        }

        /// <summary>
        /// Returns the total number of non-deleted pages in the volume.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.LivePageCount</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        public int LivePageCount
        {
            get { return this.GetInt("page-count-live"); }
        }

        /// <summary>
        /// Retrieves the number of unique templates that are not deleted in a volume.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.LiveUniqueTemplateCount</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        public int LiveUniqueTemplateCount
        {
            get { return this.GetInt("pset-count-live"); }
        }

        /// <summary>
        /// Retrieves the creation time of the oldest document in a volume that is not deleted.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// </note>
        /// <para>
        /// The time is given in UTC (GMT or Zulu time).
        /// </para>
        /// <para>
        /// To use this property, include <b>Flags.OldestLiveDocumentCreation</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        /// <seealso cref="OldestLiveDocumentCreation" />
        public DateTime OldestLiveDocumentCreationUtc
        {
            get { return this.GetDateTime("oldestdoc-live"); }
        }

        /// <summary>
        /// Retrieves the creation time of the oldest document in a volume that is not deleted.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.OldestLiveDocumentCreation</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// <para>
        /// The time is given in the time zone of the client's session locale.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        /// <seealso cref="OldestLiveDocumentCreationUtc" />
        public DateTime OldestLiveDocumentCreation
        {
            get
            {
                // A missing value stays DateTime.MinValue instead of being converted.
                if (this.OldestLiveDocumentCreationUtc == DateTime.MinValue)
                {
                    return this.OldestLiveDocumentCreationUtc;
                }
                return session.GetSessionLocale().ToLocalTime(this.OldestLiveDocumentCreationUtc);
            }
        }

        /// <summary>
        /// Retrieves the creation time of the newest document of a volume that is not deleted.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// </note>
        /// <para>
        /// The time is given in UTC (GMT or Zulu time).
        /// </para>
        /// <para>
        /// To use this property, include <b>Flags.NewestLiveDocumentCreation</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        /// <seealso cref="NewestLiveDocumentCreation" />
        public DateTime NewestLiveDocumentCreationUtc
        {
            get { return this.GetDateTime("newestdoc-live"); }
        }

        /// <summary>
        /// Retrieves the creation time of the newest document of a volume that is not deleted.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.NewestLiveDocumentCreation</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// <para>
        /// The time is given in the time zone of the client's session locale.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        /// <seealso cref="NewestLiveDocumentCreationUtc" />
        public DateTime NewestLiveDocumentCreation
        {
            get
            {
                // A missing value stays DateTime.MinValue instead of being converted.
                if (this.NewestLiveDocumentCreationUtc == DateTime.MinValue)
                {
                    return this.NewestLiveDocumentCreationUtc;
                }
                return session.GetSessionLocale().ToLocalTime(this.NewestLiveDocumentCreationUtc);
            }
        }

        /// <summary>
        /// Retrieves the time (in UTC) of the most recent edit to any live document in thevolume.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// </note>
        /// <para>
        /// The time is given in UTC (GMT or Zulu time).
        /// </para>
        /// <para>
        /// To use this property, include <b>Flags.LiveMostRecentModification</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        /// <seealso cref="LiveMostRecentModification" />
        public DateTime LiveMostRecentModificationUtc
        {
            get { return this.GetDateTime("lastmodified-live"); }
        }

        /// <summary>
        /// Retrieves the time of the most recent edit to any live document in thevolume.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.LiveMostRecentModification</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// <para>
        /// The time is given in the time zone of the client's session locale.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        /// <seealso cref="LiveMostRecentModificationUtc" />
        public DateTime LiveMostRecentModification
        {
            get
            {
                // A missing value stays DateTime.MinValue instead of being converted.
                if (this.LiveMostRecentModificationUtc == DateTime.MinValue)
                {
                    return this.LiveMostRecentModificationUtc;
                }
                return session.GetSessionLocale().ToLocalTime(this.LiveMostRecentModificationUtc);
            }
        }

        /// <summary>
        /// Gets the total size of all volume files.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.SizeOnDisk</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        public long SizeOnDisk
        {
            get { return this.GetLongSize("dsksize"); }
        }

        /// <summary>
        /// Returns the free disk space available to the volume.
        /// </summary>
        /// <remarks>
        /// <note type="note">
        /// Retrieving this property requires administrator, user creator, or auditor rights and an open administrative session.
        /// <para>
        /// To use this property, include <b>Flags.FreeDiskSpace</b> in the <b>flags</b> argument to
        /// <see cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)"/>.
        /// </para>
        /// </note>
        /// </remarks>
        /// <seealso cref="RepositoryAccess.Volume.GetStatistics(VolumeStatistics.Flags)" />
        public long FreeDiskSpace
        {
            get { return this.GetLongSize("dskfree"); }
        }

        /// <summary>
        /// Retrieves the total size (in bytes) of the volume file directory.
        /// </summary>
        public long TotalDiskSpace
        {
            // Read from "dsktotal"; this property has no matching bit in Flags.
            get { return this.GetLongSize("dsktotal"); }
        }
    }
}
