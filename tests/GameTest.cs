/*
 * The static constructor captures console output and writes a settings file before creating the
 * only plug-in. Each test's constructor rebuilds the level around that plug-in, resets its
 * settings, and marks where this test's log text and spawned objects begin. All tests share this
 * static state, so parallel runs are turned off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CosmeticBoxSpawner.Tests;

public abstract class GameTest
{
    protected static readonly StringWriter Log = new();
    private static readonly CosmeticBoxSpawnerPlugin Plugin;
    private readonly int _logStart;
    private readonly int _sceneStart;

    static GameTest()
    {
        Console.SetOut(Log);
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        // The file must be written before the plug-in exists, because the plug-in's base
        // constructor reads it. The load test expects BoxScale=0.25 from it.
        File.WriteAllText(Path.Combine("BepInEx", "config", "jdoe.repo.cosmeticboxspawner.cfg"), "[Placement]\nBoxScale = 0.25 # a quarter\n");
        Plugin = new GameObject().AddComponent<CosmeticBoxSpawnerPlugin>();
    }

    protected GameTest()
    {
        GameObject.Scene.RemoveAll(o => o != Plugin.gameObject);
        Level.SetUp(false);
        Application.isFocused = true;
        Setting<bool>("_enabled").Value = true;
        Setting<float>("_distance").Value = 2.25f;
        Setting<float>("_boxScale").Value = 0.4f;
        Setting<int>("MaxBoxesPerLevel").Value = 10000;
        Setting<bool>("RescuePendingTokens").Value = true;
        // Whatever this warm-up frame logs or creates falls before the marks below, so it never
        // counts as this test's output.
        Application.RunFrame();
        _logStart = Log.GetStringBuilder().Length;
        _sceneStart = GameObject.Scene.Count;
    }

    protected string NewLog => Log.ToString()[_logStart..];
    protected List<GameObject> Spawned => GameObject.Scene.Skip(_sceneStart).ToList();
    protected IEnumerable<CosmeticRarity> SpawnedRarities => Spawned.Select(o => o.GetComponent<CosmeticWorldObject>()!.rarity);
    protected static List<CosmeticRarity> Extracted => RoundDirector.instance!.cosmeticWorldObjectsExtracted;
    protected static int Tokens => MetaManager.instance!.cosmeticTokens;

    /// <summary>
    /// This reads a private ConfigEntry field of the plug-in by name, so renaming that field breaks
    /// every test that sets it.
    /// </summary>
    protected static ConfigEntry<T> Setting<T>(string field) =>
        (ConfigEntry<T>)AccessTools.Field(typeof(CosmeticBoxSpawnerPlugin), field).GetValue(Plugin)!;
}
