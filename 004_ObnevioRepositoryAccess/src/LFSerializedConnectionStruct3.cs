/*
 * Third fixed-layout Unicode form of the connection token, laid out in declaration order. It keeps
 * the 127-character Password, adds a one-byte Reserved field after FromCD, and moves
 * ServerFeatures to the very end, after Trailer.
 */
using System;
using System.Runtime.InteropServices;

namespace Obnevio.RepositoryAccess
{
    // Struct for Lasercore connection token
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct LFSerializedConnectionStruct3
    {        
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]	
        public string Header;  
        
        // Salt value for encryption
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType= UnmanagedType.U1)]	
        public Byte[] Salt;  
        
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]	
        public string UserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]	
        public string Repository;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]	
        public string Host;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]	
        public string HRef;

        [MarshalAs(UnmanagedType.I1)]
        public bool TokenEncrypted;
        public int TokenLength;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]	
        public string Token;  

        [MarshalAs(UnmanagedType.I1)]
        public bool PasswordEncrypted;
        public int PasswordLength;
        /// <summary>
        /// Holds at most 126 characters plus the terminating null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 127)]	
        public string Password;  
        
        [MarshalAs(UnmanagedType.I1)]
        public bool FromCD;
        /// <summary>
        /// Reserved sits between FromCD and RepositoryGuid; removing it would shift every later
        /// offset.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool Reserved;
 
	    [MarshalAs(UnmanagedType.Struct)]
	    public Guid RepositoryGuid;
	    public int Port;
        public int NotificationPort;
	    public int IdleTimeout;
	    [MarshalAs(UnmanagedType.I1)]
	    public bool ReadOnly;
	    [MarshalAs(UnmanagedType.I1)]
	    public bool Shared;
 
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]	
        public string Trailer; 

	    /// <summary>
	    /// As the last field, ServerFeatures comes after Trailer's 10 bytes (5 Unicode characters)
	    /// and any alignment padding, so a reader that stops at Trailer never sees it.
	    /// </summary>
	    public int ServerFeatures;
    }
}
