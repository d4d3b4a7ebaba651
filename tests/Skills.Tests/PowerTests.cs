using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;
using Xunit;

namespace CyriBex.Skills.Tests;

public class PowerTests
{
    /// One boss whose trophy a stand takes for the power GP_Eikthyr, and that power in ObjectDB.
    internal static void World()
    {
        if (ZNetScene.instance != null) return;
        var scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
        var trophy = new GameObject("TrophyEikthyr").AddComponent<ItemDrop>();
        var boss = new GameObject("Eikthyr");
        var character = boss.AddComponent<Character>();
        character.m_boss = true;
        character.m_defeatSetGlobalKey = "defeated_eikthyr";
        boss.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy.gameObject });
        var power = ScriptableObject.CreateInstance<SE_Stats>();
        power.name = "GP_Eikthyr";
        power.m_ttl = 300f;
        var stand = new GameObject("BossStone_Eikthyr").AddComponent<ItemStand>();
        stand.m_guardianPower = power;
        stand.m_supportedItems.Add(trophy);
        scene.m_prefabs.AddRange(new[] { trophy.gameObject, boss, stand.gameObject });
        var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        db.m_StatusEffects.Add(power);
        BossDiscovery.Reset();
    }

    internal static Player Fighter()
    {
        World();
        Player player = Start.LocalPlayer();
        player.m_seman = new SEMan(player);
        player.AddUniqueKey(PassivePowerRules.FightKey("defeated_eikthyr"));
        return player;
    }

    [Fact]
    public void AnEarnedPowerBecomesAPassiveEffectAndLeavesWhenUnattuned()
    {
        Player player = Fighter();
        player.UpdateGuardianPower(1f);
        StatusEffect passive = player.GetSEMan().GetStatusEffect("GP_Eikthyr".GetStableHashCode());
        Assert.NotNull(passive);
        Assert.Equal(0f, passive.m_ttl);
        Assert.Contains("GP_Eikthyr", PassivePowers.Active(player));

        PassivePowers.Attune(player, "GP_Eikthyr", false);
        Assert.Null(player.GetSEMan().GetStatusEffect("GP_Eikthyr".GetStableHashCode()));
    }

    [Fact]
    public void AdminButtonsGrantAllAndResetAfterConfirmation()
    {
        World();
        Player player = Start.LocalPlayer();
        player.m_seman = new SEMan(player);
        string fight = PassivePowerRules.FightKey("defeated_eikthyr");
        SettingsPage page = Settings.Pages["skills"];

        Assert.True(page.Press("grant_all_powers"));
        Assert.True(player.HaveUniqueKey(fight));

        Assert.True(page.Press("reset_progression"));
        Assert.True(player.HaveUniqueKey(fight));
        KitConfirm.Open.Answer(true);
        Assert.False(player.HaveUniqueKey(fight));

        Object.DestroyImmediate(player.gameObject);
        Assert.False(page.Press("grant_all_powers"));
    }
}
