/*
 * Tests for the skills screen. They check the key that opens the achievements tab, and the trophy,
 * text and perk pages and the attune toggle built inside a KitHostStrip window. Page opens a
 * one-tab window of width 620 and returns every text shown in its body.
 */
using System.Linq;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace CyriBex.Skills.Tests;

public class ScreenTests
{
    /// Closes the windows earlier tests opened, so the one a key opens is the only strip found.
    static void CloseWindows()
    {
        // FindFirstObjectByType returns one strip at a time, so the loop destroys them until none
        // is left.
        for (KitHostStrip old; (old = Object.FindFirstObjectByType<KitHostStrip>()) != null;) Object.DestroyImmediate(old.gameObject);
    }

    [Fact]
    public void TheScreenKeyOpensTheAchievementsWindowUnlessThePlayerIsDead()
    {
        Player player = Start.LocalPlayer();
        Start.Get<string>("skills_screen_key").Value = "K";
        // While the inventory surface is marked taken, the key opens a separate window. The last
        // test covers the opposite case.
        PanelOwners.Taken.Add(PanelSurface.Inventory);
        CloseWindows();
        try
        {
            int requests = 0;
            SkillsInventory.Requested += () => requests++;
            // With health 0 the key press requests nothing.
            player.m_health = 0f;
            Keys.Press("K");
            Assert.Equal(0, requests);

            player.m_health = 100f;
            Keys.Press("K");
            Assert.Equal(1, requests);
            KitHostStrip window = Object.FindFirstObjectByType<KitHostStrip>();
            // Once the player is alive, one press opens the window on the achievements tab, and
            // its body names First Blood.
            Assert.Equal(SkillsScreen.AchievementsTab, window.Current);
            Assert.Contains(window.Body.GetComponentsInChildren<TextMeshProUGUI>(), t => t.text.Contains("First Blood"));
        }
        finally { PanelOwners.Taken.Remove(PanelSurface.Inventory); }
    }

    static string[] Page(string tab)
    {
        KitHostStrip window = KitHostStrip.OpenWindow(tab, new[] { tab }, 620);
        Assert.Equal(tab, window.Current);
        return window.Body.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();
    }

    [Fact]
    public void TrophyTextAndPerkPagesListThePlayersRecords()
    {
        Player player = PowerTests.Fighter();
        // The player has a Fighter's Eikthyr key, a swords skill, the Eikthyr trophy and one text
        // marked as a runestone through TextRules.KindPrefix.
        SkillTests.Swords(player);
        player.m_trophies.Add("TrophyEikthyr");
        player.m_knownTexts["stone_meadows"] = "Hail";
        player.m_customData[TextRules.KindPrefix + "stone_meadows"] = TextKind.Runestone.ToString();

        string[] trophies = Page(SkillsScreen.TrophiesTab);
        // The trophy page shows "1 of 1" and does not list TheElder. The text page counts one
        // runestone, and the perk page lists swords and Foraging.
        Assert.Contains("1 of 1", trophies);
        Assert.DoesNotContain(trophies, t => t.Contains("TheElder"));
        Assert.Contains("Runestones (1)", Page(SkillsScreen.TextsTab));
        string[] perks = Page(SkillPerksPage.TabId);
        Assert.Contains("$skill_swords", perks);
        Assert.Contains("Foraging", perks);
    }

    [Fact]
    public void TheAttuneToggleOnThePowersPageSwitchesThePower()
    {
        Player player = PowerTests.Fighter();
        player.UpdateGuardianPower(1f);
        KitHostStrip window = KitHostStrip.OpenWindow(SkillsScreen.TrophiesTab, new[] { SkillsScreen.TrophiesTab }, 620);
        // Exactly one toggle carries the label Attune. Turning it off empties the active passives,
        // and turning it back on restores GP_Eikthyr.
        KitToggle attune = window.Body.GetComponentsInChildren<KitToggle>().Single(t => t.Label.text == "Attune");
        Assert.True(attune.isOn);
        attune.isOn = false;
        Assert.Empty(PassivePowers.Active(player));
        attune.isOn = true;
        Assert.Equal(new[] { "GP_Eikthyr" }, PassivePowers.Active(player));
    }

    [Fact]
    public void WithTheInventorySurfaceTheKeyShowsTheInventoryOnTheAchievementsTab()
    {
        Start.LocalPlayer();
        Start.Get<string>("skills_screen_key").Value = "K";
        CloseWindows();
        // The KitHostStrip is read from the InventoryGui object itself.
        KitHostStrip strip = new GameObject("InventoryGui").AddComponent<InventoryGui>().GetComponent<KitHostStrip>();
        try
        {
            Keys.Press("K");
            // Without a taken inventory surface, the key shows the inventory on the achievements
            // tab.
            Assert.True(InventoryGui.IsVisible());
            Assert.Equal(SkillsScreen.AchievementsTab, strip.Current);
        }
        finally { Object.DestroyImmediate(InventoryGui.instance.gameObject); InventoryGui.instance = null; }
    }
}
