using System;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Values are not contiguous: the marking types use even numbers up to 8, then the list
    /// continues one by one from 9.
    /// </summary>
    [Serializable]
    public enum AnnotationType
    {
        Highlight = 0,
        Redaction = 2,
        Strikeout = 4,
        Underline = 6,
        Note = 8,
        Attachment = 9,
        TextBox = 10,
        Bitmap = 11,
        Line  = 12,
        Rectangle = 13,
        Polyline = 14,
        Callout = 15,
        Stamp = 16,
        FreeHand = 17
    }

    public enum AnnotationAccessControlType
    {
        None,
        Allow,
        Deny
    }

    /// <summary>
    /// Holds a version byte, a layer byte and an annotation type.
    /// </summary>
    internal struct AnnotationHeader
    {
        public byte Version;
        public byte Layer;
        public StampAnnotType Type;
    }

    [Flags]
    public enum ApplicationPropertyOptions
    {
        None              = 0x0000,

        /// <summary>
        /// The value will be visible by users who have both read and write access.
        /// </summary>
        ReadWritePassword = 0x0001,

        /// <summary>
        /// The value will be visible by users who only have write access.
        /// </summary>
        WritePassword     = 0x0002,

        /// <summary>
        /// The value will not be overwritten if the specified key has a previously
        /// defined value.
        /// </summary>
        NoOverwrite       = 0x0004
    }

    /// <summary>
    /// Ecdsa is defined here, but SetCategory never produces it and signing and verify reject it.
    /// </summary>
    public enum AsymmetricAlgorithmCategory
    {
        /// <summary>
        /// No asymmetric cryptography category is applicable.
        /// </summary>
        None = 0,

        /// <summary>
        /// Digital Signature Algorithm.
        /// </summary>
        Dsa = 1,

        /// <summary>
        /// RSA algorithm.
        /// </summary>
        Rsa = 2,

        /// <summary>
        /// Elliptic Curve Digital Signature Algorithm.
        /// </summary>
        Ecdsa = 3
    }

    /// <summary>
    /// Identifies the classes of audited repository activities.
    /// </summary>
    [Serializable]
    [Flags]
    public enum AuditClasses
    {
        /// <summary>
        /// This specifies no audits.
        /// </summary>
        None     = 0x00000000,

        /// <summary>
        /// This class is represented by <c>client_session</c>.
        /// </summary>
        Session = 0x00000001,

        /// <summary>
        /// This class is comprised of <c>auditloginfo</c> and
        /// <c>auditclass</c> activities.
        /// </summary>
        AuditConfiguration = 0x00000004,

        /// <summary>
        /// This class is represented by <c>nam_*</c>, <c>client_logon</c>,
        /// and <c>client_priv</c> activities.
        /// </summary>
        Account = 0x00000010,

        /// <summary>
        /// This class is represented by <c>vol_*</c> activities.
        /// </summary>
        Volume = 0x00000040,

        /// <summary>
        /// This class is represented by <c>client_cmd</c> activities for
        /// storage media.
        /// </summary>
        PrivilegedOperation = 0x00000100,

        /// <summary>
        /// This class is represented by <c>ens_*</c> and <c>enschange</c>
        /// <c>deleted</c> attribute activities.
        /// </summary>
        Entry = 0x00000400,

        /// <summary>
        /// This class is represented by <c>enschange</c>, <c>object_info</c>,
        /// <c>tag_*</c>, <c>fld_*</c>, and <c>rl_*</c> metadata activities.
        /// </summary>
        Metadata = 0x00001000,

        /// <summary>
        /// This class is represented by <c>rm_*</c> activities.
        /// </summary>
        RecordsManagement = 0x00004000,

        /// <summary>
        /// This class is comprised of <c>search</c> activities.
        /// </summary>
        Search = 0x00010000,

        /// <summary>
        /// This class is represented by <c>annotadd</c>, <c>annotver_*</c>,
        /// <c>annotdel</c> and <c>annotchange</c> activities.
        /// </summary>
        Annotation = 0x00040000,

        /// <summary>
        /// This class is represented by <c>page_*</c> activities.
        /// </summary>
        Page = 0x00100000,

        /// <summary>
        /// This class is represented by <c>document_view</c> and
        /// <c>tag_*</c> activities.
        /// </summary>
        View = 0x00400000,

        /// <summary>
        /// This class is represented by <c>document_export</c> and
        /// <c>tag_*</c> activities.
        /// </summary>        
        Export = 0x01000000,

        /// <summary>
        /// This class is represented by <c>file_plan_*</c>,
        /// <c>file_cutoff_settings_*</c>,
        /// <c>vital_review_settings_*</c>, and <c>export_settings_*</c>
        /// activities.
        /// </summary>
        FilePlan = 0x04000000,

        /// <summary>
        /// This class is represented by <c>client_custom</c> activities.
        /// </summary>
        Custom = 0x10000000,

        /// <summary>
        /// This class is represented by <c>enumeration_*</c> activities.
        /// </summary>
        EntryListing = 0x40000000,

        /// <summary>
        /// This mask enumerates all classes which avail themselves
        /// of the repository audit log.
        /// </summary>
        All  = 0x55555555,
    }

    /// <summary>
    /// Represents the shape of the drawn box.
    /// </summary>
    [Serializable]
    public enum BoxStyle
    {
        /// <summary>
        /// Specifies a rectangle.
        /// </summary>
        Rectangle = 0,

        /// <summary>
        /// Specifies an ellipse.
        /// </summary>
        Ellipse = 1,

        /// <summary>
        /// Specifies a rounded rectangle.
        /// </summary>
        RoundedRectangle = 2,
    }

    /// <summary>
    /// Field definition carried inside a briefcase template.
    /// </summary>
    internal struct BrField
    {
        public string Name;
        public LegacyFieldType Type;
        public int Length;
        public string DefaultValue;
        public System.Collections.Generic.List<string> ListItems;
    }

    internal struct BrObjName 
    {
        public int LFB;
        public string Name;
    }

    /// <summary>
    /// Metadata relating to an exported object.
    /// </summary>
    /// <seealso cref="BrTemplate" />
    internal struct BrObject
    {
        /// <summary>
        /// The briefcase object identification number in the unpacked name table.
        /// </summary>
        public int LFB;

        /// <summary>
        /// The LFBriefcase data identification number for the briefcase object.
        /// </summary>
        public int DB;

        /// <summary>
        /// The type of the briefcase object, whether it is a document, volume or folder.
        /// </summary>
        public byte Type;

        /// <summary>
        /// The entry identification number of the object that contains this briefcase
        /// object.
        /// </summary>
        /// <remarks>
        /// This value is 0 for the briefcase root.
        /// </remarks>
        public int Link;

        /// <summary>
        /// The data position for data associated with this briefcase object.
        /// </summary>
        /// <remarks>
        /// For Documents, this is the byte index of the document data in the
        /// document stream data file, for Volumes and Folders, this is the
        /// index of the first metadata data in the object tag stream data
        /// index.
        /// </remarks>
        public int DataPos;
    }

    internal struct BrTemplate
    {
        public int                                      Id;
        public string                                   Name;
        public System.Collections.Generic.List<BrField> Fields;
    }

    /// <summary>
    /// Each value marks how far a briefcase import had got when status was collected.
    /// </summary>
    internal enum BriefOperationStatus
    {
        // Collected before a full AddTemplates exec.

        SetupTemplate = 1,

        // Collected before a full ImportStart exec.

        StartImport = 2,

        // Collected after a full ReadObject exec.

        ReadObjects = 3,

        // Collected after a full ReadRelations exec.

        ReadRelations = 4,

        // Collected after a full ReadChunks exec.

        ReadDocPages = 5,

        // Collected after a full ReadLocations exec.

        ReadLocations = 6,

        // Collected after a full ReadEDoc

        ReadEDoc = 7,
    }

    /// <summary>
    /// Identifies commands issued by a briefcase server.
    /// </summary>
    public enum BriefcaseRequestType
    {
        /// <summary>
        /// Informs the client that briefcase I/O is over. The client is no longer
        /// expected to provide serialized briefcase data.
        /// </summary>
        Finished = 0,

        /// <summary>
        /// Indicates an operation occurred that requires the client to write
        /// briefcase data that was serialized.
        /// </summary>
        WriteData = 1,

        /// <summary>
        /// Changes the current client position in the briefcase data stream.
        /// </summary>
        Seek = 2,

        /// <summary>
        /// Indicates the server needs to know what the current client stream position is.
        /// </summary>
        TellPosition = 3,

        /// <summary>
        /// Indicates an operation is available which relates template data to records
        /// in the repository.
        /// </summary>
        MatchTemplates = 4,

        /// <summary>
        /// Indicates that the current operation is waiting on the client to continue. This
        /// case occurs when a tremendous amount of temporary storage was required to
        /// perform the desired serialization operation.
        /// </summary>
        Wait = 5,

        /// <summary>
        /// Indicates that password protected content needs to be exported. The corresponding password must
        /// be set before this tick is checked otherwise it will result in an error.
        /// </summary>
        Password = 6,
    }

#pragma warning disable 1591
    /// <summary>
    /// Values are part of the briefcase exchange, so existing numbers must not be renumbered.
    /// </summary>
    internal enum BriefcaseCommandType
    {
        None = 0,
        CreateEntry = 1,
        CreateShortcut = 2,
        AddTemplates = 3,
        InstantiateBriefTemplate = 4,
        LoadTemplates = 5,
        DeleteEntry = 6,
        AssignFields = 7,
        OpenDocument = 8,
        CloseDocument = 9,
        IsTextEmpty = 10,
        AddLocations = 11,
        MoveEntry = 12,
        OpenEFile = 13,
        WriteToStream = 14,
        AddPage = 15,
        SetPageFlags = 16,
        OpenImage = 17,
        OpenText = 18,
        OpenAnnotation = 19,
        CloseStream = 20,
        CloseAnnotation = 21,
        AddAnnotation = 22,
    }
#pragma warning restore 1591

    /// <summary>
    /// Options that determine how briefcases are matched against target templates.
    /// </summary>
    [Serializable]
    public enum BriefcaseFieldMatchStrategy
    {
        /// <summary>
        /// When matching templates, try and join up fields with like names. Ignore field
        /// values which do not have a matching template field. In the event that a
        /// value has a specified range of available values (i.e. pick-list of values)
        /// and the data cannot be assigned to a template, an ignored value is substituted.
        /// </summary>
        IgnoreField = 0,
        /// <summary>
        /// When matching templates, use the defined templates to match fields to templates.
        /// In the case where a field does not have a matching template field, the field will
        /// cause the entry not to be exported.
        /// </summary>
        FollowTemplate = 1,

        /// <summary>
        /// Ignore templates embedded in the briefcase traversal, find the nearest
        /// template belonging to the parent entry, and apply it to all fields. This may
        /// result in field data being ignored, but it increases the likelihood that an entry
        /// will be migrated.
        /// </summary>
        Match = 2,

        /// <summary>
        /// Ignore templates embedded in the briefcase traversal, find the nearest
        /// template belonging to the parent entry, and apply it to all fields. Create
        /// fields if a given field has no matching template field.
        /// The result is that the original field metadata is identical to the briefcase version.
        /// </summary>
        Create = 3,

        /// <summary>
        /// Ignore templates embedded in the briefcase traversal, find the nearest
        /// template belonging to the parent entry, and apply it to all fields. Do not
        /// export the entry if a given field has no matching template field.
        /// </summary>
        IgnoreEntry = 4,

        /// <summary>
        /// Ignore templates embedded in the briefcase traversal, and embedded field data.
        /// Rather, identify a suitable template of the parent entry and inherit any fields
        /// from there.
        /// </summary>
        IgnoreAllFieldData = 5,
    }

    /// <summary>
    /// Identifies the versioning of briefcase formats.
    /// </summary>
    [Serializable]
    public enum BriefcaseFormat
    {
        /// <summary>
        /// Default to the latest supported briefcase format.
        /// </summary>
        Default = 0,
        /// <summary>
        /// Indicates the file contents originated as a Obnevio Client 7.0.x backup briefcase (.LFBF).
        /// </summary>
        Version_7_0 = 1,
        /// <summary>
        /// Indicates the file contents originated as a Obnevio Client 7.2 backup briefcase (.LFBF).
        /// </summary>
        Version_7_2 = 2,
        /// <summary>
        /// Indicates the file contents originated as a Obnevio Client 8.0 backup briefcase (.LFBF).
        /// </summary>
        Version_8_0 = 3,
    }

    /// <summary>
    /// Upper-layer service protocols to use in copying materials to a destination
    /// briefcase file from remote hierarchies.
    /// </summary>
    [Flags]
    public enum BriefcaseSourceOptions
    {
        /// <summary>
        /// Use the default strategy (use the Document service protocol).
        /// </summary>
        None             = 0x00000000,

        /// <summary>
        /// Traverse subfolders. This option is only useful in conjunction with
        /// the Document service protocol.
        /// </summary>
        RecurseFolders = 0x00000001,
    }

    /// <summary>
    /// Identifies whether a briefcase trailer carries a hash or a signature.
    /// </summary>
    internal enum BriefcaseTrailerType
    {
        Hash      = 0,
        Signature = 1,
    }

    /// <summary>
    /// Describes the current status of the connection.
    /// </summary>
    /// <remarks>
    /// The values defined here are
    /// currently only used for diagnostic output, as of the current release. In the future, the
    /// repository explorer may take this information to formulate a stronger representation of
    /// the connection error type, if any.
    /// </remarks>
    [Serializable]
    public enum CatalogConnectionState
    {
        /// <summary>
        /// Default value of the enum, before any state is known.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Indicates the connection is ready to handle requests.
        /// </summary>
        Ready = 1,
        /// <summary>
        /// Indicates the connection handled a request, but could not reach since the last
        /// attempt.
        /// </summary>
        /// <remarks>
        /// In this case, it is expected that the 
        /// <see cref="CatalogConnection" /> will inform the associated <see cref="Session" />
        /// that a reconnect may be required in order to resolve the problem.
        /// </remarks>
        Error = 2,
        /// <summary>
        /// This value is reserved.
        /// </summary>
        Failed = 3,
        /// <summary>
        /// The handle value hasn't been initialized with a valid connection.
        /// </summary>
        Pending = 4,
        /// <summary>
        /// The connection is read-only.
        /// </summary>
        ReadOnly = 5,
        /// <summary>
        /// An error indicating that a valid Obnevio Services
        /// license needs to be restored to the repository.
        /// </summary>
        NoLFS = 6,
    }
}
