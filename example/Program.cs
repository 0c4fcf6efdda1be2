/*
 * Runs one scripted round: it builds a level, adds the plug-in, presses the keys named in the
 * arguments and prints each object created afterwards as a box. It then extracts every box, steps
 * through a results frame and a main frame, closes the results screen, changes level, and prints
 * the boxes counted and the tokens paid.
 */
using System;
using System.Linq;
using CosmeticBoxSpawner;
using Photon.Pun;
using UnityEngine;

Level.SetUp(args.Contains("--multiplayer"));
new GameObject().AddComponent<CosmeticBoxSpawnerPlugin>();
// Everything added to the scene from this index on is read as a spawned box.
var firstSpawn = GameObject.Scene.Count;
// Every argument besides the flag must name a KeyCode, such as Keypad1, because Enum.Parse throws
// on any other word.
Level.Press(args.Where(a => a != "--multiplayer").Select(Enum.Parse<KeyCode>).ToArray());
Application.RunFrame();
var boxes = GameObject.Scene.Skip(firstSpawn).Select(o => o.GetComponent<CosmeticWorldObject>()!).ToList();
foreach (var box in boxes)
    Console.WriteLine(box.rarity + " box at " + box.transform.position + ", scale " + box.transform.localScale);

foreach (var box in boxes) box.ExtractRPC();
GameDirector.instance!.currentState = GameDirector.gameState.Results;
Application.RunFrame();
GameDirector.instance.currentState = GameDirector.gameState.Main;
Application.RunFrame();
ResultScreenUI.instance!.Disable();
RunManager.instance!.ChangeLevel();
Console.WriteLine("Boxes counted: " + RoundDirector.instance!.cosmeticWorldObjectsExtracted.Count + "; tokens paid: " + MetaManager.instance!.cosmeticTokens);

public static class Level
{
    public static void SetUp(bool multiplayer)
    {
        Add<PlayerAvatar>();
        Add<GameManager>().gameMode = multiplayer ? 1 : 0;
        PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = multiplayer;
        var director = Add<ValuableDirector>();
        // With a limit of 1, the game's own check would count only the first extracted box.
        director.cosmeticWorldObjectLevelLimit = 1;
        foreach (var rarity in Enum.GetValues<CosmeticRarity>())
        {
            var prefab = new GameObject();
            prefab.transform.localScale = new Vector3(2f, 2f, 2f);
            prefab.AddComponent<CosmeticWorldObject>().rarity = rarity;
            var path = "Cosmetics/Box" + rarity;
            PhotonNetwork.Prefabs[path] = prefab;
            director.cosmeticWorldObjectSetups.Add(new CosmeticWorldObjectSetup { rarity = rarity, prefab = new PrefabRef { Prefab = prefab, ResourcePath = path } });
        }
        Add<RoundDirector>();
        Add<MetaManager>();
        Add<GameDirector>();
        Add<ResultScreenUI>();
        Add<RunManager>();
    }

    public static void Press(params KeyCode[] keys)
    {
        // One frame runs per key, because Input treats a press as down only during the next frame,
        // so GetKeyDown sees each key alone.
        foreach (var key in keys)
        {
            Input.Press(key);
            Application.RunFrame();
        }
    }

    private static T Add<T>() where T : Component, new() => new GameObject().AddComponent<T>();
}
