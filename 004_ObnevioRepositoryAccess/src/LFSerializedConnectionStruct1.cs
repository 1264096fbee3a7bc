/*
 * Fixed-layout Unicode struct for marshalling a connection token as one flat block. Fields follow
 * declaration order: strings are inline UTF-16 buffers of set length, and booleans marked I1 take
 * one byte, so the attributes here fix the block's size and offsets.
 */
using System;
using System.Runtime.InteropServices;

namespace Obnevio.RepositoryAccess
{
    // Struct for Lasercore connection token
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct LFSerializedConnectionStruct1
    {        
        /// <summary>
        /// SizeConst 5 leaves room for four characters plus a terminating null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]	
        public string Header;  
        
        // Salt value for encryption
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType= UnmanagedType.U1)]	
        public Byte[] Salt;  
        
        /// <summary>
        /// 128 characters take 256 bytes in Unicode; a longer name is cut to 127 characters plus
        /// the null when marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]	
        public string UserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]	
        public string Repository;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]	
        public string Host;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]	
        public string HRef;

        /// <summary>
        /// I1 makes this bool one byte instead of the four-byte default.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool TokenEncrypted;
        public int TokenLength;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]	
        public string Token;  

        [MarshalAs(UnmanagedType.I1)]
        public bool PasswordEncrypted;
        public int PasswordLength;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]	
        public string Password;  
        
	    /// <summary>
	    /// The Guid is marshalled inline as its 16 bytes.
	    /// </summary>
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
    }
}
