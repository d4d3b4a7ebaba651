/*
 * Hands out a stable key "skills.power.<hash>" per name hash and sweeps unused keys in Begin,
 * Touch, End passes. _stored keeps keys in creation order, and OutOfOrder compares a wanted order
 * against it.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Skills
{
    /// <summary>Reusable pool keys for passive cells; keys not touched since Begin are removed at End.</summary>
    public sealed class PowerHudKeys
    {
        private readonly Dictionary<int, string> _keys = new Dictionary<int, string>();
        private readonly HashSet<int> _seen = new HashSet<int>();
        private readonly List<int> _removed = new List<int>();
        private readonly List<int> _stored = new List<int>();

        public void Begin() { _seen.Clear(); }
        public string Touch(int hash)
        {
            _seen.Add(hash);
            string key;
            if (!_keys.TryGetValue(hash, out key)) {
                key = "skills.power." + hash.ToString(System.Globalization.CultureInfo.InvariantCulture);
                _keys.Add(hash, key);
                _stored.Add(hash);
            }
            return key;
        }
        public void End(Action<string> remove)
        {
            // Stale keys are collected first and removed after the loop, since the dictionary
            // cannot change while it is enumerated.
            _removed.Clear();
            foreach (KeyValuePair<int, string> item in _keys)
                if (!_seen.Contains(item.Key)) { remove(item.Value); _removed.Add(item.Key); }
            foreach (int hash in _removed) { _keys.Remove(hash); _stored.Remove(hash); }
        }
        /// <summary>True when the wanted order disagrees with the stored key order.</summary>
        public bool OutOfOrder(IList<int> wanted)
        {
            // A hash with no key may only follow every found one: [A, missing] gives false, while
            // [missing, A] gives true, as does stored [A, B] against wanted [B, A].
            int last = -1;
            bool missing = false;
            for (int i = 0; i < wanted.Count; i++) {
                int at = _stored.IndexOf(wanted[i]);
                if (at < 0) missing = true;
                else { if (missing || at < last) return true; last = at; }
            }
            return false;
        }
        /// <summary>
        /// Nothing is touched between Begin and End, so every key is removed.
        /// </summary>
        public void Clear(Action<string> remove) { Begin(); End(remove); }
    }
}
