/*
 * Adds a Perks tab to the shared host strip. The tab lists every native skill from
 * SkillPerkRules.Native, then the four custom skills. Each row shows the skill's whole level and a
 * hover tip describing its milestone perk. Build is the tab's content callback and does nothing
 * without a local player.
 */
using System;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;

namespace CyriBex.Skills;

internal static class SkillPerksPage
{
    internal const string TabId = "skill_perks";

    internal static void Init()
    {
        // The tab is offered only while a local player exists.
        KitHostStrip.Register(TabId, Lang.T("skills.perks", "Perks"), "star", Build,
            null, () => Player.m_localPlayer != null, 280);
    }

    private static void Build(RectTransform body)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // List height is the body height minus 20, never below 200: a 500-pixel body gives 480 and
        // a 150-pixel body gives 200.
        KitList list = Kit.List(body, Mathf.Max(200, body.rect.height - 20));
        global::Skills skills = player.GetSkills();
        KitTips tips = KitTips.For(body.GetComponentInParent<KitPanel>(), body);
        foreach (int native in SkillPerkRules.Native) Add(list, skills, native, tips);
        for (int id = SkillPerkRules.Sailing; id <= SkillPerkRules.Defense; id++)
            Add(list, skills, id, tips);
    }

    private static void Add(KitList list, global::Skills skills, int id, KitTips tips)
    {
        var skill = (global::Skills.SkillType)id;
        // Reads the table directly so an untrained skill shows 0 without creating an entry.
        float level = skills.m_skillData.TryGetValue(skill, out global::Skills.Skill data) ? data.m_level : 0;
        // Native labels come from the game's $skill_ token built from the lowercased enum name.
        string label = SkillPerkRules.Custom(id)
            ? SkillPerks.Name(id)
            : Localization.instance.Localize("$skill_" + skill.ToString().ToLowerInvariant());
        KitRow row = list.AddRow(label);
        // The level is truncated, so 24.9 shows as 24.
        row.Meta = ((int)level).ToString();
        string help = id switch
        {
            SkillPerkRules.Sailing => Lang.T("skills.sailing_perk",
                "Sail force increases by 2.5% at levels 25, 50, 75, and 100. Train by steering a moving ship."),
            SkillPerkRules.Foraging => Lang.T("skills.foraging_perk",
                "Sneaking costs 2.5% less stamina at levels 25, 50, 75, and 100. Train by picking wild resources."),
            SkillPerkRules.Husbandry => Lang.T("skills.husbandry_perk",
                "Effective riding skill increases by 2.5 points at levels 25, 50, 75, and 100, up to the native " +
                "cap. Train by petting tamed animals, once per minute."),
            SkillPerkRules.Defense => Lang.T("skills.defense_perk",
                "Blocking costs 2.5% less stamina at levels 25, 50, 75, and 100. Train by blocking attacks."),
            _ => Lang.T("skills.native_perk",
                "Effective skill increases by 2.5 points at levels 25, 50, 75, and 100, up to the native cap. " +
                "The game's skill effects apply.")
        };
        // The tip helper may be absent, and then rows get no help text.
        tips?.Add(row.gameObject, help);
    }
}
