/*
 * Exception type for constraint violations reported by the repository, adding nothing to its base:
 * each constructor passes its code, message or inner exception straight through, and the protected
 * one lets the runtime rebuild the exception during deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public class ConstraintViolationException : ObnevioRepositoryException
    {
        public ConstraintViolationException()
        {
        }

        public ConstraintViolationException(int code)
            : base(code)
        {
        }

        public ConstraintViolationException(string message)
            : base(message)
        {
        }

        public ConstraintViolationException(int errorCode, string message)
            : base(errorCode, message)
        {
        }

        public ConstraintViolationException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected ConstraintViolationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
