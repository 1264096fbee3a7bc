using System;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Specifies a failure while importing or exporting a briefcase.
    /// </summary>
    [Serializable]
    public class BriefcaseException : ObnevioRepositoryException
    {
        /// <summary>
        /// Initializes a new instance of the BriefcaseException class with a specified
        /// error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public BriefcaseException(string message) : base(message) { }
    }
}
