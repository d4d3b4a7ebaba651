/*
 * Opens the skills and achievements panel from a configurable key. It uses the inventory window
 * when this module may use that surface, and a standalone tabbed window otherwise. Open gathers
 * player and UI state, lets SkillsPageRules decide, then shows the inventory or selects the tab,
 * and finally raises Requested.
 */
using System;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Skills;

public static class SkillsInventory
{
    public static event Action Requested;

    public static void Init(SettingsPage page)
    {
        page.Key(
            "skills_screen_key",
            SkillsLayoutRules.InventorySkillsAction,
            "Inventory skills key",
            false);
        // Pressing the bound key opens the achievements tab.
        Keys.Register(SkillsLayoutRules.InventorySkillsAction, SkillsLayoutRules.InventorySkillsDefault,
            delegate { Open("achievements"); });

        // The teardown drops every Requested subscriber.
        Ledger.Add("inventory skills request", delegate { Requested = null; });
    }

    public static void Open(string tab)
    {
        Player player = Player.m_localPlayer;
        InventoryGui inventory = InventoryGui.instance;
        // Without a player nothing counts as blocked here, but readiness below is then false.
        bool blocked = player != null && SkillsPageRules.OpenBlocked(
            player.IsDead(),
            player.InCutscene(),
            player.IsTeleporting(),
            Menu.IsVisible(),
            StoreGui.IsVisible(),
            Minimap.IsOpen(),
            TextViewer.instance != null && TextViewer.instance.IsVisible(),
            GameCamera.InFreeFly(),
            PlayerCustomizaton.IsBarberGuiVisible());
        bool owns = PanelOwners.CanUse(PanelSurface.Inventory);
        // Ready needs a player and, when the inventory surface is owned, an inventory instance.
        InventoryOpen mode = SkillsPageRules.DecideOpen(
            player != null && (!owns || inventory != null),
            blocked,
            inventory != null && InventoryGui.IsVisible());
        if (mode == InventoryOpen.Ignore) return;
        if (owns)
        {
            if (mode == InventoryOpen.Show) inventory.Show(null);
            KitHostStrip host = UnityEngine.Object.FindFirstObjectByType<KitHostStrip>();
            // Runs for both Show and TabOnly, selecting the tab if a host strip is found.
            if (host != null && !string.IsNullOrEmpty(tab)) host.Open(tab);
        }
        else if (!string.IsNullOrEmpty(tab))
        {
            // Outside the inventory, any mode that was not ignored opens the standalone window
            // with WindowTabs.
            KitHostStrip.OpenWindow(tab, WindowTabs, 620);
        }

        // Fired for every request that was not ignored, even one with an empty tab.
        Requested?.Invoke();
    }

    /// The host tabs a window-hosted panel offers.
    private static readonly string[] WindowTabs =
    {
        SkillPerksPage.TabId, "catch_log", "achievements",
        "trophies", "texts"
    };
}
