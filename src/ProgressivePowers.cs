/*
 * Scales guardian powers by the number of bosses beaten, using a toggle and three percentage
 * sliders whose changes drop the tooltip cache. A postfix on StatusEffect.Clone scales the
 * duration and a fixed set of SE_Stats float fields, found by reflection in Init, on clones of
 * effects whose names carry the power prefix. A prefix and postfix on ActivateGuardianPower
 * replace the cooldown after an activation that set one. The boss count comes from the world's
 * global keys through BossDiscovery, which rescans whenever a scene wakes. Until Init runs the
 * settings and field list are null, so Apply does nothing; Describe and Use report the computed
 * numbers for console checks.
 */
using HarmonyLib;
using CyriBex.Core;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace CyriBex.Skills
{
    // Guardian powers that grow with progress. Every boss beaten makes each power stronger and
    // longer-lasting; the cooldown drops a little with it. The sliders set how much each
    // boss adds per power, as a percentage of that power's own numbers.
    //
    // Scaling is applied where the powers are built (StatusEffect.Clone), so the asset itself
    // is never modified.
    public static class ProgressivePowers
    {
        /// <summary>
        /// IsPower tests object names against this prefix, case-sensitive.
        /// </summary>
        const string PowerPrefix = "GP_";

        static Setting<bool> _on;
        static Setting<float> _effect, _duration, _cooldown;
        static Harmony _harmony;
        /// <summary>
        /// Float fields of SE_Stats to scale, each tagged with how ProgressRules.Scale treats it.
        /// </summary>
        static List<Field> _fields;

        struct Field
        {
            public string Name;
            public ScaleKind Kind;
            public FieldInfo Info;
        }

        /// <summary>
        /// False before Init and after the Ledger teardown nulls the toggle.
        /// </summary>
        public static bool Enabled => _on != null && _on.Value;

        /// <summary>
        /// Effect and duration range from 0 to 50 with default 10, cooldown from 0 to 20 with
        /// default 5, in steps of 1; any change drops cached tooltip text so descriptions show the
        /// new numbers.
        /// </summary>
        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("progressive_powers", "Progressive powers", true);
            _effect = page.Slider("progressive_effect", "Effect per boss, %", 10f, 0f, 50f, 1f);
            _duration = page.Slider("progressive_duration", "Duration per boss, %", 10f, 0f, 50f, 1f);
            _cooldown = page.Slider("progressive_cooldown", "Cooldown cut per boss, %", 5f, 0f, 20f, 1f);
            _on.Changed += PowerTooltip.Invalidate;
            _effect.Changed += PowerTooltip.Invalidate;
            _duration.Changed += PowerTooltip.Invalidate;
            _cooldown.Changed += PowerTooltip.Invalidate;
            _fields = BuildFields();
            _harmony = new Harmony("miteren.cyribex.skills.powers");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "skills progressive powers");
            // Teardown unsubscribes the handlers, resets BossDiscovery and nulls the settings and
            // fields, which turns Enabled false and makes Apply return early.
            Ledger.Add("skills progressive powers state", () =>
            {
                _on.Changed -= PowerTooltip.Invalidate;
                _effect.Changed -= PowerTooltip.Invalidate;
                _duration.Changed -= PowerTooltip.Invalidate;
                _cooldown.Changed -= PowerTooltip.Invalidate;
                BossDiscovery.Reset();
                _on = null;
                _cooldown = null;
                _duration = null;
                _effect = null;
                _fields = null;
            });
        }

        static class Patches
        {
            /// <summary>
            /// Rescans bosses each time a ZNetScene wakes.
            /// </summary>
            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            [HarmonyPostfix]
            static void SceneReady()
            {
                BossDiscovery.Scan();
            }

            // Guardian powers are built by cloning their StatusEffect asset. Scaling the clone
            // leaves the asset itself unmodified.
            [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Clone))]
            [HarmonyPostfix]
            static void Clone(StatusEffect __result)
            {
                // Clones made while PassivePowers.AddingPassive is set are not scaled.
                if (!Enabled || !IsPower(__result) || PassivePowers.AddingPassive) return;
                Apply(__result, Extra());
            }

            // The cooldown before activation tells a rejected activation from a real one;
            // the cut below affects the native cooldown only.
            [HarmonyPatch(typeof(Player), nameof(Player.ActivateGuardianPower))]
            [HarmonyPrefix]
            static void ActivateStart(Player __instance, out float __state)
            {
                // A null player records 0.
                __state = __instance != null ? __instance.m_guardianPowerCooldown : 0;
            }

            [HarmonyPatch(typeof(Player), nameof(Player.ActivateGuardianPower))]
            [HarmonyPostfix]
            static void ActivateEnd(Player __instance, float __state)
            {
                // Only the local player's cooldown is replaced.
                if (!Enabled || __instance == null || __instance != Player.m_localPlayer) return;
                if (__state > 0) return; // the portal is rejecting, the timer is unchanged
                var se = __instance.m_guardianSE;
                // Stops when there is no guardian effect or the activation left the timer at zero.
                if (se == null || __instance.m_guardianPowerCooldown <= 0) return;
                // Replaces the timer with a value computed from the asset's base cooldown, the
                // boss steps and the slider, not from the current timer.
                __instance.m_guardianPowerCooldown = ProgressRules.Cooldown(se.m_cooldown, Extra(), _cooldown.Value);
            }
        }

        // Every boss added to the set of beaten bosses makes a power stronger.
        public static int Defeated()
        {
            // Zero when there is no ZoneSystem.
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return 0;
            return BossDiscovery.Defeated(zs.GetGlobalKeys());
        }

        /// <summary>
        /// ProgressRules turns the defeated count into the number of growth steps used everywhere
        /// below.
        /// </summary>
        public static int Extra()
        {
            return ProgressRules.Extra(Defeated());
        }

        /// <summary>
        /// Steps times the slider value, with 10, 10 and 5 before Init; 3 steps at an effect slider
        /// of 10 give 30.
        /// </summary>
        public static float EffectBonusPercent => Extra() * (_effect != null ? _effect.Value : 10f);
        public static float DurationBonusPercent => Extra() * (_duration != null ? _duration.Value : 10f);
        public static float CooldownBonusPercent => Extra() * (_cooldown != null ? _cooldown.Value : 5f);

        public static bool IsPower(StatusEffect se)
        {
            return se != null && se.name != null && se.name.StartsWith(PowerPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Duration grows by the duration slider as an Amount; each listed field and the percentage
        /// damage modifiers grow by the effect slider.
        /// </summary>
        public static void Apply(StatusEffect copy, int extra)
        {
            if (copy == null || extra <= 0 || _effect == null || _duration == null || _fields == null) return;
            float growth = ProgressRules.Growth(extra, _effect.Value);
            copy.m_ttl = ProgressRules.Scale(ScaleKind.Amount, copy.m_ttl,
                ProgressRules.Growth(extra, _duration.Value));
            // Effects that are not SE_Stats get only the duration change.
            var stats = copy as SE_Stats;
            if (stats == null) return;
            foreach (var f in _fields)
            {
                float v = (float)f.Info.GetValue(stats);
                f.Info.SetValue(stats, ProgressRules.Scale(f.Kind, v, growth));
            }
            stats.m_percentigeDamageModifiers.Modify(growth);
        }

        /// <summary>
        /// Describe treats Multiplier fields as neutral at 1 and the rest at 0.
        /// </summary>
        static List<Field> BuildFields()
        {
            var list = new List<Field>();
            Add(list, ScaleKind.Multiplier,
                "m_healthRegenMultiplier", "m_staminaRegenMultiplier", "m_eitrRegenMultiplier",
                "m_damageModifier", "m_armorMultiplier");
            Add(list, ScaleKind.Modifier,
                "m_runStaminaDrainModifier", "m_jumpStaminaUseModifier", "m_attackStaminaUseModifier",
                "m_blockStaminaUseModifier", "m_dodgeStaminaUseModifier", "m_swimStaminaUseModifier",
                "m_homeItemStaminaUseModifier", "m_sneakStaminaUseModifier", "m_runStaminaUseModifier",
                "m_adrenalineModifier", "m_staggerModifier", "m_raiseSkillModifier",
                "m_skillLevelModifier", "m_skillLevelModifier2",
                "m_noiseModifier", "m_stealthModifier",
                "m_addMaxCarryWeight", "m_speedModifier", "m_swimSpeedModifier",
                "m_fallDamageModifier", "m_addArmor");
            Add(list, ScaleKind.Amount,
                "m_healthOverTime", "m_staminaOverTime", "m_eitrOverTime");
            return list;
        }

        /// <summary>
        /// Searches public and non-public instance fields.
        /// </summary>
        static void Add(List<Field> list, ScaleKind kind, params string[] names)
        {
            foreach (var n in names)
            {
                var f = typeof(SE_Stats).GetField(n,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Missing or non-float fields are skipped, so every listed field can be cast to
                // float when read.
                if (f == null || f.FieldType != typeof(float)) continue;
                list.Add(new Field { Name = n, Kind = kind, Info = f });
            }
        }

        // Console trace: the power's diagnosis.
        public static string Describe(Player player)
        {
            // Cloning the asset runs the Clone postfix, so the copy shows scaled values while the
            // asset stays as it is; only fields more than 1e-6 from neutral are listed, with the
            // "m_" prefix cut, so m_armorMultiplier prints as armorMultiplier.
            if (player == null) return "no player";
            string name = player.GetGuardianPowerName();
            var se = string.IsNullOrEmpty(name) || ObjectDB.instance == null ? null
                : ObjectDB.instance.GetStatusEffect(name.GetStableHashCode());
            if (se == null) return "power=none bosses=" + Defeated();
            int extra = Extra();
            var sb = new StringBuilder();
            sb.Append("power=").Append(name)
              .Append(" bosses=").Append(Defeated())
              .Append(" extra=").Append(extra)
              .Append(" on=").Append(Enabled);
            var copy = se.Clone();
            sb.Append(" duration=").Append(se.m_ttl.ToString("0.0")).Append("->").Append(copy.m_ttl.ToString("0.0"));
            float expected = Enabled ? ProgressRules.Cooldown(se.m_cooldown, extra, _cooldown.Value) : se.m_cooldown;
            sb.Append(" cooldown=").Append(se.m_cooldown.ToString("0.0"))
              .Append("->").Append(expected.ToString("0.0"));
            var b = se as SE_Stats;
            var c = copy as SE_Stats;
            if (b != null && c != null && _fields != null)
            {
                sb.Append(" mods=");
                foreach (var f in _fields)
                {
                    float baseValue = (float)f.Info.GetValue(b);
                    float copyValue = (float)f.Info.GetValue(c);
                    float neutral = f.Kind == ScaleKind.Multiplier ? 1f : 0f;
                    if (Math.Abs(baseValue - neutral) > 1e-06f)
                        sb.Append(f.Name.Substring(2)).Append(':')
                          .Append(baseValue.ToString("0.###")).Append("->").Append(copyValue.ToString("0.###"))
                          .Append(',');
                }
            }
            return sb.ToString();
        }

        // Console proof: activates the current power through the real portal path and reports
        // the native timer the player now carries.
        public static string Use(Player player)
        {
            // Prints -1 as ttl when no effect is active after activation; match needs both ttl and
            // cooldown within 0.01 of the expected values.
            if (player == null) return "no player";
            string name = player.GetGuardianPowerName();
            var se = string.IsNullOrEmpty(name) || ObjectDB.instance == null ? null
                : ObjectDB.instance.GetStatusEffect(name.GetStableHashCode());
            if (se == null) return "power=none";
            var seMan = player.GetSEMan();
            if (seMan == null) return "no status manager";
            // Removing the active power first lets the activation below add a fresh scaled clone.
            seMan.RemoveStatusEffect(se.NameHash(), true);
            // A zero timer means the prefix records 0, so the postfix treats this as a real
            // activation.
            player.m_guardianPowerCooldown = 0;
            player.ActivateGuardianPower();
            var active = seMan.GetStatusEffect(se.NameHash());
            int extra = Extra();
            float expectedDuration = Enabled
                ? ProgressRules.Scale(ScaleKind.Amount, se.m_ttl, ProgressRules.Growth(extra, _duration.Value))
                : se.m_ttl;
            float expectedCooldown = Enabled
                ? ProgressRules.Cooldown(se.m_cooldown, extra, _cooldown.Value)
                : se.m_cooldown;
            float actualDuration = active != null ? active.m_ttl : -1f;
            bool match = active != null &&
                         Math.Abs(actualDuration - expectedDuration) < 0.01f &&
                         Math.Abs(player.m_guardianPowerCooldown - expectedCooldown) < 0.01f;
            return "used power=" + name + " extra=" + extra + " ttl=" + actualDuration.ToString("0.0") +
                   " cooldown=" + player.m_guardianPowerCooldown.ToString("0.0") +
                   " match=" + match.ToString() +
                   " assetTtl=" + se.m_ttl.ToString("0.0") +
                   " assetCooldown=" + se.m_cooldown.ToString("0.0");
        }
    }
}
