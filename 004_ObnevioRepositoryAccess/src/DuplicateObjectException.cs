using System;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Thrown when creation of a repository object is attempted with the same values as an existing object.
    /// </summary>
    [Serializable]
    public class DuplicateObjectException : ObnevioRepositoryException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DuplicateObjectException"/> class.
        /// </summary>
        public DuplicateObjectException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="DuplicateObjectException"/> class with an HRESULT.
        /// </summary>
        /// <param name="errorCode">The error code (HRESULT) for what kind of error occurred.</param>
        public DuplicateObjectException(Int32 errorCode) : base(errorCode) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="DuplicateObjectException"/> class with an HRESULT and a user specified message.
        /// </summary>
        /// <param name="errorCode">The error code (HRESULT) for what kind of error occurred.</param>
        /// <param name="message">A message about the exception.</param>
        public DuplicateObjectException(Int32 errorCode, String message) : base(errorCode, message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="DuplicateObjectException"/> class with a user specified message.
        /// </summary>
        /// <param name="message">A message about the exception.</param>
        public DuplicateObjectException(String message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="DuplicateObjectException"/> class with a user specified message and a inner exception.
        /// </summary>
        /// <param name="message">A message about the exception.</param>
        /// <param name="inner">The inner exception.</param>
        public DuplicateObjectException(String message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="DuplicateObjectException"/> class with serialized data.
        /// </summary>
        /// <param name="info">The <see cref="System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        protected DuplicateObjectException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
