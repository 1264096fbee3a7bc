using System;
using System.IO;
using System.IO.Compression;


namespace Obnevio.DocumentServices.ZipLib
{
    /// <summary>
    /// Wrapper of the gzip stream to manage dispose two streams.
    /// </summary>
    internal class LfGzipCompressor : IDisposable
    {
        public void Close()
        {
            Dispose();
        }

        /// <summary>
        /// The isDisposed flag makes repeated Close or Dispose calls no-ops.
        /// </summary>
        protected virtual void Dispose()
        {
            if (!isDisposed)
            {
                isDisposed = true;
                if (gzipOutStream != null)
                {
                    gzipOutStream.Flush();
                    // Closing the gzip stream also closes the file stream it wraps, so only one
                    // close is needed here.
                    gzipOutStream.Close();
                    gzipOutStream = null;
                }
            }
        }

        void IDisposable.Dispose()
        {
            Close();
        }

        /// <summary>
        /// Open a gzip compressed archive for writing.
        /// </summary>
        /// <param name="outPath">the path to create the archive on disk.</param>
        /// <returns>A wrapper over the <see cref="System.IO.Compression.GZipStream"/>.</returns>
        public static LfGzipCompressor CreateOutputGzipArchive(string outPath)
        {
            if (String.IsNullOrEmpty(outPath))
            {
                throw new ArgumentException("Output path cannot be null or empty.", "outPath");
            }
            // FileMode.Create overwrites an existing archive at this path.
            Stream outStream = File.Open(outPath, FileMode.Create, FileAccess.ReadWrite);
            GZipStream zipStream = new GZipStream(outStream, CompressionMode.Compress);
            return new LfGzipCompressor(zipStream);
        }

        private LfGzipCompressor(GZipStream zipStream)
        {
            this.gzipOutStream = zipStream;
        }

        #region Private Fields

        private GZipStream gzipOutStream;
        private bool isDisposed;

        #endregion Private Fields

    }
}
