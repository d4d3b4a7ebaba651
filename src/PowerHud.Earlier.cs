/*
 * Draws the local player's passive powers, then the attuned guardian power, as HUD effect rows.
 * Build is reached three ways: the postfix on GetHUDStatusEffects for the HUD's own list,
 * HudEffectBoard.Feed, and Refresh, which fills a private scratch list. Only the first two may
 * strip entries from the list they are given. Each Build is one PowerHudKeys pass, so rows not set
 * during it are removed at its end. Row text is cached per name hash until a language change or
 * Refresh, and the Ledger entry undoes every hook that Init adds.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Skills
{
    /// <summary>
    /// A collection postfix writes the Skills rows in place immediately before the
    /// vanilla loops consume that same list.
    /// </summary>
    internal static class PowerHud
    {
        private static Setting<bool> _on;   // passives (tied to the HUD, not a separate cap)
        /// <summary>
        /// Found by id and may be null; it is only subscribed so its changes trigger Refresh.
        /// </summary>
        private static Setting<bool> _effects;
        /// <summary>
        /// Localized Ready label, built on first use and dropped on a language change.
        /// </summary>
        private static string _ready;

        private static readonly PowerHudKeys Keys = new PowerHudKeys();

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("hud_powers", "Passive powers HUD", true);
            _effects = Settings.Find("core.hud_effects") as Setting<bool>;
            _on.Changed += Refresh;
            if (_effects != null) _effects.Changed += Refresh;
            HudShell.EnabledChanged += Refresh;
            Localization.OnLanguageChange += Language;
            HudEffectBoard.Feed = (player, effects) => {
                if (!Shell || player == null || player.IsDead()) { Clear(); return; }
                Build(player, effects, true);
            };
            // In batch mode the patches are skipped, but the settings hooks and Feed are still
            // installed.
            if (!UnityEngine.Application.isBatchMode) {
                Harmony h = new Harmony("miteren.cyribex.skills.powerhud");
                h.PatchAll(typeof(Patches));
                LedgerTrack.Patch(h, "skills powers HUD");
            }
            Ledger.Add("skills powers HUD", () => {
                _on.Changed -= Refresh;
                if (_effects != null) _effects.Changed -= Refresh;
                HudShell.EnabledChanged -= Refresh;
                Localization.OnLanguageChange -= Language;
                HudEffectBoard.Feed = null;
                Clear(); Names.Clear(); Scratch.Clear();
                Passives.Clear(); PassiveHashes.Clear(); _effects = null; _on = null;
                _ready = null;
            });
        }

        /// <summary>
        /// _on is null before Init and after teardown, so every hook then only clears rows.
        /// </summary>
        private static bool Shell
        { get { return _on != null && HudShell.Enabled; } }

        private static bool Active
        { get { return Shell && HudParts.EffectRows; } }

        private static void Language()
        { Names.Clear(); _ready = null; Refresh(); }

        /// <summary>
        /// Names is cleared so levels and totals are recomputed from current kill counts; Scratch
        /// is private, so nothing is stripped.
        /// </summary>
        internal static void Refresh()
        {
            Player p = Player.m_localPlayer;
            if (!Shell || p == null || p.IsDead()) { Clear(); return; }
            Names.Clear();
            Scratch.Clear();
            p.GetSEMan().GetHUDStatusEffects(Scratch);
            Build(p, Scratch, false);
        }

        private static readonly List<StatusEffect> Scratch = new List<StatusEffect>();
        private static readonly List<StatusEffect> Passives = new List<StatusEffect>();
        private static readonly List<int> PassiveHashes = new List<int>();
        private static readonly System.Reflection.FieldInfo HudList =
            HarmonyLib.AccessTools.Field(typeof(Hud), "m_tempStatusEffects");
        /// <summary>
        /// Compares by reference with the Hud's m_tempStatusEffects field, so only the list the HUD
        /// is about to draw is touched; if the field is not found this is always false.
        /// </summary>
        private static bool IsHudList(List<StatusEffect> effects)
        {
            Hud h = Hud.instance;
            return h != null && HudList != null && HudList.GetValue(h) == (object)effects;
        }

        private static void Build(Player player, List<StatusEffect> effects, bool strip)
        {
            // Begin and End run even when nothing is drawn, so turning the shell off or dying
            // removes every row.
            Keys.Begin();
            if (Shell && player != null && !player.IsDead()) {
                StatusEffect guardian;
                float cooldown;
                player.GetGuardianPowerHUD(out guardian, out cooldown);
                int guardianHash = guardian == null ? 0 : guardian.NameHash();
                Passives.Clear();
                PassiveHashes.Clear();
                if (_on.Value)
                    for (int i = 0; i < effects.Count; i++) {
                        StatusEffect e = effects[i];
                        if (PassivePowers.IsHudPassive(e)) {
                            // The guardian is skipped here so it never also gets a passive row.
                            if (guardian == null || e.NameHash() != guardianHash) {
                                Passives.Add(e);
                                PassiveHashes.Add(e.NameHash());
                            }
                        }
                    }
                // The attuned guardian's row is wanted after the passives.
                bool attuned = _on.Value && guardian != null && PassivePowers.IsAttuned(guardian);
                if (attuned) PassiveHashes.Add(guardianHash);
                // Touch appends new keys to the stored order, so clearing lets them be recreated
                // in the wanted order. Example: stored [A, G] plus a new passive B wants [A, B,
                // G], which is out of order, so all three rows are rebuilt.
                if (Keys.OutOfOrder(PassiveHashes)) { Clear(); Keys.Begin(); }
                for (int i = 0; i < Passives.Count; i++) Set(Passives[i], false, 0f);
                Passives.Clear();
                // Strip before vanilla draws.
                if (strip)
                    for (int i = effects.Count - 1; i >= 0; i--) {
                        StatusEffect e = effects[i];
                        if (!PowerPresentationRules.KeepNativeEffect(e == null ? 0f : e.m_ttl, PassivePowers.IsHudPassive(e), true))
                            effects.RemoveAt(i);
                    }
                // Set after the strip so the guardian row comes after the passives.
                if (attuned)
                    Set(guardian, true, cooldown);
            }
            Keys.End(HudEffectRows.Remove);
        }

        private static void Clear()
        { Keys.Clear(HudEffectRows.Remove); }

        private static void Set(StatusEffect effect, bool selected, float cooldown)
        {
            // Cached per name hash: the level, text and totals use the kill counter for
            // effect.name as it stood at first use.
            int hash = effect.NameHash();
            CachedName name;
            if (!Names.TryGetValue(hash, out name)) {
                Player p = Player.m_localPlayer;
                int passiveLevel = p == null ? 0 : PowerMasteryRules.Level(true,
                    PowerMasteryRules.Kills(p.m_customData, effect.name, true));
                string rawName = Localization.instance == null
                    ? effect.m_name : Localization.instance.Localize(effect.m_name);
                name = new CachedName {
                    Level = passiveLevel,
                    Text = PowerPresentationRules.RowName(rawName, passiveLevel, null),
                    Totals = PowerPresentationRules.Totals(effect.name, passiveLevel, PowerTuning.Strength(effect.name))
                };
                Names[hash] = name;
            }
            string text = name.Text;
            if (_ready == null) _ready = Localization.instance == null
                ? Lang.T("skills.ready", "Ready") : Localization.instance.Localize("$hud_ready");
            // Passive rows, and a guardian with no cooldown left, get the Ready tone; a guardian
            // still cooling down, say for 30 seconds, gets Muted.
            bool icon = !selected || cooldown <= 0f;
            string time = PowerPresentationRules.RowTime(selected, cooldown, _ready,
                (t) => StatusEffect.GetTimeString(t));
            string key = Keys.Touch(hash);
            HudEffectRows.Set(key, text, effect.m_icon, time,
                icon ? HudEffectTone.Ready : HudEffectTone.Muted, selected);
            HudEffectRows.SetDetail(key, name.Totals);
        }

        // ── HUD NAME RESOLUTION ──
        private struct CachedName
        {
            public int Level;
            public string Text;
            public string Totals;
        }

        private static readonly Dictionary<int, CachedName> Names
            = new Dictionary<int, CachedName>();

        private static class Patches
        {
            [HarmonyPatch(typeof(SEMan), "GetHUDStatusEffects"), HarmonyPostfix]
            private static void Collected(SEMan __instance, List<StatusEffect> effects)
            {
                Player p = Player.m_localPlayer;
                // Skips other characters and calls that fill a different list; Active decides
                // whether this pass strips native entries.
                if (p == null || __instance != p.GetSEMan() ||
                    !IsHudList(effects)) return;
                if (!Shell || p.IsDead()) { Clear(); return; }
                Build(p, effects, Active);
            }

            /// <summary>
            /// Priority.Last runs this after other Awake postfixes, so rows are rebuilt on the new
            /// Hud.
            /// </summary>
            [HarmonyPatch(typeof(Hud), "Awake"), HarmonyPostfix,
             HarmonyPriority(Priority.Last)]
            private static void HudAwake()
            { Refresh(); }

            [HarmonyPatch(typeof(Hud), "OnDestroy"), HarmonyPostfix]
            private static void HudGone()
            { Clear(); }

            [HarmonyPatch(typeof(ZNet), "OnDestroy"), HarmonyPrefix]
            private static void WorldGone()
            { SafeRegister.Run("PowerHud.OnDestroy", Clear); }

            [HarmonyPatch(typeof(ZNet), "StopAll"), HarmonyPrefix]
            private static void WorldStopped()
            { SafeRegister.Run("PowerHud.StopAll", Clear); }

            /// <summary>
            /// Refresh sees the player dead and clears the rows.
            /// </summary>
            [HarmonyPatch(typeof(Player), "OnDeath"), HarmonyPostfix]
            private static void Died()
            { Refresh(); }
        }
        }
}
