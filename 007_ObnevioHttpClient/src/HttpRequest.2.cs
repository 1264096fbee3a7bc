using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Obnevio.HttpClient
{
	public sealed partial class HttpRequest
	{
		static HttpRequest()
		{
			// WinHTTP's own defaults, in milliseconds.
			HttpRequest.HTTP_SEND_TIMEOUT = 30000;
			HttpRequest.HTTP_RECEIVE_TIMEOUT = 30000;
		}

		internal HttpRequest(HttpConnection connection, Uri requestUri)
		{
			this.httpConnection = connection;
			this.requestUri = requestUri;
			this.method = "GET";
			// -1 is an unknown length: a buffered body is then sent with the length it ends up
			// with.
			this.contentLength = -1L;
			this.allowWriteStreamBuffering = true;
		}

		/// <summary>
		/// The server certificate of a secure request, filled once the response has arrived;
		/// null on plain HTTP.
		/// </summary>
		public HttpCertificateInfo CertificateInfo
		{
			get
			{
				return this.certInfo;
			}
		}

		/// <summary>
		/// Opens the request handle and sends the request line and headers, with the body when it
		/// was buffered. Unbuffered and chunked bodies follow through WinHttpRequestStream.
		/// </summary>
		private unsafe void DoSendRequest()
		{
			HttpConnection connection = this.httpConnection;
			string objectName = this.RequestUri.IsAbsoluteUri ? this.RequestUri.PathAndQuery : this.RequestUri.OriginalString;
			string[] acceptTypes = (this.Accept != null) ? new string[] { this.Accept, null } : null;
			string version = "HTTP/" + this.ProtocolVersion.ToString(2);
			this.hRequest = Module1.WinHttpOpenRequest(connection.Connection, this.Method, objectName, version, this.Referer, acceptTypes, connection.IsSecure ? 8388608u : 0u);
			if (this.hRequest == null)
			{
				throw new HttpException("HTTP request failed.", new Win32Exception());
			}
			// The request's read/write timeout wins over the connection's, which wins over the
			// defaults.
			TimeSpan span = connection.Timeout;
			int connectTimeout = (span > TimeSpan.Zero) ? ((int)span.TotalMilliseconds) : 60000;
			int sendTimeout = HttpRequest.HTTP_SEND_TIMEOUT;
			int receiveTimeout = HttpRequest.HTTP_RECEIVE_TIMEOUT;
			if (this.ReadWriteTimeout > TimeSpan.Zero)
			{
				sendTimeout = receiveTimeout = (int)this.ReadWriteTimeout.TotalMilliseconds;
			}
			else if (span > TimeSpan.Zero)
			{
				sendTimeout = receiveTimeout = connectTimeout;
			}
			Module1.WinHttpSetTimeouts(this.hRequest, 0, connectTimeout, sendTimeout, receiveTimeout);
			string text = this.BuildHeaders();
			if (this.Connection != null)
			{
				text = text + "Connection: " + this.Connection + "\r\n";
			}
			// A buffered body goes out with the headers; otherwise the announced length (if any)
			// is what the stream will write.
			void* body = this.entityBody;
			uint bodyLength = 0u;
			byte[] array = null;
			MemoryStream memoryStream = this.requestStream as MemoryStream;
			if (body != null)
			{
				bodyLength = (uint)this.ContentLength;
			}
			else if (memoryStream != null)
			{
				array = memoryStream.ToArray();
				bodyLength = (uint)array.Length;
			}
			uint totalLength = bodyLength;
			if (this.requestStream == null && !this.SendChunked && this.ContentLength > 0L && this.ContentLength <= 4294967295L)
			{
				totalLength = (uint)this.ContentLength;
			}
			fixed (byte* ptr = array)
			{
				if (array != null)
				{
					body = ptr;
				}
				if (Module1.WinHttpSendRequest(this.hRequest, text, (uint)text.Length, body, bodyLength, totalLength, 0uL) == 0)
				{
					throw new HttpException("HTTP send failed.", new Win32Exception());
				}
			}
		}

		/// <summary>
		/// Sends the request (or ends the body already being written) and waits for the response.
		/// A request sent before is opened and sent anew.
		/// </summary>
		private unsafe HttpResponse InternalSendRequest([MarshalAs(UnmanagedType.U1)] bool useServerPrincipal, [MarshalAs(UnmanagedType.U1)] bool negotiate)
		{
			if (this.httpConnection == null)
			{
				throw new ObjectDisposedException("HttpRequest");
			}
			if (negotiate)
			{
				// Negotiate needs Windows sign-in (SSPI), which is not rebuilt here:
				// SEC_E_SECPKG_NOT_FOUND.
				throw new HttpException("Negotiate authentication failed.", new Win32Exception(-2146893051));
			}
			WinHttpRequestStream winHttpRequestStream = this.requestStream as WinHttpRequestStream;
			if (winHttpRequestStream != null)
			{
				// Closing ends a chunked body with its last, empty chunk.
				winHttpRequestStream.Close();
			}
			else
			{
				this.CloseHandles();
				this.DoSendRequest();
			}
			if (Module1.WinHttpReceiveResponse(this.hRequest, null) == 0)
			{
				throw new HttpException("HTTP receive failed.", new Win32Exception());
			}
			if (this.httpConnection.IsSecure)
			{
				this.certInfo = new HttpCertificateInfo(this.hRequest);
			}
			return new HttpResponse(this.hRequest);
		}
	}
}
