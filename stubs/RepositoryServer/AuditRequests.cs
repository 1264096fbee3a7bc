// Stand-in for the repository server's audit trail: the server records the account, security,
// signature and custom events it carries out in its current audit log, in the binary log format
// 004's AuditRecordReader reads; a rollover archives the current log and starts a new one. This
// part answers /+LF/auditlog (list archived logs, read the current log, a named one or a date
// range, filtered by audit classes and entry ids; roll over; delete), /+LF/customaudit (custom
// audit reasons, and POST of a custom event) and /+LF/auditreason (the reasons a trustee gives for
// an event type, and POST of an event a client reports, such as printing a document). Reading logs
// needs the view-audit privilege, rolling over and deleting them the configure-audit privilege.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    /// <summary>
    /// The audit event types the server records (the same numbers as 004's AuditEventType).
    /// </summary>
    internal enum AuditEvent
    {
        CreateAccount = 7,
        DeleteAccount = 8,
        ModifyAccount = 9,
        ChangeGroupMembership = 10,
        ChangePassword = 11,
        WriteVolumeSD = 19,
        ExportDocument = 32,
        PrintDocument = 33,
        ViewDocument = 34,
        WriteEntrySD = 45,
        WriteFieldSD = 49,
        WriteTemplateSD = 57,
        PurgeAuditLogs = 94,
        ChangeEntryOwner = 97,
        CustomAudit = 105,
        WriteSecDescTag = 119,
        CreateDocumentSignature = 130,
        DeleteDocumentSignature = 131,
    }

    internal sealed class AuditRecord
    {
        public long Id;
        public AuditEvent Type;
        public bool Success;
        public DateTime Time;
        public int SessionId;
        public string UserName;
        public string Sid;
        public int EntryId;
        public byte[] Data;

        /// <summary>
        /// The audit class (004's AuditClasses) the event belongs to.
        /// </summary>
        public uint Class
        {
            get
            {
                switch (Type)
                {
                    case AuditEvent.WriteVolumeSD: return 0x40;
                    case AuditEvent.ExportDocument:
                    case AuditEvent.PrintDocument: return 0x01000000;
                    case AuditEvent.ViewDocument: return 0x00400000;
                    case AuditEvent.WriteEntrySD:
                    case AuditEvent.ChangeEntryOwner:
                    case AuditEvent.CreateDocumentSignature:
                    case AuditEvent.DeleteDocumentSignature: return 0x400;
                    case AuditEvent.WriteFieldSD:
                    case AuditEvent.WriteTemplateSD:
                    case AuditEvent.WriteSecDescTag: return 0x1000;
                    case AuditEvent.PurgeAuditLogs: return 0x4;
                    case AuditEvent.CustomAudit: return 0x10000000;
                    default: return 0x10;
                }
            }
        }
    }

    /// <summary>
    /// A reason a trustee may give for an audit event type.
    /// </summary>
    internal sealed class AuditReasonRecord
    {
        public int Id;
        public string Sid;
        public int EventType;
        public string Text = "";
    }

    internal sealed class AuditLogFile
    {
        public string Name;
        public Guid Guid = Guid.NewGuid();
        public DateTime Start = DateTime.UtcNow;
        public DateTime End;
        public List<AuditRecord> Records = new List<AuditRecord>();
    }

    public sealed partial class RepositoryServer
    {
        private const int AuditLogMagic = 0x3FA57C11;

        private readonly Guid repositoryGuid = Guid.NewGuid();
        private AuditLogFile currentAuditLog = new AuditLogFile();
        private readonly List<AuditLogFile> archivedAuditLogs = new List<AuditLogFile>();
        private long nextAuditEventId = 1;
        private int nextArchivedLog = 1;
        private readonly SortedDictionary<int, string> customAuditReasons = new SortedDictionary<int, string>();
        private int nextCustomAuditReasonId = 1;
        private readonly List<AuditReasonRecord> auditReasons = new List<AuditReasonRecord>();
        private int nextAuditReasonId = 1;
        private const int AuditReasonNotFound = 9125;
        private const int BadAuditReason = 9126;

        /// <summary>
        /// Records an event in the current audit log; what names its object, in UTF-16.
        /// </summary>
        private void Audit(RepositorySession session, AuditEvent type, string what, Entry entry = null, bool success = true, byte[] data = null)
        {
            currentAuditLog.Records.Add(new AuditRecord
            {
                Id = nextAuditEventId++,
                Type = type,
                Success = success,
                Time = DateTime.UtcNow,
                SessionId = session.Id,
                UserName = session.User.Name,
                Sid = session.User.Sid,
                EntryId = entry == null ? 0 : entry.Id,
                Data = data ?? Encoding.Unicode.GetBytes(what),
            });
        }

        private Response AuditLogRequest(Request request, List<string> rest)
        {
            RepositorySession session = CurrentSession(request);
            if (request.Method == "POST" && request.QueryValue("rollover") == "t")
            {
                RequirePrivilege(session, Privilege.ConfigureAudit);
                currentAuditLog.End = DateTime.UtcNow;
                currentAuditLog.Name = string.Format(CultureInfo.InvariantCulture, "{0:D6}.log", nextArchivedLog++);
                archivedAuditLogs.Add(currentAuditLog);
                currentAuditLog = new AuditLogFile();
                return new Response(204);
            }
            if (request.Method == "DELETE")
            {
                RequirePrivilege(session, Privilege.ConfigureAudit);
                string name = (string)ParseBody(request).Element(Cr + "name");
                AuditLogFile log = ArchivedLog(name);
                archivedAuditLogs.Remove(log);
                Audit(session, AuditEvent.PurgeAuditLogs, name);
                return new Response(204);
            }
            if (request.Method != "GET")
            {
                throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on audit logs");
            }
            RequirePrivilege(session, Privilege.ViewAudit);
            if (rest.Count == 0)
            {
                return Xml(200, Collection(archivedAuditLogs.Select(AuditLogXml)));
            }
            AuditLogFile source;
            IEnumerable<AuditRecord> records;
            if (request.QueryValue("current") == "true")
            {
                source = currentAuditLog;
                records = currentAuditLog.Records;
            }
            else if (rest[0] == "DateRange")
            {
                DateTime start = DateTime.Parse(request.QueryValue("startdate"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                DateTime end = DateTime.Parse(request.QueryValue("enddate"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                source = new AuditLogFile { Start = start };
                records = archivedAuditLogs.Concat(new[] { currentAuditLog }).SelectMany(l => l.Records)
                    .Where(r => r.Time >= start && r.Time <= end);
            }
            else
            {
                source = ArchivedLog(rest[0]);
                records = source.Records;
            }
            string mask = request.QueryValue("auditmask");
            if (mask != null)
            {
                ulong classes = ulong.Parse(mask, CultureInfo.InvariantCulture);
                records = records.Where(r => (r.Class & classes) != 0 || (((ulong)r.Class << 1) & classes) != 0);
            }
            string entryIds = request.QueryValue("entryids");
            if (entryIds != null)
            {
                HashSet<int> ids = new HashSet<int>(entryIds.Split(',').Select(i => ParseInt(i, "entry id")));
                records = records.Where(r => ids.Contains(r.EntryId));
            }
            return new Response(200).WithBody(AuditLogBytes(source, records.ToList()), "application/octet-stream");
        }

        private AuditLogFile ArchivedLog(string name)
        {
            AuditLogFile log = archivedAuditLogs.FirstOrDefault(l => l.Name == name);
            if (log == null)
            {
                throw RepositoryError.NotFound("Audit log " + name);
            }
            return log;
        }

        private XElement AuditLogXml(AuditLogFile log)
        {
            return new XElement(Cr + "auditlog", new XAttribute("name", log.Name),
                new XElement(Cr + "startdate", log.Start.ToString("r", CultureInfo.InvariantCulture)),
                new XElement(Cr + "enddate", log.End.ToString("r", CultureInfo.InvariantCulture)),
                new XElement(Cr + "uuid", log.Guid),
                new XElement(Cr + "size", AuditLogBytes(log, log.Records).LongLength),
                new XElement(Cr + "firstauditevent", log.Records.Select(r => r.Id).FirstOrDefault()),
                new XElement(Cr + "lastauditevent", log.Records.Select(r => r.Id).LastOrDefault()),
                new XElement(Cr + "logversion", 1),
                new XElement(Cr + "iscompressed", "F"));
        }

        /// <summary>
        /// An audit log file: the header (magic, version, size, log GUID, first event id, start
        /// time, repository GUID and name), then each record (type, id, flags, time, error code,
        /// session, client, application and user names, SID, event data) followed by its length.
        /// </summary>
        private byte[] AuditLogBytes(AuditLogFile log, List<AuditRecord> records)
        {
            MemoryStream buffer = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(buffer);
            byte[] name = Encoding.Unicode.GetBytes(repository.Name.Length > 127 ? repository.Name.Substring(0, 127) : repository.Name);
            writer.Write(AuditLogMagic);
            writer.Write(1);
            writer.Write((ushort)(61 + name.Length));
            writer.Write(log.Guid.ToByteArray());
            writer.Write(records.Select(r => r.Id).FirstOrDefault());
            writer.Write(log.Start.ToFileTimeUtc());
            writer.Write(repositoryGuid.ToByteArray());
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((byte)name.Length);
            writer.Write(name);
            foreach (AuditRecord record in records)
            {
                long start = buffer.Position;
                writer.Write((byte)record.Type);
                writer.Write(record.Id);
                writer.Write((byte)(record.Success ? 0 : 1));
                writer.Write(record.Time.ToFileTimeUtc());
                writer.Write(record.Success ? 0 : ErrorCode.AccessDenied);
                writer.Write(record.SessionId);
                WriteCounted(writer, new byte[0]);
                WriteCounted(writer, new byte[0]);
                WriteCounted(writer, Encoding.Unicode.GetBytes(record.UserName));
                byte[] sid = Protocol.SidBytes(record.Sid);
                writer.Write((byte)sid.Length);
                writer.Write(sid);
                WriteCounted(writer, record.Data);
                writer.Write((ushort)(buffer.Position - start + 2));
            }
            writer.Flush();
            return buffer.ToArray();
        }

        private static void WriteCounted(BinaryWriter writer, byte[] bytes)
        {
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// /+LF/customaudit: GET lists the custom audit reasons (?id= reads one), PUT creates one
        /// (201) or with ?id= renames it, DELETE ?id= removes it, POST ?id= records a custom event
        /// of that reason with the data the client sends.
        /// </summary>
        private Response CustomAuditRequest(Request request)
        {
            RepositorySession session = CurrentSession(request);
            string idText = request.QueryValue("id");
            int id = idText == null ? 0 : ParseInt(idText, "custom audit reason id");
            if (idText != null && !customAuditReasons.ContainsKey(id))
            {
                throw RepositoryError.NotFound("Custom audit reason " + idText);
            }
            switch (request.Method)
            {
                case "GET":
                    if (idText == null)
                    {
                        return Xml(200, Collection(customAuditReasons.Select(r => CustomAuditReasonXml(r.Key, r.Value))));
                    }
                    return Xml(200, WithLfPrefix(CustomAuditReasonXml(id, customAuditReasons[id])));
                case "PUT":
                    string name = (string)ParseBody(request).Element(Cr + "name") ?? "";
                    if (customAuditReasons.Any(r => r.Key != id && r.Value == name))
                    {
                        throw RepositoryError.NameConflict(name);
                    }
                    bool created = idText == null;
                    if (created)
                    {
                        id = nextCustomAuditReasonId++;
                    }
                    customAuditReasons[id] = name;
                    return Xml(created ? 201 : 200, WithLfPrefix(CustomAuditReasonXml(id, name)));
                case "DELETE":
                    customAuditReasons.Remove(ExistingReason(id, idText));
                    return new Response(200);
                case "POST":
                    byte[] data = Convert.FromBase64String((string)ParseBody(request).Element(Cr + "customdata") ?? "");
                    Audit(session, AuditEvent.CustomAudit, null, data: BitConverter.GetBytes(ExistingReason(id, idText)).Concat(data).ToArray());
                    return new Response(200);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on custom audit");
        }

        private static int ExistingReason(int id, string idText)
        {
            if (idText == null)
            {
                throw RepositoryError.NotFound("Custom audit reason");
            }
            return id;
        }

        private static XElement CustomAuditReasonXml(int id, string name)
        {
            return new XElement(Cr + "customauditreason", new XAttribute("id", id), new XElement(Cr + "id", id), new XElement(Cr + "name", name));
        }

        /// <summary>
        /// /+LF/auditreason: GET lists a trustee's reasons for an event type (?sid=&amp;auditevent=)
        /// or reads one (?id=), PUT creates one for ?sid= (Overwrite: F, 201) or changes its text
        /// (?id=), DELETE ?id= removes it; POST ?id= records the event the LF:auditreason body
        /// describes on its entry (LF:tocid) or volume (LF:id), given for that reason (0 for none),
        /// which must be one for the event's type. The event's data is the reason's text and the
        /// other values sent, one a line.
        /// </summary>
        private Response AuditReasonRequest(Request request)
        {
            RepositorySession session = CurrentSession(request);
            string idText = request.QueryValue("id");
            int id = idText == null ? 0 : ParseInt(idText, "audit reason id");
            AuditReasonRecord reason = auditReasons.FirstOrDefault(r => r.Id == id);
            if (id != 0 && reason == null)
            {
                throw new RepositoryError(404, AuditReasonNotFound, "Audit reason " + idText + " not found");
            }
            switch (request.Method)
            {
                case "GET":
                    if (reason != null)
                    {
                        return Xml(200, WithLfPrefix(AuditReasonXml(reason)));
                    }
                    string sid = request.QueryValue("sid");
                    string type = request.QueryValue("auditevent");
                    return Xml(200, Collection(auditReasons.Where(r => (sid == null || r.Sid == sid) && (type == null || r.EventType == ParseInt(type, "audit event")))
                        .Select(AuditReasonXml)));
                case "PUT":
                    XElement sent = ParseBody(request);
                    int status = 200;
                    if (request.Header("Overwrite") == "F")
                    {
                        reason = new AuditReasonRecord
                        {
                            Id = nextAuditReasonId++,
                            Sid = AccountOfSid(request.QueryValue("sid")).Sid,
                            EventType = ParseInt((string)sent.Element(Cr + "aetype"), "audit event"),
                        };
                        auditReasons.Add(reason);
                        status = 201;
                    }
                    else if (reason == null)
                    {
                        throw new RepositoryError(404, AuditReasonNotFound, "No audit reason named");
                    }
                    reason.Text = (string)sent.Element(Cr + "reasontext") ?? reason.Text;
                    return Xml(status, WithLfPrefix(AuditReasonXml(reason)));
                case "DELETE":
                    if (reason == null)
                    {
                        throw new RepositoryError(404, AuditReasonNotFound, "No audit reason named");
                    }
                    auditReasons.Remove(reason);
                    return new Response(200);
                case "POST":
                    XElement reported = ParseBody(request);
                    int eventType = ParseInt((string)reported.Element(Cr + "aetype"), "audit event");
                    if (reason != null && reason.EventType != eventType)
                    {
                        throw new RepositoryError(409, BadAuditReason, "The reason is not one for this event.");
                    }
                    Entry entry = reported.Element(Cr + "tocid") == null ? null : repository.FindEntry(ParseInt((string)reported.Element(Cr + "tocid"), "entry id"));
                    if (entry == null)
                    {
                        ExistingVolume(volumes.FirstOrDefault(v => v.Id == ParseInt((string)reported.Element(Cr + "id"), "volume id")), new List<string>());
                    }
                    IEnumerable<string> values = reported.Elements().Where(e => e.Name != Cr + "tocid" && e.Name != Cr + "id" && e.Name != Cr + "aetype").Select(e => e.Value);
                    Audit(session, (AuditEvent)eventType, string.Join("\n", new[] { reason == null ? "" : reason.Text }.Concat(values).Where(v => v.Length > 0)), entry: entry);
                    return new Response(200);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on audit reasons");
        }

        private static XElement AuditReasonXml(AuditReasonRecord reason)
        {
            return new XElement(Cr + "auditreason", new XAttribute("id", reason.Id),
                new XElement(Cr + "sid", reason.Sid), new XElement(Cr + "aetype", reason.EventType), new XElement(Cr + "reasontext", reason.Text));
        }
    }
}
