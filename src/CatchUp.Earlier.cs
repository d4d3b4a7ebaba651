using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Skills
{
    /// <summary>Skill catch-up. While a skill is below the best level it has ever reached,
    /// its gains are multiplied - no penalty, no loss, and skill caps are untouched.</summary>
    internal static class CatchUp
    {
        /// <summary>
        /// The callback given to Ledger.Add empties the records and drops the setting, so gains
        /// fall back to a factor of 1 and Describe reports "off" until Init runs again.
        /// </summary>
        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("catch_up", "Catch up", true, SettingPolicy.ServerLocked);
            var harmony = new Harmony("miteren.cyribex.skills.catchup");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "skills catch up");
            Ledger.Add("skills catch up", () => { Best.Clear(); _loaded = false; _on = null; harmony.UnpatchSelf(); });
        }

        internal static string Describe()
        {
            Ensure();
            var on = _on != null && _on.Value ? "on" : "off";
            var best = CatchUpRules.Format(Best);
            // With the toggle on and records Axes=20 and Run=15, this gives "catchup on
            // Axes=20;Run=15"; with no records it gives only "catchup on".
            return best.Length == 0 ? "catchup " + on : "catchup " + on + " " + best;
        }

        private static Setting<bool> _on;

        private static readonly Dictionary<string, int> Best =
            new Dictionary<string, int>(StringComparer.Ordinal);

        private static bool _loaded;

        /// <summary>Raises consult the ledger, which is a customData dictionary - reading it
        /// every tick would be wasteful, so it is parsed once per local player.</summary>
        private static void Ensure()
        {
            if (_loaded) return;
            var player = Player.m_localPlayer;
            // With no local player the records stay unloaded, and the next call tries again.
            if (player == null) return;
            Take(player);
        }

        /// <summary>Reload from the character's ledger. Called when the local player changes.</summary>
        internal static void Take(Player player)
        {
            Best.Clear();
            // A player without customData still counts as loaded, so Ensure does not retry on
            // every raise. Take(null) leaves Best empty and unloaded.
            _loaded = player != null;
            if (player == null || player.m_customData == null) return;

            string text;
            player.m_customData.TryGetValue(CatchUpRules.Key, out text);
            // A missing key leaves text null and Parse adds nothing. Stored values seed the
            // records before live levels are noted.
            CatchUpRules.Parse(text, Best);

            // Backfill from levels already earned, so turning catch-up on does not start
            // every character at zero. Ledger only ever rises.
            var skills = player.GetSkills();
            var all = skills == null ? null : skills.GetSkillList();
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    var skill = all[i];
                    if (skill == null || skill.m_info == null || skill.m_info.m_skill == global::Skills.SkillType.None) continue;
                    Note(skill.m_info.m_skill.ToString(), skill.m_level);
                }
            }
            // Compared against the text just read, so a ledger the backfill left unchanged is not
            // written again.
            Store(player, text ?? "");
        }

        /// <summary>Raise the record for one skill.</summary>
        private static void Note(string name, float level)
        {
            if (string.IsNullOrEmpty(name)) return;
            int known;
            Best.TryGetValue(name, out known);
            int next = CatchUpRules.Note(known, level);
            // CatchUpRules.Note never returns less than known, so an equal result means there is
            // nothing to record.
            if (next == known) return;
            Best[name] = next;
        }

        private static void Store(Player player, string previous)
        {
            if (player == null || player.m_customData == null) return;
            string text = CatchUpRules.Format(Best);
            // An empty ledger removes the key rather than storing an empty string.
            if (text.Length == 0) { player.m_customData.Remove(CatchUpRules.Key); return; }
            if (text == previous) return;
            player.m_customData[CatchUpRules.Key] = text;
        }

        private static void Save()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.m_customData == null) return;
            string current;
            player.m_customData.TryGetValue(CatchUpRules.Key, out current);
            Store(player, current ?? "");
        }

        /// <summary>Only the local player's ledger is ours to touch.</summary>
        private static bool Local(global::Skills skills)
        {
            var player = Player.m_localPlayer;
            return player != null && skills != null && skills == player.GetSkills();
        }

        private static float Level(global::Skills skills, global::Skills.SkillType type)
        {
            var list = skills.GetSkillList();
            for (int i = 0; i < list.Count; i++)
            {
                var skill = list[i];
                if (skill != null && skill.m_info != null && skill.m_info.m_skill == type)
                    return skill.m_level;
            }
            // A skill not yet in the list reads as level 0.
            return 0f;
        }

        private static class Patches
        {
            /// <summary>Scales the gain factor only; the stored level is untouched.</summary>
            [HarmonyPatch(typeof(global::Skills), "RaiseSkill")]
            [HarmonyPrefix]
            private static void BeforeRaise(global::Skills __instance, global::Skills.SkillType skillType, ref float factor)
            {
                // Skills belonging to any other character are never scaled or recorded.
                if (!Local(__instance) || skillType == global::Skills.SkillType.None) return;
                Ensure();
                int best;
                Best.TryGetValue(skillType.ToString(), out best);
                // The prefix runs before vanilla applies the gain, so Level is the level before
                // this raise. An unset setting counts as off.
                factor *= CatchUpRules.Factor(_on != null && _on.Value, Level(__instance, skillType), best);
            }

            /// <summary>Records the level reached after the raise.</summary>
            [HarmonyPatch(typeof(global::Skills), "RaiseSkill")]
            [HarmonyPostfix]
            private static void AfterRaise(global::Skills __instance, global::Skills.SkillType skillType)
            {
                if (!Local(__instance) || skillType == global::Skills.SkillType.None) return;
                Ensure();
                Note(skillType.ToString(), Level(__instance, skillType));
                // Store compares with the stored text, so a raise that sets no new best writes
                // nothing.
                Save();
            }

            /// <summary>Debug raise path from the console.</summary>
            [HarmonyPatch(typeof(global::Skills), "CheatRaiseSkill")]
            [HarmonyPostfix]
            private static void AfterCheat(global::Skills __instance)
            {
                if (!Local(__instance)) return;
                Ensure();
                // A console raise can change any skill, so every skill is noted again.
                var all = __instance.GetSkillList();
                for (int i = 0; i < all.Count; i++)
                {
                    var skill = all[i];
                    if (skill != null && skill.m_info != null && skill.m_info.m_skill != global::Skills.SkillType.None)
                        Note(skill.m_info.m_skill.ToString(), skill.m_level);
                }
                Save();
            }

            /// <summary>A per-skill reset drops that skill's record.</summary>
            [HarmonyPatch(typeof(global::Skills), "ResetSkill")]
            [HarmonyPostfix]
            private static void AfterReset(global::Skills __instance, global::Skills.SkillType skillType)
            {
                if (!Local(__instance)) return;
                Ensure();
                // Only a removed record triggers a save. The record starts again from the level
                // reached on the next raise.
                if (Best.Remove(skillType.ToString())) Save();
            }

            [HarmonyPatch(typeof(global::Skills), "Clear")]
            [HarmonyPostfix]
            private static void AfterClear(global::Skills __instance)
            {
                if (!Local(__instance)) return;
                Ensure();
                var data = Player.m_localPlayer == null ? null : Player.m_localPlayer.m_customData;
                // Nothing held and nothing stored means there is nothing to write. Otherwise, Save
                // with an empty Best removes the key.
                if (Best.Count == 0 && (data == null || !data.ContainsKey(CatchUpRules.Key))) return;
                Best.Clear();
                Save();
            }

            /// <summary>Reload the ledger for the new local player.</summary>
            [HarmonyPatch(typeof(Player), "SetLocalPlayer")]
            [HarmonyPostfix]
            private static void PlayerChanged() { Take(Player.m_localPlayer); }
        }
    }

    /// <summary>Pure arithmetic for skill catch-up, kept free of Unity so it is testable.</summary>
    public static class CatchUpRules
    {
        /// <summary>Gain multiplier while a skill is below the best level it has reached. Chosen
        /// to roughly halve the time to re-reach an old peak without turning it into a cliff.</summary>
        public const float Rate = 2f;

        /// <summary>Vanilla skills cap at 100; the ledger never stores more.</summary>
        public const int MaxLevel = 100;

        /// <summary>Save-file key for the ledger. "Best" is ambiguous next to other Skills keys.</summary>
        public const string Key = "mw.ski.best";

        /// <summary>Rate while below the best ever reached, otherwise 1. Exactly at the best counts
        /// as not below.</summary>
        public static float Factor(bool on, float level, int best)
        {
            // A best of 0 or less means no record. Level 12.4 with best 20 gives 2; level 20 with
            // best 20 gives 1.
            if (!on || best <= 0 || float.IsNaN(level)) return 1f;
            return level < best ? Rate : 1f;
        }

        /// <summary>Record a level against the ledger. The ledger only ever rises and never exceeds
        /// 100; NaN and levels below 1 change nothing, so a corrupt write cannot poison it.</summary>
        public static int Note(int best, float level)
        {
            if (best < 0) best = 0;
            // Note(40, 37.9) gives 40; Note(30, 37.9) gives 37; Note(0, 150) gives 100; Note(5,
            // 0.5) gives 5.
            if (float.IsNaN(level) || level < 1f) return best;
            int floored = (int)Math.Floor(level);
            if (floored > MaxLevel) floored = MaxLevel;
            return floored > best ? floored : best;
        }

        /// <summary>Serialize, name-sorted so repeated saves are byte-identical.</summary>
        public static string Format(IDictionary<string, int> best)
        {
            if (best == null || best.Count == 0) return "";
            var names = new List<string>(best.Count);
            foreach (var pair in best)
                if (!string.IsNullOrEmpty(pair.Key) && pair.Value > 0) names.Add(pair.Key);
            names.Sort(StringComparer.Ordinal);
            var items = new List<string>(names.Count);
            foreach (var name in names)
                items.Add(name + "=" + best[name].ToString(CultureInfo.InvariantCulture));
            return string.Join(";", items);
        }

        /// <summary>Merge a ledger string into the dictionary, keeping the higher of the two.
        /// Malformed entries are skipped rather than failing the whole string.</summary>
        public static void Parse(string text, IDictionary<string, int> into)
        {
            if (into == null || string.IsNullOrEmpty(text)) return;
            var items = text.Split(';');
            for (int i = 0; i < items.Length; i++)
            {
                int eq = items[i].IndexOf('=');
                int value;
                // eq <= 0 rejects an item with no '=' or with an empty name.
                // "Run=15;Swim=x;=3;Axes=140" adds Run=15 and Axes=100.
                if (eq <= 0 || !int.TryParse(items[i].Substring(eq + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 1) continue;
                if (value > MaxLevel) value = MaxLevel;
                var name = items[i].Substring(0, eq);
                int known;
                // When a name repeats, the higher value wins, whichever comes first.
                if (!into.TryGetValue(name, out known) || value > known) into[name] = value;
            }
        }
    }
}
