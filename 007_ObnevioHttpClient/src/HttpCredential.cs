/*
 * Holds a user name, password and authentication scheme as plain settable values, which
 * HttpRequest reads to build its Authorization header.
 */
using System;

namespace Obnevio.HttpClient
{
	[Serializable]
	public class HttpCredential
	{
		private string userName;

		private string password;

		private HttpAuthenticationScheme scheme;

		public string UserName
		{
			get
			{
				return this.userName;
			}
			set
			{
				this.userName = value;
			}
		}

		public string Password
		{
			get
			{
				return this.password;
			}
			set
			{
				this.password = value;
			}
		}

		public HttpAuthenticationScheme Scheme
		{
			get
			{
				return this.scheme;
			}
			set
			{
				this.scheme = value;
			}
		}
	}
}
