using System;

namespace Obnevio.TextProviderClient.Net35
{
    /// <summary>
    /// The base exception of all text provider client related exceptions.
    /// </summary>
    public class TPCException : System.Exception
    {
        /// <summary>
        /// These three strings are message texts only, with no exception type of their own, and are
        /// internal to this assembly. Subclasses without an Error property need a public
        /// constructor taking only an Exception, since TPCExceptionFactory builds them through
        /// reflection.
        /// </summary>
        internal const string TPCSourceFileNotExistMessage = "Source file not exist";
        internal const string TPCDestFileNotExistMessage = "Destination file not exist";
        internal const string TPCSourceAndDestEqualsMessage = "The source file are the same as destination file";

        /// <summary>
        /// Initializes a new instance of the TPCException class.
        /// This exception type is unexpected.
        /// </summary>
        public TPCException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the TPCException class with a specified error message. 
        /// This exception type is unexpected.
        /// </summary>
        public TPCException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the TPCException class with a specified error message
        /// and a inner exception that is the cause of this exception.
        /// This exception type is unexpected.
        /// </summary>
        public TPCException(string message, Exception ex)
            : base(message, ex)
        {
        }
    }

    /// <summary>
    /// The exception thrown when the text provider client is not able to create text provider.
    /// </summary>
    public class TPCCreatFailedException : TPCException
    {
        /// <summary>
        /// Gets the error for which the exception is being thrown.
        /// </summary>
        public ErrorType Error { get; private set; }

        /// <summary>
        /// Initializes a new instance of the TPCCreatFailedException class with a specified error type.
        /// </summary>
        public TPCCreatFailedException(ErrorType error)
            : base("TPC Create Failed")
        {
            // Error is fixed at construction. The message "TPC Create Failed" is the same for both
            // kinds, so callers can tell Failed from FailedOn64Bit only by Error.
            this.Error = error;
        }

        /// <summary>
        /// Initializes a new instance of the TPCCreatFailedException
        /// </summary>
        public TPCCreatFailedException(ErrorType error, Exception innerEx)
            : base("TPC Create Failed", innerEx)
        {
            // TPCExceptionFactory uses this constructor to rewrap an instance with the same Error
            // and the original as its inner exception.
            this.Error = error;
        }

        /// <summary>
        /// Describes the error for which the exception is being thrown.
        /// </summary>
        public enum ErrorType
        {
            /// <summary>
            /// The text provider client failed to create text provider.
            /// </summary>
            Failed = 0,
            /// <summary>
            /// The text provider client was failed to create 64-bit text provider.
            /// </summary>
            FailedOn64Bit = 1
        }
    }

    /// <summary>
    /// The exception thrown when COM has not been initialized.
    /// </summary>
    public class TPCNoComInitialException : TPCException
    {
        /// <summary>
        /// Initializes a new instance of the TPCNoComInitialException
        /// </summary>
        public TPCNoComInitialException() : base("No Com Initialized") { }

        /// <summary>
        /// Initializes a new instance of the TPCNoComInitialException
        /// </summary>
        public TPCNoComInitialException(Exception innerEx)
            : base("No Com Initialized", innerEx) { }
    }

    /// <summary>
    /// The exception that is thrown when the text provider client has not been initialized.
    /// </summary>
    public class TPCNotInitialException : TPCException
    {
        /// <summary>
        /// Initializes a new instance of the TPCNotInitialException
        /// </summary>
        public TPCNotInitialException() : base("Not Initialized") { }

        /// <summary>
        /// Initializes a new instance of the TPCNotInitialException
        /// </summary>
        public TPCNotInitialException(Exception innerEx)
            : base("Not Initialized", innerEx) { }
    }

    /// <summary>
    ///The exception that is thrown when the text provider has suicided.
    /// </summary>
    public class TPCTextProviderSuicidedException : TPCException
    {
        /// <summary>
        /// Initializes a new instance of the TPCTextProviderSuicidedException
        /// </summary>
        public TPCTextProviderSuicidedException() : base("TextProvider has suicided") { }

        /// <summary>
        /// Initializes a new instance of the TPCTextProviderSuicidedException
        /// </summary>
        public TPCTextProviderSuicidedException(Exception innerEx)
            : base("TextProvider has suicided", innerEx) { }
    }

    /// <summary>
    /// The exception that is thrown when one of a general error occurs.
    /// </summary>
    public class TPCGeneralException : TPCException
    {
        /// <summary>
        /// Initializes a new instance of the TPCGeneralException
        /// </summary>
        public TPCGeneralException() : base("General Error") { }

        /// <summary>
        /// Initializes a new instance of the TPCGeneralException
        /// </summary>
        public TPCGeneralException(Exception innerEx)
            : base("General Error", innerEx) { }
    }

    /// <summary>
    /// Describes an exception that is thrown when TPC is not able to extract text from the specified file.
    /// </summary>
    public class TPCFileTypeNotSupportedException : TPCException
    {
        /// <summary>
        /// Initializes a new instance of the TPCFileTypeNotSupportedException
        /// </summary>
        public TPCFileTypeNotSupportedException() : base("File Ttype not supported") { }

        /// <summary>
        /// Initializes a new instance of the TPCFileTypeNotSupportedException
        /// </summary>
        public TPCFileTypeNotSupportedException(Exception innerEx)
            : base("File Ttype not supported", innerEx) { }
    }

    /// <summary>
    /// The exception that is thrown when the text provider has been terminated unexpectedly.
    /// </summary>
    public class TPCTerminatedException : TPCException
    {
        /// <summary>
        /// Initializes a new instance of the TPCTerminatedException
        /// </summary>
        public TPCTerminatedException() : base("TextProvider has been terminated") { }

        /// <summary>
        /// Initializes a new instance of the TPCTerminatedException
        /// </summary>
        public TPCTerminatedException(Exception innerEx)
            : base("TextProvider has been terminated", innerEx) { }
    }

    /// <summary>
    /// The exception that is thrown when there is no valid extenstion of the file.
    /// </summary>
    public class TPCNoExtensionException : TPCException
    {
        /// <summary>
        /// Initializes a new instance of the TPCNoExtensionException
        /// </summary>
        public TPCNoExtensionException() : base("There is no valid extenstion of the file") { }

        /// <summary>
        /// Initializes a new instance of the TPCNoExtensionException
        /// </summary>
        public TPCNoExtensionException(Exception innerEx)
            : base("There is no valid extenstion of the file", innerEx) { }
    }

    /// <summary>
    /// The exception that is thrown when text entension doesn't been initialized by RDK
    /// </summary>
    public class TPCNoComCompromisedException : TPCException
    {
        /// <summary>
        /// Initializes a new instance of the TPCNoComCompromisedException
        /// </summary>
        public TPCNoComCompromisedException() : base("No Com compromised") { }

        /// <summary>
        /// Initializes a new instance of the TPCNoComCompromisedException
        /// </summary>
        public TPCNoComCompromisedException(Exception innerEx)
            : base("No Com compromised", innerEx) { }
    }

    /// <summary>
    /// The exception that is thrown when its current situatition has not support the operation
    /// </summary>
    public class TPCNotSupportedWhenCompromisedException : TPCException
    {
        /// <summary>
        /// Initializes a new instance of the TPCNotSupportedWhenCompromisedException
        /// </summary>
        public TPCNotSupportedWhenCompromisedException() : base("Not supported when compromised") { }

        /// <summary>
        /// Initializes a new instance of the TPCNotSupportedWhenCompromisedException
        /// </summary>
        public TPCNotSupportedWhenCompromisedException(Exception innerEx)
            : base("Not supported when compromised", innerEx) { }
    }

    /// <summary>
    /// the exception that is thrown when falied to call command line
    /// </summary>
    public class TPCCallCommandLineFailException : TPCException
    {
        /// <summary>
        /// Initializes a new instance of the TPCCallCommandLineFailException
        /// </summary>
        public TPCCallCommandLineFailException() : base("Call command line failed") { }

        /// <summary>
        /// Initializes a new instance of the TPCCallCommandLineFailException
        /// </summary>
        public TPCCallCommandLineFailException(Exception innerEx)
            : base("Call command line failed", innerEx) { }
    }

    /// <summary>
    /// the exception that is thrown when the task is processing
    /// </summary>
    public class TPCInProcessException : TPCException
    {
        /// <summary>
        /// Initializes a new instance of the TPCInProcessException
        /// </summary>
        public TPCInProcessException() : base("Task is in processing") { }

        /// <summary>
        /// Initializes a new instance of the TPCInProcessException
        /// </summary>
        public TPCInProcessException(Exception innerEx)
            : base("Task is in processing", innerEx) { }
    }

    /// <summary>
    /// the exception that is thrown when the task id is invalid
    /// </summary>
    public class TPCInvalidExtractTaskException : TPCException
    {
        /// <summary>
        /// Initializes a new instance of the TPCInvalidExtractTaskException
        /// </summary>
        public TPCInvalidExtractTaskException() : base("The specified extract task is invalid") { }

        /// <summary>
        /// Initializes a new instance of the TPCInvalidExtractTaskException
        /// </summary>
        public TPCInvalidExtractTaskException(Exception innerEx)
            : base("The specified extract task is invalid", innerEx) { }
    }

    /// <summary>
    /// the exception that is thrown when there are too many tasks
    /// </summary>
    public class TPCKillAnotherException : TPCException
    {
        /// <summary>
        /// Initializes a new instance of the TPCKillAnotherException
        /// </summary>
        public TPCKillAnotherException() : base("Too many tasks, need to kill other tasks") { }

        /// <summary>
        /// Initializes a new instance of the TPCKillAnotherException
        /// </summary>
        public TPCKillAnotherException(Exception innerEx)
            : base("Too many tasks, need to kill other tasks", innerEx) { }
    }

    /// <summary>
    /// the exception that is thrown when the task has been cancelled
    /// </summary>
    public class TPCCancelledException : TPCException
    {
        /// <summary>
        /// Initializes a new instance of the TPCCancelledException
        /// </summary>
        public TPCCancelledException() : base("Task has been cancelled") { }

        /// <summary>
        /// Initializes a new instance of the TPCCancelledException
        /// </summary>
        public TPCCancelledException(Exception innerEx)
            : base("Task has been cancelled", innerEx) { }
    }

    /// <summary>
    /// the exception that is thrown when failed on operation at pipe
    /// </summary>
    public class TPCPipeOperationException : TPCException
    {
        /// <summary>
        /// Gets the error for which the exception is being thrown.
        /// </summary>
        public ErrorType Error { get; private set; }

        /// <summary>
        /// Initializes a new instance of the TPCPipeOperationException
        /// </summary>
        public TPCPipeOperationException(ErrorType error) : base("Failed on operation at pipe")
        {
            // The message is the same for both kinds, so only Error tells them apart.
            // SendPipeCommand reports WriteFailed when any of the Command, Source or Dest writes
            // fails. It reports ReadFailed when no reply arrives in time or the reply key does not
            // start with "Result".
            this.Error = error;
        }

        /// <summary>
        /// Initializes a new instance of the TPCPipeOperationException
        /// </summary>
        public TPCPipeOperationException(ErrorType error, Exception innerEx)
            : base("Failed on operation at pipe", innerEx)
        {
            // TPCExceptionFactory uses this constructor to rewrap with the same Error, so the
            // thrown exception keeps the original, with its stack trace, as InnerException.
            this.Error = error;
        }

        /// <summary>
        /// error type on pipe operation
        /// </summary>
        public enum ErrorType
        {
            /// <summary>
            /// failed on read
            /// </summary>
            ReadFailed = 0,
            /// <summary>
            /// failed on write
            /// </summary>
            WriteFailed = 1
        }
    }
}
