using System;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Specifies a Server APIs cannot recognize the given data as properly formatted.
    /// </summary>
    [Serializable]
    public class MalformedDataException : ObnevioRepositoryException
    {
        /// <summary>
        /// Initializes a new instance of the MalformedDataException class.
        /// </summary>
        public MalformedDataException() : base() { }

        /// <summary>
        /// Initializes a new instance of the MalformedDataException class with a specified
        /// error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public MalformedDataException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the MalformedDataException class with a specified
        /// error message and a reference to the inner exception that is the cause of
        /// this exception.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current
        /// exception. If the innerException parameter is not a null reference
        /// (Nothing in Visual Basic), the current exception is raised in a catch
        /// block that handles the inner exception. </param>
        public MalformedDataException(string message, Exception innerException) :
            base(message, innerException) { }

        /// <summary>
        /// Initializes a new instance of the MalformedDataException class with serialized data.
        /// </summary>
        /// <param name="info">The System.Runtime.Serialization.SerializationInfo that
        /// holds the serialized object data about the exception being thrown. </param>
        /// <param name="context">The System.Runtime.Serialization.StreamingContext
        /// that contains contextual information about the source or destination.</param>
        protected MalformedDataException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
