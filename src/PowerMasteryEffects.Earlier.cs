/*
 * Saves the float fields of an SE_Stats status effect, overwrites them from an asset with mastery
 * adjustments, and then puts the saved values back. The field list is built once by reflection. It
 * holds every public float instance field declared on SE_Stats, each tagged with a MasteryStat
 * when PowerMasteryRules.FieldMap names it. Creating an instance takes the snapshot; Apply and
 * then Restore follow.
 */
using System.Collections.Generic;
using System.Reflection;

namespace CyriBex.Skills
{
    internal sealed class PowerMasteryEffects
    {
        private sealed class Field
        {
            /// <summary>
            /// Null means the field is copied from the asset unchanged.
            /// </summary>
            public MasteryStat? Stat;
            public FieldInfo Info;
        }

        private static readonly List<Field> Fields = BuildFields();
        private readonly SE_Stats _stats;
        private readonly float[] _before;
        private readonly HitData.DamageTypes _beforeDamage;
        private readonly List<HitData.DamageModPair> _beforeMods;

        public PowerMasteryEffects(StatusEffect effect)
        {
            _stats = effect as SE_Stats;
            _before = new float[Fields.Count];
            // Effects that are not SE_Stats leave _stats null, so Apply and Restore do nothing.
            if (_stats == null) return;
            _beforeDamage = _stats.m_percentigeDamageModifiers;
            // Keeps the original list object for Restore; Apply assigns a new list and does not
            // change this one.
            _beforeMods = _stats.m_mods;
            for (int i = 0; i < Fields.Count; i++) _before[i] = (float)Fields[i].Info.GetValue(_stats);
        }

        public void Apply(StatusEffect asset, int level, float strength)
        {
            SE_Stats row = asset as SE_Stats;
            if (_stats == null || row == null) return;
            foreach (Field field in Fields) {
                // Each listed field is read from the asset, and only tagged fields pass through
                // ApplyDelta with the delta mapped for this asset, level and strength.
                float value = (float)field.Info.GetValue(row);
                if (field.Stat.HasValue)
                    value = PowerMasteryRules.ApplyDelta(field.Stat.Value, value,
                        PowerMasteryRules.MappedDelta(asset.name,
                            level, field.Stat.Value, strength));
                field.Info.SetValue(_stats, value);
            }
            // Percentage and modifier components come straight from the effect asset.
            _stats.m_percentigeDamageModifiers = row.m_percentigeDamageModifiers;
            // Copy the list so the asset's own list is never shared.
            _stats.m_mods = row.m_mods == null
                ? new List<HitData.DamageModPair>()
                : new List<HitData.DamageModPair>(row.m_mods);
        }

        public void Restore()
        {
            if (_stats == null) return;
            for (int i = 0; i < Fields.Count; i++) Fields[i].Info.SetValue(_stats, _before[i]);
            _stats.m_percentigeDamageModifiers = _beforeDamage;
            _stats.m_mods = _beforeMods;
        }

        private static List<Field> BuildFields()
        {
            List<Field> fields = new List<Field>();
            FieldInfo[] all = typeof(SE_Stats).GetFields(BindingFlags.Public |
                BindingFlags.Instance | BindingFlags.DeclaredOnly);
            foreach (FieldInfo info in all)
                if (info.FieldType == typeof(float)) fields.Add(new Field { Info = info });
            foreach (KeyValuePair<MasteryStat, string> item in PowerMasteryRules.FieldMap)
                Add(fields, item.Key, item.Value);
            return fields;
        }

        private static void Add(List<Field> fields, MasteryStat stat, string name)
        {
            // The lookup also finds non-public fields, but a stat is tagged only when the name
            // matches a field already in the public list, so other names are ignored.
            FieldInfo info = typeof(SE_Stats).GetField(name,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (info == null || info.FieldType != typeof(float)) return;
            foreach (Field field in fields)
                if (field.Info.Name == name) { field.Stat = stat; return; }
        }
    }

    public struct MasteryEntry
    {
        public int Level; public MasteryStat Stat; public float Value;
        public MasteryEntry(int level, MasteryStat stat, float value)
        { Level = level; Stat = stat; Value = value; }
    }
}
