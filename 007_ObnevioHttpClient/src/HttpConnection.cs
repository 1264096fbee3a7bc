/*
 * Holds the settings for one HTTP server endpoint and two native handles: a session proxy and a
 * WinHTTP connection handle. Server, Port and IsSecure are fixed once connected. CreateRequest
 * opens the connection on first use and passes this connection to each new HttpRequest. Close and
 * Dispose release the handles and null the fields, so repeated calls do nothing.
 */
using System;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Obnevio.HttpClient
{
	public sealed partial class HttpConnection : MarshalByRefObject, ICloneable, IDisposable
	{
		private unsafe HSessProxy* hSess;

		private unsafe void* hConn;

		private string userAgent;

		private string server;

		private int port;

		private bool isSecure;

		private TimeSpan timeout;

		private string proxy;

		internal unsafe void* Connection
		{
			get
			{
				return this.hConn;
			}
		}

		public bool IsSecure
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return this.isSecure;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				if (this.IsConnected)
				{
					throw new InvalidOperationException("IsSecure cannot be set on connected HttpConnection objects.");
				}
				this.isSecure = value;
			}
		}

		public string UserAgent
		{
			get
			{
				return this.userAgent;
			}
			set
			{
				this.userAgent = value;
			}
		}

		public string Server
		{
			get
			{
				return this.server;
			}
			set
			{
				if (this.IsConnected)
				{
					throw new InvalidOperationException("Server cannot be set on connected HttpConnection objects.");
				}
				if (value == null)
				{
					throw new ArgumentNullException("Server");
				}
				if (value.Length > 154)
				{
					throw new ArgumentException("Server name cannot exceed 154 characters.", "Server");
				}
				this.server = value;
			}
		}

		public string Proxy
		{
			get
			{
				return this.proxy;
			}
			set
			{
				this.proxy = value;
			}
		}

		public int Port
		{
			get
			{
				// A stored -1 means no port was chosen, and the default then follows IsSecure:
				// with -1 and IsSecure true the getter returns 443.
				if (this.port != -1)
				{
					return this.port;
				}
				if (!this.IsSecure)
				{
					return 80;
				}
				else
				{
					return 443;
				}
			}
			set
			{
				if (this.IsConnected)
				{
					throw new InvalidOperationException("Port cannot be set on connected HttpConnection objects.");
				}
				// The uint cast folds the range check into one comparison: any negative value, -1
				// included, wraps above 65535 and is rejected, so only 0 to 65535 can be set.
				if ((uint)value <= 65535U)
				{
					this.port = value;
					return;
				}
				throw new ArgumentOutOfRangeException("Port");
			}
		}

		/// <summary>
		/// Bounds connecting, sending and receiving of each request; zero keeps the defaults.
		/// </summary>
		public TimeSpan Timeout
		{
			get
			{
				return this.timeout;
			}
			set
			{
				this.timeout = value;
			}
		}

		private void OnDispose()
		{
			this.ReleaseHandles();
		}

		public object Clone()
		{
			return new HttpConnection(this);
		}

		public unsafe void Close()
		{
			// The connection handle goes first through Disconnect, which throws if WinHTTP cannot
			// close it, and only then is the session closed and deleted.
			if (this.hSess != null)
			{
				if (this.hConn != null)
				{
					this.Disconnect();
				}
				HSessProxy* session = this.hSess;
				if (session != null)
				{
					NativeMethods.CloseSession(session);
					NativeMethods.delete(session);
				}
				this.hSess = null;
			}
		}

		public HttpRequest CreateRequest(string requestUri)
		{
			if (requestUri == null)
			{
				throw new ArgumentNullException("uriString");
			}
			return this.CreateRequest(new Uri(requestUri));
		}

		public HttpRequest CreateRequest(Uri requestUri)
		{
			if (requestUri == null)
			{
				throw new ArgumentNullException("requestUri");
			}
			// The connection opens lazily, so creating the first request also connects.
			if (!this.IsConnected)
			{
				this.Connect();
			}
			return new HttpRequest(this, requestUri);
		}

		public HttpRequest CreateRequest()
		{
			// With no URI the request targets the relative root path "/" of this connection's
			// server.
			return this.CreateRequest(new Uri("/", UriKind.Relative));
		}

		private unsafe void ReleaseHandles()
		{
			// Unlike Disconnect, close failures are ignored here, so disposal always reaches the
			// session and clears both fields.
			void* connection = this.hConn;
			if (connection != null)
			{
				NativeMethods.WinHttpCloseHandle(connection);
			}
			HSessProxy* session = this.hSess;
			if (session != null)
			{
				NativeMethods.CloseSession(session);
				NativeMethods.delete(session);
			}
			this.hConn = null;
			this.hSess = null;
		}

		private unsafe void Disconnect()
		{
			if (this.hConn != null)
			{
				if (NativeMethods.WinHttpCloseHandle(this.hConn) == 0)
				{
					throw new HttpException("HTTP disconnect failed.", new Win32Exception());
				}
				this.hConn = null;
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Both paths end in ReleaseHandles; the managed path goes through OnDispose.
			if (disposing)
			{
				this.OnDispose();
			}
			else
			{
				this.ReleaseHandles();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
