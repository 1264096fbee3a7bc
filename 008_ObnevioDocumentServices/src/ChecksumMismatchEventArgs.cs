using System;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// Data of the <see cref="DocumentExporter.ChecksumMismatched"/> event.
    /// </summary>
    public class ChecksumMismatchEventArgs : EventArgs
    {
        /// <summary>Gets or sets the checksum algorithm.</summary>
        public string Algorithm { get; set; }
        /// <summary>Gets or sets the checksum computed from the data read.</summary>
        public string ComputedChecksum { get; set; }
        /// <summary>Gets or sets the checksum the repository stores.</summary>
        public string StoredChecksum { get; set; }
        /// <summary>Gets or sets the document, attachment or page whose data was read.</summary>
        public object Source { get; set; }
        /// <summary>Gets or sets whether the export stops.</summary>
        public bool StopProcessing { get; set; }
    }
}
