using System;
using System.IO;
using System.Text;
using System.Security;
using System.Diagnostics.CodeAnalysis;
using Obnevio.RepositoryAccess.Properties;
using Obnevio.RepositoryAccess.Common;
using System.IO.Compression;

namespace Obnevio.RepositoryAccess.Audit
{
    //-----------------------------------------------------------------------
    /// <summary>
    /// A Stream-based object which is used to read the audit log.
    /// </summary>
    //-----------------------------------------------------------------------
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    public sealed class AuditRecordReader : IDisposable
    {
        //-----------------------------------------------------------------------
        public const int AUDIT_LOG_VERSION = 1;
        /// <summary>
        /// Version 2 logs may be deflate-compressed after the header, and only when the compressed
        /// flag bit is set in Flags. Version 1 logs are always read as they lie on disk.
        /// </summary>
        public const int AUDIT_LOG_COMPRESSIBLE_VERSION = 2;
        public const byte AUDIT_LOG_COMPRESSED_FLAG = 0x80;

        public const int AUDIT_LOG_MAGIC = 0x3FA57C11;
        /// <summary>
        /// Used both as the FileStream buffer size and as the copy buffer size when inflating a
        /// compressed log.
        /// </summary>
        private const int CHUNK_SIZE = 32 * 1024;
        private const byte AUDIT_LOG_TRAIL_MARKER = 0xff;
        /// <summary>
        /// A record may be preceded by this marker. After damage, the reader scans forward byte by
        /// byte until it finds it. The marker is compared as characters decoded from UTF-8, so its
        /// length in bytes and in chars must stay equal.
        /// </summary>
        private static readonly char[] RECOVERY_MARK = ("Q<]v;Ya-K|7=gR@n!U:l9h^0" + "iz~P)k*N").ToCharArray();

        /// <summary>
        /// Counts the markers consumed by ReadAuditEvent since the last Open. Open resets it to
        /// zero.
        /// </summary>
        private int markersFound;
        /// <summary>
        /// True while ReadNextValidAuditEvent is scanning. A failure inside that scan stores its
        /// restart position in recoveryRestart instead of starting a nested scan.
        /// </summary>
        private bool recovering;
        private long recoveryRestart = -1;
        private BinaryReader logReader;
        /// <summary>
        /// Set only for compressed logs. Close and a failed Open delete this file if it still
        /// exists.
        /// </summary>
        private string tempFilename;
        //-----------------------------------------------------------------------
        //-----------------------------------------------------------------------
        /// <summary>
        /// Initializes a new instance of the <see cref="AuditRecordReader"/> class.
        /// </summary>
        //-----------------------------------------------------------------------
        public AuditRecordReader()
        {
        }
        //-----------------------------------------------------------------------
        /// <summary>
        /// Initializes a new instance of the <see cref="AuditRecordReader"/> class.
        /// </summary>
        /// <param name="path"> A string description of the audit log file to open.</param>
        //-----------------------------------------------------------------------
        public AuditRecordReader(string path)
        {
            // Throws as Open does, so a failed constructor leaves nothing open.
            Open(path);
        }
        //-----------------------------------------------------------------------
        /// <summary>
        /// Gets a Boolean which indicates whether the audit log file is opened.
        /// </summary>
        /// <value>
        /// <c>true</c> if the audit log file is opened; otherwise, <c>false</c>.
        /// </value>
        //-----------------------------------------------------------------------
        public bool IsOpen
        {
            get { return logReader != null; }
        }
        //-----------------------------------------------------------------------
        /// <summary>
        /// Gets a <see cref="Int64"/> which contains the current position in the
        /// audit log.
        /// </summary>
        /// <value>The current position in the audit log.</value>
        //-----------------------------------------------------------------------
        public Int64 CurrentPosition
        {
            get; private set;
        }
        //-----------------------------------------------------------------------
        /// <summary>
        /// Gets the length of the audit log.
        /// </summary>
        /// <value>The length of the audit log.</value>
        //-----------------------------------------------------------------------
        public Int64 AuditLogLength
        {
            get; private set;
        }
        private AuditLogHeader logHeader;
        /// <summary>
        /// Points just past the variable-length header for plain logs. For inflated logs it is 0,
        /// because the inflated copy holds only the records.
        /// </summary>
        private long firstRecordPosition;
        //-----------------------------------------------------------------------
        /// <summary>
        /// Gets the <see cref="AuditLogHeader"/> for the open audit log. 
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// An <b>InvalidOperationException</b> is thrown if the file has not been opened.</exception>
        /// <value>The <see cref="AuditLogHeader"/> object.</value>
        //-----------------------------------------------------------------------
        public AuditLogHeader AuditLogHeader
        {
            get
            {
                if (!this.IsOpen)
                {
                    throw new InvalidOperationException("The AuditRecordReader instance is not open.");
                }
                return logHeader;
            }
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Opens the audit log to the start of the first <see cref="AuditRecordHeader"/>
        /// in preparation for reading.
        /// </summary>
        /// <param name="path"> A string description of the audit log file to open.</param>
        /// <exception cref="ArgumentNullException">
        /// The path is <see langword="null"/>.</exception>
        /// <exception cref="InvalidOperationException">
        /// This instance is already open.</exception>
        //-----------------------------------------------------------------------
        public void Open(string path)
        {
            //-------------------------------------------------------------------
            if (IsOpen)
            {
                throw new InvalidOperationException(Resources.EIC_STREAM_ALREADY_OPEN);
            }
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            FileStream auditStream = null;
            FileStream memoryStream = null;
            markersFound = 0;
            bool opened = false;
            try
            {
                // FileShare.ReadWrite lets the log be read while another process still has it open
                // for writing.
                auditStream = new System.IO.FileStream(path,
                                                       FileMode.Open, FileAccess.Read,
                                                       FileShare.ReadWrite, CHUNK_SIZE);

                AuditLogLength = auditStream.Length;
                CurrentPosition = 0;
                logReader = new BinaryReader(auditStream);
                logReader.BaseStream.Position = 0;

                logHeader = new AuditLogHeader();
                // The header is read field by field in file order. Reordering these reads breaks
                // parsing.
                logHeader.Magic = logReader.ReadInt32();
                if (logHeader.Magic != AUDIT_LOG_MAGIC)
                {
                    throw new IOException("The audit log format is not recognized.");
                }
                logHeader.Version = logReader.ReadInt32();
                if (logHeader.Version != AUDIT_LOG_VERSION && logHeader.Version != AUDIT_LOG_COMPRESSIBLE_VERSION)
                {
                    throw new IOException("The audit log format is not a supported version.");
                }
                // HeaderSize is recorded but not used for positioning. The first record position
                // comes from the bytes actually consumed.
                logHeader.HeaderSize = logReader.ReadUInt16();

                byte[] guidBytes = logReader.ReadBytes(16);
                logHeader.LogGuid = new Guid(guidBytes);
                logHeader.FirstEventId = logReader.ReadInt64();
                logHeader.StartTime = DateTime.FromFileTimeUtc(logReader.ReadInt64());
                logHeader.RepositoryGuid = new Guid(logReader.ReadBytes(16));
                logHeader.Reserved = logReader.ReadByte();
                logHeader.Flags = logReader.ReadByte();
                // The repository name length is one byte in bytes, not chars. It holds at most 255
                // bytes of UTF-16, which is 127 whole characters.
                int nameLen = logReader.ReadByte();
                Byte[] nameBytes = logReader.ReadBytes(nameLen);
                Decoder decode = Encoding.Unicode.GetDecoder();
                char[] nameChars = new char[decode.GetCharCount(nameBytes, 0, nameLen)];
                decode.GetChars(nameBytes, 0, nameLen, nameChars, 0);
                logHeader.RepositoryName = new string(nameChars);

                // For plain logs, records start right after the name. This is overwritten below
                // when the body is compressed.
                firstRecordPosition = CurrentPosition = logReader.BaseStream.Position;

                // Only the part after the header is compressed. It is inflated into a temporary
                // file, and all later reads go through that file.
                if (logHeader.Version == AUDIT_LOG_COMPRESSIBLE_VERSION &&
                   (logHeader.Flags & AUDIT_LOG_COMPRESSED_FLAG) == AUDIT_LOG_COMPRESSED_FLAG)
                {
                    // The temp file sits next to the log. Opening two compressed logs at the same
                    // path at once would collide on this name.
                    string memoryPath = path + ".tmp";
                    this.tempFilename = memoryPath;
                    // jump two bytes for Zlib header
                    auditStream.Position += 2;
                    // use a file as buffer
                    memoryStream = new FileStream(memoryPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, CHUNK_SIZE, FileOptions.DeleteOnClose);

                    // DeflateStream does not parse a zlib header, hence the two-byte skip above.
                    // Passing false for leaveOpen closes auditStream when this block ends.
                    using (System.IO.Compression.DeflateStream zipStream = new System.IO.Compression.DeflateStream(auditStream, CompressionMode.Decompress, false))
                    {
                        byte[] workBuffer = new byte[CHUNK_SIZE];
                        int read;
                        while ((read = zipStream.Read(workBuffer, 0, CHUNK_SIZE)) != 0)
                        {
                            memoryStream.Write(workBuffer, 0, read);
                        }
                    }

                    // we are done with the original automatically close it
                    logReader.Close();
                    logReader = null;

                    // Positions now refer to the inflated buffer, not the file on disk, so
                    // CurrentPosition, length and first record position all restart at 0.
                    CurrentPosition = memoryStream.Position = 0;
                    AuditLogLength = memoryStream.Length;
                    firstRecordPosition = 0;

                    logReader = new BinaryReader(memoryStream);
                }
                // Any exception before this line leaves the instance closed, with the temp file
                // removed in the finally block.
                opened = true;
            }
            finally
            {
                if (!opened)
                {
                    // Closing logReader also closes whichever stream it wraps, so auditStream is
                    // closed directly only if the reader was never created.
                    if (this.logReader != null)
                        this.logReader.Close();
                    else if (auditStream != null)
                        auditStream.Close();

                    this.logReader = null;

                    if (memoryStream != null)
                        memoryStream.Close();

                    if (this.tempFilename != null && File.Exists(this.tempFilename))
                    {
                        File.Delete(this.tempFilename);
                    }
                }
            }
        }
        //-----------------------------------------------------------------------
        /// <summary>
        /// Reads the <see cref="AuditRecordHeader"/> object for the audit record
        /// for the current position.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// This instance is not open.</exception>
        /// <returns>The packed byte array for the audit record.</returns>
        //-----------------------------------------------------------------------
        public byte[] ReadAuditEvent(out AuditRecordHeader recordHeader)
        {
            //-------------------------------------------------------------------
            recordHeader = null;
            if (!IsOpen)
            {
                throw new InvalidOperationException(Resources.EIC_STREAM_NOT_OPEN);
            }

            // This is the record start used when a parse fails. Recovery rescans from here.
            CurrentPosition = logReader.BaseStream.Position;

            if (CurrentPosition >= AuditLogLength)
            {
                return null;
            }

            try
            {
                // Find the mark in case this record has a prior recovery spot
                bool found = true;
                // Consumes any run of consecutive recovery markers before the record. If the bytes
                // are not a marker, the position is rewound so they are read as the record.
                while ((logReader.BaseStream.Position + RECOVERY_MARK.Length <= AuditLogLength) && found != false)
                {
                    found = false;
                    Byte[] seqBytes = logReader.ReadBytes(RECOVERY_MARK.Length);
                    // A fresh decoder is made for each check, so no partial UTF-8 state carries
                    // over from earlier bytes.
                    Decoder markDecode = Encoding.UTF8.GetDecoder();
                    char[] seqChars = new char[markDecode.GetCharCount(seqBytes, 0, RECOVERY_MARK.Length)];
                    markDecode.GetChars(seqBytes, 0, RECOVERY_MARK.Length, seqChars, 0);

                    if (IsRecoveryMark(seqChars))
                    {
                        found = true;
                        markersFound++;
                        // A marker that ends exactly at the end of the log means there are no
                        // further records.
                        if (logReader.BaseStream.Position == AuditLogLength)
                            return null;
                    }
                    else
                    {
                        logReader.BaseStream.Position -= RECOVERY_MARK.Length;
                    }
                }

                // 0xFF ends the log. A type of 0 is treated as damage and triggers a forward scan
                // for the next marker.
                byte eventType = logReader.ReadByte();
                if (eventType == AUDIT_LOG_TRAIL_MARKER)
                {
                    return null;
                }
                else if (eventType == 0)
                {
                    return ReadNextValidAuditEvent(CurrentPosition, out recordHeader);
                }

                recordHeader = new AuditRecordHeader();

                recordHeader.EventType = (AuditEventType)eventType;
                recordHeader.EventId = logReader.ReadInt64();
                byte flags = logReader.ReadByte();
                // Bit 0 set means failure. A clear bit means success.
                recordHeader.IsSuccess = (flags & 0x01) == 0;
                try
                {
                    // FromFileTimeUtc throws on negative or out-of-range values. Such a value
                    // marks the record as corrupt.
                    recordHeader.EventTime = DateTime.FromFileTimeUtc(logReader.ReadInt64());
                }
                catch (ArgumentOutOfRangeException)
                {
                    return ReadNextValidAuditEvent(CurrentPosition, out recordHeader);
                }
                recordHeader.ErrorCode = logReader.ReadInt32();
                recordHeader.SessionId = logReader.ReadInt32();

                // Client name is ASCII, so the byte count equals the char count.
                int len = logReader.ReadUInt16();
                Byte[] inBytes = logReader.ReadBytes(len);
                Decoder decode = Encoding.ASCII.GetDecoder();
                char[] inChars = new char[len];
                decode.GetChars(inBytes, 0, len, inChars, 0);
                recordHeader.ClientName = new string(inChars);

                len = logReader.ReadUInt16();
                Byte[] clientBytes = logReader.ReadBytes(len);
                Decoder decode2 = Encoding.Unicode.GetDecoder();
                char[] clientChars = new char[decode2.GetCharCount(clientBytes, 0, len)];
                decode2.GetChars(clientBytes, 0, len, clientChars, 0);
                recordHeader.ApplicationName = new string(clientChars);

                len = logReader.ReadUInt16();

                // Account names longer than 1024 bytes, and SIDs longer than 128 bytes, are
                // treated as signs of damage rather than read.
                if (len > 1024)
                {
                    return ReadNextValidAuditEvent(CurrentPosition, out recordHeader);
                }

                Byte[] accountBytes = logReader.ReadBytes(len);
                char[] accountChars = new char[decode2.GetCharCount(accountBytes, 0, len)];
                decode2.GetChars(accountBytes, 0, len, accountChars, 0);
                recordHeader.UserName = new string(accountChars);

                int sidLen = logReader.ReadByte();
                if (sidLen > 128)
                {
                    return ReadNextValidAuditEvent(CurrentPosition, out recordHeader);
                }

                recordHeader.RawSid = logReader.ReadBytes(sidLen);

                byte[] eventBytes;
                int eventLen = logReader.ReadUInt16();
                eventBytes = logReader.ReadBytes(eventLen);
                // A trailing two-byte length follows the payload. MovePrevious reads it to step
                // backward.
                logReader.ReadUInt16();
                return eventBytes;
            }
            catch (Exception)
            {
                // Any read failure, including end of stream, falls back to scanning forward from
                // the record start.
                return ReadNextValidAuditEvent(CurrentPosition, out recordHeader);
            }
        }

        /// <summary>
        /// Scans forward one byte at a time from pos for the recovery marker, then parses the
        /// record after it. Returns null when no marker remains before the end.
        /// </summary>
        private byte[] ReadNextValidAuditEvent(long pos, out AuditRecordHeader recordHeader)
        {
            recordHeader = null;
            if (recovering)
            {
                // A failure inside the outer scan hands its restart position back to it.
                recoveryRestart = pos;
                return null;
            }

            recovering = true;
            try
            {
                recoveryRestart = pos;
                while (recoveryRestart >= 0)
                {
                    CurrentPosition = logReader.BaseStream.Position = recoveryRestart;
                    recoveryRestart = -1;

                    // look for next valid audit event
                    Decoder decode = Encoding.UTF8.GetDecoder();

                    while (CurrentPosition + RECOVERY_MARK.Length <= AuditLogLength)
                    {
                        byte[] seqBytes = logReader.ReadBytes(RECOVERY_MARK.Length);
                        char[] seqChars = new char[decode.GetCharCount(seqBytes, 0, RECOVERY_MARK.Length)];
                        decode.GetChars(seqBytes, 0, RECOVERY_MARK.Length, seqChars, 0);
                        if (IsRecoveryMark(seqChars))
                        {
                            // A failure while parsing this record sets recoveryRestart, and the
                            // scan starts again from the new record start in this loop.
                            byte[] result = ReadAuditEvent(out recordHeader);
                            if (recoveryRestart < 0)
                                return result;
                            break;
                        }
                        else
                        {
                            // Steps forward one byte from the last scan start, not from the position after
                            // the bytes just read.
                            CurrentPosition = logReader.BaseStream.Position = CurrentPosition + 1;
                        }
                    }
                }
                return null;
            }
            finally
            {
                recovering = false;
                recoveryRestart = -1;
            }
        }

        /// <summary>
        /// Compares element by element. A decoded sequence of a different length never matches.
        /// </summary>
        private static bool IsRecoveryMark(char[] seqChars)
        {
            if (seqChars.Length != RECOVERY_MARK.Length)
            {
                return false;
            }

            for (int i = 0; i < seqChars.Length; i++)
            {
                if (seqChars[i] != RECOVERY_MARK[i])
                {
                    return false;
                }
            }

            return true;
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Resets the current position in the audit log to the position of the first 
        /// audit record.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// This instance is not open.</exception>
        //-----------------------------------------------------------------------
        public void Reset()
        {
            if (!this.IsOpen)
            {
                throw new InvalidOperationException(Resources.EIC_STREAM_NOT_OPEN);
            }

            // Does not reset markersFound.
            CurrentPosition = logReader.BaseStream.Position = firstRecordPosition;
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Reads the next <see cref="AuditRecordHeader"/> from the open audit log file by
        /// advancing the current position, without reading the record payload.
        /// </summary>
        /// <remarks>
        /// <para>This method is intended to advance through the audit log file quickly
        /// without reading the complete packed information that has been stored in the log.
        /// For example, this method reads each audit record but does not process the
        /// read data, which can then be obtained using a call to the <b>ReadAuditEvent</b>
        /// method.</para> 
        /// <para>When <b>MoveNext</b> is called directly following <b>ReadAuditEvent</b>,
        /// the current position will be advanced to the record following the most recently
        /// read record. If this method is called for an empty audit log, MoveNext will return
        /// <see langword="false"/>.</para></remarks>
        /// <exception cref="InvalidOperationException">
        /// This instance is not yet open.</exception>
        /// <returns>
        /// <para><see langword="true"/> if there is another record in the audit log
        /// to read. If the audit log is empty, this method returns <see langword="false"/>.
        /// This method will also return <see langword="false"/> if the current position
        /// moves past the end of the file.</para></returns>
        //-----------------------------------------------------------------------
        public bool MoveNext()
        {
            //-------------------------------------------------------------------
            if (!IsOpen)
            {
                throw new InvalidOperationException(Resources.EIC_STREAM_NOT_OPEN);
            }

            if (logReader.BaseStream.Position >= logReader.BaseStream.Length)
            {
                return false;
            }

            // Skips the fixed fields of a record without decoding them. Each check refuses a skip
            // that would reach or pass the end, so a record ending exactly at the end makes this
            // return false.
            int checkAmount = 28;
            if ((logReader.BaseStream.Position + checkAmount) >= logReader.BaseStream.Length)
                return false;

            // These offsets and widths must match the record layout that ReadAuditEvent parses.
            // Changing one without the other makes the two walk the log differently.
            logReader.BaseStream.Position += 26;
            int clientLen = logReader.ReadUInt16();
            checkAmount = clientLen + 2;
            if ((logReader.BaseStream.Position + checkAmount) >= logReader.BaseStream.Length)
                return false;

            logReader.BaseStream.Position += clientLen;
            int applicationLen = logReader.ReadUInt16();
            checkAmount = applicationLen + 2;
            if ((logReader.BaseStream.Position + checkAmount) >= logReader.BaseStream.Length)
                return false;

            logReader.BaseStream.Position += applicationLen;
            int accountLen = logReader.ReadUInt16();
            checkAmount = accountLen + 1;
            if ((logReader.BaseStream.Position + checkAmount) >= logReader.BaseStream.Length)
                return false;

            logReader.BaseStream.Position += accountLen;
            int sidLen = logReader.ReadByte();
            checkAmount = sidLen + 2;
            if ((logReader.BaseStream.Position + checkAmount) >= logReader.BaseStream.Length)
                return false;

            logReader.BaseStream.Position += sidLen;
            int eventLen = logReader.ReadUInt16();
            checkAmount = eventLen + 2;
            if ((logReader.BaseStream.Position + checkAmount) >= logReader.BaseStream.Length)
                return false;

            // Skips the payload plus its trailing two-byte length.
            logReader.BaseStream.Position += checkAmount;

            this.CurrentPosition = logReader.BaseStream.Position;
            return this.CurrentPosition < AuditLogLength;
        }


        //-----------------------------------------------------------------------
        /// <summary>
        /// Reads the previous <see cref="AuditRecordHeader"/> from the open audit log by
        /// decrementing the current position, without reading the record payload.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// This instance is not yet open.</exception>
        /// <returns>
        /// <para><see langword="true"/> if there is one more record preceding the 
        /// current position in the audit log to read. This method will return 
		/// <see langword="false"/> if the current position moves past the beginning of the 
		/// file.</para></returns>
        //-----------------------------------------------------------------------
        public bool MovePrevious()
        {
            //-------------------------------------------------------------------
            if (!IsOpen)
            {
                throw new InvalidOperationException(Resources.EIC_STREAM_NOT_OPEN);
            }

            // Steps back using the trailing length of the previous record. Here the length is
            // subtracted on its own, without the trailer or header bytes.
            if (logReader.BaseStream.Position == firstRecordPosition)
            {
                return false;
            }

            logReader.BaseStream.Position -= 2;
            UInt16 eventLength = logReader.ReadUInt16();

            // Only stops on a negative position. A result between 0 and firstRecordPosition makes
            // this return false after moving.
            if (logReader.BaseStream.Position - eventLength < 0)
            {
                return false;
            }

            logReader.BaseStream.Position -= eventLength;

            CurrentPosition = logReader.BaseStream.Position;
            return CurrentPosition >= firstRecordPosition;
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Closes the audit log file.
        /// </summary>
        //-----------------------------------------------------------------------
        public void Close()
        {
            //-------------------------------------------------------------------
            if (IsOpen)
            {
                logReader.Close();
                logReader = null;
                // Deletes the inflated buffer if DeleteOnClose did not already remove it.
                if (this.tempFilename != null && File.Exists(this.tempFilename))
                {
                    File.Delete(this.tempFilename);
                }

                this.tempFilename = null;
            }
        }

        //-----------------------------------------------------------------------
        //-----------------------------------------------------------------------
        void IDisposable.Dispose()
        {
            this.Close();
        }
    }
}
