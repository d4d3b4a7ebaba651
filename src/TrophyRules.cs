using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyriBex.Core;

namespace CyriBex.Skills
{
    /// <summary>One compendium card, kept free of Unity objects.</summary>
    public sealed class TrophyEntry
    {
        public string Id;
        public string Name;
        public string Creature;
        public bool Boss;
        public bool Collected;
    }

    /// <summary>
    /// One drop source as plain data. Kept free of <see cref="CharacterDrop"/>,
    /// so tooltip rules run without the game.
    /// </summary>
    public sealed class TrophySource
    {
        public string Prefab;
        public string Creature;
        public string[] Biomes;
        public float Chance;
        public bool Seen;
    }

    /// <summary>
    /// Pure decisions behind the Bestiary, so the tooltips and the filtering
    /// are testable without Valheim running.
    /// </summary>
    public static class TrophyRules
    {
        /// <summary>
        /// Joins the parts of a source line.
        /// </summary>
        public const string Separator = " · ";

        /// <summary>At most this many biomes are named; more name none.</summary>
        public const int MaxBiomes = 3;

        /// <summary>
        /// The localized tooltip lines: for a missing trophy, a note and the biomes
        /// of seen sources; for a collected one, its name, its source line and the
        /// active effects.
        /// </summary>
        public static string[] Tooltip(
            TrophyEntry entry, IEnumerable<TrophySource> sources, IEnumerable<string> powerLines = null)
        {
            if (entry == null)
            {
                return new string[0];
            }

            // Null sources are dropped before any rule looks at them.
            var list = (sources ?? Enumerable.Empty<TrophySource>()).Where(s => s != null).ToList();
            if (!entry.Collected)
            {
                // A missing trophy shows no creatures or chance, only the note and at most the
                // biome list.
                var missing = new List<string> { Lang.T("skills.not_collected", "Not collected") };
                // Only sources already seen name their biomes.
                var biomes = list.Where(s => s.Seen).SelectMany(s => s.Biomes ?? new string[0])
                    .Where(b => !string.IsNullOrEmpty(b)).Distinct(StringComparer.Ordinal).ToList();
                // One to three distinct biomes are named; four or more name none.
                if (biomes.Count > 0 && biomes.Count <= TrophyRules.MaxBiomes)
                {
                    missing.Add(string.Join(", ", biomes.ToArray()));
                }
                return missing.ToArray();
            }

            // A collected trophy's source line always includes the chance and ends with
            // "Collected".
            var lines = new List<string> { entry.Name, Subline(list, true, true) };
            var effects = (powerLines ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrEmpty(s)).ToList();
            // Null or empty effect lines are dropped. If none remain, one fallback line says there
            // is no bonus.
            if (effects.Count == 0)
            {
                lines.Add(Lang.T("skills.no_mastery_or_attunement_bonus", "No mastery or attunement bonus"));
            }
            else
            {
                lines.AddRange(effects);
            }

            return lines.ToArray();
        }

        /// <summary>The place and chance line, in the player's language.</summary>
        public static string Subline(IEnumerable<TrophySource> sources, bool collected, bool includeChance = true)
        {
            var list = (sources ?? Enumerable.Empty<TrophySource>()).Where(s => s != null).ToList();
            var parts = new List<string>();
            // Biomes are named only when there are at most three of them.
            var biomes = list.SelectMany(s => s.Biomes ?? new string[0])
                .Where(b => !string.IsNullOrEmpty(b)).Distinct(StringComparer.Ordinal).ToList();
            // Unlike the tooltip for a missing trophy, biomes here come from every source, seen or
            // not.
            if (biomes.Count > 0 && biomes.Count <= TrophyRules.MaxBiomes)
            {
                parts.Add(string.Join(", ", biomes.ToArray()));
            }

            // Creatures keep first-seen order, are deduplicated by exact text and are never
            // capped.
            var creatures = list.Select(s => s.Creature)
                .Where(c => !string.IsNullOrEmpty(c)).Distinct(StringComparer.Ordinal).ToList();
            if (creatures.Count > 0)
            {
                parts.Add(string.Join(", ", creatures.ToArray()));
            }

            if (includeChance)
            {
                var chance = ChanceText(list);
                if (chance.Length > 0)
                {
                    parts.Add(chance);
                }
            }

            // The collected state is always the last part, so the line is never empty.
            parts.Add(collected
                ? Lang.T("skills.collected", "Collected")
                : Lang.T("skills.not_collected", "Not collected"));
            return string.Join(Separator, parts.ToArray());
        }

        /// <summary>The drop's own rate, as the game rolls it before growth.</summary>
        public static string BaseChance(IEnumerable<TrophySource> sources)
        {
            var chance = ChanceText((sources ?? Enumerable.Empty<TrophySource>()).Where(s => s != null).ToList());
            return chance.Length == 0 ? "" : Lang.T("skills.base_chance", "Base chance {0}", chance);
        }

        private static string ChanceText(List<TrophySource> list)
        {
            // Zero, negative and NaN chances are ignored. An infinite one passes through and
            // clamps to 100% in Percent.
            var chances = list.Where(s => s.Chance > 0f && !float.IsNaN(s.Chance))
                .Select(s => s.Chance).ToList();
            if (chances.Count == 0)
            {
                return "";
            }

            var low = Percent(chances.Min());
            var high = Percent(chances.Max());
            // Chances .02 and .05 give "2–5%". Equal ends give a single value such as "5%".
            return low == high ? low : low.TrimEnd('%') + "–" + high;
        }

        /// <summary>A rate as whole or one-decimal percent, never leaking float noise.</summary>
        public static string Percent(float chance)
        {
            // The rate is clamped to 0..1 first, so 1.5 prints "100%" and -0.2 prints "0%".
            var percent = Math.Max(0f, Math.Min(1f, chance)) * 100f;
            // A whole percent prints whole. Anything else keeps one decimal at most.
            var whole = (float)Math.Round(percent);
            // A percent within .05 of a whole number prints whole, so .1f, which gives 10.0000001,
            // prints "10%". Below 1% one decimal is kept: .004 gives "0.4%" and .0004 gives "0%".
            var format = percent >= 1f && Math.Abs(percent - whole) < 0.05f ? "0" : "0.#";
            return percent.ToString(format, CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>Trophy prefabs for the compendium, one per display name.</summary>
        public static List<KeyValuePair<string, string>> CompendiumTargets(
            IEnumerable<KeyValuePair<string, string>> prefabsAndNames)
        {
            var result = new List<KeyValuePair<string, string>>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var pair in prefabsAndNames ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                // Entries without a prefab are skipped.
                if (string.IsNullOrEmpty(pair.Key))
                {
                    continue;
                }

                // Entries sharing a display name collapse into the first one.
                if (seen.Add(pair.Value ?? pair.Key))
                {
                    result.Add(pair);
                }
            }

            return result;
        }

        /// <summary>The tab filter alone, without a search.</summary>
        public static List<TrophyEntry> Filter(
            IEnumerable<TrophyEntry> entries, TrophyFilter filter)
        {
            return Filter(entries, filter, null);
        }

        /// <summary>The tab filter, then the search, sorted by name and then by id.</summary>
        public static List<TrophyEntry> Filter(IEnumerable<TrophyEntry> entries, TrophyFilter filter, string query)
        {
            // Any filter other than Bosses, Collected and Missing keeps every entry. The id breaks
            // ties, so cards sharing a name keep a stable order.
            return (entries ?? Enumerable.Empty<TrophyEntry>())
                .Where(e => e != null
                    && (filter != TrophyFilter.Bosses || e.Boss)
                    && (filter != TrophyFilter.Collected || e.Collected)
                    && (filter != TrophyFilter.Missing || !e.Collected)
                    && Matches(e, query))
                .OrderBy(e => e.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Id ?? "", StringComparer.Ordinal)
                .ToList();
        }

        public static bool Matches(TrophyEntry entry, string query)
        {
            if (entry == null)
            {
                return false;
            }

            // A blank query matches every card, including uncollected ones.
            if (string.IsNullOrWhiteSpace(query))
            {
                return true;
            }

            // An uncollected card that is not a boss never matches a search.
            if (!entry.Collected && !entry.Boss)
            {
                return false;
            }

            // Only surrounding whitespace is trimmed; the rest is matched as a case-insensitive
            // substring.
            var q = query.Trim();
            if (!string.IsNullOrEmpty(entry.Name) &&
                entry.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // A collected card also matches on its id.
            return entry.Collected && !string.IsNullOrEmpty(entry.Id) &&
                entry.Id.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Prefabs of the creatures that drop the trophy, distinct and sorted.</summary>
        public static List<string> Creatures(string trophy, IEnumerable<CharInfo> characters)
        {
            if (string.IsNullOrEmpty(trophy) || characters == null)
            {
                return new List<string>();
            }

            // Null characters, empty prefabs and null drop lists are skipped. The ordinal sort
            // keeps the result stable between calls.
            return characters.Where(c => c != null &&
                    !string.IsNullOrEmpty(c.Prefab) && c.Drops != null && c.Drops.Contains(trophy))
                .Select(c => c.Prefab).Distinct(StringComparer.Ordinal)
                .OrderBy(id => id, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// A trophy can be obtained when some creature drops it; a collected one
        /// always counts.
        /// </summary>
        public static bool Obtainable(int droppingCreatures, bool collected)
        {
            // A collected trophy counts even when no creature is known to drop it.
            return droppingCreatures > 0 || collected;
        }

        /// <summary>The grid's column count for a width, from 1 to 12.</summary>
        public static int Columns(float width)
        {
            // Each column takes 62 units, with 6 added to the width: 118 gives 2, 55 gives 1, and
            // 800 is capped at 12.
            return Math.Max(1, Math.Min(12, (int)((width + 6f) / 62f)));
        }
    }
}
