using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Obnevio.RepositoryAccess.Audit
{
    /// <summary>
    /// Holds information about an audit log on the repository.
    /// </summary>
    [Serializable]
    public sealed class AuditLog
    {
        /// <summary>
        /// The session is not serialized; after deserializing, the local-time getters, Delete and
        /// GetContents have no session to use.
        /// </summary>
        [NonSerialized]
        private Session session;

        /// <summary>
        /// The name of the audit log.
        /// </summary>
        /// <remarks>
        /// This value is immutable.
        /// </remarks>
        public string Name { get; private set; }

        private DateTime startTimestamp_;

        /// <summary>
        /// A <c>DateTime</c> that represents the timestamp of the first event contained in this audit log.
        /// </summary>
        /// <remarks>
        /// This value is immutable.
        /// </remarks>
        /// <exception cref="InvalidSessionException">
        /// Thrown if the session pointed to by this object gets logged out.
        /// </exception>
        public DateTime StartTimestamp
        {
            get
            {
                // MinValue means the log had no start date and is returned without conversion.
                if (startTimestamp_ == DateTime.MinValue)
                {
                    return startTimestamp_;
                }
                // Converted with the session's locale rather than the machine's time zone.
                return session.GetSessionLocale().ToLocalTime(startTimestamp_);
            }
        }

        /// <summary>
        /// A <c>DateTime</c> that represents the timestamp (in UTC) of the first event contained
        /// in this audit log.
        /// </summary>
        /// <remarks>
        /// This value is immutable.
        /// </remarks>
        public DateTime StartTimestampUtc
        {
            get { return startTimestamp_; }
        }

        private DateTime endTimestamp_;
 
        /// <summary>
        /// A <c>DateTime</c> that represents the timestamp of the last event contained in this audit log.
        /// </summary>
        /// <remarks>
        /// This value is immutable.
        /// </remarks>
        /// <exception cref="InvalidSessionException">
        /// Thrown if the session pointed to by this object gets logged out.
        /// </exception>
        public DateTime EndTimestamp
        {
            get
            {
                if (endTimestamp_ == DateTime.MinValue)
                {
                    return endTimestamp_;
                }
                return session.GetSessionLocale().ToLocalTime(endTimestamp_);
            }
        }

        /// <summary>
        /// A <c>DateTime</c> that represents the timestamp (in UTC) of the last event contained
        /// in this audit log.
        /// </summary>
        /// <remarks>
        /// This value is immutable.
        /// </remarks>
        public DateTime EndTimestampUtc
        {
            get { return endTimestamp_; }
        }


        /// <summary>
        /// The file size, in bytes, of this audit log.
        /// </summary>
        /// <remarks>
        /// This value is immutable.
        /// </remarks>
        public long FileSize { get; private set; }

        /// <summary>
        /// The UUID that this audit log identifies itself with.
        /// </summary>
        /// <remarks>
        /// This value is immutable.
        /// </remarks>
        public Guid Guid { get; private set; }

        /// <summary>
        /// The sequence number of the first audit event contained within this audit log.
        /// This value will 0 if the log does not contain an audit event.
        /// </summary>
        /// <remarks>
        /// This value is immutable.
        /// </remarks>
        public long FirstEventId { get; private set; }

        /// <summary>
        /// The sequence number of the last audit event contained within this audit log.
        /// This value will be 0 if the log does not contain an audit event.
        /// </summary>
        /// <remarks>
        /// This value is immutable.
        /// </remarks>
        public long LastEventId { get; private set; }

        /// <summary>
        /// The version of the audit log format used in this audit log.
        /// </summary>
        /// <remarks>
        /// This value is immutable.
        /// </remarks>
        public int Version { get; private set; }

        /// <summary>
        /// Indicates whether or not the data in the audit log is in compressed format.
        /// </summary>
        /// <remarks>
        /// This value is immutable.
        /// </remarks>
        public bool IsCompressed { get; private set; }

        internal AuditLog(Session session, XmlReader reader)
        {
            this.session = session;
            FromXml(reader);
        }

        /// <summary>
        /// Deletes the audit log from the repository.
        /// </summary>
        /// <exception cref="InvalidSessionException">
        /// Thrown if the session pointed to by this object gets logged out.
        /// </exception>
        public void Delete()
        {
            Auditing.DeleteAuditLog(Name, session);
        }
        
        /// <summary>
        /// Gets a <c>Stream</c> representing the contents of the audit log.
        /// </summary>
        /// <remarks>
        /// The caller is responsible for closing the <c>Stream</c> after use.
        /// </remarks>
        /// <returns>A <c>Stream</c> representing the contents of the audit log.</returns>
        /// <exception cref="InvalidSessionException">
        /// Thrown if the session pointed to by this object gets logged out.
        /// </exception>
        public Stream GetContents()
        {
            // Asks for the format version the log reports, or for the highest one this SDK reads
            // when the log reports none or a newer one.
            return GetContents(Version >= 1 && Version <= AuditRecordReader.AUDIT_LOG_COMPRESSIBLE_VERSION ? Version : AuditRecordReader.AUDIT_LOG_COMPRESSIBLE_VERSION);
        }

        /// <summary>
        /// Gets a <c>Stream</c> representing the contents of the audit log.
        /// </summary>
        /// <remarks>
        /// The caller is responsible for closing the <c>Stream</c> after use.
        /// </remarks>
        /// <param name="maxLogFormatVersion">The maximum log format version that this SDK can support.</param>
        /// <returns>A <c>Stream</c> representing the contents of the audit log.</returns>
        /// <exception cref="InvalidSessionException">
        /// Thrown if the session pointed to by this object gets logged out.
        /// </exception>
        public Stream GetContents(int maxLogFormatVersion)
        {
            if (maxLogFormatVersion < 1)
            {
                throw new ArgumentOutOfRangeException("maxLogFormatVersion");
            }
            return Auditing.GetLogContents(Name, maxLogFormatVersion, session);
        }

        private void FromXml(XmlReader reader)
        {
            Name = reader.GetAttribute("name");
            // Reads until the closing cr:auditlog element; unknown elements are skipped and
            // missing ones keep their default values.
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "auditlog" &&
                    reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                {
                    return;
                }
                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                {
                    if (reader.LocalName == "startdate")
                    {
                        startTimestamp_ = DateTime.Parse(reader.ReadString(), CultureInfo.InvariantCulture,
                                                         DateTimeStyles.AdjustToUniversal);
                    }
                    else if (reader.LocalName == "enddate")
                    {
                        endTimestamp_ = DateTime.Parse(reader.ReadString(), CultureInfo.InvariantCulture,
                                                       DateTimeStyles.AdjustToUniversal);
                    }
                    else if (reader.LocalName == "uuid")
                    {
                        Guid = new Guid(reader.ReadString());
                    }
                    else if (reader.LocalName == "size")
                    {
                        FileSize = XmlConvert.ToInt64(reader.ReadString());
                    }
                    else if (reader.LocalName == "firstauditevent")
                    {
                        FirstEventId = XmlConvert.ToInt64(reader.ReadString());
                    }
                    else if (reader.LocalName == "lastauditevent")
                    {
                        LastEventId = XmlConvert.ToInt64(reader.ReadString());
                    }
                    else if (reader.LocalName == "logversion")
                    {
                        Version = XmlConvert.ToInt32(reader.ReadString());
                    }
                    else if (reader.LocalName == "iscompressed")
                    {
                        string value = reader.ReadString();
                        // Only "F" or "0" mean false; any other value, even an empty string,
                        // counts as compressed.
                        IsCompressed = value != "F" && value != "0";
                    }
                }
                // ReadString already moved past text, so this Read may skip the next node.
                reader.Read();
            }
        }
    }
}
