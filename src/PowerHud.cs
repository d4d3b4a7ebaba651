/*
 * Draws HUD rows for passive boss powers and for the attuned power through HudEffectRows. Rows are
 * rebuilt when the game gathers HUD status effects, when the effect board feeds its list, or on a
 * manual Refresh. Build collects passives other than the selected power and keeps the row order
 * stable through PowerHudKeys. It can strip native entries from the game's list, then adds the
 * attuned row with its cooldown. Row text is cached per name hash in Names and the ready label in
 * _ready; a language change drops both.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Skills {
internal static class PowerHud {

    /// <summary>
    /// Every Build calls Begin first and End last, so rows not touched during the pass are removed.
    /// </summary>
    private static readonly PowerHudKeys Keys = new PowerHudKeys();
    private static readonly Dictionary<int, CachedName> Names =
        new Dictionary<int, CachedName>();
    /// <summary>
    /// Reusable buffer for Refresh, so collecting effects does not allocate a new list each time.
    /// </summary>
    private static readonly List<StatusEffect> Scratch = new List<StatusEffect>();
    private static readonly List<StatusEffect> Passives = new List<StatusEffect>();
    private static readonly List<int> PassiveHashes = new List<int>();
    /// <summary>
    /// Field looked up by name; IsHudList compares against its value so that only the game's own
    /// HUD list is rewritten.
    /// </summary>
    private static readonly FieldInfo HudList =
        AccessTools.Field(typeof(Hud), "m_tempStatusEffects");
    private static Setting<bool> _on;
    private static Setting<bool> _effects;
    private static string _ready;

    public static void Init(SettingsPage page) {
        page.ShowOn("hud");
        page.Group("HUD");
        _on = page.Toggle("hud_powers", "Passive powers HUD", true);
        page.Group(null);
        page.ShowOn(null);
        _effects = Core.Settings.Find("core.hud_effects") as Setting<bool>;
        _on.Changed += Refresh;
        if (_effects != null) _effects.Changed += Refresh;
        HudShell.EnabledChanged += Refresh;
        Localization.OnLanguageChange += Language;
        HudEffectBoard.Feed = Feed;
        // In batch mode there is no HUD, so the Harmony patches are skipped while the settings
        // hooks and board feed stay wired.
        if (!UnityEngine.Application.isBatchMode) {
            Harmony harmony = new Harmony("miteren.cyribex.skills.powerhud");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "skills powers HUD");
        }
        // Teardown unsubscribes every handler registered above, removes all rows and empties the
        // caches, so a later Init starts empty.
        Ledger.Add("skills powers HUD", () => {
            _on.Changed -= Refresh;
            if (_effects != null) _effects.Changed -= Refresh;
            HudShell.EnabledChanged -= Refresh;
            Localization.OnLanguageChange -= Language;
            HudEffectBoard.Feed = null;
            Clear();
            Names.Clear();
            Scratch.Clear();
            Passives.Clear();
            PassiveHashes.Clear();
            _effects = null;
            _on = null;
            _ready = null;
        });
    }

    private static bool Shell { get { return _on != null && HudShell.Enabled; } }

    private static bool Active { get { return Shell && HudParts.EffectRows; } }

    private static void Language() {
        Names.Clear();
        _ready = null;
        Refresh();
    }

    internal static void Refresh() {
        Player player = Player.m_localPlayer;
        if (!Shell || player == null || player.IsDead()) {
            Clear();
            return;
        }
        // Names is emptied so mastery and totals are recomputed. The Scratch list never triggers
        // stripping, because IsHudList is false for it.
        Names.Clear();
        Scratch.Clear();
        player.GetSEMan().GetHUDStatusEffects(Scratch);
        Build(player, Scratch, false);
    }

    private static bool IsHudList(List<StatusEffect> effects) {
        Hud hud = Hud.instance;
        return hud != null && HudList != null && HudList.GetValue(hud) == effects;
    }

    private static void Build(Player player, List<StatusEffect> effects, bool strip) {
        Keys.Begin();
        if (Shell && player != null && !player.IsDead()) {
            StatusEffect selected;
            float cooldown;
            player.GetGuardianPowerHUD(out selected, out cooldown);
            int selectedHash = selected == null ? 0 : selected.NameHash();

            Passives.Clear();
            PassiveHashes.Clear();
            if (_on.Value) {
                for (int i = 0; i < effects.Count; i++) {
                    StatusEffect effect = effects[i];
                    if (!PassivePowers.IsHudPassive(effect)) continue;
                    if (selected != null && effect.NameHash() == selectedHash) continue;
                    Passives.Add(effect);
                    PassiveHashes.Add(effect.NameHash());
                }
            }
            // The attuned row, drawn last below, is wanted after the passives.
            bool attuned = _on.Value && selected != null && PassivePowers.IsAttuned(selected);
            if (attuned) PassiveHashes.Add(selectedHash);
            // Suppose a wanted row exists but behind a later one, or a new row would have to sit
            // before existing ones. Then every row is removed and recreated in the current order.
            if (Keys.OutOfOrder(PassiveHashes)) {
                Clear();
                Keys.Begin();
            }
            for (int i = 0; i < Passives.Count; i++) Set(Passives[i], false, 0f);
            Passives.Clear();

            // Walks backwards so RemoveAt does not skip the element that shifts into the freed
            // slot; KeepNativeEffect decides per effect from its ttl and passive flag.
            if (strip) for (int i = effects.Count - 1; i >= 0; i--) {
                StatusEffect effect = effects[i];
                if (!PowerPresentationRules.KeepNativeEffect(
                        effect == null ? 0f : effect.m_ttl,
                        PassivePowers.IsHudPassive(effect), true))
                    effects.RemoveAt(i);
            }

            // The selected power is excluded from the passive loop above, so it gets at most one
            // row, and only when it is attuned.
            if (attuned)
                Set(selected, true, cooldown);
        }
        Keys.End(HudEffectRows.Remove);
    }

    private static void Clear() {
        Keys.Clear(HudEffectRows.Remove);
    }

    private static void Set(StatusEffect effect, bool selected, float cooldown) {
        int hash = effect.NameHash();
        Player player = Player.m_localPlayer;
        StatusEffect cast = selected && player != null
            ? player.GetSEMan().GetStatusEffect(hash) : null;
        StatusEffect timed = PassivePowers.IsOwnedTimedCast(cast) ? cast : null;
        CachedName cached;
        // A cached entry is reused only while it belongs to the same timed cast, so starting or
        // ending a cast rebuilds the name and totals.
        if (!Names.TryGetValue(hash, out cached) || !ReferenceEquals(cached.TimedCast, timed)) {
            // Mastery comes from the kill counter stored under the effect's prefab name in the
            // player's custom data; without a player it is zero.
            int mastery = player == null ? 0 : PowerMasteryRules.Level(true,
                PowerMasteryRules.Kills(player.m_customData, effect.name, true));
            string baseName = Localization.instance == null ? effect.m_name
                : Localization.instance.Localize(effect.m_name);
            cached = new CachedName {
                TimedCast = timed,
                Text = PowerPresentationRules.RowName(baseName, mastery, null),
                Totals = PowerPresentationRules.Totals(effect.name, mastery,
                    PowerTuning.Strength(effect.name), timed == null
                        ? PowerTooltip.NativeResistance(effect.name)
                        : PowerTooltip.NativeResistance(timed), timed != null),
            };
            Names[hash] = cached;
        }
        // The ready label is built once and kept until Language clears it.
        _ready = _ready == null ? (Localization.instance == null
            ? Lang.T("skills.ready", "Ready") : Localization.instance.Localize("$hud_ready")) : _ready;
        // Passive rows are always drawn as ready; the selected row turns ready only once its
        // cooldown reaches zero.
        bool ready = !selected || cooldown <= 0f;
        string time = PowerPresentationRules.RowTime(selected, cooldown, _ready,
            (t) => StatusEffect.GetTimeString(t));
        string key = Keys.Touch(hash);
        HudEffectRows.Set(key, cached.Text, effect.m_icon, time,
            ready ? HudEffectTone.Ready : HudEffectTone.Cooling,
            selected);
        HudEffectRows.SetDetail(key, cached.Totals);
    }

    private static void Feed(Player player, List<StatusEffect> effects) {
        if (!Shell || player == null || player.IsDead()) { Clear(); return; }
        Build(player, effects, true);
    }

    private struct CachedName {
        public StatusEffect TimedCast;
        public string Text;
        public string Totals;
    }

    private static class Patches {
        /// <summary>
        /// Runs after every GetHUDStatusEffects call but acts only when the local player's manager
        /// fills the Hud's own list; native entries are stripped only while effect rows are
        /// enabled.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "GetHUDStatusEffects"), HarmonyPostfix]
        private static void Collected(SEMan __instance, List<StatusEffect> effects) {
            Player player = Player.m_localPlayer;
            if (player == null || !ReferenceEquals(__instance, player.GetSEMan()) ||
                    !IsHudList(effects)) return;
            if (!Shell || player.IsDead()) {
                Clear();
                return;
            }
            Build(player, effects, Active);
        }

        /// <summary>
        /// Last priority, so other Hud.Awake postfixes run before the rows are rebuilt.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void HudAwake() { Refresh(); }
        [HarmonyPatch(typeof(Hud), "OnDestroy"), HarmonyPostfix]
        private static void HudGone() { Clear(); }
        [HarmonyPatch(typeof(ZNet), "OnDestroy"), HarmonyPrefix]
        private static void WorldGone() {
            SafeRegister.Run("PowerHud.OnDestroy", Clear);
        }
        [HarmonyPatch(typeof(ZNet), "StopAll"), HarmonyPrefix]
        private static void WorldStopped() {
            SafeRegister.Run("PowerHud.StopAll", Clear);
        }
        /// <summary>
        /// Refresh sees the dead player and clears the rows.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDeath"), HarmonyPostfix]
        private static void Died() { Refresh(); }
    }
}
}
