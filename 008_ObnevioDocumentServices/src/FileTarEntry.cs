/*
 * Wraps either a file on disk or a caller's stream as a tar entry. It builds a regular-file header
 * whose size is the content length, and hands back that same stream for reading.
 */
using System;
using System.IO;
using Obnevio.DocumentServices.ZipLib.Tar;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// A tar entry whose content comes from a file or a stream.
    /// </summary>
    class FileTarEntry : ITarEntry
    {
        private Stream stream;

        #region Constructor

        private FileTarEntry(string name)
        {
            LfTarHeader header = new LfTarHeader();
            // IsDirectory is set false before the header fields that depend on it, so the file
            // mode and type flag '0' (a regular file in tar) are always chosen here.
            IsDirectory = false;
            header.Name = name;
            header.Mode = IsDirectory ? 1003 : 33216;
            header.UserId = 0;
            header.GroupId = 0;
            header.ModTime = DateTime.UtcNow;
            header.TypeFlag = IsDirectory ? (byte)'5' : (byte)'0';
            header.LinkName = string.Empty;
            header.UserName = string.Empty;
            header.GroupName = string.Empty;
            header.DevMajor = 0;
            header.DevMinor = 0;
            TarHeader = header;
        }

        public FileTarEntry(string name, string file)
            : this(name)
        {
            if (file == null)
                throw new ArgumentNullException("file");

            stream = File.OpenRead(file);
            TarHeader.Size = stream.Length;
        }

        public FileTarEntry(string name, Stream stream)
            : this(name)
        {
            this.stream = stream;
            // Reading Length needs a stream that supports seeking; the caller's stream is kept as
            // given.
            TarHeader.Size = stream.Length;
        }

        #endregion

        #region Properties

        public LfTarHeader TarHeader { get; set; }

        public bool IsDirectory { get; set; }

        #endregion

        #region public methods

        /// <summary>
        /// Each call returns the same stream instance, so its read position carries over between
        /// calls; without a stream an empty Stream.Null is returned.
        /// </summary>
        public Stream OpenRead()
        {
            if (stream != null)
                return stream;

            return Stream.Null;
        }

        #endregion
    }
}
