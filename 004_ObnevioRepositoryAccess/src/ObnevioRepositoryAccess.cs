/*
 * Shared option, column, rights and status enumerations. TemplateRights and VolumeRights keep
 * type-specific rights in the low bits and put Delete, ReadPermissions, ChangePermissions and
 * TakeOwnership at bits 16 to 19, while Privileges and VolumeFlags are bit masks. Members without
 * an explicit value are numbered by position, so reordering them changes their values.
 */
using System;

namespace Obnevio.RepositoryAccess
{
	[Serializable]
	public enum LocaleFormat
	{
		ShortDate,
		LongDate,
		ShortDateTime,
		LongDateTime,
		ShortTime,
		LongTime,
		GeneralNumber,
		Scientific,
		Percent,
		Currency,
	}

	[Serializable]
	public enum LockLifetimeScope
	{
		Persistent,
		Session,
	}

	[Serializable]
	public enum LockType
	{
		Shared,
		Exclusive,
	}

	public enum NamedUserStatus
	{
		None,
		ReadOnly,
		ReadWrite,
	}

	[Serializable]
	public enum OcrState
	{
		None = 0,
		EmptyDocument = 1,
		SomePages = 2,
		AllPages = 3,
	}

	[Serializable]
	public enum OperationType
	{
		/// <summary>
		/// Unknown is -1 so that 0 stays LdapQueryAll; the sequence skips 19, going from
		/// VolumeVerifyChecksums at 18 to AuditLogArchival at 20.
		/// </summary>
		Unknown = -1,
		LdapQueryAll = 0,
		LdapQueryChildren = 1,
		Search = 2,
		LfQuery = 3,
		VolumeExport = 4,
		VolumeImport = 5,
		VolumeUpdate = 6,
		BriefcaseExport = 7,
		BriefcaseImport = 8,
		EntryCopy = 9,
		EntryDelete = 10,
		EntryMigrate = 11,
		EntryRestore = 12,
		SystemDeleteFiles = 13,
		SystemPurgeRecycleBin = 14,
		SystemRemoveExpiredLocks = 15,
		SystemGenerateThumbnails = 16,
		SystemSendEmails = 17,
		VolumeVerifyChecksums = 18,
		AuditLogArchival = 20,
	}

	[Serializable]
	public enum PagePart
	{
		Image,
		Text,
		Locations,
		Thumbnail,
	}

	[Serializable]
	public enum PageRestoreOption
	{
		/// <summary>
		/// Default is -1, outside the 0 to 3 range of the concrete placements.
		/// </summary>
		Default = -1,
		Original = 0,
		Start = 1,
		End = 2,
		Target = 3,
	}

	public enum PageRotation
	{
		None,
		UpsideDown,
		Counterclockwise,
		Clockwise,
	}

	[Serializable]
	public enum PersistentLockColumn
	{
		/// <summary>
		/// Column numbers start at 1, so a default-initialised PersistentLockColumn is 0, which
		/// names no column.
		/// </summary>
		Token = 1,
		Sid = 2,
		Path = 3,
		EntryName = 4,
		EntryId = 5,
		MimeType = 6,
		Extension = 7,
		Comment = 8,
		CreationTime = 9,
	}

	[Serializable]
	[Flags]
	public enum Privileges
	{
		None = 0,
		Trustee = (1 << 0),
		Volume = (1 << 1),
		Metadata = (1 << 2),
		EntryAccess = (1 << 3),
		ReadAccess = (1 << 4),
		RecordManager = (1 << 5),
		Connection = (1 << 6),
		ViewAudit = (1 << 7),
		BypassPropertyPasswords = (1 << 8),
		ConfigureAudit = (1 << 9),
		ConfigureSettings = (1 << 10),
		ConfigureSearch = (1 << 11),
		SetPrivileges = (1 << 12),
		ViewActivityLog = (1 << 13),
		PurgeEntries = (1 << 14),
		BypassFilters = (1 << 15),
		ExternalTable = (1 << 16),
		BypassBrowse = (1 << 17),
		SeeAllUserAreas = (1 << 18),
		/// <summary>
		/// ClassificationLevels and ModifyAllUserAreas share bit 19, so a HasFlag test for either
		/// one is true when the other is set.
		/// </summary>
		ClassificationLevels = (1 << 19),
		ModifyAllUserAreas = (1 << 19),
		Stamp = (1 << 20),
		FilterExpressions = (1 << 21),
		Tag = (1 << 22),
		CreateField = (1 << 23),
		EntryLink = (1 << 24),
		RepositoryProperties = (1 << 25),
		Certificates = (1 << 26),
		SetEntryComment = (1 << 27),
		DeleteVersion = (1 << 28),
		Discussions = (1 << 29),
		/// <summary>
		/// (1 &lt;&lt; 30) - 1 is 0x3FFFFFFF, bits 0 to 29, which covers every named privilege from
		/// Trustee to Discussions.
		/// </summary>
		All = (1 << 30) - 1,
	}

	[Serializable]
	public enum RecycleBinColumn
	{
		/// <summary>
		/// Implicitly numbered from 0 in declaration order, so inserting a member shifts every
		/// later value.
		/// </summary>
		ParentPath,
		Name,
		Id,
		Guid,
		Type,
		CreatedDateTime,
		DeletedDateTime,
		DeleterSid,
		DeleterName,
		EdocMimeType,
		Extension,
	}

	[Serializable]
	public enum RecycleBinObjectType
	{
		DeletedEntry,
		DeletedPage,
		DeletedEdoc,
	}

	internal enum ReferenceType
	{
		Unknown,
		LdapAccount,
		Sid,
		LfAccount,
	}

	[Serializable]
	public enum SearchStatus
	{
		/// <summary>
		/// Numbering starts at 1 and continues implicitly, so Done is 2 and NoSearch is 6; 0 has no
		/// name.
		/// </summary>
		InProgress = 1,
		Done,
		IndexesCorrupt,
		Error,
		Canceled,
		NoSearch,
	}

	[Serializable]
	[Flags]
	public enum SessionInfoFields
	{
		None = 0,
		Tasks = 1,
	}

	[Flags]
	public enum SignatureVerificationFlags
	{
		None = 0,
		CheckRecursively = 1,
		VerifyCurrentVersion = 2,
		IgnoreKeyValidity = 4,
		CheckSignatureDateForExpiration = 8,
	}

	[Serializable]
	public enum SortDirection
	{
		Ascending,
		Descending,
	}

	public enum SqlDbmsType
	{
		Pervasive,
		SqlServer,
		SqlServerDesktop,
		Oracle,
		SQLite,
	}

	internal enum StampAnnotType
	{
		/// <summary>
		/// Values run from 1 to 7 and then jump to 21 for StampPublic.
		/// </summary>
		StickyNote = 1,
		Stamp = 2,
		Highlight = 3,
		BlackoutImage = 4,
		HighlightText = 5,
		BlackoutText = 6,
		StampUnique = 7,
		StampPublic = 21,
	}

	[Serializable]
	public enum SystemColumn
	{
		/// <summary>
		/// Values are explicit and leave gaps (3 and 16 to 25 have no member), so a member cannot
		/// be found by its position.
		/// </summary>
		None = 0,
		Id = 1,
		Name = 2,
		TemplateName = 4,
		VolumeName = 5,
		LinkTo = 6,
		Flags = 7,
		CreationDate = 8,
		LastModified = 9,
		PageCount = 10,
		HighestPage = 11,
		MimeType = 12,
		Extension = 13,
		AccessRights = 14,
		LinkType = 15,
		VolumeId = 26,
		TemplateId = 27,
		OcrPageCount = 28,
		Version = 31,
		IsLatestVersion = 32,
		HasChildFolders = 34,
		ParentId = 35,
		Path = 36,
		HitCount = 37,
		DisplayName = 38,
		EntryType = 39,
		IsIndexed = 40,
		CreatorSid = 42,
		Color = 43,
		Language = 44,
		EntryLinks = 48,
		Tags = 49,
		Uuid = 51,
		ElecFileSize = 52,
		CreatorName = 53,
		PLockOwnerName = 54,
		PLockOwnerSid = 55,
		PLockComment = 56,
		IsNotIndexable = 57,
		Comment = 58,
		LockOwnerName = 59,
		LockOwnerSid = 60,
		LockType = 61,
		RecordFolderId = 62,
		SeriesCode = 63,
		CutoffCycle = 64,
		ReviewCycle = 65,
		LocationName = 66,
		RetentionSchedule = 67,
		CutoffCriterion = 68,
		EventDate = 69,
		CutoffDate = 70,
		CutoffEligDate = 71,
		LastReviewDate = 72,
		NextReviewDate = 73,
		IsFrozen = 74,
		IsClosed = 75,
		IsCutoff = 76,
		IsVital = 77,
		DispositionType = 78,
		Location = 79,
		DispositionAction = 80,
		OwnerSid = 81,
		OwnerName = 82,
		FilingDate = 83,
		FinalDispositionDate = 84,
		FilterExpression = 85,
		DoesInheritFilter = 86,
		ETag = 87,
		ModifierName = 88,
		ModifierSid = 89,
		FeatureRights = 90,
		TotalDocSize = 92,
		RelevanceRanking = 93,
		IsVersioned = 94,
		IsCheckedOut = 95,
		CheckedOutByName = 96,
		CheckedOutBySid = 97,
		LatestRevision = 98,
		ClassificationLevel = 99,
		ClassificationLevelName = 100,
		IsAutoversionChildren = 101,
		EdocLastModified = 102,
		DocSignatureCount = 103,
		IsDispositioned = 104,
		HasEdoc = 105,
		HasText = 106,
		HasImage = 107,
		HasThumbnail = 108,
		HasLocation = 109,
		HasSignature = 110,
		TemplateColor = 111,
		/// <summary>
		/// These are columns separate from CheckedOutByName and CheckedOutBySid at 96 and 97.
		/// </summary>
		CheckedOutByName2 = 112,
		CheckedOutBySid2 = 113,
	}

	public enum SystemProperty
	{
		Date,
		Time,
		DateTime,
		GCount,
		EntryId,
		EntryName,
		EntryUuid,
		ParentId,
		ParentName,
		ParentUuid,
		UserName,
		UserSid,
	}

	[Flags]
	public enum TemplateRights
	{
		ReadDefinition = 1 << 0,
		Modify = 1 << 1,
		Delete = 1 << 16,
		ReadPermissions = 1 << 17,
		ChangePermissions = 1 << 18,
		TakeOwnership = 1 << 19,
		/// <summary>
		/// Read combines ReadDefinition with ReadPermissions, giving 0x20001; FullControl is
		/// 0xF0003, every named bit.
		/// </summary>
		Read = ReadDefinition | ReadPermissions,
		Write = Modify,
		FullControl = Delete | ReadPermissions | ChangePermissions | TakeOwnership | ReadDefinition | Modify,
	}

	[Serializable]
	public enum TextDirection
	{
		LeftToRight,
		TopToBottom,
		RightToLeft,
		BottomToTop,
	}

	public enum TokenFormat
	{
		DollarSign,
		PercentSign,
	}

	public enum TokenSource
	{
		FixedString,
		SystemProperty,
		FixedTemplateField,
		VariableTemplateField,
		Delegate,
	}

	[Serializable]
	public enum TrusteeType
	{
		Undefined = 0,
		ObnevioUser = 1,
		ObnevioGroup = 2,
		WindowsAccount = 3,
		LdapAccount = 4,
	}

	public enum VerificationStatus
	{
		/// <summary>
		/// Unknown is -1 so that Success keeps 0, the default value of the type.
		/// </summary>
		Unknown = -1,
		Success = 0,
		Invalid = 1,
		Untrusted = 2,
		Malformed = 3,
	}

	[Serializable]
	[Flags]
	public enum VolumeDeleteOptions
	{
		None = 0,
		DeleteFiles = 0x00000001,
	}

	[Serializable]
	[Flags]
	internal enum VolumeFlags
	{
		None = 0,
		ReadOnly = 0x0001,
		ImageFixed = 0x0002,
		TextFixed = 0x0004,
		EDocFixed = 0x0020,
		WriteOnce = 0x0040,
		Logical = 0x0080,
		Checksums = 0x0100,
		Offline = 0x0200,
		Encrypt = 0x0400,
		Compress = 0x0800,
		/// <summary>
		/// Mask 0x0FE7 is the OR of every named flag above; bits 3 and 4 (0x08 and 0x10) belong to
		/// no flag, so ANDing a value with Mask clears them.
		/// </summary>
		Mask = 0x0fe7,
	}

	[Serializable]
	public enum VolumeFormatVersion
	{
		/// <summary>
		/// Only formats 6 to 8 are named; 0, the default, names none.
		/// </summary>
		Version6 = 6,
		Version7 = 7,
		Version8 = 8,
	}

	public enum VolumeReaderOptions
	{
		/// <summary>
		/// This is not a Flags type: values 1 to 9 are sequential choices, so ReadOnly |
		/// WritableOnly gives 3, which reads as FixedOnly.
		/// </summary>
		None = 0,
		ReadOnly = 0x01,
		WritableOnly = 0x02,
		FixedOnly = 0x03,
		RemovableOnly = 0x04,
		LogicalOnly = 0x05,
		PhysicalOnly = 0x06,
		SourceOnly = 0x07,
		AppendableOnly = 0x08,
		CreatableOnly = 0x09,
	}

	[Flags]
	public enum VolumeReaderProperties
	{
		/// <summary>
		/// Each of the 14 properties has its own bit, from 0x0001 to 0x2000, so any set of them can
		/// be requested in one value.
		/// </summary>
		None = 0,
		Id = 0x0001,
		Name = 0x0002,
		FixedPath = 0x0004,
		RemovablePath = 0x0008,
		MaximumSize = 0x0010,
		SourceVolumeId = 0x0020,
		Flags = 0x0040,
		IsMounted = 0x0080,
		IsLocked = 0x0100,
		LocalId = 0x0200,
		RolloverPeriod = 0x0400,
		RolloverUnit = 0x0800,
		RolloverBaseDate = 0x1000,
		RolloverDate = 0x2000,
	}

	[Flags]
	public enum VolumeRights
	{
		ReadData = 1 << 0,
		WriteData = 1 << 1,
		AppendData = 1 << 2,
		CreateDocument = 1 << 3,
		Delete = 1 << 16,
		ReadPermissions = 1 << 17,
		ChangePermissions = 1 << 18,
		TakeOwnership = 1 << 19,
		/// <summary>
		/// Read is 0x20001, Write groups the three data bits as 0xE, and FullControl is 0xF000F.
		/// </summary>
		Read = ReadData | ReadPermissions,
		Write = WriteData | AppendData | CreateDocument,
		FullControl = Delete | ReadPermissions | ChangePermissions | TakeOwnership | ReadData | WriteData | AppendData | CreateDocument,
	}

	[Serializable]
	public enum VolumeRolloverUnit
	{
		None,
		Daily,
		Weekly,
		Monthly,
	}

	[Serializable]
	public enum VolumeType
	{
		Physical,
		Logical,
	}

	public enum WatermarkPosition
	{
		/// <summary>
		/// Nine positions numbered 0 to 8, in rows from top to bottom and left to right within each
		/// row.
		/// </summary>
		TopLeft,
		TopCenter,
		TopRight,
		MiddleLeft,
		DeadCenter,
		MiddleRight,
		BottomLeft,
		BottomCenter,
		BottomRight,
	}

	public enum X509RevocationCheckMode
	{
		None = 0,
		EndCertificateOnly = 1,
		EntireChain = 2,
		ExcludeRoot = 3,
	}
}
