using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Skills
{
    /// <summary>Read-only trophy stand fact from a loaded prefab.</summary>
    public sealed class StandInfo
    {
        public string Power;
        public string[] Trophies;
    }

    /// <summary>Read-only boss character fact from a loaded prefab.</summary>
    public sealed class CharInfo
    {
        public string Prefab;
        public string Key;
        public bool IsBoss;
        public string[] Drops;
    }

    /// <summary>A boss character whose defeat prefab a stand accepts.</summary>
    public sealed class BossLink
    {
        public string Prefab;
        public string Key;
        public string Power;
    }

    /// <summary>
    /// Links boss characters to trophy stands through CharacterDrop and ItemStand prefab data.
    ///
    /// Pure so the join can be tested without a running game: given the stands that exist and the
    /// characters that drop some of their trophies, it yields the boss keys the game will set.
    /// </summary>
    public static class BossLinks
    {
        public static List<BossLink> Link(IEnumerable<StandInfo> stands,
                                          IEnumerable<CharInfo> characters)
        {
            var links = new List<BossLink>();
            if (stands == null || characters == null) return links;

            var powerByDrop = new Dictionary<string, string>(System.StringComparer.Ordinal);
            foreach (var stand in stands)
            {
                if (stand == null || string.IsNullOrEmpty(stand.Power) || stand.Trophies == null)
                    continue;
                foreach (var trophy in stand.Trophies)
                {
                    // The first stand that lists a trophy owns it and later stands with the same
                    // trophy are ignored, so stand order decides a shared trophy.
                    if (!string.IsNullOrEmpty(trophy) && !powerByDrop.ContainsKey(trophy))
                        powerByDrop[trophy] = stand.Power;
                }
            }

            foreach (var character in characters)
            {
                if (character == null || string.IsNullOrEmpty(character.Key) || character.Drops == null)
                    continue;
                // A character links to the power of the first of its drops that any stand accepts.
                // A character with no key or no drop list is skipped here.
                foreach (var drop in character.Drops)
                {
                    string power;
                    if (drop != null && powerByDrop.TryGetValue(drop, out power))
                    {
                        links.Add(new BossLink { Prefab = character.Prefab, Key = character.Key, Power = power });
                        break; // one boss, one power: a character may carry the same trophy twice
                    }
                }
            }

            // Bosses that no stand reaches through their drops are linked from a fixed table.
            foreach (var character in characters)
            {
                if (character == null || string.IsNullOrEmpty(character.Key)) continue;

                string stone;
                // A fixed-table link is added only when no drop-based link exists for the prefab,
                // so a stand match takes precedence. A null prefab is looked up as an empty name.
                if (UnlinkedStones.TryGetValue(character.Prefab ?? "", out stone) &&
                    !links.Exists(l => l.Prefab == character.Prefab))
                    links.Add(new BossLink { Prefab = character.Prefab, Key = character.Key, Power = stone });
            }

            // Discovery order varies between loads; the list must not.
            links.Sort((a, b) => string.CompareOrdinal(a.Prefab, b.Prefab));
            return links;
        }

        /// <summary>
        /// Boss prefabs no stand links through their drops, and the power each belongs with.
        /// </summary>
        public static readonly Dictionary<string, string> UnlinkedStones =
            new Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                { "FrozenKing", "GP_DeepNorth" },
                { "FrozenKing_p2", "GP_DeepNorth" },
                { "FrozenKing_p3", "GP_DeepNorth" },
            };

        /// <summary>
        /// The boss keys, each once, in a stable order.  An empty or unmatched answer means
        /// <see cref="ProgressRules" /> falls back to its fixed list.
        /// </summary>
        public static List<string> Keys(IEnumerable<BossLink> links)
        {
            var keys = new List<string>();
            if (links == null) return keys;
            foreach (var link in links)
            {
                // Keys match ignoring case, and the first spelling in link order is kept.
                if (!keys.Exists(k => System.StringComparer.OrdinalIgnoreCase.Equals(k, link.Key)))
                    keys.Add(link.Key);
            }
            return keys;
        }

        /// <summary>
        /// How many distinct powers the host's bosses unlock.  A link without a power counts by
        /// its key.
        /// </summary>
        public static int PowerCount(IEnumerable<BossLink> links)
        {
            var powers = new HashSet<string>(System.StringComparer.Ordinal);
            if (links != null)
                foreach (var link in links)
                    if (link != null) powers.Add(link.Power ?? link.Key);

            return powers.Count;
        }

        /// <summary>How many linked bosses the host has defeated.</summary>
        /// <remarks>
        /// Counts powers, not keys.  Bosses that share a power count once.
        /// </remarks>
        public static int CountDefeated(IEnumerable<BossLink> links, IEnumerable<string> globalKeys)
        {
            if (links == null || globalKeys == null) return 0;

            // Global keys are compared ignoring case and powers exactly. For example, two links
            // that share one power, with both keys set, count as 1.
            var keys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var key in globalKeys)
                if (key != null) keys.Add(key);

            var powers = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var link in links)
            {
                // The frozen king's key is never counted here, even though its prefabs are linked
                // from UnlinkedStones.
                if (link != null && Counts(link.Key) && keys.Contains(link.Key))
                    powers.Add(link.Power ?? link.Key);
            }

            return powers.Count;
        }

        /// <summary>
        /// Whether a boss key counts toward the defeated powers.  The frozen king's key does not.
        /// </summary>
        static bool Counts(string key)
        {
            return !string.IsNullOrEmpty(key)
                && !string.Equals(key, "defeated_frozenking", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Boss characters that carry a defeat key no link covers.
        /// </summary>
        public static List<CharInfo> Excluded(IEnumerable<CharInfo> characters, IEnumerable<BossLink> links)
        {
            var linked = Keys(links);
            var excluded = new List<CharInfo>();
            if (characters == null) return excluded;

            foreach (var character in characters)
            {
                if (character == null || !character.IsBoss) continue;
                if (string.IsNullOrEmpty(character.Key)) continue;
                // A boss is excluded only when its key matches no linked key, ignoring case.
                // Characters that are not bosses can still be linked but are never listed here.
                if (!linked.Exists(k => string.Equals(k, character.Key, System.StringComparison.OrdinalIgnoreCase)))
                    excluded.Add(character);
            }

            excluded.Sort((a, b) => string.CompareOrdinal(a.Prefab, b.Prefab));
            return excluded;
        }
    }

    /// <summary>
    /// What counts as a known boss for display: a boss defeated in the world or by the player,
    /// or a power the player holds or whose linked boss is defeated.
    /// </summary>
    public static class BossVisibilityRules
    {
        public static bool Known(string key, string power, IEnumerable<BossLink> links,
                                 IEnumerable<string> globalKeys, IEnumerable<string> playerKeys)
        {
            // World keys match ignoring case, while player keys must match exactly.
            var world = new HashSet<string>(globalKeys ?? new string[0], System.StringComparer.OrdinalIgnoreCase);
            var player = new HashSet<string>(playerKeys ?? new string[0], System.StringComparer.Ordinal);
            return Defeated(key, world, player) || Held(power, links, world, player);
        }

        static bool Held(string power, IEnumerable<BossLink> links,
                         HashSet<string> world, HashSet<string> player)
        {
            if (string.IsNullOrEmpty(power)) return false;

            // A held power counts even when no link names it.
            if (player.Contains(power)) return true;

            if (links != null)
            {
                foreach (var link in links)
                    if (link != null && link.Power == power && Defeated(link.Key, world, player))
                        return true;
            }

            return false;
        }

        static bool Defeated(string key, HashSet<string> world, HashSet<string> player)
        {
            // Player progress is checked through FightKey(key), not through the key itself.
            return !string.IsNullOrEmpty(key) && (world.Contains(key) || player.Contains(PassivePowerRules.FightKey(key)));
        }
    }

    /// <summary>
    /// Reads what the loaded prefabs say about trophies and defeat keys.
    ///
    /// Discovery runs once per loaded scene and caches, because a full scan touches every prefab.
    /// </summary>
    public static class BossDiscovery
    {
        static ZNetScene _scene;
        static List<BossLink> _links = new List<BossLink>();
        static List<CharInfo> _excluded = new List<CharInfo>();
        static List<StandInfo> _stands = new List<StandInfo>();

        public static void Reset()
        {
            _scene = null;
            _links = new List<BossLink>();
            _excluded = new List<CharInfo>();
            _stands = new List<StandInfo>();
        }
        public static void Scan()
        {
            var scene = ZNetScene.instance;
            // The same scene reference means the cached results are current; Reset clears the
            // reference to force a rescan.
            if (scene == null || scene.m_prefabs == null || scene == _scene) return;

            var stands = new List<StandInfo>();
            var characters = new List<CharInfo>();

            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;

                // Passing true includes inactive children, so stands on disabled parts of a prefab
                // are still found.
                foreach (var stand in prefab.GetComponentsInChildren<ItemStand>(true))
                {
                    if (stand == null || stand.m_guardianPower == null || stand.m_supportedItems == null) continue;

                    var trophies = new List<string>();
                    foreach (var item in stand.m_supportedItems)
                        if (item != null) trophies.Add(item.name);

                    stands.Add(new StandInfo
                    {
                        Power = stand.m_guardianPower.name,
                        Trophies = trophies.ToArray(),
                    });
                }

                var character = prefab.GetComponent<Character>();
                // Only characters that set a defeat key become candidates. IsBoss is recorded, but
                // Link does not filter on it.
                if (character == null || string.IsNullOrEmpty(character.m_defeatSetGlobalKey)) continue;

                var drops = new List<string>();
                var characterDrop = prefab.GetComponent<CharacterDrop>();
                if (characterDrop != null && characterDrop.m_drops != null)
                    foreach (var drop in characterDrop.m_drops)
                        if (drop != null && drop.m_prefab != null) drops.Add(drop.m_prefab.name);

                characters.Add(new CharInfo { Prefab = prefab.name, Key = character.m_defeatSetGlobalKey,
                                              IsBoss = character.m_boss, Drops = drops.ToArray() });
            }

            // Results are built in locals and the cache fields are set at the end, with _scene
            // last. If the scan throws, the scene stays unrecorded and the next call scans again.
            _links = BossLinks.Link(stands, characters);
            _excluded = BossLinks.Excluded(characters, _links);
            _stands = stands;
            _scene = scene;
            MwLog.Debug("skills bosses: " + (_links.Count > 0
                ? _links.Count + " found (" + string.Join(", ", BossLinks.Keys(_links).ToArray()) + ")"
                : "none found, using the fixed list")
                + "; " + _excluded.Count + " other boss characters excluded");
        }
        public static string[] Keys()
        {
            // Scan returns at once when the scene is cached, so every reader calls it to pick up a
            // new scene.
            Scan();
            return BossLinks.Keys(_links).ToArray();
        }

        /// <summary>The loaded boss and stand facts, for clients that name a holder's boss locally.</summary>
        public static IList<BossLink> Links()
        {
            Scan();
            // Each rescan builds a new list, so a wrapper handed out earlier keeps the previous
            // results.
            return _links.AsReadOnly();
        }

        /// <summary>
        /// Defeated count, falling back to the fixed keys only when discovery found nothing.
        /// Counts powers rather than keys.
        /// </summary>
        public static int Defeated(IEnumerable<string> globalKeys)
        {
            // Discovered links count by power. The fixed count is used only when ProgressRules
            // treats the discovered keys as a fallback.
            if (!ProgressRules.IsFallback(Keys())) return BossLinks.CountDefeated(_links, globalKeys);

            return ProgressRules.CountDefeated(globalKeys);
        }
        public static string Report()
        {
            var keys = Keys();
            var zones = ZoneSystem.instance;
            // In fallback the fixed keys are listed with their state. Otherwise the discovered
            // keys fill this slot and are not listed again as keys.
            var fixedKeys = ProgressRules.IsFallback(keys) ? ProgressRules.ForsakenKeys : keys;
            var b = new System.Text.StringBuilder();
            b.Append("bosses source=").Append(ProgressRules.IsFallback(keys) ? "fallback" : "discovered")
             .Append(" counted=").Append(ProgressRules.IsFallback(keys) ? fixedKeys.Length : BossLinks.PowerCount(_links))
             .Append(" defeated=").Append(ProgressivePowers.Defeated());
            if (ProgressRules.IsFallback(keys))
                foreach (var key in fixedKeys)
                    b.Append("\nboss key=").Append(key).Append(" defeated=")
                     .Append(zones != null && zones.GetGlobalKey(key));
            // The discovered results are listed even when they are empty.
            foreach (var link in _links)
                b.Append("\nboss prefab=").Append(link.Prefab).Append(" key=").Append(link.Key)
                 .Append(" power=").Append(link.Power)
                 .Append(" defeated=").Append(zones != null && zones.GetGlobalKey(link.Key));
            foreach (var excluded in _excluded)
                b.Append("\nexcluded prefab=").Append(excluded.Prefab).Append(" key=").Append(excluded.Key)
                 .Append(" defeated=").Append(zones != null && zones.GetGlobalKey(excluded.Key))
                 .Append(" drops=").Append(string.Join(",", excluded.Drops ?? new string[0]));
            foreach (var stand in _stands)
                b.Append("\nstand power=").Append(stand.Power)
                 .Append(" accepts=").Append(string.Join(",", stand.Trophies ?? new string[0]));
            return b.ToString();
        }
    }
}
