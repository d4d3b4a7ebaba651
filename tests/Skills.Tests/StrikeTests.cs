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
        return hit.m_damage.m_chop;
    }

    [Fact]
    public void AWellTimedChainOnOneTreeEarnsTheStrikeBonus()
    {
        PowerTests.World();
        Player player = Start.LocalPlayer();
        player.m_nview = player.gameObject.AddComponent<ZNetView>();
        player.m_nview.m_zdo.m_uid = new ZDOID(1L, 7u);
        ZNetScene.instance.m_instances[player.GetZDOID()] = player.gameObject;
        var tree = new GameObject("Beech").AddComponent<TreeBase>();
        tree.m_nview = tree.gameObject.AddComponent<ZNetView>();
        tree.m_nview.m_zdo.m_uid = new ZDOID(1L, 8u);

        Assert.Equal(10f, Chop(tree, player));
        Frames.Run(1.0f);
        Assert.Equal(11.5f, Chop(tree, player), 3);
        Frames.Run(0.2f);
        Assert.Equal(10f, Chop(tree, player));
    }
}
