using CyriBex.Skills;
using UnityEngine;
using Xunit;

namespace CyriBex.Skills.Tests;

public class FishingTests
{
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

        player.Pickup(fish);
        Assert.False(player.m_customData.ContainsKey(key));

        flo.Catch(fish.GetComponent<Fish>(), player);
        player.Pickup(fish);
        Assert.True(FishingLoopRules.Read(player.m_customData[key], out int count, out _));
        Assert.Equal(1, count);
        player.Pickup(fish);
        FishingLoopRules.Read(player.m_customData[key], out count, out _);
        Assert.Equal(1, count);
    }
}
