/*
 * Fills a page-copy activity record from one XML element whose attributes name the source and
 * destination entries and the page numbers. FromXml only reacts when the reader is on an
 * "enschange" element in the repository namespace. It then walks every attribute and matches it by
 * local name to a property. Numbers and GUIDs go through XmlConvert, and paths are converted with
 * ProtocolUtil.ToUserPath. The property setters are private, so FromXml is the only way values get
 * in from outside the class.
 */
using System;
using System.Xml;


namespace Obnevio.RepositoryAccess.Activity {
    public sealed class CopyPageActivity : ActivityRecord {

        #region Properties

        public Guid SourceEntryUuid { get; private set; }
        public string SourceEntryPath { get; private set; }
        public int SourceEntryId { get; private set; }
        public string DestinationEntryPath { get; private set; }
        public Guid DestinationEntryUuid { get; private set; }
        public int DestinationEntryId { get; private set; }
        public int StartPageNumber { get; private set; }
        public int EndPageNumber { get; private set; }
        public int DestPageNumber { get; private set; }
        #endregion

        #region XML operations

        /// <summary>
        /// For any other element name or namespace nothing is read, so the properties keep their
        /// defaults: Guid.Empty, null or 0.
        /// </summary>
        internal override void FromXml(XmlReader reader) {
            if (reader.LocalName == "enschange" && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/") {
                // If the element has no attributes, the method returns at once and the reader
                // stays on the element.
                if (!reader.MoveToFirstAttribute()) return;
                do {
                    // Attributes with unknown names are skipped. A malformed value makes
                    // XmlConvert throw part-way through, and properties already assigned keep
                    // their new values.
                    if (reader.LocalName == "srcuuid") SourceEntryUuid = XmlConvert.ToGuid(reader.Value);
                    else if (reader.LocalName == "srcid") SourceEntryId = XmlConvert.ToInt32(reader.Value);
                    else if (reader.LocalName == "srcpath") SourceEntryPath = ProtocolUtil.ToUserPath(reader.Value);
                    else if (reader.LocalName == "destuuid") DestinationEntryUuid = XmlConvert.ToGuid(reader.Value);
                    else if (reader.LocalName == "destid") DestinationEntryId = XmlConvert.ToInt32(reader.Value);
                    else if (reader.LocalName == "destpath") DestinationEntryPath = ProtocolUtil.ToUserPath(reader.Value);
                    else if (reader.LocalName == "startpage") StartPageNumber = XmlConvert.ToInt32(reader.Value);
                    else if (reader.LocalName == "endpage") EndPageNumber = XmlConvert.ToInt32(reader.Value);
                    else if (reader.LocalName == "destpage") DestPageNumber = XmlConvert.ToInt32(reader.Value);
                } while (reader.MoveToNextAttribute());
            }
        }
        #endregion
    }
}
