/*
 * Sends a request body through WinHttpWriteData, as raw bytes or, for a negative length, framed by
 * hand as HTTP chunks. Write and Dispose both go through the private WriteData pair. The handle
 * field also serves as the open flag: Dispose clears it after any final chunk, so later writes
 * throw and a second Dispose sends nothing.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace Obnevio.HttpClient
{
	/// <summary>
	/// Writes a request body straight into an open WinHTTP request. A negative content length
	/// means a chunked body: each write goes out as one chunk, and closing sends the last, empty
	/// chunk.
	/// </summary>
	internal sealed class WinHttpRequestStream : Stream
	{
		private unsafe void* hRequest;

		private long contentLength;

		internal unsafe WinHttpRequestStream(void* hRequest, long contentLength)
		{
			this.hRequest = hRequest;
			this.contentLength = contentLength;
		}

		public override bool CanRead
		{
			get
			{
				return false;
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
				return true;
			}
		}

		public override long Length
		{
			get
			{
				throw new NotSupportedException();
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

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override unsafe void Write(byte[] buffer, int offset, int count)
		{
			if (this.hRequest == null)
			{
				throw new ObjectDisposedException("WinHttpRequestStream");
			}
			// An empty chunk would end the body, so nothing is sent for an empty write.
			if (count == 0)
			{
				return;
			}
			if (this.contentLength < 0L)
			{
				// The chunk size line is the byte count in lowercase hex, then CRLF: a 300-byte
				// write gives "12c\r\n", then the 300 bytes, then CRLF.
				this.WriteData(Encoding.ASCII.GetBytes(count.ToString("x", CultureInfo.InvariantCulture) + "\r\n"));
				this.WriteData(buffer, offset, count);
				this.WriteData(Encoding.ASCII.GetBytes("\r\n"));
			}
			else
			{
				this.WriteData(buffer, offset, count);
			}
		}

		protected override unsafe void Dispose(bool disposing)
		{
			if (this.hRequest != null)
			{
				if (this.contentLength < 0L)
				{
					this.WriteData(Encoding.ASCII.GetBytes("0\r\n\r\n"));
				}
				// Only the reference is dropped here; the handle itself is not closed by this
				// stream.
				this.hRequest = null;
			}
			base.Dispose(disposing);
		}

		private void WriteData(byte[] buffer)
		{
			this.WriteData(buffer, 0, buffer.Length);
		}

		private unsafe void WriteData(byte[] buffer, int offset, int count)
		{
			uint bytesWritten = 0u;
			fixed (byte* ptr = buffer)
			{
				// ptr + offset points at the slice inside the pinned array. A zero return means
				// failure, and Win32Exception picks up the last Win32 error code.
				if (NativeMethods.WinHttpWriteData(this.hRequest, ptr + offset, (uint)count, &bytesWritten) == 0)
				{
					throw new HttpException("HTTP write failed.", new Win32Exception());
				}
			}
		}
	}
}
