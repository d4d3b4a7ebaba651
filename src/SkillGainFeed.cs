/*
 * Shows a HUD row when the local player's skill rises. A first-priority prefix on RaiseSkill saves
 * level and accumulator into one static slot, and a last-priority postfix takes that slot, works
 * out the gain, sums it per skill over a 4.5-second unscaled window and shows the total with the
 * level percentage. The snapshot and the postfix must be for the same skill type, or the row is
 * dropped. Teardown clears the slot and the totals, drops the setting and unpatches.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Skills
{
    internal static class SkillGainFeed
    {
        /// <summary>
        /// Null after teardown, which makes After return early.
        /// </summary>
        private static Setting<bool> _on;
        private static readonly SkillGainBook Book = new SkillGainBook();
        private struct Snap { public bool Local; public global::Skills.SkillType Type; public float Level, Acc; }
        /// <summary>
        /// Single snapshot shared by the prefix and postfix; After clears it, so an old snapshot
        /// never matches a later raise.
        /// </summary>
        private static Snap _before;

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("show_skill_gains", "Show skill gains", true, SettingPolicy.LocalOnly, false);
            Harmony harmony = new Harmony("miteren.cyribex.skills.skillgain");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "skills skill gains");
            Ledger.Add("skills skill gains", () => { Reset(); _on = null; harmony.UnpatchSelf(); });
        }
        internal static void Reset()
        {
            _before = default(Snap);
            Book.Clear();
        }
        /// <summary>
        /// Resets first, so a non-local or None raise leaves Local false; a skill not yet in the
        /// list keeps Local true with level and accumulator at 0.
        /// </summary>
        internal static void Before(global::Skills skills, global::Skills.SkillType type)
        {
            _before = default(Snap);
            if (!IsLocal(skills) || type == global::Skills.SkillType.None) return;
            _before.Local = true;
            _before.Type = type;
            global::Skills.Skill skill = Find(skills, type);
            if (skill == null) return;
            _before.Level = skill.m_level;
            _before.Acc = skill.m_accumulator;
        }
        internal static void After(global::Skills skills, global::Skills.SkillType type)
        {
            Snap before = _before;
            _before = default(Snap);
            // Failures go through WarnOnce under one key rather than being thrown into the raise.
            try
            {
                // The snapshot must match this type, and the setting must be on.
                if (!before.Local || before.Type != type || _on == null || !_on.Value || !IsLocal(skills)) return;
                global::Skills.Skill skill = Find(skills, type);
                if (skill == null) return;
                // Only a level rise shows a row; progress in the accumulator alone returns here.
                if (!SkillGainRules.Notifies(before.Level, skill.m_level)) return;
                float gain = SkillGainRules.Gain(before.Level, before.Acc, skill.m_level, skill.m_accumulator);
                if (gain <= 0) return;
                string id = type.ToString();
                // Quick raises of one skill are merged: the total restarts after 4.5 unscaled
                // seconds without a raise.
                float total = Book.Add(id, gain, Time.unscaledTime, 4.5f);
                // A total that would print as "0" shows nothing.
                if (SkillGainRules.Amount(total) == "0") return;
                float percent = skill.m_level >= 100f ? 100f : skill.GetLevelPercentage() * 100f;
                Sprite icon = skill.m_info == null ? null : skill.m_info.m_icon;
                // The key is "skill:" plus the type name, the same for every raise of that skill.
                HudPickup.Show("skill:" + id, SkillGainRules.Line(Name(id), total, percent), 0, null, icon);
            }
            catch (Exception e) { MwLog.WarnOnce("skills.gain", "skill gain row failed: " + e.Message); }
        }
        private static bool IsLocal(global::Skills skills)
        {
            Player player = Player.m_localPlayer;
            return player != null && skills != null && ReferenceEquals(skills, player.GetSkills());
        }
        /// <summary>
        /// Linear search by the info's skill type; returns null when the skill is absent.
        /// </summary>
        private static global::Skills.Skill Find(global::Skills skills, global::Skills.SkillType type)
        {
            var list = skills.GetSkillList();
            for (int i = 0; i < list.Count; i++)
            {
                global::Skills.Skill skill = list[i];
                if (skill != null && skill.m_info != null && skill.m_info.m_skill == type) return skill;
            }
            return null;
        }
        private static string Name(string id)
        {
            // Falls back to the type name when localization is missing or returns empty; for
            // example, Run looks up "$skill_run".
            if (Localization.instance == null) return id;
            string text = Localization.instance.Localize("$skill_" + id.ToLowerInvariant());
            return string.IsNullOrEmpty(text) ? id : text;
        }
        private static class Patches
        {
            [HarmonyPatch(typeof(global::Skills), "RaiseSkill"), HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void BeforeRaise(global::Skills __instance, global::Skills.SkillType skillType)
            {
                Before(__instance, skillType);
            }
            [HarmonyPatch(typeof(global::Skills), "RaiseSkill"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void AfterRaise(global::Skills __instance, global::Skills.SkillType skillType)
            {
                After(__instance, skillType);
            }
        }
    }
}
