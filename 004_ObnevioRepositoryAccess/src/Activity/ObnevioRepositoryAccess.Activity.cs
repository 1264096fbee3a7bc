/*
 * Enumerations for repository activity and change notification. ActivityType gives each activity
 * its own bit, and NotificationActivities reuses the same bit positions for the members they
 * share: CreateEntry is bit 0 and DeleteField is bit 19 in both. Subscriptions are further shaped
 * by NotificationSubscriptionOptions bits and a NotificationSubscriptionScope.
 */
using System;

namespace Obnevio.RepositoryAccess.Activity
{
	[Serializable]
	public enum ActivityType
	{
		Unknown = 0,
		CreateEntry = (1 << 0),
		DeleteEntry = (1 << 1),
		CopyEntry = (1 << 2),
		MoveEntry = (1 << 3),
		MigrateDocument = (1 << 4),
		SetFieldValue = (1 << 5),
		UnsetFieldValue = (1 << 6),
		AssignTemplate = (1 << 7),
		WriteEDoc = (1 << 8),
		CreatePage = (1 << 9),
		DeletePage = (1 << 10),
		CopyPage = (1 << 11),
		MovePage = (1 << 12),
		WritePage = (1 << 13),
		CreateAnnotation = (1 << 14),
		DeleteAnnotation = (1 << 15),
		ModifyAnnotation = (1 << 16),
		AssignTag = (1 << 17),
		UnassignTag = (1 << 18),
		DeleteField = (1 << 19),
		ModifyField = (1 << 20),
		SetRepositoryOption = (1 << 21),
		ReleaseEntry = (1 << 22),
		RestoreEntry = (1 << 23),
		MoveAnnotation = (1 << 24),
		CreateDocumentSignature = (1 << 25),
		DeleteDocumentSignature = (1 << 26),
		WriteAlternateEdoc = (1 << 27),
		Versioning = (1 << 28),
	}

	internal enum MessageType
	{
		UNKNOWN = 0,
		MSG = 1,
		RPY = 2,
		ERR = 3,
		HLO = 4,
	}

	[Flags]
	public enum NotificationActivities
	{
		None = 0,
		All = AllEntry | AllNonEntry,
		/// <summary>
		/// Besides its named members, AllEntry also sets bit 29, which no named member covers.
		/// </summary>
		AllEntry = CreateEntry | DeleteEntry | CopyEntry | MoveEntry | AllPathChange | ReleaseEntry | RestoreEntry | CreateDocumentSignature | DeleteDocumentSignature | Versioning | (1 << 29),
		/// <summary>
		/// AllPathChange is a subset of AllEntry: bits 0 to 3 plus RestoreEntry at bit 23, value
		/// 0x80000F.
		/// </summary>
		AllPathChange = CreateEntry | DeleteEntry | CopyEntry | MoveEntry | RestoreEntry,
		AllNonEntry = DeleteField | ModifyField | ModifyOption,
		CreateEntry = (1 << 0),
		DeleteEntry = (1 << 1),
		CopyEntry = (1 << 2),
		MoveEntry = (1 << 3),
		DeleteField = (1 << 19),
		ModifyField = (1 << 20),
		/// <summary>
		/// ModifyOption uses bit 21, the same bit as ActivityType.SetRepositoryOption.
		/// </summary>
		ModifyOption = (1 << 21),
		ReleaseEntry = (1 << 22),
		RestoreEntry = (1 << 23),
		CreateDocumentSignature = (1 << 25),
		DeleteDocumentSignature = (1 << 26),
		Versioning = (1 << 28),
	}

	[Flags]
	public enum NotificationSubscriptionOptions
	{
		None = 0,
		OtherSessionsOnly = 0x0001,
		IndexedEntriesOnly = 0x0002,
	}

	public enum NotificationSubscriptionScope
	{
		All,
		FolderTree,
		SingleEntry,
	}

	public enum VersioningActivityType
	{
		PutUnderVersionControl,
		CheckIn,
		CheckOut,
	}
}
