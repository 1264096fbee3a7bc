/*
 * Pairs a key with a sequence so that grouped results can be handed out as IGrouping. Each
 * enumeration calls the wrapped sequence's GetEnumerator, so nothing is buffered or copied here.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections;

namespace Obnevio.RepositoryAccess.Linq
{
    internal class Grouping<TKey, TElement> : IGrouping<TKey, TElement>
    {
        TKey key;
        IEnumerable<TElement> group;

        public Grouping(TKey key, IEnumerable<TElement> group)
        {
            this.key = key;
            this.group = group;
        }

        public TKey Key { get { return this.key; } }

        public IEnumerator<TElement> GetEnumerator()
        {
            return this.group.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.group.GetEnumerator();
        }
    }
}
