/*
 * Three separate option flag types for deleting, detaching and unmounting a repository, each
 * defining only ForceUnmount at bit 0.
 */
using System;

namespace Obnevio.RepositoryAccess.Admin
{
	[Flags]
	public enum DeleteRepositoryOptions
	{
		None = 0,
		ForceUnmount = 1 << 0,
	}

	[Flags]
	public enum DetachRepositoryOptions
	{
		None = 0,
		ForceUnmount = 1 << 0,
	}

	[Flags]
	public enum UnmountRepositoryOptions
	{
		None = 0,
		ForceUnmount = 1 << 0,
	}
}
