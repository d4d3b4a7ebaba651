/*
 * Registers a Perks tab on the tab strip. When the tab is built, it fills a list with one row for
 * each native skill in SkillPerkRules.Native, followed by the four custom skills. Each row shows
 * the skill's name and whole-number level and carries a tooltip on the perk and how it trains.
 */
using HarmonyLib;
using CyriBex.UI;
using CyriBex.Core;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Skills
{
    // The Perks tab. Keep this page display-only; progress reads
    // must not raise a skill or change any perk multiplier.
    internal static class SkillPerksPage
    {
        internal static void Init()
        {
            // The lambda passed after Build reports whether a local player exists.
            KitHostStrip.Register("skill_perks", Lang.T("skills.perks", "Perks"), "star",
                Build, null, () => Player.m_localPlayer != null, 280, null, null, null, 620f, null);
        }

        private static void Build(RectTransform body)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            // The list height is the body height less 20, but at least 200: a 500 body gives 480,
            // a 150 body gives 200.
            var list = Kit.List(body, Mathf.Max(200f, body.rect.height - 20f));
            var skills = player.GetSkills();
            var tips = KitTips.For(body.GetComponentInParent<CyriBex.UI.KitPanel>(), body);
            foreach (int id in SkillPerkRules.Native) Add(list, skills, id, tips);
            for (var id = 782001; id <= 782004; id++)
                Add(list, skills, id, tips);
        }

        private static void Add(KitList list, global::Skills skills, int id, KitTips tips)
        {
            var type = (global::Skills.SkillType)id;
            float level;
            // Unlearned skills show level 0, and the level is truncated, so 24.9 shows as 24.
            global::Skills.Skill skill; level = skills.m_skillData.TryGetValue(type, out skill) ? skill.m_level : 0f;
            // Native names use the game's $skill_ localization key; custom ids use
            // SkillPerks.Name.
            var name = SkillPerkRules.Custom(id) ? SkillPerks.Name(id) : Localization.instance.Localize("$skill_" + type.ToString().ToLowerInvariant());
            var row = list.AddRow(name);
            row.Meta = ((int)level).ToString();
            string description;
            // Each custom id has its own text; all native skills share one description.
            if (id == 782001) description = Lang.T("skills.sailing_perk", "Sail force increases by 2.5% at levels 25, 50, 75, and 100. Train by steering a moving ship.");
            else if (id == 782002) description = Lang.T("skills.foraging_perk", "Sneaking costs 2.5% less stamina at levels 25, 50, 75, and 100. Train by picking wild resources.");
            else if (id == 782003) description = Lang.T("skills.husbandry_perk", "Effective riding skill increases by 2.5 points at levels 25, 50, 75, and 100, up to the native cap. Train by petting tamed animals, once per minute.");
            else if (id == 782004) description = Lang.T("skills.defense_perk", "Blocking costs 2.5% less stamina at levels 25, 50, 75, and 100. Train by blocking attacks.");
            else description = Lang.T("skills.native_perk", "Effective skill increases by 2.5 points at levels 25, 50, 75, and 100, up to the native cap. The game's skill effects apply.");
            // Without a tips helper the row gets no tooltip.
            tips?.Add(row.gameObject, description);
        }
    }
}
