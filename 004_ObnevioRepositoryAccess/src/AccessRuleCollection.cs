using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Security.AccessControl;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// A collection of access control rules, or AuthorizationRule.
    /// </summary>
    /// <remarks>
    /// This implementation of the System.Collections.ReadOnlyCollectionBase
    /// </remarks>
    public sealed class AccessRuleCollection : ReadOnlyCollectionBase
    {
        /// <summary>
        /// The caller's list is stored, not copied, so later changes to it appear in this
        /// collection.
        /// </summary>
        internal List<CommonAccessRule> accessRules;

        internal AccessRuleCollection(List<CommonAccessRule> rules)
        {
            this.accessRules = rules;
        }

        /// <summary>
        /// Gets the number of rules in this AccessRuleCollection.
        /// </summary>
        public override int Count
        {
            get { return accessRules.Count; }
        }

        /// <summary>
        /// Returns an object that implements System.Collections.IEnumerator to step through this AccessRuleCollection.
        /// </summary>
        /// <returns>An object that implements System.Collections.IEnumerator to step through this AccessRuleCollection.</returns>
        public override IEnumerator GetEnumerator()
        {
            return accessRules.GetEnumerator();
        }

        /// <summary>
        /// Copies the elements of the AccessRuleCollection to an System.Array,
        /// starting at a particular System.Array index.
        /// </summary>
        /// <param name="rules">The one-dimensional System.Array that is the destination of the elements 
        /// copied from this AccessRuleCollection. The System.Array must have zero-based indexing.</param>
        /// <param name="index">The zero-based index in rules to copy to.</param>
        public void CopyTo(AuthorizationRule[] rules, int index)
        {
            if (rules == null)
            {
                throw new ArgumentNullException("array");
            }
            // Index must fall inside the array even when the collection is empty. Copying stops at
            // whichever end comes first, so a short destination is cut off without error: 5 rules
            // into a length-4 array at index 2 copies 2.
            if ((index < 0) || (index >= rules.Length))
            {
                throw new ArgumentOutOfRangeException("index");
            }
            for (int x = index, y = 0; (x < rules.Length) && (y < accessRules.Count); x++, y++)
            {
                rules[x] = accessRules[y];
            }
        }

        /// <summary>
        /// Gets the <paramref name="index"/>th element of this <seealso cref="AccessRuleCollection"/>.
        /// </summary>
        /// <param name="index">The zero-based index of the element.</param>
        /// <returns>The <paramref name="index"/>th element of this <seealso cref="AccessRuleCollection"/>.</returns>
        public CommonAccessRule this[int index]
        {
            // An index outside the list throws ArgumentOutOfRangeException.
            get { return accessRules[index]; }
        }
    }
}
