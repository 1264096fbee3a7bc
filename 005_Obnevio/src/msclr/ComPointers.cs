using System;
using System.Runtime.InteropServices;
using msclr._detail;

namespace msclr.com
{
    /// <summary>
    /// GetInterface returns the held interface with a reference of its own (GetIUnknownForObject adds
    /// one), or null while nothing is held.
    /// </summary>
    internal partial class BitmapComPtr
    {
        public unsafe IWICBitmap* GetInterface()
        {
            return valid() ? (IWICBitmap*)Marshal.GetIUnknownForObject(obj_rcw).ToPointer() : null;
        }
    }

    internal partial class BitmapLockComPtr
    {
        public unsafe IWICBitmapLock* GetInterface()
        {
            return valid() ? (IWICBitmapLock*)Marshal.GetIUnknownForObject(obj_rcw).ToPointer() : null;
        }
    }

    internal partial class BitmapSourceComPtr
    {
        public unsafe IWICBitmapSource* GetInterface()
        {
            return valid() ? (IWICBitmapSource*)Marshal.GetIUnknownForObject(obj_rcw).ToPointer() : null;
        }
    }
}

namespace msclr._detail
{
    /// <summary>
    /// A copy takes a reference of its own on the pointer, and Dispose gives back the reference the
    /// holder has, so the temporary in op_MemberSelection can be disposed while the copy lives on.
    /// </summary>
    internal partial class BitmapSourcePointer
    {
        public unsafe BitmapSourcePointer(BitmapSourcePointer other)
        {
            this.ptr = other.ptr;
            if (this.ptr != null)
                Marshal.AddRef(new IntPtr(this.ptr));
        }
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (this.ptr != null)
            {
                Marshal.Release(new IntPtr(this.ptr));
                this.ptr = null;
            }
        }
    }

    internal partial class BitmapPointer
    {
        public unsafe BitmapPointer(BitmapPointer other)
        {
            this.ptr = other.ptr;
            if (this.ptr != null)
                Marshal.AddRef(new IntPtr(this.ptr));
        }
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (this.ptr != null)
            {
                Marshal.Release(new IntPtr(this.ptr));
                this.ptr = null;
            }
        }
    }

    internal partial class BitmapLockPointer
    {
        public unsafe BitmapLockPointer(BitmapLockPointer other)
        {
            this.ptr = other.ptr;
            if (this.ptr != null)
                Marshal.AddRef(new IntPtr(this.ptr));
        }
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (this.ptr != null)
            {
                Marshal.Release(new IntPtr(this.ptr));
                this.ptr = null;
            }
        }
    }
}
