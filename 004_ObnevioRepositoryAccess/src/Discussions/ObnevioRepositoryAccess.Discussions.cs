/*
 * Rights masks and watch settings for discussions and their topics. Both rights types put
 * object-specific rights in the low bits, and Delete, ReadPermissions, ChangePermissions and
 * TakeOwnership in bits 16 to 19.
 */
using System;

namespace Obnevio.RepositoryAccess.Discussions
{
	[Serializable]
	[Flags]
	public enum DiscussionRights
	{
		Read = 1 << 0,
		AddTopic = 1 << 1,
		Moderate = 1 << 2,
		AddWatch = 1 << 3,
		AddAnyWatch = 1 << 4,
		Delete = 1 << 16,
		ReadPermissions = 1 << 17,
		ChangePermissions = 1 << 18,
		TakeOwnership = 1 << 19,
		/// <summary>
		/// FullControl is every named bit, 0xF001F; the type has no zero member, so a default value
		/// has no name.
		/// </summary>
		FullControl = Delete | ReadPermissions | ChangePermissions | TakeOwnership | Read | AddTopic | AddWatch | AddAnyWatch | Moderate,
	}

	[Serializable]
	public enum DiscussionWatchAttachmentDisposition
	{
		DontSend = 0,
		Send = 1,
		Zip = 2,
	}

	[Serializable]
	public enum DiscussionWatchScope
	{
		Topics,
		Comments,
	}

	[Serializable]
	[Flags]
	public enum TopicRights
	{
		Read = 1 << 0,
		AddComment = 1 << 1,
		EditComment = 1 << 2,
		DeleteComment = 1 << 3,
		AddAttachment = 1 << 4,
		AddWatch = 1 << 5,
		AddAnyWatch = 1 << 6,
		Delete = 1 << 16,
		ReadPermissions = 1 << 17,
		ChangePermissions = 1 << 18,
		TakeOwnership = 1 << 19,
		/// <summary>
		/// FullControl here is 0xF007F: bits 0 to 6 plus bits 16 to 19.
		/// </summary>
		FullControl = Delete | ReadPermissions | ChangePermissions | TakeOwnership | Read | AddComment | EditComment | DeleteComment | AddAttachment | AddWatch | AddAnyWatch,
	}
}
