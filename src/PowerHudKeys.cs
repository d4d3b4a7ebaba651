/*
 * Maps status effect name hashes to stable HUD row keys. It tracks which rows a pass touched and
 * the order rows were created in. A caller can then remove stale rows and detect when the wanted
 * order no longer matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.Skills {

public sealed class PowerHudKeys {
    private readonly Dictionary<int, string> _keys = new Dictionary<int, string>();
    private readonly HashSet<int> _seen = new HashSet<int>();
    private readonly List<int> _removed = new List<int>();
    private readonly List<int> _stored = new List<int>();

    public void Begin() {
        _seen.Clear();
    }

    public string Touch(int hash) {
        _seen.Add(hash);
        string key;
        if (!_keys.TryGetValue(hash, out key)) {
            key = "skills.power." + hash.ToString(CultureInfo.InvariantCulture);
            _keys.Add(hash, key);
            _stored.Add(hash);
        }
        return key;
    }

    public void End(Action<string> remove) {
        _removed.Clear();
        foreach (var row in _keys)
            if (!_seen.Contains(row.Key)) {
                remove(row.Value);
                _removed.Add(row.Key);
            }
        foreach (int hash in _removed) {
            _keys.Remove(hash);
            _stored.Remove(hash);
        }
    }

    /// <summary>
    /// For stored [A,B], wanted [B,A] finds A at 0 below B at 1, so it returns true. Wanted [A,C]
    /// returns false, since C is appended last, and [C,A] returns true.
    /// </summary>
    public bool OutOfOrder(IList<int> wanted) {
        int index = -1;
        bool missing = false;
        for (int i = 0; i < wanted.Count; i++) {
            int found = _stored.IndexOf(wanted[i]);
            if (found < 0) {
                missing = true;
                continue;
            }
            if (missing || found < index) return true;
            index = found;
        }
        return false;
    }

    /// <summary>
    /// Nothing is marked as seen, so End removes every row.
    /// </summary>
    public void Clear(Action<string> remove) {
        Begin();
        End(remove);
    }
}
}
