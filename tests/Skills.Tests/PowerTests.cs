/*
 * Tests for passive guardian powers: mastery levels from boss kills, the stat shares they grant,
 * attunement and its limit, HUD rows, admin buttons, and crediting a boss kill. World builds a
 * shared boss fixture once per process. Living, Fighter and Earned add player state on top of it.
 * Several tests set shared state, such as global keys, settings or Player.m_localPlayer, and clear
 * or restore it in finally.
 */
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;
using Xunit;

namespace CyriBex.Skills.Tests;

public class PowerTests
{
    /// Bosses whose trophies stands take for their GP_ powers, and those powers in ObjectDB.
    internal static void World()
    {
        // ZNetScene.instance outlives each test, so the fixture is built once and later calls
        // reuse it.
        if (ZNetScene.instance != null) return;
        var scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
        var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        // Each of the four bosses gets a trophy item in ObjectDB, a boss prefab with its defeat
        // global key that drops that trophy, a GP_ power with a 300 s ttl and an icon, and a
        // BossStone_ item stand that supports the trophy and grants the power.
        foreach (var (name, key) in new[] { ("Eikthyr", "defeated_eikthyr"), ("TheElder", "defeated_gdking"),
            ("Bonemass", "defeated_bonemass"), ("Fader", "defeated_fader") })
        {
            var trophy = new GameObject("Trophy" + name).AddComponent<ItemDrop>();
            trophy.m_itemData.m_shared.m_name = "$item_trophy_" + name;
            trophy.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Trophy;
            db.m_items.Add(trophy.gameObject);
            var boss = new GameObject(name);
            var character = boss.AddComponent<Character>();
            character.m_boss = true;
            character.m_defeatSetGlobalKey = key;
            boss.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy.gameObject });
            var power = ScriptableObject.CreateInstance<SE_Stats>();
            power.name = "GP_" + name;
            power.m_ttl = 300f;
            power.m_icon = new Sprite();
            var stand = new GameObject("BossStone_" + name).AddComponent<ItemStand>();
            stand.m_guardianPower = power;
            stand.m_supportedItems.Add(trophy);
            scene.m_prefabs.AddRange(new[] { trophy.gameObject, boss, stand.gameObject });
            db.m_StatusEffects.Add(power);
        }
        // BossDiscovery.Reset runs once, after all four bosses and stands are registered.
        BossDiscovery.Reset();
    }

    /// A local player with a status effect manager, in the world above.
    internal static Player Living()
    {
        World();
        Player player = Start.LocalPlayer();
        // A status effect manager is needed because passives are applied and read as status
        // effects.
        player.m_seman = new SEMan(player);
        return player;
    }

    /// <summary>
    /// Gives the player the Eikthyr fight key, so UpdateGuardianPower can apply GP_Eikthyr as a
    /// passive.
    /// </summary>
    internal static Player Fighter()
    {
        Player player = Living();
        player.AddUniqueKey(PassivePowerRules.FightKey("defeated_eikthyr"));
        return player;
    }

    /// A living local player who has fought one boss that many times, its passive in place.
    static Player Earned(string boss, string key, int kills)
    {
        Player player = Living();
        player.AddUniqueKey(PassivePowerRules.FightKey(key));
        // The kill count is stored as a string under KillPrefix plus the power name.
        // UpdateGuardianPower(1f) then applies the passive at that level.
        player.m_customData[PowerMasteryRules.KillPrefix + "GP_" + boss] = kills.ToString();
        player.UpdateGuardianPower(1f);
        return player;
    }

    [Fact]
    public void AResistanceShareLowersAHitOnTheLocalPlayerOnly()
    {
        Player player = Earned("Bonemass", "defeated_bonemass", 3);
        var hit = new HitData();
        hit.m_damage.m_poison = 100f;
        player.GetSEMan().OnDamaged(hit, null);
        // At 3 Bonemass kills, a hit of 100 poison drops to 50.
        Assert.Equal(50f, hit.m_damage.m_poison, 3);
        Player.m_localPlayer = null;
        player.GetSEMan().OnDamaged(hit, null);
        // With no local player, the same hit stays at 50 instead of being halved again to 25.
        Assert.Equal(50f, hit.m_damage.m_poison, 3);
    }

    [Fact]
    public void FadersCarryWeightIsAddedWhileThePlayerLives()
    {
        Player player = Earned("Fader", "defeated_fader", 5);
        // At 5 Fader kills the carry limit is 325, that is 300 plus 25. After death it is back to
        // 300.
        Assert.Equal(325f, player.GetMaxCarryWeight(), 3);
        player.OnDeath();
        Assert.Equal(300f, player.GetMaxCarryWeight(), 3);
    }

    [Fact]
    public void ASpeedShareChangesTheLocalPlayersMovementSpeed()
    {
        Player player = Earned("Eikthyr", "defeated_eikthyr", 4);
        float speed = 10f;
        player.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.zero);
        // At 4 Eikthyr kills, a speed of 10 becomes 10.3, a 3% share. With no local player it
        // stays at 10.
        Assert.Equal(10.3f, speed, 3);
        Player.m_localPlayer = null;
        speed = 10f;
        player.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.zero);
        Assert.Equal(10f, speed, 3);
    }

    [Fact]
    public void AWoodcuttingBonusSpeedsUpAChopSwing()
    {
        Player player = Earned("TheElder", "defeated_gdking", 2);
        player.m_rightItem = new ItemDrop.ItemData();
        player.m_rightItem.m_shared.m_damages.m_chop = 10f;
        player.m_attacking = true;
        var anim = player.gameObject.AddComponent<CharacterAnimEvent>();
        anim.m_character = player;
        anim.m_animator = player.gameObject.AddComponent<Animator>();
        anim.CustomFixedUpdate(0.02f);
        // With a chop weapon held while attacking, 2 Elder kills set the animator speed to 1.1.
        // After death it returns to 1.
        Assert.Equal(1.1f, anim.m_animator.speed, 3);
        player.OnDeath();
        anim.CustomFixedUpdate(0.02f);
        Assert.Equal(1f, anim.m_animator.speed, 3);
    }

    [Fact]
    public void AnEarnedPowerBecomesAPassiveEffectAndLeavesWhenUnattuned()
    {
        Player player = Fighter();
        player.UpdateGuardianPower(1f);
        StatusEffect passive = player.GetSEMan().GetStatusEffect("GP_Eikthyr".GetStableHashCode());
        Assert.NotNull(passive);
        // A ttl of 0 marks the passive form. The cast form runs 300 s.
        Assert.Equal(0f, passive.m_ttl);
        Assert.Contains("GP_Eikthyr", PassivePowers.Active(player));

        // Unattuning removes the status effect at once.
        PassivePowers.Attune(player, "GP_Eikthyr", false);
        Assert.Null(player.GetSEMan().GetStatusEffect("GP_Eikthyr".GetStableHashCode()));
    }

    [Fact]
    public void AdminButtonsGrantAllAndResetAfterConfirmationOnlyForAnAdminWithAPlayer()
    {
        Player player = Living();
        string fight = PassivePowerRules.FightKey("defeated_eikthyr");
        SettingsPage page = Settings.Pages["skills"];

        // grant_all_powers adds the fight keys. reset_progression only opens a confirmation, and
        // the key is removed only after KitConfirm is answered yes.
        Assert.True(page.Press("grant_all_powers"));
        Assert.True(player.HaveUniqueKey(fight));

        Assert.True(page.Press("reset_progression"));
        Assert.True(player.HaveUniqueKey(fight));
        KitConfirm.Open.Answer(true);
        Assert.False(player.HaveUniqueKey(fight));

        var net = new GameObject("ZNet").AddComponent<ZNet>();
        // With a ZNet that is not a server, the grant button fails. It also fails after the ZNet
        // and the player are destroyed.
        net.m_isServer = false;
        Assert.False(page.Press("grant_all_powers"));
        Object.DestroyImmediate(net.gameObject);
        Object.DestroyImmediate(player.gameObject);
        Assert.False(page.Press("grant_all_powers"));
    }

    [Fact]
    public void EachBossBeyondTheFirstScalesTheClonedPowerNeverTheAsset()
    {
        World();
        StatusEffect asset = ObjectDB.instance.GetStatusEffect("GP_Eikthyr".GetStableHashCode());
        ZoneSystem.instance.m_globalKeys.Add("defeated_eikthyr");
        // With one boss defeated the clone keeps 300 s. With two it gets 330 s, 300 × 1.1. The
        // clone's armor multiplier stays 1 and the asset's own ttl stays 300.
        Assert.Equal(300f, asset.Clone().m_ttl);
        ZoneSystem.instance.m_globalKeys.Add("defeated_gdking");
        try
        {
            Assert.Equal(330f, asset.Clone().m_ttl, 3);
            Assert.Equal(1f, ((SE_Stats)asset.Clone()).m_armorMultiplier);
            Assert.Equal(300f, asset.m_ttl);
        }
        finally { ZoneSystem.instance.m_globalKeys.Clear(); }
    }

    [Fact]
    public void EachFrameTheHudsOwnListGivesItsPassiveToTheRows()
    {
        Player player = Fighter();
        player.UpdateGuardianPower(1f);
        var hud = new GameObject("Hud").AddComponent<Hud>();
        try
        {
            // After one frame the passive shows as a single row in HudEffectRows and is not added
            // to the HUD's m_tempStatusEffects.
            HudEffectRows.Rows.Clear();
            Frames.Run();
            Assert.Single(HudEffectRows.Rows);
            Assert.Empty(hud.m_tempStatusEffects);
        }
        finally { Object.DestroyImmediate(hud.gameObject); }
    }

    [Fact]
    public void ThePowerHudShowsAPassiveRowUntilThePlayerDies()
    {
        Player player = Fighter();
        HudEffectRows.Rows.Clear();
        player.UpdateGuardianPower(1f);
        Assert.Single(HudEffectRows.Rows);
        player.OnDeath();
        // The row appears on UpdateGuardianPower and is gone after death.
        Assert.Empty(HudEffectRows.Rows);
    }

    /// Kills a boss on this host with the game's own evidence (defeat key, destroy) and runs the
    /// server ticks; true when the local player got the fight key.
    static bool Kill(Player player, ZNet net, string name, string key, uint id, bool evidence = true)
    {
        var boss = new GameObject(name + "(Clone)");
        var view = boss.AddComponent<ZNetView>();
        // Each call passes its own id, so every boss has its own ZDOID. The prefab hash comes from
        // the name.
        view.m_zdo.m_uid = new ZDOID(ZNet.GetUID(), id);
        view.m_zdo.m_prefab = name.GetStableHashCode();
        var character = boss.AddComponent<Character>();
        character.m_nview = view;
        character.m_boss = true;
        character.m_defeatSetGlobalKey = key;
        string fight = PassivePowerRules.FightKey(key);
        character.OnDeath();
        // Without evidence, OnDeath alone must not credit the fight key. Evidence is the defeat
        // key set by RPC plus the ZDO being destroyed.
        if (evidence)
        {
            ZoneSystem.instance.RPC_SetGlobalKey(0L, key);
            ZDOMan.instance.DestroyZDO(view.m_zdo);
        }
        // Fifteen 1 s frames, each followed by net.Update, let the server ticks run.
        for (int i = 0; i < 15; i++) { Frames.Run(1f); net.Update(); }
        return player.HaveUniqueKey(fight);
    }

    [Fact]
    public void ABossDeathConfirmedByTheGameCreditsTheFightKeyToPlayersInRange()
    {
        Player player = Living();
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZDOMan.instance = new ZDOMan();
        var net = new GameObject("ZNet").AddComponent<ZNet>();
        try
        {
            // Id 50 has no evidence and gets no credit. Id 51 dies 500 units away, so that player
            // is out of range.
            Assert.False(Kill(player, net, "Eikthyr", "defeated_eikthyr", 50u, evidence: false));
            player.transform.position = new Vector3(500f, 0f, 0f);
            Assert.False(Kill(player, net, "Eikthyr", "defeated_eikthyr", 51u));
            player.transform.position = Vector3.zero;
            Assert.True(Kill(player, net, "TheElder", "defeated_gdking", 52u));
            Assert.True(Kill(player, net, "Eikthyr", "defeated_eikthyr", 53u));
            Kill(player, net, "Eikthyr", "defeated_eikthyr", 54u);
            // Only the credited Eikthyr kills, 53 and 54, count, which gives 2. Kills 50 and 51
            // add nothing.
            Assert.Equal(2, PowerMasteryRules.Kills(player.m_customData, "GP_Eikthyr"));
        }
        finally
        {
            Object.DestroyImmediate(net.gameObject);
            // The global keys are cleared because the World fixture persists into later tests.
            ZoneSystem.instance.m_globalKeys.Clear();
        }
    }

    [Fact]
    public void UnderTheAttuneLimitTheStonePickedLastKeepsItsPassive()
    {
        Player player = Fighter();
        player.AddUniqueKey(PassivePowerRules.FightKey("defeated_gdking"));
        var limit = Start.Get<float>("attune_limit");
        try
        {
            player.UpdateGuardianPower(1f);
            // With two fight keys, both passives are active under the limit of 3. Once the limit
            // is 1, only one stays.
            Assert.Equal(new[] { "GP_Eikthyr", "GP_TheElder" }, PassivePowers.Active(player));
            limit.Value = 1f;
            Assert.Single(PassivePowers.Active(player));
            foreach (string boss in new[] { "TheElder", "Eikthyr" })
            {
                // In both orders, activating a stone makes its boss the single active passive.
                ZNetScene.instance.GetPrefab("BossStone_" + boss).GetComponent<ItemStand>().DelayedPowerActivation();
                Assert.Equal(new[] { "GP_" + boss }, PassivePowers.Active(player));
            }
        }
        finally { limit.Value = 3f; }
    }

    [Fact]
    public void CastingTheAttunedPowerRunsItTimedThenThePassiveReturns()
    {
        Player player = Fighter();
        player.UpdateGuardianPower(1f);
        int hash = "GP_Eikthyr".GetStableHashCode();
        player.m_guardianSE = ObjectDB.instance.GetStatusEffect(hash);
        // Casting runs the ObjectDB power on a 300 s timer. After 301 s and another
        // UpdateGuardianPower, the entry is back with ttl 0.
        Assert.True(player.ActivateGuardianPower());
        Assert.Equal(300f, player.GetSEMan().GetStatusEffect(hash).m_ttl);
        player.GetSEMan().Update(301f);
        player.UpdateGuardianPower(1f);
        Assert.Equal(0f, player.GetSEMan().GetStatusEffect(hash).m_ttl);
    }

    [Fact]
    public void KillsRaiseMasteryBonusesWithoutTouchingTheAsset()
    {
        Player player = Fighter();
        player.m_customData[PowerMasteryRules.KillPrefix + "GP_Eikthyr"] = "4";
        player.UpdateGuardianPower(1f);
        int hash = "GP_Eikthyr".GetStableHashCode();
        Assert.Equal(4, PassivePowers.Level(player, "GP_Eikthyr"));
        // At 4 kills (level 4) the speed share is 0.03, while the asset's own speed modifier stays
        // 0. A run stamina drain of 10 becomes 9.5.
        Assert.Equal(0.03f, PassivePowers.Share(Stat.MovementSpeed, player), 4);
        Assert.Equal(0f, ((SE_Stats)ObjectDB.instance.GetStatusEffect(hash)).m_speedModifier);
        float drain = 10f;
        player.GetSEMan().ModifyRunStaminaDrain(10f, ref drain);
        Assert.Equal(9.5f, drain, 3);
    }

    [Fact]
    public void ThePowerTooltipAddsTheMasteryBlockAndRebuildsOnANewKey()
    {
        Player player = Fighter();
        var asset = ObjectDB.instance.GetStatusEffect("GP_Eikthyr".GetStableHashCode());
        player.m_customData[PowerMasteryRules.KillPrefix + "GP_Eikthyr"] = "1";
        string first = asset.GetTooltipString();
        player.m_customData[PowerMasteryRules.KillPrefix + "GP_Eikthyr"] = "4";
        // The tooltip is cached, so changing the kill count alone leaves it the same. Adding any
        // unique key rebuilds it with the new level and share.
        Assert.Equal(first, asset.GetTooltipString());
        player.AddUniqueKey("anything");
        Assert.Contains("Level 4 / 7", asset.GetTooltipString());
        Assert.Contains("Speed +3%", asset.GetTooltipString());
    }
}
