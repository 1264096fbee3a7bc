/*
 * Wraps a native formattable value and a native string enumeration. Each finalizer calls
 * Dispose(false), which deletes the native object and clears its pointer, so a later Dispose does
 * nothing. The enumerator keeps only a pointer to the current string.
 */
using System;
using System.Collections.Generic;

namespace Obnevio.I18n
{
    public sealed partial class Formattable
    {
        ~Formattable()
        {
            Dispose(false);
        }

        private unsafe void Dispose(bool disposing)
        {
            if (m_pF != null)
            {
                NativeHelpers.Formattable_Delete(m_pF);
                m_pF = null;
            }
        }
    }
}

namespace Obnevio.I18n
{
    internal partial class StringEnumerator
    {
        ~StringEnumerator()
        {
            Dispose(false);
        }

        /// <summary>
        /// The current string belongs to the native enumeration and is replaced by the next call.
        /// </summary>
        public unsafe bool MoveNext()
        {
            // Snext gives null past the last string, which makes MoveNext return false from then
            // on.
            m_pStr = NativeHelpers.StringEnumeration_Snext(m_pSEnum);
            return m_pStr != null;
        }

        public unsafe void Reset()
        {
            NativeHelpers.StringEnumeration_Reset(m_pSEnum);
            // After a reset there is no current string until MoveNext runs again.
            m_pStr = null;
        }

        protected virtual unsafe void Dispose(bool disposing)
        {
            // Dropped first so that no pointer into the deleted enumeration remains.
            m_pStr = null;
            if (m_pSEnum != null)
            {
                NativeHelpers.StringEnumeration_Delete(m_pSEnum);
                m_pSEnum = null;
            }
        }
    }
}
