/*
 * A read-only list of frames that fills itself lazily from the decoder. The array is sized once
 * from frameCount, and each slot stays null until the indexer, CopyTo or the enumerator asks the
 * decoder for that frame through GetFrame and caches the result. IndexOf and Contains only compare
 * slots that are already cached, so a frame that has not been decoded yet never matches. Every
 * mutating member throws NotSupportedException.
 */
using System;
using System.Collections.Generic;

namespace Obnevio.Imaging
{
    sealed class FrameCollection : IList<LfiBitmapFrame>
    {
        /// <summary>
        /// Source of frames; GetFrame(index) is called at most once per slot, the first time that
        /// slot is read while still null.
        /// </summary>
        private LfiBitmapDecoder m_decoder;
        /// <summary>
        /// Frame cache with one slot per frame; a null slot means not yet decoded.
        /// </summary>
        private LfiBitmapFrame[] m_frames;

        public FrameCollection(LfiBitmapDecoder decoder, int frameCount)
        {
            m_decoder = decoder;
            // A negative frameCount makes this array creation throw an OverflowException, so Count
            // is never negative.
            m_frames = new LfiBitmapFrame[frameCount];
        }

        #region IList<T> Members

        public int Count
        {
            get
            {
                return m_frames.Length;
            }
        }

        public int IndexOf(LfiBitmapFrame item)
        {
            if (item == null)
            {
                return -1;
            }

            // Null slots are skipped in effect, because item is non-null here and a null slot can
            // never equal it.
            for (int i = 0; i < m_frames.Length; ++i)
            {
                if (m_frames[i] == item)
                    return i;
            }

            return -1;
        }

        public LfiBitmapFrame this[int index]
        {
            get
            {
                // An index outside 0..Count-1 throws IndexOutOfRangeException from the array
                // access before the decoder is called.
                if (m_frames[index] == null)
                {
                    m_frames[index] = m_decoder.GetFrame(index);
                }

                return m_frames[index];
            }
            set
            {
                throw new NotSupportedException("This collection is read-only.");
            }
        }

        public void Insert(int index, LfiBitmapFrame item)
        {
            throw new NotSupportedException("This collection is read-only.");
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException("This collection is read-only.");
        }

        #endregion

        #region ICollection<T> Members

        public void Add(LfiBitmapFrame item)
        {
            throw new NotSupportedException("This collection is read-only.");
        }

        public void Clear()
        {
            throw new NotSupportedException("This collection is read-only.");
        }

        public bool Contains(LfiBitmapFrame item)
        {
            if (item == null)
            {
                return false;
            }

            for (int i = 0; i < m_frames.Length; ++i)
            {
                if (item == m_frames[i])
                    return true;
            }
            return false;
        }

        public void CopyTo(LfiBitmapFrame[] arr, int arrIndex)
        {
            if (arr == null)
                throw new ArgumentNullException("arr");

            if (arrIndex < 0)
                throw new ArgumentOutOfRangeException("arrIndex is negative.", "arrIndex");

            if (arr.Rank != 1)
                throw new ArgumentException();

            int frameCount = m_frames.Length;
            // For example, 3 frames copied at arrIndex 2 need arr.Length of at least 5; a length
            // of 4 throws here before anything is written.
            if (frameCount + arrIndex > arr.Length)
                throw new ArgumentException();

            for (int i = 0; i < frameCount; i++)
            {
                // CopyTo decodes every remaining frame, so copying forces the full decode of the
                // collection.
                if (m_frames[i] == null)
                    m_frames[i] = m_decoder.GetFrame(i);

                arr[i + arrIndex] = m_frames[i];
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return true;
            }
        }

        public bool Remove(LfiBitmapFrame item)
        {
            throw new NotSupportedException("This collection is read-only.");
        }

        #endregion

        #region IEnumerable<T> Members

        public IEnumerator<LfiBitmapFrame> GetEnumerator()
        {
            return new Enumerator(this);
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #endregion


        /// <summary>
        /// Holds no snapshot and reads every frame through the collection's indexer, so enumeration
        /// decodes frames as it reaches them.
        /// </summary>
        private class Enumerator : IEnumerator<LfiBitmapFrame>
        {
            private FrameCollection m_fc;
            private int m_position;

            public Enumerator(FrameCollection frameCollection)
            {
                m_fc = frameCollection;
                // Starts before the first element; reading Current before MoveNext would index -1
                // and throw.
                m_position = -1;
            }

            public virtual LfiBitmapFrame Current
            {
                get
                {
                    return m_fc[m_position];
                }
            }

            public virtual bool MoveNext()
            {
                // With Count 2, successive calls return true, true, false; further calls keep
                // incrementing the position and keep returning false.
                return (++m_position < m_fc.Count);
            }

            public virtual void Reset()
            {
                m_position = -1;
            }

            #region IEnumerator Members

            object System.Collections.IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }


            #endregion

            #region IDisposable Members

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Holds no unmanaged state, so there is nothing to release.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
            }

            #endregion
        }

    }

}
