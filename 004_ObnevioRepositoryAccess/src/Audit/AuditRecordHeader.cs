using System;

namespace Obnevio.RepositoryAccess.Audit
{
    /// <summary>
    /// Plain holder for the fixed fields in front of each audit record; all members are settable
    /// and unchecked.
    /// </summary>
    public class AuditRecordHeader
    {
        /// <summary>
        /// An AuditEventType value specifying the event type
        /// </summary>
        public AuditEventType EventType
        {
            get;
            set;
        }

        /// <summary>
        /// Paired with AuditLogHeader.FirstEventId when locating a record within a log.
        /// </summary>
        public long EventId
        {
            get;
            set;
        }

        /// <summary>
        /// A boolean value indicating whether or not the event was successful
        /// </summary>
        public bool IsSuccess
        {
            get;
            set;
        }

        /// <summary>
        /// A System.DateTime containing the time of the event
        /// </summary>
        public DateTime EventTime
        {
            get;
            set;
        }

        /// <summary>
        /// An integer containing the ErrorCode if IsSuccess was set to false
        /// </summary>
        public int ErrorCode
        {
            // Meaningful only when IsSuccess is false; no value is enforced for successful events.
            get;
            set;
        }

        /// <summary>
        /// An integer specifying the Session ID
        /// </summary>
        public int SessionId
        {
            get;
            set;
        }

        /// <summary>
        /// The acting account's security identifier in raw byte form, alongside the readable
        /// UserName; may be null when unset.
        /// </summary>
        public byte[] RawSid
        {
            get;
            set;
        }

        /// <summary>
        /// A string containing the username that conducted the event
        /// </summary>
        public string UserName
        {
            get;
            set;
        }

        /// <summary>
        /// A string containing the hostname of the machine from which this action was taken
        /// </summary>
        public string ClientName
        {
            get;
            set;
        }

        /// <summary>
        /// A string containing the name of the application used to perform this event
        /// </summary>
        public string ApplicationName
        {
            get;
            set;
        }

        /// <summary>
        /// Default Constructor for an empty AuditRecord Header
        /// </summary>
        public AuditRecordHeader()
        {
        }
    }
}
