/*
 * Tracks, per skill, the highest whole level the local player has reached, and speeds up skill
 * gains while a skill sits below that mark. Harmony patches on the game's skill methods drive all
 * of it. A prefix on RaiseSkill scales the gain factor. Postfixes on raise, cheat raise, reset and
 * clear update the in-memory Best table and write it back as text into the player's custom data
 * under CatchUpRules.Key. Ensure loads Best lazily, and Take loads it at once when the local
 * player changes, both from saved text merged with current levels. CatchUpRules holds the
 * arithmetic and the text format, so the patches only fetch and store.
 */
using BepInEx;
using CyriBex.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Skills
{
    /// <summary>A skill that has fallen below the highest whole level it ever reached builds
    /// faster until it is back there. Only the local player's skills are tracked.</summary>
    internal static class CatchUp
    {
        /// <summary>
        /// Null before Init and after the teardown callback runs, so each reader checks for null
        /// and treats it as off.
        /// </summary>
        private static Setting<bool> _on;
        /// <summary>
        /// Maps a skill type's enum name to the highest whole level recorded for it; the ordinal
        /// comparer matches the ordinal sort Format uses when writing.
        /// </summary>
        private static readonly Dictionary<string, int> Best = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Stays false until Take sees a non-null player, so Ensure retries on each patch call
        /// until a local player exists.
        /// </summary>
        private static bool _loaded;

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("catch_up", "Catch up", true);
            var harmony = new Harmony("miteren.cyribex.skills.catchup");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "skills catch up");
            // The teardown callback empties Best, marks it unloaded, forgets the setting and
            // removes the patches made through this Harmony instance.
            Ledger.Add("skills catch up", () =>
            {
                Best.Clear();
                _loaded = false;
                _on = null;
                harmony.UnpatchSelf();
            });
        }

        /// <summary>
        /// Returns "catchup on" or "catchup off", followed by the formatted bests when there are
        /// any, e.g. "catchup on name=12;other=5"; it tries to load Best first.
        /// </summary>
        internal static string Describe()
        {
            Ensure();
            string on = _on != null && _on.Value ? "on" : "off";
            string best = CatchUpRules.Format(Best);
            return best.Length == 0 ? "catchup " + on : "catchup " + on + " " + best;
        }

        /// <summary>
        /// Loads once per player: after a Take with a player it returns at once, and with no local
        /// player it leaves Best untouched.
        /// </summary>
        private static void Ensure()
        {
            if (_loaded) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Take(player);
        }

        /// <summary>
        /// Rebuilds Best for the given player by clearing it, reading the saved text, then raising
        /// each entry to the player's current whole level, so levels already held count as bests. A
        /// null player clears Best and leaves _loaded false; a player without custom data is marked
        /// loaded with an empty Best.
        /// </summary>
        internal static void Take(Player player)
        {
            Best.Clear();
            _loaded = player != null;
            if (player == null || player.m_customData == null) return;
            string text;
            // text stays null when the key is absent, and Parse then adds nothing.
            player.m_customData.TryGetValue(CatchUpRules.Key, out text);
            CatchUpRules.Parse(text, Best);
            global::Skills skills = player.GetSkills();
            List<global::Skills.Skill> list = skills == null ? null : skills.GetSkillList();
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    global::Skills.Skill skill = list[i];
                    if (skill != null && skill.m_info != null && skill.m_info.m_skill != global::Skills.SkillType.None)
                        Note(skill.m_info.m_skill.ToString(), skill.m_level);
                }
            }
            // Passing the text just read lets Store skip an unchanged write; a missing key
            // compares as empty, so a non-empty Best is written then.
            Store(player, text ?? "");
        }

        /// <summary>
        /// Merges one observed level through CatchUpRules.Note and touches the dictionary only when
        /// the best rises. Example: had 12, level 13.4 gives 13 and is stored; level 12.9 gives 12
        /// and nothing changes.
        /// </summary>
        private static void Note(string name, float level)
        {
            if (string.IsNullOrEmpty(name)) return;
            int had;
            Best.TryGetValue(name, out had);
            int now = CatchUpRules.Note(had, level);
            if (now == had) return;
            Best[name] = now;
        }

        /// <summary>
        /// An empty Best removes the key instead of storing empty text, and text identical to
        /// previous is not rewritten.
        /// </summary>
        private static void Store(Player player, string previous)
        {
            if (player == null || player.m_customData == null) return;
            string text = CatchUpRules.Format(Best);
            if (text.Length == 0)
            {
                player.m_customData.Remove(CatchUpRules.Key);
                return;
            }
            if (text == previous) return;
            player.m_customData[CatchUpRules.Key] = text;
        }

        /// <summary>
        /// Compares against whatever text the player's data holds now, so a write happens only when
        /// Best's formatted text differs from it.
        /// </summary>
        private static void Save()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.m_customData == null) return;
            string previous;
            player.m_customData.TryGetValue(CatchUpRules.Key, out previous);
            Store(player, previous ?? "");
        }

        /// <summary>
        /// Matches the local player's Skills object by reference, so skill calls on other
        /// characters are ignored.
        /// </summary>
        private static bool Local(global::Skills skills)
        {
            Player player = Player.m_localPlayer;
            return player != null && skills != null && ReferenceEquals(skills, player.GetSkills());
        }

        /// <summary>
        /// Linear search for the current level; a skill not in the list reads as 0, which Factor
        /// treats as below any positive best.
        /// </summary>
        private static float Level(global::Skills skills, global::Skills.SkillType type)
        {
            List<global::Skills.Skill> list = skills.GetSkillList();
            for (int i = 0; i < list.Count; i++)
            {
                global::Skills.Skill skill = list[i];
                if (skill != null && skill.m_info != null && skill.m_info.m_skill == type) return skill.m_level;
            }
            return 0f;
        }

        private static class Patches
        {
            /// <summary>
            /// Runs before the game applies a gain and multiplies its factor in place, using the
            /// level before this gain. Example with catch up on: level 18.5 and best 20 doubles the
            /// factor; level 20.0 leaves it alone.
            /// </summary>
            [HarmonyPatch(typeof(global::Skills), nameof(global::Skills.RaiseSkill))]
            [HarmonyPrefix]
            private static void BeforeRaise(global::Skills __instance, global::Skills.SkillType skillType, ref float factor)
            {
                if (!Local(__instance) || skillType == global::Skills.SkillType.None) return;
                Ensure();
                int best;
                Best.TryGetValue(skillType.ToString(), out best);
                factor *= CatchUpRules.Factor(_on != null && _on.Value, Level(__instance, skillType), best);
            }

            /// <summary>
            /// After the gain lands, reads the new level, lifts the best if a new whole level was
            /// crossed, and saves; Save writes only if the text changed, so most raises leave the
            /// data untouched.
            /// </summary>
            [HarmonyPatch(typeof(global::Skills), nameof(global::Skills.RaiseSkill))]
            [HarmonyPostfix]
            private static void AfterRaise(global::Skills __instance, global::Skills.SkillType skillType)
            {
                if (!Local(__instance) || skillType == global::Skills.SkillType.None) return;
                Ensure();
                Note(skillType.ToString(), Level(__instance, skillType));
                Save();
            }

            /// <summary>
            /// Every listed skill is re-noted here, not just one, and a single Save follows.
            /// </summary>
            [HarmonyPatch(typeof(global::Skills), nameof(global::Skills.CheatRaiseSkill))]
            [HarmonyPostfix]
            private static void AfterCheat(global::Skills __instance)
            {
                if (!Local(__instance)) return;
                Ensure();
                List<global::Skills.Skill> list = __instance.GetSkillList();
                for (int i = 0; i < list.Count; i++)
                {
                    global::Skills.Skill skill = list[i];
                    if (skill != null && skill.m_info != null && skill.m_info.m_skill != global::Skills.SkillType.None)
                        Note(skill.m_info.m_skill.ToString(), skill.m_level);
                }
                Save();
            }

            /// <summary>
            /// Resetting a skill forgets its best, so it will not catch up to its level from before
            /// the reset; with no best to drop, nothing is saved.
            /// </summary>
            [HarmonyPatch(typeof(global::Skills), nameof(global::Skills.ResetSkill))]
            [HarmonyPostfix]
            private static void AfterReset(global::Skills __instance, global::Skills.SkillType skillType)
            {
                if (!Local(__instance)) return;
                Ensure();
                if (!Best.Remove(skillType.ToString())) return;
                Save();
            }

            /// <summary>
            /// Clearing all skills drops every best. If Best is already empty and no saved key
            /// exists there is nothing to do; otherwise Save removes the key, because an empty Best
            /// formats to empty text.
            /// </summary>
            [HarmonyPatch(typeof(global::Skills), nameof(global::Skills.Clear))]
            [HarmonyPostfix]
            private static void AfterClear(global::Skills __instance)
            {
                if (!Local(__instance)) return;
                Ensure();
                Dictionary<string, string> data = Player.m_localPlayer == null ? null : Player.m_localPlayer.m_customData;
                if (Best.Count == 0 && (data == null || !data.ContainsKey(CatchUpRules.Key))) return;
                Best.Clear();
                Save();
            }

            /// <summary>
            /// A new local player brings different custom data, so Best is rebuilt from it at once
            /// instead of waiting for Ensure.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
            [HarmonyPostfix]
            private static void PlayerChanged()
            {
                Take(Player.m_localPlayer);
            }
        }
    }

    /// <summary>The rules of catch up, kept free of the game so a test can check them.
    ///  A skill building below its own best builds twice as fast; a build at or above its best
    ///  earns the game's own rate.
    ///  The best is kept per skill as the highest whole level that skill has reached, so falling
    ///  behind never lowers what a skill has earned; a fraction under a new best is not a new
    ///  best, and a save never drops below the best it has read.</summary>
    public static class CatchUpRules
    {
        /// <summary>How much a build is sped up by while a skill is below its best.</summary>
        public const float Rate = 2f;
        /// <summary>The highest whole level a skill can reach, which keeps a saved best bounded.</summary>
        public const int MaxLevel = 100;
        /// <summary>
        /// The custom-data key under which Format's text is stored and from which Take reads it.
        /// </summary>
        public const string Key = "mw.ski.best";

        /// <summary>How much a build is multiplied by, given what has been built now and what it
        ///  has ever reached: two times below its best, and exactly the game's own rate when on
        ///  is off, the build has nothing to reach, or it is at or above.</summary>
        public static float Factor(bool on, float level, int best)
        {
            // Off, no best yet, or a NaN level leaves the gain as the game set it. Example: on,
            // level 7.9, best 8 gives 2; level 8.0, best 8 gives 1.
            if (!on || best <= 0 || float.IsNaN(level)) return 1f;
            return level >= best ? 1f : Rate;
        }

        /// <summary>The best that has now been reached: never lower than had, and only ever the
        ///  whole level itself, so a fraction under a new best builds nothing.</summary>
        public static int Note(int best, float level)
        {
            // A negative incoming best is treated as none.
            if (best < 0) best = 0;
            // Levels under 1 never set a best, the same floor Parse applies to saved levels.
            if (float.IsNaN(level) || level < 1f) return best;
            // Example: best 15, level 15.99 floors to 15 and 15 is kept; level 16.0 gives 16;
            // anything floored above 100 gives 100.
            int whole = (int)Math.Floor(level);
            if (whole > MaxLevel) whole = MaxLevel;
            return whole <= best ? best : whole;
        }

        /// <summary>name=level pairs, names sorted ordinally so the same bests always read back
        ///  as the same text; nothing at all for no bests.</summary>
        public static string Format(IDictionary<string, int> best)
        {
            // Empty text here makes Store remove the key.
            if (best == null || best.Count == 0) return "";
            var names = new List<string>(best.Count);
            foreach (KeyValuePair<string, int> row in best)
            {
                // Rows with an empty name or a level of zero or less are left out of the text.
                if (!string.IsNullOrEmpty(row.Key) && row.Value > 0) names.Add(row.Key);
            }
            names.Sort(StringComparer.Ordinal);
            var parts = new List<string>(names.Count);
            foreach (string name in names)
                parts.Add(name + "=" + best[name].ToString(CultureInfo.InvariantCulture));
            // Example: {B: 5, A: 12} gives "A=12;B=5".
            return string.Join(";", parts);
        }

        /// <summary>Read name=level pairs into a dictionary, keeping the highest per name and
        ///  leaving out anything that is not a pair, not a name, or not a whole level, so a save
        ///  that holds something else reads as nothing rather than as a level.</summary>
        public static void Parse(string text, IDictionary<string, int> into)
        {
            // A null or empty text leaves into as it was.
            if (into == null || string.IsNullOrEmpty(text)) return;
            string[] rows = text.Split(';');
            for (int i = 0; i < rows.Length; i++)
            {
                int equals = rows[i].IndexOf('=');
                int level;
                // A row needs a non-empty name before its first '=' and a whole number of at least
                // 1 after it, so "=5", "x", "x=0", "x=-3" and "x=5=6" are all skipped.
                if (equals <= 0 || !int.TryParse(rows[i].Substring(equals + 1),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out level) || level < 1) continue;
                if (level > MaxLevel) level = MaxLevel;
                string name = rows[i].Substring(0, equals);
                int had;
                // Duplicates and entries already in into keep the larger value. Example: "A=3;A=9"
                // reads as A=9.
                if (!into.TryGetValue(name, out had) || level > had) into[name] = level;
            }
        }
    }
}
