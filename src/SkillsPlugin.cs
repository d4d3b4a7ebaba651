/*
 * Entry point of the skills module under BepInEx. The Unity lifecycle callbacks hand control to
 * ModuleLife under the "skills" name, which receives Init as the setup step. Init builds the
 * Skills settings page and starts each subsystem with it.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;

namespace CyriBex.Skills;

[BepInPlugin(Guid, DisplayName, "1.5.1")]
[BepInDependency("miteren.cyribex.core", BepInDependency.DependencyFlags.HardDependency)]
public class SkillsPlugin : BaseUnityPlugin
{
    public const string Guid = "miteren.cyribex.skills";
    public const string DisplayName = "Cyribex: Skills";

    private void Awake()
    {
        ModuleLife.Start("skills", Init);
    }

    private void OnDisable()
    {
        ModuleLife.Leaving("skills");
    }

    private void OnDestroy()
    {
        ModuleLife.End("skills");
    }

    private void Init()
    {
        // Every subsystem that takes settings shares this one page.
        SettingsPage s = Settings.Page(Config, "skills", "Skills");
        ProgressivePowers.Init(s);
        PassivePowers.Init(s);
        PowerTooltip.Init();
        PowerAdmin.Register(s);
        AchievementTracker.Init();
        SkillsScreen.Init(s);
        SkillsInventory.Init(s);
        // The power HUD starts only when the Hud panel surface may be used.
        if (PanelOwners.CanUse(PanelSurface.Hud)) PowerHud.Init(s);
        SkillGainFeed.Init(s);
        CatchUp.Init(s);
        SkillPerks.Init();
        ResourceStrikes.Init();
        ResourceFinds.Init();
        FishingLoop.Init();
        FishBite.Init(s);
        Vitals.Init(s, Config);
        // Remove settings keys that are no longer used.
        Settings.DropRetired(Config, new[]
        {
            "eikthyr_strength", "elder_strength", "bonemass_strength", "moder_strength",
            "yagluth_strength", "queen_strength", "fader_strength", "north_strength",
            "eikthyr_passive", "elder_passive", "bonemass_passive", "moder_passive",
            "yagluth_passive", "queen_passive", "fader_passive", "north_passive",
            "food_quality", "quality_sales"
        });
        MwLog.Debug("skills ready");
    }
}
