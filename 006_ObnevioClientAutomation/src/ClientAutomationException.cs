using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Obnevio.ClientAutomation
{
	/// <summary>
	/// An exception thrown by certain automation APIs
	/// </summary>
	[Serializable()]
	public class ClientAutomationException : Exception
	{

		/// <summary>
		/// Holds the client automation error code. It is zero when a constructor that takes no code
		/// was used.
		/// </summary>
		internal int errorCode;

		/// <summary>
		/// Initializes a new instance of the ClientAutomationException class.
		/// </summary>
		/// <param name="message">The message being displayed.</param>
		public ClientAutomationException(string message) : base(message) { }

		/// <summary>
		/// Initializes a new instance of the ClientAutomationException class.
		/// </summary>
		/// <param name="message">The message being displayed.</param>
		/// <param name="innerException">The inner exception.</param>
		public ClientAutomationException(string message, Exception innerException) : base(message, innerException){}


		/// <summary>
		/// Initializes a new instance of the ClientAutomationException class.
		/// </summary>
		/// <param name="errcode">A client automation error code. See the help file for a list of error codes.</param>
		/// <param name="message">The message being displayed.</param>
		public ClientAutomationException(int errcode, string message) : base(message) 
		{
			errorCode = errcode;
		}

		/// <summary>
		/// Initializes a new instance of the ClientAutomationException class.
		/// </summary>
		/// <param name="errcode">A client automation error code. See the help file for a list of error codes.</param>
		/// <param name="message">The message being displayed.</param>
		/// <param name="innerException">The inner exception.</param>
		public ClientAutomationException(int errcode, string message, Exception innerException) : base(message, innerException) 
		{
			errorCode = errcode;
		}

		/// <summary>
		/// Initializes a new instance of the ClientAutomationException class with serialized data.
		/// </summary>
		/// <param name="info">The SerializationInfo that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The StreamingContext that contains contextual information about the source or destination.</param>
		internal ClientAutomationException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// Null is rejected explicitly so the failure names the argument before any field is
			// read from it.
			if (info == null)
				throw new ArgumentNullException("info");
			// Reads back the value that GetObjectData stores under the same "ErrorCode" name. The
			// two names must match or deserialization throws.
			this.errorCode = (int)info.GetValue("ErrorCode", typeof(int));
		}

		/// <summary>
		/// Gets and sets the error code for the exception. 
		/// </summary>
		public int ErrorCode
		{
			get { return errorCode; }
			set { errorCode = value; }
		}

		/// <summary>
		/// Implements System.Runtime.Serialization.ISerializable.
		/// </summary>
		/// <param name="info">The SerializationInfo that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The StreamingContext that contains contextual information about the source or destination.</param>
		[SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			// Stores the error code next to the base exception data so a remoted or serialized
			// copy keeps it.
			info.AddValue("ErrorCode", this.errorCode);
		}

	}
}
