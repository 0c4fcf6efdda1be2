// Stand-in for the game's own types that the plug-in reads and patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum CosmeticRarity { Common, Uncommon, Rare, UltraRare }

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => GameManager.instance?.gameMode is null or 0 || PhotonNetwork.IsMasterClient;
}

public class GameManager : MonoBehaviour
{
    public static GameManager? instance;
    public int gameMode;

    private void Awake() => instance = this;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar? instance;

    private void Awake() => instance = this;
}

public class PrefabRef
{
    public GameObject? Prefab;
    public string ResourcePath = "";
}

public class CosmeticWorldObjectSetup
{
    public CosmeticRarity rarity;
    public PrefabRef? prefab;
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector? instance;
    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = [];
    public int cosmeticWorldObjectLevelLimit;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CosmeticWorldObjectLevelLoopsClampedGet() => cosmeticWorldObjectLevelLimit;
}

public class CosmeticWorldObject : MonoBehaviour
{
    public CosmeticRarity rarity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractRPC()
    {
        var extracted = RoundDirector.instance!.cosmeticWorldObjectsExtracted;
        if (extracted.Count < ValuableDirector.instance!.CosmeticWorldObjectLevelLoopsClampedGet()) extracted.Add(rarity);
    }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector? instance;
    public List<CosmeticRarity> cosmeticWorldObjectsExtracted = [];

    private void Awake() => instance = this;
}

public class MetaManager : MonoBehaviour
{
    public static MetaManager? instance;
    public int cosmeticTokens;

    private void Awake() => instance = this;

    public void CosmeticTokenAdd(CosmeticRarity rarity) => cosmeticTokens++;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Main, Results }

    public static GameDirector? instance;
    public gameState currentState;

    private void Awake() => instance = this;
}

public class ResultScreenUI : MonoBehaviour
{
    public static ResultScreenUI? instance;
    public int cosmeticIndex;
    public bool cosmeticIndexRewarded;

    private void Awake() => instance = this;

    private void Update()
    {
        var extracted = RoundDirector.instance!.cosmeticWorldObjectsExtracted;
        if (GameDirector.instance?.currentState != GameDirector.gameState.Results || cosmeticIndex >= extracted.Count) return;
        MetaManager.instance!.CosmeticTokenAdd(extracted[cosmeticIndex]);
        cosmeticIndex++;
        cosmeticIndexRewarded = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disable() => enabled = false;
}

public class RunManager : MonoBehaviour
{
    public static RunManager? instance;
    public int levelsCompleted;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel() => levelsCompleted++;
}
