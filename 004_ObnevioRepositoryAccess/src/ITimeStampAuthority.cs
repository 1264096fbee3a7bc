/*
 * Requests a timestamp for a byte array and verifies a raw timestamp against a cutoff time.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    public interface ITimeStampAuthority
    {
        byte[] RequestTimestamp(byte[] data);

        bool VerifyTimestamp(IRawTimeStamp digitalTimestamp, DateTime cutoffTime);
    }
}
