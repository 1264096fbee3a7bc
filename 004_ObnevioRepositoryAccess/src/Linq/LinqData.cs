/*
 * Maps several repository tables to plain row classes and exposes them for LINQ querying through
 * one context. The Table and Column attributes from System.Data.Linq.Mapping name the table and
 * column behind each class and property. RepositoryContext takes an LfConnection, opens it if it
 * arrives closed, and builds one QueryProvider over it. Every queryable property on the context is
 * bound to that provider. Dispose closes the connection only when the constructor opened it, so a
 * caller who passes an already open connection keeps the job of closing it.
 */
namespace Obnevio.RepositoryAccess.Linq
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Data.Linq.Mapping;
    using Obnevio.RepositoryAccess.Data;

    /// <summary>
    /// Several property names differ from their columns, such as AuthenticationType for auth_type
    /// and LfsUserName for lfs_username. A renamed property keeps working only while its Column
    /// attribute still carries the database name.
    /// </summary>
    [Table(Name = "LF.Ldap_Server_Profiles")]
    public sealed class LdapServerProfileRow
    {
        [Column(Name = "profile_id")]
        public int Id { get; set; }
        [Column(Name = "profile_name")]
        public string ProfileName { get; set; }
        [Column(Name = "server_name")]
        public string ServerName { get; set; }
        [Column(Name = "dn_base")]
        public string DnBase { get; set; }
        [Column(Name = "is_ssl")]
        public bool IsSsl { get; set; }
        [Column(Name = "port")]
        public int Port { get; set; }
        [Column(Name = "schema_type")]
        public int SchemaType { get; set; }
        [Column(Name = "auth_type")]
        public int AuthenticationType { get; set; }
        [Column(Name = "lfs_username")]
        public string LfsUserName { get; set; }
    }

    /// <summary>
    /// Creator is read from modified_by and Created from checked_in, so the property names do not
    /// echo the columns. This class has the entry_id and version column pair in common with the
    /// label, page and field-value rows below, so queries can relate those tables on that pair.
    /// </summary>
    [Table(Name = "LF.Version_entry")]
    public sealed class DocumentVersionRow
    {
        [Column(Name = "entry_id")]
        public int EntryId { get; set; }
        [Column(Name = "version")]
        public int Version { get; set; }
        [Column(Name = "modified_by")]
        public string Creator { get; set; }
        [Column(Name = "version_comment")]
        public string Comment { get; set; }
        [Column(Name = "checked_in")]
        public DateTime Created { get; set; }
        [Column(Name = "native_language")]
        public string Language { get; set; }
        [Column(Name = "pset_name")]
        public string TemplateName { get; set; }
        [Column(Name = "extension")]
        public string Extension { get; set; }
        [Column(Name = "mime_type")]
        public string MimeType { get; set; }
    }

    /// <summary>
    /// Holds a label string against an entry_id and version pair, the same pair used by
    /// DocumentVersionRow.
    /// </summary>
    [Table(Name = "LF.Version_label")]
    public sealed class VersionLabelRow
    {
        [Column(Name = "entry_id")]
        public int EntryId { get; set; }
        [Column(Name = "version")]
        public int Version { get; set; }
        [Column(Name = "label")]
        public string Label { get; set; }
    }

    /// <summary>
    /// Records per page, for one entry_id and version, which kinds of content are present as
    /// separate flags. HasWordLocations is mapped from has_location.
    /// </summary>
    [Table(Name = "LF.Version_page")]
    public sealed class VersionPageRow
    {
        [Column(Name = "entry_id")]
        public int EntryId { get; set; }
        [Column(Name = "version")]
        public int Version { get; set; }
        [Column(Name = "page_num")]
        public int PageNumber { get; set; }
        [Column(Name = "has_text")]
        public bool HasText { get; set; }
        [Column(Name = "has_image")]
        public bool HasImage { get; set; }
        [Column(Name = "has_thumbnail")]
        public bool HasThumbnail { get; set; }
        [Column(Name = "has_location")]
        public bool HasWordLocations { get; set; }
        [Column(Name = "native_language")]
        public string Language { get; set; }
    }

    /// <summary>
    /// A field value is spread across four typed columns: string_value, number_value, date_value
    /// and binary_value. Number and DateTime are nullable value types, and String and Blob are
    /// reference types. Because of that, each of the four can hold a database NULL when the value
    /// is kept in another column.
    /// </summary>
    [Table(Name = "LF.Version_prop_value")]
    public sealed class VersionFieldValueRow
    {
        [Column(Name = "entry_id")]
        public int EntryId { get; set; }
        [Column(Name = "version")]
        public int Version { get; set; }
        /// <summary>
        /// FieldId and FieldName come from prop_id and prop_name. FieldType, from prop_type, is a
        /// string and not an enum, so callers compare it as text.
        /// </summary>
        [Column(Name = "prop_id")]
        public int FieldId { get; set; }
        [Column(Name = "prop_name")]
        public string FieldName { get; set; }
        [Column(Name = "prop_type")]
        public string FieldType { get; set; }
        [Column(Name = "position")]
        public int Position { get; set; }
        [Column(Name = "string_value")]
        public string String { get; set; }
        [Column(Name = "number_value")]
        public double? Number { get; set; }
        [Column(Name = "date_value")]
        public DateTime? DateTime { get; set; }
        [Column(Name = "binary_value")]
        public Byte[] Blob { get; set; }
    }


    /// <summary>
    /// Holds one connection, one QueryProvider and a lazily built queryable for each mapped row
    /// type. Dispose releases only a connection that this object opened.
    /// </summary>
    public sealed class RepositoryContext : IDisposable
    {
        /// <summary>
        /// Both convenience constructors wrap a new LfConnection and defer to the main constructor.
        /// There the connection's state decides whether it is opened here and later closed by
        /// Dispose.
        /// </summary>
        public RepositoryContext(Session session) : this(new LfConnection(session)) { }
        public RepositoryContext(string connectionString) : this(new LfConnection(connectionString)) { }
        /// <summary>
        /// This constructor does the real setup, and the order of its steps matters. The null check
        /// runs before any use of the connection. Opening comes before the provider is built, so
        /// the provider never receives a closed connection from this path.
        /// </summary>
        public RepositoryContext(LfConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
            // Only a connection in the Closed state is opened, and only that case sets
            // willCloseConnection. A connection in any other state is used as given. For example,
            // passing an already open LfConnection leaves willCloseConnection false, so Dispose
            // will not close it.
            if (connection.State == global::System.Data.ConnectionState.Closed) {
                connection.Open();
                this.willCloseConnection = true;
            }
            this.Connection = connection;
            // The provider gets both this context and the connection. Every queryable property
            // below is built on this single instance.
            this.provider = new QueryProvider(this, connection);
        }

        public LfConnection Connection { get; private set; }

        /// <summary>
        /// The ?? pattern creates the QueryableData on first read and stores it in the backing
        /// field. Later reads of Entries return that same object. The other queryable properties
        /// work the same way with their own fields.
        /// </summary>
        public IQueryable<EntryRow> Entries {
            get { return entries ?? (entries = new QueryableData<EntryRow>(provider)); }
        }

        public IQueryable<PageRow> Pages {
            get { return pages ?? (pages = new QueryableData<PageRow>(provider)); }
        }

        public IQueryable<RecycledEntryRow> RecycledEntries {
            get { return recycledEntries ?? (recycledEntries = new QueryableData<RecycledEntryRow>(provider)); }
        }

        public IQueryable<VolumeRow> Volumes {
            get { return volumes ?? (volumes = new QueryableData<VolumeRow>(provider)); }
        }

        public IQueryable<TemplateRow> Templates {
            get { return templates ?? (templates = new QueryableData<TemplateRow>(provider)); }
        }

        public IQueryable<FieldRow> Fields {
            get { return fields ?? (fields = new QueryableData<FieldRow>(provider)); }
        }

        public IQueryable<FieldValueRow> FieldValues {
            get { return fieldValues ?? (fieldValues = new QueryableData<FieldValueRow>(provider)); }
        }

        public IQueryable<EntryLinkTypeRow> EntryLinkTypes {
            get { return entryLinkTypes ?? (entryLinkTypes = new QueryableData<EntryLinkTypeRow>(provider)); }
        }

        public IQueryable<EntryLinkRow> EntryLinks {
            get { return entryLinks ?? (entryLinks = new QueryableData<EntryLinkRow>(provider)); }
        }

        public IQueryable<TagRow> Tags {
            get { return tags ?? (tags = new QueryableData<TagRow>(provider)); }
        }

        public IQueryable<EntryTagRow> EntryTags {
            get { return entryTags ?? (entryTags = new QueryableData<EntryTagRow>(provider)); }
        }

        public IQueryable<AnnotationRow> Annotations {
            get { return annotations ?? (annotations = new QueryableData<AnnotationRow>(provider)); }
        }

        public IQueryable<LfAccountRow> LfAccounts {
            get { return lfAccounts ?? (lfAccounts = new QueryableData<LfAccountRow>(provider)); }
        }

        public IQueryable<TrusteeAttributeRow> TrusteeAttributes {
            get { return trusteeAttributes ?? (trusteeAttributes = new QueryableData<TrusteeAttributeRow>(provider)); }
        }

        public IQueryable<LfAccountGroupsRow> LfAccountGroups {
            get { return lfAccountGroups ?? (lfAccountGroups = new QueryableData<LfAccountGroupsRow>(provider)); }
        }

        public IQueryable<TrustedGroupsRow> TrustedGroups {
            get { return trustedGroups ?? (trustedGroups = new QueryableData<TrustedGroupsRow>(provider)); }
        }

        public IQueryable<ElecDocTypeRow> ElecDocTypes {
            get { return elecDocTypes ?? (elecDocTypes = new QueryableData<ElecDocTypeRow>(provider)); }
        }

        /// <summary>
        /// The LDAP and version properties follow the same lazy pattern, using the row classes
        /// declared in this file.
        /// </summary>
        public IQueryable<LdapServerProfileRow> LdapServerProfiles {
            get { return ldapserverprofiles ?? (ldapserverprofiles = new QueryableData<LdapServerProfileRow>(provider)); }
        }

        public IQueryable<LdapAllowRow> LdapAllows {
            get { return ldapallows ?? (ldapallows = new QueryableData<LdapAllowRow>(provider)); }
        }

        public IQueryable<LdapDenyRow> LdapDenies {
            get { return ldapdenies ?? (ldapdenies = new QueryableData<LdapDenyRow>(provider)); }
        }

        public IQueryable<DocumentVersionRow> DocumentVersions {
            get { return docversions ?? (docversions = new QueryableData<DocumentVersionRow>(provider)); }
        }

        public IQueryable<VersionLabelRow> VersionLabels {
            get { return versionLabels ?? (versionLabels = new QueryableData<VersionLabelRow>(provider)); }
        }

        public IQueryable<VersionPageRow> VersionPages {
            get { return versionPages ?? (versionPages = new QueryableData<VersionPageRow>(provider)); }
        }

        public IQueryable<VersionFieldValueRow> VersionFieldValues {
            get { return versionFieldValues ?? (versionFieldValues = new QueryableData<VersionFieldValueRow>(provider)); }
        }

        /// <summary>
        /// Assigned once in the constructor. It is the single provider that all queryable fields
        /// share, so every query made through this context goes to the same connection.
        /// </summary>
        QueryProvider provider;

        /// <summary>
        /// Backing fields for the lazy properties. Each is null until its property is first read.
        /// </summary>
        IQueryable<EntryRow> entries;
        IQueryable<PageRow> pages;
        IQueryable<RecycledEntryRow> recycledEntries;
        IQueryable<VolumeRow> volumes;
        IQueryable<TemplateRow> templates;
        IQueryable<FieldRow> fields;
        IQueryable<FieldValueRow> fieldValues;
        IQueryable<EntryLinkTypeRow> entryLinkTypes;
        IQueryable<EntryLinkRow> entryLinks;
        IQueryable<TagRow> tags;
        IQueryable<EntryTagRow> entryTags;
        IQueryable<AnnotationRow> annotations;
        IQueryable<LfAccountRow> lfAccounts;
        IQueryable<TrusteeAttributeRow> trusteeAttributes;
        IQueryable<LfAccountGroupsRow> lfAccountGroups;
        IQueryable<TrustedGroupsRow> trustedGroups;
        IQueryable<ElecDocTypeRow> elecDocTypes;

        IQueryable<LdapServerProfileRow> ldapserverprofiles;
        IQueryable<LdapAllowRow> ldapallows;
        IQueryable<LdapDenyRow> ldapdenies;
        IQueryable<DocumentVersionRow> docversions;
        IQueryable<VersionLabelRow> versionLabels;
        IQueryable<VersionPageRow> versionPages;
        IQueryable<VersionFieldValueRow> versionFieldValues;

        /// <summary>
        /// True only when the constructor found the connection closed and opened it. That marks the
        /// connection as owned by this context.
        /// </summary>
        bool willCloseConnection = false;

        /// <summary>
        /// The setter is internal, so only code in this assembly can record a command here. Nothing
        /// in this class assigns it, so it stays null until other code sets it.
        /// </summary>
        public string LastCommandText { get; internal set; }

        /// <summary>
        /// Closes the connection only if this context opened it. The provider and the cached
        /// queryables are not released here, and a borrowed connection stays open for its owner.
        /// </summary>
        public void Dispose()
        {
            if (this.willCloseConnection)
                this.Connection.Close();
        }
    }
}
