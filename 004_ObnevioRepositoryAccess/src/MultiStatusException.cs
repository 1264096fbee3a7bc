/*
 * Exception for a multistatus failure that carries a list of further errors alongside its own code
 * and message. When exactly one extra error is present, ErrorCode and Message report that error
 * instead of the base values. With more than one, Message joins the base message and every extra
 * message with newlines, while ErrorCode falls back to the base. The list is saved during
 * serialization under the ExtraErrors key.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Runtime.Serialization;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// An exception that occurs when a multistatus error occurs.
    /// </summary>
    [Serializable]
    public class MultiStatusException : ObnevioRepositoryException
    {
        /// <summary>
        /// Starts empty; the deserialization constructor replaces it with the stored list.
        /// </summary>
        private List<InnerExtraException> extraErrors = new List<InnerExtraException>(4);

        public MultiStatusException()
        {
        }

        public MultiStatusException(int errorCode)
            : base(errorCode)
        {
        }

        public MultiStatusException(string message)
            : base(message)
        {
        }

        public MultiStatusException(int errorCode, string message)
            : base(errorCode, message)
        {
        }

        public MultiStatusException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// For example, with one extra error of code 5, the getter returns 5 even after the setter
        /// has stored a different base code.
        /// </summary>
        public override int ErrorCode
        {
            get
            {
                if (extraErrors.Count == 1)
                {
                    return extraErrors[0].ErrorCode;
                }

                return base.ErrorCode;
            }
            set
            {
                base.ErrorCode = value;
            }
        }

        public override string Message
        {
            get
            {
                if (extraErrors.Count == 1)
                {
                    return extraErrors[0].Message;
                }

                // With no extra errors this yields only the base message; with two, it yields the
                // base message, a newline, the first message, a newline and the second.
                StringBuilder sb = new StringBuilder(32);
                sb.Append(base.Message);

                for (int i = 0; i < extraErrors.Count; i++)
                {
                    sb.Append("\n");
                    sb.Append(extraErrors[i].Message);
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Reads the list under the same key that GetObjectData writes.
        /// </summary>
        protected MultiStatusException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            if (info == null) throw new ArgumentNullException("info");
            extraErrors = (List<InnerExtraException>)info.GetValue("ExtraErrors", typeof(List<InnerExtraException>));
        }

        public int ExtraErrorCount
        {
            get { return extraErrors.Count; }
        }

        /// <summary>
        /// The index goes straight to the list, so an out-of-range value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public InnerExtraException GetExtraError(int index)
        {
            return extraErrors[index];
        }

        public void AddExtraError(InnerExtraException newExtraError)
        {
            if (newExtraError == null) throw new ArgumentNullException("newExtraError");
            extraErrors.Add(newExtraError);
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ExtraErrors", extraErrors);
        }

    }
}
