/*
 * Decides how a request to open the skills page inside the inventory is handled, and builds a
 * read-only list of the local player's skills for display. Open collects game state and passes it
 * to the pure rules in SkillsPageRules, which choose to ignore the request, show the inventory, or
 * only switch tab. Open then asks the tab strip to open the named tab and raises Requested.
 * RestoreFocus and the owner helpers are separate rules for keeping focus after a list changes and
 * for noticing a change of player or world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Skills
{
    public static class SkillsPageRules
    {
        /// <summary>
        /// Readiness is checked first, so nothing happens without both a player and an inventory.
        /// An inventory that is already visible only gets a tab change, even when blocked, and a
        /// hidden one is shown only when not blocked. Example: ready, blocked and visible gives
        /// TabOnly.
        /// </summary>
        public static InventoryOpen DecideOpen(bool ready, bool blocked, bool inventoryVisible)
        {
            if (!ready) return InventoryOpen.Ignore;
            if (inventoryVisible) return InventoryOpen.TabOnly;
            if (!blocked) return InventoryOpen.Show;
            return InventoryOpen.Ignore;
        }

        // Blocking is a guard around Show only; a visible-page tab change always remains allowed.
        public static bool OpenBlocked(bool dead, bool cutscene, bool teleporting, bool menu, bool store, bool map, bool textViewer, bool freeFly, bool barber)
        {
            return dead || cutscene || teleporting || menu || store || map || textViewer || freeFly || barber;
        }

        /// <summary>
        /// Picks what holds focus after a list of ids is rebuilt: the same id if it survived,
        /// otherwise the nearest survivor after its old position, then the nearest before it.
        /// Example: before is a,b,c,d, focus is b, after is a,d; c is gone, so d is chosen. An id
        /// never in before, or one with no survivors, falls back to Control.
        /// </summary>
        public static FocusTarget RestoreFocus(string focusedId, IList<string> before, IList<string> after)
        {
            if (focusedId == null) return new FocusTarget { Kind = FocusKind.None };
            if (after.Contains(focusedId)) return new FocusTarget { Kind = FocusKind.Toggle, Id = focusedId };
            int old = before.IndexOf(focusedId);
            if (old >= 0)
            {
                for (int i = old + 1; i < before.Count; i++)
                    if (after.Contains(before[i])) return new FocusTarget { Kind = FocusKind.Toggle, Id = before[i] };
                for (int i = old - 1; i >= 0; i--)
                    if (after.Contains(before[i])) return new FocusTarget { Kind = FocusKind.Toggle, Id = before[i] };
            }
            return new FocusTarget { Kind = FocusKind.Control };
        }

        public static string Owner(long playerId, long worldUid)
        {
            // Player id 0 means no owner and gives null; otherwise the result is "player:world",
            // e.g. 42 and 7 give "42:7".
            return playerId == 0 ? null : playerId + ":" + worldUid;
        }

        public static bool IsNewOwner(string last, string current)
        {
            // The comparison is ordinal, and two nulls count as equal, so going from no owner to
            // no owner is not a new owner.
            return !string.Equals(last, current, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Display copy of one skill built by Snapshot; Level is the game level truncated to a whole
    /// number and Progress is the game's level percentage.
    /// </summary>
    public sealed class InventorySkill
    {
        public string Id;
        public string Name;
        public int Level;
        public float Progress;
        public Sprite Icon;
    }

    public static class SkillsInventory
    {
        /// <summary>
        /// Raised after each Open that is not ignored; the ledger cleanup in Init sets it to null,
        /// which drops all handlers.
        /// </summary>
        public static event Action Requested;

        public static void Init(SettingsPage page)
        {
            page.Key("skills_screen_key", "skills.open", "Inventory skills key", false);
            // Registered with the default binding "None", and the key always opens the
            // achievements tab.
            Keys.Register("skills.open", "None", () => Open("achievements"));
            Ledger.Add("inventory skills request", () => Requested = null);
        }

        public static void Open(string tab)
        {
            var player = Player.m_localPlayer;
            var inventory = InventoryGui.instance;
            // Blocked stays false without a player, but DecideOpen still ignores the call, because
            // ready needs both a player and an inventory.
            var blocked = player != null && SkillsPageRules.OpenBlocked(player.IsDead(), player.InCutscene(), player.IsTeleporting(),
                Menu.IsVisible(), StoreGui.IsVisible(), Minimap.IsOpen(), TextViewer.instance != null && TextViewer.instance.IsVisible(),
                GameCamera.InFreeFly(), PlayerCustomizaton.IsBarberGuiVisible());
            var action = SkillsPageRules.DecideOpen(player != null && inventory != null, blocked, InventoryGui.IsVisible());
            if (action == InventoryOpen.Ignore) return;
            if (action == InventoryOpen.Show) inventory.Show(null, 1);
            // The strip is found by a scene search on each call. With no strip or an empty tab,
            // the inventory still opens and Requested still fires.
            var strip = UnityEngine.Object.FindFirstObjectByType<CyriBex.UI.KitHostStrip>();
            if (strip != null && !string.IsNullOrEmpty(tab)) strip.Open(tab);
            Requested?.Invoke();
        }

        // Reads the player's native skills without mutating them or affecting any multiplier.
        public static List<InventorySkill> Snapshot()
        {
            var result = new List<InventorySkill>();
            // With no local player or no skills object the list comes back empty.
            var skills = Player.m_localPlayer?.GetSkills();
            if (skills == null) return result;
            foreach (var skill in skills.GetSkillList())
            {
                if (skill?.m_info == null) continue;
                var id = skill.m_info.m_skill.ToString();
                // While Localization is not ready, the name falls back to the raw enum name;
                // otherwise the key is $skill_ plus the lowercased id.
                result.Add(new InventorySkill { Id = id, Name = Localization.instance == null ? id : Localization.instance.Localize("$skill_" + id.ToLowerInvariant()),
                    Level = (int)skill.m_level, Progress = skill.GetLevelPercentage(), Icon = skill.m_info.m_icon });
            }
            return result;
        }
    }
}
