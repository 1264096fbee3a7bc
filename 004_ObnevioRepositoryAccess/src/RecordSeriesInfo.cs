using System;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
	public sealed class RecordSeriesInfo : FolderInfo
    {
        public string Code
        {
            get { return code_; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                if (value != code_)
                {
                    code_ = value;
                    NotePropertyModified(EntryProperties.Code);
                }
            }
        }

        /// <summary>
        /// Gets the short name of the record series, a name without the prefix record code.
        /// </summary>
        public string ShortName
        {
            get
            {
                // Names not beginning with the code, compared case-insensitively, are returned
                // whole.
                if (!this.Name.StartsWith(this.Code, StringComparison.OrdinalIgnoreCase))
                    return this.Name;
                // Skips the code plus one separator character, e.g. code "R1" and name "R1 Tax"
                // give "Tax". A name equal to the code gives an empty short name.
                return this.Name.Substring(Math.Min(this.Code.Length + 1, this.Name.Length));
            }
        }

        /// <summary>
        /// Initializes a new record series info.
        /// </summary>
        public RecordSeriesInfo(Session session)
            : base(session)
        {
            this.EntryType = EntryType.RecordSeries;
        }

        /// <summary>
        /// Initializes record series object with the Id obtained from the repository.
        /// </summary>
        /// <param name="entryId">Id obtained from the repository.</param>
        internal RecordSeriesInfo(int entryId, Session session)
            : this(null, entryId, session)
        {
        }

        /// <summary>
        /// Initializes folder object with the path. The Id attribute is not set and can be
        /// determined through the Refresh method.
        /// </summary>
        /// <param name="path">Full path of the folder.</param>
        /// <param name="session">Session object.</param>
        internal RecordSeriesInfo(string path, Session session)
            : this(path, 0, session)
        {
        }

        /// <summary>
        /// Initializes folder object with the path and its Id.
        /// </summary>
        /// <param name="path">Full path of the folder.</param>
        /// <param name="folderId">Id obtained from the repository.</param>
        /// <param name="session">Session object.</param>
        internal RecordSeriesInfo(string path, int folderId, Session session)
            : base(session)
        {
            this.Path = path;
            this.Id = folderId;
            this.EntryType = EntryType.RecordSeries;
        }

        /// <summary>
        /// Initializes Record Series object based on another source record series object.
        /// </summary>
        /// <param name="source">Record series object to copy.</param>
        internal RecordSeriesInfo(RecordSeriesInfo source)
            : base(source)
        {
            this.EntryType = EntryType.RecordSeries;
            // The base copy constructor does not cover the series code, so it is copied here.
            this.code_ = source.code_;
        }

        public override void Create(FolderInfo parent, string name, EntryNameOption options)
        {
            // Without an explicit volume, the series uses the parent's volume; parent is read here
            // before the null check in the overload it calls.
            Create(parent, name, parent.VolumeName, options);
        }

        public override void Create(FolderInfo parent, string name, string volumeName, EntryNameOption options)
        {
            if (!IsNew)
                throw new InvalidOperationException("Only new objects support this operation");

            if (!IsConnected)
                throw new NoConnectionException();

            if (parent == null)
                throw new ArgumentNullException("parent");

            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Record series name cannot be null or empty.", "name");

            string path = EntryPath.Make(parent.Path, name);
            Create(path, volumeName, options);
        }

        /// <summary>
        /// A null volume leaves VolumeName as already set on this object.
        /// </summary>
        public override void Create(string path, EntryNameOption options)
        {
            Create(path, null, options);
        }

        public override void Create(string path, string volumeName, EntryNameOption options)
        {
            if (!IsNew)
                throw new InvalidOperationException("Only new objects support this operation");

            if (!IsConnected)
                throw new NoConnectionException();

            if (path == null || !path.StartsWith("\\"))
                throw new ArgumentException("The path is invalid.", "path");

            path = EntryPath.Normalize(path);

            string parent_path,
                   name;

            EntryPath.Split(path, out parent_path, out name);
            Name = name;

            if (!string.IsNullOrEmpty(volumeName))
            {
                VolumeName = volumeName;
            }

            // Path goes in as a separate argument; unlike FolderInfo.Create, this.Path is not set
            // from it beforehand.
            Entry.MakeRecordSeries(path, this, options, Session);

            // Creation sends only the name, so any other pending property changes such as Code are
            // saved in a second request.
            if (IsModified && (setProps & ~EntryProperties.Name) != 0)
                Save();

            // Request the ID from the server.
            setProps = 0;
            // The flags are cleared so Refresh does not treat loaded values as edits; Refresh then
            // fills in the Id the server assigned.
            Refresh(false);
        }

        /// <summary>
        /// No IsNew or connection check is made here; the call uses whatever Id this object holds.
        /// </summary>
        public Obnevio.RepositoryAccess.Records.RecordSeriesProperties GetSeriesProperties()
        {
            Obnevio.RepositoryAccess.Records.RecordSeriesProperties props =
                new Obnevio.RepositoryAccess.Records.RecordSeriesProperties(this.Id, this.Session);

            props.Refresh(false);

            return props;
        }
    }
}
