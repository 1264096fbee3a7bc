/*
 * EmailNotificationClass picks between the repository list and the server list. Apart from Unknown
 * at 0, the server types start at 100, so they never overlap the repository values 1 to 8.
 */
namespace Obnevio.RepositoryAccess.Email
{
	public enum EmailNotificationClass
	{
		Repository,
		Server,
	}

	public enum RepositoryEmailNotificationType
	{
		Unknown = 0,
		AccountLockOut = 1,
		VolumeFull = 2,
		VolumeRollover = 3,
		CutoffEligibility = 4,
		TransferEligibility = 5,
		FinalDispositionEligibility = 6,
		VitalReview = 7,
		Superseded = 8,
	}

	public enum ServerEmailNotificationType
	{
		Unknown = 0,
		LicenseExhaustion = 100,
		LicenseWarning = 101,
		ServerCrash = 102,
	}
}
