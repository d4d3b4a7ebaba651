/*
 * Holds the static mastery tables and the arithmetic around them: kill counts become levels,
 * levels select table rows, and rows sum into per-stat totals scaled by a strength percentage.
 * Kill counts and the last death receipt are kept as strings in a caller-supplied dictionary under
 * prefixed keys, and only power names starting with GP_ are written. FieldMap ties stats to
 * SE_Stats field names. Components, Unbound, ReadBack, MissingBinding and DescribeUnverified use
 * it to report which nonzero bonuses have no bound field to land in. The remaining helpers clamp
 * NaN, infinite and negative inputs before using them.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;

namespace CyriBex.Skills
{
    /// <summary>
    /// One table row: the mastery level that unlocks it, the stat it feeds and the amount added.
    /// </summary>
    public struct MasteryEntry
    {
        public int Level;
        public MasteryStat Stat;
        public float Value;
        public MasteryEntry(int level, MasteryStat stat, float value) { Level = level; Stat = stat; Value = value; }
    }

    public static class PowerMasteryRules
    {
        public const int MaxLevel = 7;
        public static bool Known(string power) { return power != null && Tables.ContainsKey(power); }

        /// <summary>
        /// Earned powers range from 1 to MaxLevel; e.g. 0 kills gives 1, 3 gives 3 and 12 gives 7.
        /// Unearned powers are level 0, which selects no table rows.
        /// </summary>
        public static int Level(bool earned, int kills) { return earned ? Math.Min(MaxLevel, Math.Max(1, kills)) : 0; }

        public static float WorkSpeed(bool woodcutting, bool mining, float woodBonus, float miningBonus)
        {
            // NaN or inactive bonuses count as zero, and only the larger one applies; e.g.
            // woodcutting .2 with mining off returns 1.2. Negative bonuses are floored, so the
            // result is never below 1.
            float wood = woodcutting && !float.IsNaN(woodBonus) ? woodBonus : 0f, mine = mining && !float.IsNaN(miningBonus) ? miningBonus : 0f;
            return 1f + Math.Max(0f, Math.Max(wood, mine));
        }

        /// <summary>
        /// Scales cost by 1 + delta only for tool use and floors it at zero; e.g. cost 10 with
        /// delta -.1 gives 9.
        /// </summary>
        public static float ToolStamina(float cost, bool tool, float delta)
        { return tool ? Math.Max(0f, cost * (1f + delta)) : cost; }

        /// <summary>
        /// Clamps the reduction into 0..1 and returns the remaining fraction; .5 gives .5, 2.5
        /// gives 0 and NaN gives 1.
        /// </summary>
        public static float ResistanceFactor(float reduction)
        {
            return float.IsNaN(reduction) ? 1f : 1f - Math.Max(0f, Math.Min(1f, reduction));
        }

        /// <summary>
        /// Turns a percentage into a multiplier clamped to .25..2. NaN or infinity count as 100,
        /// while zero, negative or disabled give 0; e.g. 10 gives .25, 150 gives 1.5 and 300 gives
        /// 2.
        /// </summary>
        public static float StrengthFactor(float percent, bool enabled = true)
        {
            if (!enabled) return 0f;
            if (float.IsNaN(percent) || float.IsInfinity(percent)) percent = 100f;
            if (percent <= 0f) return 0f;
            return Math.Max(25f, Math.Min(200f, percent)) / 100f;
        }

        /// <summary>
        /// The four cost-type stats are floored at -1; e.g. a baseline of -.95 with delta -.1
        /// yields -1, not -1.05. All other stats are plain sums.
        /// </summary>
        public static float ApplyDelta(MasteryStat stat, float baseline, float delta)
        {
            float value = baseline + delta;
            if (stat == MasteryStat.RunStamina || stat == MasteryStat.JumpStamina || stat == MasteryStat.SwimStamina || stat == MasteryStat.Stagger) value = Math.Max(-1f, value);
            return value;
        }

        /// <summary>
        /// Regen stats also receive AllRegen, and Speed gets a flat .03 whenever IceSpeed is
        /// unlocked, whatever its table value. Total runs at the default strength of 100, so
        /// scaling happens once here; e.g. GP_Fader level 6 HealthRegen is 0 + (.05 + .05) = .1,
        /// and GP_DeepNorth level 6 Speed is .03.
        /// </summary>
        public static float MappedDelta(string power, int level, MasteryStat stat, float strength = 100f)
        {
            float value = Total(power, level, stat);
            if (stat == MasteryStat.HealthRegen || stat == MasteryStat.StaminaRegen || stat == MasteryStat.EitrRegen) value += Total(power, level, MasteryStat.AllRegen);
            if (stat == MasteryStat.Speed && Total(power, level, MasteryStat.IceSpeed) > 0f) value += 0.03f;
            return value * StrengthFactor(strength);
        }

        public static int ResistanceTier(float reduction)
        {
            // Returns 2 for full or greater reduction, 1 for exactly half within a small tolerance
            // and 0 otherwise; e.g. .75 gives 0.
            if (reduction >= 1f) return 2;
            return Math.Abs(reduction - 0.5f) < 0.00001f ? 1 : 0;
        }

        public static float EitrOverTime(string power, int level, float dt, float strength = 100f)
        {
            // NaN, zero, negative or infinite dt gives zero because the checks fail; e.g.
            // GP_Yagluth level 5 with dt .5 yields .5.
            return dt > 0f && !float.IsInfinity(dt) ? Total(power, level, MasteryStat.EitrPerSecond, strength) * dt : 0f;
        }

        public static float ColdStaminaRegen(string power, int level, bool cold, float strength = 100f)
        {
            return cold ? Total(power, level, MasteryStat.ColdStaminaRegen, strength) : 0f;
        }

        /// <summary>
        /// Lists the FieldMap stats through which a stat is written: AllRegen uses the three regen
        /// fields, IceSpeed uses Speed, a mapped stat uses itself, and anything else uses none.
        /// </summary>
        private static MasteryStat[] Components(MasteryStat stat)
        {
            if (stat == MasteryStat.AllRegen) return new[] { MasteryStat.StaminaRegen, MasteryStat.HealthRegen, MasteryStat.EitrRegen };
            if (stat == MasteryStat.IceSpeed) return new[] { MasteryStat.Speed };
            foreach (KeyValuePair<MasteryStat, string> field in FieldMap)
                if (field.Key == stat) return new[] { stat };
            return new MasteryStat[0];
        }

        /// <summary>
        /// Collects the FieldMap stats whose field name the predicate rejects; a null predicate
        /// marks every mapped stat unbound.
        /// </summary>
        public static List<MasteryStat> Unbound(Func<string, bool> bound)
        {
            var unbound = new List<MasteryStat>();
            foreach (KeyValuePair<MasteryStat, string> field in FieldMap)
                if (bound == null || !bound(field.Value)) unbound.Add(field.Key);
            return unbound;
        }

        /// <summary>
        /// False when the stat has no field at all or when any of its component fields is unbound;
        /// with no unbound set, every stat that has components reads back.
        /// </summary>
        public static bool ReadBack(MasteryStat stat, ICollection<MasteryStat> unbound = null)
        {
            MasteryStat[] parts = Components(stat);
            if (parts.Length == 0) return false;
            if (unbound != null)
                foreach (MasteryStat part in parts)
                    if (unbound.Contains(part)) return false;
            return true;
        }

        /// <summary>
        /// Reports only nonzero stats whose fields exist in the map but are unbound, skipping stats
        /// with no field at all; the result is empty when nothing is unbound.
        /// </summary>
        public static List<MasteryStat> MissingBinding(string power, int level, float strength, ICollection<MasteryStat> unbound)
        {
            var missing = new List<MasteryStat>();
            if (unbound == null || unbound.Count == 0) return missing;
            foreach (MasteryStat stat in Enum.GetValues(typeof(MasteryStat)))
                if (Total(power, level, stat, strength) != 0f && Components(stat).Length != 0 && !ReadBack(stat, unbound)) missing.Add(stat);
            return missing;
        }

        /// <summary>
        /// Lists the nonzero stats that cannot be read back, including those with no field such as
        /// PoisonResist or WoodcuttingSpeed, as a bracketed, space-separated string that is "[]"
        /// when every stat reads back.
        /// </summary>
        public static string DescribeUnverified(string power, int level, float strength = 100f, ICollection<MasteryStat> unbound = null)
        {
            var rows = new List<string>();
            foreach (MasteryStat stat in Enum.GetValues(typeof(MasteryStat)))
                if (Total(power, level, stat, strength) != 0f && !ReadBack(stat, unbound)) rows.Add(stat.ToString());
            return "[" + string.Join(" ", rows.ToArray()) + "]";
        }

        /// <summary>
        /// Formats each nonzero stat in enum order with up to two decimals in invariant culture;
        /// e.g. GP_Bonemass level 3 yields the rows HealthRegen=0.05 and PoisonResist=0.5.
        /// </summary>
        public static string Describe(string power, int level, float strength = 100f)
        {
            var rows = new List<string>();
            foreach (MasteryStat stat in Enum.GetValues(typeof(MasteryStat)))
            {
                float value = Total(power, level, stat, strength);
                if (value != 0f) rows.Add(stat + "=" + value.ToString("0.##", CultureInfo.InvariantCulture));
            }
            return "[" + string.Join(" ", rows.ToArray()) + "]";
        }

        /// <summary>
        /// Keys in the data dictionary are these prefixes followed by the power name.
        /// </summary>
        public const int MaxKills = 1000000;
        public const string KillPrefix = "mw.ski.kills.";
        public const string ReceiptPrefix = "mw.ski.lastkill.";

        /// <summary>
        /// "clear" removes the count and returns true with stored left null. Otherwise only plain
        /// digits parse, because NumberStyles.None rejects signs and spaces, and values beyond int
        /// range fail; e.g. "2000000" is stored as "1000000".
        /// </summary>
        public static bool TrySetKills(IDictionary<string, string> data, string power, string text, out string stored)
        {
            stored = null;
            if (data == null || string.IsNullOrEmpty(power) || !power.StartsWith("GP_", StringComparison.Ordinal) || string.IsNullOrEmpty(text)) return false;
            if (text == "clear") { data.Remove(KillPrefix + power); return true; }
            int number; if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number)) return false;
            stored = Math.Min(MaxKills, number).ToString(CultureInfo.InvariantCulture); data[KillPrefix + power] = stored; return true;
        }

        /// <summary>
        /// A missing key reads as 1 for grandfathered players and 0 otherwise; unparsable text
        /// reads as 0, and stored values are clamped to 0..MaxKills.
        /// </summary>
        public static int Kills(IDictionary<string, string> data, string power, bool grandfathered = false)
        {
            string text;
            if (data == null || !data.TryGetValue(KillPrefix + power, out text)) return grandfathered ? 1 : 0;
            int value; return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) ? Math.Max(0, Math.Min(MaxKills, value)) : 0;
        }

        /// <summary>
        /// Returns the new count, or 0 when nothing is written; a grandfathered player with no key
        /// goes from 1 to 2.
        /// </summary>
        public static int RecordKill(IDictionary<string, string> data, string power, bool grandfathered)
        {
            if (data == null || string.IsNullOrEmpty(power) || !power.StartsWith("GP_", StringComparison.Ordinal)) return 0;
            int next = Math.Min(MaxKills, Kills(data, power, grandfathered) + 1);
            data[KillPrefix + power] = next.ToString(CultureInfo.InvariantCulture); return next;
        }

        // A repeated receipt for the same power is not counted as a second kill.
        public static bool RecordDeath(IDictionary<string, string> data, string power, string receipt, bool grandfathered)
        {
            // Receipts must be 1 to 128 characters long. Only the last receipt per power is kept,
            // so receipts A, B, A count three kills; the receipt is stored after the kill is
            // counted.
            if (data == null || string.IsNullOrEmpty(power) || !power.StartsWith("GP_", StringComparison.Ordinal) || string.IsNullOrEmpty(receipt) || receipt.Length > 128) return false;
            string previous; if (data.TryGetValue(ReceiptPrefix + power, out previous) && previous == receipt)
            { return false; }
            RecordKill(data, power, grandfathered); data[ReceiptPrefix + power] = receipt; return true;
        }

        public static bool CountsKill(string power, string prefab)
        {
            // GP_DeepNorth and GP_Queen count only one specific prefab each; any other power
            // counts any non-empty prefab.
            if (power == "GP_DeepNorth") return prefab == "FrozenKing_p3";
            if (power == "GP_Queen") return prefab == "SeekerQueen";
            return !string.IsNullOrEmpty(power) && !string.IsNullOrEmpty(prefab);
        }

        /// <summary>
        /// Returns the first link that matches both prefab and key and has a GP_ power, skipping
        /// null links; returns null when none match.
        /// </summary>
        public static string Power(IEnumerable<BossLink> links, string prefab, string key)
        {
            if (links != null) foreach (BossLink link in links)
                {
                    if (link == null) continue;
                    if (link.Prefab == prefab && link.Key == key && !string.IsNullOrEmpty(link.Power) && link.Power.StartsWith("GP_", StringComparison.Ordinal)) return link.Power;
                }
            return null;
        }

        /// <summary>
        /// Levels above MaxLevel behave as MaxLevel, and an unknown or null power gives an empty
        /// list.
        /// </summary>
        public static IReadOnlyList<MasteryEntry> Entries(string power, int level)
        {
            var rows = new List<MasteryEntry>();
            MasteryEntry[] table;
            if (power == null || !Tables.TryGetValue(power, out table)) return rows;
            foreach (MasteryEntry entry in table)
                if (entry.Level <= Math.Min(MaxLevel, level)) rows.Add(entry);
            return rows;
        }

        /// <summary>
        /// Sums the values of rows unlocked up to the level for one stat, then scales by strength;
        /// e.g. GP_Eikthyr level 5 RunStamina is -.05 + -.05 = -.1, which becomes -.05 at strength
        /// 50.
        /// </summary>
        public static float Total(string power, int level, MasteryStat stat, float strength = 100f)
        {
            float sum = 0f; MasteryEntry[] table; if (power == null || !Tables.TryGetValue(power, out table)) return sum;
            foreach (MasteryEntry entry in table)
                if (entry.Level <= Math.Min(MaxLevel, level) && entry.Stat == stat) sum += entry.Value;
            return sum * StrengthFactor(strength);
        }

        private static MasteryEntry E(int level, MasteryStat stat, float value) { return new MasteryEntry(level, stat, value); }

        /// <summary>
        /// Rows unlock at levels 2 through 7, so level 1 grants nothing. A stat may appear at
        /// several levels and the values sum, so GP_DeepNorth FrostResist reaches 2.5 at level 7.
        /// </summary>
        private static readonly Dictionary<string, MasteryEntry[]> Tables = new Dictionary<string, MasteryEntry[]>(StringComparer.Ordinal)
        {
            { "GP_Eikthyr", new[] { E(2, MasteryStat.RunStamina, -.05f), E(3, MasteryStat.JumpStamina, -.05f), E(4, MasteryStat.Speed, .03f), E(5, MasteryStat.RunStamina, -.05f), E(6, MasteryStat.StaminaRegen, .1f), E(7, MasteryStat.Speed, .03f) } },
            { "GP_TheElder", new[] { E(2, MasteryStat.WoodcuttingSpeed, .1f), E(3, MasteryStat.MiningSpeed, .1f), E(4, MasteryStat.ToolStamina, -.05f), E(5, MasteryStat.WoodcuttingSpeed, .1f), E(6, MasteryStat.MiningSpeed, .1f), E(7, MasteryStat.ToolStamina, -.05f) } },
            { "GP_Bonemass", new[] { E(2, MasteryStat.HealthRegen, .05f), E(3, MasteryStat.PoisonResist, .5f), E(4, MasteryStat.HealthRegen, .1f), E(5, MasteryStat.Stagger, -.05f), E(6, MasteryStat.PoisonResist, 1), E(7, MasteryStat.HealthRegen, .15f) } },
            { "GP_Moder", new[] { E(2, MasteryStat.FrostResist, .5f), E(3, MasteryStat.SwimSpeed, .05f), E(4, MasteryStat.FrostResist, 1), E(5, MasteryStat.SwimStamina, -.1f), E(6, MasteryStat.ColdStaminaRegen, .1f), E(7, MasteryStat.SwimSpeed, .1f) } },
            { "GP_Yagluth", new[] { E(2, MasteryStat.EitrRegen, .05f), E(3, MasteryStat.MagicResist, .1f), E(4, MasteryStat.EitrRegen, .1f), E(5, MasteryStat.EitrPerSecond, 1), E(6, MasteryStat.MagicResist, .15f), E(7, MasteryStat.EitrRegen, .15f) } },
            { "GP_Queen", new[] { E(2, MasteryStat.HealthRegen, .05f), E(3, MasteryStat.CarryWeight, 25), E(4, MasteryStat.PoisonResist, .5f), E(5, MasteryStat.EitrRegen, .05f), E(6, MasteryStat.CarryWeight, 50), E(7, MasteryStat.HealthRegen, .1f) } },
            { "GP_Fader", new[] { E(2, MasteryStat.Damage, .03f), E(3, MasteryStat.AllRegen, .05f), E(4, MasteryStat.Damage, .03f), E(5, MasteryStat.CarryWeight, 25), E(6, MasteryStat.AllRegen, .05f), E(7, MasteryStat.Damage, .03f), E(7, MasteryStat.AllResist, .1f) } },
            { "GP_DeepNorth", new[] { E(2, MasteryStat.FrostResist, .5f), E(3, MasteryStat.ColdStaminaRegen, .05f), E(4, MasteryStat.FrostResist, 1), E(5, MasteryStat.HealthRegen, .05f), E(6, MasteryStat.IceSpeed, .1f), E(7, MasteryStat.FrostResist, 1), E(7, MasteryStat.HealthRegen, .1f) } }
        };

        /// <summary>
        /// Stats not listed here have no field, so ReadBack returns false for them unless
        /// Components routes them through listed stats, as it does for AllRegen and IceSpeed.
        /// </summary>
        public static readonly KeyValuePair<MasteryStat, string>[] FieldMap = new[]
        {
            new KeyValuePair<MasteryStat,string>(MasteryStat.RunStamina,"m_runStaminaDrainModifier"),
            new KeyValuePair<MasteryStat,string>(MasteryStat.JumpStamina,"m_jumpStaminaUseModifier"),
            new KeyValuePair<MasteryStat,string>(MasteryStat.Speed,"m_speedModifier"),
            new KeyValuePair<MasteryStat,string>(MasteryStat.StaminaRegen,"m_staminaRegenMultiplier"),
            new KeyValuePair<MasteryStat,string>(MasteryStat.HealthRegen,"m_healthRegenMultiplier"),
            new KeyValuePair<MasteryStat,string>(MasteryStat.EitrRegen,"m_eitrRegenMultiplier"),
            new KeyValuePair<MasteryStat,string>(MasteryStat.Stagger,"m_staggerModifier"),
            new KeyValuePair<MasteryStat,string>(MasteryStat.SwimSpeed,"m_swimSpeedModifier"),
            new KeyValuePair<MasteryStat,string>(MasteryStat.SwimStamina,"m_swimStaminaUseModifier"),
            new KeyValuePair<MasteryStat,string>(MasteryStat.CarryWeight,"m_addMaxCarryWeight")
        };
    }
}
