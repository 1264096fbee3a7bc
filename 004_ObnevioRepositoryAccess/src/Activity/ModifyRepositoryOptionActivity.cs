using System.Xml;

using Obnevio.RepositoryAccess.Properties;
using Obnevio.RepositoryAccess;

namespace Obnevio.RepositoryAccess.Activity
{
	/// <summary>
	/// Records the modification of a Obnevio repository option.
	/// </summary>
	/// <seealso cref="ActivityRecord"/>
	public sealed class ModifyRepositoryOptionActivity : ActivityRecord
	{
		/// <summary>
		/// Gets the option name.
		/// </summary>
		/// <value>The name of the option.</value>
		/// <remarks>
		/// If the value is <b>null</b>, the option name is not initialized. The value is set when the record is obtained from a
		/// <see cref="ActivityLogReader"/>.
		/// </remarks>
		public string OptionName
		{
			get;
			private set;
		}

		/// <summary>
		/// Only a dboption element in the repository namespace is parsed; any other element leaves
		/// OptionName unchanged, possibly null.
		/// </summary>
		internal override void FromXml(XmlReader reader)
		{
			if (reader.LocalName == "dboption" && reader.NamespaceURI == XmlUtil.LfNamespace)
			{
				if (reader.MoveToFirstAttribute())
				{
					do
					{
						if (reader.LocalName == "name")
							OptionName = reader.Value;
					} while (reader.MoveToNextAttribute());
				}
			}
		}

		internal override void ParseFromNotification(Notification notification)
		{
			base.ParseFromNotification(notification);
			// In a notification the option name travels in the entry path field.
			OptionName = notification.EntryPath;
		}
	}
}
