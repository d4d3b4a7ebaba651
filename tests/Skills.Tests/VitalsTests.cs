/*
 * Tests that float settings fetched by name from Start scale the local player's stamina regen, the
 * food slot count and the food items' health. Every change is applied only after Frames.Run.
 * Setting a value back to its default (1 or 3 slots) must restore the exact original numbers. Each
 * test restores its setting so that later tests see defaults. One test builds a non-server ZNet to
 * check that a client ignores local values until the server's value is present.
 */
using UnityEngine;
using Xunit;

namespace CyriBex.Skills.Tests;

public class VitalsTests
{
    [Fact]
    public void StaminaRegenScalesTheLocalPlayerAndRestoresExactly()
    {
        var regen = Start.Get<float>("stamina_regen");
        Player player = Start.LocalPlayer();
        float baseline = player.m_staminaRegen;
        regen.Value = 2f;
        // The new value is asserted only after a frame has run, so Run must follow each
        // assignment.
        Frames.Run();
        // Compared to three decimals. For example, a baseline of 5 must become 10.
        Assert.Equal(baseline * 2f, player.m_staminaRegen, 3);
        regen.Value = 1f;
        Frames.Run();
        Assert.Equal(baseline, player.m_staminaRegen, 3);
    }

    /// <summary>
    /// Builds a food worth 10 with a burn time of 1000. Callers give each one a distinct name.
    /// </summary>
    static ItemDrop.ItemData Food(string name)
    {
        var item = new ItemDrop.ItemData();
        item.m_shared.m_name = name;
        item.m_shared.m_food = 10f;
        item.m_shared.m_foodBurnTime = 1000f;
        return item;
    }

    [Fact]
    public void FoodSlotsFourLetAFourthFoodBeEatenAndThreeDoNot()
    {
        var slots = Start.Get<float>("food_slots");
        Player player = Start.LocalPlayer();
        try
        {
            slots.Value = 4f;
            Frames.Run();
            for (int i = 0; i < 4; i++) Assert.True(player.EatFood(Food("food" + i)));
            Assert.Equal(4, player.GetFoods().Count);
            slots.Value = 3f;
            Frames.Run();
            // Empties the eaten foods so that the three-slot check starts from none.
            player.m_foods.Clear();
            for (int i = 0; i < 3; i++) Assert.True(player.EatFood(Food("food" + i)));
            // With three slots, three foods are eaten, so a fourth must be refused.
            Assert.False(player.CanEat(Food("food3"), false));
        }
        finally { slots.Value = 3f; Frames.Run(); }
    }

    [Fact]
    public void OnAClientOnlyTheServersValueApplies()
    {
        var regen = Start.Get<float>("stamina_regen");
        Player player = Start.LocalPlayer();
        float baseline = player.m_staminaRegen;
        var net = new GameObject("ZNet").AddComponent<ZNet>();
        // Makes this ZNet a client, so a value set locally must have no effect.
        net.m_isServer = false;
        try
        {
            regen.Value = 2f;
            Frames.Run();
            Assert.Equal(baseline, player.m_staminaRegen, 3);
            // Marks the value as coming from the server. From then on it applies, e.g. a baseline
            // of 4 becomes 6.
            regen.ServerHasValue = true;
            regen.Value = 1.5f;
            Frames.Run();
            Assert.Equal(baseline * 1.5f, player.m_staminaRegen, 3);
        }
        finally
        {
            Object.DestroyImmediate(net.gameObject);
            regen.ServerHasValue = false;
            regen.Value = 1f;
            Frames.Run();
        }
        // Checked after the finally block, so the restored value of 1 must bring back the
        // baseline.
        Assert.Equal(baseline, player.m_staminaRegen, 3);
    }

    [Fact]
    public void FoodHealthScalesAFoodItemOnceAcrossObjectDBCopies()
    {
        var health = Start.Get<float>("food_health");
        // Reuses the existing ObjectDB when there is one.
        ObjectDB db = ObjectDB.instance ?? new GameObject("ObjectDB").AddComponent<ObjectDB>();
        var meat = new GameObject("CookedMeat").AddComponent<ItemDrop>();
        meat.m_itemData.m_shared.m_food = 20f;
        db.m_items.Add(meat.gameObject);
        try
        {
            health.Value = 1.5f;
            Frames.Run();
            // Copying twice must still give 20 × 1.5 = 30, not 45, so the scale is applied once
            // per item.
            db.CopyOtherDB(db);
            db.CopyOtherDB(db);
            Assert.Equal(30f, meat.m_itemData.m_shared.m_food, 3);
            health.Value = 1f;
            Frames.Run();
            // Setting 1 again must return the food to its unscaled 20.
            Assert.Equal(20f, meat.m_itemData.m_shared.m_food, 3);
        }
        finally { health.Value = 1f; db.m_items.Remove(meat.gameObject); }
    }
}
