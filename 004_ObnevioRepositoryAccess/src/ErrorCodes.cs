/*
 * Names integer error codes as constants, from InvalidOperation at 9000 up to DanglingQuote at
 * 9155, rising by one in most places. Because they are const, each number is copied into any
 * assembly that uses it when that assembly is built, so a renumbering here reaches other
 * assemblies only after they are rebuilt. The sequence has gaps, so code that maps a number to a
 * name has to look it up rather than count from 9000.
 */
namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// The class is static, so it holds only these constants and cannot be instantiated.
    /// </summary>
    public static class ErrorCodes
    {
        public const int InvalidOperation = 9000;
        public const int EntryNotFound = 9001;
        public const int AlreadyExists = 9002;
        public const int NoRendition = 9003;
        public const int IOError = 9004;
        /// <summary>
        /// VolumeReadOnly (9005) and ReadOnly (9105) differ by exactly 100, so match whichever one
        /// is meant by its name.
        /// </summary>
        public const int VolumeReadOnly = 9005;
        public const int VolumeNotFound = 9006;
        public const int PathTooLong = 9007;
        public const int DatabaseError = 9008;
        public const int NoSpace = 9009;
        public const int BadCredentials = 9010;
        public const int AccountLocked = 9011;
        public const int TrusteeNotFound = 9012;
        public const int AccessDenied = 9013;
        public const int EntryLocked = 9014;
        public const int TemplateNotFound = 9015;
        public const int FieldNotFound = 9016;
        public const int BadFieldValue = 9017;
        public const int RepositoryNotFound = 9018;
        public const int InvalidName = 9019;
        public const int OutOfRange = 9020;
        public const int PageNotFound = 9021;
        /// <summary>
        /// VolumeBusy, TemplateBusy and FieldBusy run from 9022 to 9024, while SessionBusy sits
        /// apart at 9035.
        /// </summary>
        public const int VolumeBusy = 9022;
        public const int TemplateBusy = 9023;
        public const int FieldBusy = 9024;
        public const int RepositoryMisconfigured = 9025;
        public const int VolumeCorrupt = 9026;
        public const int PasswordForbidden = 9027;
        public const int MissingData = 9028;
        /// <summary>
        /// TooManyRepositories through TooManyFields fill 9029 to 9032. Other TooMany codes, such
        /// as TooManyEntries (9034) and TooManyBadLogins (9153), lie elsewhere, so no single range
        /// covers the whole family.
        /// </summary>
        public const int TooManyRepositories = 9029;
        public const int TooManySessions = 9030;
        public const int TooManyVolumes = 9031;
        public const int TooManyFields = 9032;
        public const int FolderTooDeep = 9033;
        public const int TooManyEntries = 9034;
        public const int SessionBusy = 9035;
        /// <summary>
        /// UnknownError sits in the middle of the table at 9036, not at either end, so a range test
        /// cannot stand in for checking it by name.
        /// </summary>
        public const int UnknownError = 9036;
        public const int InvalidSession = 9037;
        public const int InvalidHandle = 9038;
        public const int MultistatusResponse = 9039;
        public const int BufferTooSmall = 9040;
        public const int TooManyTemplates = 9041;
        public const int RequestTimeout = 9042;
        public const int NoDatabaseConnection = 9043;
        public const int InvalidVolumePath = 9044;
        public const int ObjectLocked = 9045;
        public const int InvalidRepository = 9046;
        public const int ModifiedSince = 9047;
        public const int BadSid = 9048;
        public const int SelfTermination = 9049;
        public const int BadColumn = 9050;
        public const int UnrecognizedOperation = 9051;
        public const int Canceled = 9052;
        public const int VolumeFull = 9053;
        public const int FailedDependency = 9054;
        public const int LogicalIOAttempted = 9055;
        public const int MountVolume = 9056;
        public const int BadXml = 9057;
        public const int AlreadyGone = 9058;
        public const int SharingViolation = 9059;
        public const int AnnotationNotFound = 9060;
        public const int FolderNotEmpty = 9061;
        /// <summary>
        /// 9062 has no name in this class; the values jump from FolderNotEmpty at 9061 to 9063.
        /// </summary>
        public const int PreconditionFailed = 9063;
        public const int TooManyAnnotations = 9064;
        public const int AnnotationMismatch = 9065;
        public const int MissingProperty = 9066;
        public const int SessionGone = 9067;
        public const int ForbiddenOnShortcuts = 9068;
        public const int SqlFileMissing = 9069;
        public const int WmiError = 9070;
        public const int WmiNamespaceInaccessible = 9071;
        public const int FieldConstraintViolated = 9072;
        /// <summary>
        /// NoPasswordLogin through TemporaryPasswordExpired run from 9073 to 9076, but
        /// PasswordForbidden (9027) and PasswordReused (9113) lie outside that run.
        /// </summary>
        public const int NoPasswordLogin = 9073;
        public const int ChangePasswordForbidden = 9074;
        public const int PasswordExpired = 9075;
        public const int TemporaryPasswordExpired = 9076;
        public const int TagNotFound = 9077;
        public const int TagNotSecure = 9078;
        public const int ApplicationPropertyNotFound = 9079;
        public const int AttributeNotFound = 9080;
        public const int TooManySubscriptions = 9081;
        public const int BadCallbackId = 9082;
        /// <summary>
        /// 9083 has no name; the values jump from BadCallbackId at 9082 to 9084.
        /// </summary>
        public const int BadSyntax = 9084;
        public const int UnrecognizedCharacter = 9085;
        public const int UnrecognizedIdentifier = 9086;
        public const int TooManyContains = 9087;
        public const int TypeMismatch = 9088;
        public const int AmbiguousColumns = 9089;
        public const int BadArity = 9090;
        public const int Eof = 9091;
        public const int CopyVolumeIdFileError = 9092;
        public const int BadId = 9093;
        public const int LinkTypeNotFound = 9094;
        public const int EntryLinkNotFound = 9095;
        public const int StampNotFound = 9096;
        public const int StampReadOnly = 9097;
        /// <summary>
        /// NotVersioned through LabelNotFound are consecutive, 9098 to 9103; NotCheckedOut and
        /// NotCheckedIn are separate codes, 9100 and 9101.
        /// </summary>
        public const int NotVersioned = 9098;
        public const int AlreadyCheckedOut = 9099;
        public const int NotCheckedOut = 9100;
        public const int NotCheckedIn = 9101;
        public const int VersionNotFound = 9102;
        public const int LabelNotFound = 9103;
        public const int TooManyLinkedUsers = 9104;
        public const int ReadOnly = 9105;
        public const int BadHttpResponse = 9106;
        public const int HttpError = 9107;
        public const int PasswordProtectorError = 9108;
        public const int RepositoryNotMounted = 9109;
        public const int WrongSchema = 9110;
        public const int RMObjectNotFound = 9111;
        public const int BadBriefcase = 9112;
        public const int PasswordReused = 9113;
        public const int BadSeriesParent = 9114;
        public const int ForbiddenRMState = 9115;
        public const int ForbiddenEvent = 9116;
        public const int IneligibleDisposition = 9117;
        public const int Permanent = 9118;
        public const int TemplateInUse = 9119;
        public const int TagInUse = 9120;
        public const int KeyPairNotFound = 9121;
        /// <summary>
        /// TemplateInRecycleBin (9122) and TagInRecycleBin (9124) are separated by PurgeError at
        /// 9123.
        /// </summary>
        public const int TemplateInRecycleBin = 9122;
        public const int PurgeError = 9123;
        public const int TagInRecycleBin = 9124;
        public const int AuditReasonNotFound = 9125;
        public const int BadAuditReason = 9126;
        public const int TooManyNamedUsers = 9127;
        /// <summary>
        /// BriefcaseImportError and BriefcaseExportError are 9128 and 9129, while BadBriefcase sits
        /// apart at 9112.
        /// </summary>
        public const int BriefcaseImportError = 9128;
        public const int BriefcaseExportError = 9129;
        /// <summary>
        /// The volume codes are scattered: VolumeReadOnly 9005, VolumeNotFound 9006, VolumeBusy
        /// 9022, VolumeCorrupt 9026, VolumeFull 9053 and VolumeOffline 9130.
        /// </summary>
        public const int VolumeOffline = 9130;
        public const int NoSearchEngine = 9131;
        public const int SearchEngineError = 9132;
        /// <summary>
        /// TextOutOfBounds through ThumbnailOutOfBounds are consecutive, from 9133 to 9135.
        /// </summary>
        public const int TextOutOfBounds = 9133;
        public const int LocationsOutOfBounds = 9134;
        public const int ThumbnailOutOfBounds = 9135;
        public const int UnknownDialect = 9136;
        /// <summary>
        /// The four VersionGroup codes, DuplicateVersionGroup among them, run from 9137 to 9140.
        /// </summary>
        public const int VersionGroupNotFound = 9137;
        public const int DuplicateVersionGroup = 9138;
        public const int VersionGroupBadVersion = 9139;
        public const int VersionGroupBadDocument = 9140;
        /// <summary>
        /// 9141 has no name. BadSearchEngineResponse at 9142 sits apart from NoSearchEngine and
        /// SearchEngineError at 9131 and 9132.
        /// </summary>
        public const int BadSearchEngineResponse = 9142;
        public const int ContextHitMissing = 9143;
        public const int WordMissing = 9144;
        /// <summary>
        /// 9145 has no name; the values jump from WordMissing at 9144 to 9146.
        /// </summary>
        public const int DuplicateCorrelation = 9146;
        public const int AlreadyHasVolume = 9147;
        public const int BadColumnPrefix = 9148;
        public const int ConflictingCorrelation = 9149;
        public const int RenameConflict = 9150;
        public const int NamedAmbiguousColumn = 9151;
        public const int InactiveAccount = 9152;
        public const int TooManyBadLogins = 9153;
        public const int FieldsNotCompatible = 9154;
        public const int DanglingQuote = 9155;
    }
}
