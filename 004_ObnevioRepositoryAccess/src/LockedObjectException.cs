/*
 * Defines the exception for lock-related repository errors. It adds no members, so callers can
 * catch it apart from other ObnevioRepositoryException errors while it keeps the same error code
 * and message.
 */
using System;
using System.Runtime.Serialization;

using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Describes an error arising from a lock-based operation.
    /// </summary>
    [Serializable]
    public class LockedObjectException : ObnevioRepositoryException
    {
        /// <summary>
        /// Each constructor forwards to the matching ObnevioRepositoryException constructor.
        /// </summary>
        public LockedObjectException() : base()
        {
        }

        public LockedObjectException(int errorCode)
            : base(errorCode)
        {
        }

        public LockedObjectException(string message) : base(message)
        {
        }

        public LockedObjectException(int errorCode, string message)
            : base(errorCode, message)
        {
        }

        public LockedObjectException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Required with [Serializable] so the runtime can rebuild the exception from serialized
        /// data; it passes everything to the base class.
        /// </summary>
        protected LockedObjectException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
