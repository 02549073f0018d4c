// Stand-in for the game's own classes: the round and ship controller (StartOfRound).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public Transform elevatorTransform;
    public Transform propsContainer;
    public Transform[] playerSpawnPositions = new Transform[0];
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public int connectedPlayersAmount;
    public UnlockablesList unlockablesList;
    public AllItemsList allItemsList;
    // Trigger box of the ship's room; players and items inside it count as in the ship.
    public Collider shipInnerRoomBounds;
    public bool inShipPhase = true;
    public bool shipIsLeaving;
    public bool shipHasLanded;
    public bool allPlayersDead;
    public bool isChallengeFile;

    readonly Dictionary<int, GameObject> spawnedUnlockables = new Dictionary<int, GameObject>();

    void Awake()
    {
        Instance = this;
        if (unlockablesList == null) unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        if (allItemsList == null) allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
    }

    // The server loads the ship from the save slot when the round object starts.
    void Start()
    {
        if (!IsServer) return;
        LoadUnlockables();
        LoadShipGrabbableItems();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (IsServer) connectedPlayersAmount = NetworkManager.Singleton.ConnectedClientsIds.Count - 1;
        foreach (PlayerControllerB p in allPlayerScripts)
        {
            if (p == null || !p.isPlayerControlled || shipInnerRoomBounds == null) continue;
            p.isInHangarShipRoom = p.isInElevator = shipInnerRoomBounds.bounds.Contains(p.transform.position);
        }
        if (inShipPhase && IsServer) TeleportPlayerInShipIfOutOfRoomBounds();
    }

    // The local player is put back on the ship when he is outside its room while in orbit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayerInShipIfOutOfRoomBounds()
    {
        PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null || player.isPlayerDead || shipInnerRoomBounds == null || playerSpawnPositions.Length == 0) return;
        if (shipInnerRoomBounds.bounds.Contains(player.transform.position)) return;
        player.TeleportPlayer(playerSpawnPositions[0].position, false, 0f, false, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        shipIsLeaving = true;
        StartCoroutine(EndOfGame(0));
    }

    // The ship has left: props outside the ship are removed, the game is saved, dead players come back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator EndOfGame(int bodiesInsured = 0)
    {
        yield return null;
        if (RoundManager.Instance != null) RoundManager.Instance.DespawnPropsAtEndOfRound(allPlayersDead);
        shipHasLanded = false;
        shipIsLeaving = false;
        inShipPhase = true;
        if (IsServer && GameNetworkManager.Instance != null) GameNetworkManager.Instance.SaveGame();
        foreach (PlayerControllerB p in allPlayerScripts)
        {
            if (p == null || !p.isPlayerDead) continue;
            p.isPlayerDead = false;
            p.health = 100;
            if (playerSpawnPositions.Length > 0) p.TeleportPlayer(playerSpawnPositions[0].position, false, 0f, false, true);
        }
        allPlayersDead = false;
    }

    // Ship grabbable items saved by GameNetworkManager.SaveItemsInShip are spawned again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadShipGrabbableItems()
    {
        string slot = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
        if (string.IsNullOrEmpty(slot) || !ES3.KeyExists("shipGrabbableItemIDs", slot) || !ES3.KeyExists("shipGrabbableItemPos", slot)) return;
        int[] ids = ES3.Load<int[]>("shipGrabbableItemIDs", slot);
        Vector3[] positions = ES3.Load<Vector3[]>("shipGrabbableItemPos", slot);
        for (int i = 0; i < ids.Length && i < positions.Length; i++)
        {
            if (ids[i] < 0 || ids[i] >= allItemsList.itemsList.Count || allItemsList.itemsList[ids[i]].spawnPrefab == null) continue;
            GameObject go = Object.Instantiate(allItemsList.itemsList[ids[i]].spawnPrefab, positions[i], Quaternion.identity, elevatorTransform);
            go.SetActive(true);
            GrabbableObject item = go.GetComponent<GrabbableObject>();
            if (item != null)
            {
                item.itemProperties = allItemsList.itemsList[ids[i]];
                item.isInShipRoom = item.isInElevator = item.scrapPersistedThroughRounds = true;
                item.startFallingPosition = item.targetFloorPosition = go.transform.localPosition;
                item.fallTime = 1f;
            }
            NetworkObject net = go.GetComponent<NetworkObject>();
            if (net != null) net.Spawn(false);
        }
    }

    // Unlocked ship objects, their placements and storage are read from the save slot and spawned.
    void LoadUnlockables()
    {
        string slot = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
        if (string.IsNullOrEmpty(slot) || !ES3.KeyExists("UnlockedShipObjects", slot)) return;
        foreach (int id in ES3.Load<int[]>("UnlockedShipObjects", slot))
        {
            if (id < 0 || id >= unlockablesList.unlockables.Count) continue;
            UnlockableItem u = unlockablesList.unlockables[id];
            u.hasBeenUnlockedByPlayer = true;
            string name = u.unlockableName;
            if (ES3.KeyExists("ShipUnlockMoved_" + name, slot) && ES3.Load<bool>("ShipUnlockMoved_" + name, slot))
            {
                u.hasBeenMoved = true;
                u.placedPosition = ES3.Load<Vector3>("ShipUnlockPos_" + name, slot);
                u.placedRotation = ES3.Load<Vector3>("ShipUnlockRot_" + name, slot);
            }
            u.inStorage = ES3.KeyExists("ShipUnlockStored_" + name, slot) && ES3.Load<bool>("ShipUnlockStored_" + name, slot);
            if (u.spawnPrefab && !u.inStorage) SpawnUnlockable(id);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnlockShipObject(int unlockableID)
    {
        UnlockableItem u = unlockablesList.unlockables[unlockableID];
        if (u.hasBeenUnlockedByPlayer || u.alreadyUnlocked) return;
        u.hasBeenUnlockedByPlayer = true;
        if (u.spawnPrefab) SpawnUnlockable(unlockableID);
    }

    /// <summary>
    /// In this stub, a call on a guest changes and spawns the unlockable on that guest only. A
    /// Unity Netcode method marked ServerRpc would be sent to the host when a client calls it,
    /// rather than run locally.
    /// </summary>
    public void ReturnUnlockableFromStorageServerRpc(int unlockableID)
    {
        UnlockableItem u = unlockablesList.unlockables[unlockableID];
        if (!u.inStorage) return;
        u.inStorage = false;
        if (u.spawnPrefab) SpawnUnlockable(unlockableID);
    }

    // Stored objects are despawned by ShipBuildModeManager.StoreObjectServerRpc, which forgets them here.
    internal void ForgetSpawnedUnlockable(int unlockableID) => spawnedUnlockables.Remove(unlockableID);

    void SpawnUnlockable(int id)
    {
        UnlockableItem u = unlockablesList.unlockables[id];
        if (u.prefabObject == null || (spawnedUnlockables.TryGetValue(id, out GameObject old) && old != null)) return;
        GameObject go = Object.Instantiate(u.prefabObject, elevatorTransform.position, elevatorTransform.rotation);
        go.SetActive(true);
        foreach (PlaceableShipObject p in go.GetComponentsInChildren<PlaceableShipObject>(true)) p.unlockableID = id;
        foreach (AutoParentToShip a in go.GetComponentsInChildren<AutoParentToShip>(true)) { a.unlockableID = id; a.MoveToOffset(); }
        spawnedUnlockables[id] = go;
        NetworkObject net = go.GetComponent<NetworkObject>();
        if (net != null && !net.IsSpawned) net.Spawn(false);
        PlaceableShipObject placeable = go.GetComponentInChildren<PlaceableShipObject>(true);
        if (u.hasBeenMoved && placeable != null) ShipBuildModeManager.MoveToPlacement(placeable, u.placedPosition, u.placedRotation);
    }

    // A fired crew: every bought ship object and item goes, the ship is back to its start.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
        foreach (KeyValuePair<int, GameObject> kv in spawnedUnlockables) Despawn(kv.Value);
        spawnedUnlockables.Clear();
        foreach (UnlockableItem u in unlockablesList.unlockables)
        {
            if (u == null || u.alreadyUnlocked) continue;
            u.hasBeenUnlockedByPlayer = u.inStorage = u.hasBeenMoved = false;
        }
        if (RoundManager.Instance != null) RoundManager.Instance.DespawnPropsAtEndOfRound(true);
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null) terminal.SyncGroupCreditsServerRpc(60, 0);
    }

    internal static void Despawn(GameObject go)
    {
        if (go == null) return;
        NetworkObject net = go.GetComponent<NetworkObject>();
        if (net != null && net.IsSpawned) net.Despawn(true);
        else Object.Destroy(go);
    }
}
