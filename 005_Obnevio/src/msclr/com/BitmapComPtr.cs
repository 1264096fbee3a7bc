/*
 * Owns at most one WIC bitmap COM object as a runtime callable wrapper. Attach turns a raw
 * interface pointer into a unique wrapper, and Release, Dispose or destroy let it go and clear the
 * field, so valid() reports whether one is held. A second Attach while holding an object throws.
 */
using System;
using System.Runtime.InteropServices;
using msclr._detail;

namespace msclr.com
{
    internal partial class BitmapComPtr : IDisposable
    {
        /// <summary>
        /// Null means empty; every other member checks or clears it.
        /// </summary>
        private object obj_rcw;

        public BitmapComPtr()
        {
            obj_rcw = null;
        }

        /// <summary>
        /// A unique wrapper is not shared with other managed references, so releasing it leaves
        /// them untouched; a null pointer leaves the holder empty.
        /// </summary>
        public unsafe void Attach(IWICBitmap* _right)
        {
            if (valid())
                throw new InvalidOperationException("COM::ptr.Attach");

            if (_right != null)
                obj_rcw = Marshal.GetUniqueObjectForIUnknown(new IntPtr(_right));
        }

        /// <summary>
        /// Can be called again safely, since a second call finds the field null and does nothing.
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
        /// The temporary pointer is disposed when the using block ends; the caller receives a
        /// separate copy built from it.
        /// </summary>
        public unsafe void op_MemberSelection(ref BitmapPointer result)
        {
            using (BitmapPointer pointer = new BitmapPointer(GetInterface()))
            {
                result = new BitmapPointer(pointer);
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
        /// Unlike Release, it does not check for null, so it expects an object to be held.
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
        /// Unlike Attach, it skips the valid() check and overwrites the field when the pointer is
        /// non-null.
        /// </summary>
        private unsafe void assign(IWICBitmap* p)
        {
            if (p != null)
                obj_rcw = Marshal.GetUniqueObjectForIUnknown(new IntPtr(p));
        }
    }
}
