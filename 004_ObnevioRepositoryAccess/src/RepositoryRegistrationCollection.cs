using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Encapsulates a set of <see cref="RepositoryRegistration"/> objects.
    /// </summary>
    [Serializable]
    public sealed class RepositoryRegistrationCollection : ReadOnlyCollection<RepositoryRegistration>
    {
        /// <summary>
        /// Gets the <see cref="RepositoryRegistration"/> with the specified name.
        /// </summary>
        public RepositoryRegistration this[string name]
        {
            get
            {
                // This is a linear, case-insensitive search by name that returns the first match.
                // If names collide only by case, the later entry can never be reached.
                foreach (var repo in Items)
                {
                    if (String.Equals(repo.Name, name, StringComparison.OrdinalIgnoreCase))
                        return repo;
                }
                throw new ArgumentOutOfRangeException("name", "Repository does not exist in collection.");
            }
        }

        /// <summary>
        /// Constructs a new <see cref="RepositoryRegistrationCollection"/> wrapping a list.
        /// </summary>
        /// <param name="repositories">The list of repository registrations to wrap.</param>
        internal RepositoryRegistrationCollection(IList<RepositoryRegistration> repositories) : base(repositories)
        {
        }

        /// <summary>
        /// Copies the list of <see cref="RepositoryRegistration"/>
        /// entries to an existing array, starting at its first element.
        /// </summary>
        /// <param name="array">The array to which the repository registration entries will be copied.</param>
        public void CopyTo(RepositoryRegistration[] array)
        {
            CopyTo(array, 0);
        }

        /// <summary>
        /// Copies a range of the repository registration entries
        /// to an existing array.
        /// </summary>
        /// <param name="index">The index from which to start copying.</param>
        /// <param name="array">The array to which the repository registration entries will be copied.</param>
        /// <param name="arrayIndex">The index in the array at which to place the first copied element.</param>
        /// <param name="count">The number of items to copy.</param>
        public void CopyTo(int index, RepositoryRegistration[] array, int arrayIndex, int count)
        {
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");
            if (array == null)
                throw new ArgumentNullException("array");
            // The checks ensure the source range [index, index+count) lies inside the collection.
            // With count 0, any index from 0 to Count passes and nothing is copied.
            if (index < 0 || index + count > Count)
                throw new ArgumentOutOfRangeException("index");
            // Together with the count check above, this guarantees every write stays inside the
            // array, so the loop needs no bounds checks of its own.
            if (arrayIndex < 0 || arrayIndex + count > array.Length)
                throw new ArgumentOutOfRangeException("arrayIndex");

            int i = 0;
            int srcIndex = index;
            int dstIndex = arrayIndex;
            for (; i < count; i++, dstIndex++)
            {
                array[dstIndex] = Items[srcIndex++];
            }
        }
    }
}
