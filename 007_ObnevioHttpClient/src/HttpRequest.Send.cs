using System;
using System.ComponentModel;
using System.IO;
using System.Net;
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
			this.hRequest = NativeMethods.WinHttpOpenRequest(connection.Connection, this.Method, objectName, version, this.Referer, acceptTypes, connection.IsSecure ? 8388608u : 0u);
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
			NativeMethods.WinHttpSetTimeouts(this.hRequest, 0, connectTimeout, sendTimeout, receiveTimeout);
			string headerText = this.BuildHeaders();
			if (this.Connection != null)
			{
				headerText = headerText + "Connection: " + this.Connection + "\r\n";
			}
			// A buffered body goes out with the headers; otherwise the announced length (if any)
			// is what the stream will write.
			void* body = this.entityBody;
			uint bodyLength = 0u;
			byte[] bufferedBody = null;
			MemoryStream memoryStream = this.requestStream as MemoryStream;
			if (body != null)
			{
				bodyLength = (uint)this.ContentLength;
			}
			else if (memoryStream != null)
			{
				bufferedBody = memoryStream.ToArray();
				bodyLength = (uint)bufferedBody.Length;
			}
			uint totalLength = bodyLength;
			if (this.requestStream == null && !this.SendChunked && this.ContentLength > 0L && this.ContentLength <= 4294967295L)
			{
				totalLength = (uint)this.ContentLength;
			}
			fixed (byte* ptr = bufferedBody)
			{
				if (bufferedBody != null)
				{
					body = ptr;
				}
				if (NativeMethods.WinHttpSendRequest(this.hRequest, headerText, (uint)headerText.Length, body, bodyLength, totalLength, 0uL) == 0)
				{
					throw new HttpException("HTTP send failed.", new Win32Exception());
				}
			}
		}

		/// <summary>
		/// Sends the request (or ends the body already being written) and waits for the response.
		/// A request sent before is opened and sent anew. With Negotiate the request carries the
		/// token of a context of its own, and is sent again with the next token for as long as the
		/// server answers 401 with a token of its own and the context asks for it.
		/// </summary>
		private unsafe HttpResponse InternalSendRequest([MarshalAs(UnmanagedType.U1)] bool useServerPrincipal, [MarshalAs(UnmanagedType.U1)] bool negotiate)
		{
			if (this.httpConnection == null)
			{
				throw new ObjectDisposedException("HttpRequest");
			}
			try
			{
				if (negotiate)
				{
					this.BeginNegotiate(useServerPrincipal);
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
				for (;;)
				{
					if (NativeMethods.WinHttpReceiveResponse(this.hRequest, null) == 0)
					{
						throw new HttpException("HTTP receive failed.", new Win32Exception());
					}
					if (this.httpConnection.IsSecure)
					{
						this.certInfo = new HttpCertificateInfo(this.hRequest);
					}
					HttpResponse response = new HttpResponse(this.hRequest);
					if (!negotiate || !this.ContinueNegotiate(response, useServerPrincipal))
					{
						return response;
					}
					response.Close();
					this.CloseHandles();
					this.DoSendRequest();
				}
			}
			finally
			{
				if (negotiate)
				{
					this.EndNegotiate();
				}
			}
		}

		/// <summary>
		/// Starts the Negotiate exchange: the function table (loaded once), the signed-in user's
		/// credentials and the first token of a new context.
		/// </summary>
		private unsafe void BeginNegotiate(bool useServerPrincipal)
		{
			if (HttpRequest.secfun == null)
			{
				HttpRequest.secfun = NativeMethods.InitSecurityInterfaceW();
				if (HttpRequest.secfun == null)
				{
					throw new HttpException("Negotiate authentication failed.", new Win32Exception(-2146893051));
				}
			}
			if (this.ctxProxy == null)
			{
				this.ctxProxy = (HttpContextProxy*)NativeMethods.Allocate((ulong)sizeof(HttpContextProxy));
			}
			*this.ctxProxy = default(HttpContextProxy);
			long expiry;
			// No principal and no authentication data: the credentials of the signed-in user, for
			// outbound use (SECPKG_CRED_OUTBOUND).
			int status = Marshal.GetDelegateForFunctionPointer<ACQUIRE_CREDENTIALS_HANDLE_FN_W>((IntPtr)HttpRequest.secfun->AcquireCredentialsHandleW)(null, "Negotiate", 2u, null, null, null, null, &this.ctxProxy->hCredentials, &expiry);
			if (status != 0)
			{
				throw new HttpException("Negotiate authentication failed.", new Win32Exception(status));
			}
			this.ctxProxy->hasCredentials = true;
			this.InitializeContext(useServerPrincipal, null);
		}

		/// <summary>
		/// One step of the context, aimed at the server principal HTTP/&lt;host&gt; when that is
		/// used: the first without input, a later one with the server's token. The token it gives
		/// is what GetAuthorizationHeader sends.
		/// </summary>
		private unsafe void InitializeContext(bool useServerPrincipal, byte[] serverToken)
		{
			HttpContextProxy* ctx = this.ctxProxy;
			string target = useServerPrincipal ? "HTTP/" + this.httpConnection.Server : null;
			_SecBuffer output = new _SecBuffer { BufferType = 2u };
			_SecBufferDesc outputDesc = new _SecBufferDesc { cBuffers = 1u, pBuffers = &output };
			uint attributes;
			long expiry;
			int status;
			fixed (byte* data = serverToken)
			{
				_SecBuffer input = new _SecBuffer { cbBuffer = (serverToken != null) ? ((uint)serverToken.Length) : 0u, BufferType = 2u, pvBuffer = data };
				_SecBufferDesc inputDesc = new _SecBufferDesc { cBuffers = 1u, pBuffers = &input };
				// ISC_REQ_MUTUAL_AUTH | ISC_REQ_ALLOCATE_MEMORY | ISC_REQ_CONNECTION, native data
				// representation; the package allocates the output token.
				status = Marshal.GetDelegateForFunctionPointer<INIT_SECURITY_CONTEXT_FN_W>((IntPtr)HttpRequest.secfun->InitializeSecurityContextW)(&ctx->hCredentials, ctx->hasContext ? &ctx->hContext : null, target, 2306u, 0u, 16u, (serverToken != null) ? &inputDesc : null, 0u, &ctx->hContext, &outputDesc, &attributes, &expiry);
			}
			if (status < 0)
			{
				throw new HttpException("Negotiate authentication failed.", new Win32Exception(status));
			}
			ctx->hasContext = true;
			ctx->status = status;
			byte[] token = new byte[output.cbBuffer];
			if (output.pvBuffer != null)
			{
				Marshal.Copy((IntPtr)output.pvBuffer, token, 0, token.Length);
				Marshal.GetDelegateForFunctionPointer<FREE_CONTEXT_BUFFER_FN>((IntPtr)HttpRequest.secfun->FreeContextBuffer)(output.pvBuffer);
			}
			this.negoToken = Convert.ToBase64String(token);
		}

		/// <summary>
		/// Takes the server's token ("WWW-Authenticate: Negotiate &lt;token&gt;") into the context
		/// while it waits for one (SEC_I_CONTINUE_NEEDED); true when the answer was 401, so the
		/// request goes again with the next token.
		/// </summary>
		private unsafe bool ContinueNegotiate(HttpResponse response, bool useServerPrincipal)
		{
			string header = response.GetResponseHeader("WWW-Authenticate");
			if (this.ctxProxy->status != 590610 || header == null)
			{
				return false;
			}
			string serverToken = null;
			// Repeated headers arrive joined with ", "; a Base64 token holds no comma or space.
			foreach (string challenge in header.Split(','))
			{
				string trimmed = challenge.Trim();
				if (trimmed.StartsWith("Negotiate ", StringComparison.OrdinalIgnoreCase) && trimmed.Length > 10)
				{
					serverToken = trimmed.Substring(10).Trim();
				}
			}
			if (serverToken == null)
			{
				return false;
			}
			byte[] data;
			try
			{
				data = Convert.FromBase64String(serverToken);
			}
			catch (FormatException)
			{
				// SEC_E_INVALID_TOKEN
				throw new HttpException("Negotiate authentication failed.", new Win32Exception(-2146893048));
			}
			this.InitializeContext(useServerPrincipal, data);
			return response.StatusCode == HttpStatusCode.Unauthorized;
		}

		/// <summary>
		/// Ends the exchange: its context and credentials are given back; the proxy itself is
		/// freed by ReleaseResources.
		/// </summary>
		private unsafe void EndNegotiate()
		{
			HttpContextProxy* ctx = this.ctxProxy;
			if (ctx == null)
			{
				return;
			}
			if (ctx->hasContext)
			{
				Marshal.GetDelegateForFunctionPointer<DELETE_SECURITY_CONTEXT_FN>((IntPtr)HttpRequest.secfun->DeleteSecurityContext)(&ctx->hContext);
				ctx->hasContext = false;
			}
			if (ctx->hasCredentials)
			{
				Marshal.GetDelegateForFunctionPointer<FREE_CREDENTIALS_HANDLE_FN>((IntPtr)HttpRequest.secfun->FreeCredentialsHandle)(&ctx->hCredentials);
				ctx->hasCredentials = false;
			}
		}
	}
}
