// Stand-in for the repository server's volumes (/+LF/vol): GET lists them (?type=, ?sourceid= for
// a logical volume's physical ones) or answers one (?id=n|default, or its name; with l=2 its
// statistics, computed from the documents on it); PUT creates one by name (Overwrite: F,
// answered 201 with X-LF-ID) or changes one, with X-LF-LongOperation: T as an
// operation; DELETE removes an unused one; POST with LF:volume action="Unlock" (and a password of
// the volume) or "Relock" opens or closes an encrypted one; XVOLROLLOVER starts a logical volume's next physical
// volume; XVOLEXPORT writes the volume's documents to a folder of this machine and XVOLATTACH
// brings such a folder back in as a new volume (/+LF/volxmlquery checks one first); XMARKINDEXED
// marks its documents not indexed; /+LF/volcksum verifies a sample of the volume's files, or
// (?tocid=) a document's. Export, attach and verification run at once and are answered as finished
// long operations (/+LF/op/{id}).
//
// An exported volume is a folder holding volume.xml (the documents: folder path, name, template,
// field values and their files with the checksum of each as it was written) and one file per
// electronic document or page part, each compressed with gzip and encrypted with AES under the
// export password when those were asked.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    /// <summary>
    /// Keeps the volumes in an in-memory list that starts with DEFAULT (id 1); ?id=default answers
    /// the list's first volume, and one running counter numbers created, physical and attached
    /// volumes alike. A document belongs to the volume whose name matches its Volume
    /// case-insensitively, and a logical volume also counts the documents on the physical volumes
    /// whose SourceId is its id. Finished operations stay in a dictionary keyed by their Guid until
    /// their owning session deletes them, and any other session gets not found for them. Checksums
    /// are base64 SHA-256 of the bytes. Export compresses before encrypting and attach reverses
    /// that order, with the AES key and IV both derived from the password and the export's salt.
    /// </summary>
    internal sealed class VolumeDef
    {
        public int Id;
        public string Name;
        public int Flags;
        public int SourceId;
        public string FixedPath = "";
        public string RemovablePath = "";
        public long MaxSize = -1;
        public List<string> Passwords = new List<string>();
        public int RolloverUnit;
        public int RolloverPeriod;
        public DateTime? RolloverBaseDate;
        public DateTime? RolloverDate;
        public bool Unlocked;

        public bool IsLogical
        {
            get { return (Flags & RepositoryServer.LogicalFlag) != 0; }
        }
    }

    /// <summary>
    /// A file of a document brought in by attaching an exported volume, and the checksum the
    /// volume recorded for it (null for none); no data when the folder no longer held the file.
    /// </summary>
    internal sealed class RecordedFile
    {
        public byte[] Data;
        public string Checksum;
    }

    internal sealed partial class Entry
    {
        /// <summary>
        /// The files attaching an exported volume brought in, by part ("edoc", or the page part's
        /// name and the page id as "img.7"). Any other file, and one written again since, was
        /// written through a request, which on a volume kept with checksums recorded the checksum
        /// of the bytes it wrote; the stand-in never changes stored bytes, so that is their own.
        /// </summary>
        public Dictionary<string, RecordedFile> RecordedFiles = new Dictionary<string, RecordedFile>();
    }

    /// <summary>
    /// A finished volume operation and what it reports.
    /// </summary>
    internal sealed class VolumeOperation
    {
        public Guid Id = Guid.NewGuid();
        public RepositorySession Owner;
        public int Type;
        public DateTime Began = DateTime.UtcNow;
        public int Steps;
        public XElement Report;
    }

    public sealed partial class RepositoryServer
    {
        internal const int LogicalFlag = 0x0080;
        private const int ReadOnlyFlag = 0x0001;
        private const int ImageFixedFlag = 0x0002;
        private const int TextFixedFlag = 0x0004;
        private const int EdocFixedFlag = 0x0020;
        private const int ChecksumsFlag = 0x0100;
        private const int EncryptFlag = 0x0400;
        private const int VolumeNotFound = 9006;
        private const int VolumeBusy = 9022;
        private const int BadVolumePassword = 9277;
        private const int VolumeExportOperation = 4;
        private const int VolumeImportOperation = 5;
        private const int VolumeUpdateOperation = 6;
        private const int VerifyChecksumsOperation = 18;
        private const string Manifest = "volume.xml";

        private readonly List<VolumeDef> volumes = new List<VolumeDef> { new VolumeDef { Id = 1, Name = "DEFAULT" } };
        private readonly Dictionary<Guid, VolumeOperation> volumeOperations = new Dictionary<Guid, VolumeOperation>();
        private int nextVolumeId = 2;

        private Response VolumeRequest(Request request, List<string> rest)
        {
            RepositorySession session = CurrentSession(request);
            VolumeDef volume = FindVolume(request, rest);
            switch (request.Method)
            {
                case "GET":
                    if (volume != null || rest.Count > 0)
                    {
                        volume = ExistingVolume(volume, rest);
                        return Xml(200, request.QueryValue("l") == "2" ? VolumeStatisticsXml(volume, request.QueryValue("flags")) : VolumeXml(volume));
                    }
                    string source = request.QueryValue("sourceid");
                    IEnumerable<VolumeDef> listed = source != null ? volumes.Where(v => v.SourceId == ParseInt(source, "source id"))
                        : volumes.Where(v => VolumeMatches(v, ParseInt(request.QueryValue("type") ?? "0", "volume type")));
                    return Xml(200, new XElement(Cr + "col", LfPrefix(), listed.Select(VolumeXml)));
                case "PUT":
                    XElement sent = ParseBody(request);
                    Response answer;
                    if (request.Header("Overwrite") == "F")
                    {
                        if (rest.Count == 0 || volume != null)
                        {
                            throw rest.Count == 0 ? new RepositoryError(405, ErrorCode.InvalidOperation, "A volume is created by its name.") : RepositoryError.NameConflict(rest[0]);
                        }
                        volume = NewVolume(rest[0], sent);
                        answer = new Response(201).With("X-LF-ID", volume.Id.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        ReadVolume(ExistingVolume(volume, rest), sent);
                        answer = new Response(204);
                    }
                    if (request.Header("X-LF-LongOperation") == "T")
                    {
                        answer.With("X-LF-OperationID", NewVolumeOperation(session, VolumeUpdateOperation, 1).Id.ToString());
                    }
                    return answer;
                case "DELETE":
                    VolumeDef gone = ExistingVolume(volume, rest);
                    if (repository.Entries.Values.Any(e => VolumeOf(e) == gone) || (gone.IsLogical && volumes.Any(v => v.SourceId == gone.Id && repository.Entries.Values.Any(e => VolumeOf(e) == v))))
                    {
                        throw new RepositoryError(409, VolumeBusy, "Volume \"" + gone.Name + "\" holds documents.");
                    }
                    volumes.RemoveAll(v => v == gone || v.SourceId == gone.Id);
                    return new Response(204);
                case "POST":
                    // An encrypted volume stays locked until one of its passwords unlocks it.
                    VolumeDef locked = ExistingVolume(volume, rest);
                    XElement action = ParseBody(request);
                    if ((string)action.Attribute("action") == "Unlock" && !locked.Passwords.Contains((string)action.Attribute("passwd") ?? ""))
                    {
                        throw new RepositoryError(403, BadVolumePassword, "The password does not unlock the volume.");
                    }
                    locked.Unlocked = (string)action.Attribute("action") == "Unlock";
                    return new Response(200);
                case "XVOLROLLOVER":
                    VolumeDef logical = ExistingVolume(volume, rest);
                    if (!logical.IsLogical)
                    {
                        throw new RepositoryError(409, ErrorCode.InvalidOperation, "Only a logical volume rolls over.");
                    }
                    NewPhysicalVolume(logical);
                    logical.RolloverDate = DateTime.UtcNow;
                    return new Response(200);
                case "XMARKINDEXED":
                    foreach (Entry document in DocumentsOn(ExistingVolume(volume, rest)))
                    {
                        document.IsIndexed = false;
                    }
                    return new Response(200);
                case "XVOLEXPORT":
                    return Export(session, ExistingVolume(volume, rest), ParseBody(request));
                case "XVOLATTACH":
                    if (rest.Count == 0 || volume != null)
                    {
                        throw rest.Count == 0 ? new RepositoryError(405, ErrorCode.InvalidOperation, "A volume is attached by its new name.") : RepositoryError.NameConflict(rest[0]);
                    }
                    return Attach(session, rest[0], ParseBody(request));
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on volumes");
        }

        private VolumeDef FindVolume(Request request, List<string> rest)
        {
            string id = request.QueryValue("id");
            VolumeDef volume = null;
            if (id != null)
            {
                volume = id == "default" ? volumes[0] : volumes.FirstOrDefault(v => v.Id.ToString(CultureInfo.InvariantCulture) == id);
                if (volume == null)
                {
                    throw new RepositoryError(404, VolumeNotFound, "Volume " + id + " not found");
                }
            }
            else if (rest.Count > 0)
            {
                volume = volumes.FirstOrDefault(v => string.Equals(v.Name, rest[0], StringComparison.OrdinalIgnoreCase));
            }
            return volume;
        }

        private static VolumeDef ExistingVolume(VolumeDef volume, List<string> rest)
        {
            if (volume == null)
            {
                throw new RepositoryError(404, VolumeNotFound, "Volume " + (rest.Count > 0 ? rest[0] : "") + " not found");
            }
            return volume;
        }

        /// <summary>
        /// The volume an entry's files are kept on.
        /// </summary>
        private VolumeDef VolumeOf(Entry entry)
        {
            return volumes.FirstOrDefault(v => string.Equals(v.Name, entry.Volume, StringComparison.OrdinalIgnoreCase));
        }

        private static bool VolumeMatches(VolumeDef volume, int type)
        {
            bool readOnly = (volume.Flags & ReadOnlyFlag) != 0;
            bool fixedOnly = (volume.Flags & 0x0026) == 0x0026;
            switch (type)
            {
                case 1: return readOnly;
                case 2: return !readOnly;
                case 3: return fixedOnly;
                case 4: return !fixedOnly;
                case 5: return volume.IsLogical;
                case 6: return !volume.IsLogical;
                case 7: return volume.SourceId == 0;
                case 8: return !readOnly && volume.SourceId == 0;
            }
            return true;
        }

        private VolumeDef NewVolume(string name, XElement sent)
        {
            Repository.CheckName(name);
            VolumeDef volume = new VolumeDef { Id = nextVolumeId++, Name = name };
            ReadVolume(volume, sent);
            if ((string)sent.Element(Cr + "voltype") == "logical")
            {
                volume.Flags |= LogicalFlag;
            }
            volumes.Add(volume);
            if (volume.IsLogical)
            {
                NewPhysicalVolume(volume);
            }
            return volume;
        }

        /// <summary>
        /// A logical volume's next physical volume: its name with a running number.
        /// </summary>
        private void NewPhysicalVolume(VolumeDef logical)
        {
            int number = volumes.Count(v => v.SourceId == logical.Id) + 1;
            volumes.Add(new VolumeDef
            {
                Id = nextVolumeId++,
                Name = logical.Name + number.ToString("0000", CultureInfo.InvariantCulture),
                Flags = logical.Flags & ~LogicalFlag,
                SourceId = logical.Id,
                FixedPath = logical.FixedPath,
                RemovablePath = logical.RemovablePath,
                MaxSize = logical.MaxSize,
            });
        }

        /// <summary>
        /// Takes the values the client's LF:volume sends.
        /// </summary>
        private static void ReadVolume(VolumeDef volume, XElement sent)
        {
            if (sent.Attribute("name") != null && volume.Name != null)
            {
                Repository.CheckName((string)sent.Attribute("name"));
                volume.Name = (string)sent.Attribute("name");
            }
            foreach (XElement element in sent.Elements())
            {
                string value = element.Value;
                switch (element.Name.LocalName)
                {
                    case "volflags": volume.Flags = ParseInt(value, "volume flags") | (volume.Flags & LogicalFlag); break;
                    case "fpath": volume.FixedPath = value; break;
                    case "rpath": volume.RemovablePath = value; break;
                    case "maxsize": volume.MaxSize = long.Parse(value, CultureInfo.InvariantCulture); break;
                    case "rolloverschedule": volume.RolloverUnit = ParseInt(value, "rollover unit"); break;
                    case "rolloverunit": volume.RolloverPeriod = ParseInt(value, "rollover period"); break;
                    case "rolloverbasedate": volume.RolloverBaseDate = ParseProtocolDate(value); break;
                    case "rolloverdate": volume.RolloverDate = ParseProtocolDate(value); break;
                    case "clearpasswords": volume.Passwords.Clear(); break;
                    case "col": volume.Passwords.AddRange(element.Elements(Cr + "passwd").Select(p => p.Value)); break;
                }
            }
        }

        private XElement VolumeXml(VolumeDef volume)
        {
            return new XElement(Cr + "volume", LfPrefix(), new XAttribute("name", volume.Name),
                new XElement(Cr + "id", volume.Id),
                new XElement(Cr + "localid", volume.Id.ToString("x8", CultureInfo.InvariantCulture)),
                new XElement(Cr + "volflags", volume.Flags),
                new XElement(Cr + "ismounted", "T"),
                new XElement(Cr + "fpath", volume.FixedPath),
                new XElement(Cr + "rpath", volume.RemovablePath),
                new XElement(Cr + "sourceid", volume.SourceId),
                new XElement(Cr + "maxsize", volume.MaxSize),
                new XElement(Cr + "islocked", (volume.Flags & EncryptFlag) != 0 && !volume.Unlocked ? "T" : "F"),
                new XElement(Cr + "rolloverschedule", volume.RolloverUnit),
                new XElement(Cr + "rolloverunit", volume.RolloverPeriod),
                new XElement(Cr + "rolloverbasedate", volume.RolloverBaseDate.HasValue ? volume.RolloverBaseDate.Value.ToString("R", CultureInfo.InvariantCulture) : ""),
                new XElement(Cr + "rolloverdate", volume.RolloverDate.HasValue ? volume.RolloverDate.Value.ToString("R", CultureInfo.InvariantCulture) : ""));
        }

        private VolumeOperation NewVolumeOperation(RepositorySession session, int type, int steps)
        {
            VolumeOperation operation = new VolumeOperation { Owner = session, Type = type, Steps = steps };
            volumeOperations[operation.Id] = operation;
            return operation;
        }

        private static Response OperationStarted(VolumeOperation operation, int status)
        {
            return Xml(status, new XElement(Cr + "opinfo", LfPrefix(), new XElement(Cr + "opid", operation.Id.ToString()), new XElement(Cr + "errorcode", 0)));
        }

        /// <summary>
        /// GET and DELETE /+LF/op/{id} of a volume operation; null when the id is not one.
        /// </summary>
        private Response VolumeOperationRequest(Request request, string id)
        {
            Guid guid;
            VolumeOperation operation;
            if (id == null || !Guid.TryParse(id, out guid) || !volumeOperations.TryGetValue(guid, out operation))
            {
                return null;
            }
            if (operation.Owner != CurrentSession(request))
            {
                throw RepositoryError.NotFound("Operation " + id);
            }
            if (request.Method == "DELETE")
            {
                volumeOperations.Remove(guid);
                return new Response(204);
            }
            return Xml(200, VolumeOperationStatus(operation));
        }

        private static XElement VolumeOperationStatus(VolumeOperation operation)
        {
            return new XElement(Cr + "opstatus", LfPrefix(),
                new XElement(Cr + "opid", operation.Id.ToString()),
                new XElement(Cr + "optype", operation.Type),
                new XElement(Cr + "percent", 100),
                new XElement(Cr + "errorcode", 0),
                new XElement(Cr + "timebegan", System.Xml.XmlConvert.ToString(operation.Began, System.Xml.XmlDateTimeSerializationMode.Utc)),
                new XElement(Cr + "elapsed", (int)(DateTime.UtcNow - operation.Began).TotalSeconds),
                new XElement(Cr + "totalsteps", operation.Steps),
                new XElement(Cr + "stepscompleted", operation.Steps));
        }

        /// <summary>
        /// The documents whose files a volume (or a logical volume's physical ones) holds, of the
        /// repository's entries or of those given.
        /// </summary>
        private List<Entry> DocumentsOn(VolumeDef volume, IEnumerable<Entry> among = null)
        {
            return (among ?? repository.Entries.Values).Where(e => e.Kind == EntryKind.Document && (VolumeOf(e) == volume || (VolumeOf(e) != null && VolumeOf(e).SourceId == volume.Id)))
                .OrderBy(e => e.Id).ToList();
        }

        /// <summary>
        /// A volume's statistics (those ?flags= asks for, else all): its documents' files, sizes,
        /// pages, templates and dates, counting the documents in the recycle bin except in the
        /// "-live" figures. A file is on the fixed path when its volume keeps its kind fixed
        /// (electronic documents; page images and thumbnails; page text and word locations), else
        /// on the removable one; the disk figures are those of the drive holding the fixed path.
        /// </summary>
        private XElement VolumeStatisticsXml(VolumeDef volume, string flagsText)
        {
            int flags = flagsText == null ? -1 : ParseInt(flagsText, "statistics flags");
            Func<Entry, IEnumerable<Entry>> tree = null;
            tree = e => new[] { e }.Concat(e.Children.SelectMany(tree));
            List<Entry> live = DocumentsOn(volume);
            List<Entry> all = live.Concat(DocumentsOn(volume, repository.RecycleBin.SelectMany(r => tree(r.Entry)))).ToList();
            Func<Entry, bool, IEnumerable<byte[]>> files = (e, onFixed) => (e.Edoc == null || KeptFixed(VolumeOf(e), "edoc") != onFixed ? new byte[0][] : new[] { e.Edoc })
                .Concat(e.Pages.SelectMany(p => p.Parts.Where(part => KeptFixed(VolumeOf(e), part.Key) == onFixed).Select(part => part.Value)));
            Func<IEnumerable<DateTime>, object> date = dates => dates.Any() ? dates.First().ToString("r", CultureInfo.InvariantCulture) : null;
            Func<List<Entry>, object>[] figures =
            {
                d => d.Sum(e => files(e, false).Count()), d => d.Sum(e => files(e, true).Count()),
                d => d.Sum(e => files(e, false).Sum(f => f.LongLength)), d => d.Sum(e => files(e, true).Sum(f => f.LongLength)), d => d.Count,
                d => d.Count(e => e.IsIndexed), d => d.Sum(e => e.Pages.Count), d => d.Where(e => e.Template != null).Select(e => e.Template).Distinct().Count(),
                d => date(d.Select(e => e.Created).OrderBy(t => t)), d => date(d.Select(e => e.Created).OrderByDescending(t => t)),
                d => date(d.Select(e => e.Modified).OrderByDescending(t => t)),
            };
            string[] names = { "remfiles", "fixfiles", "remsize", "fixsize", "doc-count", "indexed-count", "page-count", "pset-count", "oldestdoc", "newestdoc", "lastmodified" };
            XElement xml = new XElement(Cr + "volume", LfPrefix(), new XAttribute("name", volume.Name));
            for (int i = 0; i < names.Length; i++)
            {
                xml.Add((flags & (1 << i)) == 0 ? null : new XElement(Cr + names[i], figures[i](all)),
                    (flags & (1 << (i + 12))) == 0 ? null : new XElement(Cr + (names[i] + "-live"), figures[i](live)));
            }
            xml.Add((flags & 0x800) == 0 ? null : new XElement(Cr + "dsksize", figures[3](all)));
            string path = volume.FixedPath.Length == 0 ? null : Path.GetFullPath(volume.FixedPath);
            DriveInfo drive = path == null ? null : DriveInfo.GetDrives().Where(d => path.StartsWith(d.Name, StringComparison.Ordinal)).OrderByDescending(d => d.Name.Length).FirstOrDefault();
            if ((flags & 0x800000) != 0 && drive != null)
            {
                xml.Add(new XElement(Cr + "dskfree", drive.AvailableFreeSpace), new XElement(Cr + "dsktotal", drive.TotalSize));
            }
            return xml;
        }

        /// <summary>
        /// Whether a volume keeps a document's file of the given part ("edoc" or a page part) on
        /// its fixed path.
        /// </summary>
        private static bool KeptFixed(VolumeDef volume, string part)
        {
            int flag = part == "edoc" ? EdocFixedFlag : part == "txt" || part == "loc" ? TextFixedFlag : ImageFixedFlag;
            return (volume.Flags & flag) != 0;
        }

        private Response Export(RepositorySession session, VolumeDef volume, XElement settings)
        {
            string path = (string)settings.Element(Cr + "exportpath");
            bool copyFiles = (string)settings.Element(Cr + "copyfiles") != "F";
            bool compress = (string)settings.Element(Cr + "compressfiles") == "T";
            string password = (string)settings.Element(Cr + "encryptfiles") == "T" ? (string)settings.Element(Cr + "passwd") ?? "" : null;
            byte[] salt = Guid.NewGuid().ToByteArray();
            List<Entry> documents = DocumentsOn(volume);
            XElement manifest = new XElement(Cr + "exportvol", LfPrefix(), new XAttribute("name", volume.Name),
                new XAttribute("compressed", compress ? "T" : "F"), new XAttribute("salt", Convert.ToBase64String(salt)));
            if (password != null)
            {
                manifest.SetAttributeValue("passwdcheck", PasswordCheck(password, salt));
            }
            try
            {
                Directory.CreateDirectory(path);
                foreach (Entry document in documents)
                {
                    XElement item = new XElement(Cr + "entry", new XAttribute("folder", document.Parent.Path), new XAttribute("name", document.Name),
                        new XAttribute("template", document.Template == null ? "" : document.Template.Name),
                        new XAttribute("edoctype", document.EdocType), new XAttribute("extension", document.Extension),
                        document.Fields.Select(f => new XElement(Cr + "field", new XAttribute("name", f.Key), f.Value.Select(v => new XElement(Cr + "v", v)))));
                    List<KeyValuePair<string, byte[]>> files = new List<KeyValuePair<string, byte[]>>();
                    if (document.Edoc != null)
                    {
                        files.Add(new KeyValuePair<string, byte[]>("edoc", document.Edoc));
                    }
                    for (int i = 0; i < document.Pages.Count; i++)
                    {
                        item.Add(new XElement(Cr + "page", new XAttribute("index", i)));
                        files.AddRange(document.Pages[i].Parts.Select(p => new KeyValuePair<string, byte[]>(p.Key + "." + i.ToString(CultureInfo.InvariantCulture), p.Value)));
                    }
                    foreach (KeyValuePair<string, byte[]> file in copyFiles ? files : new List<KeyValuePair<string, byte[]>>())
                    {
                        string name = document.Id.ToString(CultureInfo.InvariantCulture) + "." + file.Key;
                        File.WriteAllBytes(Path.Combine(path, name), Pack(file.Value, compress, password, salt));
                        item.Add(new XElement(Cr + "file", new XAttribute("part", file.Key), new XAttribute("name", name), new XAttribute("cksum", FileChecksum(file.Value))));
                    }
                    manifest.Add(item);
                }
                manifest.Save(Path.Combine(path, Manifest));
            }
            catch (Exception e)
            {
                if (!(e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException))
                {
                    throw;
                }
                throw new RepositoryError(409, InvalidVolumePath, "Cannot write the volume to \"" + path + "\": " + e.Message);
            }
            return OperationStarted(NewVolumeOperation(session, VolumeExportOperation, documents.Count), 202);
        }

        private const int InvalidVolumePath = 9044;

        /// <summary>
        /// The manifest of an exported volume, checked against the password: 9006 when the path
        /// holds none, 9277 when the password does not open it.
        /// </summary>
        private static XElement OpenExport(string path, string password)
        {
            string file = Path.Combine(path ?? "", Manifest);
            if (string.IsNullOrEmpty(path) || !File.Exists(file))
            {
                throw new RepositoryError(404, VolumeNotFound, "No exported volume at \"" + path + "\"");
            }
            XElement manifest = XDocument.Load(file).Root;
            string check = (string)manifest.Attribute("passwdcheck");
            if (check != null && check != PasswordCheck(password ?? "", Convert.FromBase64String((string)manifest.Attribute("salt"))))
            {
                throw new RepositoryError(403, BadVolumePassword, "The password does not open the volume.");
            }
            return manifest;
        }

        /// <summary>
        /// GET /+LF/volxmlquery: whether LF:attachpath holds an exported volume that LF:passwd opens.
        /// </summary>
        private Response ExportedVolumeQuery(Request request)
        {
            CurrentSession(request);
            XElement query = ParseBody(request);
            OpenExport((string)query.Element(Cr + "attachpath"), (string)query.Element(Cr + "passwd"));
            return new Response(200);
        }

        private Response Attach(RepositorySession session, string name, XElement settings)
        {
            XElement manifest = OpenExport((string)settings.Element(Cr + "attachpath"), (string)settings.Element(Cr + "passwd"));
            string path = (string)settings.Element(Cr + "attachpath");
            bool compressed = (string)manifest.Attribute("compressed") == "T";
            string password = manifest.Attribute("passwdcheck") == null ? null : (string)settings.Element(Cr + "passwd");
            byte[] salt = Convert.FromBase64String((string)manifest.Attribute("salt"));
            Dictionary<string, string> templateNames = settings.Descendants(Cr + "propsetmap").Elements(Cr + "mapping")
                .ToDictionary(m => (string)m.Attribute(Cr + "xmlname"), m => (string)m.Attribute(Cr + "realname"), StringComparer.OrdinalIgnoreCase);
            List<XElement> fieldMappings = settings.Descendants(Cr + "propmap").Elements(Cr + "mapping").ToList();
            string documentRule = (string)settings.Element(Cr + "ondocconflict") ?? "S";
            string folderRule = (string)settings.Element(Cr + "onfoldconflict") ?? "U";
            string importPath = Repository.ToProtocolPath((string)settings.Element(Cr + "importpath") ?? "\\");
            bool matchTemplates = (string)settings.Element(Cr + "matchpsetname") == "T";

            // Every document is checked before any is brought in, so a refused attach changes nothing.
            List<XElement> items = manifest.Elements(Cr + "entry").ToList();
            foreach (XElement item in items)
            {
                string template = (string)item.Attribute("template");
                string mapped = template.Length > 0 && templateNames.ContainsKey(template) ? templateNames[template] : template;
                if (matchTemplates && mapped.Length > 0 && repository.FindTemplate(mapped) == null)
                {
                    throw new RepositoryError(409, ErrorCode.TemplateNotFound, "Template \"" + mapped + "\" not found");
                }
            }
            VolumeDef volume = new VolumeDef { Id = nextVolumeId++, Name = name };
            Repository.CheckName(name);
            ReadVolume(volume, settings);
            List<Entry> brought = new List<Entry>();
            Dictionary<string, Entry> folders = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            foreach (XElement item in items)
            {
                Entry folder = ImportFolder(importPath, (string)item.Attribute("folder"), folderRule, folders, session);
                string documentName = (string)item.Attribute("name");
                Entry existing = folder.Child(documentName);
                if (existing != null)
                {
                    if (documentRule == "F")
                    {
                        throw RepositoryError.NameConflict(documentName);
                    }
                    if (documentRule == "S")
                    {
                        continue;
                    }
                    if (documentRule == "O")
                    {
                        repository.Delete(existing);
                    }
                    else
                    {
                        documentName = Repository.FreeName(folder, documentName);
                    }
                }
                Entry document = repository.NewEntry(folder, documentName, EntryKind.Document, session.User);
                document.Volume = name;
                document.EdocType = (string)item.Attribute("edoctype");
                document.Extension = (string)item.Attribute("extension");
                string template = (string)item.Attribute("template");
                document.Template = repository.FindTemplate(template.Length > 0 && templateNames.ContainsKey(template) ? templateNames[template] : template);
                foreach (XElement field in item.Elements(Cr + "field"))
                {
                    string fieldName = (string)field.Attribute("name");
                    XElement mapping = fieldMappings.FirstOrDefault(m => (string)m.Attribute(Cr + "xmlname") == fieldName
                        && string.Equals((string)m.Attribute(Cr + "xmlpset"), template, StringComparison.OrdinalIgnoreCase));
                    document.Fields[mapping == null ? fieldName : (string)mapping.Attribute(Cr + "realname")] = field.Elements(Cr + "v").Select(v => v.Value).ToList();
                }
                foreach (XElement page in item.Elements(Cr + "page"))
                {
                    document.Pages.Add(repository.NewPage());
                }
                // A file the folder no longer holds is kept with its checksum but no data.
                foreach (XElement file in item.Elements(Cr + "file"))
                {
                    string stored = Path.Combine(path, (string)file.Attribute("name"));
                    byte[] data = File.Exists(stored) ? Unpack(File.ReadAllBytes(stored), compressed, password, salt) : null;
                    string[] part = ((string)file.Attribute("part")).Split('.');
                    string key = part[0];
                    if (part[0] == "edoc")
                    {
                        document.Edoc = data;
                        document.EdocModified = DateTime.UtcNow;
                    }
                    else
                    {
                        Page page = document.Pages[int.Parse(part[1], CultureInfo.InvariantCulture)];
                        key += "." + page.Id.ToString(CultureInfo.InvariantCulture);
                        if (data != null)
                        {
                            page.Parts[part[0]] = data;
                        }
                    }
                    document.RecordedFiles[key] = new RecordedFile { Data = data, Checksum = (string)file.Attribute("cksum") };
                }
                brought.Add(document);
            }
            volumes.Add(volume);
            return OperationStarted(NewVolumeOperation(session, VolumeImportOperation, brought.Count), 202);
        }

        /// <summary>
        /// The folder an exported document's folder comes to below the import path: merged into
        /// one of that name, or beside it under a free name.
        /// </summary>
        private Entry ImportFolder(string importPath, string exportedFolder, string folderRule, Dictionary<string, Entry> made, RepositorySession session)
        {
            Entry folder = repository.FindPath(importPath.Split('\\').Where(n => n.Length > 0).ToList());
            if (folder == null || !folder.IsFolder)
            {
                throw new RepositoryError(409, ErrorCode.EntryNotFound, "The import folder \"" + importPath + "\" does not exist.");
            }
            string key = "";
            foreach (string name in exportedFolder.Split('\\').Where(n => n.Length > 0))
            {
                key += "\\" + name;
                Entry next;
                if (!made.TryGetValue(key, out next))
                {
                    next = folder.Child(name);
                    if (next == null || !next.IsFolder || folderRule == "U")
                    {
                        next = repository.NewEntry(folder, next == null ? name : Repository.FreeName(folder, name), EntryKind.Folder, session.User);
                    }
                    made[key] = next;
                }
                folder = next;
            }
            return folder;
        }

        private static string PasswordCheck(string password, byte[] salt)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(salt.Concat(System.Text.Encoding.UTF8.GetBytes(password)).ToArray()));
            }
        }

        private static Aes VolumeCipher(string password, byte[] salt)
        {
            Aes aes = Aes.Create();
            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, salt, 1000))
            {
                aes.Key = key.GetBytes(32);
                aes.IV = key.GetBytes(16);
            }
            return aes;
        }

        private static byte[] Pack(byte[] data, bool compress, string password, byte[] salt)
        {
            if (compress)
            {
                MemoryStream packed = new MemoryStream();
                using (GZipStream zip = new GZipStream(packed, CompressionMode.Compress))
                {
                    zip.Write(data, 0, data.Length);
                }
                data = packed.ToArray();
            }
            if (password != null)
            {
                using (Aes aes = VolumeCipher(password, salt))
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    data = encryptor.TransformFinalBlock(data, 0, data.Length);
                }
            }
            return data;
        }

        private static byte[] Unpack(byte[] data, bool compressed, string password, byte[] salt)
        {
            if (password != null)
            {
                using (Aes aes = VolumeCipher(password, salt))
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    data = decryptor.TransformFinalBlock(data, 0, data.Length);
                }
            }
            if (compressed)
            {
                MemoryStream plain = new MemoryStream();
                using (GZipStream zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                {
                    zip.CopyTo(plain);
                }
                data = plain.ToArray();
            }
            return data;
        }

        /// <summary>
        /// GET /+LF/volcksum?id=&amp;samplepct= verifies that share of the volume's files and answers
        /// the operation; ?opid= answers its report; ?tocid= answers the report on a document's
        /// files. Verified are the electronic documents, page images and attachment annotations'
        /// files: a file whose bytes do not give the checksum recorded for it is a mismatch, one
        /// recorded without data (an attached volume's file its folder lost, an attachment
        /// annotation whose file was never written) is missing data. A volume kept without
        /// checksums reports the files written to it as missing them.
        /// </summary>
        private Response ChecksumRequest(Request request)
        {
            RepositorySession session = CurrentSession(request);
            string opid = request.QueryValue("opid");
            if (opid != null)
            {
                Guid guid;
                VolumeOperation done;
                if (!Guid.TryParse(opid, out guid) || !volumeOperations.TryGetValue(guid, out done) || done.Report == null || done.Owner != session)
                {
                    throw RepositoryError.NotFound("Operation " + opid);
                }
                return Xml(200, done.Report);
            }
            // ?tocid= verifies all the files of one document and answers the report itself.
            string tocid = request.QueryValue("tocid");
            List<Entry> documents = tocid == null ? null : new List<Entry> { repository.FindEntry(ParseInt(tocid, "document id")) };
            VolumeDef volume = ExistingVolume(documents == null ? FindVolume(request, new List<string>()) : VolumeOf(documents[0]), new List<string>());
            int percent = documents == null ? ParseInt(request.QueryValue("samplepct"), "sample percent") : 100;
            if (percent < 1 || percent > 100)
            {
                throw RepositoryError.BadRequest(ErrorCode.OutOfRange, "Bad sample percent");
            }
            bool checksummed = (volume.Flags & ChecksumsFlag) != 0;
            List<VerifiedFile> attachments = new List<VerifiedFile>(), electronic = new List<VerifiedFile>(), images = new List<VerifiedFile>();
            foreach (Entry document in documents ?? DocumentsOn(volume))
            {
                string store = VolumeOf(document).Id.ToString(CultureInfo.InvariantCulture);
                AddVerifiedFile(electronic, document, "edoc", document.Edoc, checksummed, document.Id.ToString(CultureInfo.InvariantCulture) + ",0," + store);
                for (int i = 0; i < document.Pages.Count; i++)
                {
                    Page page = document.Pages[i];
                    byte[] image;
                    page.Parts.TryGetValue("img", out image);
                    AddVerifiedFile(images, document, "img." + page.Id.ToString(CultureInfo.InvariantCulture), image, checksummed,
                        string.Format(CultureInfo.InvariantCulture, "{0},0,{1},{2}", document.Id, i, store));
                    // An attachment annotation records its file, written or not.
                    attachments.AddRange(page.Annotations.Where(a => (int?)a.Xml.Attribute("anntype") == AttachmentAnnotationType).Select(a => new VerifiedFile
                    {
                        Id = string.Format(CultureInfo.InvariantCulture, "{0},0,{1},{2},{3}", document.Id, i, a.Id, store),
                        Data = a.Attachment,
                        Checksum = a.Attachment != null && checksummed ? FileChecksum(a.Attachment) : null,
                    }));
                }
            }
            attachments = attachments.Take((attachments.Count * percent + 99) / 100).ToList();
            electronic = electronic.Take((electronic.Count * percent + 99) / 100).ToList();
            images = images.Take((images.Count * percent + 99) / 100).ToList();
            XElement report = new XElement(Cr + "volcksumreport", LfPrefix(),
                VerificationXml("attach", attachments), VerificationXml("elec", electronic), VerificationXml("img", images));
            if (documents != null)
            {
                return Xml(200, report);
            }
            VolumeOperation operation = NewVolumeOperation(session, VerifyChecksumsOperation, attachments.Count + electronic.Count + images.Count);
            operation.Report = report;
            return OperationStarted(operation, 200);
        }

        /// <summary>
        /// A file being verified: its id in the report, its data (null when missing) and the
        /// checksum recorded for it (null for none).
        /// </summary>
        private sealed class VerifiedFile
        {
            public string Id;
            public byte[] Data;
            public string Checksum;
        }

        /// <summary>
        /// Adds a document's file to those verified when it has data or was recorded by attaching
        /// a volume (with the checksum recorded then, unless it was written again since).
        /// </summary>
        private static void AddVerifiedFile(List<VerifiedFile> files, Entry document, string key, byte[] data, bool checksummed, string id)
        {
            RecordedFile recorded;
            if (document.RecordedFiles.TryGetValue(key, out recorded) && recorded.Data == data)
            {
                files.Add(new VerifiedFile { Id = id, Data = data, Checksum = recorded.Checksum });
            }
            else if (data != null)
            {
                files.Add(new VerifiedFile { Id = id, Data = data, Checksum = checksummed ? FileChecksum(data) : null });
            }
        }

        /// <summary>
        /// The count of the files of one kind ("attach", "elec" or "img") verified, and the ids of
        /// those mismatching, missing their checksum and missing their data.
        /// </summary>
        private static XElement[] VerificationXml(string kind, List<VerifiedFile> files)
        {
            Func<Func<VerifiedFile, bool>, string> ids = test => string.Join(" ", files.Where(test).Select(f => f.Id));
            return new[]
            {
                new XElement(Cr + (kind + "totalchecked"), files.Count),
                new XElement(Cr + (kind + "mismatches"), ids(f => f.Data != null && f.Checksum != null && f.Checksum != FileChecksum(f.Data))),
                new XElement(Cr + (kind + "missingcksums"), ids(f => f.Data != null && f.Checksum == null)),
                new XElement(Cr + (kind + "missingdata"), ids(f => f.Data == null)),
            };
        }

        private static string FileChecksum(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(data));
            }
        }
    }
}
