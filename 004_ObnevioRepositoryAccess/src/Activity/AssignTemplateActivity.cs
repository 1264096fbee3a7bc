using System;
using System.Xml;

using ResourceStrings = Obnevio.RepositoryAccess.Properties.Resources;
using System.Diagnostics.CodeAnalysis;

namespace Obnevio.RepositoryAccess.Activity
{
    /// <summary>
    /// Object representing a log of when a template is assigned to an Entry in Obnevio
    /// Repository
    /// </summary>
    /// <remarks>
    ///  <para>
    ///  1. First, retrieve <c>AssignTemplateActivity</c> objects from the repository with an applicable
    ///  ActivityQuery's GetNextRecords() method
    ///  </para>
    ///  <para>
    ///  2. Once retrieved, the metadata of the object can be queried using the
    ///  corresponding Get methods on the objects.
    /// </para>
    /// </remarks>
    public sealed class AssignTemplateActivity : ActivityRecord
    {
        /// <summary>
        /// Gets the EntryId of the Entry to which a template was assigned (or un-).
        /// </summary>
        public int EntryId { get; private set; }

        /// <summary>
        /// Gets the path of the Entry to which a template was assigned (or un-).
        /// </summary>
        public string EntryPath { get; private set; }

        /// <summary>
        /// Gets the Uuid of the Entry to which a template was assigned (or un-).
        /// </summary>
        public Guid EntryUuid { get; private set; }

        /// <summary>
        /// Gets the EntryId of the template that was unassigned during this Assigning/Unassigning.
        /// </summary>
        public int OldTemplateId { get; private set; }

        /// <summary>
        /// Gets the name of the template that was unassigned during this Assigning/Unassigning.
        /// </summary>
        public string OldTemplateName { get; private set; }

        /// <summary>
        /// Gets the EntryId of the template that was assigned.
        /// </summary>
        public int TemplateId { get; private set; }

        /// <summary>
        /// Gets the name of the template that was assigned.
        /// </summary>
        public string TemplateName { get; private set; }

        /// <summary>
        /// Gets the EntryType of the entry that received a new template.
        /// </summary>
        public EntryType EntryType { get; private set; }

        #region FromXml
        internal override void FromXml(XmlReader reader)
        {
            // Any other element is ignored and the properties keep their defaults; it is not an
            // error.
            if ((reader.LocalName != "enschange") || (reader.NamespaceURI != XmlUtil.LfNamespace))
                return;

            // An element with no attributes leaves every property at its default.
            if (!reader.MoveToFirstAttribute())
                return;

            do
            {
                // Everything is read from attributes; attributes it does not know are skipped.
                if (reader.LocalName == "uuid")
                    EntryUuid = XmlConvert.ToGuid(reader.Value);
                else if (reader.LocalName == "path")
                    EntryPath = ProtocolUtil.ToUserPath(reader.Value);
                else if (reader.LocalName == "tocid")
                    EntryId = XmlConvert.ToInt32(reader.Value);
                else if (reader.LocalName == "oldpropsetid")
                    OldTemplateId = XmlConvert.ToInt32(reader.Value);
                else if (reader.LocalName == "oldpropset")
                    OldTemplateName = reader.Value;
                else if (reader.LocalName == "newpropsetid")
                    TemplateId = XmlConvert.ToInt32(reader.Value);
                else if (reader.LocalName == "newpropset")
                    TemplateName = reader.Value;
                else if (reader.LocalName == "etype")
                    EntryType = (EntryType)XmlConvert.ToInt32(reader.Value);
            }
            while (reader.MoveToNextAttribute());
        }
        #endregion
    }
}
