using System.Security.Principal;
using System.Xml;
using System.Globalization;

namespace Obnevio.RepositoryAccess.Discussions
{
    /// <summary>
    /// Represents the watches, if any, that are registered for a discussion.
    /// </summary>
    /// <remarks>
    /// Each watch on a discussion specifies three properties — the user's
    /// identity (the <see cref="UserSid">UserSid</see> property), the
    /// conditions for notification (the <see cref="Scope">Scope</see> property),
    /// and a document template for formatting the notification message (the
    /// <see cref="AlertTemplateId">AlertTemplateId</see> property).
    /// </remarks>
    public class DiscussionWatch
    {
        /// <summary>
        /// The Windows SID of the user or group this watch notifies.
        /// </summary>
        /// <remarks>
        /// While submitting watch information, this property may be null;
        /// the server will interpret a null value as if it were the SID
        /// of the current user (that is, the user of the current session).
        /// While retrieving watch information, this property
        /// will never be null; it will specify a user or group identity
        /// to which this watch applies.
        /// </remarks>
        public SecurityIdentifier UserSid { get; set; }

        /// <summary>
        /// The ID of the document template containing the formatting for
        /// the message sent in response to the watch.
        /// </summary>
        /// <remarks>
        /// The value of this property may be zero to indicate that the user's
        /// default document template should be used; it will be zero for all
        /// but one user, group, or e-mail address watch for a given discussion.
        /// If this property contains a non-zero value, it is the entry ID
        /// of the document.
        /// </remarks>
        public int AlertTemplateId { get; set; }

        /// <summary>
        /// The e-mail address to send watch notifications.
        /// </summary>
        /// <remarks>
        /// The value of this property may be null to indicate that the
        /// default e-mail address should be used; it will be null for all
        /// but one user, group, or e-mail address watch for a given discussion.
        /// </remarks>
        public string EmailAddress { get; set; }

        /// <summary>
        /// The conditions for notification of the watch.
        /// </summary>
        /// <remarks>
        /// The watch notification logic considers all watches registered for
        /// the current user and for all the groups of which the user belongs,
        /// choosing the one most compatible with the watch notification conditions.
        /// As a matter of priority, document watches are preferred to watch containers,
        /// and individual user or group watches are preferred to a set of watches
        /// for which the current user is a member.
        /// </remarks>
        public DiscussionWatchScope Scope { get; set; }

        /// <summary>
        /// How attachments are handled in the watch notifications.
        /// </summary>
        public DiscussionWatchAttachmentDisposition AttachmentDisposition { get; set; }

        /// <summary>
        /// Reads attributes of the current element; an absent attribute leaves the property
        /// unchanged. Enum values are cast from integers without range checks, and the reader then
        /// advances one node.
        /// </summary>
        internal void FromXml(XmlReader reader)
        {
            if (reader.GetAttribute("sid") != null)
                UserSid = new SecurityIdentifier(reader.GetAttribute("sid"));
            if (reader.GetAttribute("address") != null)
                EmailAddress = reader.GetAttribute("address");
            if (reader.GetAttribute("alertemplid") != null)
                AlertTemplateId = XmlConvert.ToInt32(reader.GetAttribute("alertemplid"));
            if (reader.GetAttribute("watchcomments") != null)
                Scope = (DiscussionWatchScope) XmlConvert.ToInt32(reader.GetAttribute("watchcomments"));
            if (reader.GetAttribute("attachdisp") != null)
                AttachmentDisposition = (DiscussionWatchAttachmentDisposition) XmlConvert.ToInt32(reader.GetAttribute("attachdisp"));
            reader.Read();
        }

        /// <summary>
        /// The SID is omitted when null, which the server treats as the current user. The template
        /// id is sent only when positive and the address only when non-empty. Scope and disposition
        /// are always written as integers.
        /// </summary>
        internal void ToXml(XmlWriter writer)
        {
            writer.WriteStartElement("LF", "dwatch", XmlUtil.LfNamespace);
                if (UserSid != null)
                    writer.WriteAttributeString("sid", UserSid.Value);

                if (AlertTemplateId > 0)
                    writer.WriteAttributeString("alertemplid", AlertTemplateId.ToString(CultureInfo.InvariantCulture));

                if (!string.IsNullOrEmpty(EmailAddress))
                    writer.WriteAttributeString("address", EmailAddress);

                writer.WriteAttributeString("watchcomments", ((int)Scope).ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("attachdisp", ((int)AttachmentDisposition).ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }
    }
}
