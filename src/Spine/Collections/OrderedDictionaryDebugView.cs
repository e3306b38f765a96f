/*
 * Exposes an ordered dictionary's pairs to the debugger as an array, built afresh on each read of
 * Items.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Spine.Collections
{
    internal class OrderedDictionaryDebugView<TKey, TValue>
    {
        private readonly OrderedDictionary<TKey, TValue> dictionary;
        public OrderedDictionaryDebugView(OrderedDictionary<TKey, TValue> dictionary)
        {
            this.dictionary = dictionary;
        }

        /// <summary>
        /// RootHidden shows the pairs directly rather than under an Items node.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        public KeyValuePair<TKey, TValue>[] Items
        {
            get { return dictionary.ToArray(); }
        }
    }
}
