using System;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// An error or warning of the <see cref="ImportEngine"/>.
    /// </summary>
    public class ImportEngineException : Exception
    {
        public ImportEngineException(string message)
            : base(message)
        {
        }

        public ImportEngineException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
