/*
 * Turns passive power bonuses into gameplay changes for the local, living player. Init registers
 * World stat sources that report each stat's share from PassivePowers. Harmony patches then scale
 * stamina costs, stagger, fall damage, carry weight and dealt and taken damage, using factors that
 * StatSources computes from those shares. A transpiler also routes the frost rating lookup in
 * environment effects through ClimateModifiers. Every hook returns early for other characters.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Skills {

internal static class PowerMasteryAdapters {

    public static void Init() {
        Stat[] shareStats = {
            Stat.RunStamina, Stat.JumpStamina, Stat.SwimStamina, Stat.SneakStamina,
            Stat.AttackStamina, Stat.Stagger, Stat.CarryWeight, Stat.AttackDamage,
            Stat.FallDamage, Stat.FireResist, Stat.FrostResist,
            Stat.LightningResist, Stat.PoisonResist,
        };
        for (int i = 0; i < shareStats.Length; i++) {
            Stat stat = shareStats[i];
            // Copying into stat gives each lambda its own value instead of the shared loop index.
            StatSources.Register(stat, StatSource.World, (player) => PassivePowers.Share(stat, player));
        }
        // The movement share is halved while swimming; for example, a share of 0.1 reports 0.05 in
        // water.
        StatSources.Register(Stat.MovementSpeed, StatSource.World, (player) =>
            Local(player) ? PassivePowers.Share(Stat.MovementSpeed, player) * (player.IsSwimming() ? 0.5f : 1f) : 0f);
        StatSources.Register(Stat.ToolDiscount, StatSource.World, (player) =>
            ToolDiscount(player, player?.GetCurrentWeapon()));
        StatSources.Register(Stat.WorkSpeed, StatSource.World, WorkSpeed);
        Harmony harmony = new Harmony("miteren.cyribex.skills.masteryadapters");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "skills mastery adapters");
    }

    private static bool Local(Player player) {
        return player != null && player == Player.m_localPlayer && !player.IsDead();
    }

    private static float ToolDiscount(Player player, ItemDrop.ItemData weapon) {
        if (!Local(player) || weapon == null) return 0f;
        HitData.DamageTypes damages = weapon.m_shared.m_damages;
        if (!(damages.m_chop > 0f) && !(damages.m_pickaxe > 0f)) return 0f;
        // Negated because the bonus lowers stamina cost; only weapons with chop or pickaxe damage
        // qualify, and all others get zero.
        return -PassivePowers.Bonus(MasteryStat.ToolStamina);
    }

    private static float WorkSpeed(Player player) {
        if (!Local(player)) return 0f;
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        if (weapon == null) return 0f;
        HitData.DamageTypes damages = weapon.m_shared.m_damages;
        // Subtracting 1 turns the multiplier into an offset, so a result of 1.15 reports 0.15.
        return PowerMasteryRules.WorkSpeed(damages.m_chop > 0f, damages.m_pickaxe > 0f,
            PassivePowers.Bonus(MasteryStat.WoodcuttingSpeed),
            PassivePowers.Bonus(MasteryStat.MiningSpeed)) - 1f;
    }

    /// <summary>
    /// Factor and Added pass the player's share to StatSources and return the multiplier or
    /// additive amount that the patches below apply.
    /// </summary>
    private static float Factor(Stat stat, Player player) {
        return StatSources.Factor(stat, StatSource.World, player, PassivePowers.Share(stat, player));
    }

    private static float Added(Stat stat, Player player) {
        return StatSources.Added(stat, StatSource.World, player, PassivePowers.Share(stat, player));
    }

    private static void Stamina(bool minZero, Stat stat, Character character, ref float cost) {
        // Only costs computed with minZero set are scaled, by the power factor and the perks
        // factor multiplied together.
        if (minZero && character is Player player && Local(player))
            cost *= Factor(stat, player) * Vitals.PerksFactor(stat, player);
    }

    private static HitData.DamageModifiers ClimateModifiers(Character character, WeakSpot weakspot) {
        HitData.DamageModifiers modifiers = character.GetDamageModifiers(weakspot);
        // Only the local player's modifiers get the climate frost adjustment; every other
        // character keeps the game's values.
        if (character is Player player && Local(player))
            PassivePowers.ApplyClimateFrost(player, ref modifiers);
        return modifiers;
    }

    private static class Patches {

        [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects"), HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Climate(
                IEnumerable<CodeInstruction> instructions) {
            var original = AccessTools.Method(typeof(Character), "GetDamageModifiers");
            var replacement = AccessTools.Method(typeof(PowerMasteryAdapters),
                "ClimateModifiers");
            int count = 0;
            foreach (var instruction in instructions) {
                // Becomes a static call to ClimateModifiers, which takes the same character and
                // weak spot arguments that the instance call consumed.
                if (instruction.Calls(original)) {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    count++;
                }
                yield return instruction;
            }
            // Throwing makes this patch fail instead of applying when the method no longer has
            // exactly one such call.
            if (count != 1)
                throw new InvalidOperationException(
                    "Expected one frost rating lookup in UpdateEnvStatusEffects.");
        }

        [HarmonyPatch(typeof(SEMan), "ModifyRunStaminaDrain"), HarmonyPostfix]
        private static void Run(Character ___m_character, ref float drain, bool minZero) {
            Stamina(minZero, Stat.RunStamina, ___m_character, ref drain);
        }
        [HarmonyPatch(typeof(SEMan), "ModifyJumpStaminaUsage"), HarmonyPostfix]
        private static void Jump(Character ___m_character, ref float staminaUse, bool minZero) {
            Stamina(minZero, Stat.JumpStamina, ___m_character, ref staminaUse);
        }
        [HarmonyPatch(typeof(SEMan), "ModifySwimStaminaUsage"), HarmonyPostfix]
        private static void Swim(Character ___m_character, ref float staminaUse, bool minZero) {
            Stamina(minZero, Stat.SwimStamina, ___m_character, ref staminaUse);
        }
        [HarmonyPatch(typeof(SEMan), "ModifySneakStaminaUsage"), HarmonyPostfix]
        private static void Sneak(Character ___m_character, ref float staminaUse, bool minZero) {
            Stamina(minZero, Stat.SneakStamina, ___m_character, ref staminaUse);
        }
        [HarmonyPatch(typeof(SEMan), "ModifyDodgeStaminaUsage"), HarmonyPostfix]
        private static void Dodge(Character ___m_character, ref float staminaUse, bool minZero) {
            Stamina(minZero, Stat.DodgeStamina, ___m_character, ref staminaUse);
        }
        [HarmonyPatch(typeof(SEMan), "ModifyBlockStaminaUsage"), HarmonyPostfix]
        private static void Block(Character ___m_character, ref float staminaUse, bool minZero) {
            Stamina(minZero, Stat.Block, ___m_character, ref staminaUse);
        }
        [HarmonyPatch(typeof(Attack), "GetAttackStamina"), HarmonyPostfix]
        private static void ToolCost(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon,
                ref float __result) {
            Player player = ___m_character as Player;
            if (player == null || !Local(player)) return;
            // ToolDiscount gives zero for weapons without chop or pickaxe damage.
            __result *= StatSources.Factor(Stat.ToolDiscount, StatSource.World, player, ToolDiscount(player, ___m_weapon));
        }
        [HarmonyPatch(typeof(SEMan), "ModifyStagger"), HarmonyPostfix]
        private static void Stagger(Character ___m_character, ref float use) {
            Player player = ___m_character as Player;
            if (player != null && Local(player)) use *= Factor(Stat.Stagger, player);
        }
        [HarmonyPatch(typeof(SEMan), "ModifyFallDamage"), HarmonyPostfix]
        private static void Fall(Character ___m_character, ref float damage) {
            Player player = ___m_character as Player;
            if (player != null && Local(player)) damage *= Factor(Stat.FallDamage, player);
        }
        [HarmonyPatch(typeof(Player), "GetMaxCarryWeight"), HarmonyPostfix]
        private static void CarryWeight(Player __instance, ref float __result) {
            if (Local(__instance)) __result += Added(Stat.CarryWeight, __instance);
        }
        [HarmonyPatch(typeof(SEMan), "ModifyAttack"), HarmonyPostfix]
        private static void PassiveDamage(SEMan __instance, ref HitData hitData) {
            Player player = __instance.m_character as Player;
            if (player == null || !Local(player) || hitData == null) return;
            float added = Added(Stat.AttackDamage, player);
            // No change when the added damage share is zero or negative.
            if (added <= 0f) return;
            var damages = hitData.m_damage;
            // m_damage and m_nonPlayer are saved first, Modify(1+added) scales the set, and the
            // two are then overwritten with the saved values times the flat bonus. For example,
            // with added 0.1 and a bonus of 0.05, slash 100 becomes 110 and m_damage 100 becomes
            // 105.
            float flat = 1f + PassivePowers.Bonus(MasteryStat.Damage);
            float physical = damages.m_damage * flat;
            float nonPlayer = damages.m_nonPlayer * flat;
            damages.Modify(1f + added);
            damages.m_damage = physical;
            damages.m_nonPlayer = nonPlayer;
            // The modified damage set is assigned back to hitData so the change is kept.
            hitData.m_damage = damages;
        }
        /// <summary>
        /// Runs before OnDamaged, so its body sees the reduced elemental and spirit damage.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "OnDamaged"), HarmonyPrefix]
        private static void MagicDamage(Character ___m_character, HitData hit) {
            Player player = ___m_character as Player;
            if (player == null || !Local(player) || hit == null) return;
            hit.m_damage.m_fire *= Factor(Stat.FireResist, player);
            hit.m_damage.m_frost *= Factor(Stat.FrostResist, player);
            hit.m_damage.m_lightning *= Factor(Stat.LightningResist, player);
            hit.m_damage.m_poison *= Factor(Stat.PoisonResist, player);
            // Spirit damage uses the magic resist bonus through ResistanceFactor instead of a
            // registered stat source.
            hit.m_damage.m_spirit *= PowerMasteryRules.ResistanceFactor(
                PassivePowers.Bonus(MasteryStat.MagicResist));
        }
        [HarmonyPatch(typeof(Character), "ApplyDamage"), HarmonyPrefix]
        private static void AllDamage(Character __instance, HitData hit) {
            Player player = __instance as Player;
            // Fall hits are skipped; fall damage is already scaled by the FallDamage factor in the
            // ModifyFallDamage postfix.
            if (player == null || !Local(player) || hit == null || hit.m_hitType == HitData.HitType.Fall) return;
            // One factor from the all-resist bonus scales the physical, chop, pickaxe, spirit and
            // non-player parts; fire, frost, lightning and poison are handled in MagicDamage.
            float factor = PowerMasteryRules.ResistanceFactor(PassivePowers.Bonus(MasteryStat.AllResist));
            hit.m_damage.m_damage *= factor;
            hit.m_damage.m_blunt *= factor;
            hit.m_damage.m_slash *= factor;
            hit.m_damage.m_pierce *= factor;
            hit.m_damage.m_chop *= factor;
            hit.m_damage.m_pickaxe *= factor;
            hit.m_damage.m_spirit *= factor;
            hit.m_damage.m_nonPlayer *= factor;
        }
    }
}
}
