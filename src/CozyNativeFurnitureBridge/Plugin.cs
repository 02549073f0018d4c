/*
 * Registers each purchasable catalog item as a network prefab and shop unlockable through
 * LethalLib, mostly through reflection, and forwards Unity's Update, LateUpdate and quit callbacks
 * to the other native modules. Awake installs those modules in a fixed order and runs
 * RegisterNativePrefabs once before and once after czNativePhase is set to 1. For each item it
 * parents the original visual, lowers it to the floor, fits a placement BoxCollider, merges a
 * preview mesh, wires PlaceableShipObject members and registers an UnlockableItem. Each success is
 * stored in the registered dictionary, and that same dictionary object is handed to
 * NativeMallDelivery.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Unity.Netcode;

namespace CozyNativeFurnitureBridge {
    /// <summary>
    /// The two hard dependencies make BepInEx load the catalog mod and LethalLib before this
    /// plugin, so the reflection lookups can find their types; if either is absent, BepInEx does
    /// not load this plugin.
    /// </summary>
    [BepInPlugin("com.velnetro.cozyroom.nativebridge", "CozyRoom Integrated Native Furniture", "0.3.219")]
    [BepInDependency("com.velnetro.cozyroom", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Same logger as Logger, handed to each module's Install call.
        /// </summary>
        internal ManualLogSource LogSource;
        /// <summary>
        /// Maps a catalog id to the UnlockableItem instance registered for it, compared ordinally
        /// (exact, case-sensitive, culture-free); filled by RegisterNativePrefabs.
        /// </summary>
        internal readonly Dictionary<string, object> registered = new Dictionary<string, object>(StringComparer.Ordinal);

        /// <summary>
        /// All installs share one try block, so an exception from any step skips every later step,
        /// including the second registration pass, and is only logged; whatever was installed
        /// before it stays active.
        /// </summary>
        void Awake() {
            LogSource = Logger;
            Logger.LogWarning("[Native0326] Vanilla B only; original seat trigger installed on prefab before NGO spawn; original E portal and laptop preserved.");
            Logger.LogWarning("[NativeBridge] AUTO MODE active: attempting native LethalLib registrations of all supported imported CozyRoom models. Experimental; test on a COPY of a save.");
            try {
                NativeBathWater.Install(LogSource);
                NativeMiSideSeats.Install(LogSource);
                NativeSeatCamera.Install(LogSource);
                NativePortalComfort.Install(LogSource);
                NativeSaveResetHooks.Install(LogSource);
                NativeMallPresentation.Install(LogSource);

                // Throws, and so ends this sequence, when a required type or method is absent;
                // failures of single items are logged inside and do not throw out.
                RegisterNativePrefabs();
                // Receives the plugin and the dictionary as filled by the first pass.
                NativeMallDelivery.Install(this, registered);
                NativeFreshRoomCleanup.Install(LogSource);
                NativePerItemStorage.Install(LogSource);
                NativePlacementAssist.Install(LogSource);
                NativePlacementSound.Install(LogSource);
                NativeShipAnchorGuard.Install(LogSource);
                NativeSpecialFurniture.Install(LogSource);
                CozyRoomRuntime.CzState.czNativePhase = 1;
                // Runs the whole registration pass again now that czNativePhase is 1; CzNativeSkip
                // is asked again for every id.
                RegisterNativePrefabs();
                NativeBathToiletSync.Install(LogSource);
                LegacyPlacementGuard.Install(LogSource);
            } catch (Exception ex) {
                Logger.LogError("[NativeBridge] Auto registration stopped; original CozyRoom furniture remains unchanged. " + ex);
            }
        }

        /// <summary>
        /// The ticks run in this fixed order with no try around them, so an exception in one skips
        /// the remaining calls for that frame.
        /// </summary>
        void Update() {
            NativeMallDelivery.Tick();
            CozyRoom.CozyShelfStorageSync.Tick();
            CozyRoom.CozyTableDrawerSync.Tick();
            NativeSpecialFurniture.Tick();
            NativeBathToiletSync.Tick();
            NativeBathWater.PollLocalInteraction();
            LegacyPlacementGuard.Tick();
            NativeSeatCamera.Update();
        }
        /// <summary>
        /// Runs after every Update of the frame, so the seat camera sees the positions set during
        /// Update.
        /// </summary>
        void LateUpdate() {
            NativeSeatCamera.LateUpdate();
        }

        /// <summary>
        /// On quit the camera is restored before the delivery and special-furniture modules flush.
        /// </summary>
        void OnApplicationQuit() {
            NativeSeatCamera.Restore();
            NativeMallDelivery.Flush();
            NativeSpecialFurniture.Flush();
        }

        /// <summary>
        /// Resolves every needed type and method by name across loaded assemblies and throws
        /// InvalidOperationException if a required one is absent. It then walks the catalog's
        /// static AllItems, skipping null items, empty ids, items not in the shop, CzNativeSkip ids
        /// and ids with no adapter. Each remaining item is built in its own try, so one failing
        /// item is logged and the loop goes on.
        /// </summary>
        void RegisterNativePrefabs() {
            // Every imported CozyRoom GLB receives the original MeshFilter, MeshRenderer,
            // material submeshes, Collider and a vanilla PlaceableShipObject component.
            Type catalog = FindType("CozyRoom.CozyCatalog");
            Type importer = FindType("CozyRoom.CozyImportedFurniture");
            // ObjLoader and CozyGLBDeskModels are not in the null check below; if either is
            // absent, CallStatic returns null for its desk id and that item fails with the
            // missing-mesh exception.
            Type original = FindType("CozyRoom.ObjLoader");
            Type DeskFactory = FindType("CozyRoom.CozyGLBDeskModels");
            Type networkPrefabs = FindType("LethalLib.Modules.NetworkPrefabs");
            Type unlockables = FindType("LethalLib.Modules.Unlockables");
            Type placeableShipObject = FindType("PlaceableShipObject");
            Type autoParent = FindType("AutoParentToShip");
            if (catalog == null || importer == null || networkPrefabs == null || unlockables == null || placeableShipObject == null || autoParent == null)
                throw new InvalidOperationException("Missing loaded CozyRoom, LethalLib, or vanilla component class. Install LethalLib and Pocket Room Library; do not replace CozyRoom.dll.");
            // Takes the first static method, public or not, with this name and exactly one
            // parameter, in reflection order.
            MethodInfo createPrefab = FindMethod(networkPrefabs, "CreateNetworkPrefab", 1);
            Type unlockableType = FindType("UnlockableItem");
            MethodInfo register = null;
            // Only the six-parameter public static RegisterUnlockable whose first parameter is
            // UnlockableItem and whose second is an enum is accepted; that enum type is later read
            // back from this method.
            foreach (MethodInfo m in unlockables.GetMethods(BindingFlags.Public | BindingFlags.Static)) {
                ParameterInfo[] ps = m.GetParameters();
                if (m.Name == "RegisterUnlockable" && ps.Length == 6 && unlockableType != null && ps[0].ParameterType == unlockableType && ps[1].ParameterType.IsEnum) { register = m; break; }
            }
            MethodInfo supported = FindMethod(importer, "IsSupported", 1);
            MethodInfo purchasable = FindMethod(catalog, "IsFurnitureAvailableInShop", 1);
            MethodInfo spawn = FindMethod(importer, "Spawn", 2);
            FieldInfo allItems = catalog.GetField("AllItems", BindingFlags.Public | BindingFlags.Static);
            if (createPrefab == null || register == null || supported == null || spawn == null || allItems == null || unlockableType == null || purchasable == null) throw new InvalidOperationException("Required API missing; safe exit. Please send BepInEx log to verify exact versions.");
            // A null field value or a value that is not IEnumerable both end the pass here.
            IEnumerable items = allItems.GetValue(null) as IEnumerable;
            if (items == null) throw new InvalidOperationException("Cozy Catalog is empty.");
            Type storeType = register.GetParameters()[1].ParameterType;
            if (!storeType.IsEnum) throw new InvalidOperationException("LethalLib StoreType signature unexpected.");
            // Counts only items of this pass that got through registered.Add.
            int ok = 0;
            foreach (object item in items) {
                if (item == null) continue;
                string id = ReadString(item, "id");
                if (string.IsNullOrEmpty(id)) continue;
                // This call, CzNativeSkip and IsSupported run outside the per-item try, so an
                // exception from any of them, or a non-bool result, aborts the whole pass and
                // reaches Awake's catch.
                if (!(bool)purchasable.Invoke(null, new object[] { item })) continue;
                if (CozyRoomRuntime.CzState.CzNativeSkip(id)) continue;
                // These three ids skip IsSupported because they have their own visual builders
                // below.
                bool deskModel = id == "cozy_pink_desk";
                bool woodDeskModel = id == "cozy_wood_desk";
                bool turntableModel = id == "cozy_turntable";
                // IsSupported is only invoked when none of the three special flags is set.
                if (!deskModel && !woodDeskModel && !turntableModel && !(bool)supported.Invoke(null, new object[] { id })) {
                    Logger.LogWarning("[NativeBridge] No imported GLB adapter for shop furniture: " + id + ". This item remains custom-placement only.");
                    continue;
                }
                try {
                    // The prefab name is a fixed prefix plus the id; the result must be a
                    // GameObject that already carries a NetworkObject, or this item is abandoned.
                    GameObject prefab = createPrefab.Invoke(null, new object[] { "CozyNativeTest_v1_" + id }) as GameObject;
                    if (prefab == null || prefab.GetComponent<NetworkObject>() == null) throw new InvalidOperationException("LethalLib could not produce a registered NetworkObject prefab.");
                    prefab.AddComponent<CozyRoom.CozyFurniturePresence>();

                    // Attach the original mesh first so PlaceableShipObject can receive a real MeshFilter.
                    GameObject visual = deskModel ? CallStatic(original, "LoadDeskModel", prefab.transform, Vector3.zero, 0.0f) as GameObject
                        : turntableModel ? CozyRoom.CozyTurntableFurniture.CreateVisual(prefab.transform)
                        : woodDeskModel ? CallStatic(DeskFactory, "SpawnWoodDesk", prefab.transform) as GameObject
                        : spawn.Invoke(null, new object[] { id, prefab.transform }) as GameObject;
                    // Builder chosen by id: pink desk through ObjLoader.LoadDeskModel at the
                    // origin with zero rotation, turntable through CreateVisual, wood desk through
                    // SpawnWoodDesk, everything else through the importer's Spawn(id, parent).
                    if (visual == null) throw new InvalidOperationException("Original GLB mesh missing.");
                    // Resets the local pose so the floor shift below is measured from the prefab
                    // root itself.
                    visual.transform.localPosition = Vector3.zero; visual.transform.localRotation = Quaternion.identity;
                    if (id == "cozy_bath") {
                        prefab.AddComponent<NativeBathWater>();
                    }

                    // Some imported GLBs have their mesh origin several centimeters above
                    // the source collider. Native placement uses the collider as the ground
                    // pivot, so place the collider/floor at y≈0 and let the mesh rise naturally.
                    float localMinimumY = GetLocalVisualMinimumY(visual, prefab.transform);
                    // Example: a lowest point at y 0.10 shifts the visual by -0.10 so its base
                    // sits at y 0, and a lowest point at -0.20 raises it by 0.20. Offsets of 0.025
                    // or less count as grounded, and offsets of 3 or more are left unchanged.
                    if (Mathf.Abs(localMinimumY) > 0.025f && Mathf.Abs(localMinimumY) < 3.0f) {
                        visual.transform.localPosition += Vector3.up * (-localMinimumY);
                    }

                    // B is native now. Remove the movable X component entirely; keeping it beside
                    // PlaceableShipObject can let vanilla grabbing dominate allowPlacementOnCounters.
                    Type movableType = FindType("CozyRoom.MovableCozyObject");
                    if (movableType != null) {
                        // DestroyImmediate is used because Destroy is deferred to the end of the
                        // frame and would leave the component present while this prefab is still
                        // being set up and registered.
                        foreach (Component c in visual.GetComponentsInChildren(movableType, true)) if (c != null) UnityEngine.Object.DestroyImmediate(c);
                    }

                    // AutoParentToShip sits on the prefab root, while the placement collider,
                    // PlaceableShipObject and the tag and layer live on a separate child, away
                    // from the visual hierarchy.
                    Component parent = prefab.AddComponent(autoParent);
                    GameObject colliderRoot = new GameObject("CozyNative_" + id + "_PlacementCollider");
                    colliderRoot.transform.SetParent(prefab.transform, false);
                    colliderRoot.layer = 26;
                    colliderRoot.tag = "PlaceableObject";
                    Component placeable = colliderRoot.AddComponent(placeableShipObject);
                    // The return value is ignored here, unlike the required members below, so an
                    // absent overrideOffset member does not fail the item.
                    SetMember(parent, "overrideOffset", true);

                    // The source box is searched on the visual root first, then in its children;
                    // it is the fallback for fitting and the bath's box later.
                    BoxCollider source = visual.GetComponent<BoxCollider>();
                    if (source == null) source = visual.GetComponentInChildren<BoxCollider>();
                    if (source == null) throw new InvalidOperationException("GLB collider missing; refusing incomplete vanilla prefab.");
                    BoxCollider placement = colliderRoot.AddComponent<BoxCollider>();
                    // Fit the selection box to the finished visual mesh, not merely
                    // to the source collider. This keeps B/X physically aligned with
                    // every desk, shelf, rug, sofa, fridge and large furniture model.
                    FitRootSelectionCollider(prefab.transform, visual, placement, source);
                    // Moves the fitted center onto the child transform and zeroes the collider
                    // center. Example: a fitted center of (0, 0.45, 0) puts colliderRoot at y
                    // 0.45, and yOffset below becomes 0.45.
                    Vector3 finalColliderCenter = placement.center;
                    colliderRoot.transform.localPosition = finalColliderCenter;
                    placement.center = Vector3.zero;
                    if (id == "cozy_bath") {
                        // Keep the natural bowl/toilet hollow. Do not use a filled source
                        // box as a solid: it blocks players and requires deleting the tub.
                        ConfigureBathHollowCollision(prefab, visual, source);
                    }

                    // Local-tested furniture behavior assigned on its registered network prefab.
                    if (id == "cozy_toilet") {
                        // Sizes only grow: a fitted toilet box of 0.8 x 1.4 x 0.9 becomes 1.05 x
                        // 1.4 x 1.10.
                        Vector3 toiletSize = placement.size;
                        placement.size = new Vector3(Mathf.Max(toiletSize.x, 1.05f), Mathf.Max(toiletSize.y, 1.25f), Mathf.Max(toiletSize.z, 1.10f));
                    }
                    if (id == "cozy_toilet_paper_holder") {
                        Vector3 paperHolderSize = placement.size;
                        // Same grow-only rule for the paper holder, with minimums of 0.38 x 0.38 x
                        // 0.24.
                        placement.size = new Vector3(Mathf.Max(paperHolderSize.x, 0.38f), Mathf.Max(paperHolderSize.y, 0.38f), Mathf.Max(paperHolderSize.z, 0.24f));
                    }
                    // The merged preview mesh is preferred; if it is null, the first MeshFilter
                    // under the visual is used, including inactive ones.
                    MeshFilter mesh = BuildCombinedPreviewMesh(prefab.transform, visual) ?? visual.GetComponentInChildren<MeshFilter>(true);
                    // The renderer is only an extra candidate for mainMesh: MeshRenderer first,
                    // then SkinnedMeshRenderer.
                    Component renderer = (Component)visual.GetComponentInChildren<MeshRenderer>(true) ?? visual.GetComponentInChildren<SkinnedMeshRenderer>(true);
                    if (mesh == null) throw new InvalidOperationException("Imported GLB did not produce a MeshFilter required by vanilla mainMesh.");
                    // Validate every required vanilla PlaceableShipObject link explicitly.
                    if (!AssignUnityReference(placeable, "parentObject", parent)) throw new InvalidOperationException("PlaceableShipObject.parentObject type mismatch: " + ExpectedMemberType(placeable, "parentObject"));
                    if (!AssignUnityReference(placeable, "placeObjectCollider", placement)) throw new InvalidOperationException("PlaceableShipObject.placeObjectCollider type mismatch: " + ExpectedMemberType(placeable, "placeObjectCollider"));
                    if (!AssignUnityReference(placeable, "mainTransform", prefab.transform)) throw new InvalidOperationException("PlaceableShipObject.mainTransform missing or incompatible");
                    // yOffset is the box center height with 0.05 as its floor; a box centred at y
                    // 0.02 still gets 0.05.
                    if (!SetMember(placeable, "yOffset", Mathf.Max(0.05f, finalColliderCenter.y))) throw new InvalidOperationException("PlaceableShipObject.yOffset missing or incompatible");
                    // Wall items are two exact ids plus three id prefixes; they get wall placement
                    // and no counter placement, and every other item gets the reverse. Both writes
                    // ignore a missing member.
                    bool wallOrientedItem = id == "cozy_toilet_paper_holder"
                        || id == "cozy_wall_shelf";
                    wallOrientedItem |= id.StartsWith("lc_bath_mirror_", StringComparison.Ordinal)
                        || id.StartsWith("lc_wallshelf_", StringComparison.Ordinal)
                        || id.StartsWith("lc_sconce_", StringComparison.Ordinal);
                    SetMember(placeable, "AllowPlacementOnWalls", wallOrientedItem);
                    SetMember(placeable, "AllowPlacementOnCounters", !wallOrientedItem);

                    // Vanilla PlaceableShipObject actually declares mainMesh as
                    // UnityEngine.MeshFilter. Supplying a Renderer, Transform or Collider
                    // causes "Cannot set value of type ... into ... MeshFilter".
                    if (!AssignUnityReference(placeable, "mainMesh", mesh, renderer, visual.transform, source)) throw new InvalidOperationException("PlaceableShipObject.mainMesh type mismatch: expected " + ExpectedMemberType(placeable, "mainMesh") + "; supplied MeshFilter=" + mesh.GetType().FullName);

                    // Only added when colliderRoot has no AudioSource yet; playOnAwake off keeps
                    // it silent until played, and spatialBlend 1.0 makes it fully 3D, so volume
                    // and pan follow the listener's position.
                    if (colliderRoot.GetComponent<AudioSource>() == null) { AudioSource src = colliderRoot.AddComponent<AudioSource>(); src.playOnAwake = false; src.spatialBlend = 1.0f; }

                    // CozyRoom still uses its own MiSide/procedural 'E'
                    // interaction system for several comfort items. The
                    // native mall entry must preserve that original
                    // behavior; only the network/placement
                    // surface becomes vanilla-compatible.
                    bool seatPrefabReady = NativeMiSideSeats.PreparePrefab(prefab, id);
                    if (id == "cozy_toilet" && !seatPrefabReady) throw new InvalidOperationException("Original MiSide seat prefab unavailable for Basic Toilet; refusing a broken seat.");
                    if (turntableModel)
                        CozyRoom.CozyTurntableFurniture.AttachPrefab(prefab);

                    // Creates a fresh UnlockableItem through its parameterless constructor; name
                    // and prefab are required, and the later fields are written without checking
                    // the result.
                    object info = Activator.CreateInstance(unlockableType);
                    // The toilet gets a fixed network name; every other item takes the catalog
                    // name, which is null if that member is not a string.
                    string networkName = id == "cozy_toilet" ? "Basic Toilet" : ReadString(item, "name");
                    if (!SetMember(info, "unlockableName", networkName) || !SetMember(info, "prefabObject", prefab)) throw new InvalidOperationException("UnlockableItem required fields missing.");
                    // SetMember cannot write null and rejects any value of the wrong type, so each
                    // of these writes is skipped silently when its member is missing or mistyped.
                    SetMember(info, "unlockableType", 1); SetMember(info, "spawnPrefab", false); SetMember(info, "IsPlaceable", true); SetMember(info, "canBeStored", true); SetMember(info, "alwaysInStock", false); SetMember(info, "maxNumber", 10); SetMember(info, "alreadyUnlocked", false); SetMember(info, "inStorage", false);
                    int price = ReadInt(item, "priceCredits", 80);
                    // Passes the StoreType value 0, null for the three middle arguments and -1 as
                    // the last.
                    register.Invoke(null, new object[] { info, Enum.ToObject(storeType, 0), null, null, null, -1 });
                    // Dictionary.Add throws on an id that is already present; that exception
                    // reaches the per-item catch after RegisterUnlockable has already run for the
                    // id.
                    registered.Add(id, info); ok++;
                } catch (Exception ex) { Logger.LogError("[NativeBridge] " + id + " registration failed: " + ex); }
            }
            // The count covers only this pass.
            Logger.LogWarning("[NativeBridge] Registered " + ok + " native prefabs. NativeMall shop delivery enabled for supported furniture; existing CozyMall save data is NOT migrated. Native X storage and multiplayer still require in-game validation.");
        }

        /// <summary>
        /// Finds the first MeshFilter under the visual whose name contains the bowl marker,
        /// ignoring case, and requires at least 100 entries in its index array. That index array
        /// has three entries per triangle, so at least 34 triangles are needed.
        /// </summary>
        void ConfigureBathHollowCollision(GameObject prefab, GameObject visual, BoxCollider originalBox) {
            if (prefab == null || visual == null || originalBox == null)
                throw new InvalidOperationException("Bath hollow collider requires the original GLB and bounds.");

            MeshFilter bowl = null;
            foreach (MeshFilter filter in visual.GetComponentsInChildren<MeshFilter>(true)) {
                if (filter != null && filter.sharedMesh != null &&
                    filter.name.IndexOf("bath_finel", StringComparison.OrdinalIgnoreCase) >= 0) { bowl = filter; break; }
            }
            if (bowl == null || bowl.sharedMesh == null || bowl.sharedMesh.triangles.Length < 100)
                throw new InvalidOperationException("Original Bath bowl mesh missing. Refusing hollow collider fallback to a solid block.");

            // Normal Bath has no vanilla Rigidbody. Reusing its exact visual mesh preserves the
            // tub hole. Making it convex makes a blocking full-tub volume; keep natural material
            // layout. The trigger box is selection/placement only.
            if (prefab.GetComponentInChildren<Rigidbody>(true) == null) {
                MeshCollider hollow = bowl.gameObject.AddComponent<MeshCollider>();
                hollow.sharedMesh = bowl.sharedMesh;
                hollow.convex = false;
                hollow.isTrigger = false;
                hollow.enabled = true;
                // The source box becomes a trigger, so it still answers queries but no longer
                // fills the tub's hollow.
                originalBox.isTrigger = true;
                return;
            }

            // Last-resort fallback only: five separate walls preserve the central pocket.
            AddBathShellBox(prefab.transform, "CeramicFloor", new Vector3(0.0f, 0.16f, 0.0f), new Vector3(1.02f, 0.14f, 3.05f));
            AddBathShellBox(prefab.transform, "LeftWall", new Vector3(-0.66f, 0.71f, 0.0f), new Vector3(0.20f, 0.91f, 3.10f));
            AddBathShellBox(prefab.transform, "RightWall", new Vector3(0.66f, 0.71f, 0.0f), new Vector3(0.20f, 0.91f, 3.10f));
            AddBathShellBox(prefab.transform, "FrontWall", new Vector3(0.0f, 0.75f, 1.73f), new Vector3(1.32f, 0.93f, 0.30f));
            AddBathShellBox(prefab.transform, "BackWall", new Vector3(0.0f, 0.75f, -1.73f), new Vector3(1.32f, 0.93f, 0.30f));

            originalBox.isTrigger = true;
            Logger.LogWarning("[BathHollow2461] Rigidbody present; using 5-part hollow compound collider instead of a convex solid.");
        }
        /// <summary>
        /// Each wall is its own child object with a single BoxCollider, positioned by the
        /// collider's center rather than by the transform.
        /// </summary>
        static void AddBathShellBox(Transform parent, string name, Vector3 center, Vector3 size) {
            GameObject part = new GameObject("CozyBath_Physics_" + name);
            part.transform.SetParent(parent, false);
            // Keep walls on the same physical layer as the original GLB. A
            // separate layer is not guaranteed to be in vanilla's ship
            // collision mask, which caused players to walk through the tub.
            part.layer = 0;
            BoxCollider box = part.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }
        /// <summary>
        /// Bakes every part that has an enabled MeshRenderer into one mesh in prefab-root space,
        /// one CombineInstance per submesh, and merges them into a single submesh. It returns null
        /// when there are no parts or when anything throws, so the caller falls back to the first
        /// original MeshFilter.
        /// </summary>
        MeshFilter BuildCombinedPreviewMesh(Transform prefabRoot, GameObject visual) {
            // Managed ghost only: real native pickup remains strictly vanilla.
            try {
                List<CombineInstance> combine = new List<CombineInstance>();
                long vertexBudget = 0;
                int treeParts = 0;
                foreach (MeshFilter filter in visual.GetComponentsInChildren<MeshFilter>(true)) {
                    if (filter == null || filter.sharedMesh == null || filter.sharedMesh.vertexCount <= 0) continue;
                    MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                    if (renderer == null || !renderer.enabled) continue;
                    Mesh m = filter.sharedMesh;
                    int sub = Mathf.Max(1, m.subMeshCount);
                    for (int si = 0; si < sub; si++) {
                        // The matrix takes each part from its own space through world space into
                        // prefab-root space, so the baked mesh lines up with the prefab root.
                        combine.Add(new CombineInstance {
                            mesh = m,
                            subMeshIndex = si,
                            transform = prefabRoot.worldToLocalMatrix * filter.transform.localToWorldMatrix
                        });
                        // The budget counts a mesh's vertices once per submesh: a 10,000-vertex
                        // mesh with 3 submeshes adds 30,000.
                        vertexBudget += m.vertexCount;
                        if (combine.Count > 2048 || vertexBudget > 2500000)
                            throw new InvalidOperationException("Preview mesh safety budget exceeded, objects=" + combine.Count);
                    }
                    treeParts++;
                }
                if (combine.Count < 1) return null;
                Mesh preview = new Mesh();
                preview.name = "CozyNative_AllPartsGhost_" + visual.name;
                // 32-bit indices let the merged mesh exceed 65,535 vertices.
                preview.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                preview.CombineMeshes(combine.ToArray(), true, true);
                if (preview.vertexCount <= 0) throw new InvalidOperationException("Combined ghost has no vertices");
                preview.RecalculateBounds();
                // The object has a MeshFilter but no renderer, so the merged mesh does not draw by
                // itself; it exists to be assigned as mainMesh.
                GameObject previewObject = new GameObject("__CozyNative_CombinedGhostMesh_NoRenderer");
                previewObject.transform.SetParent(prefabRoot, false);
                previewObject.transform.localPosition = Vector3.zero;
                previewObject.transform.localRotation = Quaternion.identity;
                previewObject.transform.localScale = Vector3.one;
                MeshFilter outFilter = previewObject.AddComponent<MeshFilter>();
                outFilter.sharedMesh = preview;
                return outFilter;
            } catch (Exception ex) {
                Logger.LogWarning("[NativeGhost] Could not merge entire preview; falling back to first original mesh. " + ex);
                return null;
            }
        }
        /// <summary>
        /// Moves the eight corners of each mesh's local bounds into root space and keeps the lowest
        /// y, including inactive parts. With no meshes it returns 0, which the caller's 0.025
        /// threshold treats as no shift.
        /// </summary>
        static float GetLocalVisualMinimumY(GameObject visual, Transform root) { float m=float.PositiveInfinity; foreach (MeshFilter f in visual.GetComponentsInChildren<MeshFilter>(true)) { if (f==null||f.sharedMesh==null) continue; Bounds b=f.sharedMesh.bounds; Matrix4x4 T=root.worldToLocalMatrix*f.transform.localToWorldMatrix; Vector3 e=b.extents; for(int x=-1;x<=1;x+=2)for(int y=-1;y<=1;y+=2)for(int z=-1;z<=1;z+=2){Vector3 p=T.MultiplyPoint3x4(b.center+Vector3.Scale(e,new Vector3(x,y,z)));if(p.y<m)m=p.y;} } return float.IsPositiveInfinity(m)?0.0f:m; }
        /// <summary>
        /// Takes the world bounds of each renderer whose own GameObject is activeSelf and is not
        /// near zero in size, moves their eight corners into root space, and keeps the min and max.
        /// It falls back to the source collider's bounds when no renderer qualifies. Size is
        /// clamped to 0.15–8 on x and z and 0.15–6 on y, so a rug 0.05 thick gets a box 0.15 high.
        /// </summary>
        static void FitRootSelectionCollider(Transform prefabRoot, GameObject visual, BoxCollider target, BoxCollider fallback) { bool found=false;Vector3 lo=Vector3.zero,hi=Vector3.zero;foreach(Renderer r in visual.GetComponentsInChildren<Renderer>(true)){if(r==null||!r.gameObject.activeSelf)continue;Bounds b=r.bounds;if(b.size.sqrMagnitude<.00001f)continue;for(int i=0;i<8;i++){Vector3 w=b.center+Vector3.Scale(b.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));Vector3 l=prefabRoot.InverseTransformPoint(w);if(!found){lo=hi=l;found=true;}else{lo=Vector3.Min(lo,l);hi=Vector3.Max(hi,l);}}} if(!found&&fallback!=null){Bounds b=fallback.bounds;if(b.size.sqrMagnitude>.00001f)for(int i=0;i<8;i++){Vector3 w=b.center+Vector3.Scale(b.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));Vector3 l=prefabRoot.InverseTransformPoint(w);if(!found){lo=hi=l;found=true;}else{lo=Vector3.Min(lo,l);hi=Vector3.Max(hi,l);}}} if(!found)throw new InvalidOperationException("Cannot calculate native B-key selection collider bounds."); target.center=(lo+hi)*.5f;Vector3 s=hi-lo;target.size=new Vector3(Mathf.Clamp(s.x,.15f,8f),Mathf.Clamp(s.y,.15f,6f),Mathf.Clamp(s.z,.15f,8f));target.isTrigger=false;target.enabled=true; }

        /// <summary>
        /// Looks for an instance field first, then a writable instance property; returns null when
        /// neither exists.
        /// </summary>
        static System.Type MemberType(object target, string member) {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo f = target.GetType().GetField(member, flags);
            if (f != null) return f.FieldType;
            PropertyInfo p = target.GetType().GetProperty(member, flags);
            return p != null && p.CanWrite ? p.PropertyType : null;
        }
        /// <summary>
        /// Returns a fixed marker string for exception messages when the member is missing.
        /// </summary>
        static string ExpectedMemberType(object target, string member) {
            Type t = MemberType(target, member);
            return t == null ? "MISSING_MEMBER" : t.FullName;
        }
        /// <summary>
        /// Returns false when the member is missing. Otherwise each non-null candidate is tried as
        /// itself, its Transform and its GameObject. When the member type is a Renderer type, the
        /// Renderers in the candidate's children are also tried. The first successful write wins.
        /// </summary>
        static bool AssignUnityReference(object target, string member, params Component[] candidates) {
            System.Type expected = MemberType(target, member);
            if (expected == null) return false;
            foreach (Component candidate in candidates) {
                if (candidate == null) continue;
                // PlaceableShipObject.mainMesh must be a MeshFilter,
                // while parentObject expects an AutoParentToShip Component.
                if (expected.IsInstanceOfType(candidate) && SetMember(target, member, candidate)) return true;
                if (expected.IsInstanceOfType(candidate.transform) && SetMember(target, member, candidate.transform)) return true;
                if (expected.IsInstanceOfType(candidate.gameObject) && SetMember(target, member, candidate.gameObject)) return true;
                if (typeof(Renderer).IsAssignableFrom(expected)) {
                    foreach (Renderer renderer in candidate.GetComponentsInChildren<Renderer>(true)) {
                        if (renderer != null && expected.IsInstanceOfType(renderer) && SetMember(target, member, renderer)) return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// The first assembly in load order that defines the full name wins; a nested or partial
        /// name does not match.
        /// </summary>
        static Type FindType(string fullName) { foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) { Type t = a.GetType(fullName, false); if (t != null) return t; } return null; }
        static MethodInfo FindMethod(Type type, string name, int paramCount) { foreach (MethodInfo m in type.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static)) if (m.Name==name && m.GetParameters().Length==paramCount) return m; return null; }
        /// <summary>
        /// A null type or a missing method yields null instead of throwing; an overloaded name
        /// makes GetMethod throw AmbiguousMatchException.
        /// </summary>
        static object CallStatic(Type type, string name, params object[] args) { MethodInfo m = type?.GetMethod(name, BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static); return m == null ? null : m.Invoke(null, args); }
        static string ReadString(object obj, string name) { object v = ReadMember(obj, name); return v as string; }
        /// <summary>
        /// Only a boxed int is accepted; a long, float or missing member returns the backup value.
        /// </summary>
        static int ReadInt(object obj, string name, int backup) { object v = ReadMember(obj, name); return v is int ? (int)v : backup; }
        /// <summary>
        /// A field takes precedence over a property of the same name; a missing member yields null.
        /// </summary>
        static object ReadMember(object obj, string name) { BindingFlags f=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic; FieldInfo fi=obj.GetType().GetField(name,f); if(fi!=null)return fi.GetValue(obj); PropertyInfo pi=obj.GetType().GetProperty(name,f); return pi==null?null:pi.GetValue(obj,null); }
        /// <summary>
        /// IsInstanceOfType is false for null, so a null value is never written; a boxed value must
        /// match the member type exactly or by inheritance, with no numeric conversion.
        /// </summary>
        static bool SetMember(object obj, string name, object value) { BindingFlags f=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic; FieldInfo fi=obj.GetType().GetField(name,f); if(fi!=null&&fi.FieldType.IsInstanceOfType(value)){fi.SetValue(obj,value);return true;} PropertyInfo pi=obj.GetType().GetProperty(name,f); if(pi!=null&&pi.CanWrite&&pi.PropertyType.IsInstanceOfType(value)){pi.SetValue(obj,value,null);return true;} return false; }
    }
}
