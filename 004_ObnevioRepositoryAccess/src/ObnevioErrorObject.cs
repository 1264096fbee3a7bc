namespace Obnevio.RepositoryAccess
{
    using System;

    using Obnevio.HttpClient;

    /// <summary>
    /// Encapsulates exceptions that occur in the repository.
    /// </summary>
    public abstract class ObnevioErrorObject : MarshalByRefObject
    {
        /// <summary>
        /// The session is marked non-serialized, so it is not carried along if the object is
        /// serialized.
        /// </summary>
        [NonSerialized]
        internal Session mySession;

        private string objectName;
        private ObnevioRepositoryException exception;

        /// <summary>
        /// Initializes a new ObnevioErrorObject instance.
        /// </summary>
        /// <param name="objName">The name of the object that generated the error.</param>
        /// <param name="e">The exception that occured.</param>
        /// <param name="session">The session associated with the error.</param>
        protected ObnevioErrorObject(string objName, ObnevioRepositoryException e, Session session)
        {
            objectName = objName;
            exception = e;
            mySession = session;
        }


        /// <summary>
        /// Returns the name of the repository object that raised the exception.
        /// </summary>
        public string ObjectName { get { return objectName; } }


        /// <summary>
        /// Returns the error code of this ObnevioRepositoryException.
        /// </summary>
        public int ErrorCode { get { return exception == null ? 0 : exception.ErrorCode; } }


        /// <summary>
        /// Returns the message of this ObnevioRepositoryException.
        /// </summary>
        public string Message
        {
            get
            {
                // A wrapped exception's own message takes priority over the resource lookup.
                if (exception != null)
                {
                    return exception.Message;
                }
                else
                {
                    // Load the Obnevio exception from the external resource.
                    return ErrorCode == 0 ? "" : ObnevioResource.LookupObnevioErrorMessage(ErrorCode);
                }
            }
        }


        /// <summary>
        /// Returns the Obnevio exception.
        /// </summary>
        public ObnevioRepositoryException InnerException { get { return exception; } }
    }
}
