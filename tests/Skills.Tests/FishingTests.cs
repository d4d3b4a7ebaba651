/*
 * Tests for the fishing hooks: counting catches on pickup, bait timing of fish waypoints, the bite
 * sound, and reel tension. A catch count is stored in the player's m_customData under
 * FishingLoopRules.CatchPrefix plus the fish's object name. It is decoded with
 * FishingLoopRules.Read.
 */
using CyriBex.Skills;
using UnityEngine;
using Xunit;

namespace CyriBex.Skills.Tests;

public class FishingTests
{
    /// <summary>
    /// Builds a fish object named Fish1 with a network view, an item drop named $item_fish1, and a
    /// Fish component that points at that drop. The catch key depends on the name Fish1.
    /// </summary>
    static GameObject Fish()
    {
        var go = new GameObject("Fish1");
        go.AddComponent<ZNetView>();
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_fish1";
        go.AddComponent<Fish>().m_itemDrop = drop;
        return go;
    }

    [Fact]
    public void ACatchCountsOnlyWhenItsPickupAddsToTheInventory()
    {
        Player player = Start.LocalPlayer();
        var flo = new GameObject("float").AddComponent<FishingFloat>();
        GameObject fish = Fish();
        string key = FishingLoopRules.CatchPrefix + "Fish1";

        // A pickup with no earlier Catch records nothing.
        player.Pickup(fish);
        Assert.False(player.m_customData.ContainsKey(key));

        flo.Catch(fish.GetComponent<Fish>(), player);
        // After Catch, the first pickup counts 1. Picking up the same fish again leaves the count
        // at 1.
        player.Pickup(fish);
        Assert.True(FishingLoopRules.Read(player.m_customData[key], out int count, out _));
        Assert.Equal(1, count);
        player.Pickup(fish);
        FishingLoopRules.Read(player.m_customData[key], out count, out _);
        Assert.Equal(1, count);

        var second = Fish().GetComponent<Fish>();
        flo.Catch(second, player);
        // The player's id is set to the same 7 passed to RPC_Pickup. The second caught fish then
        // counts through that path too, which raises the total to 2.
        player.m_playerID = 7L;
        second.RPC_Pickup(7L);
        FishingLoopRules.Read(player.m_customData[key], out count, out _);
        Assert.Equal(2, count);
    }

    [Fact]
    public void AFishNearABaitedFloatWandersHalfAsLongUnlessItHeadsForAFloat()
    {
        // This test makes no local player, so it starts the plugin directly.
        Start.Plugin();
        var bait = new GameObject("Bait").AddComponent<ItemDrop>();
        bait.m_itemData.m_shared.m_name = "$item_bait";
        var fish = Fish().GetComponent<Fish>();
        // The fish takes this bait with a 0.5 chance. The float carries the same item data and
        // sits 3 units from the origin.
        fish.m_baits.Add(new Fish.BaitSetting { m_bait = bait, m_chance = 0.5f });
        var flo = new GameObject("float").AddComponent<FishingFloat>();
        flo.m_bait = bait.m_itemData;
        flo.transform.position = new Vector3(3f, 0f, 0f);
        try
        {
            fish.m_swimTimer = 6f;
            // A baited float is near, so a swim timer of 6 is halved to 3.
            fish.RandomizeWaypoint(true, 0f);
            Assert.Equal(3f, fish.m_swimTimer, 3);
            // Once the float itself is the fish's waypoint, the timer stays at 6.
            fish.m_waypointFF = flo;
            fish.m_swimTimer = 6f;
            fish.RandomizeWaypoint(true, 0f);
            Assert.Equal(6f, fish.m_swimTimer, 3);
        }
        finally { Object.DestroyImmediate(flo.gameObject); }
    }

    [Fact]
    public void ABiteOnTheLocalFloatPlaysTheGameSoundWhileFishBiteIsOn()
    {
        PowerTests.World();
        Player player = Start.LocalPlayer();
        var clip = new AudioClip();
        var sound = new GameObject(FishBite.SoundPrefab);
        // The clip list has a null first slot. Played must equal just clip, so the null slot is
        // never played.
        sound.AddComponent<ZSFX>().m_audioClips = new[] { null, clip };
        ZNetScene.instance.m_prefabs.Add(sound);
        var flo = new GameObject("float").AddComponent<FishingFloat>();
        flo.m_owner = player;
        flo.m_nibbler = Fish().GetComponent<Fish>();
        // The fish_bite setting is switched off later and set back to true in finally.
        var bite = Start.Get<bool>("fish_bite");
        try
        {
            Frames.Run();
            flo.RPC_Nibble(0L, ZDOID.None, true);
            // The sound plays through an AudioSource on an object named CyriBex.FishBite.
            var played = GameObject.Find("CyriBex.FishBite").GetComponent<AudioSource>().Played;
            Assert.Equal(new[] { clip }, played);
            bite.Value = false;
            // A frame runs after the setting changes and before the next nibble. The list then
            // stays at one entry.
            Frames.Run();
            flo.RPC_Nibble(0L, ZDOID.None, true);
            Assert.Single(played);
        }
        finally { bite.Value = true; }
    }

    [Fact]
    public void ReelingAnEscapingFishRaisesTensionUntilTheFishIsLost()
    {
        Player player = Start.LocalPlayer();
        // The test expects tension to build while m_blocking is set and the fish is escaping.
        player.m_blocking = true;
        // Game.instance is needed because the lost fish is counted in its m_profile stats.
        Game.instance ??= new GameObject("Game").AddComponent<Game>();
        var flo = new GameObject("float").AddComponent<FishingFloat>();
        flo.m_nview = flo.gameObject.AddComponent<ZNetView>();
        flo.m_owner = player;
        var fish = Fish().GetComponent<Fish>();
        fish.m_escaping = true;
        flo.SetCatch(fish);
        fish.OnHooked(flo);

        // 40 frames of 0.1 s, 4 s in all, keep the fish hooked. 20 more frames lose it, so the
        // loss falls between 4 s and 6 s.
        for (int i = 0; i < 40; i++) Frames.Run(0.1f);
        Assert.Same(fish, flo.GetCatch());
        for (int i = 0; i < 20; i++) Frames.Run(0.1f);
        Assert.Null(flo.GetCatch());
        Assert.Null(fish.m_hookedTo);
        // Losing the fish adds exactly one FishingFail.
        Assert.Equal(1f, Game.instance.m_profile.m_stats[PlayerStatType.FishingFail]);
    }
}
