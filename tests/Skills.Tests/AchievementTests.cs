/*
 * Tests for achievement progress, which is driven through the game's own stat and spawn calls, and
 * for pinned goals on the HUD dock. Each test starts from a fresh local player made by
 * Start.LocalPlayer. Progress and pins are read back from that player's m_customData through
 * AchievementRules.
 */
using CyriBex.Core;
using Xunit;

namespace CyriBex.Skills.Tests;

public class AchievementTests
{
    [Fact]
    public void APinnedGoalIsOnTheDockUntilTheGameCountsItDone()
    {
        Player player = Start.LocalPlayer();
        var profile = new PlayerProfile();
        // Pinning deer_slayer first and first_blood second leaves both on the dock. A dock key is
        // "skills.ach." followed by the id.
        AchievementTracker.Track("deer_slayer", true);
        AchievementTracker.Track("first_blood", true);
        Assert.Contains("skills.ach.first_blood", HudDock.Tracked.Keys);

        // The kill goes through a new PlayerProfile that is not linked to the player, yet the test
        // expects progress to show up in the player's custom data.
        profile.IncrementStat(PlayerStatType.EnemyKills, 1f);
        profile.IncrementStatEnemy("Deer", 1f);
        Assert.Equal(1f, AchievementRules.GetProgress(player.m_customData, "first_blood"));
        Assert.Equal(1f, AchievementRules.GetProgress(player.m_customData, "deer_slayer"));
        // Reaching progress 1 completes first_blood. The test expects it to be unpinned and
        // removed from Tracked, while the unfinished deer_slayer stays.
        Assert.DoesNotContain("skills.ach.first_blood", HudDock.Tracked.Keys);
        Assert.False(AchievementRules.IsPinned(player.m_customData, "first_blood"));
        Assert.Contains("skills.ach.deer_slayer", HudDock.Tracked.Keys);
        // HudDock.Lines still has a line naming First Blood, even though its key has left Tracked.
        Assert.Contains(HudDock.Lines(), line => line.Contains("First Blood"));
    }

    [Fact]
    public void AFourthPinReleasesTheOldest()
    {
        Player player = Start.LocalPlayer();
        foreach (string id in new[] { "timber", "long_walk", "stonemason", "deer_slayer" })
            AchievementTracker.Track(id, true);
        // With four pins the first one, timber, is dropped. The other three keep their pin order.
        Assert.Equal(new[] { "long_walk", "stonemason", "deer_slayer" }, AchievementRules.GetPinnedIds(player.m_customData));
        Assert.DoesNotContain("skills.ach.timber", HudDock.Tracked.Keys);
    }

    [Fact]
    public void MiningHitsAreStonemasonsNotTimbers()
    {
        Player player = Start.LocalPlayer();
        // A MineHits stat raises stonemason and leaves timber at 0.
        new PlayerProfile().IncrementStat(PlayerStatType.MineHits, 1f);
        Assert.Equal(0f, AchievementRules.GetProgress(player.m_customData, "timber"));
        Assert.Equal(1f, AchievementRules.GetProgress(player.m_customData, "stonemason"));
    }

    [Fact]
    public void ACookedDishCountsAndABurntOneDoesNot()
    {
        Player player = Start.LocalPlayer();
        var station = new UnityEngine.GameObject("piece_cookingstation").AddComponent<CookingStation>();
        // The burnt item is registered as the station's overcooked item, so spawning it adds
        // nothing to cook. A spawn under any other name counts one.
        station.m_overCookedItem = new UnityEngine.GameObject("CookedMeat_Burnt").AddComponent<ItemDrop>();
        station.SpawnItem("CookedMeat_Burnt", 0, UnityEngine.Vector3.zero);
        Assert.Equal(0f, AchievementRules.GetProgress(player.m_customData, "cook"));
        station.SpawnItem("CookedMeat", 0, UnityEngine.Vector3.zero);
        Assert.Equal(1f, AchievementRules.GetProgress(player.m_customData, "cook"));
    }
}
