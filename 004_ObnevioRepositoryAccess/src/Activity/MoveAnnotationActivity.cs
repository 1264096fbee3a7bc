using System;
using System.Xml;

namespace Obnevio.RepositoryAccess.Activity
{
	/// <summary>
	/// An activity record that contains information about moving annotation.
	/// </summary>
	public sealed class MoveAnnotationActivity : ActivityRecord
	{
		/// <summary>
		/// Gets the path to the entry on which the annotation was
		/// originally placed before being moved here.
		/// </summary>
		public string SourceEntryPath { get; private set; }

		/// <summary>
		/// Gets the Guid of the entry on which the annotation was
		/// originally placed before being moved here
		/// </summary>
		public Guid SourceEntryUuid { get; private set; }

		/// <summary>
		/// Gets the ID of the entry on which the annotation was
		/// originally placed before being moved here
		/// </summary>
		public int SourceEntryId { get; private set; }

		/// <summary>
		/// Gets the path to the entry on which the annotation
		/// now resides
		/// </summary>
		public string DestinationEntryPath { get; private set; }

		/// <summary>
		/// Gets the Guid of the entry on which the annotation
		/// now resides
		/// </summary>
		public Guid DestinationEntryUuid { get; private set; }

		/// <summary>
		/// Gets the ID of the entry on which the annotation
		/// now resides
		/// </summary>
		public int DestinationEntryId { get; private set; }

		/// <summary>
		/// Gets the source page number that was affected.
		/// Note that if multiple page numbers were affected,
		/// the page number will be listed as 0
		/// </summary>
		public int SourcePageNumber { get; private set; }

		/// <summary>
		/// Gets the destination page number.
		/// </summary>
		public int DestinationPageNumber { get; private set; }

		/// <summary>
		/// Gets the type of annotation affected
		/// </summary>
		public AnnotationType AnnotationType { get; private set; }

		/// <summary>
		/// Gets the source item ID. This ID is a value that is unique
		/// to its type. For instance, a redaction and a highlight
		/// can both have an ID of 1.
		/// </summary>
		public int SourceItemId { get; private set; }

		/// <summary>
		/// Gets the destination item ID
		/// </summary>
		public int DestinationItemId { get; private set; }

		/// <summary>
		/// Fills the properties from the attributes of an enschange element in the LfNamespace.
		/// Attribute names that are not recognized are ignored. A malformed Guid or integer throws
		/// from XmlConvert, and any attributes read before it stay applied.
		/// </summary>
		internal override void FromXml(XmlReader reader)
		{
			// The reader must be positioned on the element itself. A wrong name or namespace
			// returns silently instead of throwing.
			if (reader.LocalName != "enschange" || reader.NamespaceURI != XmlUtil.LfNamespace)
				return;

			// An element with no attributes leaves every property at its default: 0, Guid.Empty or
			// null.
			if (!reader.MoveToFirstAttribute())
				return;

			do
			{
				if (reader.LocalName == "srcuuid")
				{
					SourceEntryUuid = XmlConvert.ToGuid(reader.Value);
				}
				else if (reader.LocalName == "srcpath")
				{
					// Paths arrive in protocol form and are stored only after conversion with
					// ProtocolUtil.ToUserPath.
					SourceEntryPath = ProtocolUtil.ToUserPath(reader.Value);
				}
				else if (reader.LocalName == "srcid")
				{
					SourceEntryId = XmlConvert.ToInt32(reader.Value);
				}

				if (reader.LocalName == "destuuid")
				{
					DestinationEntryUuid = XmlConvert.ToGuid(reader.Value);
				}
				else if (reader.LocalName == "destpath")
				{
					DestinationEntryPath = ProtocolUtil.ToUserPath(reader.Value);
				}
				else if (reader.LocalName == "destid")
				{
					DestinationEntryId = XmlConvert.ToInt32(reader.Value);
				}
				else if (reader.LocalName == "srcpage")
				{
					SourcePageNumber = XmlConvert.ToInt32(reader.Value);
				}
				else if (reader.LocalName == "destpage")
				{
					DestinationPageNumber = XmlConvert.ToInt32(reader.Value);
				}
				else if (reader.LocalName == "srcitemid")
				{
					SourceItemId = XmlConvert.ToInt32(reader.Value);
				}
				else if (reader.LocalName == "anntype")
				{
					// The integer is cast without validation, so a number that matches no
					// AnnotationType member is kept as it is.
					AnnotationType = (AnnotationType)XmlConvert.ToInt32(reader.Value);
				}
				else if (reader.LocalName == "destitemid")
				{
					DestinationItemId = XmlConvert.ToInt32(reader.Value);
				}
			} while (reader.MoveToNextAttribute());
		}
	}
}
