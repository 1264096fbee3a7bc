/*
 * Internal stream contract for reading, querying position, seeking and closing.
 */
using System.IO;

namespace Obnevio.RepositoryAccess
{
    interface IBriefcaseStream
    {
        int Read(byte[] data, int index, int count);
        long TellPosition();
        int Seek(long offset, SeekOrigin origin);
        void Close();
    }
}
