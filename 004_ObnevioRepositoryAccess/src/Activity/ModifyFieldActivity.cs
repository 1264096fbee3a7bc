using System.Xml;

namespace Obnevio.RepositoryAccess.Activity
{
    /// <summary>
    /// Represents an activity to modify a field.
    /// </summary>
    /// <remarks>The <see cref="ActivityRecord.ActivityType"/> is <see cref="ActivityType.ModifyField"/>.</remarks>
    public sealed class ModifyFieldActivity : ActivityRecord
    {
        #region Properties

        /// <summary>
        /// Gets the name of the field being modified. This value may not reflect the final name of the field.
        /// </summary>
        public string FieldName { get; private set; }
        
        /// <summary>
        /// Gets the LF Engine ID of he field being modified. This value may not reflect the final ID of the field.
        /// </summary>
        public int FieldId{ get; private set; }

        #endregion

        #region Internal Methods

        internal override void FromXml(XmlReader reader)
        {
            // Only a prop element in the cr namespace carries the field data; any other element
            // leaves FieldName and FieldId unset.
            if (reader.LocalName != "prop" || reader.NamespaceURI != "http://obnevio.com/namespaces/cr/")
            {
                return;
            }

            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    if (reader.LocalName == "id")
                    {
                        this.FieldId = XmlConvert.ToInt32(reader.Value);
                    }
                    else if (reader.LocalName == "name")
                    {
                        this.FieldName = reader.Value;
                    }
                }
                while (reader.MoveToNextAttribute());
            }
        }

        internal override void ParseFromNotification(Notification notification)
        {
            base.ParseFromNotification(notification);
            // In a notification, the field name comes from EntryPath and the field ID from Id.
            this.FieldName = notification.EntryPath;
            this.FieldId = notification.Id;
        }

        #endregion
    }
}
