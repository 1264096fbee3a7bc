/*
 * Internal aggregate kinds and sort order, both implicitly numbered from 0.
 */
namespace Obnevio.RepositoryAccess.Linq
{
	internal enum AggregateType
	{
		Count,
		Min,
		Max,
		Sum,
		Average,
	}

	internal enum OrderType
	{
		Ascending,
		Descending,
	}
}
