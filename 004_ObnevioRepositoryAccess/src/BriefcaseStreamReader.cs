/*
 * Reads small fixed-size values from an IBriefcaseStream through one reused buffer. ReadInt16 and
 * ReadByte throw MalformedDataException whenever the stream yields fewer bytes than they ask for,
 * while Seek, Read, Close and Position pass straight through to the wrapped stream.
 */
using System;
using System.IO;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    internal sealed class BriefcaseStreamReader : IDisposable
    {
        private const int BASIC_BUFFER_SIZE = 16;

        public IBriefcaseStream BaseStream { get; private set; }
        private byte[] cacheBuffer;

        public long Position
        {
            get
            {
                return BaseStream.TellPosition();
            }
        }


        public BriefcaseStreamReader(IBriefcaseStream stream)
        {
            // Only the first two bytes of this buffer are used by the readers below.
            cacheBuffer = new byte[BASIC_BUFFER_SIZE];
            BaseStream = stream;
        }

        public int Seek(long offset, System.IO.SeekOrigin origin)
        {
            return BaseStream.Seek(offset, origin);
        }

        public void Close()
        {
            BaseStream.Close();
        }

        void IDisposable.Dispose()
        {
            // Disposing has the same effect as Close.
            BaseStream.Close();
        }

        public short ReadInt16()
        {
            if (BaseStream.Read(cacheBuffer, 0, 2) != 2)
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

            // BitConverter uses the machine's byte order; on a little-endian machine the bytes
            // 0x01 0x00 give 1.
            return BitConverter.ToInt16(cacheBuffer, 0);
        }

        public byte ReadByte()
        {
            if (BaseStream.Read(cacheBuffer, 0, 1) != 1)
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

            return cacheBuffer[0];
        }



        public int Read(byte[] data, int index, int count)
        {
            // Unlike ReadInt16 and ReadByte, this may return fewer than count bytes without
            // throwing.
            return this.BaseStream.Read(data, index, count);
        }
    }
}
