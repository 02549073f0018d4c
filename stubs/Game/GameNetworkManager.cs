// Stand-in for the game's own classes: the session and save manager (GameNetworkManager).
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;
    // The save slot; it is also the ES3 file name.
    public string currentSaveFileName = "LCSaveFile1";

    void Awake() { Instance = this; }

    // Writes the whole game: credits, unlocked ship objects and their placements, then the ship's items.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        SaveGameValues();
        SaveItemsInShip();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameValues()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || !round.IsServer) return;
        string slot = currentSaveFileName;
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null) ES3.Save("GroupCredits", terminal.groupCredits, slot);
        var unlocked = new List<int>();
        for (int i = 0; i < round.unlockablesList.unlockables.Count; i++)
        {
            UnlockableItem u = round.unlockablesList.unlockables[i];
            if (u == null || (!u.hasBeenUnlockedByPlayer && !u.alreadyUnlocked)) continue;
            unlocked.Add(i);
            string name = u.unlockableName;
            ES3.Save("ShipUnlockStored_" + name, u.inStorage, slot);
            if (!u.hasBeenMoved) continue;
            ES3.Save("ShipUnlockMoved_" + name, true, slot);
            ES3.Save("ShipUnlockPos_" + name, u.placedPosition, slot);
            ES3.Save("ShipUnlockRot_" + name, u.placedRotation, slot);
        }
        ES3.Save("UnlockedShipObjects", unlocked.ToArray(), slot);
    }

    // Every grabbable item in the ship room is written as its item-list index and world position.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveItemsInShip()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || !round.IsServer) return;
        string slot = currentSaveFileName;
        var ids = new List<int>();
        var positions = new List<Vector3>();
        foreach (GrabbableObject item in Object.FindObjectsOfType<GrabbableObject>())
        {
            if (!item.isInShipRoom || item.isHeld || item.deactivated) continue;
            int id = round.allItemsList.itemsList.IndexOf(item.itemProperties);
            if (id < 0) continue;
            ids.Add(id);
            positions.Add(item.transform.position);
        }
        if (ids.Count == 0)
        {
            ES3.DeleteKey("shipGrabbableItemIDs", slot);
            ES3.DeleteKey("shipGrabbableItemPos", slot);
            return;
        }
        ES3.Save("shipGrabbableItemIDs", ids.ToArray(), slot);
        ES3.Save("shipGrabbableItemPos", positions.ToArray(), slot);
    }

    // A fired crew starts over in the same save file: starting credits, no unlocks, no ship items.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSavedGameValues()
    {
        string slot = currentSaveFileName;
        if (!File.Exists(Path.Combine(Application.persistentDataPath, slot))) return;
        ES3.Save("GroupCredits", 60, slot);
        ES3.DeleteKey("UnlockedShipObjects", slot);
        ES3.DeleteKey("shipGrabbableItemIDs", slot);
        ES3.DeleteKey("shipGrabbableItemPos", slot);
    }

    // Leaving the lobby: the local player no longer plays in this session.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect()
    {
        if (localPlayerController != null) localPlayerController.isPlayerControlled = false;
        localPlayerController = null;
    }
}
