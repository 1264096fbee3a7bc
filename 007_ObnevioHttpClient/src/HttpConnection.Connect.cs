using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Obnevio.HttpClient
{
	public sealed partial class HttpConnection
	{
		public HttpConnection(string server, int port)
		{
			this.Server = server;
			this.Port = port;
		}

		/// <summary>
		/// Copies the settings of another connection; the copy opens its own handles.
		/// </summary>
		public HttpConnection(HttpConnection connection)
		{
			if (connection == null)
			{
				throw new ArgumentNullException("connection");
			}
			this.userAgent = connection.userAgent;
			this.server = connection.server;
			this.port = connection.port;
			this.isSecure = connection.isSecure;
			this.timeout = connection.timeout;
			this.proxy = connection.proxy;
		}

		public unsafe bool IsConnected
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return this.hConn != null;
			}
		}

		/// <summary>
		/// Opens the session (once) and the connection handle for the server and port. No
		/// socket is opened here: that happens when a request is sent.
		/// </summary>
		private unsafe void Connect()
		{
			if (this.hSess == null)
			{
				HSessProxy* session = (HSessProxy*)NativeMethods.Allocate((ulong)sizeof(HSessProxy));
				// A proxy given by name is used as is; otherwise the system's proxy settings apply.
				session->hSession = NativeMethods.WinHttpOpen(this.UserAgent, (this.Proxy != null) ? 3u : 0u, this.Proxy, null, 0u);
				if (session->hSession == null)
				{
					Win32Exception innerException = new Win32Exception();
					NativeMethods.delete(session);
					throw new HttpException("HTTP connect failed.", innerException);
				}
				this.hSess = session;
			}
			this.hConn = NativeMethods.WinHttpConnect(this.hSess->hSession, this.Server, (ushort)this.Port, 0u);
			if (this.hConn == null)
			{
				throw new HttpException("HTTP connect failed.", new Win32Exception());
			}
		}
	}
}
