using System.Xml;

using Obnevio.RepositoryAccess.Properties;
using Obnevio.RepositoryAccess;

namespace Obnevio.RepositoryAccess.Activity
{
	/// <summary>
	/// Records the deletion of a field schema.
	/// </summary>
	/// <seealso cref="ActivityRecord"/>
	public sealed class DeleteFieldActivity : ActivityRecord
	{
		/// <summary>
		/// Gets the field name.
		/// </summary>
		/// <value>The field name.</value>
		/// <remarks>
		/// If the value is <b>null</b>, the field name is not initialized. The value is set when the record is obtained from a
		/// <see cref="ActivityLogReader"/>.
		/// </remarks>
		public string FieldName
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the field ID.
		/// </summary>
		/// <value>The field ID.</value>
		/// <remarks>
		/// The value is set when the record is obtained from a
		/// <see cref="ActivityLogReader"/>.
		/// </remarks>
		public int FieldId
		{
			get;
			private set;
		}

		internal override void FromXml(XmlReader reader)
		{
			// Only a prop element in the repository namespace is read; otherwise FieldId stays 0
			// and FieldName stays null.
			if (reader.LocalName == "prop" && reader.NamespaceURI == XmlUtil.LfNamespace)
			{
				if (reader.MoveToFirstAttribute())
				{
					do
					{
						if (reader.LocalName == "id")
							FieldId = XmlConvert.ToInt32(reader.Value);
						else if (reader.LocalName == "name")
							FieldName = reader.Value;
					} while (reader.MoveToNextAttribute());
				}
			}
		}

		internal override void ParseFromNotification(Notification notification)
		{
			base.ParseFromNotification(notification);
			// The record describes a deleted field, so the old id and old path from the
			// notification are used.
			FieldId = notification.OldId;
			FieldName = notification.OldEntryPath;
		}
	}
}
