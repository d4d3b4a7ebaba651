/*
 * Adds two admin buttons to a settings page: one grants boss power progress and the other wipes
 * this mod's progression for the local character. Both need a local player and admin rights.
 * PowerAdminRules edits the player's custom data dictionary and returns the unique keys to add or
 * remove. PowerAdmin then applies those keys to the player and refreshes passive powers. Reset
 * asks for confirmation before it runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Skills {
internal static class PowerAdmin {

    public static void Register(CyriBex.Core.SettingsPage page) {
        page.Button("grant_all_powers", "Grant all", "Grant",
            () => Give(null), Allowed);
        page.Button("reset_progression", "Reset progression", "Reset", AskReset, Allowed);
    }

    private static bool Allowed() {
        return Player.m_localPlayer != null && CyriBex.Core.Settings.CanAdmin;
    }

    /// <summary>
    /// The gate is checked again so the dialog never opens once the player or the admin rights are
    /// gone; the confirmed action checks again inside Reset.
    /// </summary>
    private static void AskReset() {
        if (!Allowed()) return;
        CyriBex.UI.Kit.Confirm(
            CyriBex.Core.Lang.T("skills.reset_progression", "Reset progression"),
            CyriBex.Core.Lang.T("skills.clears_this_character_s_mastery_attunement_and_k", "Clears this character's mastery, attunement and kill receipts. The game's own powers stay."),
            CyriBex.Core.Lang.T("skills.reset", "Reset"), CyriBex.Core.Lang.T("skills.cancel", "Cancel"),
            () => Reset());
    }

    internal static bool Give(string prefab) {
        try {
            if (!Allowed()) return false;
            Player player = Player.m_localPlayer;
            // The rules seed kill counters in m_customData and return fight keys. Those keys are
            // added here, and passive powers are refreshed so the HUD and bonuses see the change.
            var added = PowerAdminRules.Give(player.m_customData, BossDiscovery.Links(),
                player.GetUniqueKeys(), prefab);
            foreach (string key in added) player.AddUniqueKey(key);
            PassivePowers.Refresh();
            return added.Count > 0;
        } catch (Exception) {
            return false;
        }
    }

    internal static bool Reset() {
        try {
            if (!Allowed()) return false;
            Player player = Player.m_localPlayer;
            // Reset clears this mod's custom data entries and returns only the fight keys, which
            // are removed here; unique keys starting with GP_ stay on the player.
            foreach (string key in PowerAdminRules.Reset(player.m_customData,
                    BossDiscovery.Links(), player.GetUniqueKeys()))
                player.RemoveUniqueKey(key);
            PassivePowers.Refresh();
            return true;
        } catch (Exception) {
            return false;
        }
    }
}

public static class PowerAdminRules {

    /// <summary>
    /// Keeps only links that have a key and a power name beginning with GP_, optionally filtered to
    /// one prefab; null input gives an empty list.
    /// </summary>
    private static List<BossLink> Known(IEnumerable<BossLink> links, string prefab = null) {
        var result = new List<BossLink>();
        if (links != null) foreach (var link in links) {
            if (link == null || string.IsNullOrEmpty(link.Key) ||
                string.IsNullOrEmpty(link.Power) || !link.Power.StartsWith("GP_", StringComparison.Ordinal))
                continue;
            if (prefab == null || link.Prefab == prefab) result.Add(link);
        }
        return result;
    }

    public static bool AllGranted(IEnumerable<BossLink> links, IEnumerable<string> keys) {
        var wanted = Known(links);
        var owned = new HashSet<string>(keys ?? new string[0], StringComparer.Ordinal);
        // With no known links this reports false, so an empty discovery never counts as fully
        // granted.
        if (wanted.Count == 0) return false;
        foreach (var link in wanted)
            if (!owned.Contains(PassivePowerRules.FightKey(link.Key))) return false;
        return true;
    }

    public static List<string> Give(IDictionary<string, string> data, IEnumerable<BossLink> links,
            IEnumerable<string> keys, string prefab = null) {
        var wanted = Known(links);
        var unlocked = PassivePowerRules.Unlocked(wanted, keys);
        var result = new HashSet<string>(StringComparer.Ordinal);
        // A null dictionary grants nothing and returns an empty list, even when links exist.
        if (data == null) return new List<string>();
        foreach (var link in Known(wanted, prefab)) {
            result.Add(PassivePowerRules.FightKey(link.Key));
            // Only a power that is not unlocked and has no counter yet gets a "0" kill entry;
            // existing counts are never overwritten.
            if (!unlocked.Contains(link.Power) && !data.ContainsKey(PowerMasteryRules.KillPrefix + link.Power))
                data[PowerMasteryRules.KillPrefix + link.Power] = "0";
        }
        return new List<string>(result);
    }

    public static List<string> Fresh(IDictionary<string, string> data, IEnumerable<string> keys) {
        var result = new List<string>();
        if (keys != null) foreach (string key in keys) {
            if (key.StartsWith("MW_Fought_", StringComparison.Ordinal) ||
                key.StartsWith("GP_", StringComparison.Ordinal))
                result.Add(key);
        }
        // Iterates a copy of the keys, because removing entries while enumerating the dictionary
        // itself would throw.
        if (data != null) foreach (string key in new List<string>(data.Keys)) {
            if (key.StartsWith("mw.ski.", StringComparison.Ordinal)) data.Remove(key);
        }
        return result;
    }

    public static string DieLine(float before, float afterHit, float final, string state) {
        Func<float, string> number = (v) => v.ToString("0.#",
            System.Globalization.CultureInfo.InvariantCulture);
        // forced is true when the hit left health above zero but the final value is at or below
        // zero; for example, afterHit 12.34 and final 0 print "hit=12.3 forced=True dead=True".
        bool forced = afterHit > 0f && final <= 0f;
        return "die hp=" + number(before) + " hit=" + number(afterHit)
            + " forced=" + forced + " dead=" + (final <= 0f) + " state=" + state;
    }

    public static List<string> Reset(IDictionary<string, string> data, IEnumerable<BossLink> links,
            IEnumerable<string> keys) {
        var result = new List<string>();
        var powers = new HashSet<string>(StringComparer.Ordinal);
        // The set starts with every known power, then adds the GP_ keys the player holds and any
        // power that already has a kill counter, so each one ends with a fresh "0".
        foreach (var link in Known(links)) powers.Add(link.Power);
        if (keys != null) foreach (string key in keys) {
            if (key.StartsWith("MW_Fought_", StringComparison.Ordinal)) result.Add(key);
            if (key.StartsWith("GP_", StringComparison.Ordinal)) powers.Add(key);
        }
        if (data == null) return result;
        foreach (string key in new List<string>(data.Keys)) {
            // The counter is read before the same key is removed below, so a power known only from
            // custom data is still reset.
            if (key.StartsWith(PowerMasteryRules.KillPrefix, StringComparison.Ordinal))
                powers.Add(key.Substring(PowerMasteryRules.KillPrefix.Length));
            if (key.StartsWith("mw.ski.", StringComparison.Ordinal)) data.Remove(key);
        }
        foreach (string power in powers) data[PowerMasteryRules.KillPrefix + power] = "0";
        return result;
    }
}
}
