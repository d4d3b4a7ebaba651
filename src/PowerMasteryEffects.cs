/*
 * Writes a power's mastery bonuses onto one SE_Stats instance and records per-stat shares for the
 * bonuses that are not written into fields. The constructor snapshots every public float field
 * declared on SE_Stats. Fields is built once by reflection, lists those same fields in the same
 * order, and tags the ones named in PowerMasteryRules.FieldMap with their mastery stat. Apply
 * first records shares from the asset's native values and the mastery deltas. It then either
 * recomputes only the tagged fields from the snapshot (running baseline) or copies every float
 * field, the damage modifiers and the mod list from the asset, zeroing values that are carried as
 * shares. Restore writes the snapshot back into the tagged fields only.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Skills
{
    // Applies a Power's mastery additively to its SE_Stats instance.
    internal sealed class PowerMasteryEffects
    {
        /// <summary>
        /// Null when the wrapped effect is not an SE_Stats; Apply then only records shares and
        /// Restore does nothing.
        /// </summary>
        private readonly SE_Stats _stats;
        /// <summary>
        /// Snapshot taken at construction, one slot per entry of Fields in the same order; it
        /// serves as the running baseline and is what Restore writes back.
        /// </summary>
        private readonly float[] _before;
        /// <summary>
        /// Indexed by (int)Stat, so every Stat passed to Record must be below StatCaps.Rows.Count.
        /// </summary>
        private readonly float[] _shares = new float[StatCaps.Rows.Count];
        /// <summary>
        /// Frost pairs with positive resistance, taken from the asset's mods before those pairs are
        /// stripped from _stats.m_mods; only the non-running path refills it, so the running path
        /// keeps the last list.
        /// </summary>
        private List<HitData.DamageModPair> _climateFrost;

        internal float Share(Stat stat) { return _shares[(int)stat]; }
        internal void ApplyClimateFrost(ref HitData.DamageModifiers mods) { if (_climateFrost != null) mods.Apply(_climateFrost); }
        private void Record(Stat stat, float value) { _shares[(int)stat] = value; }

        /// <summary>
        /// Stat stays null for float fields that are copied untouched and is set only when FieldMap
        /// names the field.
        /// </summary>
        private sealed class Field { public MasteryStat? Stat; public FieldInfo Info; }

        private static readonly List<Field> Fields = BuildFields();

        public PowerMasteryEffects(StatusEffect effect)
        {
            _stats = effect as SE_Stats;
            _before = new float[Fields.Count];

            if (_stats == null)
            {
                return;
            }

            for (int i = 0; i < Fields.Count; i++)
            {
                // Every field is read, tagged or not, so indexes in _before line up with Fields.
                _before[i] = (float)Fields[i].Info.GetValue(_stats);
            }
        }

        public void Apply(StatusEffect asset, int level, float strength, bool useRunningBaseline)
        {
            var assetStats = asset as SE_Stats;
            // Runs before the null checks, so shares are updated even when either side is not an
            // SE_Stats; a non-SE_Stats asset contributes zero baselines.
            RecordShares(asset.name, assetStats, level, strength, useRunningBaseline);
            if (_stats == null || assetStats == null)
            {
                return;
            }

            for (int i = 0; i < Fields.Count; i++)
            {
                Field field = Fields[i];
                // The running path touches only tagged fields and recomputes them from the
                // snapshot, so repeated calls never stack deltas.
                if (useRunningBaseline && field.Stat == null)
                {
                    continue;
                }
                float value = useRunningBaseline ? _before[i] : (float)field.Info.GetValue(assetStats);
                if (field.Stat != null)
                {
                    value = EffectValue(asset.name, level, strength, field.Stat.Value, value, useRunningBaseline);
                }
                field.Info.SetValue(_stats, value);
            }

            if (useRunningBaseline)
            {
                return;
            }

            // The asset's list is copied into a new list, so the removals below leave the asset's
            // own list unchanged.
            _stats.m_percentigeDamageModifiers = assetStats.m_percentigeDamageModifiers;
            _stats.m_mods = assetStats.m_mods == null ? new List<HitData.DamageModPair>() : new List<HitData.DamageModPair>(assetStats.m_mods);
            _climateFrost?.Clear();
            foreach (HitData.DamageModPair pair in _stats.m_mods)
            {
                if (pair.m_type == HitData.DamageType.Frost && PowerStatRules.Resistance(pair.m_modifier) > 0f)
                {
                    (_climateFrost ?? (_climateFrost = new List<HitData.DamageModPair>())).Add(pair);
                }
            }
            // Replace only resistance with an EXPLICIT DamageModifier. Leave Weak/Ignore native.
            _stats.m_mods.RemoveAll(pair => PowerStatRules.Element(pair.m_type) != null && PowerStatRules.Resistance(pair.m_modifier) > 0f);

            // No table grants these, and sneak and block are carried as recorded shares, so the
            // fields are zeroed together with the flat block value.
            _stats.m_sneakStaminaUseModifier = 0f;
            _stats.m_blockStaminaUseModifier = 0f;
            _stats.m_blockStaminaUseFlatValue = 0f;

            // The GP_Yagluth blunt percentage is recorded as the DamageBonus share, so the whole
            // percentage set is cleared to avoid counting it twice.
            if (asset.name == "GP_Yagluth")
            {
                _stats.m_percentigeDamageModifiers = default(HitData.DamageTypes);
            }

        }

        /// <summary>
        /// Six stats are carried as shares rather than written: the running path keeps the snapshot
        /// value and the other path writes zero. The rest add the mapped delta; e.g. GP_Bonemass
        /// level 4 at strength 100 gives HealthRegen .05 + .1 = .15, so a baseline of 1 becomes
        /// 1.15.
        /// </summary>
        private static float EffectValue(string power, int level, float strength, MasteryStat stat, float baseline, bool timed)
        {
            switch (stat)
            {
                case MasteryStat.RunStamina:
                case MasteryStat.JumpStamina:
                case MasteryStat.Speed:
                case MasteryStat.Stagger:
                case MasteryStat.SwimStamina:
                case MasteryStat.CarryWeight:
                    return timed ? baseline : 0f;
                default:
                    return PowerMasteryRules.ApplyDelta(stat, baseline, PowerMasteryRules.MappedDelta(power, level, stat, strength));
            }
        }

        /// <summary>
        /// Each share combines the asset's native field (zero when the asset is not an SE_Stats)
        /// with the mastery delta; sneak and block get a zero delta.
        /// </summary>
        private void RecordShares(string power, SE_Stats baseline, int level, float strength, bool timed)
        {
            float Mastery(MasteryStat stat) { return PowerMasteryRules.MappedDelta(power, level, stat, strength); }
            Record(Stat.RunStaminaGain, PowerStatRules.Cost(baseline != null ? baseline.m_runStaminaDrainModifier : 0f,
                Mastery(MasteryStat.RunStamina), timed));
            Record(Stat.JumpStaminaGain, PowerStatRules.Cost(baseline != null ? baseline.m_jumpStaminaUseModifier : 0f,
                Mastery(MasteryStat.JumpStamina), timed));
            Record(Stat.SwimGain, PowerStatRules.Cost(baseline != null ? baseline.m_swimStaminaUseModifier : 0f,
                Mastery(MasteryStat.SwimStamina), timed));
            Record(Stat.SneakGain, PowerStatRules.Cost(baseline != null ? baseline.m_sneakStaminaUseModifier : 0f, 0f, timed));
            Record(Stat.BlockGain, PowerStatRules.Cost(baseline != null ? baseline.m_blockStaminaUseModifier : 0f, 0f, timed));
            Record(Stat.StaggerReduction, PowerStatRules.Cost(baseline != null ? baseline.m_staggerModifier : 0f,
                Mastery(MasteryStat.Stagger), timed));
            Record(Stat.MoveSpeed, PowerStatRules.Bonus(baseline != null ? baseline.m_speedModifier : 0f,
                Mastery(MasteryStat.Speed), timed));
            Record(Stat.CarryWeight, PowerStatRules.Bonus(baseline != null ? baseline.m_addMaxCarryWeight : 0f,
                Mastery(MasteryStat.CarryWeight), timed));
            // Only GP_Yagluth has a native damage share, read from the blunt percentage that Apply
            // clears.
            float baselineDamageShare = power == "GP_Yagluth" && baseline != null ? baseline.m_percentigeDamageModifiers.m_blunt : 0f;
            Record(Stat.DamageBonus, PowerStatRules.Bonus(baselineDamageShare, Mastery(MasteryStat.Damage), timed));
            Record(Stat.AllResistance, Mastery(MasteryStat.AllResist));
            foreach (Stat element in PowerStatRules.Elements)
            {
                // On the running path native resistance is passed as zero, so only the mastery
                // part is recorded.
                Record(element, PowerStatRules.ElementShare(element, power, level, strength,
                    timed ? 0f : PowerStatRules.NativeResistance(baseline, element)));
            }
        }

        /// <summary>
        /// Untagged fields, damage modifiers and the mod list keep whatever Apply last set.
        /// </summary>
        public void Restore()
        {
            if (_stats == null)
            {
                return;
            }

            for (int i = 0; i < Fields.Count; i++)
            {
                if (Fields[i].Stat != null)
                {
                    Fields[i].Info.SetValue(_stats, _before[i]);
                }
            }
        }

        /// <summary>
        /// Runs once from the static initializer; list order is reflection order and is the order
        /// _before uses.
        /// </summary>
        private static List<Field> BuildFields()
        {
            var fields = new List<Field>();
            foreach (FieldInfo field in typeof(SE_Stats).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (field.FieldType == typeof(float))
                {
                    fields.Add(new Field { Info = field });
                }
            }
            foreach (KeyValuePair<MasteryStat, string> mapping in PowerMasteryRules.FieldMap)
            {
                Add(fields, mapping.Key, mapping.Value);
            }
            return fields;
        }

        private static void Add(List<Field> fields, MasteryStat stat, string name)
        {
            // A mapped name that is missing, not a float, or not already listed as public and
            // declared is skipped, leaving that stat with no field.
            FieldInfo field = typeof(SE_Stats).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null || field.FieldType != typeof(float))
            {
                return;
            }
            foreach (Field existing in fields)
            {
                if (existing.Info.Name == name)
                {
                    existing.Stat = stat;
                    return;
                }
            }
        }
    }
}
