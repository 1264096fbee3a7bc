using System;
using System.Security.AccessControl;

namespace Obnevio.RepositoryAccess.Audit
{
    /// <summary>
    /// Plain holder for the fields read from an audit log file header; nothing here checks Magic,
    /// Version or HeaderSize.
    /// </summary>
    public class AuditLogHeader
    {
        /// <summary>
        /// An integer containing the magic number for the Audit Log file
        /// </summary>
        public int Magic
        {
            get;
            set;
        }

        /// <summary>
        /// An integer containing the version of the Audit Log file
        /// </summary>
        public int Version
        {
            get;
            set;
        }

        /// <summary>
        /// A System.Guid containing the unique identifier that identifies this log
        /// </summary>
        public Guid LogGuid
        {
            get;
            set;
        }

        /// <summary>
        /// An integer containing the size of this header in bytes
        /// </summary>
        public int HeaderSize
        {
            // Recorded from the file; changing it does not alter how much of the file was read.
            get;
            set;
        }
         
        /// <summary>
        /// A system.DateTime value containing the timestamp of the first event in this logs
        /// </summary>
        public DateTime StartTime
        {
            get;
            set;
        }

        /// <summary>
        /// A system.Guid containing the RepositoryGuid the source repository
        /// </summary>
        public Guid RepositoryGuid
        {
            get;
            set;
        }

        /// <summary>
        /// A string containing the name of the Repository
        /// </summary>
        public string RepositoryName
        {
            get;
            set;
        }

        /// <summary>
        /// A reserved value
        /// </summary>
        public byte Reserved
        {
            get;
            set;
        }

        /// <summary>
        /// Undocumented byte carried through as read, with no meaning assigned in this class.
        /// </summary>
        public byte Flags
        {
            get;
            set;
        }

        /// <summary>
        /// Identifier of the first event in the log, comparable with AuditRecordHeader.EventId.
        /// </summary>
        public long FirstEventId
        {
            get;
            set;
        }

        public AuditLogHeader()
        {
        }
    }
}
