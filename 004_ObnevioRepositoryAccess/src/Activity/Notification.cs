using System;
using System.Security.Principal;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

namespace Obnevio.RepositoryAccess.Activity
{
    /// <summary>
    /// A notification of a single event of interest.
    /// </summary>
    /// <remarks>
    /// Not every notification includes every piece of information.
    /// If there are pieces of information missing from the notification, their values will be meaningless.
    /// Whether and what notifications will be sent is specified when performing a subscribe call.
    /// </remarks>
    [Serializable]
    public sealed class Notification
    {
        /// <summary>
        /// Gets the subscription ID.
        /// </summary>
        /// <remarks>
        /// This is the value of the subscription that generated this notification.
        /// </remarks>
        public Int32 SubscriptionId { get; internal set; }
        /// <summary>
        /// Gets the sequentail number of this notification.
        /// </summary>
        /// <remarks>
        /// This number uniquely identifies this notification from all previously raised notifications.
        /// </remarks>
        public Int64 SequenceNumber { get; internal set; }
        /// <summary>
        /// Gets the number of notifications missed between the last notification and this notification.
        /// </summary>
        /// <remarks>
        /// For instance, consider a situation where you receive notification #4563 immediately followed by notification #4565
        /// without notification #4564 ever being received. You can infer that exactly one notification has been lost, and
        /// this property's value will be one.
        /// </remarks>
        public Int32 MissedNotifications { get; private set; }
        /// <summary>
        /// Gets type of activity for this notification, which can be used to distinguish how to cast the return value
        /// of <see cref="GetActivityRecord"/>
        /// </summary>
        public ActivityType ActivityType { get; private set; }
        /// <summary>
        /// Gets the SID of the user responsible for causing the notification.
        /// </summary>
        internal SecurityIdentifier UserSid { get; set; }
        /// <summary>
        /// Gets the name of the user responsible for causing the notification.
        /// </summary>
        internal string UserName { get; set; }
        /// <summary>
        /// Gets the session ID of the user responsible for causing the notification.
        /// </summary>
        public Int32 SessionId { get; private set; }

        internal string EntryPath { get; set; }
        internal string OldEntryPath { get; set; }

        internal Int32 Id { get; set; }
        internal Int32 OldId { get; set; }
        internal Int32 TargetId { get; set; }

        internal Guid Uuid { get; set; }
        internal Guid OldUuid { get; set; }
        internal Guid TargetUuid { get; set; }

        internal EntryType EntryType { get; set; }
        internal EntryType TargetEntryType { get; set; }

        /// <summary>
        /// Gets the activitymask.
        /// </summary>
        internal Int32 ActivityMask { get; set; }
        internal Int32 SignatureId { get; set; }
        internal Int64 HighestASN { get; set; }
        internal Int64 LowestASN { get; set; }
        internal Int32 CountASN { get; set; }
        internal Int32 Version { get; set; }
        internal Int32 VersioningAction { get; set; }
        /// <summary>
        /// Null means the server version did not send the flag, as distinct from false.
        /// </summary>
        internal Boolean? Islocked { get; set; }
        internal Boolean? IsVersioned { get; set; }

        /// <summary>
        /// Gets the activity record. 
        /// </summary>
        /// <returns>Activity record for the notification.</returns>
        /// <remarks>
        /// This method returns a different object depending on the notification
        /// type, please see <see cref="ActivityRecord"/> for a list of undocumented.
        /// </remarks>
        public ActivityRecord GetActivityRecord()
        {
            ActivityRecord ar;

            switch (ActivityType)
            {
                case ActivityType.CreateEntry:
                    ar = new CreateEntryActivity();
                    break;
                case ActivityType.DeleteEntry:
                    ar = new DeleteEntryActivity();
                    break;
                case ActivityType.MoveEntry:
                    ar = new MoveEntryActivity();
                    break;
                case ActivityType.CopyEntry:
                    ar = new CopyEntryActivity();
                    break;
                case ActivityType.DeleteField:
                    ar = new DeleteFieldActivity();
                    break;
                case ActivityType.ModifyField:
                    ar = new ModifyFieldActivity();
                    break;
                case ActivityType.SetRepositoryOption:
                    ar = new ModifyRepositoryOptionActivity();
                    break;
                case ActivityType.ReleaseEntry:
                    ar = new ReleaseEntryActivity();
                    break;
                case ActivityType.RestoreEntry:
                    ar = new RestoreEntryActivity();
                    break;
                case ActivityType.CreateDocumentSignature:
                    ar = new CreateDocumentSignatureActivity();
                    break;
                case ActivityType.DeleteDocumentSignature:
                    ar = new DeleteDocumentSignatureActivity();
                    break;
                case ActivityType.Versioning:
                    ar = new VersioningActivity();
                    break;
                default:
                    // Unknown activity types yield null rather than throwing, so callers must
                    // check the result.
                    return null;
            }

            ar.ParseFromNotification(this);
            return ar;
        }

        /// <summary>
        /// Internal function to parse the notification frame
        /// </summary>
        /// <param name="frame">The frame to parse</param>
        /// <param name="lfVer">The server version</param>
        /// <returns>True for success</returns>
        internal bool ParseNotification(LrnpFrame frame, LFVersion lfVer)
        {
            SubscriptionId = frame.ChannelNumber;
            byte[] payload = frame.Payload;
            /* Sanity check: a message this small can never be a valid notification message. */
            if (payload.Length < 12)
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

            // Decoded as ASCII, so any bytes above 127 turn into '?' before parsing.
            string notify = Encoding.ASCII.GetString(payload);

            // If Obnevio server is version 8.3, then skip the header 
            if (notify.StartsWith("Content-type:", StringComparison.OrdinalIgnoreCase))
                notify = notify.Substring(notify.IndexOf("\r\n", StringComparison.Ordinal) + 4);

            // Fields are separated by single spaces, so a double space yields an empty field that
            // fails when it is parsed. Paths must not contain raw spaces.
            Queue<string> fs = new Queue<string>(notify.Split(' '));

            // Only the first four fields are checked here. Missing later fields make Dequeue throw
            // InvalidOperationException, not MalformedDataException.
            if (fs.Count < 4)
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

            string word = fs.Dequeue();
            if (word != "NOTIFICATION")
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

            // unescape the data in case there are % characters in the path.
            string URI = fs.Dequeue();
            // The unescaped URI is not stored. It is read only so that the field order stays in
            // step.
            URI = ProtocolUtil.UnescapeDataString(URI);

            SessionId = System.Int32.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
            string op = fs.Dequeue();
            SequenceNumber = System.Int64.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
            if (SequenceNumber < 0)
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

            // Fields after the SID depend on the operation. Each branch must read them in exactly
            // the server's order, or every later field shifts.
            UserSid = new SecurityIdentifier(fs.Dequeue());

            if (op == "CREATE")
            {
                ActivityType = ActivityType.CreateEntry;

                EntryPath = ParseEntryPath(fs.Dequeue());
                Uuid = new Guid(fs.Dequeue());
                Id = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
                // The lock flag is present only for server version 830 and up. It is 1 for locked,
                // and any other number means not locked.
                if ((int)lfVer >= 830)
                {
                    string lockToken = fs.Dequeue();
                    Islocked = (int.Parse(lockToken, CultureInfo.InvariantCulture) == 1) ? true : false;
                }
                EntryType = ParseEntryType(fs.Dequeue());
                // Shortcuts carry three extra fields for their target. For other entries the
                // target fields mirror the entry itself so consumers can read them the same way.
                if (EntryType == EntryType.Shortcut)
                {
                    TargetId = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
                    TargetEntryType = ParseEntryType(fs.Dequeue());
                    TargetUuid = new Guid(fs.Dequeue());
                }
                else
                {
                    TargetId = Id;
                    TargetEntryType = EntryType;
                    TargetUuid = Uuid;
                }
            }
            else if (op == "DELETE")
            {
                ActivityType = ActivityType.DeleteEntry;

                OldEntryPath = ParseEntryPath(fs.Dequeue());
                OldUuid = new Guid(fs.Dequeue());
                OldId = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);

                EntryType = ParseEntryType(fs.Dequeue());
                if (EntryType == EntryType.Shortcut)
                {
                    TargetId = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
                    TargetEntryType = ParseEntryType(fs.Dequeue());
                    TargetUuid = new Guid(fs.Dequeue());
                }
                else
                {
                    TargetId = OldId;
                    TargetEntryType = EntryType;
                    TargetUuid = OldUuid;
                }
            }
            else if (op == "MOVE")
            {
                ActivityType = ActivityType.MoveEntry;

                EntryPath = ParseEntryPath(fs.Dequeue());
                OldEntryPath = ParseEntryPath(fs.Dequeue());
                Uuid = new Guid(fs.Dequeue());
                // A move keeps the entry's identity, so its old and new UUID and ID are the same
                // value.
                OldUuid = Uuid;
                Id = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
                OldId = Id;
                EntryType = ParseEntryType(fs.Dequeue());
                if (EntryType == EntryType.Shortcut)
                {
                    TargetId = System.Int32.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
                    TargetEntryType = ParseEntryType(fs.Dequeue());
                    TargetUuid = new Guid(fs.Dequeue());
                }
                else
                {
                    TargetId = Id;
                    TargetEntryType = EntryType;
                    TargetUuid = Uuid;
                }
            }
            else if (op == "COPY")
            {
                ActivityType = ActivityType.CopyEntry;

                EntryPath = ParseEntryPath(fs.Dequeue());
                Uuid = new Guid(fs.Dequeue());
                Id = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);

                OldEntryPath = ParseEntryPath(fs.Dequeue());
                OldUuid = new Guid(fs.Dequeue());
                OldId = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);

                EntryType = ParseEntryType(fs.Dequeue());
                if (EntryType == EntryType.Shortcut)
                {
                    TargetId = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
                    TargetEntryType = ParseEntryType(fs.Dequeue());
                    TargetUuid = new Guid(fs.Dequeue());
                }
                else
                {
                    TargetId = Id;
                    TargetEntryType = EntryType;
                    TargetUuid = Uuid;
                }
            }
            else if (op == "DELETE_PROP")
            {
                ActivityType = ActivityType.DeleteField;

                OldEntryPath = ParseEntryPath(fs.Dequeue());
                OldId = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
            }
            else if (op == "UPDATE_PROP")
            {
                ActivityType = ActivityType.ModifyField;

                EntryPath = ParseEntryPath(fs.Dequeue());
                Id = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
            }
            else if (op == "UPDATE_DBOPTION")
            {
                ActivityType = ActivityType.SetRepositoryOption;

                EntryPath = ParseEntryPath(fs.Dequeue());
            }
            else if (op == "RELEASE")
            {
                ActivityType = ActivityType.ReleaseEntry;

                string actionMask = fs.Dequeue();
                ActivityMask = int.Parse(actionMask, CultureInfo.InvariantCulture);

                EntryPath = ParseEntryPath(fs.Dequeue());
                Uuid = new Guid(fs.Dequeue());
                Id = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
                if ((int)lfVer >= 830)
                {
                    string isVersioned = fs.Dequeue();
                    IsVersioned = (int.Parse(isVersioned, CultureInfo.InvariantCulture) == 1);
                }
                EntryType = ParseEntryType(fs.Dequeue());
                // The ASN triple is optional. Three or more remaining fields are read as lowest,
                // highest and count. With fewer, all three are zero.
                if (fs.Count >= 3)
                {
                    LowestASN = long.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
                    HighestASN = long.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
                    CountASN = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
                }
                else
                {
                    LowestASN = 0;
                    HighestASN = 0;
                    CountASN = 0;
                }
            }
            else if (op == "RESTORE")
            {
                ActivityType = ActivityType.RestoreEntry;

                EntryPath = ParseEntryPath(fs.Dequeue());
                Uuid = new Guid(fs.Dequeue());
                Id = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
                EntryType = ParseEntryType(fs.Dequeue());
            }
            else if (op == "CREATE_SIGNATURE")
            {
                ActivityType = ActivityType.CreateDocumentSignature;

                EntryPath = ParseEntryPath(fs.Dequeue());
                Uuid = new Guid(fs.Dequeue());
                Id = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
                SignatureId = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
            }
            else if (op == "DELETE_SIGNATURE")
            {
                ActivityType = ActivityType.DeleteDocumentSignature;

                EntryPath = ParseEntryPath(fs.Dequeue());
                Uuid = new Guid(fs.Dequeue());
                Id = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
                SignatureId = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
            }
            else if (op == "CHECKOUT" || op == "CHECKIN")
            {
                ActivityType = ActivityType.Versioning;

                EntryPath = ParseEntryPath(fs.Dequeue());
                Uuid = new Guid(fs.Dequeue());
                Id = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
                Version = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
                VersioningAction = int.Parse(fs.Dequeue(), CultureInfo.InvariantCulture);
            }
            else
            {
                // Returns false without throwing. Fields parsed so far, such as SessionId and
                // UserSid, are left set.
                return false; // Unknown notification type
            }
            // Handle the missing notification
            if (fs.Count > 0)
            {
                string tempStr = fs.Peek();
                while (fs.Count > 0)
                {
                    tempStr = fs.Dequeue();
                }
                MissedNotifications = int.Parse(tempStr, CultureInfo.InvariantCulture);
            }
            return true;
        }

        internal static EntryType ParseEntryType(string strEntryType)
        {
            switch (strEntryType)
            {
                case "F":
                    return Obnevio.RepositoryAccess.EntryType.Folder;
                case "D":
                    return Obnevio.RepositoryAccess.EntryType.Document;
                case "S":
                    return Obnevio.RepositoryAccess.EntryType.Shortcut;
                case "RS":
                    return Obnevio.RepositoryAccess.EntryType.RecordSeries;
                default:
                    // Codes other than F, D, S and RS are treated as a malformed message.
                    throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
            }
        }	// end of ParseEntryType()

        internal static string ParseEntryPath(string unescapedEntryPath)
        {
            // The raw path is unescaped first and then turned into the user-facing form by
            // ToUserPath.
            return ProtocolUtil.ToUserPath(ProtocolUtil.UnescapeDataString(unescapedEntryPath));
        }
    }
}
