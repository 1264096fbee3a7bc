using System;
using System.ComponentModel;
using System.IO;

namespace Obnevio.HttpClient
{
	/// <summary>
	/// Reads a response body from a WinHTTP request handle; the handle stays the request's.
	/// </summary>
	internal sealed class WinHttpResponseStream : Stream
	{
		private unsafe void* hRequest;

		private long contentLength;

		internal unsafe WinHttpResponseStream(void* hRequest, long contentLength)
		{
			this.hRequest = hRequest;
			this.contentLength = contentLength;
		}

		public override bool CanRead
		{
			get
			{
				return true;
			}
		}

		public override bool CanSeek
		{
			get
			{
				return false;
			}
		}

		public override bool CanWrite
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// The Content-Length of the response; unknown (chunked or up to close) throws.
		/// </summary>
		public override long Length
		{
			get
			{
				if (this.contentLength < 0L)
				{
					throw new NotSupportedException();
				}
				return this.contentLength;
			}
		}

		public override long Position
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override void Flush()
		{
		}

		public override unsafe int Read(byte[] buffer, int offset, int count)
		{
			if (this.hRequest == null)
			{
				throw new ObjectDisposedException("WinHttpResponseStream");
			}
			if (count == 0)
			{
				return 0;
			}
			uint bytesRead = 0u;
			fixed (byte* ptr = buffer)
			{
				if (NativeMethods.WinHttpReadData(this.hRequest, ptr + offset, (uint)count, &bytesRead) == 0)
				{
					throw new HttpException("HTTP read failed.", new Win32Exception());
				}
			}
			return (int)bytesRead;
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		protected override unsafe void Dispose(bool disposing)
		{
			if (this.hRequest != null)
			{
				WinHttpResponseStream.DrainResponse(this.hRequest);
				this.hRequest = null;
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Reads the rest of the body away, so the request is left finished. A handle already
		/// closed or failing just ends the draining.
		/// </summary>
		internal static unsafe void DrainResponse(void* hRequest)
		{
			if (hRequest == null)
			{
				return;
			}
			byte* buffer = stackalloc byte[4096];
			uint bytesRead;
			while (NativeMethods.WinHttpReadData(hRequest, buffer, 4096u, &bytesRead) != 0 && bytesRead != 0u)
			{
			}
		}
	}
}
