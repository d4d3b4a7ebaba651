using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Skills
{
    /// <summary>Rules for boss passive powers: range clamping, server acceptance, fight keys and the unlocked list.</summary>
    public static class PassivePowerRules
    {
        /// <summary>Default range for earning a boss passive.</summary>
        public const float DefaultRange = 50f;

        /// <summary>Bounds for a configured range.</summary>
        public const float MinRange = 10f;
        public const float MaxRange = 200f;

        /// <summary>A power start while restoring a saved passive is not played.</summary>
        public static bool PlayPowerStart(bool restoringPassive) { return !restoringPassive; }

        /// <summary>A cast copy this code added that has run out is put back as the passive.</summary>
        public static bool RestoreExpiredPower(bool added, float ttl, bool present) { return added && ttl > 0f && !present; }

        /// <summary>NaN falls back to the default range; anything else is clamped to the bounds.</summary>
        public static float ClampRange(float range)
        {
            if (float.IsNaN(range)) return DefaultRange;
            // Infinities land on the bounds, so +∞ gives 200 and -∞ gives 10.
            return range < MinRange ? MinRange : range > MaxRange ? MaxRange : range;
        }

        /// <summary>Only a nonzero server id that matches the sender is accepted.</summary>
        public static bool AcceptServer(long sender, long server) { return server != 0L && sender == server; }

        /// <summary>Save key marking a fought boss; null for an empty boss key.</summary>
        public static string FightKey(string bossKey)
        { return string.IsNullOrEmpty(bossKey) ? null : "MW_Fought_" + bossKey.ToLowerInvariant(); }

        /// <summary>Fight key for a boss within range whose link grants a GP_ power; null otherwise.</summary>
        public static string EarnedKey(IEnumerable<BossLink> links, string prefab, string bossKey,
            float distanceSquared, float range = DefaultRange)
        {
            range = ClampRange(range);
            // !(>= 0) rejects NaN and negative values. With the default range of 50, the limit is
            // 2500, so 49 m (2401) earns and 51 m (2601) does not.
            if (links == null || string.IsNullOrEmpty(prefab) || string.IsNullOrEmpty(bossKey) ||
                !(distanceSquared >= 0f) || distanceSquared > range * range) return null;
            // Prefab and key must both match. The key is lowercased with the invariant culture, so
            // "Bonemass" gives "MW_Fought_bonemass".
            foreach (var link in links)
                if (link != null && link.Prefab == prefab && link.Key == bossKey &&
                    !string.IsNullOrEmpty(link.Power) && link.Power.StartsWith("GP_", System.StringComparison.Ordinal)) return FightKey(link.Key);
            return null;
        }

        /// <summary>Powers unlocked by fought bosses or owned power keys, sorted so every peer sees the same list.</summary>
        public static List<string> Unlocked(IEnumerable<BossLink> links, IEnumerable<string> playerKeys)
        {
            // Null player keys mean nothing is owned.
            var owned = new HashSet<string>(playerKeys ?? new string[0], StringComparer.Ordinal);
            var powers = new HashSet<string>(StringComparer.Ordinal);
            // A power unlocks through its boss's fight key or by owning the power name itself. The
            // set merges links that share a power.
            if (links != null) foreach (var link in links)
                if (link != null && !string.IsNullOrEmpty(link.Power) && link.Power.StartsWith("GP_", System.StringComparison.Ordinal) &&
                    ((!string.IsNullOrEmpty(link.Key) && owned.Contains(FightKey(link.Key))) || owned.Contains(link.Power))) powers.Add(link.Power);
            var result = new List<string>(powers); result.Sort(StringComparer.Ordinal); return result;
        }
    }
}
