using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Obnevio.RepositoryAccess.Activity
{
	/// <summary>
	/// The exception that is thrown when a <see cref="NotificationListener"/> received a LRNP error response message from server.
	/// </summary>
	/// <remarks>
	/// The <see cref="NotificationListener"/> relies on a LRNP connection with the server to send and recieve notifications.
	/// A LRNP error response message means title change in LRNP protocol stage, this indicates that the LRNP connection
	/// is no longer valid and the <see cref="NotificationListener"/> will not work.
	/// </remarks>
    [Serializable]
	public class NotificationException : Exception
	{
		/// <overloads/> 
		/// <summary>
		/// Initializes a new instance of the <see cref="NotificationException"/> class.
		/// </summary>
		public NotificationException()
		{
		}


		/// <summary>
		/// Initializes a new instance of the <see cref="NotificationException"/> class
		/// with a specified error message.
		/// </summary>
		/// <include file='V7/exceptions.doc' path='exceptions/exception[@name="class-message"]/doc/*'/>
		public NotificationException(string message) : base(message)
		{
		}


		/// <summary>
		/// Initializes a new instance of the <see cref="NotificationException"/> class
		/// with a specified error message and an inner exception.
		/// </summary>
		/// <include file='V7/exceptions.doc' path='exceptions/exception[@name="class-message-inner"]/doc/*'/>
		public NotificationException(string message, Exception innerException)
			: base(message, innerException)
		{
		}


		/// <summary>
		/// Initializes a new instance of the <see cref="NotificationException"/> class
		/// from serialized data.
		/// </summary>
		/// <include file='V7/exceptions.doc' path='exceptions/exception[@name="class-serial"]/doc/*'/>
		protected NotificationException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

	}
}
