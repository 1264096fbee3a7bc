using System;
using System.Collections.Generic;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Returns various folder statistics about the child documents, folders, and shortcuts.
    /// </summary>
    [Serializable]
    public sealed class FolderStatistics
    {
        /// <summary>
        /// Number of child documents.
        /// </summary>
        public int DocumentCount { get; private set; }

        /// <summary>
        /// Number of indexed child entries.
        /// </summary>
        public int IndexedChildEntryCount { get; private set; }
        /// <summary>
        /// Number of child folders.
        /// </summary>
        public int ChildFolderCount { get; private set; }
        /// <summary>
        /// Number of shortcuts to folders or documents in this folder.
        /// </summary>
        public int ShortcutCount { get; private set; }
        /// <summary>
        /// Number of linked templates in this folder
        /// </summary>
        public int TemplateCount { get; private set; }
        /// <summary>
        /// Number of pages in all descendent documents.
        /// </summary>
        public long PageCount { get; private set; }
        /// <summary>
        /// Number of electronic documents in all descendent documents.
        /// </summary>
        public int ElectronicFileCount { get; private set; }
        /// <summary>
        /// Number of image pages in all descendent documents.
        /// </summary>
        public int ImagePageCount { get; private set; }
        /// <summary>
        /// Number of text pages in all descendent documents.
        /// </summary>
        public int TextPageCount { get; private set; }
        /// <summary>
        /// Size (in bytes) of images in all descendent documents.
        /// </summary>
        public long ImageFileSize { get; private set; }
        /// <summary>
        /// Size (in bytes) of OCR text in all descendent documents.
        /// </summary>
        public long TextFileSize { get; private set; }
        /// <summary>
        /// Size (in bytes) of any page overlay such as annotations in all descendent documents.
        /// </summary>
        public long LocationFileSize { get; private set; }
        /// <summary>
        /// Size (in bytes) of the generated low-resolution page thumbnails in all descendent documents.
        /// </summary>
        public long ThumbnailFileSize { get; private set; }
        /// <summary>
        /// Size (in bytes) of all image, text, annotations, and thumbnails in all descendent documents.
        /// </summary>
        public long TotalPageFileSize
        {
            get
            {
                // Each part is stored separately and parsed from its own attribute, so a missing
                // attribute contributes zero. Example: image 1000, text 200, overlay 50 and
                // thumbnails 30 bytes give 1280.
                return ImageFileSize + TextFileSize + LocationFileSize + ThumbnailFileSize;
            }
        }
        /// <summary>
        /// Size (in bytes) of all native electronic files in all descendent documents.
        /// </summary>
        public long ElectronicFileSize { get; private set; }
        /// <summary>
        /// Size (in bytes) of all images, text, annotations, thumbnails, and native electronic files in all descendent documents.
        /// </summary>
        public long TotalFileSize
        {
            get
            {
                // Attachment size is not added here, so stamps and redactions are left out of the
                // total.
                return TotalPageFileSize + ElectronicFileSize;
            }
        }
        /// <summary>
        /// Size (in bytes) of all stamps or redactions on pages in all descendent documents.
        /// </summary>
        public long AttachmentFileSize { get; private set; }

        /// <summary>
        /// Depth One asks the server for "fold-stats" and any other depth asks for
        /// "fold-stats-inf". The HTTP Depth header stays "0" either way, because the statistics are
        /// a property of this folder alone.
        /// </summary>
        internal FolderStatistics(HttpUrl url, EntryDepth depth, Session session)
        {
            // Send the request
            using (HttpRequest request = session.CreateRequest(url))
            {
                // PROPFIND with a propfind body that names one custom property. The server answers
                // with a 207 multistatus.
                request.Method = "PROPFIND";
                request.ContentType = "application/xml; charset=\"utf-8\"";
                ((IDictionary<string, object>)request.Headers).Add("Depth", "0");

                // Write the properties that we desire
                System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(request.GetRequestStream());
                // The writer must be closed before the request is sent, so that the whole body is
                // flushed to the request stream.
                writer.WriteStartElement("D", "propfind", "DAV:");
                writer.WriteAttributeString("xmlns", "LF", null, "http://obnevio.com/namespaces/cr/");
                writer.WriteStartElement("D", "prop", "DAV:");
                writer.WriteElementString("LF",
                    (depth == EntryDepth.One) ? "fold-stats" : "fold-stats-inf",
                    "http://obnevio.com/namespaces/cr/", string.Empty);
                // This closes only the prop element. Close() then ends the still-open propfind
                // element.
                writer.WriteEndElement();
                writer.Close();

                // Get the response
                using (HttpResponse response = session.SendRequest(request))
                {
                    // Handle the errors
                    if ((int)response.StatusCode != 207)
                        throw ProtocolUtil.DecodeError(response);

                    // Parse the properties
                    System.Xml.XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    // The property name must be the same one written into the request, or FromXml
                    // fails to find the element.
                    this.FromXml(reader, (depth == EntryDepth.One) ?
                        "fold-stats" : "fold-stats-inf");
                }
            }
        }

        /// <summary>
        /// Scans forward to the first element with this local name in the cr namespace, then reads
        /// its attributes. If the element is absent, this throws rather than returning zeroes.
        /// </summary>
        internal void FromXml(System.Xml.XmlReader reader, string rootLocalName)
        {
            if (!reader.ReadToFollowing(rootLocalName, "http://obnevio.com/namespaces/cr/"))
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

            // A missing attribute counts as zero. A value that is not a valid integer makes
            // XmlConvert throw a FormatException.
            DocumentCount = System.Xml.XmlConvert.ToInt32(reader.GetAttribute("doc-count") ?? "0");
            ElectronicFileCount = System.Xml.XmlConvert.ToInt32(reader.GetAttribute("edoc-count") ?? "0");
            ElectronicFileSize = System.Xml.XmlConvert.ToInt64(reader.GetAttribute("edoc-size") ?? "0");
            // The folder count includes the folder itself, so one is subtracted. A missing
            // attribute defaults to "1", which gives 0 child folders. A reported "5" gives 4.
            ChildFolderCount = System.Xml.XmlConvert.ToInt32(reader.GetAttribute("folder-count") ?? "1") - 1;
            ImageFileSize = System.Xml.XmlConvert.ToInt64(reader.GetAttribute("img-size") ?? "0");
            ImagePageCount = System.Xml.XmlConvert.ToInt32(reader.GetAttribute("img-count") ?? "0");
            IndexedChildEntryCount = System.Xml.XmlConvert.ToInt32(reader.GetAttribute("indexed-count") ?? "0");
            LocationFileSize = System.Xml.XmlConvert.ToInt64(reader.GetAttribute("loc-size") ?? "0");
            PageCount = System.Xml.XmlConvert.ToInt64(reader.GetAttribute("page-count") ?? "0");
            ShortcutCount = System.Xml.XmlConvert.ToInt32(reader.GetAttribute("shortcut-count") ?? "0");
            TemplateCount = System.Xml.XmlConvert.ToInt32(reader.GetAttribute("pset-count") ?? "0");
            TextFileSize = System.Xml.XmlConvert.ToInt64(reader.GetAttribute("txt-size") ?? "0");
            TextPageCount = System.Xml.XmlConvert.ToInt32(reader.GetAttribute("txt-count") ?? "0");
            ThumbnailFileSize = System.Xml.XmlConvert.ToInt64(reader.GetAttribute("lft-size") ?? "0");
            AttachmentFileSize = System.Xml.XmlConvert.ToInt64(reader.GetAttribute("ann-size") ?? "0");
        }
    }
}
