/*
 * Keeps cosmetic box rewards from being lost or capped. When the results screen ends, closes or
 * the level changes, AwardRemaining reads the round's extracted cosmetic list and the results
 * screen's progress through it by reflection, and credits each entry not yet credited through
 * MetaManager. Separately, a counter marks when ExtractRPC is running, and only inside that window
 * is the per-level cosmetic count limit raised to the configured cap. The hooks can fire together,
 * so the payout advances the screen's progress fields as it goes and later calls find nothing
 * left.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CosmeticBoxSpawner;

internal static class PendingTokenRewards
{
    /// <summary>
    /// These members are looked up by name and are null if absent, which turns the payout off with
    /// a single warning.
    /// </summary>
    private static readonly FieldInfo IndexField = AccessTools.Field(typeof(ResultScreenUI), "cosmeticIndex");
    private static readonly FieldInfo RewardedField = AccessTools.Field(typeof(ResultScreenUI), "cosmeticIndexRewarded");
    private static readonly FieldInfo ExtractedField = AccessTools.Field(typeof(RoundDirector), "cosmeticWorldObjectsExtracted");
    private static readonly MethodInfo TokenAddMethod = typeof(MetaManager)
        .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        .FirstOrDefault(m => m.Name == "CosmeticTokenAdd" && m.GetParameters().Length == 1);
    private static bool _working;
    private static bool _warned;

    internal static void AwardRemaining(string reason)
    {
        // _working makes a nested call that arrives during a payout return at once instead of
        // crediting the same entries again.
        if (_working || CosmeticBoxSpawnerPlugin.RescuePendingTokens == null || !CosmeticBoxSpawnerPlugin.RescuePendingTokens.Value)
            return;

        var resultScreen = ResultScreenUI.instance;
        var roundDirector = RoundDirector.instance;
        var metaManager = MetaManager.instance;
        if (resultScreen == null || roundDirector == null || metaManager == null)
            return;

        if (IndexField == null || RewardedField == null || ExtractedField == null || TokenAddMethod == null)
        {
            if (!_warned)
            {
                _warned = true;
                CosmeticBoxSpawnerPlugin.ModLogger.LogWarning("Could not find the expected results-screen reward fields in this game version. Automatic payout disabled; extraction limit patch is independent.");
            }
            return;
        }

        _working = true;
        try
        {
            if (!(ExtractedField.GetValue(roundDirector) is IList extracted) || extracted.Count == 0)
                return;

            // The index counts entries the screen has reached; if the current one was reached but
            // not yet rewarded, step back to pay it. For example, index 3 with rewarded false
            // starts at entry 2.
            var processed = (int)IndexField.GetValue(resultScreen);
            var currentRewarded = (bool)RewardedField.GetValue(resultScreen);
            if (processed > 0 && !currentRewarded)
                processed -= 1;
            // Clamped so a stale or oversized index cannot start past the list or below zero.
            processed = Math.Max(0, Math.Min(processed, extracted.Count));

            var payouts = 0;
            for (var i = processed; i < extracted.Count; i++)
            {
                TokenAddMethod.Invoke(metaManager, new[] { extracted[i] });
                // Progress is written after each credit, so if a later entry throws, the ones
                // already paid are not repeated by the next hook.
                IndexField.SetValue(resultScreen, i + 1);
                RewardedField.SetValue(resultScreen, true);
                payouts++;
            }

            if (payouts > 0)
                CosmeticBoxSpawnerPlugin.ModLogger.LogInfo("Credited " + payouts + " pending cosmetic token(s): " + reason);
        }
        catch (Exception ex)
        {
            CosmeticBoxSpawnerPlugin.ModLogger.LogWarning("Pending token payout failed: " + ex);
        }
        finally { _working = false; }
    }
}

[HarmonyPatch(typeof(ResultScreenUI), "Disable")]
internal static class ResultScreenDisablePatch
{
    [HarmonyPrefix]
    private static void OnDisable() => PendingTokenRewards.AwardRemaining("results screen closed");
}

[HarmonyPatch(typeof(RunManager), "ChangeLevel")]
internal static class ResultChangeLevelPatch
{
    [HarmonyPrefix]
    private static void OnChangeLevel() => PendingTokenRewards.AwardRemaining("level changed");
}

[HarmonyPatch(typeof(ResultScreenUI), "Update")]
internal static class ResultScreenStatePatch
{
    /// <summary>
    /// Remembers the last frame's state so only the change from showing results to not showing
    /// triggers a payout.
    /// </summary>
    private static bool _wasShowingResults;

    [HarmonyPostfix]
    private static void WatchForEnd()
    {
        var showing = GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Results;
        if (_wasShowingResults && !showing)
            PendingTokenRewards.AwardRemaining("results state ended");
        _wasShowingResults = showing;
    }
}

[HarmonyPatch(typeof(CosmeticWorldObject), "ExtractRPC")]
internal static class CosmeticExtractionWindowPatch
{
    /// <summary>
    /// ThreadStatic gives each thread its own depth, and counting rather than a flag keeps nested
    /// ExtractRPC calls inside the window until the outermost one ends.
    /// </summary>
    [ThreadStatic]
    private static int _depth;

    internal static bool IsExtracting => _depth > 0;

    [HarmonyPrefix]
    private static void BeginExtract() => _depth++;

    /// <summary>
    /// The finalizer runs even when ExtractRPC throws, so the depth is always restored. Returning
    /// the exception unchanged lets it propagate as before.
    /// </summary>
    [HarmonyFinalizer]
    private static Exception? EndExtract(Exception? __exception)
    {
        if (_depth > 0) _depth--;
        return __exception;
    }
}

[HarmonyPatch(typeof(ValuableDirector), "CosmeticWorldObjectLevelLoopsClampedGet")]
internal static class CosmeticExtractionLimitPatch
{
    private static bool _loggedFirstUse;

    [HarmonyPostfix]
    private static void RaiseLimit(ref int __result)
    {
        // Outside ExtractRPC the game's own limit is left untouched.
        if (!CosmeticExtractionWindowPatch.IsExtracting || CosmeticBoxSpawnerPlugin.MaxBoxesPerLevel == null)
            return;

        var cap = Mathf.Clamp(CosmeticBoxSpawnerPlugin.MaxBoxesPerLevel.Value, 1, 100000);
        if (!_loggedFirstUse)
        {
            _loggedFirstUse = true;
            CosmeticBoxSpawnerPlugin.ModLogger.LogInfo("Extraction cap override active (" + cap + " cosmetic crates/level).");
        }
        // The cap only ever raises the result; a game value already above the cap is kept.
        if (__result < cap) __result = cap;
    }
}
