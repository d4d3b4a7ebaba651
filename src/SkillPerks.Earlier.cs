/*
 * Extends the game's skill system with ids 782001 to 782004 using Harmony patches. Saved levels
 * are put in on load only where the player's own skill data lacks them, are written back to custom
 * data on save, and their entries are removed on reset or clear. Validation, definition and
 * translation patches make the game accept these ids. Training comes from steering, picking,
 * petting and blocking; the perks scale sail force, the ride factor and block and sneak stamina,
 * and they adjust the factors of native skills. _ship and _sailingTime are shared sailing timer
 * state, cleared on a player change and by the ledger cleanup.
 */
using System;
using System.Globalization;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Skills
{
    // Four custom skills: saved with the player, trained by play, and applied as perks.
    internal static class SkillPerks
    {
        /// <summary>
        /// Ship the local player was last timed on; moving to another ship restarts the timer.
        /// </summary>
        private static Ship _ship;
        /// <summary>
        /// Seconds of moving helm time gathered toward the next Sailing raise.
        /// </summary>
        private static float _sailingTime;
        /// <summary>
        /// Custom-data key for the UTC tick count before which petting cannot train Husbandry
        /// again; it is stored with the player.
        /// </summary>
        private const string PetKey = "mw.skills.pet.next";

        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.skills.perks");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "skill perks");
            SkillPerksPage.Init();
            // The ledger entry undoes every patch from this Harmony instance and clears the
            // sailing state.
            Ledger.Add("skill perks", () => { _ship = null; _sailingTime = 0; harmony.UnpatchSelf(); });
        }

        internal static string Name(int id)
        {
            // Maps the four custom ids to localized names with English defaults; any other id
            // becomes its number as text.
            if (id == 782001) return Lang.T("skills.sailing", "Sailing"); else if (id == 782002) return Lang.T("skills.foraging", "Foraging"); else if (id == 782003) return Lang.T("skills.husbandry", "Husbandry"); else if (id == 782004) return Lang.T("skills.defense", "Defense"); else return id.ToString();
        }
        private static bool Local(global::Skills skills)
        {
            // Compares by reference with the local player's Skills, so the patches below that
            // check this affect only the local player.
            return Player.m_localPlayer != null && skills == Player.m_localPlayer.GetSkills();
        }
        private static float Level(global::Skills skills, int id)
        {
            global::Skills.Skill s;
            // A skill not yet learned reads as level 0.
            return skills.m_skillData.TryGetValue((global::Skills.SkillType)id, out s) ? s.m_level : 0f;
        }
        private static float Bonus(int id)
        {
            // With no local player the bonus is 0; otherwise SkillPerkRules turns the custom
            // skill's level into the bonus.
            return Player.m_localPlayer == null ? 0f : SkillPerkRules.Bonus(Level(Player.m_localPlayer.GetSkills(), id));
        }
        private static void Raise(int id, float amount = 1f)
        {
            // The cast lets the game's RaiseSkill take a custom id; nothing happens without a
            // local player.
            Player.m_localPlayer?.RaiseSkill((global::Skills.SkillType)id, amount);
        }
        private static bool Helm(Ship ship)
        {
            // The local player counts as steering only when the ship's controls report that
            // player's id as the user.
            return Player.m_localPlayer != null && ship.m_shipControlls != null &&
                ship.m_shipControlls.GetUser() == Player.m_localPlayer.GetPlayerID();
        }

        /// <summary>
        /// Only learned custom skills are written, as level and accumulator under their SaveKey; an
        /// unlearned id keeps any older entry as it is.
        /// </summary>
        private static void Store(Player player)
        {
            var skills = player.GetSkills();
            if (skills == null) return;
            for (var id = 782001; id <= 782004; id++)
            {
                global::Skills.Skill skill; if (!skills.m_skillData.TryGetValue((global::Skills.SkillType)id, out skill)) continue;
                player.m_customData[SkillPerkRules.SaveKey((int)id)] = SkillPerkRules.Save(skill.m_level, skill.m_accumulator);
            }
        }

        private static class Patches
        {
            // Native skills save from their model whenever the game persists the player. The
            // four custom skills are installed during load, then keep the same player blob.
            [HarmonyPatch(typeof(Player), "Save"), HarmonyPrefix]
            private static void Saving(Player __instance) { Store(__instance); }

            [HarmonyPatch(typeof(Player), "Load"), HarmonyPostfix]
            private static void Loaded(Player __instance)
            {
                var skills = __instance.GetSkills();
                for (var id = 782001; id <= 782004; id++)
                {
                    var type = (global::Skills.SkillType)id; string raw; float level, progress;
                    // A saved value goes in only when the skill is absent, so it never overwrites
                    // a level the player's own skill data already holds. A missing or unreadable
                    // entry leaves the skill unlearned.
                    if (!skills.m_skillData.ContainsKey(type) && __instance.m_customData.TryGetValue(SkillPerkRules.SaveKey((int)id), out raw) &&
                        SkillPerkRules.Read(raw, out level, out progress))
                    { var loaded = skills.GetSkill(type); loaded.m_level = level; loaded.m_accumulator = progress; }
                }
                // CatchUp.Take runs only when the loaded player is the local one.
                if (Local(skills)) CatchUp.Take(__instance);
            }

            [HarmonyPatch(typeof(global::Skills), "ResetSkill"), HarmonyPostfix]
            private static void Reset(global::Skills __instance, global::Skills.SkillType skillType)
            { if (Local(__instance) && SkillPerkRules.Custom((int)skillType)) Player.m_localPlayer.m_customData.Remove(SkillPerkRules.SaveKey((int)skillType)); }

            [HarmonyPatch(typeof(global::Skills), "Clear"), HarmonyPostfix]
            private static void Clear(global::Skills __instance)
            {
                if (!Local(__instance)) return;
                // Clearing the local player's skills drops all four saved entries.
                for (var id = 782001; id <= 782004; id++)
                    Player.m_localPlayer.m_customData.Remove(SkillPerkRules.SaveKey((int)id));
            }

            [HarmonyPatch(typeof(Localization), "Translate"), HarmonyPrefix]
            private static bool Translate(string word, ref string __result, bool __runOriginal = true)
            {
                // If an earlier prefix already skipped the original, this one skips too and leaves
                // __result alone.
                if (!__runOriginal) return false;
                int id;
                // Only skill_ followed by a custom id is answered here: skill_782002 yields the
                // Foraging name, while skill_run fails to parse and goes on to the game.
                if (!word.StartsWith("skill_", System.StringComparison.Ordinal) ||
                    !int.TryParse(word.Substring(6), out id) || !SkillPerkRules.Custom(id)) return true;
                __result = Name(id); return false;
            }
            [HarmonyPatch(typeof(global::Skills), "IsSkillValid"), HarmonyPostfix]
            private static void Valid(global::Skills.SkillType type, ref bool __result)
            { if (SkillPerkRules.Custom((int)type)) __result = true; }
            [HarmonyPatch(typeof(global::Skills), "GetSkillDef"), HarmonyPrefix]
            private static bool Definition(global::Skills __instance, global::Skills.SkillType type, ref global::Skills.SkillDef __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!SkillPerkRules.Custom((int)type)) return true;
                // Defense borrows the Blocking icon and the other three borrow Run's; with no
                // matching definition the icon is null. A new definition with an increase step of
                // 1 is built on each call.
                var donor = (int)type == 782004 ? global::Skills.SkillType.Blocking : global::Skills.SkillType.Run;
                var icon = __instance.m_skills.Find(d => d.m_skill == donor)?.m_icon;
                __result = new global::Skills.SkillDef { m_skill = type, m_icon = icon, m_increseStep = 1f, m_description = Lang.T("skills.custom_milestones", "Perks improve at levels 25, 50, 75, and 100.") };
                return false;
            }
            /// <summary>
            /// A new local player resets the sailing timer, so helm time is not carried over.
            /// </summary>
            [HarmonyPatch(typeof(Player), "SetLocalPlayer"), HarmonyPostfix]
            private static void Changed() { _ship = null; _sailingTime = 0; }

            [HarmonyPatch(typeof(global::Skills), "GetSkillFactor"), HarmonyPostfix]
            private static void Factor(global::Skills __instance, global::Skills.SkillType skillType, ref float __result)
            {
                // Only native skills on the local player change: the factor is reworked through
                // NativeFactor using that skill's level. Ride also gains the Husbandry bonus,
                // capped at 1.
                if (!Local(__instance) || !SkillPerkRules.NativeSkill((int)skillType)) return;
                __result = SkillPerkRules.NativeFactor(__result, Level(__instance, (int)skillType));
                if (skillType == global::Skills.SkillType.Ride) __result = Mathf.Min(1f, __result + Bonus(782003));
            }
            [HarmonyPatch(typeof(Ship), "CustomFixedUpdate"), HarmonyPostfix]
            private static void Sailing(Ship __instance, float fixedDeltaTime)
            {
                // Time counts only while the local player steers a ship moving at speed 1 or more
                // in either direction and is alive; otherwise the count pauses without a reset.
                // Example: at a 0.02 s step, 500 steps reach 10 s, raise Sailing once and start
                // the count again.
                if (!Helm(__instance) || Mathf.Abs(__instance.GetSpeed()) < 1f || Player.m_localPlayer.IsDead()) return;
                if (_ship != __instance) { _ship = __instance; _sailingTime = 0f; }
                _sailingTime += fixedDeltaTime;
                if (_sailingTime < 10f) return;
                _sailingTime = 0f; Raise(782001);
            }
            /// <summary>
            /// Sail force of a ship the local player steers is multiplied by one plus the Sailing
            /// bonus.
            /// </summary>
            [HarmonyPatch(typeof(Ship), "GetSailForce"), HarmonyPostfix]
            private static void SailForce(Ship __instance, ref Vector3 __result)
            { if (Helm(__instance)) __result *= 1f + Bonus(782001); }
            [HarmonyPatch(typeof(Pickable), "Interact"), HarmonyPrefix]
            private static void BeforePick(Pickable __instance, Humanoid character, out bool __state)
            {
                // The prefix records whether this pick can count: local player, not yet picked, no
                // native pick skill, a valid network view, and pickable now. The postfix raises
                // Foraging only if the pick then happened locally, so pickables that train a
                // native skill do not also train Foraging.
                __state = character == Player.m_localPlayer && !__instance.m_pickedLocal && !__instance.m_picked &&
                    __instance.m_pickRaiseSkill == global::Skills.SkillType.None && __instance.m_nview.IsValid() && __instance.CanBePicked();
            }
            [HarmonyPatch(typeof(Pickable), "Interact"), HarmonyPostfix]
            private static void Picked(Pickable __instance, bool __state)
            { if (__state && __instance.m_pickedLocal) Raise(782002); }
            [HarmonyPatch(typeof(Tameable), "Interact"), HarmonyPostfix]
            private static void Pet(Tameable __instance, Humanoid user, bool hold, bool alt, bool __result)
            {
                // TrainsHusbandryFromPet judges the interaction from its result, hold, alt and
                // commandable flags; the user must also be the local player and the animal tamed.
                if (!SkillPerkRules.TrainsHusbandryFromPet(__result, hold, alt, __instance.m_commandable) || user != Player.m_localPlayer || !__instance.IsTamed()) return;
                var data = Player.m_localPlayer.m_customData; var now = DateTime.UtcNow.Ticks; string raw; long next;
                // A stored time later than now ends the call; an unreadable value counts as no
                // cooldown. Example: a pet at tick T stores T plus one minute, so a second pet 30
                // seconds later gives nothing.
                if (data.TryGetValue(PetKey, out raw) && long.TryParse(raw, out next) && next > now) return;
                data[PetKey] = (now + TimeSpan.TicksPerMinute).ToString(CultureInfo.InvariantCulture);
                Raise(782003);
            }
            [HarmonyPatch(typeof(Humanoid), "BlockAttack"), HarmonyPrefix]
            private static void BeforeBlock(Humanoid __instance, HitData hit, out bool __state)
            { __state = __instance == Player.m_localPlayer && hit.GetTotalDamage() > 0f; }
            [HarmonyPatch(typeof(Humanoid), "BlockAttack"), HarmonyPostfix]
            private static void Block(bool __state, bool __result) { if (__state && __result) Raise(782004); }
            [HarmonyPatch(typeof(SEMan), "ModifyBlockStaminaUsage"), HarmonyPostfix]
            private static void BlockCost(SEMan __instance, float baseStaminaUse, ref float staminaUse)
            {
                // A base use of exactly 1 is left as it is; otherwise the local player's block
                // stamina is recomputed by Cost from the Defense level.
                if (baseStaminaUse == 1f) return;
                if (__instance.m_character == Player.m_localPlayer && Player.m_localPlayer != null) staminaUse = SkillPerkRules.Cost(staminaUse, Level(Player.m_localPlayer.GetSkills(), 782004));
            }
            [HarmonyPatch(typeof(SEMan), "ModifySneakStaminaUsage"), HarmonyPostfix]
            private static void SneakCost(SEMan __instance, float baseStaminaUse, ref float staminaUse)
            {
                // Same rule as BlockCost, but sneak stamina is recomputed from the Foraging level.
                if (baseStaminaUse == 1f) return;
                if (__instance.m_character == Player.m_localPlayer && Player.m_localPlayer != null) staminaUse = SkillPerkRules.Cost(staminaUse, Level(Player.m_localPlayer.GetSkills(), 782002));
            }
        }
    }
}
