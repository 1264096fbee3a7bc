using System;
using System.Xml;

namespace Obnevio.RepositoryAccess.Activity
{
    /// <summary>
    /// Page-change audit record filled from the attributes of an enschange element.
    /// </summary>
    public sealed class WritePageActivity : ActivityRecord
    {
        /// <summary>
        /// Gets the path to <see cref="EntryUuid" /> at the time of logging.
        /// </summary>
        /// <value>
        /// The path to <see cref="EntryUuid" /> at the time of logging.
        /// </value>
        public string EntryPath { get; private set; }

        /// <summary>
        /// Gets the entry ID for this page change.
        /// </summary>
        /// <value>
        /// The entry ID of the page that had changes made to it.
        /// </value>
        public int EntryId { get; private set; }

        /// <summary>
        /// Gets the Uuid stored on a certain object in the repository.
        /// </summary>
        /// <value>
        /// The unique object identifier.
        /// </value>
        public Guid EntryUuid { get; private set; }

        /// <summary>
        /// Gets the page number of the page that was modified.
        /// </summary>
        /// <value>
        /// The page number of the page that was modified.
        /// </value>
        public int PageNumber { get; private set; }

        /// <summary>
        /// Gets the unique page identifier for the page that was modified.
        /// </summary>
        /// <value>
        /// The unique page identifier for the page that was modified.
        /// </value>
        public long PageId { get; private set; }

        /// <summary>
        /// Gets the part of page where the modifications primarily occurred.
        /// </summary>
        /// <value>
        /// One of the <see cref="PagePart" /> values that indicate the part
        /// of the page where the modifications primarily occured.
        /// </value>
        public PagePart PagePart { get; private set; }

        public WritePageActivity()
        {
            // This space intentionally left blank.
        }

        /// <summary>
        /// Any other element is ignored and leaves every property at its default.
        /// </summary>
        internal override void FromXml(XmlReader reader)
        {
            // This should be an #enschange in the activity namespace.
            if (reader.LocalName != "enschange" ||
                reader.NamespaceURI != "http://obnevio.com/namespaces/cr/")
            {
                return;
            }

            if (!reader.MoveToFirstAttribute())
            {
                return;
            }

            // Attributes may come in any order; unknown ones are skipped, and a malformed number
            // throws.
            do
            {
                if (reader.LocalName == "uuid")
                {
                    this.EntryUuid = XmlConvert.ToGuid(reader.Value);
                }
                else if (reader.LocalName == "path")
                {
                    this.EntryPath = 
                        ProtocolUtil.ToUserPath(reader.Value);
                }
                else if (reader.LocalName == "tocid")
                {
                    this.EntryId = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "pageid")
                {
                    this.PageId = XmlConvert.ToInt64(reader.Value);
                }
                else if (reader.LocalName == "pagenum")
                {
                    this.PageNumber = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "pgpart")
                {
                    // The integer is cast straight to the enum with no range check, so undefined
                    // values are kept.
                    this.PagePart = (PagePart)XmlConvert.ToInt32(reader.Value);

                }

            } while (reader.MoveToNextAttribute());
        }
    }
}
