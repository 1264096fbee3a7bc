using System;

namespace Obnevio.TextProviderClient.Net35
{
    /// <summary>
    /// this class is the recover the time stack of inner exceptions
    /// </summary>
    public class TPCExceptionFactory
    {
        /// <summary>
        /// Creates a new exception instance that is similar to the given exception instance but has a full stack trace
        /// </summary>
        /// <param name="exception">the exception to recover the stack trace</param>
        /// <returns>the exception with a full stack trace</returns>
        public static Exception ExceptionWarpper(Exception exception)
        {
            if (exception is TPCException)
            {
                // These two types have no constructor taking only an Exception, so they are built
                // directly and their Error is copied.
                if (exception is TPCPipeOperationException)
                {
                    return new TPCPipeOperationException(((TPCPipeOperationException)exception).Error, exception);
                }
                else if (exception is TPCCreatFailedException)
                {
                    return new TPCCreatFailedException(((TPCCreatFailedException)exception).Error, exception);
                }
                // Other TPC types are built through a constructor taking only the inner exception.
                // The original, with its stack trace, becomes InnerException.
                return Activator.CreateInstance(exception.GetType(), new object[] { exception }) as Exception;
            }

            // Any other type needs a public constructor taking a message and an inner exception;
            // without one, Activator throws MissingMethodException.
            return Activator.CreateInstance(exception.GetType(), new object[] { exception.Message, exception }) as Exception;
        }
    }
}
