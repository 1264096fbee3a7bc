/*
 * Declares a COM class-factory interface with licensing support, imported from native code, and
 * the LICINFO structure that GetLicInfo fills through its ref argument.
 */
using System.Runtime.InteropServices;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// InterfaceIsIUnknown puts IUnknown's three methods first in the vtable, so the methods below
    /// must keep this exact order.
    /// </summary>
    [ComImport, Guid("B196B28F-BAB4-101A-B69C-00AA00341D07"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IClassFactory2
    {
        /// <summary>
        /// LPStruct on the Guid parameters passes a pointer to it, as a native interface ID
        /// reference.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        object CreateInstance(
            [MarshalAs(UnmanagedType.IUnknown)] object unused,
            [MarshalAs(UnmanagedType.LPStruct)] System.Guid iid);
        void LockServer(
            [MarshalAs(UnmanagedType.Bool)] bool fLock);
        void GetLicInfo(
            ref LICINFO pLicInfo);

        [return: MarshalAs(UnmanagedType.BStr)]
        string RequestLicKey(uint reserved);
        [return: MarshalAs(UnmanagedType.Interface)]
        object CreateInstanceLic(
            [MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter,
            [MarshalAs(UnmanagedType.IUnknown)] object pUnkReserved,
            [MarshalAs(UnmanagedType.LPStruct)] System.Guid iid,
            [MarshalAs(UnmanagedType.BStr)] string bstrKey);
    }

    /// <summary>
    /// Fields marshal in declaration order; each Bool marshals as a four-byte value.
    /// </summary>
    internal struct LICINFO
    {
        int cbLicInfo;
        [MarshalAs(UnmanagedType.Bool)]
        bool fRuntimeKeyAvail;
        [MarshalAs(UnmanagedType.Bool)]
        bool fLicVerified;
    }
}
