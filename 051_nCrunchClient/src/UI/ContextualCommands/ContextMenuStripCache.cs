/*
 * Works as a least-recently-used cache: the dictionary finds each entry's node in a linked list
 * whose front is the most recently used strip, so lookup, moving to the front and eviction from
 * the back need no search. Callers check KeyExists before Fetch.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace nCrunch.Client.UI.ContextualCommands
{
    /// <summary>
    /// Keeps built context menu strips by description key. When full, the strip used least
    /// recently is dropped.
    /// </summary>
    public class ContextMenuStripCache
    {
        private readonly int _capacity;
        private readonly Dictionary<string, LinkedListNode<KeyValuePair<string, ContextMenuStrip>>> _entriesByKey = new Dictionary<string, LinkedListNode<KeyValuePair<string, ContextMenuStrip>>>();
        private readonly LinkedList<KeyValuePair<string, ContextMenuStrip>> _entriesByUse = new LinkedList<KeyValuePair<string, ContextMenuStrip>>();

        public ContextMenuStripCache(int capacity)
        {
            _capacity = capacity;
        }

        public bool KeyExists(string key)
        {
            return _entriesByKey.ContainsKey(key);
        }

        public ContextMenuStrip Fetch(string key)
        {
            // Throws for an unknown key. Moving the node to the front marks the strip as just
            // used.
            var entry = _entriesByKey[key];
            _entriesByUse.Remove(entry);
            _entriesByUse.AddFirst(entry);
            return entry.Value.Value;
        }

        public void Add(string key, ContextMenuStrip strip)
        {
            LinkedListNode<KeyValuePair<string, ContextMenuStrip>> existing;
            if (_entriesByKey.TryGetValue(key, out existing))
                _entriesByUse.Remove(existing);

            _entriesByKey[key] = _entriesByUse.AddFirst(new KeyValuePair<string, ContextMenuStrip>(key, strip));

            // Each Add puts in at most one new entry, so dropping the single back node restores
            // the capacity. With capacity 2 and keys A, B, C added in turn, A is dropped.
            if (_entriesByUse.Count > _capacity)
            {
                _entriesByKey.Remove(_entriesByUse.Last.Value.Key);
                _entriesByUse.RemoveLast();
            }
        }
    }
}
