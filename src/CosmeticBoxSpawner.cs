/*
 * Lets the host or a singleplayer player press a per-rarity hotkey to spawn a cosmetic box a set
 * distance in front of their avatar, optionally shrunk. Awake binds every setting and applies the
 * Harmony patches in this assembly; Update polls the keys and calls SpawnBox with the key's
 * position as the rarity index. SpawnBox finds the matching setup on ValuableDirector,
 * instantiates it locally or as a Photon room object, and attaches SpawnedBoxScaleKeeper when a
 * scale other than 1 is used. The static config entries and logger are shared with the reward
 * patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using Photon.Pun;

namespace CosmeticBoxSpawner;

[BepInPlugin("jdoe.repo.cosmeticboxspawner", "Cosmetic Box Spawner", "0.3.0")]
[BepInProcess("REPO.exe")]
public sealed class CosmeticBoxSpawnerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Order matters: the array index is used both as the index into RarityNames and as the integer
    /// value compared with a setup's rarity, so Keypad1 maps to value 0 and Keypad4 to value 3.
    /// </summary>
    private ConfigEntry<KeyCode>[] _keys = null!;
    private ConfigEntry<float> _distance = null!;
    private ConfigEntry<float> _height = null!;
    /// <summary>
    /// Static so the Harmony patch classes can read it; every reader clamps it to 1–100000 rather
    /// than trusting the raw file value.
    /// </summary>
    internal static ConfigEntry<int> MaxBoxesPerLevel = null!;
    internal static ConfigEntry<bool> RescuePendingTokens = null!;
    internal static ManualLogSource ModLogger = null!;
    private ConfigEntry<float> _boxScale = null!;
    private ConfigEntry<bool> _enabled = null!;
    private static readonly string[] RarityNames = ["Common", "Uncommon", "Rare", "Ultra Rare"];

    private void Awake()
    {
        // Assigned first so the static patch classes have a logger as soon as PatchAll runs below.
        ModLogger = Logger;
        MaxBoxesPerLevel = Config.Bind("Rewards", "MaxBoxesPerLevel", 10000,
            "Number of cosmetic boxes that can count towards rewards in one level (1-100000). 10000 is effectively unlimited.");
        RescuePendingTokens = Config.Bind("Rewards", "RescuePendingTokens", true,
            "At the end of the results screen, credit cosmetic tokens not yet processed by its animations.");
        _enabled = Config.Bind("General", "Enabled", true, "Enable spawning cosmetic boxes with hotkeys.");
        _distance = Config.Bind("Placement", "Distance", 2.25f, "Horizontal distance in metres in front of the player.");
        _height = Config.Bind("Placement", "Height", 1.05f, "Height above the player's feet in metres.");
        _boxScale = Config.Bind("Placement", "BoxScale", 0.40f, new ConfigDescription(
            "Size of newly spawned cosmetic boxes relative to normal (0.10 - 1.00). Also scales inherited colliders locally. In multiplayer, size is NOT guaranteed to sync to players without a compatible scaling mod. 1.00 means original size.",
            new AcceptableValueRange<float>(0.10f, 1.00f)));
        _keys = new[]
        {
            Config.Bind("Hotkeys", "Common", KeyCode.Keypad1, "Spawn a Common cosmetic box."),
            Config.Bind("Hotkeys", "Uncommon", KeyCode.Keypad2, "Spawn an Uncommon cosmetic box."),
            Config.Bind("Hotkeys", "Rare", KeyCode.Keypad3, "Spawn a Rare cosmetic box."),
            Config.Bind("Hotkeys", "UltraRare", KeyCode.Keypad4, "Spawn an Ultra Rare cosmetic box."),
        };

        // All settings are already bound, so a patching failure only loses the reward behaviour
        // and the hotkeys keep working.
        try
        {
            new Harmony("jdoe.repo.cosmeticboxspawner").PatchAll(typeof(CosmeticBoxSpawnerPlugin).Assembly);
            Logger.LogInfo("Cosmetic Box Spawner v0.3.0: configurable hotkeys; BoxScale=" + _boxScale.Value + "; extraction limit patch registered (" + Mathf.Clamp(MaxBoxesPerLevel.Value, 1, 100000) + " boxes/level).");
        }
        catch (Exception ex)
        {
            Logger.LogError("Reward patches failed to initialize. Spawning may still work: " + ex);
        }
    }

    private void Update()
    {
        // Ignoring input while the window is unfocused stops keys typed in other applications from
        // spawning boxes.
        if (!_enabled.Value || !Application.isFocused) return;
        // A key set to None is skipped, which disables that rarity.
        for (var i = 0; i < _keys.Length; i++)
            if (_keys[i].Value != KeyCode.None && Input.GetKeyDown(_keys[i].Value)) SpawnBox(i);
    }

    private void SpawnBox(int rarityIndex)
    {
        try
        {
            // Only the master client or a singleplayer session continues; clients are refused here
            // before any lookup.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { Logger.LogWarning("Only the host (or singleplayer) can spawn cosmetic boxes."); return; }
	            var player = PlayerAvatar.instance; var valuableDirector = ValuableDirector.instance; var gameManager = GameManager.instance;
	            if (player == null || valuableDirector == null || gameManager == null) { Logger.LogWarning("Enter an active level before spawning cosmetic boxes."); return; }
	            // Takes the first setup whose rarity enum, cast to int, equals the index; for
	            // example index 2 picks the first setup with rarity value 2, which RarityNames
	            // calls Rare.
	            var setupIndex = -1;
	            if (valuableDirector.cosmeticWorldObjectSetups != null)
	                for (var i = 0; i < valuableDirector.cosmeticWorldObjectSetups.Count; i++)
	                {
	                    var candidate = valuableDirector.cosmeticWorldObjectSetups[i];
	                    if (candidate != null && (int)candidate.rarity == rarityIndex) { setupIndex = i; break; }
	                }
		            if (setupIndex < 0) { Logger.LogWarning("No cosmetic box setup found for " + RarityNames[rarityIndex]); return; }
            var setup = valuableDirector.cosmeticWorldObjectSetups[setupIndex];
            if (setup == null || setup.prefab == null || setup.prefab.Prefab == null) { Logger.LogWarning("No cosmetic box prefab found for " + RarityNames[rarityIndex]); return; }
            // The vertical part is dropped so the box is placed level with the player's view
            // direction. If the player looks straight up or down, the flattened vector is near
            // zero and world forward is used instead of normalizing a zero vector.
            var forward = player.transform.forward; forward.y = 0f; if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward; forward.Normalize();
            // Out-of-range settings are clamped rather than rejected; a Distance of 20 becomes 10
            // and a Height of 0 becomes 0.25.
            var distance = Mathf.Clamp(_distance.Value, 0.75f, 10f); var height = Mathf.Clamp(_height.Value, 0.25f, 4f);
            var position = player.transform.position + forward * distance + Vector3.up * height; var rotation = Quaternion.identity;
            GameObject? spawned;
            // gameMode 0 spawns the prefab object directly. Any other mode goes through Photon by
            // resource path so the box exists as a room object for everyone.
            if (gameManager.gameMode == 0) spawned = UnityEngine.Object.Instantiate(setup.prefab.Prefab, position, rotation);
            else
            {
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) { Logger.LogWarning("Photon room not ready, or you are not the room host."); return; }
                spawned = PhotonNetwork.InstantiateRoomObject(setup.prefab.ResourcePath, position, rotation);
            }
            if (spawned == null) { Logger.LogError("Failed to spawn a " + RarityNames[rarityIndex] + " box."); return; }
            var userScale = Mathf.Clamp(_boxScale.Value, 0.10f, 1.00f);
			// The small tolerance avoids adding a keeper when the scale is effectively 1.
			if (Mathf.Abs(userScale - 1.00f) > 0.0001f)
			{
				// Multiplies the prefab's own scale, so a prefab at (1, 2, 1) with BoxScale 0.4
				// becomes (0.4, 0.8, 0.4).
				var targetScale = spawned.transform.localScale * userScale;
				spawned.transform.localScale = targetScale;
				spawned.AddComponent<SpawnedBoxScaleKeeper>().SetTargetScale(targetScale);
				if (gameManager.gameMode != 0)
					Logger.LogWarning("BoxScale applied locally on host. Unmodded clients may see a different size/collision shape.");
			}
			Logger.LogInfo("Spawned " + RarityNames[rarityIndex] + " cosmetic box at " + position + " with local scale factor " + userScale);
        }
		catch (Exception ex) { Logger.LogError("Cosmetic box spawn failed: " + ex); }
    }
}

/// <summary>
/// Holds a spawned box at the scale chosen by SpawnBox, so other code that resets localScale is
/// overridden.
/// </summary>
public sealed class SpawnedBoxScaleKeeper : MonoBehaviour
{
	private Vector3 _targetScale;
	private bool _isInitialized;

	internal void SetTargetScale(Vector3 target) { _targetScale = target; _isInitialized = true; }

	private void LateUpdate()
	{
		// LateUpdate runs after every Update in the frame, so any scale change made earlier in
		// that frame is reverted before rendering; until SetTargetScale is called it does nothing.
		if (_isInitialized && transform.localScale != _targetScale)
			transform.localScale = _targetScale;
	}
}
