/*
 * Access-mode flags whose All member combines all four bits to 15, plus a month enumeration
 * numbered 1 to 12, so 0 names no month.
 */
using System;

namespace Obnevio.RepositoryAccess.Common
{
	[Serializable]
	[Flags]
	public enum ObnevioRepositoryAccess
	{
		None = 0,
		PasswordAuth = 1,
		WindowsAuth = 2,
		Retrieval = 4,
		Full = 8,
		All = PasswordAuth | WindowsAuth | Retrieval | Full,
	}

	[Serializable]
	public enum MonthOfYear
	{
		January = 1,
		February = 2,
		March = 3,
		April = 4,
		May = 5,
		June = 6,
		July = 7,
		August = 8,
		September = 9,
		October = 10,
		November = 11,
		December = 12,
	}
}
