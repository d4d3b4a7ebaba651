/*
 * BepInEx plugin entry for the skills module, loaded after the core module it hard-depends on.
 * Awake hands Init to ModuleLife, and disable and destroy report leaving and ending. Init captures
 * legacy unlocks first, creates the Skills settings page, and runs each subsystem's setup, most of
 * them against that page. Last, it drops the retired per-boss strength and passive settings.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Skills
{
    [BepInPlugin("miteren.cyribex.skills", "Cyribex: Skills", "1.0.1")]
    [BepInDependency("miteren.cyribex.core", BepInDependency.DependencyFlags.HardDependency)]
    public class SkillsPlugin : BaseUnityPlugin
    {
        public const string Guid = "miteren.cyribex.skills";
        public const string DisplayName = "Cyribex: Skills";

        private void Awake() { ModuleLife.Start("skills", Init); }
        private void OnDisable() { ModuleLife.Leaving("skills"); }
        private void OnDestroy() { ModuleLife.End("skills"); }

        private void Init()
        {
            // Captured before any setup runs, and then passed to PassivePowers.Init.
            var priorUnlocks = LegacyAttunement.Capture(Config);
            var page = Settings.Page(Config, "skills", "Skills");
            ProgressivePowers.Init(page);
            PassivePowers.Init(page, priorUnlocks);
            PowerTooltip.Init();
            PowerAdmin.Register(page);
            AchievementTracker.Init();
            SkillsScreen.Init(page);
            SkillsInventory.Init(page);
            PowerHud.Init(page);
            SkillGainFeed.Init(page);
            CatchUp.Init(page);
            SkillPerks.Init();
            ResourceStrikes.Init();
            ResourceFinds.Init();
            FishingLoop.Init();
            Vitals.Init(page, Config);
            Settings.DropRetired(Config, "eikthyr_strength", "elder_strength", "bonemass_strength", "moder_strength", "yagluth_strength", "queen_strength", "fader_strength", "north_strength", "eikthyr_passive", "elder_passive", "bonemass_passive", "moder_passive", "yagluth_passive", "queen_passive", "fader_passive", "north_passive");
            MwLog.Debug("skills ready");
        }
    }
}
