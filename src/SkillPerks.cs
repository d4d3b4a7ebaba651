/*
 * Trains four custom skills from local-player actions and feeds their milestone bonuses into
 * native game calculations through Harmony patches. Init applies the patches and registers a
 * teardown that clears the sailing timer and unpatches. Training hooks for steering, picking,
 * petting and blocking call Raise. Effect hooks for sail force and skill factor, and CostShare for
 * stamina costs, read the local player's level through Level and Bonus. Custom levels and
 * accumulators are copied into the player's custom data before each native save and restored after
 * load when the native skill table lacks them, and reset or clear removes those copies so they are
 * not restored again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Skills;

/// Four custom skills that train from their namesake actions, improve at
/// the native 25/50/75/100 milestones by +2.5 effective points each, and
/// only ever supply the donor skill effect below the native cap.
internal static class SkillPerks
{
    /// <summary>
    /// Ship the sailing timer belongs to; steering a different ship restarts the count.
    /// </summary>
    private static Ship _ship;
    /// <summary>
    /// Seconds of qualifying steering gathered toward the next Sailing raise; it is set back to 0
    /// each time it reaches 10.
    /// </summary>
    private static float _sailingTime;

    /// <summary>
    /// Custom-data key holding the UTC tick count after which petting may train Husbandry again.
    /// </summary>
    private const string PetKey = "mw.skills.pet.next";

    internal static void Init()
    {
        var harmony = new Harmony("miteren.cyribex.skills.perks");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "skill perks");
        SkillPerksPage.Init();
        // The teardown clears the shared sailing state and removes the patches applied under this
        // Harmony id.
        Ledger.Add("skill perks", delegate
        {
            _ship = null;
            _sailingTime = 0;
            harmony.UnpatchSelf();
        });
    }

    /// <summary>
    /// Display name for a custom skill id, translated through Lang with an English fallback; any
    /// other id comes back as its decimal number.
    /// </summary>
    internal static string Name(int id)
    {
        switch (id)
        {
            case SkillPerkRules.Sailing: return Lang.T("skills.sailing", "Sailing");
            case SkillPerkRules.Foraging: return Lang.T("skills.foraging", "Foraging");
            case SkillPerkRules.Husbandry: return Lang.T("skills.husbandry", "Husbandry");
            case SkillPerkRules.Defense: return Lang.T("skills.defense", "Defense");
            default: return id.ToString();
        }
    }

    /// <summary>
    /// True only for the local player's Skills instance, so other skill sets never get the custom
    /// bonuses or save-key edits.
    /// </summary>
    private static bool Local(global::Skills skills)
    {
        return Player.m_localPlayer != null && skills == Player.m_localPlayer.GetSkills();
    }

    /// Reading a missing dictionary entry would create level 0 as a side
    /// effect and force a network save for unused skills and clients.
    private static float Level(global::Skills skills, int id)
    {
        return skills.m_skillData.TryGetValue((global::Skills.SkillType)id, out global::Skills.Skill skill)
            ? skill.m_level
            : 0;
    }

    /// <summary>
    /// Milestone bonus for a custom skill at the local player's current level, or 0 when there is
    /// no local player.
    /// </summary>
    private static float Bonus(int id)
    {
        return Player.m_localPlayer == null
            ? 0
            : SkillPerkRules.Bonus(Level(Player.m_localPlayer.GetSkills(), id));
    }

    /// <summary>
    /// Stamina cost share per stat: blocking draws on Defense, sneaking on Foraging, and every
    /// other stat gets 0.
    /// </summary>
    internal static float CostShare(Stat stat)
    {
        return stat == Stat.Block ? Bonus(SkillPerkRules.Defense) :
            stat == Stat.Sneak ? Bonus(SkillPerkRules.Foraging) : 0;
    }

    /// <summary>
    /// Trains the local player by the given amount, 1 by default; does nothing when there is no
    /// local player.
    /// </summary>
    private static void Raise(int id, float amount = 1)
    {
        Player.m_localPlayer?.RaiseSkill((global::Skills.SkillType)id, amount);
    }

    /// <summary>
    /// True when the local player is the current user of the ship's controls; a ship without
    /// controls never counts.
    /// </summary>
    private static bool Helm(Ship ship)
    {
        return Player.m_localPlayer != null && ship.m_shipControlls != null &&
            ship.m_shipControlls.GetUser() == Player.m_localPlayer.GetPlayerID();
    }

    /// RaiseSkill marks player data dirty but ordinary fractional training
    /// may not hit a persistence trigger before exit. Saving syncs custom
    /// accumulator and level data with the rest of the native snapshot.
    private static void Store(Player player)
    {
        global::Skills skills = player.GetSkills();
        if (skills == null) return;
        // Only entries already in the skill table are written, so an untrained custom skill leaves
        // any older saved copy as it is.
        for (int skill = SkillPerkRules.Sailing; skill <= SkillPerkRules.Defense; skill++)
        {
            if (skills.m_skillData.TryGetValue((global::Skills.SkillType)skill, out global::Skills.Skill data))
                player.m_customData[SkillPerkRules.SaveKey(skill)] =
                    SkillPerkRules.Save(data.m_level, data.m_accumulator);
        }
    }

    private static class Patches
    {
        /// <summary>
        /// Runs before the native save so the custom copies are already up to date when it runs.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Save)), HarmonyPrefix]
        private static void Saving(Player __instance) { SkillPerks.Store(__instance); }

        [HarmonyPatch(typeof(Player), nameof(Player.Load)), HarmonyPostfix]
        private static void Loaded(Player __instance)
        {
            global::Skills skills = __instance.GetSkills();
            // Vanilla Load reads skills only when its own m_skillData is
            // non-empty and clears it otherwise; empty key sets must still
            // restore custom skills or a fresh game would lose their floor.
            for (int id = SkillPerkRules.Sailing; id <= SkillPerkRules.Defense; id++)
            {
                var skill = (global::Skills.SkillType)id;
                // An entry loaded by the native code wins; the saved copy only fills a missing
                // one, and GetSkill creates that entry before its fields are set.
                if (!skills.m_skillData.ContainsKey(skill) &&
                    __instance.m_customData.TryGetValue(SkillPerkRules.SaveKey(id), out string data) &&
                    SkillPerkRules.Read(data, out float level, out float accumulator))
                {
                    global::Skills.Skill entry = skills.GetSkill(skill);
                    entry.m_level = level;
                    entry.m_accumulator = accumulator;
                }
            }
            // Catch-up runs only for the local player's load, after the custom skills are back in
            // place.
            if (SkillPerks.Local(skills)) CatchUp.Take(__instance);
        }

        [HarmonyPatch(typeof(global::Skills), nameof(global::Skills.ResetSkill)), HarmonyPostfix]
        private static void Reset(global::Skills __instance, global::Skills.SkillType skillType)
        {
            // Dropping the saved copy keeps the next load from restoring a level that was just
            // reset.
            if (SkillPerks.Local(__instance) && SkillPerkRules.Custom((int)skillType))
                Player.m_localPlayer.m_customData.Remove(SkillPerkRules.SaveKey((int)skillType));
        }

        [HarmonyPatch(typeof(global::Skills), nameof(global::Skills.Clear)), HarmonyPostfix]
        private static void Clear(global::Skills __instance)
        {
            // Same reasoning as Reset, applied to every custom id from Sailing through Defense.
            if (!SkillPerks.Local(__instance)) return;
            for (int skill = SkillPerkRules.Sailing; skill <= SkillPerkRules.Defense; skill++)
                Player.m_localPlayer.m_customData.Remove(SkillPerkRules.SaveKey(skill));
        }

        [HarmonyPatch(typeof(Localization), nameof(Localization.Translate)), HarmonyPrefix]
        private static bool Translate(string word, ref string __result, bool __runOriginal = true)
        {
            // __runOriginal is false when an earlier prefix already skipped the original;
            // returning false keeps that decision.
            if (!__runOriginal) return false;
            // Only words of the form skill_ plus a custom id are answered here; the six-character
            // prefix is cut off before parsing, and a non-numeric or native suffix falls through
            // to the original lookup.
            if (!word.StartsWith("skill_", StringComparison.Ordinal) ||
                !int.TryParse(word.Substring(6), out int skill) || !SkillPerkRules.Custom(skill))
                return true;
            __result = SkillPerks.Name(skill);
            return false;
        }

        [HarmonyPatch(typeof(global::Skills), nameof(global::Skills.IsSkillValid)), HarmonyPostfix]
        private static void Valid(global::Skills.SkillType type, ref bool __result)
        {
            // Custom ids are reported valid whatever the native check said; native ids keep its
            // answer.
            if (SkillPerkRules.Custom((int)type)) __result = true;
        }

        [HarmonyPatch(typeof(global::Skills), nameof(global::Skills.GetSkillDef)), HarmonyPrefix]
        private static bool Definition(
            global::Skills __instance,
            global::Skills.SkillType type,
            ref global::Skills.SkillDef __result,
            bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            if (!SkillPerkRules.Custom((int)type)) return true;
            // Defense borrows the Blocking icon and the other three the Run icon; the icon is null
            // if the donor definition is not in the list.
            var donor = (int)type == SkillPerkRules.Defense
                ? global::Skills.SkillType.Blocking
                : global::Skills.SkillType.Run;
            Sprite icon = __instance.m_skills.Find(d => d.m_skill == donor)?.m_icon;
            __result = new global::Skills.SkillDef
            {
                m_skill = type,
                m_icon = icon,
                m_increseStep = 1,
                m_description = Lang.T("skills.custom_milestones", "Perks improve at levels 25, 50, 75, and 100.")
            };
            return false;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer)), HarmonyPostfix]
        private static void Changed()
        {
            // A new local player must not inherit the previous one's ship or partial sailing time.
            SkillPerks._ship = null;
            SkillPerks._sailingTime = 0;
        }

        [HarmonyPatch(typeof(global::Skills), nameof(global::Skills.GetSkillFactor)), HarmonyPostfix]
        private static void Factor(global::Skills __instance, global::Skills.SkillType skillType, ref float __result)
        {
            // Only the local player's native skills accepted by NativeSkill are adjusted;
            // NativeFactor recomputes the factor from the raw level.
            if (!SkillPerks.Local(__instance) || !SkillPerkRules.NativeSkill((int)skillType)) return;
            float level = SkillPerks.Level(__instance, (int)skillType);
            __result = SkillPerkRules.NativeFactor(__result, level);
            // Riding also adds the Husbandry bonus, clamped so the factor never exceeds 1.
            if (skillType == global::Skills.SkillType.Ride)
                __result = Mathf.Min(1, __result + SkillPerks.Bonus(SkillPerkRules.Husbandry));
        }

        [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate)), HarmonyPostfix]
        private static void Sailing(Ship __instance, float fixedDeltaTime)
        {
            // Time counts only while the alive local player steers a ship whose absolute speed is
            // at least 1; otherwise the count pauses without being reset.
            if (!SkillPerks.Helm(__instance) || Mathf.Abs(__instance.GetSpeed()) < 1 ||
                Player.m_localPlayer.IsDead()) return;
            if (SkillPerks._ship != __instance)
            {
                SkillPerks._ship = __instance;
                SkillPerks._sailingTime = 0;
            }
            SkillPerks._sailingTime += fixedDeltaTime;
            // Example: with a 0.02 s fixed step, 500 qualifying steps add up to 10 s and give one
            // raise of 1.
            if (SkillPerks._sailingTime < 10) return;
            SkillPerks._sailingTime = 0;
            SkillPerks.Raise(SkillPerkRules.Sailing);
        }

        /// Only the local player's helm gets the sail force bonus.
        [HarmonyPatch(typeof(Ship), "GetSailForce"), HarmonyPostfix]
        private static void SailForce(Ship __instance, ref Vector3 __result)
        {
            if (SkillPerks.Helm(__instance)) __result *= 1 + SkillPerks.Bonus(SkillPerkRules.Sailing);
        }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact)), HarmonyPrefix]
        private static void BeforePick(Pickable __instance, Humanoid character, out bool __state)
        {
            // Captured before Interact runs, because the pick flags change during it: only an
            // unpicked, pickable resource touched by the local player that trains no native skill
            // qualifies.
            __state = character == Player.m_localPlayer && !__instance.m_pickedLocal && !__instance.m_picked &&
                __instance.m_pickRaiseSkill == global::Skills.SkillType.None &&
                __instance.m_nview.IsValid() && __instance.CanBePicked();
        }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact)), HarmonyPostfix]
        private static void Picked(Pickable __instance, bool __state)
        {
            // The raise happens only if this interaction actually set the local picked flag.
            if (__state && __instance.m_pickedLocal) SkillPerks.Raise(SkillPerkRules.Foraging);
        }

        /// Petting a tamed animal trains Husbandry at most once per minute.
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact)), HarmonyPostfix]
        private static void Pet(Tameable __instance, Humanoid user, bool hold, bool alt, bool __result)
        {
            // TrainsHusbandryFromPet judges the interaction result, the hold and alt input and the
            // commandable flag; the animal must also be tamed and the user must be the local
            // player.
            if (!SkillPerkRules.TrainsHusbandryFromPet(
                    __result, hold, alt, __instance.m_commandable) ||
                user != Player.m_localPlayer || !__instance.IsTamed()) return;
            var data = Player.m_localPlayer.m_customData;
            long now = DateTime.UtcNow.Ticks;
            // The cooldown is stored as wall-clock UTC ticks in custom data; a missing or
            // unparseable value counts as expired.
            if (data.TryGetValue(PetKey, out string raw) && long.TryParse(raw, out long next) && next > now) return;
            // Example: petting at tick T stores T + 600,000,000 (60 s at 10,000,000 ticks per
            // second), and any pet before then is ignored.
            data[PetKey] = (now + 60L * TimeSpan.TicksPerSecond)
                .ToString(CultureInfo.InvariantCulture);
            SkillPerks.Raise(SkillPerkRules.Husbandry);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack)), HarmonyPrefix]
        private static void BeforeBlock(Humanoid __instance, HitData hit, out bool __state)
        {
            // Only hits on the local player with positive total damage can train Defense.
            __state = __instance == Player.m_localPlayer && hit.GetTotalDamage() > 0;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack)), HarmonyPostfix]
        private static void Block(bool __state, bool __result)
        {
            // Trains only when BlockAttack reports the hit as blocked.
            if (__state && __result) SkillPerks.Raise(SkillPerkRules.Defense);
        }
    }
}
