// The loader's part: the plugin object on a GameObject with its config in the folder given on the
// command line; Awake runs on AddComponent, and the end of standard input quits (OnDisable, OnDestroy).
using System;
using System.IO;
using BepInEx;
using CyriBex.Skills;
using UnityEngine;

Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : "config");
Directory.CreateDirectory(Paths.ConfigPath);
var host = new GameObject("BepInEx_Manager");
host.AddComponent<SkillsPlugin>();
Console.In.ReadToEnd();
UnityEngine.Object.DestroyImmediate(host);
