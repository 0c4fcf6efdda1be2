// Stand-in for the Photon PUN multiplayer client: the host's room state and room objects spawned by resource path.
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Pun;

public static class PhotonNetwork
{
    public static readonly Dictionary<string, GameObject> Prefabs = [];

    public static bool InRoom { get; set; }
    public static bool IsMasterClient { get; set; }

    public static GameObject? InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation) =>
        Prefabs.TryGetValue(prefabName, out var prefab) ? Object.Instantiate(prefab, position, rotation) : null;
}
