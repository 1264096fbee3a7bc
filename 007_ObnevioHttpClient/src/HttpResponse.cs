/*
 * Parses the status line and headers of a received WinHTTP response into managed fields, then
 * exposes the body through a lazily created stream. The response works on the request's native
 * handle. Disposing it either disposes the body stream or drains any unread body, then clears the
 * handle field. The stream and IsCompressed getters treat that cleared field as disposed.
 * Deflate-encoded bodies are unwrapped through DeflateStream.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;

namespace Obnevio.HttpClient
{
	public sealed class HttpResponse : MarshalByRefObject, IDisposable
	{
		private long contentLength;

		private Dictionary<string, string> headers;

		private string contentEncoding;

		private DateTime lastModified;

		private string server;

		private HttpStatusCode statusCode;

		private string statusDescription;

		/// <summary>
		/// Bit flags of every recognized scheme across all WWW-Authenticate headers.
		/// </summary>
		private HttpAuthenticationScheme supportedAuthSchemes;

		private HttpAuthenticationScheme preferredAuthScheme;

		private Stream responseStream;

		private unsafe void* hRequest;

		/// <summary>
		/// Reads the status line and headers of the response that arrived on the request handle.
		/// Repeated headers are joined with ", ", and missing Content-Length gives -1.
		/// </summary>
		internal unsafe HttpResponse(void* hRequest)
		{
			this.hRequest = hRequest;
			// The first query passes no buffer only to learn the needed size in bytes; halving it
			// gives the char count for the second, real query.
			uint bufferLength = 0u;
			NativeMethods.WinHttpQueryHeaders(hRequest, 22u, null, null, &bufferLength, null);
			char[] buffer = new char[bufferLength / 2u];
			fixed (char* ptr = buffer)
			{
				if (NativeMethods.WinHttpQueryHeaders(hRequest, 22u, null, ptr, &bufferLength, null) == 0)
				{
					throw new HttpException("HTTP receive failed.", new Win32Exception());
				}
			}
			// Removing empty entries drops the blank lines that end the header block.
			string[] lines = new string(buffer, 0, (int)(bufferLength / 2u)).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			// The status line: "HTTP/1.1 200 OK".
			string[] statusParts = lines[0].Split(new char[] { ' ' }, 3);
			// Splitting into at most three parts keeps a multi-word reason intact: "HTTP/1.1 404
			// Not Found" yields "404" and "Not Found". A non-numeric code makes int.Parse throw.
			this.statusCode = (HttpStatusCode)int.Parse(statusParts[1], CultureInfo.InvariantCulture);
			this.statusDescription = (statusParts.Length > 2) ? statusParts[2] : string.Empty;
			this.headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (int i = 1; i < lines.Length; i++)
			{
				int colon = lines[i].IndexOf(':');
				// Lines without a colon, or starting with one, are skipped.
				if (colon <= 0)
				{
					continue;
				}
				string name = lines[i].Substring(0, colon).Trim();
				string value = lines[i].Substring(colon + 1).Trim();
				string earlier;
				// The dictionary ignores case, so "Vary: a" and "vary: b" end as one entry with
				// value "a, b".
				this.headers[name] = this.headers.TryGetValue(name, out earlier) ? (earlier + ", " + value) : value;
				if (string.Compare(name, "WWW-Authenticate", true) == 0)
				{
					// The first scheme the server offers is the preferred one.
					HttpAuthenticationScheme scheme = HttpAuthenticationScheme.None;
					if (value.StartsWith("Basic", StringComparison.OrdinalIgnoreCase))
					{
						scheme = HttpAuthenticationScheme.Basic;
					}
					else if (value.StartsWith("Negotiate", StringComparison.OrdinalIgnoreCase))
					{
						scheme = HttpAuthenticationScheme.Negotiate;
					}
					// An unrecognized scheme gives None and leaves the preferred scheme unset, so
					// a later Basic or Negotiate header can still become preferred.
					if (this.preferredAuthScheme == HttpAuthenticationScheme.None)
					{
						this.preferredAuthScheme = scheme;
					}
					this.supportedAuthSchemes |= scheme;
				}
			}
			string s;
			this.contentLength = -1L;
			if (this.headers.TryGetValue("Content-Length", out s))
			{
				// A value that is not a plain integer makes long.Parse throw from the constructor.
				this.contentLength = long.Parse(s, CultureInfo.InvariantCulture);
			}
			this.headers.TryGetValue("Content-Encoding", out this.contentEncoding);
			this.headers.TryGetValue("Server", out this.server);
			if (this.headers.TryGetValue("Last-Modified", out s))
			{
				// An unparsable date leaves LastModified at DateTime.MinValue.
				DateTime.TryParseExact(s, "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out this.lastModified);
			}
		}

		public string ContentEncoding
		{
			get
			{
				return this.contentEncoding;
			}
		}

		public long ContentLength
		{
			get
			{
				return this.contentLength;
			}
		}

		public IDictionary<string, string> Headers
		{
			get
			{
				return this.headers;
			}
		}

		public DateTime LastModified
		{
			get
			{
				return this.lastModified;
			}
		}

		public string Server
		{
			get
			{
				return this.server;
			}
		}

		public HttpStatusCode StatusCode
		{
			get
			{
				return this.statusCode;
			}
		}

		public string StatusDescription
		{
			get
			{
				return this.statusDescription;
			}
		}

		public HttpAuthenticationScheme SupportedAuthSchemes
		{
			get
			{
				return this.supportedAuthSchemes;
			}
		}

		public HttpAuthenticationScheme PreferredAuthScheme
		{
			get
			{
				return this.preferredAuthScheme;
			}
		}

		public unsafe bool IsCompressed
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				if (this.hRequest == null)
				{
					throw new ObjectDisposedException("HttpResponse");
				}
				// Only a "deflate" encoding, in any letter case, counts as compressed; other
				// encodings are passed through undecoded.
				return this.contentEncoding != null && string.Compare(this.contentEncoding, "deflate", true) == 0;
			}
		}

		private unsafe void ReleaseResponse()
		{
			Stream stream = this.responseStream;
			if (stream != null)
			{
				stream.Dispose();
			}
			else
			{
				// When no body stream was ever created, the unread body is drained instead; the
				// handle itself is not closed here.
				WinHttpResponseStream.DrainResponse(this.hRequest);
			}
			this.hRequest = null;
		}

		public unsafe void Close()
		{
			// Close acts only while the handle field is set, so a second call does nothing.
			if (this.hRequest != null && this != null)
			{
				this.Dispose();
			}
		}

		public string GetResponseHeader(string headerName)
		{
			string result = null;
			if (headerName == null)
			{
				throw new ArgumentNullException("headerName");
			}
			// The lookup ignores case, and an absent header gives null.
			if (this.headers.TryGetValue(headerName, out result))
			{
				return result;
			}
			else
			{
				return null;
			}
		}

		public unsafe Stream GetResponseStream()
		{
			if (this.hRequest == null)
			{
				throw new ObjectDisposedException("HttpResponse");
			}
			Stream stream = this.responseStream;
			if (stream != null)
			{
				return stream;
			}
			WinHttpResponseStream winHttpResponseStream = new WinHttpResponseStream(this.hRequest, this.contentLength);
			if (this.IsCompressed)
			{
				// Two leading bytes are discarded because DeflateStream reads raw deflate data,
				// which lacks the two-byte zlib header; the second read is skipped when the body
				// is already empty.
				if (winHttpResponseStream.ReadByte() != -1)
				{
					winHttpResponseStream.ReadByte();
				}
				// With leaveOpen false, disposing the DeflateStream also disposes the underlying
				// response stream.
				this.responseStream = new DeflateStream(winHttpResponseStream, CompressionMode.Decompress, false);
			}
			else
			{
				this.responseStream = winHttpResponseStream;
			}
			return this.responseStream;
		}

		protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Only the explicit Dispose path releases anything; with disposing false nothing is
			// touched.
			if (disposing)
			{
				this.ReleaseResponse();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
