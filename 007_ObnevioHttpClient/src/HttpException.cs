using System;
using System.Runtime.Serialization;

namespace Obnevio.HttpClient
{
	/// <summary>
	/// A failure of the HTTP transport; the WinHTTP error, where there is one, is the inner
	/// Win32Exception.
	/// </summary>
	[Serializable]
	public class HttpException : Exception
	{
		public HttpException(string message) : base(message)
		{
		}

		public HttpException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected HttpException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
