/*
 * Each MoveNext advances the wrapped reader and runs the projector on the row it lands on, so rows
 * are built one at a time as they are read. GetEnumerator gives away the single Enumerator and
 * clears the field. From then on Dispose here does nothing, and closing the reader is up to
 * whoever disposes the enumerator (foreach does so).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Obnevio.RepositoryAccess.Data;

namespace Obnevio.RepositoryAccess.Linq
{
    /// <summary>
    /// The rows of a query, each made by the projector from the reader's current row. The reader
    /// is read once, so the rows can be enumerated only once; disposing closes the reader.
    /// </summary>
    internal sealed class ProjectionReader<T> : IEnumerable<T>, IEnumerable, IDisposable
    {
        /// <summary>
        /// Set by the constructor and cleared by the first GetEnumerator call; the null is how a
        /// second call is detected.
        /// </summary>
        private Enumerator enumerator;

        public ProjectionReader(LfDataReader reader, Func<LfDataReader, T> projector)
        {
            this.enumerator = new Enumerator(reader, projector);
        }

        public IEnumerator<T> GetEnumerator()
        {
            Enumerator e = this.enumerator;
            if (e == null)
            {
                throw new InvalidOperationException("Cannot enumerate more than once");
            }
            this.enumerator = null;
            return e;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public void Dispose()
        {
            if (this.enumerator != null)
            {
                this.enumerator.Dispose();
            }
        }

        private sealed class Enumerator : IEnumerator<T>
        {
            private LfDataReader reader;
            private Func<LfDataReader, T> projector;
            private T current;

            public Enumerator(LfDataReader reader, Func<LfDataReader, T> projector)
            {
                this.reader = reader;
                this.projector = projector;
            }

            /// <summary>
            /// Holds default(T) before the first MoveNext and keeps the last row after MoveNext
            /// returns false.
            /// </summary>
            public T Current
            {
                get { return this.current; }
            }

            object IEnumerator.Current
            {
                get { return this.current; }
            }

            public bool MoveNext()
            {
                if (this.reader.Read())
                {
                    // The projector reads the reader's current row, so it must take every value it
                    // needs before the next Read.
                    this.current = this.projector(this.reader);
                    return true;
                }
                return false;
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }

            public void Dispose()
            {
                this.reader.Dispose();
            }
        }
    }
}
