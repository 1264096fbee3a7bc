/*
 * Records-management enumerations for retention, disposition and review. Most values are explicit,
 * and several start at 1, so 0 names no member of those types.
 */
using System;

namespace Obnevio.RepositoryAccess.Records
{
	[Serializable]
	public enum CalendarCycleType
	{
		Annual = 0,
		Weekly = 1,
	}

	[Serializable]
	public enum DispositionState
	{
		Open = 0,
		Closed = 1,
		InRetention = 2,
		Transferred = 3,
		Eligible = 4,
		Partial = 5,
		Final = 6,
	}

	[Serializable]
	public enum DispositionType
	{
		Accession = 1,
		Destroy = 2,
		None = 3,
	}

	[Serializable]
	public enum RetentionInstructions
	{
		RetainMetadataOnly = 1,
		Delete = 2,
		RetainAll = 3,
		NotConfigured = 4,
	}

	[Serializable]
	public enum RetentionTriggerAction
	{
		/// <summary>
		/// The underlying values are the character codes, so Transfer is 88, TransferAny is 65 and
		/// Disposition is 70.
		/// </summary>
		Transfer = 'X',
		TransferAny = 'A',
		Disposition = 'F',
	}

	[Serializable]
	public enum RetentionType
	{
		Unknown = 0,
		Event = 1,
		Time = 2,
		TimeAndEvent = 3,
		Superseded = 4,
		LinkedDisposition = 5,
		Interval = 6,
		IntervalAndEvent = 7,
	}

	[Serializable]
	public enum ReviewIntervalUnit
	{
		NotApplicable = 0,
		Day = 1,
		Month = 2,
	}
}
