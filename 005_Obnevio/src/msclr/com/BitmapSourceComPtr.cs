/*
 * Owns at most one WIC bitmap-source COM object as a runtime callable wrapper, the kind
 * LfiBitmapSource holds in m_pBitmapSrc. Attach and op_Assign wrap a raw pointer in a unique
 * wrapper; Release, Dispose or destroy let it go and clear the field. Release followed by Dispose,
 * which is the order LfiBitmapSource uses, is harmless because the second release finds the field
 * empty.
 */
using System;
using System.Runtime.InteropServices;
using msclr._detail;

namespace msclr.com
{
    internal partial class BitmapSourceComPtr : IDisposable
    {
        /// <summary>
        /// Null when empty; valid() tests exactly this.
        /// </summary>
        private object obj_rcw;

        public BitmapSourceComPtr()
        {
            obj_rcw = null;
        }

        /// <summary>
        /// Throws if an object is already held, so callers must Release before attaching again; a
        /// null pointer leaves the holder empty.
        /// </summary>
        public unsafe void Attach(IWICBitmapSource* _right)
        {
            if (valid())
                throw new InvalidOperationException("COM::ptr.Attach");

            if (_right != null)
                obj_rcw = Marshal.GetUniqueObjectForIUnknown(new IntPtr(_right));
        }

        /// <summary>
        /// Clears the field after releasing, so later calls do nothing.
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
        /// The caller gets a copy built from a temporary pointer that is disposed at the end of the
        /// using block.
        /// </summary>
        public unsafe void op_MemberSelection(ref BitmapSourcePointer result)
        {
            using (BitmapSourcePointer pointer = new BitmapSourcePointer(GetInterface()))
            {
                result = new BitmapSourcePointer(pointer);
            }
        }

        /// <summary>
        /// Goes through Attach, so it throws when an object is already held; returning this allows
        /// chained use.
        /// </summary>
        public unsafe BitmapSourceComPtr op_Assign(IWICBitmapSource* _right)
        {
            Attach(_right);
            return this;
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
        /// Expects an object to be held, since it does not check for null.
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
        /// Unlike Attach, it does not test valid() before overwriting the field.
        /// </summary>
        private unsafe void assign(IWICBitmapSource* p)
        {
            if (p != null)
                obj_rcw = Marshal.GetUniqueObjectForIUnknown(new IntPtr(p));
        }
    }
}
