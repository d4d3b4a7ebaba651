/*
 * Applies mastery bonuses to the local, living player through Harmony patches. These give a faster
 * attack animation and changed stamina for weapons that chop or mine, and less incoming elemental
 * and overall damage. Each patch passes the game's value and a PassivePowers.Bonus to
 * PowerMasteryRules and writes the result back. The animator speed change is undone before the
 * next animation step: the CustomFixedUpdate postfix records what it wrote, and prefixes on
 * CustomFixedUpdate, Speed and FreezeFrame restore it, as does the Ledger entry at teardown. Each
 * patch catches exceptions, leaving the current value as it stood.
 */
using System;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Skills
{
    // The rules expose the math, so these patches only translate their arguments.
    internal static class PowerMasteryAdapters
    {
        public static void Init()
        {
            Harmony harmony = new Harmony("miteren.cyribex.skills.masteryadapters");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "skills mastery adapters");
            Ledger.Add("skills mastery animation", RestoreSpeed);
        }

        /// <summary>
        /// Only the local player while alive.
        /// </summary>
        private static bool Local(Character character)
        { return character != null && character == Player.m_localPlayer && !character.IsDead(); }

        // Base the animator speed on its current writer, apply once, restore
        // before the next writer.
        private static UnityEngine.Animator _animator;
        private static float _before, _written;
        internal static void RestoreSpeed() {
            // Restores only if the speed still equals what was written, so a later writer's value
            // is kept; the animator is forgotten either way.
            if (_animator != null && _animator.speed == _written) _animator.speed = _before;
            _animator = null;
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate"), HarmonyPrefix]
            private static void BeforeAnimation(Character ___m_character)
            {
                // Only the local player's animator is ever recorded, so only its calls need to
                // restore.
                try { if (___m_character == Player.m_localPlayer) RestoreSpeed(); }
                catch (Exception) { }
            }

            [HarmonyPatch(typeof(CharacterAnimEvent), "Speed"), HarmonyPrefix]
            private static void BeforeSpeed(Character ___m_character) { BeforeAnimation(___m_character); }

            [HarmonyPatch(typeof(CharacterAnimEvent), "FreezeFrame"), HarmonyPrefix]
            private static void BeforeFreeze(Character ___m_character) { BeforeAnimation(___m_character); }

            [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate"), HarmonyPostfix]
            private static void WorkAnimation(Character ___m_character,
                Animator ___m_animator)
            {
                try {
                    // Near-zero speeds are left alone, and only the local player in the middle of
                    // an attack is adjusted.
                    if (!Local(___m_character) || !___m_character.InAttack() ||
                        ___m_animator == null || ___m_animator.speed <= .01f) return;
                    ItemDrop.ItemData weapon = Player.m_localPlayer.GetCurrentWeapon();
                    if (weapon == null) return;
                    HitData.DamageTypes damage = weapon.m_shared.m_damages;
                    float mul = PowerMasteryRules.WorkSpeed(damage.m_chop > 0,
                        damage.m_pickaxe > 0,
                        PassivePowers.Bonus(MasteryStat.WoodcuttingSpeed), PassivePowers.Bonus(MasteryStat.MiningSpeed));
                    // A multiplier of exactly 1 writes nothing and leaves nothing to restore.
                    if (mul == 1f) return;
                    // Patch runs after vanilla. Convert the shared animation rate, apply
                    // once, then restore before any other writer observes it.
                    _animator = ___m_animator;
                    _before = _animator.speed;
                    // Example: speed 1.2 and multiplier 1.1 store 1.2 and write 1.32; the next
                    // prefix puts back 1.2 if 1.32 is still there.
                    _written = _before * mul;
                    _animator.speed = _written;
                } catch (Exception) { }
            }

            [HarmonyPatch(typeof(Attack), "GetAttackStamina"), HarmonyPostfix]
            private static void ToolCost(Humanoid ___m_character,
                ItemDrop.ItemData ___m_weapon, ref float __result)
            {
                try {
                    if (!Local(___m_character) || ___m_weapon == null) return;
                    HitData.DamageTypes damage = ___m_weapon.m_shared.m_damages;
                    // Any weapon with chop or pickaxe damage counts as a tool.
                    __result = PowerMasteryRules.ToolStamina(__result,
                        damage.m_chop > 0 || damage.m_pickaxe > 0,
                        PassivePowers.Bonus(MasteryStat.ToolStamina));
                } catch (Exception) { }
            }

            [HarmonyPatch(typeof(SEMan), "OnDamaged"), HarmonyPrefix]
            private static void MagicDamage(Character ___m_character, HitData hit)
            {
                try {
                    if (!Local(___m_character) || hit == null) return;
                    // One magic-resist factor scales fire, frost, lightning, poison and spirit;
                    // frost and poison are also scaled by their own resist factors.
                    float factor = PowerMasteryRules.ResistanceFactor(PassivePowers.Bonus(MasteryStat.MagicResist));
                    HitData.DamageTypes d = hit.m_damage;
                    d.m_fire *= factor;
                    d.m_frost *= factor * PowerMasteryRules.ResistanceFactor(PassivePowers.Bonus(MasteryStat.FrostResist));
                    d.m_lightning *= factor;
                    d.m_poison *= factor * PowerMasteryRules.ResistanceFactor(PassivePowers.Bonus(MasteryStat.PoisonResist));
                    d.m_spirit *= factor;
                    // d is a copy of the struct, so this write-back is what changes the hit.
                    hit.m_damage = d;
                } catch (Exception) { }
            }

            [HarmonyPatch(typeof(Character), "ApplyDamage"), HarmonyPrefix]
            private static void AllDamage(Character __instance, HitData hit)
            {
                try {
                    if (!Local(__instance) || hit == null) return;
                    // Scales every damage type in the hit by the all-resist factor.
                    hit.m_damage.Modify(PowerMasteryRules.ResistanceFactor(PassivePowers.Bonus(MasteryStat.AllResist)));
                } catch (Exception) { }
            }
        }
    }
}
