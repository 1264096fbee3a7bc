using System;
using System.Globalization;
using System.Security;
using System.Security.Permissions;
using System.Runtime.Serialization;
using Obnevio.RepositoryAccess.Properties;
using Obnevio.I18n;
using System.Collections.Generic;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Specifies a Repository Access .NET Framework API-related failure.
    /// </summary>
    [Serializable]
    public class ObnevioRepositoryException : Exception
    {
        /// <summary>
        /// The error message.
        /// </summary>
        protected string message_;

        /// <summary>
        /// The '|'-separated arguments passed into the error.
        /// </summary>
        private string errStrings;

        /// <summary>
        /// The error code.
        /// </summary>
        private int errorCode_;

        /// <summary>
        /// Return the command's errorCode, or zero if no error code exists.
        /// </summary>
        public virtual int ErrorCode
        {
            get
            {
                return errorCode_;
            }
            set
            {
                errorCode_ = value;
            }
        }

        /// <summary>
        /// Return the string of the specified message identifier.
        /// </summary>
        public override string Message
        {
            get
            {
                // A message set by a constructor wins over the base message.
                string baseMessage = message_ != null ? message_ : base.Message;

                // A nonzero code is appended; code 42 turns "Failed" into "Failed (42) " with
                // trailing space.
                if (errorCode_ != 0)
                {
                    baseMessage += String.Format(" ({0}) ", errorCode_, CultureInfo.InvariantCulture);
                }

                return baseMessage;
            }
        }

        /// <summary>
        /// Lookup an error message for an error code. Call this method if you want to look up an error message for a specific error code without throwing an exception.
        /// </summary>
        /// <param name="errorCode">Specifies the Obnevio error code to look up.</param>
        /// <returns>The text of the error message.</returns>
        public static string LookupObnevioErrorMessage(int errorCode)
        {
            return ObnevioResource.LookupObnevioErrorMessage(errorCode);
        }

        /// <summary>
        /// Initializes a new instance of the ObnevioRepositoryException class.
        /// </summary>
        public ObnevioRepositoryException() : base()
        { }

        /// <summary>
        /// Initializes a new instance of the  ObnevioRepositoryException class 
        /// with the specified Obnevio error code.
        /// </summary>
        /// <param name="errorCode">Obnevio error code</param>
        public ObnevioRepositoryException(int errorCode)
        {
            ErrorCode = errorCode;
            // The message comes from the code lookup, not from the base Exception.
            message_ = LookupObnevioErrorMessage(errorCode);
        }

        /// <summary>
        /// Initializes a new instance of the  ObnevioRepositoryException class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public ObnevioRepositoryException(string message) : base(message)
        {
            message_ = message;
        }

        /// <summary>
        /// Initializes a new instance of the  ObnevioRepositoryException class with a specified error message 
        /// and Obnevio error code.
        /// </summary>
        /// <param name="errorCode">Obnevio error code</param>
        /// <param name="message">The message that describes the error.</param>
        public ObnevioRepositoryException(int errorCode, string message)
            : base(message)
        {
            message_ = message;
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Initializes a new instance of the ObnevioRepositoryException class with a specified error message 
        /// and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. If the innerException parameter is not a
        /// null reference (Nothing in Visual Basic), the current exception is raised in a catch block that handles the inner exception. </param>
        public ObnevioRepositoryException(string message, Exception innerException)
            : base(message, innerException)
        {
            message_ = message;
        }

        /// <summary>
        /// Initializes a new instance of the ObnevioRepositoryException class with a Obnevio error code and  
        /// a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="errorCode">Obnevio error code</param>
        /// <param name="innerException">The exception that is the cause of the current exception. If the innerException parameter is not a
        /// null reference (Nothing in Visual Basic), the current exception is raised in a catch block that handles the inner exception. </param>
        public ObnevioRepositoryException(int errorCode, Exception innerException)
            : base("", innerException)
        {
            message_ = LookupObnevioErrorMessage(errorCode);
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Initializes a new instance of the ObnevioRepositoryException class with serialized data.
        /// </summary>
        /// <param name="info">The SerializationInfo that holds the serialized object data about the exception being thrown. </param>
        /// <param name="context">The StreamingContext that contains contextual information about the source or destination.</param>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        protected ObnevioRepositoryException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            // Reads the same keys GetObjectData writes; renaming either side breaks
            // deserialization.
            errorCode_ = (int)info.GetValue("ErrorCode", typeof(int));
            message_ = (string)(info.GetValue("ObnevioMessage", typeof(string)));
      }

        /// <summary>
        /// Sets the SerializationInfo with information about the exception.
        /// Demand SerializationFormatter permission to call this method.
        /// </summary>
        /// <param name="info">The SerializationInfo that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The StreamingContext that contains contextual information about the source or destination.</param>
        [SecurityCritical]
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter), SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("ErrorCode", this.ErrorCode);
            // Stores Message, which already includes the code suffix, so a round trip then appends
            // it a second time.
            info.AddValue("ObnevioMessage", this.Message);

            return;
        }

        /// <summary>
        /// The String to build up the Obnevio DOC API error message.
        /// </summary>
        internal string ErrorStrings
        {
            get { return errStrings; }
            set
            {
                // Without a message there is nothing to substitute, and errStrings is left unset.
                if (message_ == null)
                {
                    return;
                }

                string[] tokens = SplitErrorStrings(value);

                // Placeholders are 1-based: the first token fills "[1]", the second "[2]", and so
                // on.
                int indx = 1;
                foreach (string token in tokens)
                {
                    string replacetoken = String.Format("[{0}]", indx, CultureInfo.InvariantCulture);

                    message_ = message_.Replace(replacetoken, token);
                    ++indx;
                }

                errStrings = value;
            }
        }

        /// <summary>
        /// Split one long string with '|' seperated into serveral string depended on
        /// the parameter number for the DOC API error message.  Used to build
        /// the Obnevio DOC API error message.
        /// </summary>
        /// <param name="errorString">One long string with '|' used as seperater into several sub strings</param>
        /// <returns>The splitted result string array.</returns>
        /// <remarks>
        /// This function is used to split error strings passed from the APIs.
        /// </remarks>
        private string[] SplitErrorStrings(string errorString)
        {
            if (errorString == null)
            {
                return new string[0];
            }

            List<string> results = new List<string>(8);

            int first = 0; // The begining point of one result substring
            for (int current = 0; current <= errorString.Length; ++current)
            {
                // Splits on '|' not preceded by a backslash, then unescapes "\|"; "a\|b|c" gives
                // "a|b" and "c". Reaching the end closes the last token, so "" yields one empty
                // token.
                if (current == errorString.Length
                    || ((errorString[current] == '|') && (current == 0 || (errorString[current - 1] != '\\'))))
                {
                    string tempErrStr = errorString.Substring(first, current - first);
                    results.Add(tempErrStr.Replace("\\|", "|"));
                    first = current + 1; // skip the seperator.
                }
            }

            return results.ToArray();
        }// SplitErrorStrings
    }
}
