/*
 * Tests for the strike bonus on a timed chop chain and the extra drop from rich rock areas. Miner
 * registers the player under ZDOID (1, 7) in ZNetScene, so hits can name the player as attacker.
 */
using UnityEngine;
using Xunit;

namespace CyriBex.Skills.Tests;

public class StrikeTests
{
    static float Chop(TreeBase tree, Player player)
    {
        var hit = new HitData { m_skill = global::Skills.SkillType.WoodCutting, m_attacker = player.GetZDOID() };
        hit.m_damage.m_chop = 10f;
        tree.RPC_Damage(ZNet.GetUID(), hit);
        // HitData is a class, so the returned chop is the damage after RPC_Damage has changed it.
        return hit.m_damage.m_chop;
    }

    static Player Miner()
    {
        PowerTests.World();
        Player player = Start.LocalPlayer();
        player.m_nview = player.gameObject.AddComponent<ZNetView>();
        player.m_nview.m_zdo.m_uid = new ZDOID(1L, 7u);
        // This entry is where the player is found from a hit's attacker id.
        ZNetScene.instance.m_instances[player.GetZDOID()] = player.gameObject;
        return player;
    }

    [Fact]
    public void AWellTimedChainOnOneTreeEarnsTheStrikeBonus()
    {
        Player player = Miner();
        var tree = new GameObject("Beech").AddComponent<TreeBase>();
        tree.m_nview = tree.gameObject.AddComponent<ZNetView>();
        tree.m_nview.m_zdo.m_uid = new ZDOID(1L, 8u);

        // The first chop stays at 10. A chop 1 s later earns a 15% bonus, giving 11.5. A chop only
        // 0.2 s after that gets no bonus.
        Assert.Equal(10f, Chop(tree, player));
        Frames.Run(1.0f);
        Assert.Equal(11.5f, Chop(tree, player), 3);
        Frames.Run(0.2f);
        Assert.Equal(10f, Chop(tree, player));
    }

    static MineRock5 Rock(uint id)
    {
        var rock = new GameObject("rock").AddComponent<MineRock5>();
        rock.m_nview = rock.gameObject.AddComponent<ZNetView>();
        rock.m_nview.m_zdo.m_uid = new ZDOID(1L, id);
        rock.m_hitAreas.Add(new MineRock5.HitArea());
        rock.m_dropItems.m_drops.Add(new GameObject("Stone"));
        return rock;
    }

    static void Break(MineRock5 rock, Player player)
    {
        var hit = new HitData { m_skill = global::Skills.SkillType.Pickaxes, m_attacker = player.GetZDOID() };
        hit.m_damage.m_pickaxe = 200f;
        rock.RPC_Damage(ZNet.GetUID(), hit, 0);
    }

    [Fact]
    public void OnlyARichRockAreaGivesOneExtraDropOnce()
    {
        Player player = Miner();
        // Both searches start at id 100 and step up, to the first id whose area 0 is rich and the
        // first whose area is not.
        uint rich = 100u, plain = 100u;
        while (!ResourceFindRules.Rich(1L, rich, 0)) rich++;
        while (ResourceFindRules.Rich(1L, plain, 0)) plain++;

        MineRock5 found = Rock(rich), other = Rock(plain);
        Break(found, player);
        Break(other, player);
        // Breaking the rich rock spawns 2 drops and the plain rock 1. Breaking the rich rock again
        // adds only one more, 3 in all, so the extra drop comes once.
        Assert.Equal(2, found.m_spawned.Count);
        Assert.Single(other.m_spawned);
        Break(found, player);
        Assert.Equal(3, found.m_spawned.Count);
    }
}
