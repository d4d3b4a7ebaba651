/*
 * Adds two admin buttons to a settings page and carries out power grants and progression resets
 * for the local character. PowerAdmin checks for a local player and Settings.CanAdmin. It then
 * passes the player's custom data, unique keys and BossDiscovery.Links() to PowerAdminRules,
 * applies the key list that comes back, and calls PassivePowers.Refresh. PowerAdminRules edits the
 * data dictionary in place and returns keys instead of touching the player, so the caller decides
 * whether they are added or removed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Skills
{
    // ── ADMIN ACTIONS ──
    internal static class PowerAdmin
    {
        public static void Register(SettingsPage page)
        {
            // Grant passes a null prefab, which grants every known link.
            page.Button("grant_all_powers", "Grant all", "Grant",
                () => Give(null), Allowed);
            page.Button("reset_progression", "Reset progression", "Reset",
                AskReset, Allowed);
        }

        private static bool Allowed()
        { return Player.m_localPlayer != null && Settings.CanAdmin; }

        private static void AskReset()
        {
            // The reset runs only from the confirm callback, and Reset checks Allowed again when
            // it fires.
            if (!Allowed()) return;
            Kit.Confirm(Lang.T("skills.reset_progression", "Reset progression"),
                Lang.T("skills.clears_this_character_s_mastery_attunement_and_k", "Clears this character's mastery, attunement and kill receipts. The game's own powers stay."),
                Lang.T("skills.reset", "Reset"), Lang.T("skills.cancel", "Cancel"), () => Reset());
        }

        /// <summary>
        /// Returns true when any matching link produced a fight key, even one the player already
        /// held; any exception gives false, and data edits made before it remain.
        /// </summary>
        internal static bool Give(string prefab)
        {
            try {
            if (!Allowed()) return false;
            Player p = Player.m_localPlayer;
            List<string> fresh = PowerAdminRules.Give(p.m_customData, BossDiscovery.Links(),
                p.GetUniqueKeys(), prefab);
            foreach (string key in fresh) p.AddUniqueKey(key);
            PassivePowers.Refresh();
            return fresh.Count > 0;
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// Removes only the MW_Fought_ keys that the rules return, so GP_ keys stay on the player.
        /// </summary>
        internal static bool Reset()
        {
            try {
            if (!Allowed()) return false;
            Player p = Player.m_localPlayer;
            List<string> fresh = PowerAdminRules.Reset(p.m_customData, BossDiscovery.Links(),
                p.GetUniqueKeys());
            foreach (string key in fresh) p.RemoveUniqueKey(key);
            PassivePowers.Refresh();
            return true;
            } catch (Exception) { return false; }
        }
    }

    // ── ADMIN RULES ──
    public static class PowerAdminRules
    {
        /// <summary>
        /// Skips null links, links with an empty key or power, powers not starting with GP_ and,
        /// when prefab is given, links for other prefabs; null input yields an empty list.
        /// </summary>
        private static List<BossLink> Known(IEnumerable<BossLink> links, string prefab = null)
        {
            List<BossLink> known = new List<BossLink>();
            if (links == null) return known;
            foreach (BossLink l in links) {
                if (l != null && !string.IsNullOrEmpty(l.Key) &&
                    !string.IsNullOrEmpty(l.Power) && l.Power.StartsWith("GP_", StringComparison.Ordinal) &&
                    (prefab == null || l.Prefab == prefab)) known.Add(l);
            }
            return known;
        }

        /// <summary>
        /// True only when at least one known link exists and every one of them has its fight key
        /// owned; a null key list counts as owning nothing.
        /// </summary>
        public static bool AllGranted(IEnumerable<BossLink> links, IEnumerable<string> keys)
        {
            List<BossLink> known = Known(links);
            HashSet<string> owned = new HashSet<string>(keys ?? new string[0], StringComparer.Ordinal);
            if (known.Count == 0) return false;
            foreach (BossLink l in known)
                if (!owned.Contains(PassivePowerRules.FightKey(l.Key))) return false;
            return true;
        }

        /// <summary>
        /// Seeds a "0" kill counter only for powers that are not yet unlocked and have no counter,
        /// so existing counters keep their value. Null data returns an empty list.
        /// </summary>
        public static List<string> Give(IDictionary<string, string> data, IEnumerable<BossLink> links,
            IEnumerable<string> keys, string prefab = null)
        {
            List<BossLink> known = Known(links);
            List<string> existing = PassivePowerRules.Unlocked(known, keys);
            HashSet<string> wanted = new HashSet<string>(StringComparer.Ordinal);
            if (data == null) return new List<string>();
            // Filters by prefab only here, so the unlocked check above still covers every known
            // link.
            foreach (BossLink l in Known(known, prefab)) {
                wanted.Add(PassivePowerRules.FightKey(l.Key));
                if (!existing.Contains(l.Power) &&
                    !data.ContainsKey("mw.ski.kills." + l.Power)) data["mw.ski.kills." + l.Power] = "0";
            }
            return new List<string>(wanted);
        }

        // Collect first, mutate after: dictionary enumerators cannot survive removal.
        public static List<string> Fresh(IDictionary<string, string> data, IEnumerable<string> keys)
        {
            // Lists fight and GP_ keys as stale for the caller and drops every mw.ski. entry,
            // leaving the player's keys untouched.
            List<string> stale = new List<string>();
            if (keys != null) foreach (string key in keys)
                if (key.StartsWith("MW_Fought_", StringComparison.Ordinal) ||
                    key.StartsWith("GP_", StringComparison.Ordinal)) stale.Add(key);
            if (data != null) {
                foreach (string key in new List<string>(data.Keys))
                    if (key.StartsWith("mw.ski.", StringComparison.Ordinal)) data.Remove(key);
            }
            return stale;
        }

        public static string DieLine(float before, float afterHit, float final, string state)
        {
            Func<float, string> n = v => v.ToString("0.#",
                System.Globalization.CultureInfo.InvariantCulture);
            // Example: 50, 12.34 and 0 give "die hp=50 hit=12.3 forced=True dead=True state="
            // followed by state.
            return "die hp=" + n(before) + " hit=" + n(afterHit) +
                " forced=" + (afterHit > 0f && final <= 0f) + " dead=" + (final <= 0f) + " state=" + state;
        }

        public static List<string> Reset(IDictionary<string, string> data,
            IEnumerable<BossLink> links, IEnumerable<string> keys)
        {
            // Powers to reseed come from known links, held GP_ keys and existing kill-counter
            // names; only MW_Fought_ keys are returned for removal.
            List<string> stale = new List<string>();
            HashSet<string> known = new HashSet<string>(StringComparer.Ordinal);
            foreach (BossLink l in Known(links)) known.Add(l.Power);
            if (keys != null) foreach (string key in keys) {
                if (key.StartsWith("MW_Fought_", StringComparison.Ordinal)) stale.Add(key);
                if (key.StartsWith("GP_", StringComparison.Ordinal)) known.Add(key);
            }
            if (data == null) return stale;
            foreach (string key in new List<string>(data.Keys)) {
                if (key.StartsWith("mw.ski.kills.", StringComparison.Ordinal))
                    known.Add(key.Substring("mw.ski.kills.".Length));
                if (key.StartsWith("mw.ski.", StringComparison.Ordinal)) data.Remove(key);
            }
            // Example: a held GP_A and an entry mw.ski.kills.GP_B of "7" leave both counters at
            // "0".
            foreach (string power in known) data["mw.ski.kills." + power] = "0";
            return stale;
        }
    }
}
