/*
 * LfDbType gives each value type its own bit, from 0x01 to 0x40, so several types can be combined
 * in one mask. QueryColDataType and TableType are plain choices numbered from 0 in declaration
 * order.
 */
using System;

namespace Obnevio.RepositoryAccess.Data
{
	[Flags]
	public enum LfDbType
	{
		Unknown = 0x00,
		Null = 0x01,
		String = 0x02,
		TimeStamp = 0x04,
		Int32 = 0x08,
		Decimal = 0x10,
		UInt32 = 0x20,
		Int64 = 0x40,
	}

	internal enum QueryColDataType
	{
		Unknown,
		Int,
		Int64,
		Decimal,
		Boolean,
		String,
		Date,
		DateTime,
		Time,
		Trustee,
		Path,
		Clob,
		Blob,
		Edoc,
		Image,
		Location,
		Thumbnail,
		Null,
		LiteralString,
		LiteralInt,
		LiteralDecimal,
		Sid,
		PropBlob,
		LiteralDate,
		LiteralDateTime,
		LiteralTime,
		ContextHit,
		LiteralLong,
		BindVar,
		Text,
		ContextHitEx,
	}

	public enum TableType
	{
		BuiltIn,
		External,
		BindVariables,
	}
}
