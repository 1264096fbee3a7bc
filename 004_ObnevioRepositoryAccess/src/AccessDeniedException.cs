using System;
using System.Runtime.Serialization;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents an error that occurred when a user did not have
    /// sufficient rights to perform some operation.
    /// </summary>
    [Serializable]
    public class AccessDeniedException : ObnevioRepositoryException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="T:AccessDeniedException" />
        /// class.
        /// </summary>
        public AccessDeniedException()
        {
            // This space intentionally left blank.
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:AccessDeniedException" />
        /// class with the specified Obnevio error code.
        /// </summary>
        /// <param name="errorCode">
        /// The HRESULT of the application exception.
        /// </param>
        public AccessDeniedException(int errorCode)
            : base(errorCode)
        {
            // This space intentionally left blank.
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:AccessDeniedException" />
        /// class with the specified message.
        /// </summary>
        /// <param name="message">
        /// The message describing the error condition.
        /// </param>
        public AccessDeniedException(string message)
            : base(message)
        {
            // This space intentionally left blank.
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:AccessDeniedException" />
        /// class with the specified underlying exception and Obnevio error
        /// code.
        /// </summary>
        /// <param name="errorCode">
        /// The HRESULT of the application exception.
        /// </param>
        /// <param name="message">
        /// The message describing the error condition.
        /// </param>
        public AccessDeniedException(int errorCode, string message)
            : base(errorCode, message)
        {
            // This space intentionally left blank.
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:AccessDeniedException" />
        /// class with the underlying exception.
        /// </summary>
        /// <param name="message">
        /// The message describing the error condition.
        /// </param>
        /// <param name="innerException">
        /// The inner exception.
        /// </param>
        public AccessDeniedException(string message, Exception innerException)
            : base(message, innerException)
        {
            // This space intentionally left blank.
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:AccessDeniedException" />
        /// class with serialized data.
        /// </summary>
        /// <param name="info">
        /// The information needed to determine the inner exception.
        /// </param>
        /// <param name="context">
        /// Information that uniquely identifies the serialized
        /// </param>
        protected AccessDeniedException(
            SerializationInfo info,
            StreamingContext context)
        : base(info, context)
        {
            // This space intentionally left blank.
        }
    }
}
