// Starts the plugin once, as the example does the loader's part, and gives each test a fresh local player.
using System;
using System.IO;
using BepInEx;
using CyriBex.Core;
using CyriBex.Skills;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyriBex.Skills.Tests;

/// <summary>
/// The shared fixture for every test class: one plugin host per process, fresh local players, and
/// typed access to settings.
/// </summary>
public static class Start
{
    /// <summary>
    /// A new temp folder per run, so no config file from earlier runs is read. StartTests reads the
    /// written cfg from here.
    /// </summary>
    public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "skills-tests-" + Guid.NewGuid().ToString("N"));
    static GameObject _host;

    public static void Plugin()
    {
        // _host keeps the plugin to a single instance. Tests run one at a time because of the
        // assembly attribute above.
        if (_host != null) return;
        // The config path is set before the plugin component is added, so its config is written
        // into this folder.
        Paths.ConfigPath = ConfigFolder;
        Directory.CreateDirectory(ConfigFolder);
        _host = new GameObject("BepInEx_Manager");
        _host.AddComponent<SkillsPlugin>();
    }

    public static Player LocalPlayer()
    {
        Plugin();
        // Any earlier local player is destroyed so each test gets a fresh one.
        if (Player.m_localPlayer != null) UnityEngine.Object.DestroyImmediate(Player.m_localPlayer.gameObject);
        var player = new GameObject("Player").AddComponent<Player>();
        player.SetLocalPlayer();
        return player;
    }

    /// <summary>
    /// Setting keys are looked up with a "skills." prefix. A T that does not match the setting
    /// throws at the cast.
    /// </summary>
    public static Setting<T> Get<T>(string key) { Plugin(); return (Setting<T>)Settings.Find("skills." + key); }
}
