/*
 * Pure rules for boss-based scaling, skill-gain math, custom skill perks and save text, plus two
 * Harmony patch sets for mining and woodcutting. ProgressRules turns the number of defeated-boss
 * global keys into a growth factor that scales values and shortens cooldowns. SkillGainRules and
 * SkillGainBook work out and sum per-skill gains for the HUD feed. ResourceFinds carries a
 * per-thread scope from a rock-hit prefix into the drop-list postfix, so a destroyed area can add
 * one extra drop; ResourceStrikes remembers each player's last strike, so well-timed follow-up
 * hits deal more damage. Each Init registers a teardown that clears its state and unpatches.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Skills
{
    public static class ProgressRules
    {
        public const string DefeatedPrefix = "defeated_";
        /// <summary>
        /// Lowest share of the base cooldown that Cooldown may return, so a cooldown never drops
        /// below 20 percent of its base.
        /// </summary>
        public const float MinCooldownShare = 0.2f;
        /// <summary>
        /// Floor for negative modifiers in Scale, so a scaled penalty never goes past -0.9.
        /// </summary>
        public const float MinModifier = -0.9f;
        /// <summary>
        /// Default boss-defeat keys, used whenever the caller supplies no non-empty boss keys.
        /// </summary>
        public static readonly string[] ForsakenKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen",
            "defeated_fader", "defeated_frozenking_p3"
        };
        /// <summary>
        /// Counts distinct boss keys found among the global keys, ignoring case, so a key listed
        /// twice counts once. Null global keys give 0 and null entries are skipped. Example:
        /// globals {"defeated_eikthyr", "DEFEATED_EIKTHYR", "defeated_gdking"} with the default
        /// bosses give 2.
        /// </summary>
        public static int CountDefeated(IEnumerable<string> globalKeys, IEnumerable<string> bossKeys)
        {
            var defeated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (globalKeys == null) return 0;
            var boss = BossSet(bossKeys);
            foreach (string key in globalKeys)
                if (key != null && boss.Contains(key)) defeated.Add(key);
            return defeated.Count;
        }
        public static int CountDefeated(IEnumerable<string> globalKeys) { return CountDefeated(globalKeys, null); }
        /// <summary>
        /// True when the defaults would be used because bossKeys is null, empty or holds only null
        /// or empty strings.
        /// </summary>
        public static bool IsFallback(IEnumerable<string> bossKeys) { return !HasAny(bossKeys); }
        private static bool HasAny(IEnumerable<string> keys)
        {
            if (keys == null) return false;
            foreach (string key in keys) if (!string.IsNullOrEmpty(key)) return true;
            return false;
        }
        private static HashSet<string> BossSet(IEnumerable<string> bossKeys)
        {
            // Null and empty entries are dropped before the set is built; if none remain, the
            // default list is used instead.
            IEnumerable<string> keys = HasAny(bossKeys) ? Clean(bossKeys) : ForsakenKeys;
            return new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
        }
        private static IEnumerable<string> Clean(IEnumerable<string> keys)
        {
            foreach (string key in keys) if (!string.IsNullOrEmpty(key)) yield return key;
        }
        /// <summary>
        /// The first defeated boss grants no growth: 0 or 1 defeated give 0 extra, and 4 defeated
        /// give 3.
        /// </summary>
        public static int Extra(int defeated) { return Math.Max(0, defeated - 1); }
        /// <summary>
        /// Linear growth factor from extra bosses, with negative inputs treated as 0. Example:
        /// extra 3 at 10 percent per boss gives 1.3.
        /// </summary>
        public static float Growth(int extra, float percentPerBoss)
        {
            return 1 + Math.Max(0, extra) * Math.Max(0f, percentPerBoss) / 100f;
        }
        public static float Scale(ScaleKind kind, float value, float growth)
        {
            switch (kind)
            {
                case ScaleKind.Multiplier:
                    // A multiplier scales only its distance from 1, and a value within 0.000001 of
                    // 1 stays as it is. Example: 1.2 with growth 1.5 gives 1 + 0.2 * 1.5 = 1.3.
                    return Math.Abs(value - 1) < 0.000001f ? value : 1 + (value - 1) * growth;
                case ScaleKind.Modifier:
                    // Bonuses grow freely; penalties grow too but are held at MinModifier.
                    // Example: -0.5 with growth 2 gives -1, which is clamped to -0.9.
                    return value >= 0 ? value * growth : Math.Max(MinModifier, value * growth);
                default:
                    return value * growth;
            }
        }
        /// <summary>
        /// Each extra boss removes percentPerBoss percent of the base, floored at MinCooldownShare.
        /// Example: extra 3 at 30 gives a share of 0.1, raised to 0.2, so a base of 10 becomes 2.
        /// </summary>
        public static float Cooldown(float baseCooldown, int extra, float percentPerBoss)
        {
            float share = 1f - Math.Max(0, extra) * Math.Max(0f, percentPerBoss) / 100f;
            return baseCooldown * Math.Max(MinCooldownShare, share);
        }
    }

    public static class SkillGainRules
    {
        /// <summary>
        /// Only a strict level rise counts; NaN on either side gives false.
        /// </summary>
        public static bool Notifies(float levelBefore, float levelAfter)
        {
            if (float.IsNaN(levelBefore) || float.IsNaN(levelAfter)) return false;
            return levelAfter > levelBefore;
        }
        public static float Requirement(float level)
        {
            // Amount needed to finish the level that contains level, using its floor plus one.
            // Example: level 3 or 3.7 gives 4^1.5 * 0.5 + 0.5 = 4.5, and level 0 gives 1.
            return (float)(Math.Pow(Math.Floor(level + 1f), 1.5) * 0.5 + 0.5);
        }
        /// <summary>
        /// Total progress between two snapshots. The same level returns only the accumulator's
        /// growth. Otherwise each level crossed adds what it still lacked (its requirement minus
        /// the accumulator carried in, then 0 for later levels), up to 100 rounds, and the new
        /// accumulator is added. Example: level 3 acc 2 to level 4 acc 1 gives (4.5 - 2) + 1 = 3.5.
        /// A lower level or any NaN gives 0.
        /// </summary>
        public static float Gain(float levelBefore, float accBefore, float levelAfter, float accAfter)
        {
            if (float.IsNaN(levelBefore) || float.IsNaN(accBefore) || float.IsNaN(levelAfter) || float.IsNaN(accAfter))
                return 0f;
            if (levelAfter < levelBefore) return 0f;
            if (levelAfter == levelBefore)
                return accAfter > accBefore ? accAfter - accBefore : 0f;
            float gain = 0f;
            float lv = levelBefore;
            float acc = accBefore;
            for (int rounds = 0; lv < levelAfter && rounds < 100; rounds++)
            {
                gain += Math.Max(0f, Requirement(lv) - acc);
                lv += 1f;
                acc = 0f;
            }
            if (accAfter > 0f) gain += accAfter;
            return gain;
        }
        /// <summary>
        /// Share of the current level's requirement already filled, clamped to 0 to 100. A level of
        /// 100 or more gives 100, and a NaN level gives 0. Example: level 3 with accumulator 2.25
        /// gives 2.25 / 4.5 = 50.
        /// </summary>
        public static float Percent(float level, float accumulator)
        {
            if (float.IsNaN(level) || level >= 100f) return level >= 100f && !float.IsNaN(level) ? 100f : 0f;
            float req = Requirement(level);
            if (req <= 0f || float.IsNaN(accumulator)) return 0f;
            float p = accumulator / req;
            if (p < 0f) p = 0f;
            if (p > 1f) p = 1f;
            return p * 100f;
        }
        /// <summary>
        /// Uses at most two decimals in invariant culture, and negative or NaN input prints as 0.
        /// Example: 1.236 gives "1.24" and 0.004 gives "0".
        /// </summary>
        public static string Amount(float gained)
        {
            if (float.IsNaN(gained) || gained < 0f) gained = 0f;
            return gained.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Builds a row like "Run +1.5 · 50%". The percent is clamped to 0 to 100 and rounded half
        /// away from zero, so 49.5 shows 50. An empty name uses the Lang.T label for a generic
        /// skill.
        /// </summary>
        public static string Line(string name, float gained, float percent)
        {
            if (float.IsNaN(percent)) percent = 0f;
            if (percent < 0f) percent = 0f;
            if (percent > 100f) percent = 100f;
            string pct = Math.Round(percent, MidpointRounding.AwayFromZero).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            return (string.IsNullOrEmpty(name) ? Lang.T("skills.skill", "Skill") : name) + " +" + Amount(gained) + " · " + pct + "%";
        }
    }

    /// <summary>
    /// Keeps a running total per id that restarts after a quiet gap.
    /// </summary>
    public sealed class SkillGainBook
    {
        private struct Entry { public float Total; public float At; }
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Adds gain to the id's total and stamps now; if there is no entry, or at least life has
        /// passed since the last add, the total restarts. Each add moves the stamp, so the window
        /// slides. Example with life 4.5: adds of 1 at 0, 2 at 3 and 1 at 8 return 1, 3 and 1. An
        /// empty id or a NaN or non-positive gain returns 0 and changes nothing.
        /// </summary>
        public float Add(string id, float gain, float now, float life)
        {
            if (string.IsNullOrEmpty(id) || gain <= 0f || float.IsNaN(gain)) return 0f;
            Entry e;
            if (!_entries.TryGetValue(id, out e) || now - e.At >= life) e.Total = 0f;
            e.Total += gain;
            e.At = now;
            _entries[id] = e;
            return e.Total;
        }
        public void Clear() { _entries.Clear(); }
    }

    public static class SkillPerkRules
    {
        /// <summary>
        /// Ids of the four custom skills; Custom relies on them being consecutive from Sailing to
        /// Defense.
        /// </summary>
        public const int Sailing = 782001;
        public const int Foraging = 782002;
        public const int Husbandry = 782003;
        public const int Defense = 782004;
        /// <summary>
        /// Built-in skill types that NativeSkill accepts.
        /// </summary>
        public static readonly int[] Native =
        {
            (int)global::Skills.SkillType.Swords, (int)global::Skills.SkillType.Knives, (int)global::Skills.SkillType.Clubs,
            (int)global::Skills.SkillType.Polearms, (int)global::Skills.SkillType.Spears, (int)global::Skills.SkillType.Blocking,
            (int)global::Skills.SkillType.Axes, (int)global::Skills.SkillType.Bows, (int)global::Skills.SkillType.ElementalMagic,
            (int)global::Skills.SkillType.BloodMagic, (int)global::Skills.SkillType.Unarmed, (int)global::Skills.SkillType.Pickaxes,
            (int)global::Skills.SkillType.WoodCutting, (int)global::Skills.SkillType.Crossbows, (int)global::Skills.SkillType.Jump,
            (int)global::Skills.SkillType.Sneak, (int)global::Skills.SkillType.Run, (int)global::Skills.SkillType.Swim,
            (int)global::Skills.SkillType.Fishing, (int)global::Skills.SkillType.Cooking, (int)global::Skills.SkillType.Farming,
            (int)global::Skills.SkillType.Crafting, (int)global::Skills.SkillType.Dodge, (int)global::Skills.SkillType.Ride
        };
        public static bool Custom(int id) { return id >= Sailing && id <= Defense; }
        public static bool NativeSkill(int id) { return Array.IndexOf(Native, id) >= 0; }
        /// <summary>
        /// Counts full 25-level steps within 0 to 100, truncated: 24.9 gives 0, 49.9 gives 1 and
        /// 100 gives 4. NaN or infinity gives 0.
        /// </summary>
        public static int Milestone(float level)
        {
            if (!Finite(level)) return 0;
            return (int)(Math.Max(0f, Math.Min(100f, level)) / 25f);
        }
        /// <summary>
        /// 2.5 percent per milestone, so at most 0.1 at level 100.
        /// </summary>
        public static float Bonus(float level) { return Milestone(level) * 0.025f; }
        /// <summary>
        /// Reduces a positive finite cost by Bonus. Example: cost 10 at level 50 gives 10 * 0.95 =
        /// 9.5. Zero, negative, NaN or infinite costs come back unchanged.
        /// </summary>
        public static float Cost(float cost, float level)
        {
            if (cost <= 0f || !Finite(cost)) return cost;
            return cost * (1f - Bonus(level));
        }
        /// <summary>
        /// True only when succeeded is set and hold, alt and commandable are all false.
        /// </summary>
        public static bool TrainsHusbandryFromPet(bool succeeded, bool hold, bool alt, bool commandable)
        {
            return succeeded && !hold && !alt && !commandable;
        }
        /// <summary>
        /// Raises a factor in [0, 1) by Bonus, capped at 1; for example, 0.95 at level 100 gives 1.
        /// Negative or non-finite factors, and factors already at 1 or more, are returned
        /// unchanged.
        /// </summary>
        public static float NativeFactor(float factor, float level)
        {
            if (!Finite(factor) || factor < 0f || factor >= 1f) return factor;
            return Math.Min(1f, factor + Bonus(level));
        }
        public static string SaveKey(int id)
        {
            return "mw.skills.v1." + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        public static bool Finite(float n) { return !float.IsNaN(n) && !float.IsInfinity(n); }
        /// <summary>
        /// Round-trip "R" formatting in invariant culture, written as "level:accumulator", so Read
        /// gets the same floats back.
        /// </summary>
        public static string Save(float level, float accumulator)
        {
            return level.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ":" +
                accumulator.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Accepts exactly two colon-separated invariant floats, with level in 0 to 100 and
        /// accumulator in 0 to 1000000. On false the outputs may already hold parsed values:
        /// "150:0" returns false with level set to 150.
        /// </summary>
        public static bool Read(string text, out float level, out float accumulator)
        {
            level = accumulator = 0f;
            if (string.IsNullOrEmpty(text)) return false;
            string[] p = text.Split(':');
            return p.Length == 2 &&
                float.TryParse(p[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out level) &&
                float.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out accumulator) &&
                Finite(level) && Finite(accumulator) && level >= 0f && level <= 100f && accumulator >= 0f &&
                accumulator <= 1000000f;
        }
    }

    public static class ResourceFindRules
    {
        /// <summary>
        /// Mixes both halves of the user id, the object id and the area into a hash, folds the high
        /// half into the low half, and accepts one remainder out of twenty. The result depends only
        /// on the inputs, so a given rock area gives the same answer every time it is checked.
        /// </summary>
        public static bool Rich(long user, uint objectId, int area)
        {
            unchecked
            {
                uint h = ((uint)user ^ (uint)(user >> 32)) ^ objectId * 0x9E3779B1u ^ (uint)area * 0x85EBCA77u;
                h ^= h >> 16;
                return h % 20u == 0u;
            }
        }
        /// <summary>
        /// An extra find needs the owner, an area not yet claimed, a rich area and at least one
        /// existing drop to copy.
        /// </summary>
        public static bool Award(bool owner, bool claimed, bool rich, int nativeDrops)
        {
            return owner && !claimed && rich && nativeDrops > 0;
        }
    }

    public static class ResourceStrikeRules
    {
        /// <summary>
        /// A strike is timed when it comes 0.9 to 1.3 after the previous one, inclusive; a negative
        /// previous means there was no earlier strike. Example: 10.0 then 11.1 is timed, and 10.0
        /// then 10.5 is not.
        /// </summary>
        public static bool Timed(double previous, double now)
        {
            return previous >= 0 && now >= previous && now - previous >= 0.9 && now - previous <= 1.3;
        }
        /// <summary>
        /// Gives a 15 percent boost only when every check passes and the strike is timed.
        /// </summary>
        public static float Multiplier(bool authority, bool senderMatches, bool validTool, bool alive, double previous, double now)
        {
            return authority && senderMatches && validTool && alive && Timed(previous, now) ? 1.15f : 1f;
        }
    }

    internal static class ResourceFinds
    {
        /// <summary>
        /// Hit context for the rock currently being struck, read by the drop-list postfix during
        /// the same call; it is per-thread, so drops on another thread never see it.
        /// </summary>
        [ThreadStatic] private static Scope _scope;
        /// <summary>
        /// Registers the patches and a teardown under the same name that drops the scope and
        /// removes this instance's patches.
        /// </summary>
        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.skills.finds");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "resource finds");
            Ledger.Add("resource finds", () => { _scope = null; harmony.UnpatchSelf(); });
        }
        private sealed class Scope
        {
            public ZNetView View; public DropTable Table; public MineRock5 Rock; public MineRock OldRock;
            public int Area;
        }
        /// <summary>
        /// Saves and clears the current scope. It opens a new one only when the view is valid and
        /// owned, the attacker is a Player whose object owner is the RPC sender, the hit uses the
        /// pickaxe skill and the tool tier meets the rock's minimum. It returns the old scope for
        /// the finalizer to restore, so nested hits do not leak context.
        /// </summary>
        private static Scope Begin(ZNetView view, DropTable table, int area, long sender, HitData hit, int tier)
        {
            Scope old = _scope; _scope = null;
            if (view == null || !view.IsValid() || !view.IsOwner()) return old;
            Player p = hit.GetAttacker() as Player;
            if (p == null || p.m_nview == null || !p.m_nview.IsValid() || p.m_nview.GetZDO().GetOwner() != sender) return old;
            if (hit.m_skill != global::Skills.SkillType.Pickaxes || hit.m_toolTier < tier) return old;
            _scope = new Scope { View = view, Table = table, Area = area };
            return old;
        }
        private static class Patches
        {
            /// <summary>
            /// Prefix for the older rock type; it stores the rock so Drops can read that area's
            /// health from the object data.
            /// </summary>
            [HarmonyPatch(typeof(MineRock), "RPC_Hit"), HarmonyPrefix]
            private static void OldBefore(MineRock __instance, long sender, HitData hit, int hitAreaIndex,
                out Scope __state)
            {
                __state = Begin(__instance.m_nview, __instance.m_dropItems, hitAreaIndex, sender, hit,
                    __instance.m_minToolTier);
                if (_scope != null) _scope.OldRock = __instance;
            }
            /// <summary>
            /// Harmony finalizers run even when the hit throws, so the outer scope is always
            /// restored.
            /// </summary>
            [HarmonyPatch(typeof(MineRock), "RPC_Hit"), HarmonyFinalizer]
            private static void OldEnd(Scope __state) { _scope = __state; }
            /// <summary>
            /// Same flow for the multi-area rock, whose hit areas hold their own health.
            /// </summary>
            [HarmonyPatch(typeof(MineRock5), "RPC_Damage"), HarmonyPrefix]
            private static void Before(MineRock5 __instance, long sender, HitData hit, int hitAreaIndex,
                out Scope __state)
            {
                __state = Begin(__instance.m_nview, __instance.m_dropItems, hitAreaIndex, sender, hit,
                    __instance.m_minToolTier);
                if (_scope != null) _scope.Rock = __instance;
            }
            [HarmonyPatch(typeof(MineRock5), "RPC_Damage"), HarmonyFinalizer]
            private static void End(Scope __state) { _scope = __state; }
            /// <summary>
            /// Runs after the parameterless GetDropList and acts only when the table is the one the
            /// active scope was opened for.
            /// </summary>
            [HarmonyPatch(typeof(DropTable), "GetDropList", new Type[] { }), HarmonyPostfix]
            private static void Drops(DropTable __instance, List<GameObject> __result)
            {
                Scope s = _scope;
                if (s == null || !ReferenceEquals(s.Table, __instance) || s.View == null || !s.View.IsValid() ||
                    !s.View.IsOwner() || __result == null) return;
                // The area must be destroyed: its own health is at or below 0, or, for the older
                // rock, the stored "Health" plus area value is, defaulting to the rock's full
                // health.
                if (s.Rock != null)
                {
                    MineRock5.HitArea area = s.Rock.GetHitArea(s.Area);
                    if (area == null || area.m_health > 0f) return;
                }
                else if (s.OldRock == null || s.OldRock.GetHitArea(s.Area) == null ||
                    s.View.GetZDO().GetFloat("Health" + s.Area, s.OldRock.GetHealth()) > 0f) return;
                ZDO z = s.View.GetZDO();
                // Per-area flag kept in the object data, so each area pays out at most once.
                string key = "mw.skills.find.v1." + s.Area;
                // The rock's ZDO id parts seed Rich, and the drop count must be above 0 so that
                // index 0 below exists.
                if (!ResourceFindRules.Award(true, z.GetBool(key, false),
                    ResourceFindRules.Rich(z.m_uid.UserID, z.m_uid.ID, s.Area), __result.Count)) return;
                z.Set(key, true);
                // The extra find is a second copy of the first drop.
                __result.Add(__result[0]);
            }
        }
    }

    internal static class ResourceStrikes
    {
        /// <summary>
        /// Last target and time for each attacking player.
        /// </summary>
        private struct Strike { public ZDOID Target; public double Time; }
        private static readonly Dictionary<ZDOID, Strike> Last = new Dictionary<ZDOID, Strike>();
        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.skills.strikes");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "resource strikes");
            Ledger.Add("resource strikes", () => { Last.Clear(); harmony.UnpatchSelf(); });
        }
        /// <summary>
        /// Boosts a valid, damaging strike from the owner-side player when it lands 0.9 to 1.3
        /// after that player's previous strike on the same target. Every accepted strike is
        /// recorded, timed or not, so hits at 0, 1.0 and 2.1 boost the second and the third.
        /// </summary>
        private static void Hit(ZNetView view, long sender, HitData hit, bool validTool, bool alive)
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || !alive || !validTool) return;
            Player p = hit.GetAttacker() as Player;
            if (p == null || p.m_nview == null || !p.m_nview.IsValid() || p.m_nview.GetZDO().GetOwner() != sender ||
                hit.GetTotalDamage() <= 0f) return;
            double now = Time.time;
            ZDOID actor = p.GetZDOID();
            // Switching target discards the earlier time by using -1, which Timed rejects.
            double previous = Last.TryGetValue(actor, out Strike old) && old.Target == view.GetZDO().m_uid ? old.Time : -1.0;
            hit.m_damage.Modify(ResourceStrikeRules.Multiplier(true, true, true, true, previous, now));
            // Keeps the map small by clearing every entry once it holds more than 256 actors,
            // which resets their timing once.
            if (Last.Count > 256) Last.Clear();
            Last[actor] = new Strike { Target = view.GetZDO().m_uid, Time = now };
        }
        private static class Patches
        {
            [HarmonyPatch(typeof(MineRock), "RPC_Hit"), HarmonyPrefix]
            private static void OldMineHit(MineRock __instance, long sender, HitData hit, int hitAreaIndex)
            {
                // Alive when the area exists and its stored health, defaulting to the rock's full
                // health, is above 0.
                ZNetView view = __instance.m_nview; bool alive = view != null && view.IsValid() &&
                    __instance.GetHitArea(hitAreaIndex) != null &&
                    view.GetZDO().GetFloat("Health" + hitAreaIndex, __instance.GetHealth()) > 0f;
                Hit(view, sender, hit, hit.m_skill == global::Skills.SkillType.Pickaxes &&
                    hit.CheckToolTier(__instance.m_minToolTier), alive);
            }
            [HarmonyPatch(typeof(TreeBase), "RPC_Damage"), HarmonyPrefix]
            private static void TreeHit(TreeBase __instance, long sender, HitData hit)
            {
                ZNetView view = __instance.m_nview; bool alive = view != null && view.IsValid() &&
                    view.GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health) > 0f;
                // The tool check uses the woodcutting skill and the tree's tier.
                Hit(view, sender, hit, hit.m_skill == global::Skills.SkillType.WoodCutting &&
                    hit.CheckToolTier(__instance.m_minToolTier, true), alive);
            }
            [HarmonyPatch(typeof(MineRock5), "RPC_Damage"), HarmonyPrefix]
            private static void MineHit(MineRock5 __instance, long sender, HitData hit, int hitAreaIndex)
            {
                // Only owners continue, and LoadHealth is called before the area's health is read
                // for the alive check.
                if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                __instance.LoadHealth();
                MineRock5.HitArea area = __instance.GetHitArea(hitAreaIndex);
                Hit(__instance.m_nview, sender, hit, hit.m_skill == global::Skills.SkillType.Pickaxes &&
                    hit.CheckToolTier(__instance.m_minToolTier), area != null && area.m_health > 0f);
            }
            [HarmonyPatch(typeof(TreeBase), "SpawnLog"), HarmonyPrefix]
            private static void Aim(ref Vector3 hitDir)
            {
                Vector3 flat = new Vector3(hitDir.x, 0f, hitDir.z);
                if (flat.sqrMagnitude > .001f) hitDir = flat.normalized;
            }
            [HarmonyPatch(typeof(Player), "SetLocalPlayer"), HarmonyPostfix]
            private static void Changed() { Last.Clear(); }
        }
    }

}
