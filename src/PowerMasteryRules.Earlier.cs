/*
 * Computes boss-power mastery bonuses and formats them for display. PowerMasteryRules holds a
 * per-power table of stat bonuses unlocked at levels 2 to 7. It derives a level from a kill count
 * stored as text in a string dictionary, totals and scales bonuses by a strength percentage, and
 * checks which stats can be read back through named fields. PowerPresentationRules turns the same
 * totals and next-level entries into tooltip and row text. Every lookup goes through Total or
 * Entries, and both cap the level at MaxLevel before summing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.Skills
{
 public static class PowerMasteryRules
 {
  /// <summary>
  /// Ceiling for both Level and the per-power entry filters; no table entry has a level above this.
  /// </summary>
  public const int MaxLevel = 7;
  /// <summary>
  /// Stored and displayed kill counts are clamped to this, so RecordKill stops growing at one
  /// million.
  /// </summary>
  public const int MaxKills = 1_000_000;
  /// <summary>
  /// Joined with the power id to form dictionary keys, e.g. KillPrefix + "GP_Moder".
  /// </summary>
  public const string KillPrefix = "mw.ski.kills.";
  /// <summary>
  /// Keyed like KillPrefix, but holds the last death receipt that RecordDeath uses to ignore
  /// repeats.
  /// </summary>
  public const string ReceiptPrefix = "mw.ski.lastkill.";
  static MasteryEntry E(int level, MasteryStat stat, float value)
  {
   return new MasteryEntry(level, stat, value);
  }
  /// <summary>
  /// Ordinal keys, so power ids must match case exactly. Each entry is a bonus that applies at its
  /// level and every higher one. Levels run from 2 to 7, so level 1 adds nothing. GP_Fader and
  /// GP_DeepNorth carry two entries at level 7.
  /// </summary>
  static readonly Dictionary<string, MasteryEntry[]> Tables = new Dictionary<string, MasteryEntry[]>(StringComparer.Ordinal)
  {
   {
    "GP_Eikthyr",
    new[]
    {
     E(2, MasteryStat.RunStamina, -0.05f),
     E(3, MasteryStat.JumpStamina, -0.05f),
     E(4, MasteryStat.Speed, +0.03f),
     E(5, MasteryStat.RunStamina, -0.05f),
     E(6, MasteryStat.StaminaRegen, +0.10f),
     E(7, MasteryStat.Speed, +0.03f)
    }
   },
   {
    "GP_TheElder",
    new[]
    {
     E(2, MasteryStat.WoodcuttingSpeed, +0.10f),
     E(3, MasteryStat.MiningSpeed, +0.10f),
     E(4, MasteryStat.ToolStamina, -0.05f),
     E(5, MasteryStat.WoodcuttingSpeed, +0.10f),
     E(6, MasteryStat.MiningSpeed, +0.10f),
     E(7, MasteryStat.ToolStamina, -0.05f)
    }
   },
   {
    "GP_Bonemass",
    new[]
    {
     E(2, MasteryStat.HealthRegen, +0.05f),
     E(3, MasteryStat.PoisonResist, +0.50f),
     E(4, MasteryStat.HealthRegen, +0.10f),
     E(5, MasteryStat.Stagger, -0.05f),
     E(6, MasteryStat.PoisonResist, +1.00f),
     E(7, MasteryStat.HealthRegen, +0.15f)
    }
   },
   {
    "GP_Moder",
    new[]
    {
     E(2, MasteryStat.FrostResist, +0.50f),
     E(3, MasteryStat.SwimSpeed, +0.05f),
     E(4, MasteryStat.FrostResist, +1.00f),
     E(5, MasteryStat.SwimStamina, -0.10f),
     E(6, MasteryStat.ColdStaminaRegen, +0.10f),
     E(7, MasteryStat.SwimSpeed, +0.10f)
    }
   },
   {
    "GP_Yagluth",
    new[]
    {
     E(2, MasteryStat.EitrRegen, +0.05f),
     E(3, MasteryStat.MagicResist, +0.10f),
     E(4, MasteryStat.EitrRegen, +0.10f),
     E(5, MasteryStat.EitrPerSecond, +1.00f),
     E(6, MasteryStat.MagicResist, +0.15f),
     E(7, MasteryStat.EitrRegen, +0.15f)
    }
   },
   {
    "GP_Queen",
    new[]
    {
     E(2, MasteryStat.HealthRegen, +0.05f),
     E(3, MasteryStat.CarryWeight, +25f),
     E(4, MasteryStat.PoisonResist, +0.50f),
     E(5, MasteryStat.EitrRegen, +0.05f),
     E(6, MasteryStat.CarryWeight, +50f),
     E(7, MasteryStat.HealthRegen, +0.10f)
    }
   },
   {
    "GP_Fader",
    new[]
    {
     E(2, MasteryStat.Damage, +0.03f),
     E(3, MasteryStat.AllRegen, +0.05f),
     E(4, MasteryStat.Damage, +0.03f),
     E(5, MasteryStat.CarryWeight, +25f),
     E(6, MasteryStat.AllRegen, +0.05f),
     E(7, MasteryStat.Damage, +0.03f),
     E(7, MasteryStat.AllResist, +0.10f)
    }
   },
   {
    "GP_DeepNorth",
    new[]
    {
     E(2, MasteryStat.FrostResist, +0.50f),
     E(3, MasteryStat.ColdStaminaRegen, +0.05f),
     E(4, MasteryStat.FrostResist, +1.00f),
     E(5, MasteryStat.HealthRegen, +0.05f),
     E(6, MasteryStat.IceSpeed, +0.10f),
     E(7, MasteryStat.FrostResist, +1.00f),
     E(7, MasteryStat.HealthRegen, +0.10f)
    }
   }
  };

  /// <summary>
  /// Ten stats that have a named field. Components and ReadBack treat any stat missing here, other
  /// than AllRegen and IceSpeed, as not readable. Unbound passes each field name to its callback.
  /// </summary>
  public static readonly KeyValuePair<MasteryStat, string>[] FieldMap = {
   new KeyValuePair<MasteryStat, string>(MasteryStat.RunStamina, "m_runStaminaDrainModifier"),
   new KeyValuePair<MasteryStat, string>(MasteryStat.JumpStamina, "m_jumpStaminaUseModifier"),
   new KeyValuePair<MasteryStat, string>(MasteryStat.Speed, "m_speedModifier"),
   new KeyValuePair<MasteryStat, string>(MasteryStat.StaminaRegen, "m_staminaRegenMultiplier"),
   new KeyValuePair<MasteryStat, string>(MasteryStat.HealthRegen, "m_healthRegenMultiplier"),
   new KeyValuePair<MasteryStat, string>(MasteryStat.EitrRegen, "m_eitrRegenMultiplier"),
   new KeyValuePair<MasteryStat, string>(MasteryStat.Stagger, "m_staggerModifier"),
   new KeyValuePair<MasteryStat, string>(MasteryStat.SwimSpeed, "m_swimSpeedModifier"),
   new KeyValuePair<MasteryStat, string>(MasteryStat.SwimStamina, "m_swimStaminaUseModifier"),
   new KeyValuePair<MasteryStat, string>(MasteryStat.CarryWeight, "m_addMaxCarryWeight")
  };

  public static bool Known(string power) { return power != null && Tables.ContainsKey(power); }
  /// <summary>
  /// Earned powers are at least level 1 even with zero kills and never exceed 7, e.g. 0 kills gives
  /// 1 and 12 kills gives 7. Unearned powers are always 0.
  /// </summary>
  public static int Level(bool earned, int kills) { return earned ? Math.Min(MaxLevel, Math.Max(1, kills)) : 0; }
  /// <summary>
  /// Takes the larger of the two active bonuses rather than their sum. NaN counts as 0 and
  /// negatives are floored at 0, e.g. woodcutting with 0.2 and mining off gives 1.2.
  /// </summary>
  public static float WorkSpeed(bool woodcutting, bool mining, float woodBonus, float miningBonus)
  {
   float W = woodcutting ? woodBonus : 0f;
   float M = mining ? miningBonus : 0f;
   return 1f + Math.Max(0f, Math.Max(float.IsNaN(W) ? 0f : W, float.IsNaN(M) ? 0f : M));
  }
  /// <summary>
  /// Scales cost only for tool use, e.g. cost 10 with delta -0.1 gives 9. A delta below -1 is
  /// floored to cost 0.
  /// </summary>
  public static float ToolStamina(float cost, bool tool, float delta)
  {
   return tool ? Math.Max(0f, cost * (1f + delta)) : cost;
  }
  /// <summary>
  /// Clamps the reduction to 0..1 and returns the remaining damage share, e.g. 0.5 gives 0.5 and
  /// 1.5 gives 0. NaN means no reduction.
  /// </summary>
  public static float ResistanceFactor(float reduction)
  {
   if (float.IsNaN(reduction)) return 1f;
   return 1f - Math.Max(0f, Math.Min(1f, reduction));
  }
  /// <summary>
  /// Converts a percentage to a multiplier. Disabled or a percentage of 0 or less gives 0. Other
  /// values clamp to 25..200, e.g. 10 gives 0.25 and 300 gives 2. NaN and infinity fall back to 100
  /// percent.
  /// </summary>
  public static float StrengthFactor(float percent, bool enabled = true)
  {
   if (!enabled) return 0f;
   if (float.IsNaN(percent) || float.IsInfinity(percent)) percent = 100f;
   return percent <= 0f ? 0f : Math.Max(25f, Math.Min(200f, percent)) / 100f;
  }
  /// <summary>
  /// The three stamina-use stats and Stagger are floored at -1, e.g. -0.95 + -0.1 gives -1. Other
  /// stats add without limit.
  /// </summary>
  public static float ApplyDelta(MasteryStat stat, float baseline, float delta)
  {
   float value = baseline + delta;
   return stat == MasteryStat.RunStamina || stat == MasteryStat.JumpStamina || stat == MasteryStat.SwimStamina || stat == MasteryStat.Stagger ? Math.Max(-1f, value) : value;
  }
  /// <summary>
  /// Total runs at the default 100 percent here and strength is applied once at the end. AllRegen
  /// folds into each of the three regen stats. Any IceSpeed bonus adds a fixed 0.03 to Speed,
  /// whatever the table value. Example: GP_Fader at level 3 gives HealthRegen 0 + 0.05 = 0.05.
  /// </summary>
  public static float MappedDelta(string power, int level, MasteryStat stat, float strength = 100f)
  {
   float value = Total(power, level, stat);
   if (stat == MasteryStat.HealthRegen || stat == MasteryStat.StaminaRegen || stat == MasteryStat.EitrRegen)
    value += Total(power, level, MasteryStat.AllRegen);
   if (stat == MasteryStat.Speed && Total(power, level, MasteryStat.IceSpeed) > 0f)
    value += 0.03f;
   return value * StrengthFactor(strength);
  }
  public static int ResistanceTier(float reduction)
  {
   // 1 or more gives tier 2, values within 0.00001 of 0.5 give tier 1, and anything else gives 0,
   // including 0.75.
   return reduction >= 1f ? 2 : Math.Abs(reduction - 0.5f) < 0.00001f ? 1 : 0;
  }
  public static float EitrOverTime(string power, int level, float dt, float strength = 100f)
  {
   // The negated comparison also rejects NaN, so zero, negative, NaN or infinite dt yields no
   // eitr.
   return !(dt > 0f) || float.IsInfinity(dt) ? 0f : Total(power, level, MasteryStat.EitrPerSecond, strength) * dt;
  }
  public static float ColdStaminaRegen(string power, int level, bool cold, float strength = 100f)
  {
   return cold ? Total(power, level, MasteryStat.ColdStaminaRegen, strength) : 0f;
  }
  /// <summary>
  /// Lists the fields a stat depends on. AllRegen needs all three regen fields and IceSpeed needs
  /// Speed. Stats without a FieldMap entry, such as PoisonResist, get an empty array.
  /// </summary>
  static MasteryStat[] Components(MasteryStat stat)
  {
   if (stat == MasteryStat.AllRegen) return new[] { MasteryStat.StaminaRegen, MasteryStat.HealthRegen, MasteryStat.EitrRegen };
   if (stat == MasteryStat.IceSpeed) return new[] { MasteryStat.Speed };
   foreach (KeyValuePair<MasteryStat, string> mapped in FieldMap)
    if (mapped.Key == stat) return new[] { stat };
   return new MasteryStat[0];
  }
  /// <summary>
  /// With a null callback every FieldMap stat is reported as missing.
  /// </summary>
  public static List<MasteryStat> Unbound(Func<string, bool> bound)
  {
   var missing = new List<MasteryStat>();
   foreach (KeyValuePair<MasteryStat, string> mapped in FieldMap)
    if (bound == null || !bound(mapped.Value)) missing.Add(mapped.Key);
   return missing;
  }
  /// <summary>
  /// Stats with no components can never be read back. Otherwise one unbound component is enough to
  /// fail, and a null collection counts as everything bound.
  /// </summary>
  public static bool ReadBack(MasteryStat stat, ICollection<MasteryStat> unbound = null)
  {
   MasteryStat[] components = Components(stat);
   if (components.Length == 0) return false;
   if (unbound != null) foreach (MasteryStat component in components) if (unbound.Contains(component)) return false;
   return true;
  }
  /// <summary>Nonzero component stats which this installation cannot safely read back.</summary>
  public static List<MasteryStat> MissingBinding(string power, int level, float strength, ICollection<MasteryStat> unbound)
  {
   // Returns an empty list when nothing is unbound. Stats with no components are skipped, unlike
   // in DescribeUnverified.
   var missing = new List<MasteryStat>();
   if (unbound == null || unbound.Count == 0) return missing;
   foreach (MasteryStat stat in Enum.GetValues(typeof(MasteryStat)))
    if (Total(power, level, stat, strength) != 0f && Components(stat).Length > 0 && !ReadBack(stat, unbound)) missing.Add(stat);
   return missing;
  }
  /// <summary>
  /// Also lists nonzero stats that have no components at all, so the result is rarely empty for
  /// powers with resist bonuses even when every field is bound.
  /// </summary>
  public static string DescribeUnverified(string power, int level, float strength = 100f, ICollection<MasteryStat> unbound = null)
  {
   var parts = new List<string>();
   foreach (MasteryStat stat in Enum.GetValues(typeof(MasteryStat)))
    if (Total(power, level, stat, strength) != 0f && !ReadBack(stat, unbound)) parts.Add(stat.ToString());
   return "[" + string.Join(" ", parts.ToArray()) + "]";
  }
  /// <summary>
  /// Output follows the enum's declaration order with invariant formatting, e.g. GP_Eikthyr level 3
  /// includes RunStamina=-0.05 and JumpStamina=-0.05.
  /// </summary>
  public static string Describe(string power, int level, float strength = 100f)
  {
   var parts = new List<string>();
   foreach (MasteryStat stat in Enum.GetValues(typeof(MasteryStat)))
   {
    float value = Total(power, level, stat, strength);
    if (value != 0f) parts.Add(stat + "=" + value.ToString("0.##", CultureInfo.InvariantCulture));
   }
   return "[" + string.Join(" ", parts.ToArray()) + "]";
  }

  public static bool TrySetKills(IDictionary<string, string> data, string power, string text, out string stored)
  {
    stored = null;
    // Only power ids starting with "GP_" are accepted, and they need not be in Tables.
    if (data == null || string.IsNullOrEmpty(power) || !power.StartsWith("GP_", StringComparison.Ordinal) || string.IsNullOrEmpty(text)) return false;
    // The literal "clear" removes the count and succeeds, leaving stored null.
    if (text == "clear") { data.Remove(KillPrefix + power); return true; }
    int parsed;
    // NumberStyles.None rejects signs, spaces and separators. Values too large for int fail the
    // parse, while in-range values above the cap store "1000000".
    if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out parsed)) return false;
    stored = Math.Min(MaxKills, parsed).ToString(CultureInfo.InvariantCulture);
    data[KillPrefix + power] = stored;
    return true;
  }
  public static int Kills(IDictionary<string, string> data, string power, bool grandfathered = false)
  {
    string raw;
    // A missing key counts as one kill when grandfathered. A present but unparseable value always
    // gives 0.
    if (data == null || !data.TryGetValue(KillPrefix + power, out raw)) return grandfathered ? 1 : 0;
    int parsed;
    return !int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) ? 0 : Math.Max(0, Math.Min(MaxKills, parsed));
  }
  /// <summary>Record a kill.</summary>
  public static int RecordKill(IDictionary<string, string> data, string power, bool grandfathered)
  {
    if (data == null || string.IsNullOrEmpty(power) || !power.StartsWith("GP_", StringComparison.Ordinal)) return 0;
    // Reading through Kills lets a grandfathered power with no entry go straight from 1 to 2.
    int value = Math.Min(MaxKills, Kills(data, power, grandfathered) + 1);
    data[KillPrefix + power] = value.ToString(CultureInfo.InvariantCulture);
    return value;
  }
  public static bool RecordDeath(IDictionary<string, string> data, string power, string receipt, bool grandfathered)
  {
    // Receipts must be nonempty and at most 128 characters.
    if (data == null || string.IsNullOrEmpty(power) || !power.StartsWith("GP_", StringComparison.Ordinal) || string.IsNullOrEmpty(receipt) || receipt.Length > 128) return false;
    string existing;
    // The same receipt as last time is a repeat and is not counted. Only the most recent receipt
    // per power is kept.
    if (data.TryGetValue(ReceiptPrefix + power, out existing) && existing == receipt) return false;
    RecordKill(data, power, grandfathered);
    data[ReceiptPrefix + power] = receipt;
    return true;
  }
  public static bool CountsKill(string power, string prefab)
  {
    // GP_DeepNorth and GP_Queen count only their one named prefab. Every other nonempty power
    // accepts any nonempty prefab.
    return power == "GP_DeepNorth" ? prefab == "FrozenKing_p3" : power == "GP_Queen" ? prefab == "SeekerQueen" : !string.IsNullOrEmpty(power) && !string.IsNullOrEmpty(prefab);
  }
  public static string Power(IEnumerable<BossLink> links, string prefab, string key)
  {
   if (links != null)
    foreach (BossLink link in links)
     if (link != null && link.Prefab == prefab && link.Key == key && !string.IsNullOrEmpty(link.Power) && link.Power.StartsWith("GP_", StringComparison.Ordinal)) return link.Power;
   return null;
  }
  public static IReadOnlyList<MasteryEntry> Entries(string power, int level)
  {
   var list = new List<MasteryEntry>();
   MasteryEntry[] entries;
   if (power == null || !Tables.TryGetValue(power, out entries)) return list;
   // Only the upper bound is capped. Levels below 2 match no entry and give an empty list.
   level = Math.Min(MaxLevel, level);
   foreach (MasteryEntry e in entries) if (e.Level <= level) list.Add(e);
   return list;
  }
  public static float Total(string power, int level, MasteryStat stat, float strength = 100f)
  {
   float total = 0f;
   MasteryEntry[] entries;
   if (power == null || !Tables.TryGetValue(power, out entries)) return total;
   level = Math.Min(MaxLevel, level);
   foreach (MasteryEntry e in entries) if (e.Level <= level && e.Stat == stat) total += e.Value;
   // Example: GP_Bonemass at level 6 sums PoisonResist 0.5 + 1.0 = 1.5. At strength 50 that
   // becomes 0.75.
   return total * StrengthFactor(strength);
  }
 }

 public static class PowerPresentationRules
 {
  public const string Active = "Active";
  public static bool KeepNativeEffect(float ttl, bool ownedPassive, bool rowsActive)
  {
    // Returns false only when the ttl is exactly 0, the passive is owned and rows are active.
    return ttl != 0f || !ownedPassive || !rowsActive;
  }
  public static string RowTime(bool selected, float cooldown, string ready, Func<float, string> format)
  {
    if (!selected) return Active;
    // format is called without a null check whenever cooldown is positive.
    return cooldown > 0f ? format(cooldown) : ready;
  }
  public static string PowerLine(bool available, bool earned, bool attuned, bool selected,
   float cooldown, string ready, Func<float, string> format)
  {
    // Checks run in priority order: unavailable, then not earned, then attuned state, with time
    // text only for the selected power.
    if (!available) return Core.Lang.T("skills.unavailable", "Unavailable");
    if (!earned) return Core.Lang.T("skills.not_earned", "Not earned");
    string state = attuned ? Core.Lang.T("skills.attuned", "Attuned") : Core.Lang.T("skills.not_attuned", "Not attuned");
    if (!selected) return state;
    // A null format falls back to the ready text, and an empty ready text falls back to the
    // translated "Ready".
    string time = cooldown > 0f && format != null ? format(cooldown) : string.IsNullOrEmpty(ready) ? Core.Lang.T("skills.ready", "Ready") : ready;
    return state + " · " + time;
  }
  public static string Boss(string power)
  {
   switch (power)
   {
    case "GP_Eikthyr": return Core.Lang.T("skills.eikthyr", "Eikthyr");
    case "GP_TheElder": return Core.Lang.T("skills.the_elder", "The Elder");
    case "GP_Bonemass": return Core.Lang.T("skills.bonemass", "Bonemass");
    case "GP_Moder": return Core.Lang.T("skills.moder", "Moder");
    case "GP_Yagluth": return Core.Lang.T("skills.yagluth", "Yagluth");
    case "GP_Queen": return Core.Lang.T("skills.the_queen", "The Queen");
    case "GP_Fader": return Core.Lang.T("skills.fader", "Fader");
    case "GP_DeepNorth": return Core.Lang.T("skills.frozen_king", "Frozen King");
    // Unlisted "GP_" ids show the id without its prefix, e.g. "GP_Foo" gives "Foo". Null and other
    // ids get the generic label.
    default: return power != null && power.StartsWith("GP_", StringComparison.Ordinal) ? power.Substring(3) : Core.Lang.T("skills.power", "Power");
   }
  }
  public static string Stat(MasteryStat stat)
  {
   switch (stat)
   {
    case MasteryStat.RunStamina: return Core.Lang.T("skills.run_stamina", "Run stamina");
    case MasteryStat.JumpStamina: return Core.Lang.T("skills.jump_stamina", "Jump stamina");
    case MasteryStat.WoodcuttingSpeed: return Core.Lang.T("skills.woodcutting_speed", "Woodcutting speed");
    case MasteryStat.MiningSpeed: return Core.Lang.T("skills.mining_speed", "Mining speed");
    case MasteryStat.ToolStamina: return Core.Lang.T("skills.tool_stamina", "Tool stamina");
    case MasteryStat.StaminaRegen: return Core.Lang.T("skills.stamina_regen", "Stamina regen");
    case MasteryStat.HealthRegen: return Core.Lang.T("skills.health_regen", "Health regen");
    case MasteryStat.EitrRegen: return Core.Lang.T("skills.eitr_regen", "Eitr regen");
    case MasteryStat.PoisonResist: return Core.Lang.T("skills.poison_resist", "Poison resist");
    case MasteryStat.FrostResist: return Core.Lang.T("skills.frost_resist", "Frost resist");
    case MasteryStat.MagicResist: return Core.Lang.T("skills.magic_resist", "Magic resist");
    case MasteryStat.AllResist: return Core.Lang.T("skills.all_resist", "All resist");
    case MasteryStat.AllRegen: return Core.Lang.T("skills.all_regen", "All regen");
    case MasteryStat.ColdStaminaRegen: return Core.Lang.T("skills.cold_stamina_regen", "Cold stamina regen");
    case MasteryStat.SwimSpeed: return Core.Lang.T("skills.swim_speed", "Swim speed");
    case MasteryStat.SwimStamina: return Core.Lang.T("skills.swim_stamina", "Swim stamina");
    case MasteryStat.CarryWeight: return Core.Lang.T("skills.carry_weight", "Carry weight");
    case MasteryStat.EitrPerSecond: return Core.Lang.T("skills.eitr", "Eitr");
    // IceSpeed is labelled as plain speed, matching its fold into Speed in MappedDelta.
    case MasteryStat.IceSpeed: return Core.Lang.T("skills.speed", "Speed");
    default: return stat.ToString();
   }
  }
  public static string Delta(MasteryEntry entry, float strength = 100f)
  {
   // IceSpeed entries show the fixed 0.03 used by MappedDelta, not their table value. CarryWeight
   // and EitrPerSecond are raw amounts and the rest are percentages, e.g. CarryWeight 25 at
   // strength 50 shows "+12.5".
   float effective = (entry.Stat == MasteryStat.IceSpeed ? 0.03f : entry.Value) * PowerMasteryRules.StrengthFactor(strength);
   bool absolute = entry.Stat == MasteryStat.CarryWeight || entry.Stat == MasteryStat.EitrPerSecond;
   return Stat(entry.Stat) + " " + (effective < 0f ? "" : "+")
    + (effective * (absolute ? 1f : 100f)).ToString("0.##", CultureInfo.InvariantCulture)
    + (entry.Stat == MasteryStat.EitrPerSecond ? "/s" : absolute ? "" : "%");
  }
  public static string Next(string power, int level, float strength = 100f)
  {
   if (level >= PowerMasteryRules.MaxLevel) return Core.Lang.T("skills.mastered", "Mastered");
   if (level <= 0) return Core.Lang.T("skills.next_vanilla_power", "Next: vanilla power");
   var parts = new List<string>();
   // Entries up to the next level are filtered to exactly that level, so only newly unlocked
   // bonuses appear. An empty result gives an empty string.
   foreach (MasteryEntry entry in PowerMasteryRules.Entries(power, level + 1)) if (entry.Level == level + 1) parts.Add(Delta(entry, strength));
   return parts.Count == 0 ? "" : Core.Lang.T("skills.next", "Next: {0}", string.Join(", ", parts));
  }
  public static string Totals(string power, int level, float strength = 100f)
  {
    if (level <= 0) return "";
    var parts = new List<string>();
    foreach (MasteryStat stat in Enum.GetValues(typeof(MasteryStat)))
    {
      // Skipped because MappedDelta already folds these into the regen stats and Speed.
      if (stat == MasteryStat.AllRegen || stat == MasteryStat.IceSpeed) continue;
      float value = PowerMasteryRules.MappedDelta(power, level, stat, strength);
      if (value != 0f) parts.Add(Amount(stat, value));
    }
    return string.Join(", ", parts.ToArray());
  }
  public static string RowName(string name, int level, string totals)
  {
    string rowName = name ?? "";
    // Roman numerals are added only for levels 1 to 7, e.g. level 3 gives "Name III: totals".
    if (level >= 1 && level <= 7)
      rowName += " " + Roman(level);
    return string.IsNullOrEmpty(totals) ? rowName : rowName + ": " + totals;
  }
  static string Roman(int level)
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
  static string Amount(MasteryStat stat, float value)
  {
   if (stat == MasteryStat.PoisonResist || stat == MasteryStat.FrostResist
    || stat == MasteryStat.MagicResist || stat == MasteryStat.AllResist)
   {
    // Resist display is capped at 100 percent, so PoisonResist 1.5 shows as 100%.
    if (value > 1f) value = 1f;
   }
   bool absolute = stat == MasteryStat.CarryWeight || stat == MasteryStat.EitrPerSecond;
   // Poison and frost resist get no plus sign, but magic and all resist do.
   bool reduction = stat == MasteryStat.PoisonResist || stat == MasteryStat.FrostResist;
   // Rounds half away from zero to two places before formatting, so 0.125 percent shows as 0.13.
   double rounded = Math.Round(absolute ? value : value * 100f, 2, MidpointRounding.AwayFromZero);
   string number = rounded.ToString("0.##", CultureInfo.InvariantCulture);
   string signed = value < 0f || reduction ? "" : "+";
   string suffix = stat == MasteryStat.EitrPerSecond ? "/s" : absolute ? "" : "%";
   return Stat(stat) + " " + signed + number + suffix;
  }
  public static string[] Tooltip(string power, bool earned, int kills, bool available, float strength = 100f, bool enabled = true)
  {
   // Level uses the raw kill count, which Level caps at 7, while the kill line below clamps the
   // count only for display.
   int level = PowerMasteryRules.Level(earned, kills);
   // Status line priority: unavailable first, then off when disabled, then earned or not earned.
   var lines = new List<string> {
    Boss(power),
    available ? enabled ? earned ? Core.Lang.T("skills.earned", "Earned") : Core.Lang.T("skills.not_earned", "Not earned") : Core.Lang.T("skills.off", "Off") : Core.Lang.T("skills.unavailable", "Unavailable"),
    "Kills " + Math.Max(0, Math.Min(PowerMasteryRules.MaxKills, kills)).ToString(CultureInfo.InvariantCulture),
    "Level " + level + " / " + PowerMasteryRules.MaxLevel
   };
   string totals = Totals(power, level, strength);
   if (totals.Length > 0) lines.Add(totals);
   // Next is always appended and may be an empty string.
   lines.Add(Next(power, level, strength));
   return lines.ToArray();
  }
  public static string MasteryBlock(string[] lines)
  {
   // Drops the first line, which Tooltip fills with the boss name. TrimEnd removes the trailing
   // newline left by an empty Next line.
   return lines != null && lines.Length >= 2 ? string.Join("\n", lines, 1, lines.Length - 1).TrimEnd() : "";
  }
 }
}
