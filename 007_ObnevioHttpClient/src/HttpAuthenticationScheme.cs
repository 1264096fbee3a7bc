using System;

namespace Obnevio.HttpClient
{
	/// <summary>
	/// The values are WinHTTP's WINHTTP_AUTH_SCHEME_* flags. InheritedCredentials is Negotiate
	/// with the signed-in Windows user.
	/// </summary>
	[Flags]
	public enum HttpAuthenticationScheme
	{
		None = 0,
		Basic = 1,
		Negotiate = 16,
		InheritedCredentials = Negotiate
	}
}
