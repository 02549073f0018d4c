/*
 * Registers a door and a shopping computer as networked, placeable ship unlockables through
 * LethalLib, reached only by reflection, then keeps their live copies in step with the game's
 * unlock, storage, build-mode and save flow. Install builds both prefabs and patches build-mode
 * confirm, lobby disconnect and save. Tick, when called, hides unspawned leftovers and, on the
 * server every 2.5 seconds, resets per-save state, trims live copies to one per key, links them
 * and applies scheduled placements. A confirmed build-mode placement becomes AutoParentToShip
 * offsets, and queued poses reach the ES3 save only through Flush while czVanillaSaveOpen is set.
 * All state is static, so the lobby-exit and new-company paths clear it together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CozyNativeFurnitureBridge;

// Vanilla parity pass: both door and shopping computer are actual LethalLib
// unlockables.  Names remain stable; positions are saved in native vanilla
// build ES3 under ShipUnlockMoved_* / ShipUnlockPos_* / ShipUnlockRot_*.
internal static class NativeSpecialFurniture
{
    /// <summary>
    /// Internal keys for the two items. The prefab is named "CozyNativeSpecial_v2488_" + key, and
    /// the cleanup passes use that exact name to spare the prefab itself.
    /// </summary>
    private const string Door = "ship_entrance_door";
    private const string Pc = "shopping_computer";
    /// <summary>
    /// Binding flags used by Set so that public, private, instance and static members can all be
    /// written.
    /// </summary>
    private const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    private static ManualLogSource? log;
    private static bool installed;
    private static float nextTick;
    private static string? currentSlot;
    /// <summary>
    /// Time at which the scheduled placement commit may run. AfterVanillaConfirm sets it 0.3
    /// seconds ahead and Tick consumes it.
    /// </summary>
    private static float scheduledCommit;
    /// <summary>
    /// Key of the one placement waiting to commit. Only one is held, so a newer confirm replaces an
    /// older one that has not run yet.
    /// </summary>
    private static string? scheduledKey;
    /// <summary>
    /// Unlockable index captured by the confirm prefix and read by the postfix. -1 means nothing is
    /// being placed.
    /// </summary>
    private static int selectedId = -1;
    /// <summary>
    /// One registered UnlockableItem per key. NativeId finds an item's index by reference identity
    /// in the round's unlockables list, so these exact objects must be the ones LethalLib
    /// registered.
    /// </summary>
    internal static readonly Dictionary<string, UnlockableItem> definitions = new(StringComparer.Ordinal);
    /// <summary>
    /// The single linked spawned instance per key, as chosen by LinkInstance and RemoveDuplicates.
    /// </summary>
    private static readonly Dictionary<string, NativeSpecialInstance> live = new(StringComparer.Ordinal);
    /// <summary>
    /// Ship-local poses waiting for Flush, one per key. Flush removes an entry only after its
    /// position reads back correctly.
    /// </summary>
    internal static readonly Dictionary<string, SavedPose> pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Frame of the last save error, so a failing Flush logs at most once per frame.
    /// </summary>
    private static int lastSaveWarningFrame;
    /// <summary>
    /// End of the 8-second window after a new slot or round. The orphan sweep waits until it has
    /// passed.
    /// </summary>
    private static float vanillaRestoreGraceUntil;
    private static StartOfRound? restoreGraceRound;
    /// <summary>
    /// An explicit purchase request counts only while its recorded round object and slot equal the
    /// current ones, so a flag left from an earlier round or save has no effect.
    /// </summary>
    private static bool explicitPcRequested;
    private static StartOfRound? pcRequestRound;
    private static string? pcRequestSlot;
    /// <summary>
    /// RefreshCompanyAuthorization does its reset once per StartOfRound object, and this field
    /// remembers which one it last handled.
    /// </summary>
    private static StartOfRound? trackedCompanyRound;
    private static bool freshCompanyRound;
    private static bool explicitDoorRequested;
    private static StartOfRound? doorRequestRound;
    private static string? doorRequestSlot;
    /// <summary>
    /// Network object ids of doors already positioned in this session, so EnsureDoorInsideShip acts
    /// on each id once.
    /// </summary>
    private static readonly HashSet<ulong> positionedDoors = new();
    /// <summary>
    /// Timers in unscaled time: the ghost sweep repeats every 9 seconds, and the orphan sweep runs
    /// once per slot or round.
    /// </summary>
    private static float nextGhostSweep;
    private static float nextOrphanSweep;
    /// <summary>
    /// Set after the first ghost-sweep log and not cleared in this class, so that message appears
    /// once per process.
    /// </summary>
    private static bool ghostSweepLogged;
    /// <summary>
    /// True only when both unlockables registered. Most entry points check it, so a failed Install
    /// leaves the class inert.
    /// </summary>
    internal static bool NativeReady { get; private set; }

    /// <summary>
    /// Pose relative to the ship's elevator transform, as applied to AutoParentToShip offsets.
    /// </summary>
    internal struct SavedPose { internal Vector3 localPosition; internal Vector3 localEuler; }

    /// <summary>
    /// Any key other than the door maps to the computer name. These strings are the unlockable
    /// names, the suffix of the ES3 pose keys and the text matched against BUY nouns.
    /// </summary>
    private static string DisplayName(string key) => key == Door ? "CozyRoom Pastel Door" : "CozyRoom Shopping Computer";

    /// <summary>
    /// Extracts the last command typed on the terminal, or an empty string when the terminal or its
    /// text is null. Example: text ending in "\n&gt; Buy Door" with textAdded 10 takes "&gt; Buy
    /// Door", trims it and strips the leading '&gt;' and spaces, and returns "buy door".
    /// </summary>
    internal static string ReadTerminalCommand(Terminal terminal)
    {
        if (terminal == null || terminal.screenText == null) return string.Empty;
        var text = terminal.screenText.text ?? string.Empty;
        int added = terminal.textAdded;
        // When textAdded is 0 or longer than the text, it falls back to whatever follows the last
        // newline.
        string fresh = added > 0 && added <= text.Length ? text.Substring(text.Length - added) : text.Substring(Math.Max(0, text.LastIndexOf('\n') + 1));
        var lines = fresh.Split(new[] { '\r', '\n' }, StringSplitOptions.None);
        // Scans lines from the end, so trailing blank lines are skipped and the newest non-empty
        // line wins.
        for (int i = lines.Length - 1; i >= 0; i--)
        {
            var clean = lines[i].Trim().TrimStart('>', ' ').Trim();
            if (clean.Length > 0) return clean.ToLowerInvariant();
        }
        return string.Empty;
    }

    /// <summary>
    /// The guard flag is set before the try, so a failed install is not retried. Both unlockables
    /// must register before any patch is applied, and any exception sets NativeReady back to false.
    /// </summary>
    internal static void Install(ManualLogSource logger)
    {
        if (installed) return; installed = true; log = logger;
        try
        {
            definitions.Add(Door, BuildAndRegister(Door));
            definitions.Add(Pc, BuildAndRegister(Pc));
            // Dictionary.Add throws on a repeated key, so reaching this line means two distinct
            // entries were added.
            NativeReady = definitions.Count == 2;
            if (!NativeReady) throw new InvalidOperationException("Missing one of the two native unlockables");
            var h = new Harmony("com.velnetro.cozyroom.special.native.2488");
            var confirm = AccessTools.Method(typeof(ShipBuildModeManager), "ConfirmBuildMode_performed");
            if (confirm == null) throw new MissingMethodException("ShipBuildModeManager.ConfirmBuildMode_performed");
            // The prefix records the unlockable being placed before the game's confirm runs, and
            // the postfix turns that record into a scheduled commit. Without the confirm method
            // the whole install fails.
            h.Patch(confirm, prefix: new HarmonyMethod(typeof(NativeSpecialFurniture), nameof(BeforeVanillaConfirm)), postfix: new HarmonyMethod(typeof(NativeSpecialFurniture), nameof(AfterVanillaConfirm)));
            var disconnect = AccessTools.Method(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect));
            // The disconnect and save hooks are optional and are skipped quietly when their
            // methods are missing. Without the save hook, Flush only writes when called from
            // elsewhere.
            if (disconnect != null)
                h.Patch(disconnect, postfix: new HarmonyMethod(typeof(NativeSpecialFurniture), nameof(AfterLobbyDisconnect)));
            var save = AccessTools.Method(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGameValues));
            if (save != null) h.Patch(save, postfix: new HarmonyMethod(typeof(NativeSpecialFurniture), nameof(AfterVanillaSave)));
            log.LogWarning("[NativeSpecial2488] Both real NGO unlockables registered; vanilla B/R and unlockable-key ES3 persistence. Legacy special scene roots disabled.");
        }
        catch (Exception e) { NativeReady = false; log?.LogError("[NativeSpecial2488] Native registration incomplete; preserving original door and PC fallback: " + e); }
    }

    /// <summary>
    /// Creates a LethalLib network prefab, adds the visuals, the NativeSpecialInstance marker, ship
    /// parenting and a build-mode collider, then registers it as a priced unlockable. Any missing
    /// piece throws, and Install catches it.
    /// </summary>
    private static UnlockableItem BuildAndRegister(string key)
    {
        var prefabs = FindType("LethalLib.Modules.NetworkPrefabs") ?? throw new InvalidOperationException("LethalLib missing");
        var unlockables = FindType("LethalLib.Modules.Unlockables") ?? throw new InvalidOperationException("LethalLib missing");
        // Takes the first CreateNetworkPrefab overload with one parameter, which is given the
        // prefab name.
        var create = prefabs.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).FirstOrDefault(m => m.Name == "CreateNetworkPrefab" && m.GetParameters().Length == 1)
            ?? throw new MissingMethodException("LethalLib NetworkPrefabs.CreateNetworkPrefab");
        var prefab = create.Invoke(null, new object[] { "CozyNativeSpecial_v2488_" + key }) as GameObject;
        // The prefab must carry a NetworkObject, since every later step relies on NetworkObject
        // spawn state and ids.
        if (prefab == null || prefab.GetComponent<NetworkObject>() == null) throw new InvalidOperationException("Native prefab missing NetworkObject: " + key);
        prefab.name = "CozyNativeSpecial_v2488_" + key;
        if (key == Door) CozyRoom.TeleportPatches.BuildShipCuteDoorVisual(prefab); else CozyRoom.CozyComputerManager.BuildShoppingComputerVisual(prefab);
        var inst = prefab.AddComponent<NativeSpecialInstance>(); inst.key = key;
        // Default ship-local offsets for a first spawn. EnsureDoorInsideShip and CommitPlacement
        // later replace them with cabin or saved poses. The computer gets a 90° yaw.
        var parent = prefab.AddComponent<AutoParentToShip>(); parent.overrideOffset = true; parent.positionOffset = key == Door ? new Vector3(0.05f,.18f,-7.92f) : new Vector3(-1.2f,.24f,-8.3f); parent.rotationOffset = key == Door ? Vector3.zero : new Vector3(0f,90f,0f);
        // The placement collider sits on its own child object, positioned at the centre of the
        // preview bounds.
        var col = new GameObject("CozySpecialNative_" + key + "_PlacementCollider"); col.transform.SetParent(prefab.transform,false); col.layer=26; col.tag="PlaceableObject";
        var mesh = BuildPreview(prefab, out var bounds) ?? throw new InvalidOperationException("No preview mesh for " + key);
        col.transform.localPosition = bounds.center;
        // Each axis is clamped. Example: bounds of 0.1 × 3 × 6 give a box of 0.25 × 3 × 3.
        var box = col.AddComponent<BoxCollider>(); box.size = new Vector3(Mathf.Clamp(bounds.size.x,.25f,5f), Mathf.Clamp(bounds.size.y,.4f,4f), Mathf.Clamp(bounds.size.z,.15f,3f)); box.isTrigger=false;
        // yOffset is at least 0.05. Counter placement is allowed for the computer only, and wall
        // placement for neither.
        var po = col.AddComponent<PlaceableShipObject>(); po.parentObject=parent; po.placeObjectCollider=box; po.mainTransform=prefab.transform; po.mainMesh=mesh; po.yOffset=Mathf.Max(.05f,bounds.center.y); po.AllowPlacementOnCounters=key==Pc; po.AllowPlacementOnWalls=false;
        if (col.GetComponent<AudioSource>()==null) { var a=col.AddComponent<AudioSource>(); a.playOnAwake=false; a.spatialBlend=1f; }
        var u = new UnlockableItem();
        // Set goes through reflection. The int for unlockableType is converted to the field's enum
        // type inside Set.
        Set(u,"unlockableName",DisplayName(key)); Set(u,"prefabObject",prefab); Set(u,"unlockableType",1); Set(u,"spawnPrefab",true); Set(u,"IsPlaceable",true);
        Set(u, "canBeStored", true);
        Set(u,"alwaysInStock",true); Set(u,"maxNumber",1); Set(u,"alreadyUnlocked",false); Set(u,"inStorage",false);
        // Picks the six-parameter RegisterUnlockable whose first parameter is UnlockableItem and
        // whose second is an enum, and passes the enum value 1 built from that parameter's own
        // type.
        var reg = unlockables.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).FirstOrDefault(m => m.Name=="RegisterUnlockable" && m.GetParameters().Length==6 && m.GetParameters()[0].ParameterType==typeof(UnlockableItem) && m.GetParameters()[1].ParameterType.IsEnum)
            ?? throw new MissingMethodException("LethalLib.Unlockables.RegisterUnlockable(UnlockableItem)");
        // Terminal price: 500 for the door, 300 for the computer.
        var shipUnlockType=reg.GetParameters()[1].ParameterType; int price=key==Door?500:300;
        // Register as a priced ship upgrade sold through the vanilla terminal BUY.
        reg.Invoke(null, new object[] { u, Enum.ToObject(shipUnlockType, 1), null, null, null, price });
        // Keep storable for BOTH Storage and House destinations.
        Set(u, "canBeStored", true);
        // Hides the template's visuals, so only spawned copies that turn their visuals back on are
        // seen.
        inst.SetNetworkVisuals(false);
        return u;
    }

    /// <summary>
    /// Merges every enabled MeshRenderer's mesh under root into one mesh in root-local space, and
    /// measures root-local bounds from the eight corners of each mesh's bounds. Returns null when
    /// nothing qualifies, leaving bounds at centre (0,1,0) and size 1.
    /// </summary>
    private static MeshFilter? BuildPreview(GameObject root, out Bounds bounds)
    {
        bool any=false; Vector3 min=Vector3.zero,max=Vector3.zero; var list=new List<CombineInstance>();
        foreach(var f in root.GetComponentsInChildren<MeshFilter>(true))
        {
            // Skips meshes from an earlier preview, so a repeat call does not fold its own output
            // back in.
            if(f==null||f.sharedMesh==null||f.name.StartsWith("__CozyPreview",StringComparison.Ordinal))continue;
            var r=f.GetComponent<MeshRenderer>(); if(r==null||!r.enabled)continue;
            // Matrix from the child's space into the root's space. It is used for both the bounds
            // corners and CombineMeshes.
            var m=root.transform.worldToLocalMatrix*f.transform.localToWorldMatrix; var b=f.sharedMesh.bounds;
            // The low three bits of i pick the sign per axis. Example: i = 5 is binary 101, giving
            // corner (+x, −y, +z) of the mesh bounds.
            for(int i=0;i<8;i++){var p=m.MultiplyPoint3x4(b.center+Vector3.Scale(b.extents,new Vector3(((i&1)==0)?-1:1,((i&2)==0)?-1:1,((i&4)==0)?-1:1)));if(!any){min=max=p;any=true;}else{min=Vector3.Min(min,p);max=Vector3.Max(max,p);}}
            for(int s=0;s<f.sharedMesh.subMeshCount;s++) list.Add(new CombineInstance{mesh=f.sharedMesh,subMeshIndex=s,transform=m});
        }
        bounds=any?new Bounds((min+max)*.5f,max-min):new Bounds(Vector3.up,Vector3.one);
        // 32-bit indices let the merged mesh pass 65535 vertices. CombineMeshes is told to merge
        // submeshes and apply each instance's matrix.
        if(!any||list.Count==0)return null; var mesh=new Mesh{name="__CozyPreview_"+root.name,indexFormat=UnityEngine.Rendering.IndexFormat.UInt32}; mesh.CombineMeshes(list.ToArray(),true,true);
        // The preview MeshFilter sits on a child without a renderer, so it is never drawn but can
        // serve as the build-mode main mesh.
        var go=new GameObject("__CozyPreview_NoRenderer"); go.transform.SetParent(root.transform,false); var mf=go.AddComponent<MeshFilter>(); mf.sharedMesh=mesh; return mf;
    }

    /// <summary>
    /// Returns the first type of that full name found across the loaded assemblies, or null.
    /// </summary>
    private static Type? FindType(string name)
    { foreach(var a in AppDomain.CurrentDomain.GetAssemblies()){ var t=a.GetType(name,false); if(t!=null)return t;} return null; }
    /// <summary>
    /// Writes a field first, otherwise a writable property of that name. An int is converted to the
    /// member's enum type, and nothing happens if neither member exists.
    /// </summary>
    private static void Set(object instance,string name,object value)
    {
      var f=instance.GetType().GetField(name,F); if(f!=null){ if(f.FieldType.IsEnum&&value is int i)value=Enum.ToObject(f.FieldType,i); f.SetValue(instance,value); return; }
      var p=instance.GetType().GetProperty(name,F); if(p!=null&&p.CanWrite){ if(p.PropertyType.IsEnum&&value is int i)value=Enum.ToObject(p.PropertyType,i); p.SetValue(instance,value,null); } }
    private static string? Slot => CozyRoom.CozyComputerManager.VanillaSlotName;
    /// <summary>
    /// True only on a listening host or server. A stopped NetworkManager counts as not server.
    /// </summary>
    internal static bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening && NetworkManager.Singleton.IsServer;

    /// <summary>
    /// A save slot counts as existing when a file named after it exists in
    /// Application.persistentDataPath.
    /// </summary>
    private static bool HasVanillaCompanyFile(string slot)
    {
        return !string.IsNullOrEmpty(slot) && File.Exists(Path.Combine(Application.persistentDataPath, slot));
    }

    /// <summary>
    /// Checks whether the save's UnlockedShipObjects array holds this item's current index. Any
    /// missing piece or read error gives false, and read errors are logged.
    /// </summary>
    private static bool IsVanillaUnlockRecorded(string key, string slot)
    {
        if (!HasVanillaCompanyFile(slot)) return false;
        int id = NativeId(key);
        if (id < 0) return false;
        try
        {
            if (!Has("UnlockedShipObjects", slot)) return false;
            var unlocked = Read<int[]>("UnlockedShipObjects", slot);
            return unlocked != null && Array.IndexOf(unlocked, id) >= 0;
        }
        catch (Exception e)
        {
            log?.LogWarning("[Vanilla112] Unlock ownership read unavailable for " + key + ": " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// True only for a purchase flagged in this same round object and slot.
    /// </summary>
    private static bool PcExplicitAuthorized(string slot)
    {
        return explicitPcRequested && ReferenceEquals(pcRequestRound, StartOfRound.Instance) &&
               string.Equals(pcRequestSlot, slot, StringComparison.Ordinal);
    }

    /// <summary>
    /// Looks up the round's UnlockShipObject(int) on each call and returns null when it is absent.
    /// </summary>
    private static MethodInfo? VanillaUnlockMethod()
    {
        return AccessTools.Method(typeof(StartOfRound), "UnlockShipObject", new System.Type[] { typeof(int) });
    }

    internal static bool CanBuyComputerWithVanilla()
    {
        return CanUseVanillaUnlock(Pc);
    }

    /// <summary>
    /// Usable only when registration succeeded, the item has an index in the current round and the
    /// unlock method exists.
    /// </summary>
    internal static bool CanUseVanillaUnlock(string key)
    {
        return NativeReady && NativeId(key) >= 0 && VanillaUnlockMethod() != null;
    }

    /// <summary>
    /// Server-only. Invokes UnlockShipObject with the item's index and returns false, with a log,
    /// when anything is unavailable or the call throws.
    /// </summary>
    private static bool GrantThroughVanilla(string key)
    {
        if (!IsServer || StartOfRound.Instance == null || !CanUseVanillaUnlock(key))
        {
            log?.LogError("[Vanilla112] Cannot grant " + key + ": vanilla unlock function unavailable.");
            return false;
        }
        try
        {
            int id = NativeId(key);
            VanillaUnlockMethod().Invoke(StartOfRound.Instance, new object[] { id });
            return true;
        }
        catch (Exception e)
        {
            log?.LogError("[Vanilla112] Vanilla unlock failed for " + key + ": " + e);
            return false;
        }
    }

    /// <summary>
    /// Returns true with a node to show, or false when the caller should fall back. An owned item
    /// yields either a storage-retrieval request or a refusal. Otherwise the game's own BUY result
    /// node for this item is returned unchanged.
    /// </summary>
    internal static bool TryOpenVanillaPurchase(string key, Terminal terminal, out TerminalNode? node)
    {
        node = null;
        if (!NativeReady || terminal == null || terminal.terminalNodes == null || terminal.terminalNodes.allKeywords == null || !definitions.ContainsKey(key)) return false;

        if (IsVanillaUnlocked(key))
        {
            // Already owned: a stored copy is requested back from STORAGE,
            // otherwise a second purchase is refused.
            node = ScriptableObject.CreateInstance<TerminalNode>();
            node.clearPreviousText = true;
            // A stored copy is requested back through ReturnUnlockableFromStorageServerRpc.
            // Without a round or index, the player is told to retry after the ship loads.
            if(definitions.TryGetValue(key,out var u)&&u.inStorage){int id=NativeId(key); if(StartOfRound.Instance!=null&&id>=0){try{StartOfRound.Instance.ReturnUnlockableFromStorageServerRpc(id);node.displayText="\n\n[CozyRoom] "+DisplayName(key)+" retrieval requested from STORAGE.\n\n";}catch(Exception e){node.displayText="\n\n[CozyRoom] STORAGE retrieval failed. Try again.\n\n";log?.LogError("[SpecialStorage133] Vanilla retrieval failed for "+key+": "+e);}}else node.displayText="\n\n[CozyRoom] STORAGE item is not ready. Try again after loading the ship.\n\n";}
            else node.displayText = "\n\nAlready purchased for this company. A second purchase is not allowed.\n\n";
            return true;
        }

        string display = DisplayName(key);
        // Keeps only lowercase letters and digits. Example: "CozyRoom Pastel Door" becomes
        // "cozyroompasteldoor".
        string normDisplay = new string(display.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        var kw = terminal.terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == "buy");
        if (kw == null || kw.compatibleNouns == null)
        {
            log?.LogWarning("[SpecialBuy134] BUY keyword or nouns not ready for " + key);
            return false;
        }

        foreach (var c in kw.compatibleNouns)
        {
            if (c == null || c.noun == null || c.result == null) continue;
            string word = c.noun.word ?? string.Empty;
            string normWord = new string(word.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            // A noun matches when its normalised word equals the name, when it contains "cozyroom"
            // plus the item's own phrase, or when its result text contains the display name in any
            // letter case. The first match wins.
            bool match = normWord == normDisplay ||
                         (normWord.Contains("cozyroom") && (key == Door ? normWord.Contains("pasteldoor") : normWord.Contains("shoppingcomputer"))) ||
                         (!string.IsNullOrEmpty(c.result.displayText) && c.result.displayText.IndexOf(display, StringComparison.OrdinalIgnoreCase) >= 0);
            if (!match) continue;

            // Return the vanilla BUY noun node directly. Do not inject a shop
            // item, do not create an alternate confirmation, do not grant here.
            node = c.result;
            return true;
        }

        log?.LogWarning("[SpecialBuy134] No compatible vanilla BUY noun found for " + display);
        return false;
    }

    internal static bool IsPurchasedByVanilla(string key)
    {
        return NativeReady && IsVanillaUnlocked(key);
    }

    /// <summary>
    /// Reads hasBeenUnlockedByPlayer by reflection and gives false when the key is unknown or the
    /// field is missing or not a bool.
    /// </summary>
    private static bool IsVanillaUnlocked(string key)
    {
        if (!definitions.TryGetValue(key, out var u)) return false;
        var f = u.GetType().GetField("hasBeenUnlockedByPlayer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
        return f != null && f.FieldType == typeof(bool) && (bool)f.GetValue(u);
    }

    /// <summary>
    /// Runs once per round object. It treats the company as fresh when no save file exists yet,
    /// drops every explicit request, and for a fresh company clears both unlock flags so neither
    /// item counts as owned.
    /// </summary>
    private static void RefreshCompanyAuthorization(string slot)
    {
        var round = StartOfRound.Instance;
        if (round == null || ReferenceEquals(trackedCompanyRound, round)) return;
        trackedCompanyRound = round;
        freshCompanyRound = !HasVanillaCompanyFile(slot);
        explicitDoorRequested = false;
        doorRequestRound = null;
        doorRequestSlot = null;
        explicitPcRequested = false;
        pcRequestRound = null;
        pcRequestSlot = null;
        if (freshCompanyRound)
        {
            if (definitions.TryGetValue(Door, out var door)) Set(door, "hasBeenUnlockedByPlayer", false);
            if (definitions.TryGetValue(Pc, out var pc)) Set(pc, "hasBeenUnlockedByPlayer", false);
            log?.LogWarning("[Vanilla109] Fresh company detected before special-furniture spawn. Door/PC remain locked until actual purchase or house command.");
        }
    }

    /// <summary>
    /// The door counts as allowed by a same-round, same-slot request, or otherwise by its unlock
    /// being recorded in the save.
    /// </summary>
    private static bool DoorAuthorized(string slot)
    {
        if (explicitDoorRequested && ReferenceEquals(doorRequestRound, StartOfRound.Instance) &&
            string.Equals(doorRequestSlot, slot, StringComparison.Ordinal))
            return true;
        return IsVanillaUnlockRecorded(Door, slot);
    }

    /// <summary>
    /// Spawned instances of one key in loaded scenes, sorted by network id. Index 0 is the lowest
    /// id, which every duplicate pass keeps.
    /// </summary>
    private static NativeSpecialInstance[] AllLiveSpecials(string key)
    {
        return CozyRoomRuntime.CzState.CzFindSpecials().Where(x => x != null &&
            x.gameObject != null &&
            x.gameObject.scene.IsValid() &&
            x.gameObject.scene.isLoaded &&
            x.key == key &&
            x.NetworkObject != null &&
            x.NetworkObject.IsSpawned).OrderBy(x => x.NetworkObject.NetworkObjectId).ToArray();
    }

    /// <summary>
    /// Server-only. Despawns every copy after the first and records the first as live. A failure on
    /// one copy is logged, and the loop goes on to the next copy.
    /// </summary>
    private static void RemoveDuplicates(string key, NativeSpecialInstance[] instances)
    {
        if (instances.Length < 2 || !IsServer) return;
        ulong keeperId = instances[0].NetworkObject.NetworkObjectId;
        for (int i = 1; i < instances.Length; i++)
        {
            var duplicate = instances[i];
            try
            {
                if (duplicate != null && duplicate.NetworkObject != null && duplicate.NetworkObject.IsSpawned)
                {
                    duplicate.NetworkObject.Despawn(true);
                    log?.LogWarning("[Vanilla110] Removed duplicate " + key + " NGO=" +
                        duplicate.NetworkObject.NetworkObjectId + "; kept vanilla NGO=" + keeperId);
                }
            }
            catch (Exception e)
            {
                log?.LogWarning("[Vanilla110] Duplicate cleanup: " + e.Message);
            }
        }
        live[key] = instances[0];
    }

    /// <summary>
    /// Server-only. Destroys unspawned instances of this key and objects with the older scene name
    /// that lack a NetworkObject. FindObjectsOfTypeAll also returns assets and inactive objects, so
    /// the loaded-scene check limits this to scene objects.
    /// </summary>
    private static void RemoveOrphanVisuals(string key)
    {
        if (!IsServer) return;
        int removed = 0;
        foreach (var x in CozyRoomRuntime.CzState.CzFindSpecials())
        {
            if (x == null || x.key != key || x.gameObject == null || !x.gameObject.scene.IsValid() || !x.gameObject.scene.isLoaded ||
                x.NetworkObject == null || x.NetworkObject.IsSpawned) continue;
            // The prefab itself may be inactive/not spawned after scene setup.
            if (x.gameObject.name == "CozyNativeSpecial_v2488_" + key) continue;
            UnityEngine.Object.Destroy(x.gameObject);
            removed++;
        }
        string oldName = key == Door ? "CozyRoom_ShipCuteDoor" : "CozyShoppingComputer_Purchased";
        foreach (var t in Resources.FindObjectsOfTypeAll<Transform>())
        {
            if (t == null || t.gameObject == null || t.name != oldName || !t.gameObject.scene.IsValid() || !t.gameObject.scene.isLoaded ||
                t.GetComponent<NetworkObject>() != null) continue;
            UnityEngine.Object.Destroy(t.gameObject);
            removed++;
        }
        if (removed > 0)
            log?.LogWarning("[Vanilla110] Removed " + removed + " orphan/unnetworked " + key + " visual(s).");
    }

    /// <summary>
    /// Refreshes authorization before setting the flag. A refresh on a new round clears the request
    /// fields, so running it afterwards would wipe the request just made.
    /// </summary>
    internal static void AllowImmediatePurchaseSpawn()
    {
        string? slot = Slot;
        if (!string.IsNullOrEmpty(slot)) RefreshCompanyAuthorization(slot!);
        // BUY CONFIRM is a fresh vanilla purchase.
        explicitPcRequested = true;
        pcRequestRound = StartOfRound.Instance;
        pcRequestSlot = Slot;
    }

    /// <summary>
    /// Index of this key's UnlockableItem in the round's list, matched by reference, or -1 when the
    /// round, list or definition is missing.
    /// </summary>
    private static int NativeId(string key)
    {
        var r=StartOfRound.Instance; if(r==null||r.unlockablesList==null||r.unlockablesList.unlockables==null||!definitions.TryGetValue(key,out var u))return -1;
        for(int i=0;i<r.unlockablesList.unlockables.Count;i++) if(ReferenceEquals(r.unlockablesList.unlockables[i],u))return i;
        return -1;
    }
    /// <summary>
    /// True only when the linked computer is spawned and active in the hierarchy.
    /// </summary>
    internal static bool HasLiveShoppingComputer()
    { return live.TryGetValue(Pc,out var x)&&x!=null&&x.NetworkObject!=null&&x.NetworkObject.IsSpawned&&x.gameObject.activeInHierarchy; }
    /// <summary>
    /// Makes a spawned instance the live one for its key. Re-linking the current one only retries
    /// door positioning. On the server, a newcomer that is not the lowest-id copy despawns itself.
    /// Otherwise it replaces the older scene door or attaches the computer and rewires interaction
    /// triggers.
    /// </summary>
    internal static void LinkInstance(NativeSpecialInstance instance)
    {
        if(instance==null||instance.NetworkObject==null||!instance.NetworkObject.IsSpawned)return;
        if(live.TryGetValue(instance.key,out var existing)&&ReferenceEquals(existing,instance))
        {
            if(instance.key==Door&&!positionedDoors.Contains(instance.NetworkObject.NetworkObjectId))EnsureDoorInsideShip(instance,false);
            return;
        }
        if(IsServer)
        {
            var duplicates=AllLiveSpecials(instance.key);
            // Only a copy other than the keeper is despawned. If this instance is the lowest id,
            // it goes on to link.
            if(duplicates.Length>1&&!ReferenceEquals(duplicates[0],instance))
            {
                try{instance.NetworkObject.Despawn(true);}catch(Exception e){log?.LogWarning("[Vanilla110] Early duplicate despawn: "+e.Message);}
                return;
            }
        }
        live[instance.key]=instance;
        // An older local door without a NetworkObject is destroyed so two doors do not coexist,
        // and the networked one becomes ShipDoorInstance.
        if (instance.key == Door) { var legacy = CozyRoom.TeleportPatches.ShipDoorInstance; if (legacy != null && !ReferenceEquals(legacy, instance.gameObject) && legacy.GetComponent<NetworkObject>() == null && legacy.name.StartsWith("CozyRoom_ShipCuteDoor", StringComparison.Ordinal)) { UnityEngine.Object.Destroy(legacy); log?.LogWarning("[Door108] Removed legacy local door when native door linked."); } CozyRoom.TeleportPatches.ShipDoorInstance=instance.gameObject; EnsureDoorInsideShip(instance,false);} else if(instance.key==Pc) CozyRoom.CozyComputerManager.AttachNativeComputer(instance.gameObject);
        foreach(var t in instance.GetComponentsInChildren<InteractTrigger>(true))
        {
            if(t==null||t.onInteract==null)continue;
            // Replaces all listeners, so the door trigger only teleports and the computer trigger
            // only opens this instance's shop UI.
            if(instance.key==Door&&t.name=="Door_Trigger")
            { t.onInteract.RemoveAllListeners(); t.onInteract.AddListener(p=>CozyRoom.TeleportPatches.TeleportPlayerToHideout(p)); }
            else if(instance.key==Pc&&t.name=="Computer_E_Interact")
            { var shop=instance.GetComponent<CozyRoom.CozyComputerUI>(); t.onInteract.RemoveAllListeners(); t.onInteract.AddListener(p=>shop?.OnInteractPC(p)); }
        }
    }
    /// <summary>
    /// Runs at most every 9 seconds, on clients as well as the server, and hides visuals of
    /// unspawned instances of either key while leaving spawned ones alone.
    /// </summary>
    private static void SuppressNonNetworkGhosts()
    {
        if(Time.unscaledTime<nextGhostSweep)return;
        nextGhostSweep=Time.unscaledTime+9f;
        int disabled=0;
        foreach(var x in CozyRoomRuntime.CzState.CzFindSpecials())
        {
            if(x==null||x.gameObject==null||!x.gameObject.scene.IsValid()||!x.gameObject.scene.isLoaded||x.NetworkObject==null||x.NetworkObject.IsSpawned)continue;
            if(x.key!=Door&&x.key!=Pc)continue;
            // Only unspawned roots are hidden; live network objects stay untouched.
            x.SetNetworkVisuals(false);disabled++;
        }
        if(disabled>0&&!ghostSweepLogged){ghostSweepLogged=true;log?.LogWarning("[Vanilla113] Suppressed "+disabled+" unspawned portal/PC prefab or leftover visuals. Live vanilla NGOs untouched.");}
    }
    /// <summary>
    /// After a lobby disconnect, hides and removes scene clones of both items. Spawned ones are
    /// despawned when this side is the server, and the rest are destroyed. The named prefab is
    /// kept. Then it clears the session state, so the next lobby starts relinking from scratch.
    /// </summary>
    private static void AfterLobbyDisconnect()
    {
        int removed=0;
        foreach(var x in Resources.FindObjectsOfTypeAll<NativeSpecialInstance>())
        {
            if(x==null||x.gameObject==null)continue;
            if(x.key!=Door&&x.key!=Pc)continue;
            // Keep the native assets/prefab used by the running session; only
            // destroy transient clones in loaded scenes.
            if(x.gameObject.scene.IsValid()&&x.gameObject.scene.isLoaded&&x.gameObject.name!="CozyNativeSpecial_v2488_"+x.key)
            {
                try
                {
                    x.SetNetworkVisuals(false);
                    if(x.NetworkObject!=null&&x.NetworkObject.IsSpawned&&IsServer)x.NetworkObject.Despawn(true);
                    else UnityEngine.Object.Destroy(x.gameObject);
                    removed++;
                }
                catch(Exception e){log?.LogWarning("[Vanilla118] Lobby clone cleanup failed: "+e.Message);}
            }
        }
        live.Clear();pending.Clear();positionedDoors.Clear();currentSlot=null;restoreGraceRound=null;trackedCompanyRound=null;selectedId=-1;scheduledKey=null;
        CozyRoom.TeleportPatches.ShipDoorInstance=null;CozyRoom.CozyComputerManager.AttachNativeComputer(null);
        log?.LogWarning("[Vanilla118] Lobby exit cleared "+removed+" portal/computer scene clone(s), preserving saved vanilla unlockables.");
    }
    /// <summary>
    /// Clears only links that point at this exact instance, so unlinking a stale copy leaves the
    /// live one in place.
    /// </summary>
    internal static void UnlinkInstance(NativeSpecialInstance instance)
    {
        if(instance==null)return;
        if(live.TryGetValue(instance.key,out var existing)&&ReferenceEquals(existing,instance))live.Remove(instance.key);
        if(instance.key==Door&&ReferenceEquals(CozyRoom.TeleportPatches.ShipDoorInstance,instance.gameObject))CozyRoom.TeleportPatches.ShipDoorInstance=null;
        if(instance.key==Pc&&!live.ContainsKey(Pc))CozyRoom.CozyComputerManager.AttachNativeComputer(null);
    }

    /// <summary>
    /// Main loop. The ghost sweep runs first on every side. The rest needs a server, a ready
    /// registration and the ship transform, and is throttled to every 2.5 seconds.
    /// </summary>
    internal static void Tick()
    {
        GameNetcodeStuff.PlayerControllerB? localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        // Does nothing at all while the local player is on a ladder.
        if (localPlayer != null && localPlayer.isClimbingLadder) return;
        SuppressNonNetworkGhosts();
        if (!NativeReady || !IsServer || StartOfRound.Instance == null || StartOfRound.Instance.elevatorTransform == null) return;
        if (Time.unscaledTime < nextTick) return;
        nextTick = Time.unscaledTime + 2.5f;
        string? slot = Slot;
        if (string.IsNullOrEmpty(slot)) return;
        RefreshCompanyAuthorization(slot!);
        // A new slot or round object starts an 8-second grace period and drops all cached links,
        // queued poses and positioned ids. The orphan sweep is also re-armed.
        if (currentSlot != slot || !ReferenceEquals(restoreGraceRound, StartOfRound.Instance))
        {
            currentSlot = slot;
            restoreGraceRound = StartOfRound.Instance;
            vanillaRestoreGraceUntil = Time.unscaledTime + 8f;
            live.Clear();
            pending.Clear();
            positionedDoors.Clear();
            nextOrphanSweep = 0f;
            // Door placement is deferred until the native door is spawned
            // and linked; EnsureDoorInsideShip() then applies the saved pose.
        }
        // Fired-company cleanup: vanilla did not recognize either purchase.
        if (CozyRoom.CozyComputerManager.IsFreshCompanyForCleanup)
        {
            int removedStale=0;
            foreach(var k in new[]{Door,Pc})
            {
                if(IsVanillaUnlocked(k)||IsVanillaUnlockRecorded(k,slot!))continue;
                foreach(var x in AllLiveSpecials(k))
                {
                    try{x.NetworkObject.Despawn(true);removedStale++;}
                    catch(Exception e){log?.LogWarning("[Vanilla117] Fresh-company despawn failed: "+e.Message);}
                }
            }
            if(removedStale>0)
            {
                live.Clear();positionedDoors.Clear();
                CozyRoom.TeleportPatches.ShipDoorInstance=null;CozyRoom.CozyComputerManager.AttachNativeComputer(null);
                log?.LogWarning("[Vanilla117] NEW company cleared "+removedStale+" leftover old-company door/computer NGO(s). No saves modified.");
            }
        }
        var doors=AllLiveSpecials(Door);
        // Duplicates go first, so LinkInstance is handed the lowest-id keeper.
        if(doors.Length!=0){RemoveDuplicates(Door,doors);LinkInstance(doors[0]);}
        var pcs=AllLiveSpecials(Pc);
        if(pcs.Length!=0){RemoveDuplicates(Pc,pcs);LinkInstance(pcs[0]);}
        // After the grace period, the orphan sweep runs once. Pushing its timer 1e6 seconds ahead
        // disables it until the next slot or round resets it to 0.
        if((doors.Length!=0||pcs.Length!=0)&&Time.unscaledTime>=vanillaRestoreGraceUntil&&Time.unscaledTime>=nextOrphanSweep)
        { nextOrphanSweep=Time.unscaledTime+1e6f;if(doors.Length!=0)RemoveOrphanVisuals(Door);if(pcs.Length!=0)RemoveOrphanVisuals(Pc); }
        // The scheduled key is cleared before CommitPlacement runs, so a failing commit is not
        // retried on every tick.
        if (!string.IsNullOrEmpty(scheduledKey) && Time.unscaledTime >= scheduledCommit)
        { var key=scheduledKey!; scheduledKey=null; CommitPlacement(key); }
        // Queued poses are retried each tick, but Flush writes nothing unless the game's save is
        // open.
        Flush();
    }

    internal static void EnsurePurchasedComputer() { }

    /// <summary>
    /// The fallback is local (0, 0.18, −3). With a first spawn point, its ship-local X/Z replace
    /// these values and Y stays at deck height 0.18.
    /// </summary>
    private static Vector3 CabinDoorLocal(Transform ship)
    {
        // Ship-local cabin door spot: fixed deck height, X/Z taken from the
        // first player spawn position when it is available.
        var local=new Vector3(0f,.18f,-3f);
        var round=StartOfRound.Instance;
        if(round!=null&&round.playerSpawnPositions!=null&&round.playerSpawnPositions.Length>0&&round.playerSpawnPositions[0]!=null)
        {
            var v=ship.InverseTransformPoint(round.playerSpawnPositions[0].position);
            local=new Vector3(v.x,.18f,v.z);
        }
        return local;
    }
    /// <summary>
    /// True for a finite point within ±6.5 in X, ±8.5 in Z and ±2.2 in Y of the cabin spot.
    /// Example: cabin (1, 0.18, −3) and candidate (5, 0.2, 4) differ by 4, 7 and 0.02, so the
    /// candidate counts as in the cabin.
    /// </summary>
    private static bool IsDoorInCabin(Vector3 candidate, Vector3 cabin)
    {
        return !float.IsNaN(candidate.x) && !float.IsNaN(candidate.y) && !float.IsNaN(candidate.z) &&
               !float.IsInfinity(candidate.x) && !float.IsInfinity(candidate.y) && !float.IsInfinity(candidate.z) &&
               Mathf.Abs(candidate.x-cabin.x)<6.5f && Mathf.Abs(candidate.z-cabin.z)<8.5f && Mathf.Abs(candidate.y-cabin.y)<2.2f;
    }
    /// <summary>
    /// Server-only, during ship phase. Positions each door network object once: it leaves one
    /// already within 0.08 of a saved cabin pose, otherwise sets the parent offsets to the saved
    /// cabin pose or the cabin default.
    /// </summary>
    private static void EnsureDoorInsideShip(NativeSpecialInstance? instance,bool terminalRequest)
    {
        if(!IsServer||instance==null||instance.key!=Door||instance.NetworkObject==null||!instance.NetworkObject.IsSpawned)return;
        // Each network object is positioned only once per ship session;
        // later callbacks keep its authoritative transform.
        var elevator=StartOfRound.Instance==null?null:StartOfRound.Instance.elevatorTransform;
        if(elevator==null)return;
        string slot=Slot!;if(string.IsNullOrEmpty(slot))return;
        // This returns before the id is recorded, so a door seen outside ship phase gets its
        // positioning on a later call.
        if(!StartOfRound.Instance.inShipPhase)
        {
            // Never reposition the door while the ship is not in ship phase.
            return;
        }
        var cabin=CabinDoorLocal(elevator);
        var parent=instance.GetComponent<AutoParentToShip>();if(parent==null)return;
        ulong id=instance.NetworkObject.NetworkObjectId;
        // HashSet.Add returns false for an id already handled, so later calls return at the next
        // check.
        bool first=positionedDoors.Add(id);
        var before=elevator.InverseTransformPoint(instance.transform.position);
        if(!first)return;
        // Reading the pose may queue a height-corrected door pose in pending, which is why Flush
        // is tried before returning.
        bool hasSaved=TryReadVanillaPose(Door,out var saved);
        bool savedInCabin=hasSaved&&IsDoorInCabin(saved.localPosition,cabin);
        if(first&&savedInCabin&&Vector3.Distance(before,saved.localPosition)<.08f)
        {
            // Already at the saved cabin pose; only flush pending writes.
            if(pending.ContainsKey(Door))Flush();
            return;
        }
        if(!first && !terminalRequest && IsDoorInCabin(before,cabin))return;
        // Restore the saved cabin pose, or fall back to the cabin default.
        Vector3 local=savedInCabin?saved.localPosition:cabin;
        Vector3 euler=savedInCabin?saved.localEuler:Vector3.zero;
        if(!first && IsDoorInCabin(before,cabin))return;
        // Sets AutoParentToShip offsets instead of moving the transform, so the ship parenting
        // applies the pose.
        parent.overrideOffset=true;parent.positionOffset=local;parent.rotationOffset=euler;
        log?.LogWarning("[DoorRestore028] Recovered cabin door from "+before+" to "+local+" savedPose="+savedInCabin);
        if(pending.ContainsKey(Door))Flush();
    }

    internal static bool RecoverDoor()
    {
        // House spawning would bypass the terminal purchase, so it is disabled.
        log?.LogWarning("[Vanilla115] Direct HOUSE grant disabled; use vanilla terminal BUY/CONFIRM.");
        return false;
    }

    /// <summary>
    /// Despawns both items on the server, removes orphans, clears every link, request and queued
    /// pose, starts a new grace period and marks the company fresh. It also clears both unlock
    /// flags, so neither item counts as owned in the new company.
    /// </summary>
    internal static void ResetForNewCompany()
    {
        // Fired save moved/renamed. Despawn native runtime objects so old NGO
        // IDs/parent constraints do not survive into the new vanilla company.
        int removed=0;
        if(IsServer)
        {
            foreach(var key in new[]{Door,Pc})
            foreach(var x in AllLiveSpecials(key))
                try{if(x.NetworkObject.IsSpawned){x.NetworkObject.Despawn(true);removed++;}}catch(Exception e){log?.LogWarning("[Vanilla110] Reset despawn: "+e.Message);}
        }
        if(removed>0)log?.LogWarning("[Vanilla110] Fired-company cleanup removed "+removed+" native door/PC objects.");
        RemoveOrphanVisuals(Door);RemoveOrphanVisuals(Pc);
        live.Clear();pending.Clear();positionedDoors.Clear();currentSlot=null;scheduledKey=null;
        vanillaRestoreGraceUntil=Time.unscaledTime+8f;restoreGraceRound=StartOfRound.Instance;
        explicitPcRequested=false;pcRequestRound=null;pcRequestSlot=null;
        explicitDoorRequested=false;doorRequestRound=null;doorRequestSlot=null;
        trackedCompanyRound=null;freshCompanyRound=true;
        // Vanilla purchases belong to the save slot, not this round object.
        // Reset the permanent single-copy flags only in the explicit
        // new-company path.
        if(definitions.TryGetValue(Door,out var door))Set(door,"hasBeenUnlockedByPlayer",false);
        if(definitions.TryGetValue(Pc,out var pc))Set(pc,"hasBeenUnlockedByPlayer",false);
        CozyRoom.TeleportPatches.ShipDoorInstance=null;CozyRoom.CozyComputerManager.AttachNativeComputer(null);
    }

    /// <summary>
    /// Build-mode confirm prefix. Reads placingObject and its unlockableID by reflection and stores
    /// the id, or leaves -1 when not on the server, not in build mode or nothing is held.
    /// </summary>
    private static void BeforeVanillaConfirm(ShipBuildModeManager __instance)
    {
        selectedId=-1;if(!NativeReady||!IsServer||__instance==null||!__instance.InBuildMode)return;
        var f=typeof(ShipBuildModeManager).GetField("placingObject",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static);
        var placing=f==null?null:f.GetValue(__instance) as PlaceableShipObject;
        if(placing!=null)
        {
            var idf=typeof(PlaceableShipObject).GetField("unlockableID",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static);
            if(idf!=null&&idf.GetValue(placing) is int id)selectedId=id;
        }
    }
    /// <summary>
    /// Maps the captured index to one of this class's keys and schedules its commit 0.3 seconds
    /// later. Indices of other unlockables are ignored.
    /// </summary>
    private static void AfterVanillaConfirm()
    {
        if(!NativeReady||!IsServer||selectedId<0)return;
        foreach(var key in definitions.Keys)
            if(selectedId==NativeId(key)){scheduledKey=key;scheduledCommit=Time.unscaledTime+.3f;break;}
        selectedId=-1;
    }
    /// <summary>
    /// Converts the instance's current world pose into ship-local offsets on AutoParentToShip. A
    /// door more than 0.25 from deck height is snapped to it: for example, a local Y of 1.0 becomes
    /// 0.18 and the transform moves to match.
    /// </summary>
    private static void CommitPlacement(string key)
    {
        if(!live.TryGetValue(key,out var inst)||inst==null)return;
        var ship=StartOfRound.Instance.elevatorTransform;
        var local=ship.InverseTransformPoint(inst.transform.position);
        var euler=(Quaternion.Inverse(ship.rotation)*inst.transform.rotation).eulerAngles;
        if(key==Door)
        {
            // Keep the door at the cabin deck height.
            float deckY=CabinDoorLocal(ship).y;
            if(Mathf.Abs(local.y-deckY)>0.25f)
            {
                log?.LogWarning("[DoorRestore106] Normalized B door height "+local.y+" -> "+deckY);
                local.y=deckY;
                inst.transform.position=ship.TransformPoint(local);
            }
        }
        var parent=inst.GetComponent<AutoParentToShip>();if(parent!=null){parent.overrideOffset=true;parent.positionOffset=local;parent.rotationOffset=euler;}
    }

    // ES3 helpers used only for unlockable-keyed vanilla furniture pose.
    private static MethodInfo? ES3Method(string name,bool generic,int nargs)
    { var t=FindType("ES3"); if(t==null)return null; return t.GetMethods(BindingFlags.Public|BindingFlags.Static).FirstOrDefault(m=>m.Name==name&&m.IsGenericMethodDefinition==generic&&m.GetParameters().Length==nargs&&m.GetParameters()[0].ParameterType==typeof(string)&&m.GetParameters()[nargs-1].ParameterType==typeof(string)); }
    /// <summary>
    /// Reports false when ES3 or KeyExists is unavailable.
    /// </summary>
    private static bool Has(string key,string slot){var m=ES3Method("KeyExists",false,2);return m!=null&&(bool)m.Invoke(null,new object[]{key,slot});}
    /// <summary>
    /// Throws when ES3.Load is missing. Callers catch this.
    /// </summary>
    private static T Read<T>(string key,string slot)
    {
        var m=ES3Method("Load",true,2); if(m==null)throw new MissingMethodException("ES3.Load");
        var g=m.MakeGenericMethod(typeof(T)); return (T)g.Invoke(null,new object[]{key,slot});
    }
    private static void Write<T>(string key,T value,string slot)
    {
        var m=ES3Method("Save",true,3); if(m==null)throw new MissingMethodException("ES3.Save");
        var g=m.MakeGenericMethod(typeof(T)); g.Invoke(null,new object[]{key,value,slot});
    }

    /// <summary>
    /// Returns a saved pose only when the Moved flag is true and both position and rotation keys
    /// exist. For the door it chooses between world and ship-local readings and may correct the
    /// height. Any read error is logged and gives false.
    /// </summary>
    private static bool TryReadVanillaPose(string key, out SavedPose pose)
    {
        pose = default;
        string? slot = Slot;
        string display = DisplayName(key);
        if (string.IsNullOrEmpty(slot)) return false;
        try
        {
            if (!Has("ShipUnlockMoved_" + display, slot!) || !Read<bool>("ShipUnlockMoved_" + display, slot!)) return false;
            if (!Has("ShipUnlockPos_" + display, slot!) || !Has("ShipUnlockRot_" + display, slot!)) return false;
            Vector3 position = Read<Vector3>("ShipUnlockPos_" + display, slot!);
            Vector3 euler = Read<Vector3>("ShipUnlockRot_" + display, slot!);
            pose.localPosition = position;
            pose.localEuler = euler;
            // A door pose may have been saved as a world position. Use the
            // ship-local interpretation when that one lands in the cabin and
            // fits it better.
            if(key==Door&&StartOfRound.Instance!=null&&StartOfRound.Instance.elevatorTransform!=null)
            {
                var elevator=StartOfRound.Instance.elevatorTransform;
                var cabin=CabinDoorLocal(elevator);
                var localCandidate=elevator.InverseTransformPoint(position);
                bool localInCabin=IsDoorInCabin(localCandidate,cabin);
                bool worldInCabin=IsDoorInCabin(position,cabin);
                // The ship-local reading wins when it falls in the cabin and the raw value does
                // not, or when it lies closer to the cabin spot. The rotation is then made
                // relative to the ship as well.
                if(localInCabin&&(!worldInCabin||Vector3.Distance(localCandidate,cabin)<Vector3.Distance(position,cabin)))
                {
                    pose.localPosition=localCandidate;
                    pose.localEuler=(Quaternion.Inverse(elevator.rotation)*Quaternion.Euler(euler)).eulerAngles;
                }
            }
            // A cabin door at the wrong height gets the deck height; X/Z and
            // yaw are kept, and the corrected pose is queued for saving.
            if(key==Door&&StartOfRound.Instance!=null&&StartOfRound.Instance.elevatorTransform!=null)
            {
                var cabin=CabinDoorLocal(StartOfRound.Instance.elevatorTransform);
                // Example: a cabin door saved at local Y 1.4 with deck height 0.18 becomes Y 0.18,
                // and on the server the corrected pose is queued for Flush.
                if(IsDoorInCabin(pose.localPosition,cabin)&&Mathf.Abs(pose.localPosition.y-cabin.y)>0.25f)
                {
                    float oldY=pose.localPosition.y;pose.localPosition.y=cabin.y;
                    if(IsServer) pending[Door]=pose;
                    log?.LogWarning("[DoorRestore106] Corrected floating door height "+oldY+" -> "+cabin.y+" (X/Z/yaw preserved)");
                }
            }
            return true;
        }
        catch (Exception e) { log?.LogWarning("[NativeSpecial2488] Vanilla pose read failed: " + e.Message); return false; }
    }

    private static void AfterVanillaSave() => Flush();
    /// <summary>
    /// Writes each queued pose under the display-name keys of the open save. It needs the save-open
    /// flag, a ready server with queued poses and an existing slot file.
    /// </summary>
    internal static void Flush()
    {
        // Strict Vanilla++ rule: never open/close or mutate the company ES3
        // slot unless this exact GameNetworkManager.SaveGameValues call is live.
        if(!CozyRoomRuntime.CzState.czVanillaSaveOpen) return;
        if(!NativeReady||!IsServer||pending.Count==0)return;
        string? slot=Slot;if(string.IsNullOrEmpty(slot)||!File.Exists(Path.Combine(Application.persistentDataPath,slot!)))return;
        // The loop runs over a snapshot, because entries are removed during it.
        foreach(var kv in pending.ToArray())
        {
            try
            {
                string display = DisplayName(kv.Key);
                Write("ShipUnlockMoved_"+display,true,slot!);
                // Other keys are written as their stored local pose. The door is converted to
                // world space first.
                Vector3 writePos=kv.Value.localPosition, writeRot=kv.Value.localEuler;
                // The door pose is stored in world space; convert from the
                // ship-local pose only at the ES3 boundary.
                if(kv.Key==Door && StartOfRound.Instance!=null && StartOfRound.Instance.elevatorTransform!=null)
                { var e=StartOfRound.Instance.elevatorTransform; writePos=e.TransformPoint(kv.Value.localPosition); writeRot=(e.rotation*Quaternion.Euler(kv.Value.localEuler)).eulerAngles; }
                Write("ShipUnlockPos_"+display,writePos,slot!);
                Write("ShipUnlockRot_"+display,writeRot,slot!);
                // A position that does not read back equal throws, which keeps the entry queued
                // for a later save.
                if(Read<Vector3>("ShipUnlockPos_"+display,slot!)!=writePos) throw new InvalidOperationException("Vanilla ES3 position read-back mismatch");
                pending.Remove(kv.Key);
            }
            catch(Exception e){if(lastSaveWarningFrame!=Time.frameCount){lastSaveWarningFrame=Time.frameCount;log?.LogError("[NativeSpecial2488] Save failed; keeping unsaved pose: "+e);}}
        }
    }
}
