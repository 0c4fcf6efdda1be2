/*
 * Checks the plug-in's game patches. Extraction must count boxes past the level's own limit.
 * Tokens still owed on the results screen must be paid, once only and with a logged reason, when
 * the results state ends, the screen closes or the level changes.
 */
using System;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CosmeticBoxSpawner.Tests;

public sealed class RewardTests : GameTest
{
    [Fact]
    public void ExtractionCountsBoxesPastTheLevelsOwnLimit()
    {
        // Clearing the one-time flag makes the activation message appear in this test whatever ran
        // before. A single match across three extractions shows it is logged only once.
        AccessTools.Field("CosmeticBoxSpawner.CosmeticExtractionLimitPatch:_loggedFirstUse").SetValue(null, false);
        Level.Press(KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3);
        ExtractSpawned();
        Assert.Equal(3, Extracted.Count);
        Assert.Single(Regex.Matches(NewLog, Regex.Escape("Extraction cap override active (10000 cosmetic crates/level).")));
    }

    [Theory]
    [InlineData(true, 3)]
    [InlineData(false, 1)]
    public void TheEndOfTheResultsStateCreditsThePendingTokensOnce(bool rescue, int tokens)
    {
        Setting<bool>("RescuePendingTokens").Value = rescue;
        Level.Press(KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3);
        ExtractSpawned();
        RunFrameIn(GameDirector.gameState.Results);
        // One results frame lets the screen pay its first item, which leaves two owed.
        Assert.Equal(1, Tokens);

        RunFrameIn(GameDirector.gameState.Main);
        ResultScreenUI.instance!.Disable();
        RunManager.instance!.ChangeLevel();
        // With rescue on, leaving the results state pays the other two (1 + 2 = 3), and the later
        // close and level change add nothing. With rescue off the total stays at 1.
        Assert.Equal(tokens, Tokens);
        Assert.Equal(rescue, NewLog.Contains("Credited 2 pending cosmetic token(s): results state ended"));
    }

    [Fact]
    public void TheCapIsClampedNeverLowersTheGamesLimitAndActsOnlyDuringExtraction()
    {
        var director = ValuableDirector.instance!;
        var box = new GameObject().AddComponent<CosmeticWorldObject>();
        Setting<int>("MaxBoxesPerLevel").Value = 0;
        director.cosmeticWorldObjectLevelLimit = 0;
        // A setting of 0 and a game limit of 0 still let one of three extractions count, so the
        // effective cap is at least 1.
        Extract(box, 3);
        Assert.Single(Extracted);

        Extracted.Clear();
        Setting<int>("MaxBoxesPerLevel").Value = 2;
        director.cosmeticWorldObjectLevelLimit = 3;
        Extract(box, 4);
        Assert.Equal(3, Extracted.Count);

        Setting<int>("MaxBoxesPerLevel").Value = 10000;
        Assert.Equal(3, director.CosmeticWorldObjectLevelLoopsClampedGet());
        RoundDirector.instance = null;
        Assert.Throws<NullReferenceException>(box.ExtractRPC);
        // ExtractRPC fails on the missing RoundDirector. The getter still returns the game's own 3
        // afterwards, so the override does not outlast a failed extraction.
        Assert.Equal(3, director.CosmeticWorldObjectLevelLoopsClampedGet());
    }

    [Fact]
    public void PayoutResumesAtTheScreensPendingItemAndNothingPastTheList()
    {
        Extracted.AddRange([CosmeticRarity.Common, CosmeticRarity.Uncommon, CosmeticRarity.Rare, CosmeticRarity.UltraRare]);
        var screen = ResultScreenUI.instance!;
        screen.cosmeticIndex = 3;
        screen.Disable();
        // With four items and the index at 3, closing the screen pays 2 and leaves the index at
        // the list's end, marked rewarded.
        Assert.Equal(2, Tokens);
        Assert.Equal((4, true), (screen.cosmeticIndex, screen.cosmeticIndexRewarded));

        screen.cosmeticIndex = 9;
        RunManager.instance!.ChangeLevel();
        // An index past the end of the list pays nothing and does not throw.
        Assert.Equal(2, Tokens);
    }

    [Theory]
    [InlineData("results screen closed")]
    [InlineData("level changed")]
    [InlineData("results state ended")]
    public void EachTriggerPaysWhatIsPendingOnlyOnce(string reason)
    {
        Extracted.AddRange([CosmeticRarity.Common, CosmeticRarity.Rare]);
        RunFrameIn(GameDirector.gameState.Results);
        Action trigger = reason switch
        {
            "results screen closed" => ResultScreenUI.instance!.Disable,
            "level changed" => RunManager.instance!.ChangeLevel,
            _ => () => RunFrameIn(GameDirector.gameState.Main),
        };
        trigger();
        // The second call must find nothing left. That gives 2 tokens in all: one from the results
        // frame and one from the trigger.
        trigger();

        Assert.Equal(2, Tokens);
        Assert.Single(Regex.Matches(NewLog, Regex.Escape("Credited 1 pending cosmetic token(s): " + reason)));
    }

    private void ExtractSpawned()
    {
        foreach (var box in Spawned)
            box.GetComponent<CosmeticWorldObject>()!.ExtractRPC();
    }

    private static void Extract(CosmeticWorldObject box, int times)
    {
        for (var i = 0; i < times; i++)
            box.ExtractRPC();
    }

    private static void RunFrameIn(GameDirector.gameState state)
    {
        GameDirector.instance!.currentState = state;
        Application.RunFrame();
    }
}
