/*
 * Keeps a local copy of the repository's database options as name-to-text pairs, loads it from the
 * server and writes changed entries back. The constructor loads every option at once through
 * Refresh(false). Typed properties then read and write the cached text, converting to int, uint,
 * bool or enums, and a write marks an entry as changed only when its text differs. Nothing reaches
 * the server until Save() or Save(name) sends the changed entries and clears their flags, and
 * Refresh can reload everything, optionally keeping pending edits. The static GetOption and
 * SetOption read or write one option directly, with no instance involved.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Principal;
using System.Xml;

using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Activity;
using Obnevio.RepositoryAccess.Audit;
using Properties = Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public sealed class RepositoryOptions : MarshalByRefObject
    {
        /// <summary>
        /// Stored value of LoggedEntryWriteActivities that stands for every activity; for it the
        /// getter sizes the result from the enum rather than by counting bits.
        /// </summary>
        private const int AllEntryWriteActivities = -1;

        /// <summary>
        /// Fetches one option straight from the server and bypasses any cached instance; the name
        /// match on the reply ignores case.
        /// </summary>
        public static string GetOption(string name, Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("name");

            HttpUrl url = new HttpUrl("/+LF/dboption");
            url.AddPathComponent(name);

            using (HttpRequest request = session.CreateRequest(url))
            {
                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                    // An empty body is rejected as malformed before any XML parsing is tried.
                    if (response.ContentLength == 0)
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    // Scans every dboption element in the reply and returns the text of the first
                    // one whose name attribute matches; if none matches, the reply is treated as
                    // malformed instead of returning null.
                    while (reader.ReadToFollowing("dboption", XmlUtil.LfNamespace))
                    {
                        if (string.Compare(reader.GetAttribute("name"), name, true) == 0)
                            return reader.ReadString();
                    }

                    throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                }
            }
        }

        /// <summary>
        /// Posts one option to the server at once without touching any RepositoryOptions instance,
        /// so a cached copy keeps its old value until it is refreshed.
        /// </summary>
        public static void SetOption(string name, string newValue, Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("name");

            using (HttpRequest request = session.CreateRequest(new HttpUrl("/+LF/dboptions")))
            {
                request.Method = "POST";
                request.ContentType = "application/xml; charset=\"utf-8\"";

                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                writer.WriteStartElement("LF", "dboption", XmlUtil.LfNamespace);
                writer.WriteAttributeString("name", name);
                // A null value is sent as an empty string.
                writer.WriteValue(newValue ?? "");
                writer.WriteEndElement();
                writer.Close();

                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        public Session Session {
            get; private set;
        }

        /// <summary>
        /// Every server call on an instance checks this first and throws NoConnectionException when
        /// there is no session or the session is not authenticated.
        /// </summary>
        public bool IsConnected {
            get { return(Session != null && Session.IsAuthenticated); }
        }



        /// <summary>
        /// Cache keyed by option name as the server spelled it. Refresh(bool) replaces the whole
        /// dictionary, while the setters change entries in place.
        /// </summary>
        private Dictionary<string, OptionValue> options = new Dictionary<string, OptionValue>(8);

        /// <summary>
        /// Loads the options at once, so construction throws NoConnectionException when the session
        /// is null or not authenticated.
        /// </summary>
        public RepositoryOptions(Session session)
        {
            Session = session;
            Refresh(false);
        }

        /// <summary>
        /// Public list of option names. The typed properties below also use keys that are not in
        /// it, such as CurrentAuditEventID and AuditCompressionLevel, so it is not the full set of
        /// keys the cache can hold.
        /// </summary>
        public static string[] SupportedOptions = {
            "Autolockout",
            "PasswordMaxAge",
            "PasswordExpWarning",
            "PasswordMinLength",
            "PasswordCharSets",
            "AuditMask",
            "PasswordCheckName",
            "SaveStickyNoteHistory",
            "UseRecycleBin",
            "RecycleBinDays",
            "LogRetentionDays",
            "NumWipePasses",
            "PasswordReusePeriod",
            "IdleLogoutMinutes",
            "DisplayLastLogin",
            "UnusedAccountLockout",
            "WatermarkHorizontalPosition",
            "WatermarkVerticalPosition",
            "WatermarkHeader",
            "WatermarkFooter",
            "WatermarkHeaderPointSize",
            "WatermarkFooterPointSize",
            "WatermarkPointSize",
            "WatermarkAngle",
            "ConflictNumberWidth",
            "AutoIndex",
            "UseLowResThumbnail",
            "Audit",
            "AuditLog",
            "MaxAuditLogSize",
            "MaxAuditLogInterval",
            "AuditLogArchiveDir",
            "CountToken",
            "DefaultEntryOwner",
            "ReturnFolderChildCount",
            "CompressAuditLogs",
            "CompressAuditLogs",
            "AdminLockout",
		    "RequireUniqueSeriesCode",
            "TransferOrAccessionToNARA",
            "Language",
            "EmailLanguage",
            "BackgroundThumbnailGenerator",
            "SearchCollationRule",
            "LFQLCollationRule",
            "DefaultCollationRule",
            "LoggedEntryWriteActivities",
            "ActivityLogMaxRows",
            "ActivityLogTrimAmount",
            "AuditorErrorMode",
            "AuditTimestamp",
            "AuditorTsaProfileName",
            "VERSCompliance",
            "VersionTrackingDisabled",
        };
        /// <summary>
        /// Raw access to the cached text; a name the server did not return throws
        /// KeyNotFoundException, which TryGetValue avoids.
        /// </summary>
        public string this[string key] {
            get { return options[key].Value; }
        }
        /// <summary>
        /// Lookup that does not throw: it returns false and sets value to null when the option was
        /// not loaded.
        /// </summary>
        public bool TryGetValue(string key, out string value)
        {
            OptionValue optval;
            if (options.TryGetValue(key, out optval))
            {
                value = optval.Value;
                return true;
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Typed properties go through GetInt32 and GetBoolean, which give 0 or false for an option
        /// the server did not return. They also go through SetInt32 and SetBoolean, which add such
        /// an option as a new changed entry.
        /// </summary>
        public int ActivityLogMaxRows {
            get { return GetInt32("ActivityLogMaxRows"); }
            set { SetInt32("ActivityLogMaxRows", value); }
        }

        public bool RequireUniqueSeriesCode {
            get { return GetBoolean("RequireUniqueSeriesCode"); }
            set { SetBoolean("RequireUniqueSeriesCode", value); }
        }

        public bool UseLowResolutionThumbnail {
            get { return GetBoolean("UseLowResThumbnail"); }
            set { SetBoolean("UseLowResThumbnail", value); }
        }

        public int CurrentAuditEventId {
            get { return GetInt32("CurrentAuditEventID"); }
            set { SetInt32("CurrentAuditEventID", value); }
        }

        public bool RecoveryMarkCount {
            get { return GetBoolean("RecoveryMarkCount"); }
            set { SetBoolean("RecoveryMarkCount", value); }
        }

        /// <summary>
        /// Text-valued options, unlike typed ones, index the dictionary directly: reading or
        /// writing one that was not loaded throws KeyNotFoundException instead of adding it, and
        /// null values are refused.
        /// </summary>
        public string ActivityLogTrimAmount {
            get { return this.options["ActivityLogTrimAmount"].Value; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                this.options["ActivityLogTrimAmount"].Value = value;
            }
        }

        public int AccountLockoutThreshold {
            get { return GetInt32("Autolockout"); }
            set { SetInt32("Autolockout", value); }
        }

        public int MaximumPasswordAgeDays {
            get { return GetInt32("PasswordMaxAge"); }
            set { SetInt32("PasswordMaxAge", value); }
        }
        public int PasswordExpirationWarningDays {
            get { return GetInt32("PasswordExpWarning"); }
            set { SetInt32("PasswordExpWarning", value); }
        }
        public int MinimumPasswordLength {
            get { return GetInt32("PasswordMinLength"); }
            set { SetInt32("PasswordMinLength", value); }
        }
        public int PasswordMinimumCharacterSets {
            get { return GetInt32("PasswordCharSets"); }
            set { SetInt32("PasswordCharSets", value); }
        }
        public bool CheckForNameInPassword {
            get { return GetBoolean("PasswordCheckName"); }
            set { SetBoolean("PasswordCheckName", value); }
        }
        public int PasswordReuseCheckDays {
            get { return GetInt32("PasswordReusePeriod"); }
            set { SetInt32("PasswordReusePeriod", value); }
        }
        public int UnusedAccountLockoutDays {
            get { return GetInt32("UnusedAccountLockout"); }
            set { SetInt32("UnusedAccountLockout", value); }
        }
        public int IdleLogoutMinutes {
            get { return GetInt32("IdleLogoutMinutes"); }
            set { SetInt32("IdleLogoutMinutes", value); }
        }

        public bool DisplayLastLogin {
            get { return GetBoolean("DisplayLastLogin"); }
            set { SetBoolean("DisplayLastLogin", value); }
        }

        /// <summary>
        /// The mask is stored as unsigned text and cast through int in both directions; in the
        /// default unchecked context a stored 4294967295 reads back as (AuditClasses)(-1).
        /// </summary>
        public AuditClasses GlobalAuditMask {
            get { return (AuditClasses)(int)GetUInt32("AuditMask"); }
            set { SetUInt32("AuditMask", (uint)(int)value); }
        }

        public bool SaveStickyNoteHistory {
            get { return GetBoolean("SaveStickyNoteHistory"); }
            set { SetBoolean("SaveStickyNoteHistory", value); }
        }

        public bool UseRecycleBin {
            get { return GetBoolean("UseRecycleBin"); }
            set { SetBoolean("UseRecycleBin", value); }
        }

        public int RecycleBinRetentionDays {
            get { return GetInt32("RecycleBinDays"); }
            set { SetInt32("RecycleBinDays", value); }
        }
        public int LogRetentionDays {
            get { return GetInt32("LogRetentionDays"); }
            set { SetInt32("LogRetentionDays", value); }
        }
        public int NumberOfWipePasses {
            get { return GetInt32("NumWipePasses"); }
            set { SetInt32("NumWipePasses", value); }
        }



        /// <summary>
        /// Combined view over the two coordinate options. The getter maps both through
        /// ProtocolUtil.ConvertToWMPosition, and the setter splits the value into x and y and
        /// writes both, each marked changed only if its text differs.
        /// </summary>
        public WatermarkPosition WatermarkPosition {
            get
            {
                return ProtocolUtil.ConvertToWMPosition(WatermarkXPosition, WatermarkYPosition);
            }
            set
            {
                int x;
                int y;
                ProtocolUtil.ConvertFromWMPosition(value, out x, out y);
                WatermarkXPosition = x;
                WatermarkYPosition = y;
            }
        }
        public int WatermarkXPosition {
            get { return GetInt32("WatermarkHorizontalPosition"); }
            set { SetInt32("WatermarkHorizontalPosition", value); }
        }
        public int WatermarkYPosition {
            get { return GetInt32("WatermarkVerticalPosition"); }
            set { SetInt32("WatermarkVerticalPosition", value); }
        }

        public string WatermarkHeader {
            get
            {
                return options["WatermarkHeader"].Value;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                options["WatermarkHeader"].Value = value;
            }
        }

        public string WatermarkFooter {
            get
            {
                return options["WatermarkFooter"].Value;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                options["WatermarkFooter"].Value = value;
            }
        }

        public int WatermarkHeaderPointSize {
            get { return GetInt32("WatermarkHeaderPointSize"); }
            set { SetInt32("WatermarkHeaderPointSize", value); }
        }
        public int WatermarkFooterPointSize {
            get { return GetInt32("WatermarkFooterPointSize"); }
            set { SetInt32("WatermarkFooterPointSize", value); }
        }
        public int WatermarkPointSize {
            get { return GetInt32("WatermarkPointSize"); }
            set { SetInt32("WatermarkPointSize", value); }
        }
        public int WatermarkRotationAngle {
            get { return GetInt32("WatermarkAngle"); }
            set { SetInt32("WatermarkAngle", value); }
        }



        public int CounterTokenValue {
            get { return GetInt32("CountToken"); }
            set { SetInt32("CountToken", value); }
        }
        public int ConflictNumberWidth {
            get { return GetInt32("ConflictNumberWidth"); }
            set { SetInt32("ConflictNumberWidth", value); }
        }

        public bool ReturnFolderChildCount {
            get { return GetBoolean("ReturnFolderChildCount"); }
            set { SetBoolean("ReturnFolderChildCount", value); }
        }
        public string DefaultEntryOwnerSid {
            get
            {
                return options["DefaultEntryOwner"].Value;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                options["DefaultEntryOwner"].Value = value;
            }
        }
        public bool AutomaticallyIndex {
            get { return GetBoolean("AutoIndex"); }
            set { SetBoolean("AutoIndex", value); }
        }
        public bool AuditingEnabled {
            get { return GetBoolean("Audit"); }
            set { SetBoolean("Audit", value); }
        }
        public string AuditLogPath {
            get
            {
                return options["AuditLog"].Value;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                options["AuditLog"].Value = value;
            }
        }
        public string AuditLogArchivalDirectory {
            get
            {
                return options["AuditLogArchiveDir"].Value;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                options["AuditLogArchiveDir"].Value = value;
            }
        }
        public int MaximumAuditLogSizeMB {
            get { return GetInt32("MaxAuditLogSize"); }
            set { SetInt32("MaxAuditLogSize", value); }
        }
        public int MaximumAuditLogAgeDays {
            get { return GetInt32("MaxAuditLogInterval"); }
            set { SetInt32("MaxAuditLogInterval", value); }
        }
        public bool CompressAuditLogs {
            get { return GetBoolean("CompressAuditLogs"); }
            set { SetBoolean("CompressAuditLogs", value); }
        }

        public bool AdminLockout {
            get { return GetBoolean("AdminLockout"); }
            set { SetBoolean("AdminLockout", value); }
        }

        public bool TransferOrAccessionToNARA {
            get { return GetBoolean("TransferOrAccessionToNARA"); }
            set { SetBoolean("TransferOrAccessionToNARA", value); }
        }
        public int AuditCompressionLevel {
            get { return GetInt32("AuditCompressionLevel"); }
            set { SetInt32("AuditCompressionLevel", value); }
        }
        public int VolumeCompressionLevel {
            get { return GetInt32("VolumeCompressionLevel"); }
            set { SetInt32("VolumeCompressionLevel", value); }
        }

        public string Language {
            get
            {
                return options["Language"].Value;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                options["Language"].Value = value;
            }
        }

        public string EmailLanguage {
            get
            {
                return options["EmailLanguage"].Value;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                options["EmailLanguage"].Value = value;
            }
        }

        public bool BackgroundThumbnailGenerator {
            get { return GetBoolean("BackgroundThumbnailGenerator"); }
            set { SetBoolean("BackgroundThumbnailGenerator", value); }
        }

        public string SearchCollationRule {
            get
            {
                return options["SearchCollationRule"].Value;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                options["SearchCollationRule"].Value = value;
            }
        }

        public string LFQLCollationRule {
            get
            {
                return options["LFQLCollationRule"].Value;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                options["LFQLCollationRule"].Value = value;
            }
        }

        /// <summary>
        /// No setter is exposed, so this option changes only through a refresh or through the
        /// static SetOption.
        /// </summary>
        public string DefaultCollationRule {
            get
            {
                return options["DefaultCollationRule"].Value;
            }
        }
        
        /// <summary>
        /// The stored option is a bit mask of ActivityType values. The getter expands it into an
        /// array of the matching enum values, and the setter ORs an array back into a mask.
        /// </summary>
        public ActivityType[] LoggedEntryWriteActivities {
            get
            {
                int count = 0;
                int flags = GetInt32("LoggedEntryWriteActivities");
                Array values = Enum.GetValues(typeof(ActivityType));
                // With every bit set, each enum value that has a nonzero bit matches, and the
                // array is sized one less than the number of enum values.
                if (flags == AllEntryWriteActivities)
                    count = values.Length - 1;
                else
                {
                    // this bit twiddle operation counts and clears one bit at each time. 
                    // so the number of nonzero bit alerts the count of activity types
                    for (int i = flags; i != 0; count++)
                        i &= (i - 1);
                }

                // Example: flags 6 (binary 110) takes two passes of the loop, 6&5=4 and then
                // 4&3=0, so the array gets two slots.
                ActivityType[] types = new ActivityType[count];
                // Enum values are walked in the order Enum.GetValues returns them, and a value is
                // kept when it shares any bit with flags; the typeIndex bound stops filling once
                // the array is full.
                for (int valIndex = 0, typeIndex = 0; valIndex < values.Length && typeIndex < count; ++valIndex)
                {
                    ActivityType empti = (ActivityType)values.GetValue(valIndex);
                    if ((flags & (int)empti) != 0)
                        types[typeIndex++] = empti;
                }
                return types;
            }
            set
            {
                int flags = 0;
                // A null or empty array stores 0, which clears every activity.
                if (value != null)
                {
                    foreach (ActivityType type in value)
                        flags |= (int)type;
                }
                SetInt32("LoggedEntryWriteActivities", flags);
            }
        }

        /// <summary>
        /// Read-modify-write on the cached mask only, sent with the next Save; example: flags 4
        /// with a type of value 2 gives 6.
        /// </summary>
        public void AddLoggedEntryWriteActivity(ActivityType type)
        {
            int old_flags = GetInt32("LoggedEntryWriteActivities");
            SetInt32("LoggedEntryWriteActivities", old_flags | (int)type);
        }

        /// <summary>
        /// Clears the type's bits and keeps the rest; example: flags 6 with a type of value 2
        /// leaves 4.
        /// </summary>
        public void RemoveLoggedEntryWriteActivity(ActivityType type)
        {
            int old_flags = GetInt32("LoggedEntryWriteActivities");

            SetInt32("LoggedEntryWriteActivities", old_flags & (~(int)type));
        }

        /// <summary>
        /// Same as assigning an empty array: the mask becomes 0 and is sent on the next Save.
        /// </summary>
        public void ResetLoggedEntryWriteActivities()
        {
            SetInt32("LoggedEntryWriteActivities", 0);
        }

        public AuditorErrorMode AuditorErrorMode {
            // The stored integer is cast directly to AuditorErrorMode, and the enum is cast back
            // to int when written.
            get { return (AuditorErrorMode)GetInt32("AuditorErrorMode"); }
            set { SetInt32("AuditorErrorMode", (int)value); }
        }

        public bool TimestampAuditRecords {
            get { return GetBoolean("AuditTimestamp"); }
            set { SetBoolean("AuditTimestamp", value); }
        }

        public string AuditorTsaProfileName {
            get
            {
                return options["AuditorTsaProfileName"].Value;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                options["AuditorTsaProfileName"].Value = value;
            }
        }

        public bool VERSCompliance {
            get { return GetBoolean("VERSCompliance"); }
            set { SetBoolean("VERSCompliance", value); }
        }

        public bool VersionTrackingDisabled {
            get { return GetBoolean("VersionTrackingDisabled"); }
            set { SetBoolean("VersionTrackingDisabled", value); }
        }

        /// <summary>
        /// Only the texts "1", "true" and "T" read as true; any other text, including "True" or
        /// "0", and a missing option read as false.
        /// </summary>
        private bool GetBoolean(string key)
        {
            OptionValue optval;
            return (options.TryGetValue(key, out optval) && (optval.Value == "1" || optval.Value == "true" || optval.Value == "T"));
        }
        /// <summary>
        /// Writes "1" or "0"; an option missing from the cache is added as a new entry, and since
        /// its text differs from the initial null it is marked changed and Save will send it.
        /// </summary>
        private void SetBoolean(string key, bool value)
        {
            OptionValue optval;
            if (options.TryGetValue(key, out optval))
                optval.Value = (value ? "1" : "0");
            else
                options[key] = new OptionValue { Value = (value ? "1" : "0") };
        }
        /// <summary>
        /// A missing option reads as 0; text that is not a valid xs:int makes XmlConvert.ToInt32
        /// throw.
        /// </summary>
        private int GetInt32(string key)
        {
            OptionValue optval;
            if (options.TryGetValue(key, out optval))
                return XmlConvert.ToInt32(optval.Value);
            else
                return 0;
        }
        private void SetInt32(string key, int value)
        {
            OptionValue optval;
            if (options.TryGetValue(key, out optval))
                optval.Value = XmlConvert.ToString(value);
            else
                options[key] = new OptionValue { Value = XmlConvert.ToString(value) };
        }
        /// <summary>
        /// Parsed by XmlUtil.ToUInt32; a missing option reads as 0.
        /// </summary>
        private uint GetUInt32(string key)
        {
            OptionValue optval;
            if (options.TryGetValue(key, out optval))
                return XmlUtil.ToUInt32(optval.Value);
            else
                return 0;
        }
        /// <summary>
        /// Written in unsigned form, so values above int.MaxValue keep their digits, for example
        /// 4294967295.
        /// </summary>
        private void SetUInt32(string key, uint value)
        {
            OptionValue optval;
            if (options.TryGetValue(key, out optval))
                optval.Value = XmlConvert.ToString(value);
            else
                options[key] = new OptionValue { Value = XmlConvert.ToString(value) };
        }

        /// <summary>
        /// True only for a cached option whose text was set to something different since it was
        /// last loaded or saved.
        /// </summary>
        private bool HasOptionChanged(string name)
        {
            OptionValue optval;
            return options.TryGetValue(name, out optval) && optval.IsChanged;
        }

        /// <summary>
        /// Holds one option's text with a changed flag; Refresh(true) moves the same objects into
        /// the new dictionary, so the flag travels with the entry.
        /// </summary>
        private class OptionValue
        {
            private string val;
            public bool IsChanged {
                get; set;
            }
            public string Value {
                get { return val; }
                set
                {
                    // Strings compare by value, so assigning the same text leaves IsChanged as it
                    // was; the flag is set here but cleared only by the code that loads or saves
                    // the option.
                    if (value != val)
                    {
                        this.val = value;
                        IsChanged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Reloads one option from the server and drops any local edit to it; the name must already
        /// be in the cache, or the dictionary indexer throws KeyNotFoundException.
        /// </summary>
        public void Refresh(string name)
        {
            if (!IsConnected)
                throw new NoConnectionException();
            options[name].Value = GetOption(name, Session);
            // Cleared after the assignment because the Value setter marks the entry changed
            // whenever the server text differs from the cached text.
            options[name].IsChanged = false;
        }

        public void Save(string name)
        {
            if (!IsConnected)
                throw new NoConnectionException();
            // Unchanged options are not sent, and the flag is cleared only after SetOption
            // returns, so a failed request leaves it set for another try.
            if (!options[name].IsChanged)
                return;
            SetOption(name, options[name].Value, Session);
            options[name].IsChanged = false;
        }

        /// <summary>
        /// Rebuilds the cache from one GET of all options. With keepChanges, options edited locally
        /// keep their edited values and stay marked changed, while every other entry takes the
        /// server's value and unchanged entries the server no longer returns are dropped.
        /// </summary>
        public void Refresh(bool keepChanges)
        {
            if (!IsConnected)
                throw new NoConnectionException();
            if (options == null)
                keepChanges = false;

            using (HttpRequest request = Session.CreateRequest(new HttpUrl("/+LF/dboptions")))
            {
                using (HttpResponse response = Session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                    if (response.ContentLength == 0)
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

                    // Parsed into a new dictionary that replaces the cache only at the end, so a
                    // failure while reading leaves the existing cache as it was.
                    Dictionary<string, OptionValue> opts = new Dictionary<string, OptionValue>(8);

                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    if (!reader.ReadToFollowing("dboptions", XmlUtil.LfNamespace))
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                    // Steps into the children of dboptions; the loop ends at its end tag or at the
                    // end of the stream.
                    reader.Read();
                    while (!reader.EOF)
                    {
                        if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == XmlUtil.LfNamespace && reader.LocalName == "dboptions")
                            break;
                        if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace && reader.LocalName == "dboption")
                        {
                            string key = reader.GetAttribute("name");
                            string val = reader.ReadString();
                            // With keepChanges, the server value is ignored for any option the
                            // cache holds as changed, and the changed entry is copied in after the
                            // loop.
                            if (!keepChanges || !HasOptionChanged(key))
                                opts[key] = new OptionValue { Value = val, IsChanged = false };
                        }
                        else if (reader.NodeType == XmlNodeType.Element)
                        {
                            // Skip already moves past the whole unknown element, so the loop
                            // continues without the extra Read below.
                            reader.Skip();
                            continue;
                        }
                        // Moves past text, whitespace, end tags and the option just read.
                        reader.Read();
                        continue;
                    }

                    if (keepChanges)
                    {
                        // Carries over the same OptionValue objects, so their values and changed
                        // flags survive, including options added locally that the server did not
                        // return.
                        foreach (KeyValuePair<string, OptionValue> pair in options)
                        {
                            if (pair.Value.IsChanged)
                                opts[pair.Key] = pair.Value;
                        }
                    }

                    options = opts;
                }
            }
        }

        /// <summary>
        /// Sends all changed options in one POST inside a dboptions element; when nothing has
        /// changed it still posts an empty element.
        /// </summary>
        public void Save()
        {
            if (!IsConnected)
                throw new NoConnectionException();
            using (HttpRequest request = Session.CreateRequest(new HttpUrl("/+LF/dboptions")))
            {
                request.Method = "POST";
                request.ContentType = "application/xml; charset=\"utf-8\"";

                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                writer.WriteStartElement("LF", "dboptions", XmlUtil.LfNamespace);
                foreach (KeyValuePair<string, OptionValue> pair in this.options)
                {
                    if (pair.Value.IsChanged)
                    {
                        writer.WriteStartElement("dboption", XmlUtil.LfNamespace);
                        writer.WriteAttributeString("name", pair.Key);
                        writer.WriteValue(pair.Value.Value);
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
                writer.Close();

                using (HttpResponse response = Session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                    // Flags are cleared only after a 200 reply; on any other status the decoded
                    // error is thrown first, so every edit stays pending for a later Save.
                    foreach (KeyValuePair<string, OptionValue> pair in this.options)
                    {
                        if (pair.Value.IsChanged)
                            pair.Value.IsChanged = false;
                    }
                }
            }
        }
    }
}
