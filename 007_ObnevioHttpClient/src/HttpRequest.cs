/*
 * Describes one HTTP request on an HttpConnection and owns its native WinHTTP request handle. Most
 * properties can change only while no handle is open. GetRequestStream chooses between a body
 * written straight to the handle, a fixed-size native buffer and a growable memory stream.
 * SendRequest hands off to InternalSendRequest and retries once for Negotiate credentials on two
 * native errors. BuildHeaders turns the properties and the Headers dictionary into CRLF-terminated
 * lines. Disposal closes the body stream before the handle and frees native memory last, because
 * the buffered stream points into that memory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Obnevio.HttpClient
{
	public sealed partial class HttpRequest : MarshalByRefObject, IDisposable
	{
		private static int HTTP_SEND_TIMEOUT;

		private static int HTTP_RECEIVE_TIMEOUT;

		private static unsafe _SECURITY_FUNCTION_TABLE_W* secfun;

		private HttpConnection httpConnection;

		private Dictionary<string, object> headers;

		/// <summary>
		/// Token placed after "Negotiate" in the Authorization header that GetAuthorizationHeader
		/// builds.
		/// </summary>
		private string negoToken;

		private long contentLength;

		private string method;

		private Uri requestUri;

		private Version protocolVersion;

		private string host;

		private string transferEncoding;

		private Stream requestStream;

		private TimeSpan timeout;

		private unsafe void* hRequest;

		/// <summary>
		/// Native buffer behind the buffered request stream; GetRequestStream allocates it and
		/// ReleaseResources frees it.
		/// </summary>
		private unsafe byte* entityBody;

		private HttpCertificateInfo certInfo;

		private unsafe HttpContextProxy* ctxProxy;

		private string accept;

		private bool allowWriteStreamBuffering;

		private string connection;

		private string contentType;

		private HttpCredential credentials;

		private string ifMatch;

		private DateTime ifModifiedSince;

		private string referer;

		private bool sendChunked;

		public string Accept
		{
			get
			{
				return this.accept;
			}
			set
			{
				this.accept = value;
			}
		}

		public bool AllowWriteStreamBuffering
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return this.allowWriteStreamBuffering;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				this.allowWriteStreamBuffering = value;
			}
		}

		public string Connection
		{
			get
			{
				return this.connection;
			}
			set
			{
				this.connection = value;
			}
		}

		public long ContentLength
		{
			get
			{
				return this.contentLength;
			}
			set
			{
				// Once a request stream exists its size is fixed, so the length is locked;
				// negative lengths are refused at any time.
				if (this.requestStream != null)
				{
					throw new InvalidOperationException("The ContentLength property is read-only while the request stream is open.");
				}
				if (value < 0L)
				{
					throw new ArgumentOutOfRangeException("ContentLength");
				}
				this.contentLength = value;
			}
		}

		public string ContentType
		{
			get
			{
				return this.contentType;
			}
			set
			{
				this.contentType = value;
			}
		}

		public HttpCredential Credentials
		{
			get
			{
				return this.credentials;
			}
			set
			{
				this.credentials = value;
			}
		}

		public IDictionary<string, object> Headers
		{
			get
			{
				// The dictionary is created on first access, so BuildHeaders skips custom headers
				// entirely when Headers was never read.
				if (this.headers == null)
				{
					this.headers = new Dictionary<string, object>();
				}
				return this.headers;
			}
		}

		public unsafe string Host
		{
			get
			{
				return this.host;
			}
			set
			{
				if (this.hRequest != null)
				{
					throw new InvalidOperationException("The properties of an HttpRequest cannot be changed while the request is open.");
				}
				if (value != null)
				{
					if (value.Length == 0)
					{
						throw new ArgumentException("The Host header cannot be empty.", "Host");
					}
					// Only ASCII letters, digits, '.', '-' and '_' pass, so "example.com" is
					// accepted and "example.com:8080" fails on the colon; null clears the value
					// without any check.
					for (int i = 0; i < value.Length; i++)
					{
						if (value[i] != '.' && value[i] != '-' && value[i] != '_' && (value[i] < '0' || value[i] > '9') && (value[i] < 'A' || value[i] > 'Z') && (value[i] < 'a' || value[i] > 'z'))
						{
							throw new ArgumentException("The host name is not valid.", "Host");
						}
					}
				}
				this.host = value;
			}
		}

		public HttpConnection HttpConnection
		{
			get
			{
				return this.httpConnection;
			}
		}

		public string IfMatch
		{
			get
			{
				return this.ifMatch;
			}
			set
			{
				this.ifMatch = value;
			}
		}

		public DateTime IfModifiedSince
		{
			get
			{
				return this.ifModifiedSince;
			}
			set
			{
				this.ifModifiedSince = value;
			}
		}

		public unsafe string Method
		{
			get
			{
				return this.method;
			}
			set
			{
				if (this.hRequest != null)
				{
					throw new InvalidOperationException("The properties of an HttpRequest cannot be changed while the request is open.");
				}
				if (value == null)
				{
					throw new ArgumentNullException("Method");
				}
				if (value.Length == 0)
				{
					throw new ArgumentException("A method must be provided.", "Method");
				}
				this.method = value;
			}
		}

		public unsafe Version ProtocolVersion
		{
			get
			{
				// Defaults lazily to 1.1 when never set.
				if (this.protocolVersion == null)
				{
					this.protocolVersion = new Version(1, 1);
				}
				return this.protocolVersion;
			}
			set
			{
				if (this.hRequest != null)
				{
					throw new InvalidOperationException("The properties of an HttpRequest cannot be changed while the request is open.");
				}
				if (value == null)
				{
					throw new ArgumentNullException("Version");
				}
				// Version(1, 1) has Build and Revision -1 and passes, and Version(1, 1, 0) also
				// passes because only values above zero are refused; 2.0 or 1.2 fail.
				if ((value.Major != 1 || (value.Minor != 1 && value.Minor != 0)) || value.Build > 0 || value.Revision > 0)
				{
					throw new ArgumentException("Only HTTP versions 1.0 and 1.1 are supported.", "ProtocolVersion");
				}
				this.protocolVersion = value;
			}
		}

		public TimeSpan ReadWriteTimeout
		{
			get
			{
				return this.timeout;
			}
			set
			{
				if (value != this.timeout)
				{
					this.timeout = value;
				}
			}
		}

		public string Referer
		{
			get
			{
				return this.referer;
			}
			set
			{
				this.referer = value;
			}
		}

		public Uri RequestUri
		{
			get
			{
				return this.requestUri;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("RequestUri");
				}
				this.requestUri = value;
			}
		}

		public bool SendChunked
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return this.sendChunked;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				this.sendChunked = value;
			}
		}

		public unsafe string TransferEncoding
		{
			get
			{
				return this.transferEncoding;
			}
			set
			{
				if (this.hRequest != null)
				{
					throw new InvalidOperationException("The properties of an HttpRequest cannot be changed while the request is open.");
				}
				// SendChunked must be true before a TransferEncoding is set, and "chunked" is
				// refused because BuildHeaders appends it: "gzip" becomes "Transfer-Encoding:
				// gzip, chunked".
				if (value != null && !this.SendChunked)
				{
					throw new InvalidOperationException("TransferEncoding cannot be set when SendChunked is false.");
				}
				if (value != null && value.Contains("chunked"))
				{
					throw new ArgumentException("TransferEncoding cannot contain \"chunked\".", "TransferEncoding");
				}
				this.transferEncoding = value;
			}
		}

		public string UserAgent
		{
			get
			{
				return this.httpConnection.UserAgent;
			}
		}

		private void OnDispose()
		{
			// The stream is disposed and the connection reference cleared before native release,
			// so a later GetRequestStream throws ObjectDisposedException and a later Close does
			// nothing.
			Stream stream = this.requestStream;
			if (stream != null)
			{
				stream.Dispose();
			}
			this.httpConnection = null;
			this.ReleaseResources();
		}

		public unsafe Stream GetRequestStream()
		{
			if (this.httpConnection == null)
			{
				throw new ObjectDisposedException("HttpRequest");
			}
			// Repeated calls return the same stream until release clears it.
			Stream stream = this.requestStream;
			if (stream != null)
			{
				return stream;
			}
			if (!(this.Method == "HEAD") && !(this.Method == "OPTIONS"))
			{
				// Chunked or unbuffered bodies are written straight to the request handle, which
				// is opened and sent first if needed; without chunking the length must be known up
				// front.
				if (this.SendChunked || !this.AllowWriteStreamBuffering)
				{
					if (!this.SendChunked && this.ContentLength < 0L)
					{
						throw new InvalidOperationException("Content-Length must be specified when not chunking entity bodies.");
					}
					if (this.hRequest == null)
					{
						this.DoSendRequest();
					}
					this.requestStream = new WinHttpRequestStream(this.hRequest, this.ContentLength);
				}
				else if (this.ContentLength >= 0L)
				{
					// A buffered body of known size gets a native buffer of exactly ContentLength
					// bytes, capped at 4294967295, and a write-only stream over it with that fixed
					// capacity.
					if (this.ContentLength > 4294967295L)
					{
						throw new InvalidOperationException("Content-Length must be 4 GB or less when buffering the request stream.");
					}
					this.entityBody = (byte*)NativeMethods.Allocate((ulong)this.ContentLength);
					this.requestStream = new UnmanagedMemoryStream(this.entityBody, 0L, this.ContentLength, FileAccess.Write);
				}
				else
				{
					// With a negative ContentLength the body is collected in a growable
					// MemoryStream.
					this.requestStream = new MemoryStream();
				}
				return this.requestStream;
			}
			throw new InvalidOperationException("The selected verb does not support sending entity bodies.");
		}

		public HttpResponse SendRequest()
		{
			// Only Negotiate credentials take the retry path; every other case sends once.
			if (this.Credentials != null && this.Credentials.Scheme == HttpAuthenticationScheme.Negotiate)
			{
				try
				{
					return this.InternalSendRequest(true, true);
				}
				catch (HttpException ex)
				{
					if (ex.InnerException != null)
					{
						Win32Exception win32Error = ex.InnerException as Win32Exception;
						// On either of these two native error codes the body stream and request
						// handle are dropped, and the send is repeated once with false as the
						// first argument; any other failure, or a failure of the retry,
						// propagates.
						if (win32Error != null && (win32Error.NativeErrorCode == -2146893022 || win32Error.NativeErrorCode == -2146893044))
						{
							Stream stream = this.requestStream;
							if (stream != null)
							{
								stream.Close();
								this.requestStream = null;
							}
							this.CloseHandles();
							return this.InternalSendRequest(false, true);
						}
					}
					throw;
				}
			}
			return this.InternalSendRequest(true, false);
		}

		public void Close()
		{
			if (this.httpConnection != null && this != null)
			{
				this.Dispose();
			}
		}

		private static string ToASCII(string value)
		{
			// Emits the UTF-8 byte sequence of value one byte at a time through AppendByte; the
			// '?' mask is 63. For example 'é' (233) gives 233 >> 6 = 3 plus 0xC0 = 0xC3, then 233
			// & 63 = 41 plus 0x80 = 0xA9.
			StringBuilder stringBuilder = new StringBuilder(16);
			for (int i = 0; i < value.Length; i++)
			{
				char c = value[i];
				if (c < '\u0080')
				{
					NativeMethods.AppendByte((byte)c, stringBuilder);
				}
				else if (c < '\u0800')
				{
					NativeMethods.AppendByte((byte)((c >> 6) + '\u00c0'), stringBuilder);
					NativeMethods.AppendByte((byte)((c & '?') + '\u0080'), stringBuilder);
				}
				else
				{
					int codePoint = c;
					// A high surrogate must be followed by a low one, and the pair becomes one
					// code point written as four bytes; a lone surrogate of either kind throws
					// HttpException.
					if (char.IsHighSurrogate(c))
					{
						i++;
						if (i >= value.Length || !char.IsLowSurrogate(value[i]))
						{
							throw new HttpException("Invalid HTTP header.", new Win32Exception());
						}
						codePoint = char.ConvertToUtf32(c, value[i]);
					}
					else if (char.IsLowSurrogate(c))
					{
						throw new HttpException("Invalid HTTP header.", new Win32Exception());
					}
					if (codePoint < 65536)
					{
						NativeMethods.AppendByte((byte)(codePoint >> 12 | 224), stringBuilder);
						NativeMethods.AppendByte((byte)((codePoint >> 6 & 63) + 128), stringBuilder);
						NativeMethods.AppendByte((byte)((codePoint & 63) + 128), stringBuilder);
					}
					else
					{
						NativeMethods.AppendByte((byte)(codePoint >> 18 | 240), stringBuilder);
						NativeMethods.AppendByte((byte)((codePoint >> 12 & 63) + 128), stringBuilder);
						NativeMethods.AppendByte((byte)((codePoint >> 6 & 63) + 128), stringBuilder);
						NativeMethods.AppendByte((byte)((codePoint & 63) + 128), stringBuilder);
					}
				}
			}
			return stringBuilder.ToString();
		}

		private unsafe void ReleaseResources()
		{
			// The stream closes before native memory is freed because the buffered stream writes
			// into entityBody and the streaming one uses hRequest.
			Stream stream = this.requestStream;
			if (stream != null)
			{
				stream.Close();
				this.requestStream = null;
			}
			this.CloseHandles();
			if (this.ctxProxy != null)
			{
				NativeMethods.delete(this.ctxProxy);
			}
			this.ctxProxy = null;
			NativeMethods.Free(this.entityBody);
			this.entityBody = null;
		}

		private unsafe void CloseHandles()
		{
			if (this.hRequest != null)
			{
				// The status callback is cleared before the handle closes so no more notifications
				// arrive for it, and the field is nulled so repeat calls skip it.
				NativeMethods.WinHttpSetStatusCallback(this.hRequest, null, 0u, 0uL);
				NativeMethods.WinHttpCloseHandle(this.hRequest);
				this.hRequest = null;
			}
		}

		private string BuildHeaders()
		{
			StringBuilder stringBuilder = new StringBuilder(128);
			// Lines come in a fixed order: Authorization, Host, Content-Length, Content-Type,
			// conditional headers, Transfer-Encoding, then custom headers, each ending in CRLF.
			if (this.Credentials != null)
			{
				stringBuilder.Append(this.GetAuthorizationHeader());
			}
			if (!string.IsNullOrEmpty(this.Host))
			{
				stringBuilder.Append("Host: " + this.Host + "\r\n");
			}
			// Only lengths above 4294967295 get an explicit Content-Length line here, and chunked
			// requests never get one.
			if (!this.SendChunked && this.ContentLength > 4294967295L)
			{
				stringBuilder.Append("Content-Length: " + this.ContentLength.ToString(CultureInfo.InvariantCulture) + "\r\n");
			}
			if (this.ContentType != null)
			{
				stringBuilder.Append("Content-Type: " + this.ContentType + "\r\n");
			}
			if (!string.IsNullOrEmpty(this.IfMatch))
			{
				stringBuilder.Append("If-Match: " + this.IfMatch + "\r\n");
			}
			if (this.IfModifiedSince != DateTime.MinValue)
			{
				// Local times are converted to UTC before the "r" (RFC 1123) format, Unspecified
				// and Utc values are written as they are, and DateTime.MinValue means unset.
				DateTime dateTime = this.IfModifiedSince.Kind == DateTimeKind.Local ? this.IfModifiedSince.ToUniversalTime() : this.IfModifiedSince;
				stringBuilder.Append("If-Modified-Since: " + dateTime.ToString("r", CultureInfo.InvariantCulture) + "\r\n");
			}
			if (this.SendChunked)
			{
				string value;
				if (!string.IsNullOrEmpty(this.TransferEncoding))
				{
					value = "Transfer-Encoding: " + this.TransferEncoding + ", chunked\r\n";
				}
				else
				{
					value = "Transfer-Encoding: chunked\r\n";
				}
				stringBuilder.Append(value);
			}
			if (this.headers != null)
			{
				foreach (KeyValuePair<string, object> keyValuePair in this.headers)
				{
					object headerValue = keyValuePair.Value;
					// Custom header values must be strings, which go through ToASCII, or Uri
					// instances; any other type, null included, throws HttpException.
					string stringValue = headerValue as string;
					string valueText;
					if (stringValue != null)
					{
						valueText = HttpRequest.ToASCII(stringValue);
					}
					else
					{
						Uri uri = headerValue as Uri;
						if (uri == null)
						{
							throw new HttpException("Invalid HTTP header.", new Win32Exception());
						}
						valueText = uri.ToString();
					}
					if (valueText != null)
					{
						stringBuilder.Append(keyValuePair.Key);
						stringBuilder.Append(": ");
						// A leading ':' is written as "%3a", so ":x" is sent as "%3ax".
						if (valueText.Length > 0 && valueText[0] == ':')
						{
							stringBuilder.Append("%3a");
							stringBuilder.Append(valueText.Substring(1));
						}
						else
						{
							stringBuilder.Append(valueText);
						}
						stringBuilder.Append("\r\n");
					}
				}
			}
			return stringBuilder.ToString();
		}

		private string GetAuthorizationHeader()
		{
			if (this.Credentials.Scheme == HttpAuthenticationScheme.Basic)
			{
				// Basic joins name and password with a colon and Base64-encodes their UTF-8 bytes:
				// "a" and "b" give "a:b", which is sent as "YTpi".
				string userAndPassword = this.Credentials.UserName + ":" + this.Credentials.Password;
				string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(userAndPassword));
				return "Authorization: Basic " + encoded + "\r\n";
			}
			if (this.Credentials.Scheme == HttpAuthenticationScheme.Negotiate)
			{
				return "Authorization: Negotiate " + this.negoToken + "\r\n";
			}
			// Schemes other than Basic and Negotiate cannot produce a header and throw.
			throw new HttpException("Setting credentials failed.");
		}

		[HandleProcessCorruptedStateExceptions]
		protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// With disposing false, OnDispose is bypassed: httpConnection stays set and
			// ReleaseResources runs directly.
			if (disposing)
			{
				this.OnDispose();
			}
			else
			{
				this.ReleaseResources();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
