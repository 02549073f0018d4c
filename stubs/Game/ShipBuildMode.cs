// Stand-in for the game's own classes: ship build mode (B to move, X to store) and placeable ship objects.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public class PlaceableShipObject : MonoBehaviour
{
    public AutoParentToShip parentObject;
    public Collider placeObjectCollider;
    public Transform mainTransform;
    public MeshFilter mainMesh;
    public float yOffset;
    public bool AllowPlacementOnWalls;
    public bool AllowPlacementOnCounters;
    public int unlockableID = -1;
    public AudioClip placeObjectSFX;
}

// Keeps a ship object at its offsets from the ship (elevatorTransform) every frame.
public class AutoParentToShip : MonoBehaviour
{
    public bool overrideOffset;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public int unlockableID = -1;

    void Awake()
    {
        Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (overrideOffset || ship == null) return;
        positionOffset = ship.InverseTransformPoint(transform.position);
        rotationOffset = (Quaternion.Inverse(ship.rotation) * transform.rotation).eulerAngles;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate() => MoveToOffset();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveToOffset()
    {
        Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (ship == null) return;
        transform.SetPositionAndRotation(ship.TransformPoint(positionOffset), ship.rotation * Quaternion.Euler(rotationOffset));
    }
}

// The local player presses B while looking at a placeable ship object to pick it up as a ghost; the
// ghost follows his view; B again places it where the ghost is when the spot is free; X stores it;
// Escape cancels.
public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance;

    public bool InBuildMode;
    public bool CanConfirmPosition;
    public PlaceableShipObject placingObject;
    public Transform ghostObject;
    public MeshFilter ghostObjectMesh;
    public MeshRenderer ghostObjectRenderer;
    public Material ghostObjectGreen;
    public Material ghostObjectRed;
    public BoxCollider currentCollider;
    public LayerMask placementMaskAndBlockers;

    const int PlaceableLayer = 26;

    void Awake()
    {
        Instance = this;
        var ghost = new GameObject("ShipBuildModeGhost");
        ghostObject = ghost.transform;
        ghostObjectMesh = ghost.AddComponent<MeshFilter>();
        ghostObjectRenderer = ghost.AddComponent<MeshRenderer>();
        ghost.SetActive(false);
        ghostObjectGreen = new Material(Shader.Find("Unlit/Color")) { color = new Color(0f, 1f, 0f, 0.5f) };
        ghostObjectRed = new Material(Shader.Find("Unlit/Color")) { color = new Color(1f, 0f, 0f, 0.5f) };
        placementMaskAndBlockers = LayerMask.GetMask("Default", "Room", "Props") | (1 << PlaceableLayer);
    }

    // A guest takes the host's placements (the game's client RPC, carried here as a named message).
    void Start()
    {
        NetworkManager net = NetworkManager.Singleton;
        if (net != null && net.IsListening && !net.IsServer)
            net.CustomMessagingManager.RegisterNamedMessageHandler(PlaceMessage, (sender, reader) =>
            {
                reader.ReadValueSafe(out Vector3 position);
                reader.ReadValueSafe(out Vector3 rotation);
                reader.ReadValueSafe(out NetworkObjectReference objectRef);
                reader.ReadValueSafe(out int playerWhoMoved);
                PlaceShipObjectClientRpc(position, rotation, objectRef, playerWhoMoved);
            });
    }

    const string PlaceMessage = "ShipBuildModeManager.PlaceShipObjectClientRpc";

    static PlayerControllerB LocalPlayer => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

    static Transform Eye(PlayerControllerB player) => player.gameplayCamera != null ? player.gameplayCamera.transform : player.transform;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Keyboard keys = Keyboard.current;
        if (keys != null)
        {
            var pressed = new InputAction.CallbackContext { performed = true };
            if (keys.bKey.wasPressedThisFrame)
            {
                // B is bound to both actions: it enters build mode, and in build mode it confirms.
                bool wasBuilding = InBuildMode;
                EnterBuildMode(pressed);
                if (wasBuilding) ConfirmBuildMode_performed(pressed);
            }
            else if (InBuildMode && keys.xKey.wasPressedThisFrame) StoreObject_performed();
            else if (InBuildMode && keys.escapeKey.wasPressedThisFrame) CancelBuildMode();
        }
        if (!InBuildMode) return;
        PlayerControllerB player = LocalPlayer;
        if (placingObject == null || player == null || player.isPlayerDead) { CancelBuildMode(); return; }
        MoveGhostToView(player);
        if (ghostObjectRenderer != null) ghostObjectRenderer.sharedMaterial = CanConfirmPosition ? ghostObjectGreen : ghostObjectRed;
    }

    // The ghost sits on the surface the player looks at (within 5 units); the spot can be confirmed
    // when no other collider overlaps the object's placement box there.
    void MoveGhostToView(PlayerControllerB player)
    {
        Transform eye = Eye(player);
        RaycastHit[] hits = Physics.RaycastAll(new Ray(eye.position, eye.forward), 5f, placementMaskAndBlockers, QueryTriggerInteraction.Ignore);
        bool found = false;
        RaycastHit best = default;
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider == null || IsPartOfPlacingObject(hit.collider) || hit.collider.transform.IsChildOf(player.transform)) continue;
            if (!found || hit.distance < best.distance) { best = hit; found = true; }
        }
        if (!found || (!placingObject.AllowPlacementOnWalls && best.normal.y < 0.7f)) { CanConfirmPosition = false; return; }
        ghostObject.position = best.point + (placingObject.AllowPlacementOnWalls && best.normal.y < 0.7f ? best.normal : Vector3.up) * placingObject.yOffset;
        CanConfirmPosition = !IsBlocked(player);
    }

    bool IsPartOfPlacingObject(Collider c)
    {
        Transform root = placingObject.parentObject != null ? placingObject.parentObject.transform
            : placingObject.mainTransform != null ? placingObject.mainTransform : placingObject.transform;
        return c.transform.IsChildOf(root) || c.transform.IsChildOf(placingObject.transform);
    }

    bool IsBlocked(PlayerControllerB player)
    {
        if (currentCollider == null) return false;
        Vector3 half = Vector3.Scale(currentCollider.size, currentCollider.transform.lossyScale) * 0.45f;
        Collider[] overlaps = Physics.OverlapBox(ghostObject.TransformPoint(currentCollider.center), half, ghostObject.rotation, placementMaskAndBlockers, QueryTriggerInteraction.Ignore);
        foreach (Collider c in overlaps)
            if (c != null && !IsPartOfPlacingObject(c) && !c.transform.IsChildOf(player.transform)) return true;
        return false;
    }

    // Picks up the placeable ship object the local player looks at (within 4 units).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterBuildMode(InputAction.CallbackContext context)
    {
        if (!context.performed || InBuildMode) return;
        PlayerControllerB player = LocalPlayer;
        if (player == null || player.isPlayerDead || player.inTerminalMenu || player.isTypingChat || player.currentlyHeldObjectServer != null) return;
        Transform eye = Eye(player);
        PlaceableShipObject nearest = null;
        float nearestDistance = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(new Ray(eye.position, eye.forward), 4f, 1 << PlaceableLayer, QueryTriggerInteraction.Collide))
        {
            PlaceableShipObject p = hit.collider != null ? hit.collider.GetComponent<PlaceableShipObject>() : null;
            if (p == null || hit.distance >= nearestDistance) continue;
            nearest = p;
            nearestDistance = hit.distance;
        }
        if (nearest != null) BeginPlacing(nearest);
    }

    // Host-program entry: enter build mode on a given placeable ship object, as if B had been pressed on it.
    public bool BeginPlacing(PlaceableShipObject placeable)
    {
        if (placeable == null || InBuildMode) return false;
        placingObject = placeable;
        currentCollider = placeable.placeObjectCollider as BoxCollider;
        ghostObject.SetPositionAndRotation(placeable.transform.position, placeable.transform.rotation);
        ghostObjectMesh.sharedMesh = placeable.mainMesh != null ? placeable.mainMesh.sharedMesh : null;
        ghostObject.gameObject.SetActive(true);
        CanConfirmPosition = false;
        InBuildMode = true;
        return true;
    }

    public void CancelBuildMode()
    {
        InBuildMode = false;
        CanConfirmPosition = false;
        placingObject = null;
        currentCollider = null;
        if (ghostObject != null) ghostObject.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConfirmBuildMode_performed(InputAction.CallbackContext context)
    {
        if (!context.performed || !InBuildMode || placingObject == null || !CanConfirmPosition) return;
        PlaceableShipObject placed = placingObject;
        Vector3 position = ghostObject.position, rotation = ghostObject.eulerAngles;
        PlaceShipObject(position, rotation, placed, true);
        CancelBuildMode();
        // The host's move reaches every guest.
        NetworkObject net = placed.GetComponentInParent<NetworkObject>();
        PlayerControllerB player = LocalPlayer;
        // Only the host's placement is sent on from here, so a guest's move stays local in this
        // stub. In the game, a guest's move goes to the server by RPC and from there to every
        // player.
        if (IsServer && net != null && net.IsSpawned && player != null) PlaceShipObjectClientRpc(position, rotation, net, (int)player.playerClientId);
    }

    // Moves the object so that its placeable part lands at the given pose, and records the move on its unlockable.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceShipObject(Vector3 placementPosition, Vector3 placementRotation, PlaceableShipObject placeableObject, bool placementSFX = true)
    {
        MoveToPlacement(placeableObject, placementPosition, placementRotation);
        StartOfRound round = StartOfRound.Instance;
        int id = placeableObject.unlockableID;
        if (round != null && id >= 0 && id < round.unlockablesList.unlockables.Count)
        {
            UnlockableItem u = round.unlockablesList.unlockables[id];
            u.placedPosition = placementPosition;
            u.placedRotation = placementRotation;
            u.hasBeenMoved = true;
        }
        if (!placementSFX || placeableObject.placeObjectSFX == null) return;
        AudioSource audio = placeableObject.GetComponent<AudioSource>();
        if (audio != null) audio.PlayOneShot(placeableObject.placeObjectSFX);
    }

    internal static void MoveToPlacement(PlaceableShipObject p, Vector3 position, Vector3 euler)
    {
        Transform root = p.parentObject != null ? p.parentObject.transform : p.mainTransform != null ? p.mainTransform : p.transform;
        Quaternion turn = Quaternion.Euler(euler) * Quaternion.Inverse(p.transform.rotation);
        Vector3 rootPosition = position + turn * (root.position - p.transform.position);
        Quaternion rootRotation = turn * root.rotation;
        root.SetPositionAndRotation(rootPosition, rootRotation);
        Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (p.parentObject == null || ship == null) return;
        p.parentObject.positionOffset = ship.InverseTransformPoint(rootPosition);
        p.parentObject.rotationOffset = (Quaternion.Inverse(ship.rotation) * rootRotation).eulerAngles;
    }

    // Another player moved an object: it is placed here too. Called on the host, it also goes to every guest.
    public void PlaceShipObjectClientRpc(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef, int playerWhoMoved)
    {
        // This is a plain method in this stub, not a Netcode client RPC as in the game. The host
        // forwards it to guests as a named message instead.
        NetworkManager nm = NetworkManager.Singleton;
        if (nm != null && nm.IsListening && nm.IsServer)
        {
            var writer = new FastBufferWriter(36, Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe(newPosition);
            writer.WriteValueSafe(newRotation);
            writer.WriteValueSafe(objectRef); // its network object id
            writer.WriteValueSafe(playerWhoMoved);
            foreach (ulong client in nm.ConnectedClientsIds)
                if (client != NetworkManager.ServerClientId) nm.CustomMessagingManager.SendNamedMessage(PlaceMessage, client, writer);
        }
        if (!objectRef.TryGet(out NetworkObject net) || net == null) return;
        PlaceableShipObject p = net.GetComponentInChildren<PlaceableShipObject>(true);
        if (p != null) PlaceShipObject(newPosition, newRotation, p, false);
    }

    void StoreObject_performed()
    {
        PlayerControllerB player = LocalPlayer;
        NetworkObject net = placingObject.GetComponentInParent<NetworkObject>();
        StartOfRound round = StartOfRound.Instance;
        int id = placingObject.unlockableID;
        if (player == null || net == null || !net.IsSpawned || round == null || id < 0 || id >= round.unlockablesList.unlockables.Count) return;
        if (!round.unlockablesList.unlockables[id].canBeStored) return;
        CancelBuildMode();
        StoreObjectServerRpc(net, (int)player.playerClientId);
    }

    // Puts a ship unlockable into storage: it is marked stored and despawned.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StoreObjectServerRpc(NetworkObjectReference objectRef, int playerWhoStored)
    {
        // This is a plain local call in this stub, not a Netcode server RPC as in the game, so it
        // runs on whichever machine calls it.
        if (!objectRef.TryGet(out NetworkObject net) || net == null) return;
        PlaceableShipObject p = net.GetComponentInChildren<PlaceableShipObject>(true);
        StartOfRound round = StartOfRound.Instance;
        if (p == null || round == null || p.unlockableID < 0 || p.unlockableID >= round.unlockablesList.unlockables.Count) return;
        round.unlockablesList.unlockables[p.unlockableID].inStorage = true;
        round.ForgetSpawnedUnlockable(p.unlockableID);
        if (placingObject == p) CancelBuildMode();
        StartOfRound.Despawn(net.gameObject);
    }
}
