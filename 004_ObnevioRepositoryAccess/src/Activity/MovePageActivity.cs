using System;
using System.Xml;

namespace Obnevio.RepositoryAccess.Activity
{
    /// <summary>
    /// This class contains the properties of a move page activity.
    /// </summary>
    public sealed class MovePageActivity : ActivityRecord
    {
        /// <summary>
        /// Gets the source entry's UUID.
        /// </summary>
        public Guid SourceEntryUuid { get; private set; }

        /// <summary>
        /// Gets the path of the source entry when the activity happened.
        /// </summary>
        public string SourceEntryPath { get; private set; }

        /// <summary>
        /// Gets the ID of the source entry when the activity happened.
        /// </summary>
        public int SourceEntryId { get; private set; }

        /// <summary>
        /// Gets the path of the destination entry when the activity happened.
        /// </summary>
        public string DestinationEntryPath { get; private set; }

        /// <summary>
        /// Gets the destination entry's UUID.
        /// </summary>
        public Guid DestinationEntryUuid { get; private set; }

        /// <summary>
        /// Gets the ID of the destination entry when the activity happened.
        /// </summary>
        public int DestinationEntryId { get; private set; }

        /// <summary>
        /// Gets the start page number.
        /// </summary>
        public int StartPageNumber { get; private set; }

        /// <summary>
        /// Gets the end page number.
        /// </summary>
        public int EndPageNumber { get; private set; }
        
        /// <summary>
        /// Gets the destination page number.
        /// </summary>
        public int DestinationPageNumber { get; private set; }

        /// <summary>
        /// All values are read from attributes of the "enschange" element; any other element is
        /// ignored without error.
        /// </summary>
        internal override void FromXml (XmlReader reader)
        {
            if (reader.LocalName != "enschange" || reader.NamespaceURI != XmlUtil.LfNamespace)
                return;
            // With no attributes every property keeps its default, for example an empty Guid or 0.
            if (!reader.MoveToFirstAttribute())
                return;
            // Attributes not listed below are skipped, so an unknown attribute does not cause an
            // error.
            do
            {
                switch (reader.LocalName)
                {
                    case "srcuuid":
                        SourceEntryUuid = XmlConvert.ToGuid(reader.Value);
                        break;
                    case "srcid":
                        SourceEntryId = XmlConvert.ToInt32(reader.Value);
                        break;
                    case "srcpath":
                        // Server paths are converted to user form before being stored.
                        SourceEntryPath = ProtocolUtil.ToUserPath(reader.Value);
                        break;
                    case "destuuid":
                        DestinationEntryUuid = XmlConvert.ToGuid(reader.Value);
                        break;
                    case "destid":
                        DestinationEntryId = XmlConvert.ToInt32(reader.Value);
                        break;
                    case "destpath":
                        DestinationEntryPath = ProtocolUtil.ToUserPath(reader.Value);
                        break;
                    case "startpage":
                        // The page numbers are stored as sent, without checking that the start
                        // page is at most the end page.
                        StartPageNumber = XmlConvert.ToInt32(reader.Value);
                        break;
                    case "endpage":
                        EndPageNumber = XmlConvert.ToInt32(reader.Value);
                        break;
                    case "destpage":
                        DestinationPageNumber = XmlConvert.ToInt32(reader.Value);
                        break;
                }
            } while (reader.MoveToNextAttribute());
        }
    }
}
