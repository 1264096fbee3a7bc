using System;
using System.Runtime.Serialization;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// Represents exception(s) that occur due to the current connectivity status.
	/// </summary>
	[Serializable]
	public class NoConnectionException : ObnevioRepositoryException
	{
		/// <summary>
		/// Constructs an instance with the specified arguments.
		/// </summary>
		public NoConnectionException() { }

		/// <summary>
		/// Constructs an instance with the specified arguments.
		/// </summary>
		/// <param name="message"></param>
		public NoConnectionException(string message) : base(message) { }

		/// <summary>
		/// Constructs an instance with the specified arguments.
		/// </summary>
		/// <param name="message"></param>
		/// <param name="innerException"></param>
		public NoConnectionException(string message, Exception innerException) : base(message, innerException) { }

		/// <summary>
		/// Constructs an instance with the specified arguments.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected NoConnectionException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
