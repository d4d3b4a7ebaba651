/*
 * Turns boss-power state into display text: status lines, attunement labels, tooltip lines, Roman
 * level numerals, stat totals and next-level gains. Tooltip works out the level, then calls Totals
 * and Next, which read per-stat values from PowerMasteryRules. Poison and frost are routed through
 * ElementTotal, which merges element, magic and all-resist mastery with native resistance in
 * PowerStatRules.ElementShare, then passes the result through StatCaps.Source as an equipment
 * source. PowerShareState remembers the last effect, asset, level and strength published for one
 * power, and runs its change callback only when these values differ or a published share goes
 * missing. PowerStatRules also sums a status effect's damage modifiers into one resistance per
 * element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;

namespace CyriBex.Skills
{
    public static class PowerPresentationRules
    {
        /// <summary>
        /// Untranslated text that RowTime returns for any row that is not selected.
        /// </summary>
        public const string Active = "Active";

        /// <summary>
        /// Drops the native effect only when all three hold: ttl is exactly zero, the passive is
        /// owned and rows are active. For example, ttl 0 with an owned passive and active rows
        /// gives false, while any non-zero ttl keeps the effect.
        /// </summary>
        public static bool KeepNativeEffect(float ttl, bool ownedPassive, bool rowsActive) => ttl != 0f || !ownedPassive || !rowsActive;
        public static string RowTime(bool selected, float cooldown, string ready, Func<float, string> format) => selected ? cooldown > 0f ? format(cooldown) : ready : Active;
        /// <summary>
        /// Short-circuit order means AttunementRules.IsAttuned is consulted only after the power is
        /// both earned and available.
        /// </summary>
        public static bool TrophyAttuned(IDictionary<string, string> data, string power, bool earned, bool available) => earned && available && AttunementRules.IsAttuned(data, power);
        /// <summary>
        /// overLimit is read only when attuned is true, so an unattuned power never shows "Over
        /// limit".
        /// </summary>
        public static string AttunementLabel(bool attuned, bool overLimit = false) => attuned ? overLimit ? Lang.T("skills.over_limit", "Over limit") : Lang.T("skills.attuned", "Attuned") : Lang.T("skills.not_attuned", "Not attuned");
        /// <summary>
        /// Checks run in a fixed order: unavailable wins over not earned, which wins over the
        /// attunement label. Only selected rows get a time suffix. A positive cooldown with a
        /// formatter shows the formatted time. Otherwise the caller's ready text is used, falling
        /// back to translated "Ready" when it is null or empty. For example, attuned, selected,
        /// cooldown 0 and ready null give "Attuned · Ready".
        /// </summary>
        public static string PowerLine(bool available, bool earned, bool attuned, bool selected, float cooldown, string ready, Func<float, string> format, bool overLimit = false)
        {
            if (!available) return Lang.T("skills.unavailable", "Unavailable");
            if (!earned) return Lang.T("skills.not_earned", "Not earned");
            string value = AttunementLabel(attuned, overLimit);
            if (!selected) return value;
            string time = cooldown > 0f && format != null ? format(cooldown) : string.IsNullOrEmpty(ready) ? Lang.T("skills.ready", "Ready") : ready;
            return value + " · " + time;
        }

        /// <summary>
        /// Known power ids map to translated boss names. An unknown id starting with "GP_" shows
        /// the rest after the prefix, so "GP_Foo" becomes "Foo". Null or any other id becomes
        /// "Power".
        /// </summary>
        public static string Boss(string power)
        {
            switch (power)
            {
                case "GP_Eikthyr": return Lang.T("skills.eikthyr", "Eikthyr");
                case "GP_TheElder": return Lang.T("skills.the_elder", "The Elder");
                case "GP_Bonemass": return Lang.T("skills.bonemass", "Bonemass");
                case "GP_Moder": return Lang.T("skills.moder", "Moder");
                case "GP_Yagluth": return Lang.T("skills.yagluth", "Yagluth");
                case "GP_Queen": return Lang.T("skills.the_queen", "The Queen");
                case "GP_Fader": return Lang.T("skills.fader", "Fader");
                case "GP_DeepNorth": return Lang.T("skills.frozen_king", "Frozen King");
                default: return power != null && power.StartsWith("GP_", StringComparison.Ordinal) ? power.Substring(3) : Lang.T("skills.power", "Power");
            }
        }

        /// <summary>
        /// Any stat without a case falls back to its enum name. IceSpeed is labelled just "Speed".
        /// </summary>
        public static string Stat(MasteryStat stat)
        {
            switch (stat)
            {
                case MasteryStat.RunStamina: return Lang.T("skills.run_stamina", "Run stamina");
                case MasteryStat.JumpStamina: return Lang.T("skills.jump_stamina", "Jump stamina");
                case MasteryStat.WoodcuttingSpeed: return Lang.T("skills.woodcutting_speed", "Woodcutting speed");
                case MasteryStat.MiningSpeed: return Lang.T("skills.mining_speed", "Mining speed");
                case MasteryStat.ToolStamina: return Lang.T("skills.tool_stamina", "Tool stamina");
                case MasteryStat.StaminaRegen: return Lang.T("skills.stamina_regen", "Stamina regen");
                case MasteryStat.HealthRegen: return Lang.T("skills.health_regen", "Health regen");
                case MasteryStat.EitrRegen: return Lang.T("skills.eitr_regen", "Eitr regen");
                case MasteryStat.PoisonResist: return Lang.T("skills.poison_resist", "Poison resist");
                case MasteryStat.FrostResist: return Lang.T("skills.frost_resist", "Frost resist");
                case MasteryStat.MagicResist: return Lang.T("skills.magic_resist", "Magic resist");
                case MasteryStat.AllResist: return Lang.T("skills.all_resist", "All resist");
                case MasteryStat.AllRegen: return Lang.T("skills.all_regen", "All regen");
                case MasteryStat.ColdStaminaRegen: return Lang.T("skills.cold_stamina_regen", "Cold stamina regen");
                case MasteryStat.SwimSpeed: return Lang.T("skills.swim_speed", "Swim speed");
                case MasteryStat.SwimStamina: return Lang.T("skills.swim_stamina", "Swim stamina");
                case MasteryStat.CarryWeight: return Lang.T("skills.carry_weight", "Carry weight");
                case MasteryStat.EitrPerSecond: return Lang.T("skills.eitr", "Eitr");
                case MasteryStat.IceSpeed: return Lang.T("skills.speed", "Speed");
                default: return stat.ToString();
            }
        }

        /// <summary>
        /// IceSpeed ignores entry.Value and always starts from 0.03. Every value is multiplied by
        /// StrengthFactor(strength, true). Carry weight and eitr per second are shown raw; all
        /// others are multiplied by 100 as percents. Negative values carry their own minus sign;
        /// others get "+". With a factor of 1, a 0.05 run-stamina entry prints "Run stamina +5%".
        /// </summary>
        public static string Delta(MasteryEntry entry, float strength = 100f)
        {
            float value = (entry.Stat == MasteryStat.IceSpeed ? 0.03f : entry.Value) * PowerMasteryRules.StrengthFactor(strength, true);
            bool flat = entry.Stat == MasteryStat.CarryWeight || entry.Stat == MasteryStat.EitrPerSecond;
            return Stat(entry.Stat) + " " + (value < 0f ? "" : "+") + (value * (flat ? 1f : 100f)).ToString("0.##", CultureInfo.InvariantCulture) + (entry.Stat == MasteryStat.EitrPerSecond ? "/s" : flat ? "" : "%");
        }

        /// <summary>
        /// Level 7 or above reads "Mastered" and level 0 or below reads "Next: vanilla power".
        /// Otherwise only entries for exactly level + 1 are listed. For poison and frost, the shown
        /// gain is the change in the element total, so native resistance and StatCaps limits shrink
        /// or hide it. For example, totals of 0.40 before and 0.55 after produce an entry worth
        /// 0.15. That entry is formatted at strength 100 because strength is already inside both
        /// totals.
        /// </summary>
        public static string Next(string power, int level, float strength = 100f, Func<Stat, float> nativeResistance = null)
        {
            if (level >= PowerMasteryRules.MaxLevel) return Lang.T("skills.mastered", "Mastered");
            if (level <= 0) return Lang.T("skills.next_vanilla_power", "Next: vanilla power");
            List<string> parts = new List<string>();
            foreach (MasteryEntry entry in PowerMasteryRules.Entries(power, level + 1))
            {
                if (entry.Level != level + 1) continue;
                if (CappedElement(entry.Stat) is Stat visibleStat)
                {
                    float native = nativeResistance == null ? 0f : nativeResistance(visibleStat);
                    float before = ElementTotal(visibleStat, power, level, strength, native);
                    float after = ElementTotal(visibleStat, power, level + 1, strength, native);
                    if (after > before) parts.Add(Delta(new MasteryEntry(entry.Level, entry.Stat, after - before), 100f));
                }
                else parts.Add(Delta(entry, strength));
            }
            // Returns an empty string when no gain is visible, and Tooltip still adds that as a
            // line.
            return parts.Count == 0 ? "" : Lang.T("skills.next", "Next: {0}", string.Join(", ", parts));
        }

        /// <summary>
        /// Walks every MasteryStat value. AllRegen and IceSpeed are skipped, and zero amounts are
        /// left out. Poison and frost go through AddResistance, magic resist is labelled "Spirit
        /// resist" and all-resist is labelled "Other damage resist". Level 0 or below yields an
        /// empty string.
        /// </summary>
        public static string Totals(string power, int level, float strength = 100f, Func<Stat, float> nativeResistance = null, bool timedCast = false)
        {
            if (level <= 0) return "";
            List<string> parts = new List<string>();
            foreach (MasteryStat stat in Enum.GetValues(typeof(MasteryStat)))
                switch (stat)
                {
                    case MasteryStat.AllRegen:
                    case MasteryStat.IceSpeed:
                        break;
                    default:
                        if (CappedElement(stat) is Stat element)
                            AddResistance(parts, element, power, level, strength, nativeResistance, timedCast);
                        else
                        {
                            float value = PowerMasteryRules.MappedDelta(power, level, stat, strength);
                            if (value != 0f) parts.Add(stat == MasteryStat.MagicResist
                                ? ResistanceText(Lang.T("skills.spirit_resist", "Spirit resist"), value)
                                : stat == MasteryStat.AllResist ? ResistanceText(Lang.T("skills.other_damage_resist", "Other damage resist"), value) : Amount(stat, value));
                        }
                        break;
                }
            // Fire and lightning have no MasteryStat of their own, so they are appended last,
            // after the loop. Through ElementShare they still pick up magic and all-resist
            // mastery.
            AddResistance(parts, CyriBex.Core.Stat.FireResistance, power, level, strength, nativeResistance, timedCast);
            AddResistance(parts, CyriBex.Core.Stat.LightningResistance, power, level, strength, nativeResistance, timedCast);
            return string.Join(", ", parts);
        }

        private static void AddResistance(List<string> parts, Stat stat, string power, int level, float strength, Func<Stat, float> nativeResistance, bool timedCast)
        {
            float native = nativeResistance != null ? nativeResistance(stat) : 0f;
            // Without timedCast, native resistance is added inside ElementTotal. With timedCast,
            // the mastery total is computed without native and then combined multiplicatively. For
            // example, mastery 0.2 with ResistanceFactor 0.5 gives 1 - 0.8 * 0.5 = 0.6.
            float value = timedCast ? 1f - (1f - ElementTotal(stat, power, level, strength, 0f)) * PowerMasteryRules.ResistanceFactor(native) : ElementTotal(stat, power, level, strength, native);
            // Zero or negative totals are not shown.
            if (value <= 0f) return;
            string label;
            switch (stat)
            {
                case CyriBex.Core.Stat.FireResistance: label = Lang.T("skills.fire_resist", "Fire resist"); break;
                case CyriBex.Core.Stat.LightningResistance: label = Lang.T("skills.lightning_resist", "Lightning resist"); break;
                case CyriBex.Core.Stat.FrostResistance: label = Stat(MasteryStat.FrostResist); break;
                // Any stat other than fire, lightning or frost is labelled as poison.
                default: label = Stat(MasteryStat.PoisonResist); break;
            }
            parts.Add(ResistanceText(label, value));
        }

        /// <summary>
        /// Converts the fraction to a percent rounded to two decimals, away from zero, with no sign
        /// prefix; 0.4 prints "40%".
        /// </summary>
        private static string ResistanceText(string label, float value) => label + " " + Math.Round(value * 100f, 2, MidpointRounding.AwayFromZero).ToString("0.##", CultureInfo.InvariantCulture) + "%";

        /// <summary>
        /// Displayed poison, frost, fire and lightning totals all come from this path, which passes
        /// the combined share to StatCaps.Source as an equipment contribution.
        /// </summary>
        private static float ElementTotal(Stat stat, string power, int level, float strength, float native)
        {
            return StatCaps.Source(stat, StatSource.Equipment, PowerStatRules.ElementShare(stat, power, level, strength, native));
        }

        /// <summary>
        /// Null name becomes empty, and a numeral is added only for levels 1 to 7. For example,
        /// "Eikthyr", 3 and "Run stamina +10%" give "Eikthyr III: Run stamina +10%".
        /// </summary>
        public static string RowName(string name, int level, string totals)
        {
            string result = name ?? "";
            if (level >= 1 && level <= PowerMasteryRules.MaxLevel) result += " " + Roman(level);
            return string.IsNullOrEmpty(totals) ? result : result + ": " + totals;
        }

        /// <summary>
        /// Outside 1 to 7 this falls back to decimal digits, but RowName calls it only inside that
        /// range.
        /// </summary>
        private static string Roman(int level)
        {
            switch (level)
            {
                case 1: return "I";
                case 2: return "II";
                case 3: return "III";
                case 4: return "IV";
                case 5: return "V";
                case 6: return "VI";
                case 7: return "VII";
                default: return level.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Formats like Delta but rounds to two decimals first. Carry weight 12.5 prints "+12.5",
        /// and eitr 0.5 prints "+0.5/s".
        /// </summary>
        private static string Amount(MasteryStat stat, float value)
        {
            bool flat = stat == MasteryStat.CarryWeight || stat == MasteryStat.EitrPerSecond;
            string number = Math.Round(flat ? value : value * 100f, 2, MidpointRounding.AwayFromZero).ToString("0.##", CultureInfo.InvariantCulture);
            string sign = value < 0f ? "" : "+";
            string unit = stat == MasteryStat.EitrPerSecond ? "/s" : flat ? "" : "%";
            return Stat(stat) + " " + sign + number + unit;
        }

        /// <summary>
        /// Only poison and frost mastery map to an element stat. Every other stat returns null and
        /// is shown as a plain amount.
        /// </summary>
        private static Stat? CappedElement(MasteryStat stat)
        {
            if (stat == MasteryStat.PoisonResist) return CyriBex.Core.Stat.PoisonResistance;
            if (stat == MasteryStat.FrostResist) return CyriBex.Core.Stat.FrostResistance;
            return null;
        }

        /// <summary>
        /// Lines come in order: boss name, status, kills, level, totals when there are any, then
        /// the Next line, which is always added even when empty. Status checks unavailable first,
        /// then disabled ("Off"), then earned. Kills are clamped to 0..1000000 for display only,
        /// while the level uses the raw count. Totals are shown without timedCast.
        /// </summary>
        public static string[] Tooltip(string power, bool earned, int kills, bool available, float strength = 100f, bool enabled = true, Func<Stat, float> nativeResistance = null)
        {
            int level = PowerMasteryRules.Level(earned, kills);
            List<string> lines = new List<string>
            {
                Boss(power),
                available ? enabled ? earned ? Lang.T("skills.earned", "Earned") : Lang.T("skills.not_earned", "Not earned") : Lang.T("skills.off", "Off") : Lang.T("skills.unavailable", "Unavailable"),
                "Kills " + Math.Max(0, Math.Min(PowerMasteryRules.MaxKills, kills)).ToString(CultureInfo.InvariantCulture),
                "Level " + level + " / " + PowerMasteryRules.MaxLevel
            };
            string totals = Totals(power, level, strength, nativeResistance);
            if (totals.Length > 0) lines.Add(totals);
            lines.Add(Next(power, level, strength, nativeResistance));
            return lines.ToArray();
        }
        /// <summary>
        /// Drops the first line (the boss name), joins the rest with newlines and trims the
        /// trailing whitespace an empty Next line leaves behind. Null or fewer than two lines give
        /// "".
        /// </summary>
        public static string MasteryBlock(string[] lines) => lines == null || lines.Length < 2 ? "" : string.Join("\n", lines, 1, lines.Length - 1).TrimEnd();
    }

    /// <summary>
    /// Tracks one power's published share of a shared effect. The callback passed in runs on each
    /// real change: a differing publish, or a published share being marked missing.
    /// </summary>
    internal class PowerShareState<T> where T : class
    {
        private T _asset;
        private int _level;
        private float _strength;
        private bool _published;
        private readonly Action _changed;

        internal T Effect { get; private set; }
        internal bool Added { get; private set; }

        internal PowerShareState(Action changed) => _changed = changed;

        /// <summary>
        /// True only while published and holding this exact instance; equal but different objects
        /// do not match.
        /// </summary>
        internal bool IsCurrent(T effect) => _published && ReferenceEquals(Effect, effect);

        /// <summary>
        /// Does nothing when effect and asset are the same references and added, level and strength
        /// are exactly equal. Republishing strength 100 as 100 is silent, while 100 to 90
        /// overwrites and notifies.
        /// </summary>
        internal void Publish(T effect, T asset, bool added, int level, float strength)
        {
            if (_published && ReferenceEquals(Effect, effect) && ReferenceEquals(_asset, asset)
                && Added == added && _level == level && _strength == strength) return;
            Effect = effect;
            _asset = asset;
            Added = added;
            _level = level;
            _strength = strength;
            _published = true;
            _changed();
        }

        /// <summary>
        /// Clears only the published flag, keeping Effect and the asset. It notifies once per
        /// published-to-missing change, and repeated calls stay silent.
        /// </summary>
        internal void MarkMissing()
        {
            if (!_published) return;
            _published = false;
            _changed();
        }

        /// <summary>
        /// The callback runs while Effect is still set, and the references are cleared afterwards.
        /// Because _published is then false, the next Publish always notifies.
        /// </summary>
        internal void Release()
        {
            MarkMissing();
            _asset = Effect = null;
            Added = false;
        }
    }

    internal static class PowerStatRules
    {
        /// <summary>
        /// Returns the negative part of native plus mastery, floored at zero; a timed cast ignores
        /// native. For example, native -0.2 and mastery 0.05, not timed, give 0.15.
        /// </summary>
        internal static float Cost(float native, float mastery, bool timed)
            => Math.Max(0f, -(timed ? 0f : native) - mastery);

        /// <summary>
        /// Returns the positive part of native plus mastery. For example, native 0.5 and mastery
        /// 0.1 give 0.6, or 0.1 when timed.
        /// </summary>
        internal static float Bonus(float native, float mastery, bool timed)
            => Math.Max(0f, (timed ? 0f : native) + mastery);

        /// <summary>
        /// Element, magic and all-resist mastery simply add before Bonus floors the sum at zero.
        /// </summary>
        internal static float Element(float native, float mastery, float magic, float allResist, bool timed)
            => Bonus(native, mastery + magic + allResist, timed);

        /// <summary>
        /// For fire and lightning the element term is 0, so only magic, all-resist and native
        /// count. This path is always treated as not timed.
        /// </summary>
        internal static float ElementShare(Stat stat, string power, int level, float strength, float native)
        {
            float element = stat == Stat.PoisonResistance ? PowerMasteryRules.Total(power, level, MasteryStat.PoisonResist, strength)
                : stat == Stat.FrostResistance ? PowerMasteryRules.Total(power, level, MasteryStat.FrostResist, strength)
                : 0f;
            return Element(native, element, PowerMasteryRules.Total(power, level, MasteryStat.MagicResist, strength), PowerMasteryRules.Total(power, level, MasteryStat.AllResist, strength), false);
        }

        /// <summary>
        /// Adds Resistance for every modifier pair whose damage type maps to this stat, so two
        /// Resistant fire pairs give 1.0. A null asset or null mod list gives 0.
        /// </summary>
        internal static float NativeResistance(SE_Stats asset, Stat stat)
        {
            float total = 0f;
            if (asset?.m_mods != null) foreach (HitData.DamageModPair pair in asset.m_mods)
                    if (Element(pair.m_type) == stat) total += Resistance(pair.m_modifier);
            return total;
        }

        /// <summary>
        /// Immune and Ignore both count as full resistance. Any other modifier gives 0, so nothing
        /// here is ever negative.
        /// </summary>
        internal static float Resistance(HitData.DamageModifier modifier)
        {
            switch (modifier)
            {
                case HitData.DamageModifier.SlightlyResistant: return 0.25f;
                case HitData.DamageModifier.Resistant: return 0.5f;
                case HitData.DamageModifier.VeryResistant: return 0.75f;
                case HitData.DamageModifier.Immune:
                case HitData.DamageModifier.Ignore: return 1f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Only fire, frost, lightning and poison map to a stat. Other damage types return null and
        /// are skipped by NativeResistance.
        /// </summary>
        internal static Stat? Element(HitData.DamageType type)
        {
            switch (type)
            {
                case HitData.DamageType.Fire: return Stat.FireResistance;
                case HitData.DamageType.Frost: return Stat.FrostResistance;
                case HitData.DamageType.Lightning: return Stat.LightningResistance;
                case HitData.DamageType.Poison: return Stat.PoisonResistance;
                default: return null;
            }
        }

        /// <summary>
        /// The four element resistance stats, in the order fire, frost, lightning, poison.
        /// </summary>
        internal static readonly Stat[] Elements = { Stat.FireResistance, Stat.FrostResistance, Stat.LightningResistance, Stat.PoisonResistance };
    }
}
