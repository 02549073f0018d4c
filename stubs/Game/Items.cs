// Stand-in for the game's own classes: scrap items, item definitions and ship unlockables.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public float verticalOffset;
    public Vector3 restingRotation;
    public int floorYOffset;
    public bool twoHanded;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

// A grabbable item. While it is not held it settles from startFallingPosition to targetFloorPosition
// (both in its parent's space) as fallTime goes from 0 to 1; held items ride on the player.
public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true;
    public bool isHeld;
    public bool isPocketed;
    public bool isInShipRoom;
    public bool isInElevator;
    public bool scrapPersistedThroughRounds;
    public bool deactivated;
    public PlayerControllerB playerHeldBy;
    public int scrapValue;
    public int floorYRot = -1;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public float fallTime = 1f;

    public virtual void Update()
    {
        if (isHeld || fallTime >= 1f) return;
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 4f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
    }
}

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public int unlockableType;
    public GameObject prefabObject;
    public bool spawnPrefab;
    public bool IsPlaceable;
    public bool canBeStored;
    public bool alwaysInStock;
    public bool alreadyUnlocked;
    public bool hasBeenUnlockedByPlayer;
    public int maxNumber = 1;
    public bool inStorage;
    public bool hasBeenMoved;
    public Vector3 placedPosition;
    public Vector3 placedRotation;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}
