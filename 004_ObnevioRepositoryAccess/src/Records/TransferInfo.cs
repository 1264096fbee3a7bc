/*
 * Describes one transfer step inside a disposition schedule: the target location, the months to
 * retain, and the disposition instruction. Setters validate input and, on a real change, call
 * NoteModificationOfTransfer on the owning schedule, so the schedule rather than the transfer
 * tracks modification. FromXml and ToXml map the step to a transfer element in the cr namespace,
 * with attributes and a descrip child.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Obnevio.RepositoryAccess.Records
{
    [Serializable]
    public sealed class TransferInfo
    {
        private const string CrNamespace = "http://obnevio.com/namespaces/cr/";

        private int locationId;
        private int retentionMonths;
        private RetentionInstructions instructions;
        private string descrip;

        public int Id { get; internal set; }

        /// <summary>
        /// The setters below dereference this owner to report changes, so it must be set before any
        /// property is changed; both constructors set it.
        /// </summary>
        public DispositionScheduleInfo Schedule { get; internal set; }

        public string Description
        {
            get { return descrip; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (value != descrip)
                {
                    descrip = value;
                    Schedule.NoteModificationOfTransfer();
                }
            }
        }

        public int Index { get; internal set; }

        public int LocationId
        {
            get { return locationId; }
            set
            {
                // The short constructor leaves the location at 0, but that value cannot be
                // assigned here; the lowest value accepted is 1.
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                if (value != locationId)
                {
                    locationId = value;
                    Schedule.NoteModificationOfTransfer();
                }
            }
        }

        public int RetentionMonths
        {
            get { return retentionMonths; }
            set
            {
                // The accepted range is 0 through MAX_RETENTION_MONTHS inclusive, so zero months
                // is allowed.
                if (value < 0 || value > DispositionScheduleInfo.MAX_RETENTION_MONTHS)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                if (value != retentionMonths)
                {
                    retentionMonths = value;
                    Schedule.NoteModificationOfTransfer();
                }
            }
        }

        public RetentionInstructions Instructions
        {
            get { return instructions; }
            set
            {
                if (value != instructions)
                {
                    instructions = value;
                    Schedule.NoteModificationOfTransfer();
                }
            }
        }

        /// <summary>
        /// Assigns the fields directly, so construction does not notify the schedule of a change.
        /// </summary>
        internal TransferInfo(DispositionScheduleInfo schedule, int locationId, int retentionMonths, RetentionInstructions instructions, string descrip)
        {
            Schedule = schedule;
            this.locationId = locationId;
            this.retentionMonths = retentionMonths;
            this.instructions = instructions;
            this.descrip = descrip;
        }

        /// <summary>
        /// Creates a step with no location (0), 0 months, RetainAll and an empty description.
        /// </summary>
        internal TransferInfo(DispositionScheduleInfo schedule)
            : this(schedule, 0, 0, RetentionInstructions.RetainAll, "")
        {
        }

        internal void FromXml(XmlReader reader)
        {
            // On an element node, MoveToNextAttribute goes to the first attribute, so this one
            // loop visits every attribute; unknown names are ignored.
            while (reader.MoveToNextAttribute())
            {
                if (reader.LocalName == "dispaction")
                {
                    instructions = DispositionSchedule.ToRetentionInstructions(reader.Value);
                }
                else if (reader.LocalName == "retention")
                {
                    retentionMonths = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "id")
                {
                    Id = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "locationid")
                {
                    locationId = XmlConvert.ToInt32(reader.Value);
                }
            }
            reader.MoveToElement();
            if (reader.IsEmptyElement)
            {
                return;
            }
            while (!reader.EOF)
            {
                // Unlike LocationInfo.FromXml, namespaces here are compared by string value.
                if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "transfer" && reader.NamespaceURI == CrNamespace)
                {
                    return;
                }
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "descrip" && reader.NamespaceURI == CrNamespace)
                {
                    // descrip is the only child element read; other children are passed over.
                    descrip = reader.ReadString();
                }
                reader.Read();
            }
        }

        internal void ToXml(XmlWriter writer)
        {
            writer.WriteStartElement("transfer", CrNamespace);
            // The id attribute is written even when it is 0.
            writer.WriteAttributeString("id", Id.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("locationid", locationId.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("retention", retentionMonths.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("dispaction", DispositionSchedule.ToString(instructions));
            writer.WriteElementString("descrip", CrNamespace, descrip);
            writer.WriteEndElement();
        }
    }
}
