using System;
using System.Security.Authentication;

namespace Obnevio.RepositoryAccess.Activity
{
	/// <summary>
	/// The exception that is thrown when the server of a LRNP connection does not present the
	/// expected certificate.
	/// </summary>
	[Serializable]
	internal sealed class SslException : AuthenticationException
	{
		public SslException(string message) : base(message)
		{
		}
	}
}
