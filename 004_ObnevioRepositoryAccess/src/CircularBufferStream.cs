using System;
using System.IO;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// Implements a memory stream that is treated like a circle. If capacity is reached while writing, the stream is
	/// automatically reset to the beginning. Events are raised after the buffer becomes full and before new data is written.
	/// This obviously mimics the sliding window style of data possibly looked at on the server, who tries to keep a
	/// fixed number of activies. Activites occuring before the last N activies may or may not actually be still held
	/// on the server. The <see cref="Full"/> event is raised in this case with the contents of the buffer just
	/// before it is cleared out.
	/// </summary>
	class CircularBufferStream : MemoryStream
	{
		/// <summary>
		/// Synchronously called when the buffer is full. At this point, the buffer is cleared and new data will overwrite
		/// the buffer at the beginning.
		/// </summary>
		public event ConsumeBuffer Full;

		/// <summary>
		/// Event signature for <see cref="Full"/>.
		/// </summary>
		/// <param name="buffer"></param>
		public delegate void ConsumeBuffer(byte[] buffer);

		/// <summary>
		/// Constructs a <see cref="CircularBufferStream"/> with the specified capacity.
		/// </summary>
		/// <param name="capacity"></param>
		public CircularBufferStream(int capacity)
			: base(capacity) { }

		/// <summary>
		/// This writes, handling bonuary conditions per <see cref="MemoryStream.Write(byte[], int, int)"/>, and writes byte
		/// by byte using <see cref="WriteByte"/>, which does the other processing.
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="count"></param>
		public override void Write(byte[] buffer, int offset, int count)
		{
			// write byte by byte
			for (int i = offset, end = Math.Min(offset + count, buffer.Length); i < end; ++i)
				WriteByte(buffer[i]);
		}

		/// <summary>
		/// Writes a byte and handles raising the Full event.
		/// </summary>
		/// <param name="value"></param>
		public override void WriteByte(byte value)
		{
			// do actual (inefficient) write
			base.WriteByte(value);

			// seek to begin if at end
			if (Position == Capacity)
			{
				// Position goes back to 0 before the event, but Length stays at capacity. ToArray
				// therefore hands the handler the whole buffer, and later writes overwrite old
				// bytes in place.
				Seek(0, SeekOrigin.Begin);
				// Copying to a local keeps an unsubscribe between the check and the call from
				// leaving a null delegate.
				var callback = Full;
				if (callback != null)
					callback(ToArray());
			}
		}
	}
}
