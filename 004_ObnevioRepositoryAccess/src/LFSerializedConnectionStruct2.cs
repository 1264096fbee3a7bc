/*
 * Second fixed-layout Unicode form of the connection token, laid out in declaration order like
 * LFSerializedConnectionStruct1. It has a shorter Password buffer and places FromCD and
 * ServerFeatures before RepositoryGuid, so the offsets after Password differ between the two
 * layouts.
 */
using System;
using System.Runtime.InteropServices;

namespace Obnevio.RepositoryAccess
{
    // Struct for Lasercore connection token
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct LFSerializedConnectionStruct2
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
        public string Header;

        // Salt value for encryption
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2, ArraySubType = UnmanagedType.U1)]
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
        /// 127 characters hold at most 126 plus the null. That is one two-byte character less than
        /// the Password in LFSerializedConnectionStruct1, which shortens the block by 2 bytes
        /// before any alignment padding.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 127)]
        public string Password;

        [MarshalAs(UnmanagedType.I1)]
        public bool FromCD;

        /// <summary>
        /// An int that follows the one-byte FromCD is aligned to a four-byte boundary, so padding
        /// may sit between the two fields.
        /// </summary>
        public int ServerFeatures;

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
