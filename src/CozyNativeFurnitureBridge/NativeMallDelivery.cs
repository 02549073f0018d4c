/*
 * Hooks a shop spawn method through Harmony so that buying registered native furniture delivers a
 * new, network-spawned copy of its prefab. That copy is placed relative to the room, tied to the
 * ship elevator, and recorded as an entry in a per-company ledger. Tick runs periodically and does
 * several jobs in turn: it watches for lobby and session changes, resolves the ledger through
 * EnsureLedger, and re-creates or adopts saved furniture when the room object changes. It then
 * sweeps unowned native clones for fresh companies and writes moved positions and shelf contents
 * back into the ledger. SaveLedger first writes a verified binary recovery journal, then a JSON
 * copy and a shadow copy with .bak and .good siblings, and finally a string key inside the company
 * ES3 file. It refuses any write that would leave fewer records than a copy already on disk. All
 * of this shares static fields, which are cleared when hosting is lost, when the StartOfRound
 * instance changes, and on a new-company reset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using BepInEx.Logging;
using Unity.Netcode;

namespace CozyNativeFurnitureBridge {
/// <summary>
/// Ship-shop purchases spawn registered native NetworkObjects parented to
/// the ship, then persist their positions with the company save.
/// </summary>
internal static class NativeMallDelivery
{
    /// <summary>
    /// Set by Install and used for logging; many paths null-check it because some of them can run
    /// before Install has assigned it.
    /// </summary>
    private static Plugin plugin;
    /// <summary>
    /// Maps each product id to its registration object. Members such as prefabObject and
    /// unlockableName are read from that object by reflection, and the object is compared by
    /// reference against the vanilla unlockables list to find its index.
    /// </summary>
    private static Dictionary<string, object> entries;
    /// <summary>
    /// Pairs each ledger entry with the GameObject currently spawned for it. These are the objects
    /// that room, session and reset changes despawn, and that the untracked-clone sweep and
    /// adoption leave alone.
    /// </summary>
    private static readonly List<Live> active = new List<Live>();
    /// <summary>
    /// The ledger now in use, either a persistent company ledger or a session-only one;
    /// EnsureLedger replaces the whole object rather than editing it.
    /// </summary>
    private static Ledger ledger;
    /// <summary>
    /// Holds "slot::identity" for the loaded ledger, so that EnsureLedger can return at once when
    /// neither the slot nor the identity has changed.
    /// </summary>
    private static string slotKey;
    /// <summary>
    /// Path of the JSON ledger in the Purchases directory. Null marks a session-only ledger, which
    /// SaveLedger reports but never writes to disk.
    /// </summary>
    private static string filePath;
    /// <summary>
    /// A GUID that is regenerated whenever a new StartOfRound instance appears and on a new-company
    /// reset; session ledgers are named "SESSION_" plus this value.
    /// </summary>
    private static string sessionIdentity;
    /// <summary>
    /// The StartOfRound instance seen on the previous EnsureLedger call; a different instance is
    /// treated as the start of a new session.
    /// </summary>
    private static StartOfRound sessionRound;
    /// <summary>
    /// The room that the objects in active were restored for. Setting it to null makes the next
    /// purchase or Tick run RestoreForRoom again.
    /// </summary>
    private static GameObject activeRoom;
    /// <summary>
    /// Unscaled time before which Tick skips everything after the lobby check; each pass moves it 3
    /// seconds ahead.
    /// </summary>
    private static float nextCheck;
    /// <summary>
    /// True while RestoreForRoom is spawning saved furniture, so that ShopSpawnPrefix passes every
    /// call through to the original method instead of treating it as a purchase.
    /// </summary>
    private static bool restoring;
    /// <summary>
    /// Set only after the Harmony patch is installed; both Tick and the prefix return at once while
    /// it is false.
    /// </summary>
    private static bool hooked;
    /// <summary>
    /// The NetworkManager seen on the previous lobby check; a different instance counts as a lobby
    /// boundary even while still hosting.
    /// </summary>
    private static NetworkManager observedNetwork;
    private static bool previouslyHosting;
    private static float nextVanillaAdoptionSweep;
    /// <summary>
    /// Throttle time for RemoveUntrackedVanillaClones; each sweep moves it 3 seconds ahead.
    /// </summary>
    private static float nextUntrackedWarning;
    /// <summary>
    /// Instance IDs that the fresh-company sweep has already removed, so each object is logged and
    /// destroyed once. The set is cleared when the StartOfRound instance changes.
    /// </summary>
    private static readonly HashSet<int> freshRemoved = new HashSet<int>();
    /// <summary>
    /// Key inside the company ES3 file that holds the serialized ledger string; ResetForNewGame
    /// deletes only this key.
    /// </summary>
    private const string VanillaEs3LedgerKey = "BelbeZa_NativeBridge_Furniture_0319";
    /// <summary>
    /// Marks an ES3 ledger string as Base64 binary; a value without this prefix is parsed as JSON.
    /// </summary>
    private const string VanillaBinaryPrefix = "COZY_NATIVE_FURNITURE_BIN_118:";
    /// <summary>
    /// First Int32 of every binary ledger, whether stored in ES3 or in a recovery journal; any
    /// other value makes the reader return null.
    /// </summary>
    private const int RecoveryMagic = 0x435A4C31;
    /// <summary>
    /// Identity of the company retired by ResetForNewGame. EnsureLedger, ReadVanillaES3 and
    /// RecoverSameCompanyBirth each refuse to load a ledger carrying it.
    /// </summary>
    private static string resetBlockedIdentity;
    /// <summary>
    /// While true, the checks that block writing fewer records than are on disk are skipped in
    /// SaveLedger, WriteRecoveryJournal and the shadow mirror. ApplyCertifiedResetRepair sets it,
    /// and it is cleared once an ES3 write succeeds.
    /// </summary>
    private static bool certifiedResetRepairActive;

    /// <summary>
    /// Runs on every Tick before the 3-second throttle and compares the current hosting state with
    /// the state from the previous call. For example, if the previous call was hosting and
    /// NetworkManager.Singleton is now null, hosting is false and the cleanup branch runs. It also
    /// runs if a new NetworkManager instance is still hosting.
    /// </summary>
    private static void ObserveLobbyBoundary()
    {
        var network = NetworkManager.Singleton;
        bool hosting = network != null && network.IsListening && network.IsServer;
        // Losing the host role clears the prior lobby's live visuals and
        // in-memory ledger state; saved records are not touched.
        if (previouslyHosting && (!hosting || network != observedNetwork)) {
            int removed = 0;
            foreach (var item in active) {
                GameObject visual = item != null ? item.gameObject : null;
                if (visual == null) continue;
                try {
                    // Objects are destroyed locally with no despawn call. An exception on one
                    // object is logged and the loop moves on, so the remaining objects are still
                    // removed.
                    UnityEngine.Object.Destroy(visual);
                    removed++;
                } catch (Exception ex) {
                    plugin?.LogSource.LogWarning("[Lobby137] Old host visual removal: " + ex.Message);
                }
            }
            active.Clear();
            activeRoom = null;
            // Dropping the ledger and filePath makes the next EnsureLedger rebuild them from disk
            // for whichever lobby follows.
            ledger = null;
            slotKey = null;
            filePath = null;
            sessionRound = null;
            sessionIdentity = null;
            nextCheck = 0f;
            plugin?.LogSource.LogWarning("[Lobby137] Host role lost; cleared " + removed + " prior-lobby native furniture objects. Saved records untouched.");
        }
        // Updated on every call, so a boundary triggers one cleanup rather than repeating each
        // tick.
        observedNetwork = network;
        previouslyHosting = hosting;
    }

    /// <summary>
    /// Stores the owner and the registered prefabs, then patches SpawnFurnitureObject with
    /// ShopSpawnPrefix. An empty or null prefab map returns early and leaves hooked false, so every
    /// purchase keeps using the original method. If the target method is missing, the exception
    /// stops installation before any patch is applied.
    /// </summary>
    public static void Install(Plugin owner, Dictionary<string, object> prefabs)
    {
        plugin = owner;
        entries = prefabs;
        if (entries == null || entries.Count == 0) {
            owner.LogSource.LogWarning("[NativeMall] No registered native prefabs; original CozyMall remains in use.");
            return;
        }

        // Looks the type up by full name across the loaded assemblies, so no compile-time
        // reference to that assembly is needed.
        var spawnManager = FindType("CozyRoom.CozyRoomManager");
        var spawnFurniture = spawnManager != null
            ? spawnManager.GetMethod("SpawnFurnitureObject", StaticFlags)
            : null;
        if (spawnFurniture == null)
            throw new InvalidOperationException("CozyRoomManager.SpawnFurnitureObject missing; no shop patch installed.");

        var harmony = new Harmony("com.velnetro.cozyroom.nativemall.delivery.030");
        // Harmony binds the prefix arguments by position, which is why ShopSpawnPrefix names them
        // __0 and __1.
        harmony.Patch(
            spawnFurniture,
            prefix: new HarmonyMethod(typeof(NativeMallDelivery).GetMethod("ShopSpawnPrefix", StaticFlags))
        );
        hooked = true;
        owner.LogSource.LogWarning("[NativeMall0323] Repeat purchases now use distinct native NetworkObjects. Inactive template seats validated by local flags. SOFA fallback to legacy disabled; failure refunds credits. Native X storage still requires testing.");
        owner.LogSource.LogWarning("[FreshNative121] New-company native-furniture cleanup loaded; no save files will be deleted.");
    }

    /// <summary>
    /// Server only. Sends the pose of every tracked, currently spawned object to one peer; objects
    /// without a NetworkObject, or not yet spawned, are skipped.
    /// </summary>
    internal static void SendActiveFurniturePoses(ulong peer)
    {
        var network = NetworkManager.Singleton;
        if (network == null || !network.IsServer) return;
        foreach (var item in active) {
            var networkObject = item?.gameObject?.GetComponent<NetworkObject>();
            if (networkObject != null && networkObject.IsSpawned)
                CozyRoom.CozyMultiplayer.SendFurniturePoseTo(networkObject, peer);
        }
    }

    /// <summary>
    /// A case-insensitive substring test: "cozy_Sofa_red" matches through "sofa", and a null or
    /// empty id is never a seat. Ids without sofa or couch still count as seats when CzSeatCanon
    /// maps them to "cozy_toilet".
    /// </summary>
    private static bool IsSeatProduct(string id)
    {
        return !string.IsNullOrEmpty(id) && (
            id.IndexOf("sofa", StringComparison.OrdinalIgnoreCase) >= 0 ||
            id.IndexOf("couch", StringComparison.OrdinalIgnoreCase) >= 0 ||
            CozyRoomRuntime.CzState.CzSeatCanon(id) == "cozy_toilet");
    }

    /// <summary>
    /// Always returns false with a null result, so Harmony skips the original spawn and the buyer
    /// receives nothing. Credits are refunded only on the server, when a Terminal exists and the
    /// price is from 0 up to, but not including, 1000000. For example, 300 credits plus a price of
    /// 120 sets and syncs 420.
    /// </summary>
    private static bool RejectSeatPurchase(
        object shopItem, string id, string reason, ref GameObject result)
    {
        result = null;
        int price = 0;
        object priceValue = GetMember(shopItem, "priceCredits");
        if (priceValue is int) price = (int)priceValue;
        bool refunded = false;
        try {
            var network = NetworkManager.Singleton;
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (network != null && network.IsServer && terminal != null && price >= 0 && price < 1000000) {
                // checked makes an overflowing sum throw instead of wrapping; the catch below logs
                // it and refunded stays false.
                int restored = checked(terminal.groupCredits + price);
                terminal.groupCredits = restored;
                terminal.SyncGroupCreditsServerRpc(restored, terminal.numberOfItemsInDropship);
                refunded = true;
            }
        } catch (Exception ex) {
            plugin?.LogSource.LogError("[NativeMall0322] SOFA REFUND FAILED " + id + ": " + ex);
        }
        plugin?.LogSource.LogWarning(
            "[NativeMall0322] SOFA PURCHASE REJECTED " + id + " reason=" + reason
            + " credits=" + price + " refunded=" + refunded
            + "; NO legacy sofa delivered. Please verify credits before another purchase.");
        return false;
    }

    /// <summary>
    /// Walks from the seat transform up toward the prefab root, excluding the root itself, and
    /// fails on the first object whose own active flag is off. The final IsChildOf test also
    /// rejects a seat that lies outside the root, since the walk alone ends at the scene top
    /// without failing.
    /// </summary>
    private static bool SeatPreparedOnTemplate(Transform seatTransform, Transform prefabRoot)
    {
        // Inactive root/parents are the local prepared-template rejection flag.
        for (Transform transform = seatTransform; transform != null && transform != prefabRoot; transform = transform.parent) {
            if (!transform.gameObject.activeSelf) return false;
        }
        return seatTransform != null && seatTransform.IsChildOf(prefabRoot);
    }

    /// <summary>
    /// A seat product is ready only if its registered prefab has a NetworkObject, the seat-exit
    /// component, and at least one enabled, interactable trigger whose chain to the root is active.
    /// Inactive children are searched as well, and prepared counts every trigger that was visited,
    /// for the log.
    /// </summary>
    private static bool NativeSeatReady(string id)
    {
        object data;
        if (!entries.TryGetValue(id, out data)) return false;
        var prefab = GetMember(data, "prefabObject") as GameObject;
        if (prefab == null || prefab.GetComponent<NetworkObject>() == null) return false;
        if (prefab.GetComponent<NativeMiSideSeatExitOnW>() == null) return false;
        int prepared = 0;
        foreach (var trigger in prefab.GetComponentsInChildren<InteractTrigger>(true)) {
            prepared++;
            if (trigger != null && trigger.enabled && trigger.interactable && SeatPreparedOnTemplate(trigger.transform, prefab.transform)) return true;
        }
        plugin?.LogSource.LogWarning("[NativeMall0323] No prepared seat on template " + id + " triggers=" + prepared);
        return false;
    }

    /// <summary>
    /// Harmony prefix: returning true runs the original spawn, and returning false uses __result
    /// instead. When __1 is false, seat products are suppressed and everything else passes through.
    /// When __1 is true, a registered SKU is spawned natively and saved before it is returned. On
    /// failure, seats and the turntable are refunded and rejected, while other products fall back
    /// to the original method.
    /// </summary>
    private static bool ShopSpawnPrefix(object __0, bool __1, ref GameObject __result)
    {
        if (!hooked || __0 == null) return true;
        string id = GetMember(__0, "id") as string;
        bool seat = IsSeatProduct(id);
        // These products never fall back to the original spawn: each failure path below routes
        // them to RejectSeatPurchase instead.
        bool stateProduct = seat || id == "cozy_turntable";

        // Reject CozyRoom's own vanilla-state replay for legacy sofas.
        if (!__1 && seat) {
            __result = null;
            plugin?.LogSource.LogWarning("[NativeMall0322] Skipped obsolete CozyRoom sofa restoration: " + id);
            return false;
        }
        // Calls made during RestoreForRoom, calls with __1 false, and calls made before the prefab
        // map exists are left to the original method.
        if (restoring || !__1 || entries == null) return true;
        if (string.IsNullOrEmpty(id)) return true;
        if (!entries.ContainsKey(id)) {
            if (stateProduct) {
                return RejectSeatPurchase(__0, id, "no native SKU registered", ref __result);
            }
            plugin.LogSource.LogWarning("[NativeMall] FALLBACK " + id + ": no native SKU registered.");
            return true;
        }
        if (seat && !NativeSeatReady(id)) {
            return RejectSeatPurchase(__0, id, "authentic MiSide E-seat missing from native prefab", ref __result);
        }

        try {
            GameObject room;
            if (!Ready(out room)) {
                if (stateProduct) return RejectSeatPurchase(__0, id, "network or room unavailable", ref __result);
                return true;
            }
            if (!EnsureLedger()) {
                if (stateProduct) return RejectSeatPurchase(__0, id, "save ledger unavailable", ref __result);
                return true;
            }
            // Restoring first matters because RestoreForRoom despawns and clears active. If it ran
            // after this purchase was tracked, it would remove the new object.
            if (room != activeRoom) RestoreForRoom(room);

            // Each purchase is a distinct object/ID. No LethalLib template
            // NetworkObject is Spawn()ed, so ten chairs remain ten chairs.
            Entry data = new Entry {
                id = Guid.NewGuid().ToString("N"),
                productId = id,
                roomPosition = new Vector3(5f, id.Contains("_rug") ? 0.025f : 0.1f, 4.25f),
                roomRotation = Quaternion.identity
            };
            // Spawned before it is added to the ledger, so a failed spawn leaves no record behind.
            GameObject furniture = SpawnNetworkFurniture(data, room);
            if (furniture == null) {
                if (stateProduct) return RejectSeatPurchase(__0, id, "native network spawn failed", ref __result);
                return true;
            }
            ledger.furniture.Add(data);
            // If the save fails, the record is removed and the object is despawned or destroyed.
            // No object exists without a durable record.
            if (!SaveLedger()) {
                // Never return an unsaved object: save-loss is critical.
                ledger.furniture.Remove(data);
                var unsaved = furniture.GetComponent<NetworkObject>();
                if (unsaved != null && unsaved.IsSpawned) unsaved.Despawn(true);
                else UnityEngine.Object.Destroy(furniture);
                if (stateProduct) return RejectSeatPurchase(__0, id, "ledger write failed", ref __result);
                return true;
            }
            // Only a saved object is tracked, broadcast to clients, and handed back as the spawn
            // result.
            active.Add(new Live { entry = data, gameObject = furniture });
            CozyRoom.CozyMultiplayer.BroadcastFurniturePose(furniture.GetComponent<NetworkObject>());
            __result = furniture;
            return false;
        }
        catch (Exception ex) {
            plugin.LogSource.LogError("[NativeMall0322] Purchase exception " + id + ": " + ex);
            if (stateProduct) return RejectSeatPurchase(__0, id, "exception during native delivery", ref __result);
            return true;
        }
    }

    /// <summary>
    /// Finds the registration object's index in the vanilla unlockables list by reference identity.
    /// It then writes that index into unlockableID on the prefab's PlaceableShipObject and
    /// AutoParentToShip, so clones carry it. It also requires a BoxCollider on the placeable and
    /// requires the placeable's object to be on layer 26. On failure it returns false and leaves id
    /// at -1 when no index was found.
    /// </summary>
    private static bool LinkNativeUnlockableId(
        string productId, object unlock, GameObject prefab, out int id)
    {
        id = -1;
        var start = StartOfRound.Instance;
        if (start == null || start.unlockablesList == null || start.unlockablesList.unlockables == null) {
            plugin.LogSource.LogWarning("[NativeMall] Cannot link B-key ID for " + productId + ": vanilla unlockables list not loaded yet.");
            return false;
        }

        // Do not trust the numeric registration result or a label collision with
        // a vanilla row. The exact object returned by LethalLib must be here.
        var unlockables = start.unlockablesList.unlockables;
        for (int i = 0; i < unlockables.Count; i++) {
            if (!ReferenceEquals(unlockables[i], unlock)) continue;
            id = i;
            break;
        }
        if (id < 0) {
            plugin.LogSource.LogError("[NativeMall] B-key link FAILED for " + productId + ": LethalLib registration did not place its exact unlockable in the vanilla list. Original CozyMall fallback will be used instead.");
            return false;
        }

        var placeable = prefab.GetComponentInChildren<PlaceableShipObject>(true);
        var autoParent = prefab.GetComponent<AutoParentToShip>();
        if (placeable == null || autoParent == null || placeable.GetComponent<BoxCollider>() == null ||
            placeable.gameObject.layer != 26 ||
            !SetIntMember(placeable, "unlockableID", id) ||
            !SetIntMember(autoParent, "unlockableID", id)) {
            plugin.LogSource.LogError("[NativeMall] B-key link FAILED for " + productId + ": missing native component, root selection collider, or writable unlockableID. Original CozyMall fallback will be used instead.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns -1 when the member is missing or not an int, which callers treat the same as "no
    /// id".
    /// </summary>
    private static int ReadIntMember(object component, string member)
    {
        object value = GetMember(component, member);
        return value is int ? (int)value : -1;
    }

    /// <summary>
    /// Tries a field first and then a writable property; either one must be exactly int. Returns
    /// false if neither exists.
    /// </summary>
    private static bool SetIntMember(object component, string member, int value)
    {
        if (component == null) return false;
        var field = component.GetType().GetField(
            member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (field != null && field.FieldType == typeof(int)) {
            field.SetValue(component, value);
            return true;
        }
        var property = component.GetType().GetProperty(
            member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (property != null && property.CanWrite && property.PropertyType == typeof(int)) {
            property.SetValue(component, value, null);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Requires this instance to be a listening server with a spawn manager. The room is read from
    /// a static field; if it is null, EnsureHideoutSpawned is invoked once and the field is read
    /// again. Returns false whenever no room is found, and room is null in that case.
    /// </summary>
    private static bool Ready(out GameObject room)
    {
        room = null;
        var network = NetworkManager.Singleton;
        if (network == null || !network.IsServer || !network.IsListening || network.SpawnManager == null) return false;
        var rootType = FindType("CozyRoom.CozyRoomPlugin");
        var roomField = rootType != null ? rootType.GetField("ActiveRoomInstance", StaticFlags) : null;
        room = roomField != null ? roomField.GetValue(null) as GameObject : null;
        if (room == null) {
            var manager = FindType("CozyRoom.CozyRoomManager");
            var ensure = manager != null ? manager.GetMethod("EnsureHideoutSpawned", StaticFlags) : null;
            if (ensure != null) ensure.Invoke(null, null);
            room = roomField != null ? roomField.GetValue(null) as GameObject : null;
        }
        return room != null;
    }

    /// <summary>
    /// Builds one network object for a ledger entry. The steps run in order: stamp the unlockable
    /// ID on the prefab, instantiate, confirm the clone kept the ID, check seats, set offsets
    /// relative to the elevator, activate, spawn, and restore shelf items. Every failure destroys
    /// or despawns the clone and returns null, so callers only ever receive a spawned object.
    /// </summary>
    private static GameObject SpawnNetworkFurniture(Entry data, GameObject room)
    {
        object shopData;
        if (!entries.TryGetValue(data.productId, out shopData)) return null;
        var prefab = GetMember(shopData, "prefabObject") as GameObject;
        if (prefab == null || prefab.GetComponent<NetworkObject>() == null) {
            plugin.LogSource.LogWarning("[NativeMall] Missing network prefab for " + data.productId);
            return null;
        }
        int unlockableId;
        if (!LinkNativeUnlockableId(data.productId, shopData, prefab, out unlockableId)) {
            return null;
        }

        // roomPosition is local to the room. With the room at (100,0,0) and no rotation, the
        // default purchase point (5,0.1,4.25) becomes world (105,0.1,4.25).
        Vector3 world = room.transform.TransformPoint(data.roomPosition);
        Quaternion rotation = room.transform.rotation * data.roomRotation;
        GameObject furniture = UnityEngine.Object.Instantiate(prefab, world, rotation);
        furniture.name = "CozyNative_" + data.productId;
        var selectable = furniture.GetComponentInChildren<PlaceableShipObject>(true);
        var autoParent = furniture.GetComponent<AutoParentToShip>();
        if (selectable == null || autoParent == null
            || ReadIntMember(selectable, "unlockableID") != unlockableId
            || ReadIntMember(autoParent, "unlockableID") != unlockableId) {
            plugin.LogSource.LogError("[NativeMall] Native ID lost at Instantiate for " + data.productId + ". Fallback to original delivery.");
            UnityEngine.Object.Destroy(furniture);
            return null;
        }
        // Seats are checked again on the clone, because Instantiate copies the template's active
        // flags and the trigger has to be usable on this instance.
        if (IsSeatProduct(data.productId)) {
            var triggers = furniture.GetComponentsInChildren<InteractTrigger>(true);
            bool activeTrigger = false;
            foreach (var trigger in triggers) {
                if (trigger != null && trigger.enabled && trigger.interactable && SeatPreparedOnTemplate(trigger.transform, furniture.transform))
                    activeTrigger = true;
            }
            if (!activeTrigger || furniture.GetComponent<NativeMiSideSeatExitOnW>() == null) {
                plugin.LogSource.LogError("[NativeMall0323] REJECT broken sofa clone " + data.productId + " triggers=" + triggers.Length + " locallyEnabled=" + activeTrigger);
                UnityEngine.Object.Destroy(furniture);
                return null;
            }
        }
        var start = StartOfRound.Instance;
        if (start == null || start.elevatorTransform == null) {
            plugin.LogSource.LogError("[NativeMall] Missing ship elevator transform; native spawn aborted safely for " + data.productId);
            UnityEngine.Object.Destroy(furniture);
            return null;
        }
        // The offsets are stored relative to the elevator, so ship parenting keeps the furniture
        // where it was spawned. For example, with the elevator at the origin and no rotation,
        // positionOffset equals the world position.
        autoParent.overrideOffset = true;
        autoParent.positionOffset = start.elevatorTransform.InverseTransformPoint(world);
        autoParent.rotationOffset = (Quaternion.Inverse(start.elevatorTransform.rotation) * rotation).eulerAngles;
        furniture.hideFlags = HideFlags.None;
        furniture.SetActive(true);
        try {
            var networkObject = furniture.GetComponent<NetworkObject>();
            if (networkObject == null) throw new InvalidOperationException("Missing NetworkObject on native instance");
            if (!networkObject.IsSpawned) {
                // Spawn(false) means the object is not destroyed when the scene is destroyed.
                // CzSyncPlaced runs only for a new spawn.
                networkObject.Spawn(false);
                CozyRoomRuntime.CzState.CzSyncPlaced(networkObject);
            }
            if (!networkObject.IsSpawned) throw new InvalidOperationException("NetworkObject.Spawn did not complete");
            
            // Saved shelf contents are put back by a restore component. CaptureCurrentPositions
            // waits for its completed flag before reading shelves, so an empty shelf is not saved
            // in the meantime.
            if (data.storedItems != null && data.storedItems.Count > 0)
            {
                var restorer = furniture.AddComponent<CozyRoom.CozyShelfStorageRestore>();
                restorer.Restore(data.storedItems);
            }
            return furniture;
        }
        catch (Exception ex) {
            plugin.LogSource.LogError("[NativeMall] Could not network-spawn " + data.productId + ": " + ex);
            var networkObject = furniture.GetComponent<NetworkObject>();
            if (networkObject != null && networkObject.IsSpawned) networkObject.Despawn(true);
            else UnityEngine.Object.Destroy(furniture);
            return null;
        }
    }

    /// <summary>
    /// Resources.FindObjectsOfTypeAll also returns prefab assets and inactive objects. The
    /// scene.IsValid and activeInHierarchy checks limit the results to live scene objects, and
    /// comparing against prefabObject excludes the registered template itself.
    /// </summary>
    private static List<GameObject> FindVanillaRestoredInstances()
    {
        // Adopt only spawned NetworkObjects named with this mod's native prefix.
        var result = new List<GameObject>();
        if (entries == null || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return result;
        foreach (var candidateNetwork in Resources.FindObjectsOfTypeAll<NetworkObject>()) {
            if (candidateNetwork == null || !candidateNetwork.IsSpawned || candidateNetwork.gameObject == null) continue;
            GameObject candidate = candidateNetwork.gameObject;
            string sku;
            if (!candidate.scene.IsValid() || !candidate.activeInHierarchy ||
                !IsNativeFurnitureInstance(candidate.name, out sku) || !entries.ContainsKey(sku) ||
                GetMember(entries[sku], "prefabObject") == (object)candidate) continue;
            result.Add(candidate);
        }
        return result;
    }

    /// <summary>
    /// Picks the candidate of the same SKU whose squared distance to the saved world position is
    /// smallest. For example, a candidate at a distance of 1 wins over one at 9. The chosen object
    /// is removed from available so that a second record of that SKU cannot claim it, and it is
    /// then snapped to the saved pose with matching elevator offsets.
    /// </summary>
    private static GameObject ReuseVanillaInstance(
        Entry saved, GameObject room, List<GameObject> available)
    {
        if (saved == null || room == null || available == null) return null;
        GameObject best = null;
        float bestDistance = float.MaxValue;
        Vector3 expected = room.transform.TransformPoint(saved.roomPosition);
        foreach (var candidate in available) {
            string sku;
            if (candidate == null || !IsNativeFurnitureInstance(candidate.name, out sku) || sku != saved.productId) continue;
            float distance = (candidate.transform.position - expected).sqrMagnitude;
            if (best == null || distance < bestDistance) {
                best = candidate;
                bestDistance = distance;
            }
        }
        if (best == null) return null;

        available.Remove(best);
        Quaternion rotation = room.transform.rotation * saved.roomRotation;
        var start = StartOfRound.Instance;
        var parent = start != null ? start.elevatorTransform : null;
        var autoParent = best.GetComponent<AutoParentToShip>();
        if (parent != null && autoParent != null) {
            autoParent.overrideOffset = true;
            autoParent.positionOffset = parent.InverseTransformPoint(expected);
            autoParent.rotationOffset = (Quaternion.Inverse(parent.rotation) * rotation).eulerAngles;
        }
        best.transform.SetPositionAndRotation(expected, rotation);
        return best;
    }

    /// <summary>
    /// Re-creates the ledger's furniture for a newly seen room. If StartOfRound, the unlockables
    /// list or the local player is not ready yet, it returns without setting activeRoom, so a later
    /// call tries again. Tracked objects are removed first, then each placeable record is matched
    /// to an existing clone or freshly spawned.
    /// </summary>
    private static void RestoreForRoom(GameObject room)
    {
        if (room == activeRoom) return;
        var start = StartOfRound.Instance;
        if (start == null || start.unlockablesList == null || GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController == null)
            return;

        // Remove only this path's already tracked network objects.
        foreach (var item in active) {
            if (item == null || item.gameObject == null) continue;
            var networkObject = item.gameObject.GetComponent<NetworkObject>();
            if (networkObject != null && networkObject.IsSpawned) networkObject.Despawn(true);
            else UnityEngine.Object.Destroy(item.gameObject);
        }
        active.Clear();
        activeRoom = room;
        // Set for the duration of the loop so that spawns started from here are not taken as new
        // purchases by ShopSpawnPrefix; the finally block clears it even after an exception.
        restoring = true;
        try {
            // Adopt already restored native clone roots instead of stacking
            // duplicate objects at the same marker.
            var preexisting = FindVanillaRestoredInstances();
            int hidden = 0;
            foreach (var item in ledger.furniture) {
                // Stored records, null records and SKUs that are no longer registered produce no
                // object, but they stay in the ledger.
                if (item == null || item.inStorage || !entries.ContainsKey(item.productId)) continue;
                // Records parked at the far hidden point stay hidden on load.
                if (item.roomPosition.x < -1500f && item.roomPosition.y < -60f && item.roomPosition.z < -1500f) {
                    hidden++;
                    continue;
                }
                var root = ReuseVanillaInstance(item, room, preexisting) ?? 
                           SpawnNetworkFurniture(item, room);
                if (root != null) active.Add(new Live { entry = item, gameObject = root });
            }
            // Warns only when nothing spawned although some records were neither stored nor
            // hidden. For example, 3 records, 1 stored and 1 hidden with 0 spawned gives 2 < 3, so
            // it warns.
            if (active.Count == 0 && LedgerCount(ledger) > 0 && (StoredCount(ledger) + hidden) < LedgerCount(ledger))
                plugin.LogSource.LogWarning("[SaveFix2498] Some saved furniture could not be spawned. Purchase records have NOT been deleted.");
        }
        finally { restoring = false; }
    }

    /// <summary>
    /// Three-way answer. Null means unknown: the SKU is unregistered, the list is not loaded, the
    /// SKU has no list row, ES3 is missing, the value is not an int[], or an exception occurred.
    /// False means the company file or the UnlockedShipObjects key is absent, or the SKU's index is
    /// not in the array. True means the index is in the array.
    /// </summary>
    private static bool? CurrentVanillaSkuOwned(string sku, string slot)
    {
        object data;
        if (string.IsNullOrEmpty(sku) || string.IsNullOrEmpty(slot) ||
            entries == null || !entries.TryGetValue(sku, out data)) return null;
        var start = StartOfRound.Instance;
        if (start == null || start.unlockablesList == null || start.unlockablesList.unlockables == null) return null;
        int vanillaId = -1;
        var unlockables = start.unlockablesList.unlockables;
        for (int i = 0; i < unlockables.Count; i++) {
            if (!ReferenceEquals(unlockables[i], data)) continue;
            vanillaId = i;
            break;
        }
        if (vanillaId < 0) return null;

        // The slot name is used directly as a file under persistentDataPath, the same place the
        // ES3 calls below read from.
        string file = System.IO.Path.Combine(Application.persistentDataPath, slot);
        if (!System.IO.File.Exists(file)) return false;
        try {
            var es3 = ResolveES3();
            var keyExists = es3?.GetMethod("KeyExists", StaticFlags, null, new[] { typeof(string), typeof(string) }, null);
            var load = FindES3Generic(es3, "Load", 2);
            if (keyExists == null || load == null) return null;
            if (!(bool)keyExists.Invoke(null, new object[] { "UnlockedShipObjects", slot })) return false;
            var value = load.MakeGenericMethod(typeof(int[])).Invoke(null, new object[] { "UnlockedShipObjects", slot }) as int[];
            return value != null ? Array.IndexOf(value, vanillaId) >= 0 : (bool?)null;
        }
        catch (Exception ex) {
            plugin?.LogSource.LogWarning("[Native114] Vanilla ownership check unavailable for " + sku + "; preserved candidate: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Takes native clones that exist in the scene but are not tracked, and whose SKU the company
    /// save lists as unlocked, and adds a new ledger entry and Live pair for each. Their objects
    /// are kept, not respawned. Positions are converted to room space, and a single save covers all
    /// adoptions made in one call.
    /// </summary>
    private static void AdoptUntrackedVanillaFurniture(GameObject room)
    {
        if (room == null || ledger == null || ledger.furniture == null || string.IsNullOrEmpty(filePath)) return;
        int adopted = 0;
        foreach (var networkObject in FindVanillaRestoredInstances()) {
            if (networkObject == null) continue;
            GameObject live = networkObject.gameObject;
            // Objects already in active are skipped, so each live object maps to at most one
            // entry.
            if (live == null || active.Exists(delegate(Live x){ return x != null && x.gameObject == live; })) continue;
            string sku;
            if (!IsNativeFurnitureInstance(live.name, out sku) || !entries.ContainsKey(sku)) continue;
            if (CurrentVanillaSkuOwned(sku, ledger.slot) != true) continue;

            Vector3 worldPosition = live.transform.position;
            Quaternion worldRotation = live.transform.rotation;
            var autoParent = live.GetComponent<AutoParentToShip>();
            var parent = StartOfRound.Instance == null ? null : StartOfRound.Instance.elevatorTransform;
            // When ship parenting uses override offsets, the position comes from those offsets
            // relative to the elevator rather than from the transform.
            if (autoParent != null && parent != null && autoParent.overrideOffset) {
                worldPosition = parent.TransformPoint(autoParent.positionOffset);
                worldRotation = parent.rotation * Quaternion.Euler(autoParent.rotationOffset);
            }
            var adoptedEntry = new Entry {
                id = Guid.NewGuid().ToString("N"),
                productId = sku,
                roomPosition = room.transform.InverseTransformPoint(worldPosition),
                roomRotation = Quaternion.Inverse(room.transform.rotation) * worldRotation,
                inStorage = false
            };
            ledger.furniture.Add(adoptedEntry);
            active.Add(new Live { entry = adoptedEntry, gameObject = live });
            adopted++;
            plugin.LogSource.LogWarning("[SaveFix2485] Adopted current-save vanilla furniture " + sku + " as " + adoptedEntry.id + "; existing item was NOT deleted.");
        }
        if (adopted > 0) {
            if (!SaveLedger())
                plugin.LogSource.LogError("[SaveFix2485] Could not persist " + adopted + " adopted objects. Keep the company save backed up before quitting.");
        }
    }

    /// <summary>
    /// The lobby check runs on every call, and the rest at most once every 3 seconds. Nothing else
    /// runs while the local player is climbing a ladder, or before the room and ledger are ready.
    /// The fresh-room cleanup is told whether the ledger is session-only. On a room change the
    /// furniture is restored, and then any tracked product flagged as removed is put into storage.
    /// Finally, untracked clones are swept and changed positions are saved.
    /// </summary>
    public static void Tick()
    {
        if (!hooked) return;
        ObserveLobbyBoundary();
        if (Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 3f;
        var localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (localPlayer != null && localPlayer.isClimbingLadder) return;
        GameObject room;
        if (!Ready(out room) || !EnsureLedger()) return;
        NativeFreshRoomCleanup.Tick(room, ledger != null && ledger.identity != null && ledger.identity.StartsWith("SESSION_", StringComparison.Ordinal) && string.IsNullOrEmpty(filePath), ledger != null ? ledger.slot : null);
        if (room != activeRoom) {
            RestoreForRoom(room);
            // Walks backward because StoreNativeInstance removes the entry from active when it
            // succeeds.
            for (int i = active.Count - 1; i >= 0; i--) {
                var live = active[i];
                if (live == null || live.entry == null || !CozyRoomRuntime.CzState.CzRemovedId(live.entry.productId)) continue;
                StoreNativeInstance(active[i].gameObject);
            }
        }
        RemoveUntrackedVanillaClones();
        if (CaptureCurrentPositions(room)) SaveLedger();
    }

    /// <summary>
    /// Accepts names with either prefix that continue with "cozy_", case-insensitive, and cuts
    /// everything from "(Clone)" onward before trimming. For example, "CozyNativeTest_v1_cozy_rug
    /// (Clone)" yields "cozy_rug". The returned SKU keeps the casing of the name.
    /// </summary>
    private static bool IsNativeFurnitureInstance(string name, out string sku)
    {
        sku = null;
        if (string.IsNullOrEmpty(name)) return false;
        const string bridgePrefix = "CozyNative_";
        const string testPrefix = "CozyNativeTest_v1_";
        string value;
        if (name.StartsWith(bridgePrefix + "cozy_", StringComparison.OrdinalIgnoreCase))
            value = name.Substring(bridgePrefix.Length);
        else if (name.StartsWith(testPrefix + "cozy_", StringComparison.OrdinalIgnoreCase))
            value = name.Substring(testPrefix.Length);
        else return false;
        int clone = value.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
        if (clone >= 0) value = value.Substring(0, clone);
        value = value.Trim();
        if (string.IsNullOrEmpty(value) || !value.StartsWith("cozy_", StringComparison.OrdinalIgnoreCase)) return false;
        // Existing sidecar IDs use the native SKU namespace. A deliberately
        // foreign name with the old prefix can never enter the removal branch.
        sku = value;
        return true;
    }

    /// <summary>
    /// Builds a map from vanilla list index to SKU. The reference match always writes its entry.
    /// The prefab's stamped unlockableID is added only if that index is in range, not already
    /// mapped, and the row's unlockableName exactly equals the registration's.
    /// </summary>
    private static Dictionary<int, string> CurrentNativeUnlockableIds()
    {
        var result = new Dictionary<int, string>();
        if (entries == null || StartOfRound.Instance == null || StartOfRound.Instance.unlockablesList == null ||
            StartOfRound.Instance.unlockablesList.unlockables == null) return result;
        var unlockables = StartOfRound.Instance.unlockablesList.unlockables;
        foreach (var pair in entries) {
            int listIndex = -1;
            for (int i = 0; i < unlockables.Count; i++) {
                if (!ReferenceEquals(unlockables[i], pair.Value)) continue;
                listIndex = i; break;
            }
            if (listIndex >= 0) result[listIndex] = pair.Key;

            // The PlaceableShipObject.unlockableID stamped on this SKU's prefab
            // counts only when the unlockable names match exactly.
            var prefab = GetMember(pair.Value, "prefabObject") as GameObject;
            var placeable = prefab == null ? null : prefab.GetComponentInChildren<PlaceableShipObject>(true);
            int id = placeable == null ? -1 : ReadIntMember(placeable, "unlockableID");
            if (id >= 0 && id < unlockables.Count && !result.ContainsKey(id)) {
                string expectedName = GetMember(unlockables[id], "unlockableName") as string;
                string actualName = GetMember(pair.Value, "unlockableName") as string;
                if (!string.IsNullOrEmpty(expectedName) && string.Equals(expectedName, actualName, StringComparison.Ordinal)) result[id] = pair.Key;
            }
        }
        return result;
    }

    /// <summary>
    /// Tries three sources in order, each only counting when it maps to a registered SKU: the
    /// object's name, the PlaceableShipObject ID in its children, and the root AutoParentToShip ID.
    /// Returns null when none of them match.
    /// </summary>
    private static string NativeSkuFromComponents(GameObject obj, Dictionary<int, string> ids)
    {
        if (obj == null) return null;
        string bridgeSku;
        if (IsNativeFurnitureInstance(obj.name, out bridgeSku) && entries.ContainsKey(bridgeSku)) return bridgeSku;
        var p = obj.GetComponentInChildren<PlaceableShipObject>(true);
        int id = p == null ? -1 : ReadIntMember(p, "unlockableID");
        string sku;
        if (id >= 0 && ids.TryGetValue(id, out sku)) return sku;
        var a = obj.GetComponent<AutoParentToShip>();
        id = a == null ? -1 : ReadIntMember(a, "unlockableID");
        if (id < 0 || !ids.TryGetValue(id, out sku)) return null;
        return sku;
    }

    /// <summary>
    /// On the server, a spawned object is despawned with destroy set to true. Destroy is still
    /// called afterwards, so a failed despawn still removes the local visual.
    /// </summary>
    private static void DestroyOldNativeInstance(GameObject obj, string reason)
    {
        if (obj == null) return;
        var net = obj.GetComponent<NetworkObject>();
        if (net != null && net.IsSpawned && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) {
            try { net.Despawn(true); }
            catch (Exception ex) { if (plugin != null) plugin.LogSource.LogWarning("[FreshNative121] NGO despawn error (local visual cleanup follows): " + ex.Message); }
        }
        if (obj != null) UnityEngine.Object.Destroy(obj);
    }

    /// <summary>
    /// Removes native furniture that no ledger record owns near the room. It acts only while the
    /// ledger has zero records and this instance is the server. It also needs either a session-only
    /// ledger with no company file, or a company flagged as fresh for cleanup. Candidates come from
    /// NetworkObjects and from the roots of PlaceableShipObjects within 75 units of the room, with
    /// duplicates dropped.
    /// </summary>
    private static void RemoveUntrackedVanillaClones()
    {
        // Sweeps untracked native furniture visuals near the room while the
        // company has no furniture records.
        if (Time.unscaledTime < nextUntrackedWarning) return;
        nextUntrackedWarning = Time.unscaledTime + 3f;
        if (ledger == null || entries == null || LedgerCount(ledger) != 0 || activeRoom == null ||
            NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
        bool vanillaFileExists = !string.IsNullOrEmpty(ledger.slot) && System.IO.File.Exists(System.IO.Path.Combine(Application.persistentDataPath, ledger.slot));
        bool sessionOnly = !vanillaFileExists && ledger.identity != null && ledger.identity.StartsWith("SESSION_", StringComparison.Ordinal);
        if (!sessionOnly && !CozyRoom.CozyComputerManager.IsFreshCompanyForCleanup) return;
        var ids = CurrentNativeUnlockableIds();
        var candidates = new List<GameObject>();
        var seen = new HashSet<int>();

        foreach (var candidateNetwork in Resources.FindObjectsOfTypeAll<NetworkObject>()) {
            if (candidateNetwork == null || candidateNetwork.gameObject == null) continue;
            var obj = candidateNetwork.gameObject;
            if (!obj.scene.IsValid() || !obj.activeInHierarchy || obj == activeRoom ||
                Vector3.Distance(obj.transform.position, activeRoom.transform.position) > 75f) continue;
            if (NativeSkuFromComponents(obj, ids) == null) continue;
            if (seen.Add(obj.GetInstanceID())) candidates.Add(obj);
        }

        // Walk upward from each PlaceableShipObject to its NetworkObject or
        // AutoParentToShip root.
        foreach (var placeableNative in Resources.FindObjectsOfTypeAll<PlaceableShipObject>()) {
            if (placeableNative == null || placeableNative.gameObject == null) continue;
            var placeable = placeableNative;
            if (!placeable.gameObject.scene.IsValid() || !placeable.gameObject.activeInHierarchy) continue;
            Transform cursor = placeable.transform.parent;
            // Stops at the first ancestor that has a NetworkObject or AutoParentToShip; reaching
            // the room or the scene top drops the candidate.
            while (cursor != null && cursor.GetComponent<NetworkObject>() == null &&
                   cursor.GetComponent<AutoParentToShip>() == null && cursor != activeRoom.transform) cursor = cursor.parent;
            if (cursor == null || cursor == activeRoom.transform) continue;
            var root = cursor.gameObject;
            if (root == activeRoom || Vector3.Distance(root.transform.position, activeRoom.transform.position) > 75f) continue;
            if (NativeSkuFromComponents(root, ids) == null) continue;
            if (seen.Add(root.GetInstanceID())) candidates.Add(root);
        }

        int removed = 0, skipped = 0;
        foreach (var obj in candidates) {
            if (obj == null) continue;
            string sku = NativeSkuFromComponents(obj, ids);
            if (sku == null || active.Exists(delegate(Live x){ return x != null && x.gameObject == obj; })) { skipped++; continue; }
            // Session-only runs treat every candidate as unowned. Otherwise an unknown answer
            // counts as owned while the company file exists. So a null ownership result with the
            // file present protects the object, and only a definite false removes it.
            bool? owned = sessionOnly ? false : CurrentVanillaSkuOwned(sku, ledger.slot);
            bool vanillaOwned = owned == true || (owned == null && vanillaFileExists);
            if (vanillaOwned) { skipped++; continue; }
            // HashSet.Add returns false for an ID that was already removed, which prevents a
            // second destroy and log for the same object in this session.
            if (!freshRemoved.Add(obj.GetInstanceID())) continue;
            plugin?.LogSource.LogWarning("[FreshNative121] Remove unowned native: " + sku + " root=" + obj.name + " net=" + (obj.GetComponent<NetworkObject>() != null) + " slot=" + ledger.slot);
            DestroyOldNativeInstance(obj, sku);
            removed++;
        }
        if (removed > 0 || candidates.Count > 0)
            plugin?.LogSource.LogWarning("[FreshNative121] fresh scan candidates=" + candidates.Count + " removed=" + removed + " protected=" + skipped + " registeredIds=" + ids.Count);
    }

    /// <summary>
    /// Prefers the registration's unlockableName with "Cozy Native " removed. Otherwise it strips
    /// "cozy_" from the id and turns underscores into spaces, so "cozy_oak_table" becomes "oak
    /// table", and a null id becomes "Furniture".
    /// </summary>
    private static string DisplayName(string id)
    {
        object data;
        if (!string.IsNullOrEmpty(id) && entries != null && entries.TryGetValue(id, out data)) {
            string n = GetMember(data, "unlockableName") as string;
            if (!string.IsNullOrEmpty(n)) return n.Replace("Cozy Native ", "");
        }
        return (id ?? "Furniture").Replace("cozy_", "").Replace('_', ' ');
    }

    /// <summary>
    /// Server-side: moves one tracked object into storage. An untracked object returns false, and
    /// one already stored returns true. A cabinet side holding contents blocks storing and shows a
    /// HUD tip. The pose and stored flag are saved before the object is despawned; if saving fails,
    /// the flag is restored and the object stays.
    /// </summary>
    internal static bool StoreNativeInstance(GameObject obj)
    {
        if (obj == null || ledger == null || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return false;
        var live = active.Find(delegate(Live x) { return x != null && x.gameObject == obj; });
        if (live == null || live.entry == null) return false;
        if (live.entry.inStorage) return true;
        foreach (var ds in obj.GetComponentsInChildren<CozyRoom.CozyCabinetStorageSide>(true)) {
            if (ds.HasContents) {
                CozyRoom.CozyHudTip.Show("수납장 보관 불가", "선반 안의 아이템을 먼저 꺼내주세요.", true, false, "LC_Tip1");
                return false;
            }
        }

        if (activeRoom != null) {
            live.entry.roomPosition = activeRoom.transform.InverseTransformPoint(obj.transform.position);
            live.entry.roomRotation = Quaternion.Inverse(activeRoom.transform.rotation) * obj.transform.rotation;
        }
        live.entry.inStorage = true;
        if (!SaveLedger()) {
            live.entry.inStorage = false;
            plugin.LogSource.LogError("[Storage0322] Could not save X storage state for " + live.entry.id);
            return false;
        }
        active.Remove(live);
        var net = obj.GetComponent<NetworkObject>();
        if (net != null && net.IsSpawned) net.Despawn(true);
        else UnityEngine.Object.Destroy(obj);
        return true;
    }

    /// <summary>
    /// Numbers stored, non-removed entries in ledger order as N1, N2 and so on, using the same
    /// filter and order as RetrieveStored so the numbers match. Returns null when there is no
    /// ledger, and an empty string when nothing is stored.
    /// </summary>
    internal static string StorageListing()
    {
        if (ledger == null || ledger.furniture == null) return null;
        var sb = new System.Text.StringBuilder();
        int n = 0;
        foreach (var i in ledger.furniture) {
            if (i != null && i.inStorage && !CozyRoomRuntime.CzState.CzRemovedId(i.productId)) {
                if (n == 0) sb.Append("\n--- 코지룸 보관함 (개별 가구) ---\n");
                n++;
                sb.Append("N").Append(n).Append("  ")
                  .Append(DisplayName(i.productId)).Append("\n");
            }
        }
        if (n > 0) sb.Append("가구를 꺼내려면 N1, N2 ... 를 입력하세요.\n");
        return sb.ToString();
    }

    /// <summary>
    /// Returns the product IDs of stored entries, using the same filter as StorageListing, in
    /// ledger order.
    /// </summary>
    internal static System.Collections.Generic.List<string> StoredProductIds()
    {
        var result = new System.Collections.Generic.List<string>();
        if (ledger == null || ledger.furniture == null) return result;
        foreach (var item in ledger.furniture) {
            if (item != null && item.inStorage && !CozyRoomRuntime.CzState.CzRemovedId(item.productId)) result.Add(item.productId);
        }
        return result;
    }

    /// <summary>
    /// number is 1-based over stored, non-removed entries in ledger order. For example, in [A
    /// stored, B placed, C stored], 2 selects C, and zero or out-of-range numbers return null.
    /// Other outcomes return a user-facing message string. The entry is marked as placed only after
    /// a successful spawn and save, and a failed save despawns the new object.
    /// </summary>
    internal static string RetrieveStored(int number)
    {
        if (ledger == null || ledger.furniture == null) return null;
        int index = 0; Entry found = null;
        foreach (var item in ledger.furniture) {
            if (item == null || !item.inStorage || CozyRoomRuntime.CzState.CzRemovedId(item.productId)) continue;
            index++; if (index == number) { found = item; break; }
        }
        if (found == null) return null;
        GameObject room;
        if (!Ready(out room) || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
            return "호스트만 코지룸 가구를 꺼낼 수 있습니다.";
        if (!EnsureLedger()) return "가구 저장 정보를 준비 중입니다. 방 입장 후 다시 시도하세요.";
        // Restoring before spawning keeps RestoreForRoom's despawn of active from removing the
        // retrieved object.
        if (activeRoom != room) RestoreForRoom(room);
        var obj = SpawnNetworkFurniture(found, room);
        if (obj == null) return DisplayName(found.productId) + " 꺼내기에 실패했습니다. 가구는 보관함에 그대로 있습니다.";
        found.inStorage = false;
        if (!SaveLedger()) {
            found.inStorage = true;
            var networkObject = obj.GetComponent<NetworkObject>();
            if (networkObject != null && networkObject.IsSpawned) networkObject.Despawn(true);
            else UnityEngine.Object.Destroy(obj);
            return "가구 꺼내기 저장에 실패했습니다. 가구는 보관함에 그대로 있습니다.";
        }
        active.Add(new Live { entry = found, gameObject = obj });
        return DisplayName(found.productId) + " 꺼내기 완료! 코지룸에서 B키로 이동할 수 있습니다.";
    }

    /// <summary>
    /// Copies each spawned, tracked object's room-relative pose into its entry when it has moved by
    /// more than 0.015 units or turned by more than 0.8 degrees. For example, a 0.01 drift is
    /// ignored. Shelf contents are re-exported and replace the entry only when their JSON differs.
    /// Returns whether anything changed; CzKcSave runs first, even when room is null.
    /// </summary>
    private static bool CaptureCurrentPositions(GameObject room)
    {
        CozyRoomRuntime.CzState.CzKcSave();
        bool changed = false;
        if (room == null) return false;
        foreach (var item in active) {
            if (item.gameObject == null || item.entry == null) continue;
            var net = item.gameObject.GetComponent<NetworkObject>();
            if (net == null || !net.IsSpawned) continue;
            Vector3 p = room.transform.InverseTransformPoint(item.gameObject.transform.position);
            Quaternion r = Quaternion.Inverse(room.transform.rotation) * item.gameObject.transform.rotation;
            if (Vector3.Distance(p, item.entry.roomPosition) > 0.015f ||
                Quaternion.Angle(r, item.entry.roomRotation) > 0.8f) {
                item.entry.roomPosition = p;
                item.entry.roomRotation = r;
                changed = true;
            }
            
            var restorer = item.gameObject.GetComponent<CozyRoom.CozyShelfStorageRestore>();
            if (restorer != null && !restorer.completed) continue; // Skip saving state until restore finishes, otherwise we save empty state and wipe items!

            // Objects with no cabinet sides and no saved items are skipped. One with saved items
            // but no sides still exports an empty list and so clears the entry.
            if (item.gameObject.GetComponentInChildren<CozyRoom.CozyCabinetStorageSide>(true) == null &&
                (item.entry.storedItems == null || item.entry.storedItems.Count == 0)) continue;

            var currentStored = new List<CozyRoom.CozyStoredItemRecord>();
            foreach (var side in item.gameObject.GetComponentsInChildren<CozyRoom.CozyCabinetStorageSide>(true)) {
                currentStored.AddRange(side.ExportSavedItems());
            }
            
            // Comparing JSON strings catches changes in order or values without a custom comparer.
            string oldJson = UnityEngine.JsonUtility.ToJson(new SavedItemList { items = item.entry.storedItems });
            string newJson = UnityEngine.JsonUtility.ToJson(new SavedItemList { items = currentStored });
            
            if (newJson != oldJson) {
                item.entry.storedItems = currentStored;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Positions are captured only when the ready room is the one that was restored, so poses are
    /// never measured against another room. SaveLedger runs either way.
    /// </summary>
    public static void Flush()
    {
        if (ledger == null) return;
        GameObject room;
        if (Ready(out room) && EnsureLedger() && room == activeRoom) CaptureCurrentPositions(room);
        SaveLedger();
    }

    private static System.Type ResolveES3()
    {
        return FindType("ES3");
    }

    /// <summary>
    /// Returns the first generic static method with the given name and parameter count whose first
    /// parameter is a string. For Save, the last parameter must also be a string, which selects the
    /// overload that takes a file name.
    /// </summary>
    private static MethodInfo FindES3Generic(System.Type es3, string method, int paramCount)
    {
        if (es3 == null) return null;
        foreach (var candidate in es3.GetMethods(StaticFlags)) {
            if (candidate.Name != method || !candidate.IsGenericMethodDefinition) continue;
            var parameters = candidate.GetParameters();
            if (parameters.Length != paramCount || parameters[0].ParameterType != typeof(string)) continue;
            if (method == "Save" && parameters[paramCount - 1].ParameterType != typeof(string)) continue;
            return candidate;
        }
        return null;
    }

    /// <summary>
    /// Returns 0 when the company file is missing or unreadable; the ledger treats 0 as an unknown
    /// creation time.
    /// </summary>
    private static long VanillaCreatedUtcTicks(string slot)
    {
        try {
            string path = System.IO.Path.Combine(Application.persistentDataPath, slot);
            return System.IO.File.Exists(path) ? System.IO.File.GetCreationTimeUtc(path).Ticks : 0L;
        }
        catch (Exception ex) {
            if (plugin != null) plugin.LogSource.LogWarning("[SaveFix2499] Could not read vanilla file creation time: " + ex.Message);
            return 0L;
        }
    }

    /// <summary>
    /// The shadow copy is stored under persistentDataPath in CozyRoomNativeFurnitureBackup, named
    /// slot_identity.json with invalid filename characters replaced.
    /// </summary>
    private static string ShadowLedgerPath(string slot, string identity)
    {
        string name = MakeSafe(slot) + "_" + MakeSafe(identity) + ".json";
        return System.IO.Path.Combine(Application.persistentDataPath, "CozyRoomNativeFurnitureBackup", name);
    }

    /// <summary>
    /// Searches the config and shadow roots for JSON and recovery ledgers of this slot with a
    /// different identity. A candidate is accepted only if it is not retired and its recorded
    /// company-file creation time lies within 20000000 ticks, that is 2 seconds, of currentBirth.
    /// The best candidate by IsBetterLedger wins, and its path is returned through selectedPath.
    /// </summary>
    private static Ledger RecoverSameCompanyBirth(
        string slot, string identity, long currentBirth, string configRoot, string shadowRoot, out string selectedPath)
    {
        // Never recover furniture from the retired GUID of a reset company.
        selectedPath = null;
        if (currentBirth == 0L || identity == resetBlockedIdentity) return null;
        Ledger best = null;
        string prefix = MakeSafe(slot) + "_";
        string[] directories = { configRoot, shadowRoot };
        foreach (string directory in directories) {
            if (!System.IO.Directory.Exists(directory)) continue;
            try {
                var files = new List<string>(System.IO.Directory.GetFiles(directory, prefix + "*.json"));
                files.AddRange(System.IO.Directory.GetFiles(directory, prefix + "*.json.recovery"));
                files.AddRange(System.IO.Directory.GetFiles(directory, prefix + "*.json.recovery.good"));
                foreach (string path in files) {
                    Ledger candidate = path.Contains(".recovery")
                        ? ReadRecoveryLedger(path, slot, null)
                        : ReadLedgerWithoutIdentity(path, slot);
                    if (candidate == null || candidate.identity == identity || CozyRoom.CozyComputerManager.IsRetiredCompanySaveId(slot, candidate.identity) || candidate.vanillaCreatedUtcTicks == 0L ||
                        Math.Abs(candidate.vanillaCreatedUtcTicks - currentBirth) > 20000000L ||
                        !IsBetterLedger(candidate, best)) continue;
                    best = candidate;
                    selectedPath = path;
                }
            }
            catch (Exception ex) {
                if (plugin != null) plugin.LogSource.LogWarning("[SaveFix2499] Shadow scan unavailable: " + ex.Message);
            }
        }
        return best;
    }

    /// <summary>
    /// Checks only the slot and a non-null furniture list; the identity is left to the caller. Any
    /// read or parse error returns null.
    /// </summary>
    private static Ledger ReadLedgerWithoutIdentity(string path, string slot)
    {
        try {
            var value = UnityEngine.JsonUtility.FromJson<Ledger>(System.IO.File.ReadAllText(path));
            return value != null && value.slot == slot && value.furniture != null ? value : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Persistent ledgers only. A shadow copy that already has more records is left untouched
    /// unless a certified repair is active. The write goes to a temp file, the old copy is saved as
    /// .bak, and .good is refreshed for non-empty ledgers. Failures are only logged.
    /// </summary>
    private static void MirrorLedgerToVanillaDirectory()
    {
        if (ledger == null || string.IsNullOrEmpty(filePath)) return;
        try {
            string path = ShadowLedgerPath(ledger.slot, ledger.identity);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            var shadow = ReadLocalLedger(path, ledger.slot, ledger.identity);
            if (!certifiedResetRepairActive && shadow != null && LedgerCount(shadow) > LedgerCount(ledger)) {
                if (plugin != null) plugin.LogSource.LogWarning("[SaveFix2499] Preserved richer shadow furniture ledger: " + path);
                return;
            }
            string temp = path + ".tmp";
            System.IO.File.WriteAllText(temp, UnityEngine.JsonUtility.ToJson(ledger, true));
            if (System.IO.File.Exists(path)) System.IO.File.Copy(path, path + ".bak", true);
            System.IO.File.Copy(temp, path, true);
            System.IO.File.Delete(temp);
            if (LedgerCount(ledger) > 0) System.IO.File.Copy(path, path + ".good", true);
        }
        catch (Exception ex) {
            if (plugin != null) plugin.LogSource.LogError("[SaveFix2499] Shadow backup failed (primary ledger retained): " + ex);
        }
    }


    /// <summary>
    /// Uses the same field order as the recovery journal, Base64-encoded behind a text prefix so it
    /// can be stored as an ES3 string. DeserializeVanillaLedger must read the fields in exactly
    /// this order.
    /// </summary>
    private static string SerializeVanillaLedger(Ledger source)
    {
        // The leaveOpen flag keeps the stream usable after the writer is disposed, so ToArray
        // still works inside the using block.
        using (var stream = new System.IO.MemoryStream()) using (var writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8, true)) {
            writer.Write(RecoveryMagic);
            writer.Write(source.slot ?? "");
            writer.Write(source.identity ?? "");
            writer.Write(source.revision);
            writer.Write(source.vanillaCreatedUtcTicks);
            // Each entry and each stored record is preceded by a presence flag, so null list items
            // round-trip as null.
            writer.Write(source.furniture == null ? 0 : source.furniture.Count);
            if (source.furniture != null) foreach (var item in source.furniture) {
                writer.Write(item != null);
                if (item == null) continue;
                writer.Write(item.id ?? ""); writer.Write(item.productId ?? "");
                WriteVector(writer, item.roomPosition); WriteRotation(writer, item.roomRotation);
                writer.Write(item.inStorage);
                writer.Write(item.storedItems == null ? 0 : item.storedItems.Count);
                if (item.storedItems != null) foreach (var record in item.storedItems) {
                    writer.Write(record != null);
                    if (record == null) continue;
                    writer.Write(record.side ?? ""); writer.Write(record.itemIndex); writer.Write(record.scrapValue);
                    WriteVector(writer, record.localPosition); WriteRotation(writer, record.localRotation);
                }
            }
            return VanillaBinaryPrefix + Convert.ToBase64String(stream.ToArray());
        }
    }

    /// <summary>
    /// Callers strip nothing: the prefix is removed here, so the value must start with
    /// VanillaBinaryPrefix. Counts outside 0 to 10000, or bytes left over at the end, return null
    /// rather than a partial ledger.
    /// </summary>
    private static Ledger DeserializeVanillaLedger(string encoded)
    {
        byte[] bytes = Convert.FromBase64String(encoded.Substring(VanillaBinaryPrefix.Length));
        using (var stream = new System.IO.MemoryStream(bytes, false)) using (var reader = new System.IO.BinaryReader(stream, System.Text.Encoding.UTF8)) {
            if (reader.ReadInt32() != RecoveryMagic) return null;
            var value = new Ledger { slot = reader.ReadString(), identity = reader.ReadString(), revision = reader.ReadInt64(), vanillaCreatedUtcTicks = reader.ReadInt64() };
            int count = reader.ReadInt32();
            if (count < 0 || count > 10000) return null;
            value.furniture = new List<Entry>(count);
            for (int i = 0; i < count; i++) {
                if (!reader.ReadBoolean()) { value.furniture.Add(null); continue; }
                var entry = new Entry { id = reader.ReadString(), productId = reader.ReadString(), roomPosition = ReadVector(reader), roomRotation = ReadRotation(reader), inStorage = reader.ReadBoolean() };
                int storedCount = reader.ReadInt32();
                if (storedCount < 0 || storedCount > 10000) return null;
                entry.storedItems = new List<CozyRoom.CozyStoredItemRecord>(storedCount);
                for (int j = 0; j < storedCount; j++) {
                    if (!reader.ReadBoolean()) { entry.storedItems.Add(null); continue; }
                    var record = new CozyRoom.CozyStoredItemRecord { side = reader.ReadString(), itemIndex = reader.ReadInt32(), scrapValue = reader.ReadInt32(), localPosition = ReadVector(reader), localRotation = ReadRotation(reader) };
                    entry.storedItems.Add(record);
                }
                value.furniture.Add(entry);
            }
            return stream.Position == stream.Length ? value : null;
        }
    }

    /// <summary>
    /// Loads the ledger string from the company ES3 file and parses it as binary or JSON depending
    /// on its prefix. The result is returned only if its slot matches, its identity is not the
    /// blocked one, and its identity equals the requested identity. A missing file, a missing key
    /// or an exception all return null.
    /// </summary>
    private static Ledger ReadVanillaES3(string slot, string identity)
    {
        string path = System.IO.Path.Combine(Application.persistentDataPath, slot);
        if (!System.IO.File.Exists(path)) return null;
        try {
            var es3 = ResolveES3();
            var keyExists = es3?.GetMethod("KeyExists", StaticFlags, null, new[] { typeof(string), typeof(string) }, null);
            var load = FindES3Generic(es3, "Load", 2);
            if (keyExists == null || load == null || !(bool)keyExists.Invoke(null, new object[] { VanillaEs3LedgerKey, slot })) return null;
            string value = load.MakeGenericMethod(typeof(string)).Invoke(null, new object[] { VanillaEs3LedgerKey, slot }) as string;
            var ledger = value != null && value.StartsWith(VanillaBinaryPrefix, StringComparison.Ordinal)
                ? DeserializeVanillaLedger(value)
                : UnityEngine.JsonUtility.FromJson<Ledger>(value);
            if (ledger == null || ledger.slot != slot || ledger.furniture == null) return null;
            // Do not let the fenced old GUID come back from its own vanilla ES3.
            if (!string.IsNullOrEmpty(resetBlockedIdentity) && ledger.identity == resetBlockedIdentity) return null;
            if (!string.Equals(ledger.identity, identity, StringComparison.Ordinal)) {
                if (plugin != null) plugin.LogSource.LogWarning("[ResetRepair138] Ignoring unrelated ES3 GUID " + ledger.identity + " for current company " + identity);
                return null;
            }
            return ledger;
        }
        catch (Exception ex) {
            if (plugin != null) plugin.LogSource.LogWarning("[NativeMall0319] ES3 load unavailable; safe sidecar fallback: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Writes the ledger as a prefixed binary string into the existing company ES3 file, then reads
    /// it back. A different record count or revision raises an exception, which turns into a false
    /// return.
    /// </summary>
    private static bool WriteVanillaES3()
    {
        if (ledger == null || string.IsNullOrEmpty(filePath)) return false;
        if (!System.IO.File.Exists(System.IO.Path.Combine(Application.persistentDataPath, ledger.slot))) return false;
        try {
            var save = FindES3Generic(ResolveES3(), "Save", 3);
            if (save == null) throw new MissingMethodException("ES3.Save<T>(key,value,file)");
            save.MakeGenericMethod(typeof(string)).Invoke(null, new object[] { VanillaEs3LedgerKey, SerializeVanillaLedger(ledger), ledger.slot });
            var verify = ReadVanillaES3(ledger.slot, ledger.identity);
            if (verify == null || LedgerCount(verify) != LedgerCount(ledger) || verify.revision != ledger.revision)
                throw new InvalidOperationException("Vanilla ES3 furniture read-back mismatch; expectedCount=" + LedgerCount(ledger) + " actualCount=" + LedgerCount(verify) + " expectedRev=" + ledger.revision + " actualRev=" + (verify == null ? -1 : verify.revision) + " slot=" + ledger.slot);
            return true;
        }
        catch (Exception ex) {
            if (plugin != null) plugin.LogSource.LogError("[VanillaSave031] Cannot write company ES3 file; purchase not durable: " + ex);
            return false;
        }
    }

    /// <summary>
    /// Resolves which ledger belongs to the current slot and company, switching it when either
    /// changes. No vanilla ID gives a session ledger, and a retired ID gives a fresh session
    /// ledger. Otherwise every known disk copy is compared and the richest is loaded, session
    /// purchases are merged in, and a reset repair is applied. Returns false when the slot or state
    /// is missing, or when saving merged session purchases fails.
    /// </summary>
    private static bool EnsureLedger()
    {
        var manager = FindType("CozyRoom.CozyComputerManager");
        if (manager == null) return false;
        // EnsureSlot is invoked first so that activeSlot and state below are populated.
        var ensure = manager.GetMethod("EnsureSlot", StaticFlags);
        if (ensure != null) ensure.Invoke(null, null);
        var slotField = manager.GetField("activeSlot", StaticFlags);
        var stateField = manager.GetField("state", StaticFlags);
        string slot = slotField != null ? slotField.GetValue(null) as string : null;
        object state = stateField != null ? stateField.GetValue(null) : null;
        string vanillaId = state != null ? GetMember(state, "vanillaSaveId") as string : null;
        if (string.IsNullOrEmpty(slot) || state == null) return false;
        // A new StartOfRound instance means a new session. Tracked furniture is despawned while
        // the references still exist, and a session-only ledger is dropped, while a persistent one
        // is kept.
        if (sessionRound != StartOfRound.Instance) {
            sessionRound = StartOfRound.Instance;
            freshRemoved.Clear();
            sessionIdentity = Guid.NewGuid().ToString("N");
            int removed = DespawnTrackedFurniture("StartOfRound changed");
            activeRoom = null;
            if (filePath == null) { ledger = null; slotKey = null; }
            plugin?.LogSource.LogWarning("[VanillaLifecycle0326] Session changed; removed " + removed + " old live CozyRoom furniture objects before losing references.");
        }
        if (string.IsNullOrEmpty(vanillaId)) {
            string sessionName = "SESSION_" + sessionIdentity;
            string sessionKey = slot + "::" + sessionName;
            if (sessionKey == slotKey && ledger != null) return true;
            bool vanillaFileExists = System.IO.File.Exists(
                System.IO.Path.Combine(Application.persistentDataPath, slot));
            // If the previous company's file is gone, its furniture is cleared; otherwise the
            // previous persistent ledger is saved before the switch.
            if (ledger != null && filePath != null && !vanillaFileExists) {
                int removed = DespawnTrackedFurniture("old vanilla save file removed");
                plugin?.LogSource.LogWarning("[Vanilla117] Old company file missing; cleared " + removed + " old furniture objects before new session.");
            }
            else if (ledger != null && filePath != null) SaveLedger();
            slotKey = sessionKey; filePath = null;
            ledger = new Ledger { slot = slot, identity = sessionName };
            activeRoom = null;
            // A new session ledger starts empty, so the unlock and storage flags on the
            // registrations are reset to match.
            ResetNativeUnlockableFlags();
            plugin.LogSource.LogWarning("[NativeMall] New save has no vanilla identity yet: using session-only native furniture ledger for " + slot + ". Native positions become durable after vanilla save ID is assigned.");
            return true;
        }
        if (vanillaId == resetBlockedIdentity) { // retired company cannot be resurrected
            string sessionName = "SESSION_" + sessionIdentity;
            if (ledger == null || ledger.identity != sessionName) {
                ledger = new Ledger { slot = slot, identity = sessionName };
                slotKey = slot + "::" + sessionName;
                filePath = null; activeRoom = null;
            }
            return true;
        }

        string key = slot + "::" + vanillaId;
        if (key == slotKey && ledger != null) return true;

        // A persistent ledger for a different company is still loaded here, so its live furniture
        // is despawned before the new company's ledger replaces it.
        if (ledger != null && !string.IsNullOrEmpty(ledger.identity) &&
            !ledger.identity.StartsWith("SESSION_", StringComparison.Ordinal) &&
            !string.Equals(ledger.identity, vanillaId, StringComparison.Ordinal)) {
            int removed = DespawnTrackedFurniture("vanilla company identity changed");
            activeRoom = null;
            plugin?.LogSource.LogWarning("[Vanilla117] Company identity switched while game running: old=" + ledger.identity + " new=" + vanillaId + " clearedOldInstances=" + removed);
        }

        // Carry a session-only ledger of this slot into the company save once
        // the vanilla identity is assigned.
        Ledger pendingSessionLedger = (ledger != null && filePath == null && ledger.slot == slot) ? ledger : null;
        if (ledger != null && filePath != null) {
            if (ledger.slot == slot && ledger.identity == vanillaId) SaveLedger();
        }

        string dir = System.IO.Path.Combine(CozyRoomRuntime.CzState.CzMall_cd_root(), "Purchases");
        System.IO.Directory.CreateDirectory(dir);
        string file = System.IO.Path.Combine(
            dir, MakeSafe(slot) + "_" + MakeSafe(vanillaId) + ".json");
        var vanilla = ReadVanillaES3(slot, vanillaId);
        string source = vanilla != null ? "vanilla ES3" : "none";
        string shadowPath = ShadowLedgerPath(slot, vanillaId);
        // Starts from the ES3 copy and takes any JSON, recovery or shadow copy with more records,
        // or with the same count and a higher revision. For example, ES3 with 4 records at
        // revision 10 loses to a .bak with 5 at revision 7. A .good with 5 at revision 9 then
        // beats that .bak.
        foreach (string candidatePath in new[] {
            file, file + ".bak", file + ".good", file + ".tmp",
            file + ".recovery", file + ".recovery.bak", file + ".recovery.good",
            shadowPath, shadowPath + ".bak", shadowPath + ".good" })
        {
            Ledger local = candidatePath.EndsWith(".recovery", StringComparison.Ordinal) ||
                candidatePath.EndsWith(".recovery.bak", StringComparison.Ordinal) ||
                candidatePath.EndsWith(".recovery.good", StringComparison.Ordinal)
                ? ReadRecoveryLedger(candidatePath, slot, vanillaId)
                : ReadLocalLedger(candidatePath, slot, vanillaId);
            if (local != null && (vanilla == null || LedgerCount(local) > LedgerCount(vanilla) ||
                (LedgerCount(local) == LedgerCount(vanilla) && local.revision > vanilla.revision))) {
                vanilla = local;
                source = candidatePath;
            }
        }

        if (vanilla != null) {
            if (source != file && source != "vanilla ES3" && LedgerCount(vanilla) > 0)
                plugin.LogSource.LogWarning("[SaveFix2498] RECOVERED furniture from prior same-company ledger copy: " + source);
        }
        if (vanilla == null) {
            vanilla = new Ledger { slot = slot, identity = vanillaId };
        }
        if (vanilla.furniture == null) vanilla.furniture = new List<Entry>();

        // Session entries are added only if no entry with the same id exists, so saving twice does
        // not duplicate them.
        if (pendingSessionLedger != null && pendingSessionLedger.furniture != null)
            foreach (var item in pendingSessionLedger.furniture)
                if (item != null && !vanilla.furniture.Exists(delegate(Entry x) { return x != null && x.id == item.id; }))
                    vanilla.furniture.Add(item);
        bool certifiedResetRepair = ApplyCertifiedResetRepair(vanilla, slot, vanillaId, dir);

        ledger = vanilla;
        slotKey = key; filePath = file;
        // When session purchases were merged, failing to save them fails the whole call. Otherwise
        // a repaired ledger, or one recovered from a non-ES3 copy with records, is written back
        // into the company save.
        if (pendingSessionLedger != null) {
            if (!SaveLedger()) return false;
        }
        else {
            activeRoom = null;
            if (certifiedResetRepair || (!string.Equals(source, "vanilla ES3", StringComparison.Ordinal) && LedgerCount(ledger) > 0)) {
                if (!SaveLedger()) plugin.LogSource.LogWarning("[VanillaSave031] Legacy furniture recovered in memory, but writing it into the current company ES3 failed.");
                else plugin.LogSource.LogWarning("[VanillaSave031] Migrated legacy furniture to CURRENT vanilla ES3 save " + slot + " records=" + LedgerCount(ledger));
            }
        }
        return true;
    }

    private static int LedgerCount(Ledger value)
    {
        return value != null && value.furniture != null ? value.furniture.Count : 0;
    }

    private static int StoredCount(Ledger value)
    {
        if (value == null || value.furniture == null) return 0;
        int count = 0;
        foreach (var item in value.furniture) if (item != null && item.inStorage) count++;
        return count;
    }

    /// <summary>
    /// More records win, and equal counts are decided by the higher revision. For example, (5
    /// records, revision 3) beats (4 records, revision 9), and a null candidate never wins.
    /// </summary>
    private static bool IsBetterLedger(Ledger candidate, Ledger current)
    {
        if (candidate == null) return false;
        if (current == null) return true;
        int a = LedgerCount(candidate), b = LedgerCount(current);
        return a > b || (a == b && candidate.revision > current.revision);
    }

    private static void WriteVector(System.IO.BinaryWriter w, Vector3 v)
    {
        w.Write(v.x); w.Write(v.y); w.Write(v.z);
    }

    private static Vector3 ReadVector(System.IO.BinaryReader r)
    {
        return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }

    private static void WriteRotation(System.IO.BinaryWriter w, Quaternion q)
    {
        w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w);
    }

    private static Quaternion ReadRotation(System.IO.BinaryReader r)
    {
        return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }

    /// <summary>
    /// Reads a binary journal. A null identity accepts any identity, which lets the same-company
    /// scan read other companies' journals. FileShare.ReadWrite allows reading while another handle
    /// has the file open. A bad magic value, a slot or identity mismatch, counts outside 0 to
    /// 10000, or trailing bytes all return null.
    /// </summary>
    private static Ledger ReadRecoveryLedger(string path, string slot, string identity)
    {
        if (!System.IO.File.Exists(path)) return null;
        try {
            using (var stream = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            using (var reader = new System.IO.BinaryReader(stream, System.Text.Encoding.UTF8)) {
                if (reader.ReadInt32() != RecoveryMagic) return null;
                var value = new Ledger();
                value.slot = reader.ReadString();
                value.identity = reader.ReadString();
                if (value.slot != slot || (identity != null && value.identity != identity)) return null;
                value.revision = reader.ReadInt64();
                value.vanillaCreatedUtcTicks = reader.ReadInt64();
                int count = reader.ReadInt32();
                if (count < 0 || count > 10000) return null;
                value.furniture = new List<Entry>(count);
                for (int i = 0; i < count; i++) {
                    bool present = reader.ReadBoolean();
                    if (!present) { value.furniture.Add(null); continue; }
                    var entry = new Entry();
                    entry.id = reader.ReadString();
                    entry.productId = reader.ReadString();
                    entry.roomPosition = ReadVector(reader);
                    entry.roomRotation = ReadRotation(reader);
                    entry.inStorage = reader.ReadBoolean();
                    int storedCount = reader.ReadInt32();
                    if (storedCount < 0 || storedCount > 10000) return null;
                    entry.storedItems = new List<CozyRoom.CozyStoredItemRecord>(storedCount);
                    for (int s = 0; s < storedCount; s++) {
                        bool storedPresent = reader.ReadBoolean();
                        if (!storedPresent) { entry.storedItems.Add(null); continue; }
                        var stored = new CozyRoom.CozyStoredItemRecord();
                        stored.side = reader.ReadString();
                        stored.itemIndex = reader.ReadInt32();
                        stored.scrapValue = reader.ReadInt32();
                        stored.localPosition = ReadVector(reader);
                        stored.localRotation = ReadRotation(reader);
                        entry.storedItems.Add(stored);
                    }
                    value.furniture.Add(entry);
                }
                if (stream.Position != stream.Length) return null;
                return value;
            }
        }
        catch (Exception ex) {
            if (plugin != null) plugin.LogSource.LogWarning("[CozyRecover106] Invalid or incomplete recovery journal " + System.IO.Path.GetFileName(path) + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Writes the binary journal and verifies it byte for byte and by parsing. It throws an
    /// IOException on any mismatch, or when the existing journal or its .good copy holds more
    /// records and no certified repair is active. SaveLedger relies on these exceptions to abort
    /// the save.
    /// </summary>
    private static void WriteRecoveryJournal()
    {
        string binary = filePath + ".recovery";
        Ledger target = ReadRecoveryLedger(binary, ledger.slot, ledger.identity);
        Ledger good = ReadRecoveryLedger(binary + ".good", ledger.slot, ledger.identity);
        // Never accept fewer records into an existing journal, except during a certified repair.
        if (!certifiedResetRepairActive && ((target != null && LedgerCount(target) > LedgerCount(ledger)) ||
            (good != null && LedgerCount(good) > LedgerCount(ledger))))
            throw new System.IO.IOException("Blocked smaller recovery journal overwrite");

        byte[] bytes;
        using (var stream = new System.IO.MemoryStream())
        using (var writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8, true)) {
            writer.Write(RecoveryMagic);
            writer.Write(ledger.slot ?? "");
            writer.Write(ledger.identity ?? "");
            writer.Write(ledger.revision);
            writer.Write(ledger.vanillaCreatedUtcTicks);
            writer.Write(ledger.furniture == null ? 0 : ledger.furniture.Count);
            if (ledger.furniture != null) {
                foreach (var item in ledger.furniture) {
                    writer.Write(item != null);
                    if (item == null) continue;
                    writer.Write(item.id ?? "");
                    writer.Write(item.productId ?? "");
                    WriteVector(writer, item.roomPosition);
                    WriteRotation(writer, item.roomRotation);
                    writer.Write(item.inStorage);
                    writer.Write(item.storedItems == null ? 0 : item.storedItems.Count);
                    if (item.storedItems != null) {
                        foreach (var stored in item.storedItems) {
                            writer.Write(stored != null);
                            if (stored == null) continue;
                            writer.Write(stored.side ?? "");
                            writer.Write(stored.itemIndex);
                            writer.Write(stored.scrapValue);
                            WriteVector(writer, stored.localPosition);
                            WriteRotation(writer, stored.localRotation);
                        }
                    }
                }
            }
            bytes = stream.ToArray();
        }

        string temp = binary + ".tmp";
        System.IO.File.WriteAllBytes(temp, bytes);
        if (System.IO.File.Exists(binary)) {
            // Replace keeps the old journal as .bak. If Replace throws, the fallback copies the
            // file over and creates .bak only when none exists yet.
            try { System.IO.File.Replace(temp, binary, binary + ".bak"); }
            catch {
                if (!System.IO.File.Exists(binary + ".bak")) System.IO.File.Copy(binary, binary + ".bak", false);
                System.IO.File.Copy(temp, binary, true);
                System.IO.File.Delete(temp);
            }
        }
        else {
            System.IO.File.Move(temp, binary);
        }
        byte[] readBack = System.IO.File.ReadAllBytes(binary);
        if (readBack.Length != bytes.Length) throw new System.IO.IOException("Binary recovery length mismatch");
        for (int i = 0; i < bytes.Length; i++) if (bytes[i] != readBack[i]) throw new System.IO.IOException("Binary recovery bytes mismatch");
        var verified = ReadRecoveryLedger(binary, ledger.slot, ledger.identity);
        if (verified == null || verified.revision != ledger.revision || LedgerCount(verified) != LedgerCount(ledger))
            throw new System.IO.IOException("Binary recovery parse mismatch");
        // The .good copy is refreshed only for a non-empty ledger or a certified repair, so an
        // empty write never replaces the last known good journal unless a repair emptied it.
        if (LedgerCount(verified) > 0 || certifiedResetRepairActive) System.IO.File.Copy(binary, binary + ".good", true);
    }

    /// <summary>
    /// Requires the slot and identity to match exactly; a null furniture list is turned into an
    /// empty one so that callers can count it.
    /// </summary>
    private static Ledger ReadLocalLedger(string path, string slot, string identity)
    {
        if (!System.IO.File.Exists(path)) return null;
        try {
            var value = UnityEngine.JsonUtility.FromJson<Ledger>(System.IO.File.ReadAllText(path));
            if (value == null || value.slot != slot || value.identity != identity) return null;
            if (value.furniture == null) value.furniture = new List<Entry>();
            return value;
        }
        catch (Exception ex) {
            if (plugin != null) plugin.LogSource.LogWarning("[SaveFix2498] Ignored invalid ledger copy " + path + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Despawns or destroys every tracked object, then empties active; reason is only used for the
    /// log line.
    /// </summary>
    private static int DespawnTrackedFurniture(string reason)
    {
        int removed = 0;
        foreach (var item in active) {
            if (item == null || item.gameObject == null) continue;
            // Reuse the common visual-removal path.
            DestroyOldNativeInstance(item.gameObject, reason);
            removed++;
        }
        active.Clear();
        if (removed > 0 && plugin != null) plugin.LogSource.LogWarning("[VanillaLifecycle0326] " + reason + ": removed " + removed + " tracked item(s).");
        return removed;
    }

    /// <summary>
    /// Clears hasBeenUnlockedByPlayer and inStorage by reflection on every registration object,
    /// wherever those members exist as bools.
    /// </summary>
    private static void ResetNativeUnlockableFlags()
    {
        if (entries == null) return;
        foreach (var e in entries.Values) {
            if (e == null) continue;
            SetBoolMember(e, "hasBeenUnlockedByPlayer", false);
            SetBoolMember(e, "inStorage", false);
        }
    }

    /// <summary>
    /// Sets a bool field, or failing that a writable bool property, and silently does nothing when
    /// neither exists.
    /// </summary>
    private static void SetBoolMember(object obj, string member, bool value)
    {
        if (obj == null) return;
        var f = obj.GetType().GetField(member, InstanceFlags);
        if (f != null && f.FieldType == typeof(bool)) { f.SetValue(obj, value); return; }
        var p = obj.GetType().GetProperty(member, InstanceFlags);
        if (p != null && p.CanWrite && p.PropertyType == typeof(bool)) p.SetValue(obj, value, null);
    }

    /// <summary>
    /// Takes the slot from the ledger, or from VanillaSlotName when there is no ledger, and deletes
    /// the ledger key only if that company file exists. Errors are logged and not thrown.
    /// </summary>
    private static void RemoveCompanyES3FurnitureKey()
    {
        // Remove only this mod's extension key from the company save.
        try {
            string slot = ledger != null && !string.IsNullOrEmpty(ledger.slot) ? ledger.slot : CozyRoom.CozyComputerManager.VanillaSlotName;
            if (string.IsNullOrEmpty(slot) || !System.IO.File.Exists(System.IO.Path.Combine(Application.persistentDataPath, slot))) return;
            var es3 = ResolveES3();
            var delete = es3?.GetMethod("DeleteKey", StaticFlags, null, new[] { typeof(string), typeof(string) }, null);
            if (delete == null) throw new MissingMethodException("ES3.DeleteKey(key,slot)");
            delete.Invoke(null, new object[] { VanillaEs3LedgerKey, slot });
            if (plugin != null) plugin.LogSource.LogWarning("[VanillaSave031] Cleared CozyRoom furniture extension from FIRED company " + slot);
        }
        catch (Exception ex) {
            if (plugin != null) plugin.LogSource.LogError("[VanillaSave031] Could not clear fired company ES3 extension: " + ex);
        }
    }

    /// <summary>
    /// Called when the company is reset. The old persistent identity is recorded as blocked, and
    /// the ES3 key is removed while the ledger still names the slot. Tracked furniture is then
    /// despawned, unlock flags are reset, and the state is cleared. A new session GUID means the
    /// next EnsureLedger builds a fresh session ledger.
    /// </summary>
    internal static void ResetForNewGame()
    {
        CozyRoomRuntime.CzState.CzKcDelete();
        if (ledger != null && !string.IsNullOrEmpty(ledger.identity) && !ledger.identity.StartsWith("SESSION_", StringComparison.Ordinal))
            resetBlockedIdentity = ledger.identity;
        RemoveCompanyES3FurnitureKey();
        DespawnTrackedFurniture("Vanilla fired/reset company");
        ResetNativeUnlockableFlags();
        activeRoom = null;
        ledger = null;
        slotKey = null;
        filePath = null;
        sessionIdentity = Guid.NewGuid().ToString("N");
        NativeFreshRoomCleanup.MarkFiredReset();
        plugin?.LogSource.LogWarning("[NativeMall0322] New-company reset: cleared active Bridge furniture; previous GUID ledger not imported.");
    }

    /// <summary>
    /// Applies a reset repair marker: a JSON file named after this slot and identity that lists
    /// furniture IDs inherited from the previous company. The marker must list exactly 22 distinct
    /// IDs, all present in the old company's ledger, and must point to a backup folder containing
    /// vanilla.bak. If every check passes, matching rows are removed and the repair flag stays set
    /// only when at least one row was dropped. For example, 3 matches out of 22 remove 3 and return
    /// true.
    /// </summary>
    private static bool ApplyCertifiedResetRepair(Ledger current, string slot, string identity, string root)
    {
        certifiedResetRepairActive = false;
        string marker = System.IO.Path.Combine(root,
            "ResetRepair138_" + MakeSafe(slot) + "_" + MakeSafe(identity) + ".json");
        if (!System.IO.File.Exists(marker) || current == null || current.furniture == null) return false;
        try {
            var repair = UnityEngine.JsonUtility.FromJson<ResetRepairMarker>(System.IO.File.ReadAllText(marker));
            if (repair == null || repair.slot != slot || repair.identity != identity
                || repair.oldIdentity == identity || string.IsNullOrEmpty(repair.oldIdentity)
                || repair.removeIds == null || repair.removeIds.Length != 22
                || string.IsNullOrEmpty(repair.backupPath)
                || !System.IO.File.Exists(System.IO.Path.Combine(repair.backupPath, "vanilla.bak")))
                throw new System.IO.InvalidDataException("Repair marker/backup failed validation");
            // Every ID to remove must belong to the old company's ledger.
            var oldLedger = ReadLedgerWithoutIdentity(System.IO.Path.Combine(root,
                MakeSafe(slot) + "_" + MakeSafe(repair.oldIdentity) + ".json"), slot);
            if (oldLedger == null || oldLedger.identity != repair.oldIdentity || oldLedger.furniture == null)
                throw new System.IO.InvalidDataException("Old ledger not available");
            var oldIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in oldLedger.furniture) if (item != null && !string.IsNullOrEmpty(item.id)) oldIds.Add(item.id);
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (string id in repair.removeIds) {
                if (string.IsNullOrEmpty(id) || !oldIds.Contains(id) || !ids.Add(id))
                    throw new System.IO.InvalidDataException("Unproven or duplicate retired furniture id");
            }
            certifiedResetRepairActive = true;
            int removed = current.furniture.RemoveAll(delegate(Entry row) {
                return row != null && row.id != null && ids.Contains(row.id);
            });
            certifiedResetRepairActive = removed > 0;
            if (plugin != null) plugin.LogSource.LogWarning("[ResetRepair138] Validated reset; dropped "
                + removed + " inherited furniture records, retained " + current.furniture.Count
                + " new purchases for " + identity);
            return removed > 0;
        }
        catch (Exception ex) {
            certifiedResetRepairActive = false;
            if (plugin != null) plugin.LogSource.LogError("[ResetRepair138] BLOCKED: " + ex);
            return false;
        }
    }

    /// <summary>
    /// Returns true without writing while the vanilla save is closed. A session-only ledger returns
    /// true only for a SESSION_ identity. A persistent ledger is refused if any disk copy holds
    /// more records and no certified repair is active. Otherwise the journal is written first,
    /// since its failure aborts the save, followed by the JSON copies and ES3, whose failures are
    /// only logged.
    /// </summary>
    private static bool SaveLedger()
    {
        if (!CozyRoomRuntime.CzState.czVanillaSaveOpen) return true;
        if (ledger == null) return false;
        if (string.IsNullOrEmpty(filePath)) {
            if (plugin != null) plugin.LogSource.LogWarning("[SaveFix2498] Furniture purchase is session-only until vanilla save identity exists; count=" + LedgerCount(ledger));
            // Do not truncate an existing company ledger merely because the
            // current native room context is still in-session.
            return ledger.identity != null && ledger.identity.StartsWith("SESSION_", StringComparison.Ordinal);
        }
        long attemptedRevision = ledger.revision;
        try {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filePath));
            var currentVanilla = ReadVanillaES3(ledger.slot, ledger.identity);
            if (!certifiedResetRepairActive && currentVanilla != null && LedgerCount(currentVanilla) > LedgerCount(ledger)) {
                if (plugin != null) plugin.LogSource.LogError("[VanillaSave031] BLOCKED ES3 truncation, disk=" + LedgerCount(currentVanilla) + " memory=" + LedgerCount(ledger));
                return false;
            }
            var currentJournal = ReadRecoveryLedger(filePath + ".recovery", ledger.slot, ledger.identity);
            if (!certifiedResetRepairActive && currentJournal != null && LedgerCount(currentJournal) > LedgerCount(ledger)) {
                if (plugin != null) plugin.LogSource.LogError("[CozyRecover106] BLOCKED destructive recovery overwrite, disk=" + LedgerCount(currentJournal) + " memory=" + LedgerCount(ledger));
                return false;
            }
            var currentLegacy = ReadLocalLedger(filePath, ledger.slot, ledger.identity);
            if (!certifiedResetRepairActive && currentLegacy != null && LedgerCount(currentLegacy) > LedgerCount(ledger)) {
                if (plugin != null) plugin.LogSource.LogError("[SaveFix2498] BLOCKED destructive ledger overwrite, disk=" + LedgerCount(currentLegacy) + " memory=" + LedgerCount(ledger) + " path=" + filePath);
                return false;
            }

            long vanillaBirth = VanillaCreatedUtcTicks(ledger.slot);
            if (ledger.vanillaCreatedUtcTicks == 0L && vanillaBirth > 0L) ledger.vanillaCreatedUtcTicks = vanillaBirth;
            // The new revision is one above the highest of memory, JSON and journal. For example,
            // memory 5, JSON 7 and journal 6 give 8, so no disk copy ever looks newer than this
            // save.
            ledger.revision = Math.Max(Math.Max(attemptedRevision, currentLegacy != null ? currentLegacy.revision : 0L), currentJournal != null ? currentJournal.revision : 0L) + 1L;
            // The binary journal is written and verified before the JSON and ES3 mirrors.
            WriteRecoveryJournal();
            try {
                string json = UnityEngine.JsonUtility.ToJson(ledger, true);
                string temp = filePath + ".tmp";
                System.IO.File.WriteAllText(temp, json);
                if (System.IO.File.Exists(filePath)) {
                    try { System.IO.File.Replace(temp, filePath, filePath + ".bak"); }
                    catch {
                        if (!System.IO.File.Exists(filePath + ".bak")) System.IO.File.Copy(filePath, filePath + ".bak", false);
                        System.IO.File.Copy(temp, filePath, true); System.IO.File.Delete(temp);
                    }
                }
                else {
                    System.IO.File.Move(temp, filePath);
                }
                var verify = ReadLocalLedger(filePath, ledger.slot, ledger.identity);
                if (verify == null || verify.revision != ledger.revision || LedgerCount(verify) != LedgerCount(ledger)) {
                    if (plugin != null) plugin.LogSource.LogWarning("[CozyRecover106] Legacy JSON read-back mismatch (writtenCount=" + LedgerCount(ledger) + ", readCount=" + LedgerCount(verify) + ", writeRev=" + ledger.revision + ", readRev=" + (verify == null ? -1L : verify.revision) + "); verified binary recovery journal retained.");
                }
                else {
                    if (LedgerCount(ledger) > 0) System.IO.File.Copy(filePath, filePath + ".good", true);
                    MirrorLedgerToVanillaDirectory();
                }
            }
            catch (Exception legacyError) {
                if (plugin != null) plugin.LogSource.LogWarning("[CozyRecover106] Legacy JSON write failed; verified binary recovery journal retained: " + legacyError.Message);
            }
            bool es3Written = WriteVanillaES3();
            // A successful ES3 write ends the certified repair, so later saves go back to refusing
            // record-count drops.
            if (es3Written) certifiedResetRepairActive = false;
            if (!es3Written) {
                if (plugin != null) plugin.LogSource.LogWarning("[SaveFix032] Vanilla ES3 mirror failed; verified slot-bound recovery journal is retained for restart recovery: " + filePath + ".recovery");
            }
            return true;
        } catch (Exception ex) {
            // Restoring the revision keeps a failed attempt from advancing the counter.
            ledger.revision = attemptedRevision;
            plugin.LogSource.LogError("[NativeMall] Save failed: " + ex);
            return false;
        }
    }

    /// <summary>
    /// Replaces every character that is invalid in a file name with an underscore, so slot and
    /// identity values can be used in paths.
    /// </summary>
    private static string MakeSafe(string x)
    {
        foreach (char c in System.IO.Path.GetInvalidFileNameChars()) x = x.Replace(c, '_');
        return x;
    }

    /// <summary>
    /// Looks for an instance field first and then a property, public or not, and returns null when
    /// neither exists or the object is null.
    /// </summary>
    private static object GetMember(object x, string name)
    {
        if (x == null) return null;
        var f = x.GetType().GetField(name, InstanceFlags);
        if (f != null) return f.GetValue(x);
        var p = x.GetType().GetProperty(name, InstanceFlags);
        return p != null ? p.GetValue(x, null) : null;
    }

    /// <summary>
    /// Returns the type from the first loaded assembly that defines this full name, or null.
    /// </summary>
    private static System.Type FindType(string name)
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
            var t = asm.GetType(name, false); if (t != null) return t;
        }
        return null;
    }

    /// <summary>
    /// One purchased object. id is a 32-character GUID string, the pose is relative to the room
    /// transform, and storedItems holds shelf contents.
    /// </summary>
    [Serializable] private sealed class Entry {
        public string id, productId;
        public Vector3 roomPosition;
        public Quaternion roomRotation;
        public bool inStorage;
        public List<CozyRoom.CozyStoredItemRecord> storedItems = new List<CozyRoom.CozyStoredItemRecord>();
    }
    /// <summary>
    /// Everything saved for one slot and identity. revision rises by at least one on each
    /// successful save, and vanillaCreatedUtcTicks records the company file's creation time.
    /// </summary>
    [Serializable] private sealed class Ledger {
        public string slot, identity;
        public long revision;
        public long vanillaCreatedUtcTicks;
        public List<Entry> furniture = new List<Entry>();
    }
    /// <summary>
    /// Links a ledger entry to its spawned object for as long as it is tracked.
    /// </summary>
    private sealed class Live { public Entry entry; public GameObject gameObject; }
    /// <summary>
    /// JsonUtility cannot serialize a bare list, so shelf contents are wrapped in this class for
    /// the JSON comparison.
    /// </summary>
    [Serializable]
    internal sealed class SavedItemList
    {
        public List<CozyRoom.CozyStoredItemRecord> items;
    }
    /// <summary>
    /// Contents of the reset repair marker file that ApplyCertifiedResetRepair validates.
    /// </summary>
    [Serializable]
    private sealed class ResetRepairMarker
    {
        public string slot, identity, oldIdentity;
        public string backupPath;
        public string[] removeIds;
    }
    /// <summary>
    /// Reflection flags that include non-public members, used by every lookup in this class.
    /// </summary>
    private static readonly BindingFlags StaticFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    private static readonly BindingFlags InstanceFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
}
}
