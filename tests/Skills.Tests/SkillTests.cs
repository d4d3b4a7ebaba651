/*
 * Skill tests: skill-gain HUD rows, the defense perk's block cost, catch-up toward a recorded best
 * level, and Foraging training that survives save and load. Swords gives a player a Skills
 * component with a Swords definition and returns that skill, and ScreenTests uses it too.
 */
using System.Collections.Generic;
using CyriBex.Core;
using CyriBex.Skills;
using UnityEngine;
using Xunit;

namespace CyriBex.Skills.Tests;

public class SkillTests
{
    internal static global::Skills.Skill Swords(Player player)
    {
        player.m_skills = player.gameObject.AddComponent<global::Skills>();
        player.m_skills.m_skills.Add(new global::Skills.SkillDef { m_skill = global::Skills.SkillType.Swords });
        return player.m_skills.GetSkill(global::Skills.SkillType.Swords);
    }

    [Fact]
    public void ALocalLevelUpShowsItsGainRowOnlyWhileGainsAreShown()
    {
        Player player = Start.LocalPlayer();
        Swords(player);
        HudPickup.Shown.Clear();
        var show = Start.Get<bool>("show_skill_gains");
        // With gains hidden, a raise adds no row. With gains shown, the row is keyed
        // "skill:Swords".
        show.Value = false;
        player.RaiseSkill(global::Skills.SkillType.Swords, 1f);
        Assert.Empty(HudPickup.Shown);
        show.Value = true;
        player.RaiseSkill(global::Skills.SkillType.Swords, 2f);
        Assert.Contains("skill:Swords", HudPickup.Shown.Keys);
    }

    [Fact]
    public void DefenseLowersTheBlockStaminaCost()
    {
        Player player = PowerTests.Living();
        Swords(player);
        // Defense is a SkillPerkRules value cast to SkillType. At level 50 a block cost of 10
        // drops to 9.5.
        player.m_skills.GetSkill((global::Skills.SkillType)SkillPerkRules.Defense).m_level = 50f;
        float cost = 10f;
        player.GetSEMan().ModifyBlockStaminaUsage(10f, ref cost);
        Assert.Equal(9.5f, cost, 3);
    }

    [Fact]
    public void CatchUpSpeedsASkillBelowItsBestAndKeepsTheBestInCustomData()
    {
        Player player = Start.LocalPlayer();
        var skill = Swords(player);
        // The recorded best for Swords is 5, written through CatchUpRules.Format before
        // SetLocalPlayer runs.
        player.m_customData[CatchUpRules.Key] = CatchUpRules.Format(new Dictionary<string, int> { { "Swords", 5 } });
        player.SetLocalPlayer();
        skill.m_level = 2f;
        player.RaiseSkill(global::Skills.SkillType.Swords, 0.1f);
        // Level 2 is below the best of 5, so a 0.1 raise adds 0.1 × CatchUpRules.Rate to the
        // accumulator.
        Assert.Equal(0.1f * CatchUpRules.Rate, skill.m_accumulator, 4);
        skill.m_level = 7f;
        player.RaiseSkill(global::Skills.SkillType.Swords, 0.1f);
        // Raising at level 7, above the old best, rewrites the record to 7.
        Assert.Equal(CatchUpRules.Format(new Dictionary<string, int> { { "Swords", 7 } }), player.m_customData[CatchUpRules.Key]);
    }

    [Fact]
    public void PickingTrainsForagingWhichSurvivesSaveAndLoad()
    {
        Player player = Start.LocalPlayer();
        Swords(player);
        var foraging = (global::Skills.SkillType)SkillPerkRules.Foraging;
        var bush = new GameObject("Pickable_Mushroom").AddComponent<Pickable>();
        bush.m_nview = bush.gameObject.AddComponent<ZNetView>();
        // Two interactions with a mushroom pickable give Foraging some level or accumulator.
        bush.Interact(player, false, false);
        bush.Interact(player, false, false);
        var skill = player.m_skills.GetSkill(foraging);
        float level = skill.m_level, accumulator = skill.m_accumulator;
        Assert.True(level + accumulator > 0f);

        player.Save(new ZPackage());
        // After saving, clearing m_skillData and loading, the test expects Foraging's level and
        // accumulator back unchanged.
        player.m_skills.m_skillData.Clear();
        player.Load(new ZPackage());
        Assert.Equal(level, player.m_skills.GetSkill(foraging).m_level);
        Assert.Equal(accumulator, player.m_skills.GetSkill(foraging).m_accumulator);
    }
}
