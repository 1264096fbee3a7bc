/*
 * Fills an annotation activity from the attributes of an "enschange" element in the repository
 * namespace. FromXml overrides the record's parser and sets the read-only properties held by the
 * abstract base. The sealed create subclass only adds a public constructor. Unrecognized
 * attributes are skipped, and properties whose attribute is absent keep their default values.
 */
using System;
using System.Xml;

namespace Obnevio.RepositoryAccess.Activity
{
    public abstract class AnnotationActivity : ActivityRecord
    {
        public string EntryPath { get; private set; }
        public Guid EntryUuid { get; private set; }
        public int EntryId { get; private set; }
        public long PageId { get; private set; }
        public int PageNumber { get; private set; }
        public AnnotationType AnnotationType { get; private set; }
        public int AnnotationId { get; private set; }
        public int ItemId { get; private set; }

        internal AnnotationActivity() { }

        internal override void FromXml(XmlReader reader)
        {
            // On any other element the method returns at once, so every property stays at its
            // default (null path, empty Guid, zero numbers).
            if (reader.LocalName != "enschange" || reader.NamespaceURI != "http://obnevio.com/namespaces/cr/")
            {
                return;
            }

            // An element with no attributes also returns early. Otherwise the loop ends with the
            // reader on the last attribute, not back on the element.
            if (!reader.MoveToFirstAttribute())
            {
                return;
            }

            do
            {
                // Each XmlConvert call throws FormatException on a malformed value, which leaves
                // the properties parsed so far already set.
                if (reader.LocalName == "uuid")
                {
                    this.EntryUuid = XmlConvert.ToGuid(reader.Value);
                }
                else if (reader.LocalName == "path")
                {
                    this.EntryPath = ProtocolUtil.ToUserPath(reader.Value);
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
                else if (reader.LocalName == "anntype")
                {
                    // The integer is cast without a range check, so an unknown code produces an
                    // undefined AnnotationType value.
                    this.AnnotationType = (AnnotationType)XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "itemid")
                {
                    this.ItemId = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "annid")
                {
                    this.AnnotationId = XmlConvert.ToInt32(reader.Value);
                }
            } while (reader.MoveToNextAttribute());
        }
    }

    public sealed class CreateAnnotationActivity : AnnotationActivity
    {
        public CreateAnnotationActivity() : base() { }
    }
}
