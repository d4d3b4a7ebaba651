using System.Linq;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace CyriBex.Skills.Tests;

public class ScreenTests
{
    [Fact]
    public void TheScreenKeyOpensTheAchievementsWindowUnlessThePlayerIsDead()
    {
        Player player = Start.LocalPlayer();
        Start.Get<string>("skills_screen_key").Value = "K";
        PanelOwners.Taken.Add(PanelSurface.Inventory);
        try
        {
            int requests = 0;
            SkillsInventory.Requested += () => requests++;
            player.m_health = 0f;
            Keys.Press("K");
            Assert.Equal(0, requests);

            player.m_health = 100f;
            Keys.Press("K");
            Assert.Equal(1, requests);
            KitHostStrip window = Object.FindFirstObjectByType<KitHostStrip>();
            Assert.Equal(SkillsScreen.AchievementsTab, window.Current);
            Assert.Contains(window.Body.GetComponentsInChildren<TextMeshProUGUI>(), t => t.text.Contains("First Blood"));
        }
        finally { PanelOwners.Taken.Remove(PanelSurface.Inventory); }
    }
}
