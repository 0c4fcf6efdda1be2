/*
 * Checks hotkey spawning. Keypad1 to Keypad3 give Common, Uncommon and Rare boxes, placed ahead of
 * the player and scaled by the plug-in's factor. Spawning happens only for the host in an active
 * level, and only while the game is focused and the plug-in enabled. The tests also cover missing
 * setups or prefabs, the scale keeper, and spawning through a Photon room.
 */
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace CosmeticBoxSpawner.Tests;

public sealed class SpawnTests : GameTest
{
    [Fact]
    public void LoadingBindsTheSettingsFileAndRegistersThePatches()
    {
        // This searches the whole log, since the load message was written once, when the plug-in
        // was made, using the BoxScale of 0.25 from the settings file.
        Assert.Contains("[Info: Cosmetic Box Spawner] Cosmetic Box Spawner v0.3.0: configurable hotkeys; BoxScale=0.25; extraction limit patch registered (10000 boxes/level).", Log.ToString());
        Assert.Equal(5, Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void HotkeysSpawnBoxesOfTheirRarityScaledInFrontOfThePlayer()
    {
        Level.Press(KeyCode.Keypad1, KeyCode.Keypad3);

        Assert.Equal([CosmeticRarity.Common, CosmeticRarity.Rare], SpawnedRarities);
        // The player stands at the origin facing +z, so the box lands 2.25 ahead at height 1.05.
        // Its scale is the prefab's 2 times 0.4.
        Assert.All(Spawned, o => Assert.Equal("(0.00, 1.05, 2.25) (0.80, 0.80, 0.80)", o.transform.position + " " + o.transform.localScale));
        Assert.Contains("Spawned Rare cosmetic box at (0.00, 1.05, 2.25) with local scale factor 0.4", NewLog);
    }

    [Fact]
    public void DistanceIsClampedAndAStraightUpLookFallsBackToWorldForward()
    {
        Setting<float>("_distance").Value = 20f;
        PlayerAvatar.instance!.transform.forward = Vector3.up;

        Level.Press(KeyCode.Keypad1);

        // A distance of 20 is clamped to 10, and a look straight up falls back to world forward,
        // +z.
        Assert.Equal("(0.00, 1.05, 10.00)", Spawned.Single().transform.position.ToString());
    }

    [Fact]
    public void ARarityWithNoSetupOrASetupWithNoPrefabSpawnsNothing()
    {
        var setups = ValuableDirector.instance!.cosmeticWorldObjectSetups;
        setups.RemoveAt(0);
        // After Common is removed, index 0 holds Uncommon, whose prefab is now null.
        setups[0].prefab!.Prefab = null;

        Level.Press(KeyCode.Keypad1, KeyCode.Keypad2);

        Assert.Empty(Spawned);
        Assert.Contains("No cosmetic box setup found for Common", NewLog);
        Assert.Contains("No cosmetic box prefab found for Uncommon", NewLog);
    }

    [Fact]
    public void OnlyTheHostInAnActiveLevelSpawns()
    {
        // Mode 1 without the master-client flag, which SetUp(false) cleared, is not the host.
        // After that, a single player with no avatar is outside an active level.
        GameManager.instance!.gameMode = 1;
        Level.Press(KeyCode.Keypad1);
        GameManager.instance.gameMode = 0;
        PlayerAvatar.instance = null;
        Level.Press(KeyCode.Keypad1);

        Assert.Empty(Spawned);
        Assert.Contains("Only the host", NewLog);
        Assert.Contains("Enter an active level", NewLog);
    }

    [Fact]
    public void KeysAreIgnoredWhileUnfocusedOrDisabled()
    {
        Application.isFocused = false;
        Level.Press(KeyCode.Keypad1);
        Application.isFocused = true;
        Setting<bool>("_enabled").Value = false;
        Level.Press(KeyCode.Keypad1);

        Assert.Empty(Spawned);
    }

    [Fact]
    public void TheScaleKeeperRestoresAChangedScaleUnlessTheScaleIsOne()
    {
        Level.Press(KeyCode.Keypad1);
        var box = Spawned.Single();
        box.transform.localScale = new Vector3(5f, 5f, 5f);
        Application.RunFrame();
        // One frame after the scale changes, the keeper puts back 2 × 0.4 = 0.8.
        Assert.Equal(new Vector3(0.8f, 0.8f, 0.8f), box.transform.localScale);

        Setting<float>("_boxScale").Value = 1f;
        Level.Press(KeyCode.Keypad2);
        Assert.Null(Spawned[1].GetComponent<SpawnedBoxScaleKeeper>());
        // With a factor of 1, no keeper is added and the prefab's scale of 2 stays.
        Assert.Equal(new Vector3(2f, 2f, 2f), Spawned[1].transform.localScale);
    }

    [Fact]
    public void MultiplayerSpawnsThroughTheRoomOnlyWhenItIsReady()
    {
        GameManager.instance!.gameMode = 1;
        PhotonNetwork.IsMasterClient = true;
        Level.Press(KeyCode.Keypad1);
        Assert.Empty(Spawned);
        Assert.Contains("Photon room not ready", NewLog);

        PhotonNetwork.InRoom = true;
        PhotonNetwork.Prefabs.Remove("Cosmetics/BoxCommon");
        // Removing the Common path makes the room spawn fail for Common only, while Uncommon still
        // spawns.
        Level.Press(KeyCode.Keypad1, KeyCode.Keypad2);
        Assert.Equal([CosmeticRarity.Uncommon], SpawnedRarities);
        Assert.Contains("Failed to spawn a Common box.", NewLog);
        Assert.Contains("BoxScale applied locally", NewLog);
    }
}
