/*
 * Managed form of the connection token, with no layout attributes. It holds reference types such
 * as a SecurityIdentifier and an LFLock array, which the fixed-layout numbered variants do not
 * contain.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Obnevio.RepositoryAccess
{
    // Struct for Lasercore connection token
    struct LFSerializedConnectionStruct
    {        
        public string Host;
        public string Repository;
        public string HRef;
        public int Port;
        public int NotificationPort;
        public int IdleTimeout;
        public string UserName;
        public Guid RepositoryGuid;
        public bool ReadOnly;
        public bool Shared;
        public bool FromCD;
        public bool	Secure;
        public int ServerFeatures;
        public SecurityIdentifier Sid;
        public string Password;
	    public string Token;

        /// <summary>
        /// A default instance leaves this array null, so check for null before iterating it.
        /// </summary>
        public LFLock[] Locks;		 
    } 
}
