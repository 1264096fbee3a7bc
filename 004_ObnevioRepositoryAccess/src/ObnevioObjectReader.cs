namespace Obnevio.RepositoryAccess {
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// Provieds a common base class for Obnevio information collections.
    /// </summary>
    /// <typeparam name="T">The type of object to collect, derived from <see cref="ObnevioObject"/></typeparam>
	public abstract class ObnevioObjectReader<T> : MarshalByRefObject, IEnumerable<T>, IEnumerable, IDisposable {
        /// <summary>
        /// When read by a subclass, holds the item of the information collection currently read.
        /// </summary>
		protected T current;

        /// <summary>
        /// Closes the collection.
        /// </summary>
		public abstract void Close();
        /// <summary>
        /// Determines if the collection is closed.
        /// </summary>
        /// <value><b>true</b> if the collection is closed; <b>false</b> otherwise.</value>
		public abstract bool IsClosed { get; }
        /// <summary>
        /// Reads the next record of information items.
        /// </summary>
        /// <returns><b>true</b> if a record could be read; <b>false</b> if the collection was at the end.</returns>
		public abstract bool Read();
        /// <summary>
        /// Resets the reader back to the beginning of the collection.
        /// </summary>
		public abstract void Reset();

        /// <summary>
        /// Gets the current information item of the reader.
        /// </summary>
        /// <value>The current information item of the reader.</value>
		public virtual T Item {
			// Before the first Read, after Reset and after Close, current is null, so reading the
			// item at those points throws instead of returning a default value.
			get {
				if (current == null)
					throw new InvalidOperationException("Reader is not positioned on a valid object.");
				return current;
			}
		}

        /// <summary>
        /// Returns an enumerator that can be used to iterate through a collection of information items.
        /// </summary>
        /// <returns>An object that can be used to iterate through the collection.</returns>
		IEnumerator IEnumerable.GetEnumerator() {
			// The enumerator drives this reader itself rather than a copy. Enumerating twice, or
			// enumerating while also calling Read, advances the same position.
			return new Enumerator(this);           
		}

        /// <summary>
        /// Returns an enumerator that can be used to iterate through a collection of objects of type T.
        /// </summary>
        /// <returns>An object that can be used to iterate through the collection.</returns>
		public IEnumerator<T> GetEnumerator() {
			return new Enumerator(this);
		}

		/// <summary>
		/// Disposing through the interface closes the reader and releases its server connection.
		/// After that, IsClosed is true and Read throws.
		/// </summary>
		void IDisposable.Dispose() {
			Close();
		}

		/// <summary>
        /// Empty constructor for subclasses.
        /// </summary>
		protected ObnevioObjectReader() {
		}

		/// <summary>
        /// Provides an IEnumerator interface for <see cref="ObnevioObjectReader{T}"/> implementations.
        /// </summary>
		protected sealed class Enumerator : IEnumerator<T> {
			/// <summary>
			/// Holds the reader whose position this enumerator advances. Several enumerators over
			/// one reader share that single position.
			/// </summary>
			private ObnevioObjectReader<T> reader;

			/// <summary>
            /// Creates a new instance.
            /// </summary>
            /// <param name="reader">The collection to iterate through.</param>
			public Enumerator(ObnevioObjectReader<T> reader) {
				// Takes the reader by reference. No state of its own is kept, so a new enumerator
				// continues from wherever the reader currently stands.
				this.reader = reader;
			}

            /// <summary>
            /// Releases the enumerator.
            /// </summary>
			public void Dispose() {
				// no op to avoid dispose propogation
			}

			/// <summary>
			/// Like Current, this throws when the reader is not positioned on an item, for example
			/// before the first MoveNext or after the last.
			/// </summary>
			object IEnumerator.Current {
				get { return reader.Item; }
			}

            /// <summary>
            /// Advances the enumerator to the next item of the collection.
            /// </summary>
            /// <returns><b>true</b> if the enumerator was advanced successfully; <b>false</b> if the enumerator was at the end.</returns>
			public bool MoveNext() {
				// Each step pulls the next record from the underlying source. For server-backed
				// readers this can block on the network or throw on malformed data.
				return reader.Read();
			}

            /// <summary>
            /// Sets the enumerator to its initial position, before the first information item.
            /// </summary>
			public void Reset() {
				// Resets the shared reader. For the server-backed readers this sends the request
				// again and rereads the response from the start.
				reader.Reset();
			}

            /// <summary>
            /// Gets the current information item of the reader.
            /// </summary>
            /// <value>The current information item of the reader.</value>
			public T Current {
				// The value is read from the reader each time, so it reflects any Read calls made
				// elsewhere on the same reader.
				get { return reader.Item; }
			}
		}
	}
}
