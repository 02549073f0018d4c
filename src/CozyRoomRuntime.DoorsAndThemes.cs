/*
 * Supports a furnished-room mod in several ways: it gives hinged cabinet doors interact triggers,
 * themes wall and floor meshes with textures loaded from disk, and sets one door style for every
 * door in the active room. The door style goes through CzSetDoor or CzGuestDoor to CzApplyDoorAll,
 * CzStyleDoor and CzDoorPart; the host stores it, and CzDoorSnapshot sends it to a peer. For
 * theming, CzPlanarUV1 must run on a mesh before CzSetThemedMats, because the latter reads the uv2
 * and uv3 channels the former writes. Cached materials, the guest's door choice, the last saved
 * computer pose and the turntable motion live in static fields shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

internal sealed partial class CozyRoomRuntime
{
    internal partial struct CzState
    {
        /// <summary>
        /// Creates a trigger object beside the door, under the door's parent and at its local
        /// position, sized from the door's own BoxCollider, which the target must have. Interacting
        /// with it calls the drawer's OnInteract. The door is then renamed after the drawer so
        /// CzRebindDoorTriggers can find it by that exact name.
        /// </summary>
        public static void CzAddDoorPanelTrigger(GameObject target, CozyRoom.CozyInteractiveDrawer drawer)
        {
            GameObject panel = new GameObject("CabinetDoor_Panel_E");
            panel.transform.SetParent(target.transform.parent, false);
            panel.transform.localPosition = target.transform.localPosition;
            panel.layer = target.layer;
            panel.tag = "InteractTrigger";
            BoxCollider coll = panel.AddComponent<BoxCollider>();
            coll.isTrigger = true;
            coll.size = target.transform.GetComponent<BoxCollider>().size;
            InteractTrigger trig = panel.AddComponent<InteractTrigger>();
            trig.hoverIcon = CozyRoom.TeleportPatches.GetTransparentHoverSprite();
            trig.disabledHoverIcon = CozyRoom.TeleportPatches.GetTransparentHoverSprite();
            trig.interactable = true;
            trig.holdInteraction = false;
            trig.oneHandedItemAllowed = true;
            trig.twoHandedItemAllowed = true;
            trig.onInteract = new InteractEvent();
            trig.onInteract.AddListener(new UnityEngine.Events.UnityAction<GameNetcodeStuff.PlayerControllerB>(drawer.OnInteract));
            target.name = "CozyDoorE_" + drawer.gameObject.name;
        }
        /// <summary>
        /// Rebinding does nothing for drawers that do not rotate on a hinge. It registers the
        /// renamed door's trigger with the drawer, then points the panel found under the drawer at
        /// this drawer's OnInteract. Any exception is swallowed, so a partly built door is left as
        /// found.
        /// </summary>
        public static void CzRebindDoorTriggers(CozyRoom.CozyInteractiveDrawer drawer)
        {
            try
            {
                if (!drawer.rotateOnHinge) return;
                Transform parent = drawer.transform.parent;
                if (parent != null)
                {
                    Transform otherDoor = parent.Find("CozyDoorE_" + drawer.gameObject.name);
                    if (otherDoor != null)
                    {
                        InteractTrigger otherTrig = otherDoor.GetComponent<InteractTrigger>();
                        if (otherTrig != null) drawer.RegisterTrigger(otherTrig);
                    }
                }
                Transform panel = drawer.transform.Find("CabinetDoor_Panel_E");
                if (panel == null) return;
                InteractTrigger panelTrig = panel.GetComponent<InteractTrigger>();
                if (panelTrig == null) return;
                if (panelTrig.onInteract == null) panelTrig.onInteract = new InteractEvent();
                // Clearing before adding keeps exactly one listener from this call, so repeated
                // rebinds do not stack handlers and fire OnInteract several times per press.
                panelTrig.onInteract.RemoveAllListeners();
                panelTrig.onInteract.AddListener(new UnityEngine.Events.UnityAction<GameNetcodeStuff.PlayerControllerB>(drawer.OnInteract));
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Copies the main trigger's hover text onto the panel, so both show the same tip; a null
        /// main trigger or a missing panel leaves it unchanged.
        /// </summary>
        public static void CzCopyPanelTip(CozyRoom.CozyInteractiveDrawer drawer, InteractTrigger main)
        {
            if (main == null) return;
            Transform panel = drawer.transform.Find("CabinetDoor_Panel_E");
            if (panel == null) return;
            InteractTrigger pt = panel.GetComponent<InteractTrigger>();
            if (pt != null) pt.hoverTip = main.hoverTip;
        }
        /// <summary>
        /// A floorYRot of -1 means no stored floor rotation, so the current yaw is used. Otherwise
        /// the yaw is the stored value plus the item's offset plus 90; for example, a floorYRot of
        /// 0 and an offset of 0 give 90 degrees.
        /// </summary>
        public static float CzVanillaFloorYaw(GrabbableObject item)
        {
            if (item.floorYRot == -1) return item.transform.eulerAngles.y;
            return item.floorYRot + item.itemProperties.floorYOffset + 90f;
        }
        /// <summary>
        /// Runs only on the server and only for a shopping computer that has been moved. It queues
        /// the placed pose under its key and flushes it; errors are swallowed.
        /// </summary>
        public static void CzPersistComputerPlacement()
        {
            try
            {
                if (!CozyNativeFurnitureBridge.NativeSpecialFurniture.IsServer) return;
                if (CozyNativeFurnitureBridge.NativeSpecialFurniture.definitions == null)
                    return;
                UnlockableItem ui;
                if (!CozyNativeFurnitureBridge.NativeSpecialFurniture.definitions.TryGetValue("shopping_computer", out ui)) return;
                if (ui == null || !ui.hasBeenMoved) return;
                // A save happens only when the placed position or rotation differs from the last one
                // written. This avoids a flush on every call.
                if (ui.placedPosition == czPcLastPos && ui.placedRotation == czPcLastEuler) return;
                czPcLastPos = ui.placedPosition;
                czPcLastEuler = ui.placedRotation;
                CozyNativeFurnitureBridge.NativeSpecialFurniture.SavedPose pose = default(CozyNativeFurnitureBridge.NativeSpecialFurniture.SavedPose);
                pose.localPosition = ui.placedPosition;
                pose.localEuler = ui.placedRotation;
                CozyNativeFurnitureBridge.NativeSpecialFurniture.pending["shopping_computer"] = pose;
                CozyNativeFurnitureBridge.NativeSpecialFurniture.Flush();
            }
            catch (Exception) { }
        }
        public static void CzThemeErr(System.Exception ex)
        {
            CozyRoom.CozyRoomPlugin.Log?.LogWarning("[Themes] error: " + ex.ToString());
        }
        /// <summary>
        /// Looks for &lt;id&gt;.jpg in Assets/Themes beside the plugin assembly and caches the
        /// result per id. A missing file is cached as null, so later calls skip the disk check. A
        /// failure such as an unparsable tile file goes to the catch before caching, so the next
        /// call tries again.
        /// </summary>
        public static Material CzThemeMat(string id)
        {
            try
            {
                if (string.IsNullOrEmpty(id)) return null;
                if (czThemeCache == null) czThemeCache = new Dictionary<string, Material>();
                Material mat;
                if (czThemeCache.TryGetValue(id, out mat)) return mat;
                string asm = Path.GetDirectoryName(typeof(CozyRoom.CozyRoomPlugin).Assembly.Location);
                string dir = Path.Combine(asm, "Assets", "Themes");
                string path = Path.Combine(dir, id + ".jpg");
                if (File.Exists(path))
                {
                    // The 2x2 size is only a starting size that LoadImage replaces; mipmaps are on
                    // and Repeat wrap lets the pattern tile.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    ImageConversion.LoadImage(tex, File.ReadAllBytes(path));
                    tex.wrapMode = TextureWrapMode.Repeat;
                    mat = CozyRoom.CozyRoomManager.CreateHDRPMaterial(Color.white, tex, null);
                    // This exact name is how CzSetThemedMats tells theme slots from ordinary
                    // materials.
                    mat.name = "CzTheme";
                    // k is metres per repeat. It defaults to 2.5 and can be overridden by an
                    // invariant-culture number in <id>.tile; values below 0.05, zero and negatives
                    // included, fall back to 2.5. With k = 2.5 the scale is 0.4, so one image
                    // spans 2.5 UV units, which is 2.5 m on the planar UVs from CzPlanarUV1.
                    float k = 2.5f;
                    string tilePath = Path.Combine(dir, id + ".tile");
                    if (File.Exists(tilePath))
                        k = float.Parse(File.ReadAllText(tilePath).Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    if (k < 0.05f) k = 2.5f;
                    // The scale goes on both the HDRP base colour map and the main texture, so
                    // both texture properties get the same tiling.
                    mat.SetTextureScale("_BaseColorMap", new Vector2(1f / k, 1f / k));
                    mat.mainTextureScale = new Vector2(1f / k, 1f / k);
                }
                czThemeCache[id] = mat;
                CozyRoom.CozyRoomPlugin.Log?.LogInfo(mat == null ? "[Themes] missing file for " + id : "[Themes] loaded " + id);
                return mat;
            }
            catch (System.Exception ex) { CzThemeErr(ex); return null; }
        }
        /// <summary>
        /// The array uses slot 0 for the base material, slot i+1 for room i, and the last slot for
        /// the bathroom wall. Ceilings and null arrays are left untouched. Rooms whose slot lies
        /// past the array end are ignored, and a choice whose file is missing leaves the existing
        /// slot as it was.
        /// </summary>
        public static void CzTexturePalette(Material[] mats, bool floor, bool ceiling)
        {
            try
            {
                if (ceiling || mats == null) return;
                for (int i = 0; i < CozyRoom.CozyRoomThemes.RoomIds.Length; i++)
                {
                    string ch = CozyRoom.CozyComputerManager.GetRoomChoice(CozyRoom.CozyRoomThemes.RoomIds[i],
                        floor ? "floor" : "wall");
                    // The room at index 1 is themed only on the floor pass, and only by a choice
                    // starting with "bath_floor_"; its wall choices are never used here.
                    if (i == 1 && !(floor && ch != null && ch.StartsWith("bath_floor_", StringComparison.Ordinal))) continue;
                    if (ch == null) continue;
                    // A "_default" choice resets the room's slot to the base material in slot 0
                    // instead of loading a file.
                    if (ch.EndsWith("_default", StringComparison.Ordinal))
                    {
                        if (i + 1 < mats.Length) mats[i + 1] = mats[0];
                        continue;
                    }
                    Material m = CzThemeMat(ch);
                    if (m == null) continue;
                    if (i + 1 < mats.Length) mats[i + 1] = m;
                }
                // On the wall pass only, a bathroom wall choice starting with "bath_wall_" that is
                // not "_default" replaces the last slot.
                if (!floor)
                {
                    string b = CozyRoom.CozyComputerManager.GetRoomChoice("bathroom", "wall");
                    if (b != null && b.StartsWith("bath_wall_", StringComparison.Ordinal)
                        && !b.EndsWith("_default", StringComparison.Ordinal))
                    {
                        Material m = CzThemeMat(b);
                        if (m != null) mats[mats.Length - 1] = m;
                    }
                }
            }
            catch (System.Exception ex) { CzThemeErr(ex); }
        }
        /// <summary>
        /// After setting the materials, the mesh's main UVs are rebuilt from uv3, the saved
        /// original UVs. Every submesh whose material is a theme material then gets the planar uv2
        /// coordinates on its vertices. Each rebuild starts again from uv3, so switching a room
        /// back to default restores the original mapping. The shared mesh is edited, so every
        /// renderer using it sees the result.
        /// </summary>
        public static void CzSetThemedMats(Renderer r, Material[] mats)
        {
            r.sharedMaterials = mats;
            try
            {
                MeshFilter mf = r.gameObject.GetComponent<MeshFilter>();
                if (mf == null) return;
                Mesh m = mf.sharedMesh;
                if (m == null) return;
                Vector2[] nat = m.uv2;
                Vector2[] orig = m.uv3;
                // If uv2 is empty or its length differs from uv3, CzPlanarUV1 has not prepared
                // this mesh, so only the materials change.
                if (nat.Length == 0 || nat.Length != orig.Length) return;
                Vector2[] uv = new Vector2[orig.Length];
                for (int k = 0; k < orig.Length; k++) uv[k] = orig[k];
                for (int s = 0; s < mats.Length && s < m.subMeshCount; s++)
                {
                    UnityEngine.Object mo = mats[s];
                    if (mo == null) continue;
                    if (mo.name != "CzTheme") continue;
                    int[] t = m.GetTriangles(s);
                    // A vertex used by both a themed and an unthemed submesh ends up with planar
                    // UVs, because themed writes go over the copied originals.
                    foreach (int ix in t) if (ix < uv.Length) uv[ix] = nat[ix];
                }
                m.uv = uv;
            }
            catch (System.Exception ex) { CzThemeErr(ex); }
        }
        /// <summary>
        /// Each vertex is taken from the mesh's space to world space and then into roomRoot's local
        /// space, so every piece shares one coordinate frame.
        /// </summary>
        public static void CzPlanarUV1(Mesh mesh, Transform meshT, Transform roomRoot, bool floor)
        {
            try
            {
                Vector3[] v = mesh.vertices;
                Vector3[] n = mesh.normals;
                Vector2[] uv = mesh.uv;
                // uv3 keeps the mesh's own UVs, padded with zeros when the mesh has fewer, so
                // CzSetThemedMats can put them back on unthemed submeshes.
                Vector2[] orig = new Vector2[v.Length];
                for (int i = 0; i < orig.Length && i < uv.Length; i++) orig[i] = uv[i];
                // uv2 is planar in room space, one UV unit per metre, so the theme pattern runs on
                // across separate wall and floor pieces. Floors use XZ. A wall uses the plane it
                // lies in: ZY when its normal points mostly along X, otherwise XY.
                Vector2[] planar = new Vector2[v.Length];
                for (int i = 0; i < v.Length; i++)
                {
                    Vector3 p = roomRoot.InverseTransformPoint(meshT.TransformPoint(v[i]));
                    if (floor) { planar[i] = new Vector2(p.x, p.z); continue; }
                    // A vertex with no normal uses forward, which picks the XY plane. For example,
                    // a normal of (1, 0, 0.2) has |x| > |z|, so the UV becomes (z, y).
                    Vector3 d = i < n.Length ? roomRoot.InverseTransformDirection(meshT.TransformDirection(n[i])) : Vector3.forward;
                    planar[i] = Mathf.Abs(d.x) > Mathf.Abs(d.z) ? new Vector2(p.z, p.y) : new Vector2(p.x, p.y);
                }
                mesh.uv3 = orig;
                mesh.uv2 = planar;
            }
            catch (System.Exception ex) { CzThemeErr(ex); }
        }
        /// <summary>
        /// Only hinged doors with both objects present are handled. The panel is made first because
        /// it copies the door's current parent and local position; once the door moves under root
        /// with its world pose kept, the panel stays in the doorway.
        /// </summary>
        public static void CzDoorTriggerInDoorway(GameObject target, GameObject root, CozyRoom.CozyInteractiveDrawer drawer, bool hinged)
        {
            if (!hinged || target == null || root == null) return;
            if (drawer != null) CzAddDoorPanelTrigger(target, drawer);
            target.transform.SetParent(root.transform, true);
            if (drawer != null) drawer.hideOpenTriggerWhileHoldingItem = true;
        }
        /// <summary>
        /// Checked repeatedly; it makes an open door's collider stop blocking aim at items just
        /// behind it. Aim counts when the camera is within 5 m of the box (squared distance 25) and
        /// its forward ray hits the box within 5 m. A raycast on layer mask 64, triggers included,
        /// then needs a GrabbableObject no more than 1.6 m past that hit.
        /// </summary>
        public static void CzDoorLetItemsThrough(CozyRoom.CozyInteractiveDrawer drawer, Collider box)
        {
            try
            {
                if (box == null) return;
                GameObject boxGo = box.gameObject;
                bool clear = false;
                if (drawer.isOpen && GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null
                    && GameNetworkManager.Instance.localPlayerController.gameplayCamera != null)
                {
                    Transform cam = GameNetworkManager.Instance.localPlayerController.gameplayCamera.transform;
                    Vector3 o = cam.position;
                    Vector3 f = cam.forward;
                    if ((box.transform.position - o).sqrMagnitude <= 25f)
                    {
                        RaycastHit boardHit;
                        if (box.Raycast(new Ray(o, f), out boardHit, 5f))
                        {
                            float doorDist = boardHit.distance;
                            RaycastHit[] hits = Physics.RaycastAll(o, f, 5f, 64, QueryTriggerInteraction.Collide);
                            for (int k = 0; k < hits.Length; k++)
                            {
                                if (hits[k].collider == null) continue;
                                // For example, with the door hit at 1.0 m, an item at 2.4 m is
                                // within the 2.6 m limit and counts; one at 3.0 m does not.
                                if (hits[k].distance > doorDist + 1.6f) continue;
                                if (hits[k].collider.GetComponent<GrabbableObject>() == null) continue;
                                clear = true;
                                break;
                            }
                        }
                    }
                }
                if (clear)
                {
                    // Layer 2 is Unity's built-in Ignore Raycast layer, so other rays pass through
                    // the door.
                    if (boxGo.layer != 2) boxGo.layer = 2;
                }
                else if (boxGo.layer == 2)
                {
                    // The collider is restored only if this code had moved it to layer 2, and it
                    // always goes back to "InteractableObject".
                    boxGo.layer = LayerMask.NameToLayer("InteractableObject");
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Returns a new list with the "_default" items first and the rest after, each group in
        /// source order; items with a null id count as non-default. A null source is returned as
        /// is.
        /// </summary>
        public static System.Collections.Generic.List<CozyRoom.ShopItem> CzDefaultFirst(System.Collections.Generic.List<CozyRoom.ShopItem> src)
        {
            if (src == null) return src;
            System.Collections.Generic.List<CozyRoom.ShopItem> o = new System.Collections.Generic.List<CozyRoom.ShopItem>();
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < src.Count; i++)
                {
                    bool isD = src[i].id != null && src[i].id.EndsWith("_default", StringComparison.Ordinal);
                    if (pass == 0 ? !isD : isD) continue;
                    o.Add(src[i]);
                }
            }
            return o;
        }
        public static float CzShopNameY(int category)
        {
            return category == 1 ? 29f : 12f;
        }
        /// <summary>
        /// The door style is stored in the host's wallpaper array, one slot past the room entries;
        /// with three rooms that is wallpaper[3]. Guests read their local choice instead. Null
        /// means no state or an array too short.
        /// </summary>
        public static string CzGetDoor()
        {
            if (!CozyRoom.CozyComputerManager.IsHost) return czDoorGuest;
            CozyRoom.CozyComputerManager.EnsureSlot();
            if (CozyRoom.CozyComputerManager.state == null) return null;
            CozyRoom.CozyComputerManager.ResizeArrays();
            string[] w = CozyRoom.CozyComputerManager.state.wallpaper;
            if (w == null || w.Length <= CozyRoom.CozyRoomThemes.RoomIds.Length) return null;
            return w[CozyRoom.CozyRoomThemes.RoomIds.Length];
        }
        /// <summary>
        /// Builds one child per mesh of the named model at the given local pose, named after the
        /// mesh. A mesh called "glass" has its material passed through CzGlassFix first. A model
        /// that fails to load creates nothing, which callers detect with Find.
        /// </summary>
        public static void CzDoorPart(Transform parent, string goName, string model, Quaternion rot, Vector3 pos)
        {
            CozyRoom.CozyImportedFurniture.Model m = CozyRoom.CozyImportedFurniture.LoadModel(model);
            if (m == null) return;
            GameObject go = new GameObject(goName);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            for (int i = 0; i < m.meshes.Length; i++)
            {
                GameObject sub = new GameObject(m.names[i]);
                sub.transform.SetParent(go.transform, false);
                sub.AddComponent<MeshFilter>().sharedMesh = m.meshes[i];
                Material mat = m.materials[i];
                if (m.names[i] == "glass") CzGlassFix(mat);
                sub.AddComponent<MeshRenderer>().sharedMaterial = mat;
            }
        }
        /// <summary>
        /// Only doors whose hinge sits under an object named "..._Frame" are styled.
        /// </summary>
        public static void CzStyleDoor(CozyRoom.CozyDoor d, string style)
        {
            try
            {
                if (d == null) return;
                Transform hinge = d.hinge;
                Transform leaf = d.doorLeaf;
                if (hinge == null || leaf == null) return;
                Transform fr = hinge.parent;
                if (fr == null) return;
                if (!fr.name.EndsWith("_Frame", StringComparison.Ordinal)) return;
                Transform o0 = fr.Find("CzDoorStyleFrame");
                // Destroy takes effect only at the end of the frame, so the old object is renamed
                // first; otherwise a Find in the same frame could return it instead of the new
                // one.
                if (o0 != null) { o0.gameObject.name = "CzDoorStyleOld"; UnityEngine.Object.Destroy(o0.gameObject); }
                o0 = hinge.Find("CzDoorStyleLeaf");
                if (o0 != null) { o0.gameObject.name = "CzDoorStyleOld"; UnityEngine.Object.Destroy(o0.gameObject); }
                // A style counts as custom only with the "door_" prefix and without the "_default"
                // suffix. A null, default or other style re-enables the original renderers and
                // stops there.
                bool modded = false;
                if (style != null && style.StartsWith("door_", StringComparison.Ordinal))
                    modded = !style.EndsWith("_default", StringComparison.Ordinal);
                Renderer[] rr = fr.gameObject.GetComponentsInChildren<Renderer>(true);
                // These renderers include the hinge and leaf under the frame. Hiding them before
                // the new parts are built keeps the new parts visible.
                for (int i = 0; i < rr.Length; i++) rr[i].enabled = !modded;
                if (!modded) return;
                // The key is the style id without "door_"; "door_x" loads the models
                // "DoorStyle_x_Frame" and "DoorStyle_x_Leaf".
                string key = style.Substring(5);
                Vector3 ls = leaf.localScale;
                Quaternion rot;
                Vector3 jerk;
                // A leaf wider in X than in Z uses the models unrotated, with the leaf moved 0.04
                // along -X in hinge space. Otherwise the models turn -90 degrees about Y and the
                // move is along -Z.
                if (ls.x > ls.z) { rot = Quaternion.Euler(0f, 0f, 0f); jerk = Vector3.right; }
                else { rot = Quaternion.Euler(0f, -90f, 0f); jerk = Vector3.forward; }
                CzDoorPart(fr, "CzDoorStyleFrame", "DoorStyle_" + key + "_Frame", rot, Vector3.zero);
                CzDoorPart(hinge, "CzDoorStyleLeaf", "DoorStyle_" + key + "_Leaf", rot, jerk * -0.04f);
            }
            catch (System.Exception ex) { CzThemeErr(ex); }
        }
        /// <summary>
        /// Inactive doors are included, so they already match when they are shown.
        /// </summary>
        public static void CzApplyDoorAll()
        {
            if (CozyRoom.CozyRoomPlugin.ActiveRoomInstance == null) return;
            string s = CzGetDoor();
            CozyRoom.CozyDoor[] all = CozyRoom.CozyRoomPlugin.ActiveRoomInstance.GetComponentsInChildren<CozyRoom.CozyDoor>(true);
            for (int i = 0; i < all.Length; i++) CzStyleDoor(all[i], s);
        }
        /// <summary>
        /// A guest's choice stays local. The host writes it into the saved slot when the array has
        /// room for it. Either way every door is restyled from CzGetDoor.
        /// </summary>
        public static void CzSetDoor(string id)
        {
            if (!CozyRoom.CozyComputerManager.IsHost) { czDoorGuest = id; }
            else
            {
                CozyRoom.CozyComputerManager.EnsureSlot();
                if (CozyRoom.CozyComputerManager.state != null)
                {
                    CozyRoom.CozyComputerManager.ResizeArrays();
                    string[] w = CozyRoom.CozyComputerManager.state.wallpaper;
                    if (w.Length > CozyRoom.CozyRoomThemes.RoomIds.Length)
                    {
                        w[CozyRoom.CozyRoomThemes.RoomIds.Length] = id;
                        CozyRoom.CozyComputerManager.WriteSlot();
                    }
                }
            }
            CzApplyDoorAll();
        }
        /// <summary>
        /// A newly registered door takes the current style straight away, so it matches doors
        /// styled earlier.
        /// </summary>
        public static void CzRegisterDoor(CozyRoom.CozyDoor d, InteractTrigger t)
        {
            d.RegisterTrigger(t);
            CzStyleDoor(d, CzGetDoor());
        }
        /// <summary>
        /// For guests, any "door_" item counts as handled and costs nothing; doors are restyled
        /// only when the choice changes. Non-door items return false so the caller handles them.
        /// </summary>
        public static bool CzGuestDoor(CozyRoom.ShopItem p)
        {
            if (p == null || p.id == null || !p.id.StartsWith("door_", StringComparison.Ordinal)) return false;
            if (czDoorGuest != p.id) { czDoorGuest = p.id; CzApplyDoorAll(); }
            return true;
        }
        /// <summary>
        /// An already unlocked door costs 0. When charging fails, nothing is unlocked or applied;
        /// the unlock is marked only after a successful charge.
        /// </summary>
        public static bool CzHostDoorPurchase(CozyRoom.ShopItem p)
        {
            if (!CozyRoom.CozyComputerManager.IsHost) return false;
            int price = CozyRoom.CozyComputerManager.HasUnlocked(p.id) ? 0 : p.priceCredits;
            if (!CozyRoom.CozyComputerManager.TryCharge(price)) return false;
            CozyRoom.CozyComputerManager.MarkUnlocked(p.id);
            CzSetDoor(p.id);
            return true;
        }
        /// <summary>
        /// The door is sent as its index in AllItems, so the index only means something against the
        /// same catalog order. Nothing is sent when no door is set or the id is not in the catalog.
        /// </summary>
        public static void CzDoorSnapshot(Unity.Netcode.NetworkManager net, ulong peer)
        {
            string s = CzGetDoor();
            if (string.IsNullOrEmpty(s)) return;
            for (int i = 0; i < CozyRoom.CozyCatalog.AllItems.Count; i++)
            {
                if (CozyRoom.CozyCatalog.AllItems[i].id != s) continue;
                CozyRoom.CozyMultiplayer.SendState(net, peer, 7, (ulong)i, 0, 2, Vector3.zero);
                return;
            }
        }
        /// <summary>
        /// Category 4 ignores src and lists every "door_" catalog item. Other categories get their
        /// own filter, then CzHideOldBeds, then default-first ordering.
        /// </summary>
        public static System.Collections.Generic.List<CozyRoom.ShopItem> CzShopList(System.Collections.Generic.List<CozyRoom.ShopItem> src, int category)
        {
            if (category == 1) src = CzMusicShopFilter(src);
            if (category == 0) src = CzPlantOrder(src);
            if (category == 4)
            {
                System.Collections.Generic.List<CozyRoom.ShopItem> d = new System.Collections.Generic.List<CozyRoom.ShopItem>();
                for (int k = 0; k < CozyRoom.CozyCatalog.AllItems.Count; k++)
                {
                    CozyRoom.ShopItem it = CozyRoom.CozyCatalog.AllItems[k];
                    if (it != null && it.id != null && it.id.StartsWith("door_", StringComparison.Ordinal)) d.Add(it);
                }
                return CzDefaultFirst(d);
            }
            return CzDefaultFirst(CzHideOldBeds(src));
        }
        /// <summary>
        /// Categories 2 to 4 share category 0's pictures; other values pass through.
        /// </summary>
        public static int CzPicCat(int c)
        {
            if (c >= 2 && c <= 4) return 0;
            return c;
        }
        public static string CzSubhead(int c)
        {
            if (c == 4) return "문 쇼핑  ·  모든 방문에 한 번에 적용돼요";
            return "음악 쇼핑";
        }
        /// <summary>
        /// With no stored style, the door category treats "door_default" as applied, so a fresh
        /// save shows the default door as current.
        /// </summary>
        public static bool CzDoorApplied(bool applied, int category, string id)
        {
            if (applied) return true;
            if (category != 4) return false;
            string s = CzGetDoor();
            if (string.IsNullOrEmpty(s)) s = "door_default";
            return s == id;
        }
        /// <summary>
        /// Loads &lt;id&gt;.png from Assets/UI/Furniture for catalog items starting with door_,
        /// wall_, floor_ or bath_, replacing any entry already in the dictionary. Missing files are
        /// skipped, but one exception ends the loop for the remaining items.
        /// </summary>
        public static void CzLoadDoorPics(System.Collections.Generic.Dictionary<string, Texture2D> d)
        {
            try
            {
                if (d == null) return;
                string dir = Path.Combine(Path.Combine(Path.GetDirectoryName(typeof(CozyRoom.CozyRoomPlugin).Assembly.Location), "Assets", "UI"), "Furniture");
                for (int i = 0; i < CozyRoom.CozyCatalog.AllItems.Count; i++)
                {
                    CozyRoom.ShopItem it = CozyRoom.CozyCatalog.AllItems[i];
                    if (it == null || it.id == null) continue;
                    if (!it.id.StartsWith("door_", StringComparison.Ordinal) && !it.id.StartsWith("wall_", StringComparison.Ordinal)
                        && !it.id.StartsWith("floor_", StringComparison.Ordinal) && !it.id.StartsWith("bath_", StringComparison.Ordinal)) continue;
                    string path = Path.Combine(dir, it.id + ".png");
                    if (!File.Exists(path)) continue;
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    ImageConversion.LoadImage(tex, File.ReadAllBytes(path));
                    d[it.id] = tex;
                }
            }
            catch (System.Exception ex) { CzThemeErr(ex); }
        }
        /// <summary>
        /// Draws a 98-wide label and then an 84-wide red value label; the value text depends on
        /// whether the header equals one fixed string.
        /// </summary>
        public static void CzMusicHeader(object ui, Rect r, string header, GUIStyle sub)
        {
            GUI.Label(new Rect(r.x, r.y, 98f, r.height), "현재 상태", sub);
            GUIStyle sv = new GUIStyle(sub);
            sv.normal.textColor = new Color(0.86f, 0.2f, 0.22f);
            GUI.Label(new Rect(r.x + 98f, r.y, 84f, r.height), header == "현재 재생 중" ? "재생 중" : "멈춤", sv);
        }
        /// <summary>
        /// The root is scaled by 1.8, so the collider's 0.94 width is about 1.69 m in the world
        /// under an unscaled parent. If the body model fails to load, the whole stand is destroyed
        /// and null is returned.
        /// </summary>
        public static GameObject CzTurntableVisual(Transform parent)
        {
            try
            {
                GameObject root = new GameObject("Turntable_CozyWoodStand");
                root.transform.SetParent(parent, false);
                root.transform.localScale = new Vector3(1.8f, 1.8f, 1.8f);
                CzDoorPart(root.transform, "Turntable_Body", "TurntableWood_Body", Quaternion.identity, Vector3.zero);
                CzDoorPart(root.transform, "Turntable_Platter", "TurntableWood_Platter", Quaternion.identity,
                    new Vector3(-0.1f, 0.787f, -0.005f));
                CzDoorPart(root.transform, "Turntable_Tonearm", "TurntableWood_Tonearm", Quaternion.identity,
                    new Vector3(0.185f, 0.857f, -0.11f));
                if (root.transform.Find("Turntable_Body") == null)
                {
                    UnityEngine.Object.Destroy(root);
                    return null;
                }
                BoxCollider col = root.AddComponent<BoxCollider>();
                col.center = new Vector3(0f, 0.42f, 0f);
                col.size = new Vector3(0.94f, 0.84f, 0.5f);
                return root;
            }
            catch (System.Exception ex) { CzThemeErr(ex); return null; }
        }
        /// <summary>
        /// Meant to run every frame. Spin speed eases toward 198 degrees per second at 140 degrees
        /// per second squared, reaching full speed about 1.41 s from rest. The tonearm eases to 1
        /// at 0.8 per second, taking 1.25 s, and is placed at -30 times that value. Both values are
        /// static and shared by every player object.
        /// </summary>
        public static void CzTurntableSpin(CozyRoom.CozyMusicPlayer p)
        {
            try
            {
                if (p == null) return;
                Transform root = p.transform.Find("Turntable_CozyWoodStand");
                if (root == null) return;
                Transform plat = root.Find("Turntable_Platter");
                Transform arm = root.Find("Turntable_Tonearm");
                bool play = p.isPowerOn && p.audioSource != null && p.audioSource.isPlaying;
                float dt = Time.deltaTime;
                czTtSpin = Mathf.MoveTowards(czTtSpin, play ? 198f : 0f, 140f * dt);
                czTtArm = Mathf.MoveTowards(czTtArm, play ? 1f : 0f, 0.8f * dt);
                if (plat != null) plat.localRotation *= Quaternion.Euler(0f, czTtSpin * dt, 0f);
                if (arm != null) arm.localRotation = Quaternion.Euler(0f, -30f * czTtArm, 0f);
            }
            catch (System.Exception ex) { CzThemeErr(ex); }
        }
        /// <summary>
        /// Phase 0 skips "lc_" ids; any other phase skips all other ids.
        /// </summary>
        public static bool CzNativeSkip(string id)
        {
            bool lc = id != null && id.StartsWith("lc_", StringComparison.Ordinal);
            return czNativePhase == 0 ? lc : !lc;
        }
        /// <summary>
        /// "lc_" ids map to fixed groups by name, with the "_rug" suffix checked first; those that
        /// match no pattern fall through to the generic shift below. Other non-null ids in groups
        /// 0, 3, 4 or 8 get -1.
        /// </summary>
        public static int CzGroupMap(int g, string id)
        {
            if (id != null)
            {
                if (id.StartsWith("lc_", StringComparison.Ordinal))
                {
                    if (id.EndsWith("_rug", StringComparison.Ordinal)) return 2;
                    if (id.StartsWith("lc_shelf_", StringComparison.Ordinal)) return 3;
                    if (id.StartsWith("lc_wallshelf_", StringComparison.Ordinal)) return 3;
                    if (id.StartsWith("lc_microwave_", StringComparison.Ordinal)) return 4;
                    if (id.StartsWith("lc_wardrobe_", StringComparison.Ordinal)) return 3;
                    if (id.StartsWith("lc_nightstand_", StringComparison.Ordinal)) return 3;
                    if (id.StartsWith("lc_dresser_", StringComparison.Ordinal)) return 3;
                    if (id.StartsWith("lc_tv_", StringComparison.Ordinal)) return 7;
                    if (id.StartsWith("lc_fireplace_", StringComparison.Ordinal)) return 7;
                    if (id.StartsWith("lc_floormirror_", StringComparison.Ordinal)) return 7;
                    if (id.StartsWith("lc_coatrack_", StringComparison.Ordinal)) return 7;
                    if (id.StartsWith("lc_desk_", StringComparison.Ordinal)) return 6;
                    if (id.StartsWith("lc_dchair_", StringComparison.Ordinal)) return 4;
                    if (id.StartsWith("lc_dtable_", StringComparison.Ordinal)) return 4;
                    if (id.StartsWith("lc_stool_", StringComparison.Ordinal)) return 1;
                    if (id.StartsWith("lc_umbrella_", StringComparison.Ordinal)) return 7;
                    if (id.StartsWith("lc_doghouse_", StringComparison.Ordinal)) return 7;
                    if (id.StartsWith("lc_plantstand_", StringComparison.Ordinal)) return 7;
                    if (id.StartsWith("lc_cart_", StringComparison.Ordinal)) return 7;
                    if (id.StartsWith("lc_monitor_", StringComparison.Ordinal)) return 7;
                }
                else
                {
                    switch (g)
                    {
                        case 0:
                        case 3:
                        case 4:
                        case 8:
                            return -1;
                    }
                }
            }
            // Groups 1 to 8 shift down by one and anything else gives -1. For example, a non-"lc_"
            // id in group 5 maps to 4, while a null id in group 3 maps to 2.
            switch (g)
            {
                case 1: return 0;
                case 2: return 1;
                case 3: return 2;
                case 4: return 3;
                case 5: return 4;
                case 6: return 5;
                case 7: return 6;
                case 8: return 7;
            }
            return -1;
        }
    }
}
