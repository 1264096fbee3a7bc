/*
 * Owns at most one WIC bitmap-lock COM object as a runtime callable wrapper. Attach wraps a raw
 * lock pointer in a unique wrapper, and Release, Dispose or destroy let it go and clear the field,
 * so valid() reports whether one is held. A second Attach while holding an object throws
 * InvalidOperationException.
 */
using System;
using System.Runtime.InteropServices;
using msclr._detail;

namespace msclr.com
{
    internal partial class BitmapLockComPtr : IDisposable
    {
        /// <summary>
        /// Null means no lock is held.
        /// </summary>
        private object obj_rcw;

        public BitmapLockComPtr()
        {
            obj_rcw = null;
        }

        /// <summary>
        /// A null pointer leaves the holder empty; a unique wrapper keeps other managed references
        /// to the same lock unaffected when this one is released.
        /// </summary>
        public unsafe void Attach(IWICBitmapLock* _right)
        {
            if (valid())
                throw new InvalidOperationException("COM::ptr.Attach");

            if (_right != null)
                obj_rcw = Marshal.GetUniqueObjectForIUnknown(new IntPtr(_right));
        }

        /// <summary>
        /// Calling it repeatedly is harmless, because the field is cleared after the first release.
        /// </summary>
        public void Release()
        {
            if (obj_rcw != null)
            {
                Marshal.ReleaseComObject(obj_rcw);
                obj_rcw = null;
            }
        }

        /// <summary>
        /// The result is copied from a temporary pointer, which is disposed when the using block
        /// ends.
        /// </summary>
        public unsafe void op_MemberSelection(ref BitmapLockPointer result)
        {
            using (BitmapLockPointer pointer = new BitmapLockPointer(GetInterface()))
            {
                result = new BitmapLockPointer(pointer);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Release();
            }
        }

        /// <summary>
        /// Has no null check, unlike Release.
        /// </summary>
        private void destroy()
        {
            Marshal.ReleaseComObject(obj_rcw);
            obj_rcw = null;
        }

        private bool valid()
        {
            return obj_rcw != null;
        }

        /// <summary>
        /// Skips the valid() check that Attach performs.
        /// </summary>
        private unsafe void assign(IWICBitmapLock* p)
        {
            if (p != null)
                obj_rcw = Marshal.GetUniqueObjectForIUnknown(new IntPtr(p));
        }
    }
}
