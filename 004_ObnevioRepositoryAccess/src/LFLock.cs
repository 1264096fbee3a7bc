/*
 * Value struct that records one lock: its entry id, token, type, expiry and entry path.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    struct LFLock
    {
        public int EntryId;
        public string LockToken;
	    public LFLockType LockType;
	    public DateTime Expired;
	    public string EntryPath;
    }
}
