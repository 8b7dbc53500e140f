/*
 * Hands out integer actor handles starting at 1 and keeps a reverse map so handles can be pruned
 * by id; numbering restarts only on Clear.
 */
using System.Collections.Generic;
using System.Linq;

namespace Talnodor.TopDown.Core
{
    /// <summary>Session-local 1-based actor handles.</summary>
    public sealed class ActorIdentityMap
    {
        readonly Dictionary<ActorKey, int> _handles = new();
        readonly Dictionary<int, ActorKey> _keys = new();
        int _next;
        public int Count => _handles.Count;
        public int Get(ActorKey key)
        {
            if (_handles.TryGetValue(key, out var h)) return h;
            // Pruned handles are never reissued before Clear; past int.MaxValue the checked
            // increment throws OverflowException.
            h = checked(++_next);
            _handles.Add(key, h);
            _keys.Add(h, key);
            return h;
        }
        public void Retain(IReadOnlySet<int> live, IReadOnlySet<int> retained)
        {
            // ToArray snapshots the ids before any removal.
            foreach (var id in _keys.Keys.Where(id => !live.Contains(id) && !retained.Contains(id)).ToArray())
            {
                _handles.Remove(_keys[id]); _keys.Remove(id);
            }
        }
        public void Clear() { _handles.Clear(); _keys.Clear(); _next = 0; }
    }
}
