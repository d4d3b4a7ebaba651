/*
 * Shows tooltips for guardian powers on UI elements and appends a cached mastery block to the
 * game's own status-effect tooltip text. Harmony patches on both GetTooltipString methods share a
 * formatting flag in PowerTooltipCacheRules, so when one call runs inside another only the
 * outermost call appends the block. Cached blocks are dropped whenever the local player's unique
 * keys, the local player itself or the object database change. After each HUD status-effect
 * refresh, row components are rebuilt if the row objects changed, and each row accepts raycasts
 * only while it shows a known power. Only one tooltip panel is open at a time, because Show closes
 * the current owner through Clear before building its own.
 */
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.Skills
{
    // Power descriptions and magnitudes.
    internal sealed class PowerTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler, ICanvasRaycastFilter
    {
        /// <summary>
        /// The tooltip whose panel is on screen now; Hide resets it only if it still points at the
        /// instance being hidden.
        /// </summary>
        static PowerTooltip _owner;
        RectTransform _panel;
        /// <summary>
        /// Read again at every Show, so the named power may differ from one hover to the next.
        /// </summary>
        Func<string> _power;
        // Full custom line set, for screens whose text is composed (the Bog Witch hex shop).
        Func<string[]> _lines;
        /// <summary>
        /// Icon and name graphics of a HUD row, whose raycast flag HitTarget forced on; the saved
        /// flags below let RestoreHits put the originals back.
        /// </summary>
        Graphic _nativeIcon;
        Graphic _nativeName;
        bool _iconRaycasts, _nameRaycasts;
        /// <summary>
        /// When true, pointer enter and exit are ignored, and the tooltip opens only through
        /// selection or a slot's hover callback.
        /// </summary>
        bool _selectionOnly;
        /// <summary>
        /// Set only on HUD row components; resolves the row's current status effect by index on
        /// each call.
        /// </summary>
        Func<StatusEffect> _effect;
        /// <summary>
        /// One cache shared by every tooltip; its builder reads the local player at the moment a
        /// power is first requested after an invalidation.
        /// </summary>
        readonly static PowerTooltipCacheRules Mastery = new PowerTooltipCacheRules(power => Lines(Player.m_localPlayer, power));
        /// <summary>
        /// The list last passed to Hud.UpdateStatusEffects, in the same order as the HUD rows.
        /// </summary>
        static List<StatusEffect> _nativeEffects;
        /// <summary>
        /// First HUD row seen at the last rebuild; a different reference means the rows were
        /// recreated.
        /// </summary>
        static RectTransform _firstNativeRow;

        /// <summary>
        /// Empties the cache, so the next Append rebuilds each block from the player's current
        /// state.
        /// </summary>
        internal static void Invalidate()
        {
            Mastery.Invalidate();
        }

        /// <summary>
        /// The Ledger callback closes the open tooltip, removes the row components and restores
        /// their raycast flags, forgets the HUD state and empties the cache.
        /// </summary>
        internal static void Init()
        {
            var tooltipHarmony = new Harmony("miteren.cyribex.skills.powertooltips");
            tooltipHarmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(tooltipHarmony, "skills power tooltips");
            Ledger.Add("skills power tooltip state", () =>
            {
                Clear();
                ClearNativeTips();
                _nativeEffects = null;
                _firstNativeRow = null;
                Invalidate();
            });
        }

        /// <summary>
        /// The earned flag comes from the player's earned set and feeds both the kill count lookup
        /// and the presentation.
        /// </summary>
        internal static string[] Lines(Player player, string power)
        {
            bool earned = PassivePowers.Earned(player).Contains(power);
            return PowerPresentationRules.Tooltip(power, earned,
                PowerMasteryRules.Kills(player.m_customData, power, earned),
                PassivePowers.Available(power), PowerTuning.Strength(power), true);
        }

        static class Patches
        {
            /// <summary>
            /// Both tooltip methods are patched; BeginFormat gives __state true only to the
            /// outermost call, so a nested call does not append the block a second time.
            /// </summary>
            [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.GetTooltipString))]
            [HarmonyPrefix]
            static void BaseBegin(out bool __state) => __state = Mastery.BeginFormat();
            [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.GetTooltipString))]
            [HarmonyPrefix]
            static void StatsBegin(out bool __state) => __state = Mastery.BeginFormat();
            /// <summary>
            /// Finalizers run even when the original method throws, so the flag is released and
            /// later tooltips still get their block.
            /// </summary>
            [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.GetTooltipString))]
            [HarmonyFinalizer]
            static void BaseEnd(bool __state) => Mastery.EndFormat(__state);
            [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.GetTooltipString))]
            [HarmonyFinalizer]
            static void StatsEnd(bool __state) => Mastery.EndFormat(__state);
            /// <summary>
            /// Appends only when this call owns the formatting flag.
            /// </summary>
            [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.GetTooltipString))]
            [HarmonyPostfix]
            static void BaseText(StatusEffect __instance, ref string __result, bool __state)
            {
                if (__state)
                    NativeText(__instance, ref __result);
            }

            [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.GetTooltipString))]
            [HarmonyPostfix]
            static void StatsText(SE_Stats __instance, ref string __result, bool __state)
            {
                if (__state)
                    NativeText(__instance, ref __result);
            }

            /// <summary>
            /// Keys the cache by the effect's object name, not its localized display name.
            /// </summary>
            static void NativeText(StatusEffect effect, ref string text)
            {
                if (Player.m_localPlayer == null || effect == null)
                    return;
                text = Mastery.Append(effect.name, text);
            }

            /// <summary>
            /// Any unique-key change on the local player drops the cache, since cached blocks were
            /// built from the player's earlier state.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.AddUniqueKey))]
            [HarmonyPostfix]
            static void KeyAdded(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                    Invalidate();
            }

            [HarmonyPatch(typeof(Player), nameof(Player.RemoveUniqueKey))]
            [HarmonyPostfix]
            static void KeyRemoved(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                    Invalidate();
            }

            [HarmonyPatch(typeof(Player), nameof(Player.ResetUniqueKeys))]
            [HarmonyPostfix]
            static void KeysReset(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                    Invalidate();
            }

            [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
            [HarmonyPostfix]
            static void PlayerChanged() => Invalidate();

            /// <summary>
            /// A prefix, so the comparison with m_localPlayer runs before OnDestroy does.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.OnDestroy))]
            [HarmonyPrefix]
            static void PlayerGone(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                    Invalidate();
            }

            /// <summary>
            /// Loading or copying the object database drops the cache too.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
            [HarmonyPostfix]
            static void DatabaseAwake() => Invalidate();

            [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
            [HarmonyPostfix]
            static void DatabaseCopied() => Invalidate();

            /// <summary>
            /// Stores the effect list on every update but rebuilds row components only when the
            /// first row reference changes; if the rows stay and only their effects change, the
            /// existing components read the new list by index. When the rows empty, first becomes
            /// null and all components are removed.
            /// </summary>
            [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateStatusEffects))]
            [HarmonyPostfix]
            static void NativeRows(Hud __instance, List<StatusEffect> statusEffects)
            {
                _nativeEffects = statusEffects;
                var rows = __instance.m_statusEffects;
                RectTransform first = rows.Count == 0 ? null : rows[0];
                if (ReferenceEquals(first, _firstNativeRow))
                    return;
                _firstNativeRow = first;
                ClearNativeTips();
                for (int i = 0; i < rows.Count; i++)
                {
                    // A per-iteration copy; a for-loop variable is shared by all iterations, so
                    // capturing i would give every row its final value.
                    int index = i;
                    var tip = rows[i].gameObject.AddComponent<PowerTooltip>();
                    tip._effect = () => NativeEffect(index);
                    // Forces the row's graphics to take raycasts so the row gets pointer events,
                    // saving the original flags.
                    tip._nativeIcon = HitTarget(rows[i], "Icon", out tip._iconRaycasts);
                    tip._nativeName = HitTarget(rows[i], "Name", out tip._nameRaycasts);
                    NativeTips.Add(tip);
                }
            }
        }

        /// <summary>
        /// Every component added to HUD rows, so ClearNativeTips can remove all of them.
        /// </summary>
        static readonly List<PowerTooltip> NativeTips = new List<PowerTooltip>();

        /// <summary>
        /// Disabling first runs OnDisable, which closes any open panel before the destroy; entries
        /// whose objects were already destroyed compare equal to null and are skipped.
        /// </summary>
        static void ClearNativeTips()
        {
            foreach (var tip in NativeTips)
            {
                if (tip == null) continue;
                tip.enabled = false;
                tip.RestoreHits();
                UnityEngine.Object.Destroy(tip);
            }
            NativeTips.Clear();
        }

        /// <summary>
        /// A missing child or Graphic gives null with raycasts false.
        /// </summary>
        static Graphic HitTarget(Transform row, string child, out bool raycasts)
        {
            var graphic = row.Find(child)?.GetComponent<Graphic>();
            raycasts = graphic != null && graphic.raycastTarget;
            if (graphic != null)
                graphic.raycastTarget = true;
            return graphic;
        }

        void RestoreHits()
        {
            if (_nativeIcon != null)
                _nativeIcon.raycastTarget = _iconRaycasts;
            if (_nativeName != null)
                _nativeName.raycastTarget = _nameRaycasts;
            // Clearing the references makes the later OnDestroy call after ClearNativeTips do
            // nothing here.
            _nativeIcon = _nativeName = null;
        }

        /// <summary>
        /// Components without _effect always accept hits; HUD rows accept them only while their
        /// index maps to a known power, so the pointer passes through rows of other effects.
        /// </summary>
        public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
        {
            return _effect == null || _effect() != null;
        }

        /// <summary>
        /// Index 3 against a two-item list gives null, as does an effect that is not a known power.
        /// </summary>
        static StatusEffect NativeEffect(int index)
        {
            var effect = _nativeEffects != null && index < _nativeEffects.Count ? _nativeEffects[index] : null;
            return effect != null && PowerMasteryRules.Known(effect.name) ? effect : null;
        }

        /// <summary>The native resistances of a power's own asset, as the totals line reads them.</summary>
        internal static Func<Stat, float> NativeResistance(string power)
        {
            // Finds the asset by the stable hash of the power name; without an ObjectDB a null
            // asset is passed on.
            return NativeResistance(ObjectDB.instance == null ? null : ObjectDB.instance.GetStatusEffect(power.GetStableHashCode()));
        }

        /// <summary>
        /// The cast runs on every call of the returned function; an asset that is not SE_Stats is
        /// passed as null.
        /// </summary>
        internal static Func<Stat, float> NativeResistance(StatusEffect asset)
        {
            return stat => PowerStatRules.NativeResistance(asset as SE_Stats, stat);
        }

        /// <summary>
        /// Without _effect the component always accepts raycasts; selectionOnly leaves only
        /// OnSelect to open it.
        /// </summary>
        internal static void Attach(GameObject target, Func<string> power, bool selectionOnly = false)
        {
            var tip = target.AddComponent<PowerTooltip>();
            tip._power = power;
            tip._selectionOnly = selectionOnly;
        }

        internal static void Attach(Graphic target, Func<string> power)
        {
            // Desktop and console each reach an empty icon along their own route: the cursor
            // passes over it, the selector rests on it. Both answer, neither flickers.
            target.raycastTarget = true;
            Attach(target.gameObject, power, false);
        }

        /// <summary>
        /// With selectionOnly set the pointer handlers do nothing, and with _lines set OnSelect and
        /// OnDeselect do nothing, so the slot's OnHover callback is the only way this tooltip opens
        /// or closes.
        /// </summary>
        internal static void AttachCard(KitSlot slot, Func<string[]> lines)
        {
            slot.targetGraphic.raycastTarget = true;
            var tip = slot.gameObject.AddComponent<PowerTooltip>();
            tip._lines = lines;
            tip._selectionOnly = true; // a handler rather than a hover, so no flicker
            // Not OnSelect: slots that cannot be selected would be selected by Show anyway,
            // and pointing at one of them would close the tooltip it just opened.
            slot.OnHover = on =>
            {
                // With a null camera the slot's world position is taken as its screen position.
                if (on) tip.Show(RectTransformUtility.WorldToScreenPoint(null, slot.transform.position));
                else tip.Hide();
            };
        }

        // Every open tooltip logs here, so the next one can close it. None are interactive, so
        // only the latest one needs to be on the screen.
        internal static void Clear()
        {
            if (_owner != null)
                _owner.Hide();
            _owner = null;
        }

        /// <summary>
        /// Composed lines are shown as given. Otherwise an effect the player has active gives its
        /// name with level plus the game's tooltip, which runs through the patched GetTooltipString
        /// and already carries the block; with no active effect, a boss heading and the block alone
        /// are shown.
        /// </summary>
        void Show(Vector2 screenPoint)
        {
            try
            {
                // The previous tooltip closes even when this call ends up showing nothing.
                Clear();
                var lines = _lines?.Invoke();
                if (_lines == null)
                {
                    var player = Player.m_localPlayer;
                    StatusEffect effect = _effect?.Invoke();
                    string power = effect != null ? effect.name : _power?.Invoke();
                    if (player == null || string.IsNullOrEmpty(power))
                        return;
                    // Only known powers are looked up among the player's active effects; other
                    // names keep effect null.
                    if (effect == null && PowerMasteryRules.Known(power))
                        effect = player.GetSEMan().GetStatusEffect(power.GetStableHashCode());
                    lines = effect == null ? new[] { PowerPresentationRules.Boss(power), Mastery.Append(power, null) } : new[]
                    {
                        PowerPresentationRules.RowName(Localization.instance.Localize(effect.m_name),
                            PassivePowers.Level(player, power), null),
                        Localization.instance.Localize(effect.GetTooltipString()),
                    };
                }
                // After Clear, an empty result leaves no tooltip open and _owner null.
                if (lines == null || lines.Length == 0)
                    return;
                // Set before building, so a later Clear can close this panel and the catch's Hide
                // can reset it.
                _owner = this;

                // The Bog Witch's tooltips were authored field-by-field for the game's own tooltip
                // ("$tp_witch_cost" wraps to three lines), so they keep the game's measure and their
                // own wrapping. Everything the game does not compose goes into the Norse card.
                Transform content;
                if (_lines != null)
                {
                    _panel = TipParts.Card(Root.Transform, "CyriBex.TrophyTooltip", 340f);
                    _panel.sizeDelta = new Vector2(340f, 0f);
                    _panel.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                    content = _panel;
                }
                else
                {
                    var panel = Kit.Panel(Root.Transform, null, 340f);
                    panel.Tooltip = true;
                    panel.name = "CyriBex.PowerTooltip";
                    _panel = (RectTransform)panel.transform;
                    content = panel.Content;
                }
                // The panel ignores raycasts, so it cannot take the pointer away from the element
                // that opened it.
                _panel.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    if (string.IsNullOrEmpty(lines[i])) continue; // an empty bosspower line before any boss is down
                    // The first line is the heading: 17 points in the heading color; the rest are
                    // 15 points.
                    var line = TipParts.Label(content, "Line" + i, lines[i], i == 0 ? 17f : 15f,
                        i == 0 ? Theme.Heading : Theme.Text, i == 0);
                    line.richText = _lines == null; // game text carries <color=#..>; ours plain
                }

                var rect = _panel;
                // Pivot on the top-left corner and build the layout now, so the sizes are known.
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0f, 1f);
                LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
                var root = (RectTransform)Root.Transform;
                // Places the panel 16 units right of and below the cursor, then clamps; with a
                // root spanning -960 to 960 and a 340-wide panel, a cursor at x 900 gives 916,
                // clamped to 620.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(root, screenPoint, null, out var local);
                // Just past the cursor, so the stack under it stays visible while the tooltip
                // explains it; nudged the other way only where the screen runs out (the far rail).
                rect.anchoredPosition = new Vector2(
                    Mathf.Clamp(local.x + 16f, root.rect.xMin, root.rect.xMax - rect.rect.width),
                    Mathf.Clamp(local.y - 16f, root.rect.yMin + rect.rect.height, root.rect.yMax));
            }
            catch (Exception ex)
            {
                // Any failure removes the partial panel and logs one warning under a fixed key.
                Hide();
                MwLog.WarnOnce("skills-power-tooltip", "Power tooltip unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Deactivating hides the panel at once, since Destroy takes effect later in the frame; a
        /// second call finds _panel null and changes nothing.
        /// </summary>
        void Hide()
        {
            if (_panel != null)
            {
                _panel.gameObject.SetActive(false);
                Destroy(_panel.gameObject);
            }
            _panel = null;
            if (_owner == this)
                _owner = null;
        }

        /// <summary>
        /// Opens at the pointer's screen position.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { if (!_selectionOnly) Show(e.position); }
        public void OnPointerExit(PointerEventData e) { if (!_selectionOnly) Hide(); }
        /// <summary>
        /// Places the tooltip at the element's pivot, for selection without a pointer.
        /// </summary>
        public void OnSelect(BaseEventData e)
        {
            if (_lines != null) return; // composed text, handled where the selection changes
            Show(RectTransformUtility.WorldToScreenPoint(null, transform.position));
        }
        public void OnDeselect(BaseEventData e) { if (_lines == null) Hide(); }

        /// <summary>
        /// A disabled component, such as one on a hidden row, closes its panel.
        /// </summary>
        void OnDisable() { Hide(); }
        /// <summary>
        /// Restores the row's raycast flags before closing, so the HUD is left as it was.
        /// </summary>
        void OnDestroy()
        {
            RestoreHits();
            Hide();
        }
    }

    /// <summary>
    /// Caches one mastery block per power name and joins it to native tooltip text; also holds the
    /// flag that marks an outermost formatting call.
    /// </summary>
    public sealed class PowerTooltipCacheRules
    {
        readonly Func<string, string[]> _build;
        readonly Dictionary<string, Entry> _blocks =
            new Dictionary<string, Entry>(StringComparer.Ordinal);
        bool _formatting;

        public PowerTooltipCacheRules(Func<string, string[]> build)
        {
            _build = build;
        }

        public void Invalidate() => _blocks.Clear();

        /// <summary>
        /// The first caller takes the flag and gets true; nested callers get false until it is
        /// released.
        /// </summary>
        public bool BeginFormat()
        {
            if (_formatting)
                return false;
            _formatting = true;
            return true;
        }

        /// <summary>
        /// Only the caller that took the flag releases it.
        /// </summary>
        public void EndFormat(bool outer)
        {
            if (outer)
                _formatting = false;
        }

        /// <summary>
        /// Native "Armor +10\n" becomes "Armor +10" followed by a blank line and the block; null or
        /// blank native text gives the block alone; an unknown power or empty block returns native
        /// unchanged. Unknown powers are not cached and are checked on every call.
        /// </summary>
        public string Append(string power, string native)
        {
            if (power == null)
                return native;
            if (!_blocks.TryGetValue(power, out var entry))
            {
                if (!PowerMasteryRules.Known(power))
                    return native;
                var block = PowerPresentationRules.MasteryBlock(_build(power));
                // The suffix is built once, so each later call needs a single concatenation.
                entry = new Entry { Block = block, Suffix = "\n\n" + block };
                _blocks.Add(power, entry);
            }
            if (string.IsNullOrEmpty(entry.Block))
                return native;
            // The trimmed native text is recomputed only when the text differs from the last call
            // for this power.
            if (entry.Native != native)
            {
                entry.Native = native;
                entry.TrimmedNative = native?.TrimEnd();
            }
            return string.IsNullOrEmpty(entry.TrimmedNative)
                ? entry.Block
                : entry.TrimmedNative + entry.Suffix;
        }

        sealed class Entry
        {
            public string Block;
            public string Suffix;
            public string Native;
            public string TrimmedNative;
        }
    }

    /// <summary>
    /// Strength returns 100 for every power.
    /// </summary>
    internal static class PowerTuning
    {
        internal static float Strength(string power) => 100f;
    }
}
