using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Contains the results of a checksum validation for all files associated with a single
    /// document.
    /// </summary>
    public sealed class DocumentChecksumReport
    {
        // Implementation detail:
        // This class wraps VolumeChecksumReport instead of inheriting from it so that the user cannot
        // cast it down and call SendRequest with the wrong parameters.
        private VolumeChecksumReport volcksum;

        /// <summary>
        /// Sends the volume checksum request for a single document right away, so the constructor
        /// blocks on the server and throws on failure.
        /// </summary>
        internal DocumentChecksumReport(DocumentInfo doc)
        {
            // Without a positive id the document may be known only by path. Refresh fills in the
            // id, because the query needs it.
            if (doc.Id <= 0)
            {
                // Make sure we have an Id (if an id is not supplied, the document is identified by path).
                doc.Refresh(false);
            }

            volcksum = new VolumeChecksumReport();

            HttpUrl url = new HttpUrl(ProtocolUtil.PATH_volcksum);
            // Only the document id is sent. The server's results can still include mismatches from
            // the rest of the volume, as the property remarks say.
            url.InsertQuery(ProtocolUtil.TocIdQuery, doc.Id);

            // The request uses the document's own session.
            volcksum.SendRequest(url, doc.Session);
        }

        /// <summary>
        /// Gets a list of attachment files for which the file size recorded on the server does not
        /// match the physical file's size.
        /// </summary>
        /// <remarks>
        /// This list contains all attachment mismatches within the volume. Attachments that do not
        /// belong to this document must be filtered out.
        /// </remarks>
        public AttachmentFileIdentifier[] AttachmentFileMismatches
        {
            // Each property returns the wrapped report's value directly, so this class keeps no
            // copy of its own.
            get { return volcksum.AttachmentFileMismatches; }
        }

        /// <summary>
        /// Gets a list of attachment files for which the file size was recorded on the server, but
        /// a checksum digest was not.
        /// </summary>
        public AttachmentFileIdentifier[] AttachmentFilesMissingChecksum
        {
            get { return volcksum.AttachmentFilesMissingChecksum; }
        }

        /// <summary>
        /// Gets a list of attachment files for which the file size was recorded on the server, but
        /// there was no file data found on the server.
        /// </summary>
        public AttachmentFileIdentifier[] AttachmentFilesMissingData
        {
            get { return volcksum.AttachmentFilesMissingData; }
        }

        /// <summary>
        /// Gets the total number of attachment references explored during validation.
        /// </summary>
        public int AttachmentFilesChecked
        {
            get { return volcksum.AttachmentFilesChecked; }
        }

        /// <summary>
        /// Gets a list of electronic files for which the file size recorded on the server does not
        /// match the physical file's size.
        /// </summary>
        /// <remarks>
        /// This list contains all file mismatches within the volume. Files that do not belong to
        /// this document must be filtered out.
        /// </remarks>
        public ElectronicFileIdentifier[] ElectronicFileMismatches
        {
            get { return volcksum.ElectronicFileMismatches; }
        }

        /// <summary>
        /// Gets a list of electronic files for which the file size was recorded on the server, but
        /// a checksum digest was not.
        /// </summary>
        public ElectronicFileIdentifier[] ElectronicFilesMissingChecksum
        {
            get { return volcksum.ElectronicFilesMissingChecksum; }
        }

        /// <summary>
        /// Gets a list of electronic files for which the file size was recorded on the server, but
        /// there was no file data found on the server.
        /// </summary>
        public ElectronicFileIdentifier[] ElectronicFilesMissingData
        {
            get { return volcksum.ElectronicFilesMissingData; }
        }

        /// <summary>
        /// Gets the total number of electronic file references explored during validation.
        /// </summary>
        public int ElectronicFilesChecked
        {
            get { return volcksum.ElectronicFilesChecked; }
        }

        /// <summary>
        /// Gets a list of image file pages for which the file size recorded on the server does not
        /// match the physical file's size.
        /// </summary>
        /// <remarks>This list contains all file mismatches within the volume. Pages that do not
        /// belong to this document must be filtered out.</remarks>
        public ImageFileIdentifier[] ImageFileMismatches
        {
            get { return volcksum.ImageFileMismatches; }
        }

        /// <summary>
        /// Gets a list of image file pages for which the file size was recorded on the server, but
        /// a checksum digest was not.
        /// </summary>
        public ImageFileIdentifier[] ImageFilesMissingChecksum
        {
            get { return volcksum.ImageFilesMissingChecksum; }
        }

        /// <summary>
        /// Gets a list of image file pages for which the file size was recorded on the server, but
        /// there was no file data found on the server.
        /// </summary>
        public ImageFileIdentifier[] ImageFilesMissingData
        {
            get { return volcksum.ImageFilesMissingData; }
        }

        /// <summary>
        /// Gets the total number of image file references explored during validation.
        /// </summary>
        public int ImageFilesChecked
        {
            get { return volcksum.ImageFilesChecked; }
        }
    }
}
