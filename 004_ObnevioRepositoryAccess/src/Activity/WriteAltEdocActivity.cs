using System;
using System.Xml;

namespace Obnevio.RepositoryAccess.Activity
{
    /// <summary>
    ///  An activity record storing information about an alternate edoc being
    ///  written to an entry.
    /// </summary>
    public sealed class WriteAltEdocActivity : ActivityRecord
    {
        /// <summary>
        ///  Gets the parent path of the entry.
        /// </summary>
        public string EntryPath
        {
            get;
            private set;
        }

        /// <summary>
        ///  Gets the entry id of the entry.
        /// </summary>
        public int EntryId
        {
            get;
            private set;
        }

        /// <summary>
        ///  Gets the entry uuid of the entry.
        /// </summary>
        public Guid EntryUuid
        {
            get;
            private set;
        }

        /// <summary>
        ///  Gets the name of the alternate edoc.
        /// </summary>
        public string AlternateEdocName
        {
            get;
            private set;
        }

        /// <summary>
        /// Only an "enschange" element in the repository namespace fills the record. Anything else
        /// leaves every property at its default.
        /// </summary>
        internal override void FromXml(System.Xml.XmlReader reader)
        {
            if (reader.LocalName != "enschange" ||
                reader.NamespaceURI != "http://obnevio.com/namespaces/cr/")
            {
                return;
            }
            // The attributes are visited in whatever order they appear. Unknown attributes are
            // skipped, and missing ones leave their properties unset.
            if (!reader.MoveToFirstAttribute()) return;
            do
            {
                if (reader.LocalName == "uuid")
                    EntryUuid = XmlConvert.ToGuid(reader.Value);
                else if (reader.LocalName == "path")
                    this.EntryPath = ProtocolUtil.ToUserPath(reader.Value);
                else if (reader.LocalName == "tocid")
                    EntryId = XmlConvert.ToInt32(reader.Value);
                else if (reader.LocalName == "altedocname")
                    AlternateEdocName = reader.Value;
            } while (reader.MoveToNextAttribute());
        }
    }
}
