/*
 * Builds and adjusts furniture for the room at runtime, and holds the lookups the rest of the room
 * code uses. The builders tweak materials for glass and cut-out parts, add open shelf triggers and
 * lamp lights, and assemble the entry door (hinged leaf, blocking collider, walk-through portal)
 * and the laptop desk from loaded models. Lamp state has one path: CzFxPrep decides a drawer is a
 * lamp, and CzLampSet swaps its renderers and lights and builds its WashSrc model on first use.
 * Seat ids map to a canonical id through CzSeatCanon and to per-id numbers through CzSeatDim.
 * Drawers and storage sides are found again across the network by a NetworkObject id or stable
 * key, and CzAttachLcDoors fits water and mirror drawers from mesh bounds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using TMPro;

using CozyRoom;
    internal sealed partial class CozyRoomRuntime
    {
        internal partial struct CzState
        {
            /// <summary>
            /// Tints one named part and makes its surface fully rough, setting the blend-mode float
            /// and its keyword together so the two stay in step.
            /// </summary>
            internal static void CzTintGlass(GameObject root, string name, float r, float g, float b, float a)
            {
                // CzGlassPart runs before any lookup or null check below, so it is applied even
                // when the part has no renderer or material to tint.
                CzGlassPart(root, name);
                // Transform.Find with a plain name searches only direct children of root; a deeper
                // part needs a slash-separated path.
                Transform t = root.transform.Find(name);
                if (t == null) return;
                Renderer rd = t.GetComponent<Renderer>();
                if (rd == null) return;
                // The shared material is edited, so every renderer using that material changes
                // colour too, not only this part.
                Material m = rd.sharedMaterial;
                if (m == null) return;
                m.SetColor("_BaseColor", new Color(r, g, b, a));
                m.SetFloat("_Smoothness", 0f);
                m.SetFloat("_EnableBlendModePreserveSpecularLighting", 0f);
                m.DisableKeyword("_BLENDMODE_PRESERVE_SPECULAR_LIGHTING");
            }

            /// <summary>
            /// Adds an invisible E-interact box over an open shelf and a storage side with no door.
            /// y is the shelf surface: with y = 0.8 and h = 0.4 the box centre sits at 1.0, so the
            /// box spans 0.8 to 1.2 and rests on the shelf.
            /// </summary>
            internal static void CzOpenShelf(GameObject root, string side, string title, float x, float y, float z, float hw, float depth, float h, int cap)
            {
                GameObject o = new GameObject("CozyCabinetStorage_" + side);
                o.transform.SetParent(root.transform, false);
                o.transform.localPosition = new Vector3(x, y + h * 0.5f, z);
                // NameToLayer returns -1 when the layer does not exist; layer 0 is used then,
                // since -1 is not a valid layer.
                int layer = LayerMask.NameToLayer("InteractableObject");
                if (layer < 0) layer = 0;
                o.layer = layer;
                // Unity throws when a tag is not defined in the project, so "InteractTrigger" must
                // exist in the tag list.
                o.tag = "InteractTrigger";
                BoxCollider c = o.AddComponent<BoxCollider>();
                c.isTrigger = true;
                // Width is the full span, twice the half-width; h is the height above the shelf
                // and depth runs along local z.
                c.size = new Vector3(hw * 2f, h, depth);
                InteractTrigger it = o.AddComponent<InteractTrigger>();
                // The same transparent sprite is used for the enabled and disabled hover icons, so
                // the hover icon looks the same in both states.
                it.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
                it.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
                it.oneHandedItemAllowed = true;
                it.twoHandedItemAllowed = true;
                it.holdInteraction = false;
                CozyCabinetStorageSide s = o.AddComponent<CozyCabinetStorageSide>();
                s.side = side;
                s.title = title;
                s.visualRoot = root.transform;
                // No hinged door: the shelf is always reachable, with nothing to open first.
                s.hingedDoor = null;
                s.useItemRestingPose = true;
                s.useStraightShelfPlacement = true;
                s.capacity = cap;
                // The shelf centre keeps the surface height y, not the raised box centre. With z =
                // 0.1 and depth = 0.3, back z is -0.05 and front z is 0.25.
                s.localShelfCenter = new Vector3(x, y, z);
                s.localShelfHalfWidth = hw;
                s.localShelfBackZ = z - depth * 0.5f;
                s.localShelfFrontZ = z + depth * 0.5f;
            }

            /// <summary>
            /// Switches a named part to alpha clipping at a 0.5 cutoff with culling off, so both
            /// faces draw and texels under half opacity are dropped.
            /// </summary>
            internal static void CzCutout(GameObject root, string name)
            {
                Transform t = root.transform.Find(name);
                if (t == null) return;
                Renderer r = t.GetComponent<Renderer>();
                if (r == null) return;
                Material m = r.sharedMaterial;
                if (m == null) return;
                m.SetFloat("_AlphaCutoffEnable", 1f);
                m.SetFloat("_AlphaCutoff", 0.5f);
                m.SetFloat("_CullMode", (float)CullMode.Off);
                m.EnableKeyword("_ALPHATEST_ON");
                // 2450 is Unity's AlphaTest queue value, so the part draws after opaque geometry
                // and before transparent geometry.
                m.renderQueue = 2450;
            }

            /// <summary>
            /// Adds a warm spot light under a lamp drawer at (x, y, z) with intensity i and range
            /// r. The light starts off and CzLampSet switches it.
            /// </summary>
            internal static void CzLampAdd(CozyInteractiveDrawer d, float x, float y, float z, float i, float r)
            {
                // CzFxPrep looks a lamp up by this exact child name.
                GameObject L = new GameObject("CzLampLight");
                L.transform.SetParent(d.transform, false);
                L.transform.localPosition = new Vector3(x, y, z);
                // A 90° turn about x points the light's forward axis (+z) straight down (-y).
                L.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                Light li = L.AddComponent<Light>();
                li.type = LightType.Spot;
                // 170° is nearly a hemisphere, with a 5° inner cone, so the light fades across
                // almost the whole cone.
                li.spotAngle = 170f;
                li.innerSpotAngle = 5f;
                li.range = r;
                li.color = new Color(1f, 0.8f, 0.58f, 1f);
                li.intensity = i;
                li.shadows = LightShadows.None;
                li.enabled = false;
            }

            /// <summary>
            /// Shows the lit or unlit variant of a lamp. Only direct children of the drawer are
            /// visited.
            /// </summary>
            internal static void CzLampSet(CozyInteractiveDrawer d, bool on)
            {
                for (int i = 0; i < d.transform.childCount; i++)
                {
                    Transform k = d.transform.GetChild(i);
                    Renderer r = k.GetComponent<Renderer>();
                    // A renderer shows when its name's "_Off" test differs from on. With on =
                    // true, "Shade_On" shows and "Shade_Off" hides; with on = false it is the
                    // reverse.
                    if (r != null) r.enabled = k.name.Contains("_Off") != on;
                    Light L = k.GetComponent<Light>();
                    if (L != null) L.enabled = on;
                }
                Transform src = d.transform.Find("WashSrc");
                if (src != null)
                {
                    // The WashSrc model is only loaded while WashSrc holds its single child, whose
                    // name is the model key. If CzKcAddParts places parts under src, the child
                    // count rises past one and later calls skip the load.
                    if (on && src.childCount == 1)
                    {
                        var m = CozyImportedFurniture.LoadModel(src.GetChild(0).name);
                        if (m != null)
                        {
                            CzKcAddParts(m, src, null);
                            CzFx(src.gameObject, "Wash", 1.6f, 1);
                        }
                    }
                    // The whole wash source is hidden while the lamp is off.
                    src.gameObject.SetActive(on);
                }
            }

            /// <summary>
            /// Runs at the start of ToggleDrawer, while isOpen still holds the old state, and
            /// switches a lamp drawer to the state it is about to take. Only drawers with lamp
            /// parts (a CzLampAdd light or a WashSrc part) are lamps; every other drawer is left
            /// alone, since CzLampSet would switch its child renderers too.
            /// </summary>
            public static void CzFxPrep(CozyInteractiveDrawer d)
            {
                if (d == null) return;
                if (d.transform.Find("CzLampLight") == null && d.transform.Find("WashSrc") == null) return;
                // A closed drawer (isOpen false) passes true here and lights up; an open one
                // passes false.
                CzLampSet(d, !d.isOpen);
            }

            /// <summary>
            /// Builds the entry door from the "LCEntryDoorSageArch" model, or logs a warning and
            /// builds nothing when it is missing. In that case no door, block or portal is made.
            /// </summary>
            internal static void CzEntryDoorBuild(GameObject root)
            {
                var m = CozyImportedFurniture.LoadModel("LCEntryDoorSageArch");
                if (m != null)
                {
                    GameObject model = new GameObject("CozyEntryDoorModel");
                    model.transform.SetParent(root.transform, false);
                    // The scale is larger in height (1.20) than in width and depth (1.12), so the
                    // door stretches taller than the model.
                    model.transform.localScale = new Vector3(1.12f, 1.20f, 1.12f);
                    CzKcAddParts(m, model.transform, null);
                    CzFx(model, "Glow", 2f, 0);
                    CzFx(model, "RoomGlow", 1.2f, 0);
                    CzGlassPart(model, "Door_Glass_4");
                    CzGlassPart(model, "LC_EntryDoor_SageArch_Glass_3");

                    // The six listed parts become the hinged leaf, so they swing together. The
                    // glass and frame parts tuned above are among them.
                    CozyDrawerSetup.AttachHingedFromNames(
                        model, "현관문", -0.47f, 0f, 95f,
                        new[] { "Door_Door_Sage_0", "Door_Plank_Lines_1",
                                "Door_Iron_Black_2", "Door_Window_Ring_3",
                                "Door_Glass_4", "Door_Brass_5" });
                    // The hinged leaf is found by the prefix "CozyHingedDoor_" plus its label, the
                    // same name CzEntryPortalOpen looks up.
                    Transform dr = model.transform.Find("CozyHingedDoor_현관문");
                    if (dr != null)
                    {
                        // A solid box parented to the hinge swings with the leaf and blocks the
                        // doorway while the door is shut. Its x of 0.47 is half its 0.94 width, so
                        // it spans the hinge to the leaf's free edge.
                        GameObject blok = new GameObject("CozyEntryDoorBlock");
                        blok.transform.SetParent(dr, false);
                        blok.transform.localPosition = new Vector3(0.47f, 1.13f, 0.01f);
                        BoxCollider bc = blok.AddComponent<BoxCollider>();
                        bc.size = new Vector3(0.94f, 2.15f, 0.12f);
                    }

                    // The portal is a direct child of root, beside CozyEntryDoorModel.
                    // CzEntryPortalOpen depends on that layout, since it searches from the
                    // portal's parent.
                    GameObject portal = new GameObject("Door_WalkThroughPortal");
                    portal.transform.SetParent(root.transform, false);
                    portal.transform.localPosition = new Vector3(0f, 1.42f, 0.25f);
                    BoxCollider trigger = portal.AddComponent<BoxCollider>();
                    trigger.isTrigger = true;
                    // The trigger is 2.84 tall and centred at 1.42, so it reaches from the floor
                    // upward.
                    trigger.size = new Vector3(1.50f, 2.84f, 0.80f);
                    CozyPortalTrigger pt = portal.AddComponent<CozyPortalTrigger>();
                    pt.isEntrance = true;
                }
                else CozyRoomPlugin.Log?.LogWarning(
                    "[EntryDoor] Assets/Desks/CozyLCEntryDoorSageArch missing");
            }

            /// <summary>
            /// Reports whether the entry door next to a portal is open, by reading the drawer on
            /// its hinged leaf.
            /// </summary>
            internal static bool CzEntryPortalOpen(Component c)
            {
                Transform t = c.transform.parent;
                if (t != null)
                {
                    t = t.Find("CozyEntryDoorModel/CozyHingedDoor_현관문");
                    if (t != null)
                    {
                        CozyInteractiveDrawer d = t.GetComponent<CozyInteractiveDrawer>();
                        if (d != null) return d.isOpen;
                    }
                }
                // When the parent, the door model or the drawer is missing, the portal counts as
                // open, so it still works without a door.
                return true;
            }

            /// <summary>
            /// Builds the laptop desk from its model, or returns the retro computer when the model
            /// is missing. Callers get an object either way.
            /// </summary>
            internal static GameObject CzLaptopDesk(Transform parent)
            {
                var m = CozyImportedFurniture.LoadModel("LCLaptopDesk");
                if (m == null) return CozyPinkRetroComputer.Create(parent);
                GameObject root = new GameObject("CozyLaptopDesk");
                root.transform.SetParent(parent, false);
                root.transform.localScale = new Vector3(1.85f, 1.85f, 1.85f);
                CzKcAddParts(m, root.transform, null);
                CzFx(root, "Glow", 1.5f, 0);

                // The lid parts (screen glow, lid, bezel, logo) become one hinged part that
                // rotates together.
                CozyDrawerSetup.AttachHingedFromNames(
                    root, "노트북 화면", -0.05f, -0.091f, 0f,
                    new[] { "Glow_Screen_On_0", "LaptopLid_Laptop_RoseGold_0",
                            "LaptopLid_Bezel_Black_1", "LaptopLid_Logo_Cream_3" });
                CzKcDrop(root, "노트북 화면", 0.764f, -105f);
                CzBathFix(root, "CozyHingedDoor_노트북 화면",
                    "CozyDoorE_CozyHingedDoor_노트북 화면",
                    0f, -5f, 0f, 0.01f, 0.01f, 0.01f);

                // The drawer front, interior and brass parts slide as one drawer.
                CozyDrawerSetup.AttachSlidingFromNames(
                    root, "노트북 책상 서랍", Vector3.forward, 41,
                    new[] { "Drawer_1_Paint_White_0", "Drawer_1_Drawer_Interior_1",
                            "Drawer_1_Brass_2" });
                // The drawer is a direct child of root, found by the prefix "CozyDrawer_" plus its
                // label.
                Transform dw = root.transform.Find("CozyDrawer_노트북 책상 서랍");
                if (dw != null)
                {
                    CozyInteractiveDrawer did = dw.GetComponent<CozyInteractiveDrawer>();
                    if (did != null)
                        did.openLocalPos = new Vector3(0f, 0f, 0.336f);
                }
                CzShellWall(root, 0f, 0.37f, -0.045f, 1.06f, 0.74f, 0.49f);
                return root;
            }

            /// <summary>
            /// True for the given retro id or any "lc_fridge_" id. A null id matches only when
            /// retro is also null.
            /// </summary>
            internal static bool CzFridgeLikeEq(string id, string retro)
            {
                return id == retro || (id != null && id.StartsWith("lc_fridge_", StringComparison.Ordinal));
            }

            /// <summary>
            /// Prefix test for lc_ pieces treated as seats. lc_plant_ ids count here even though
            /// CzSeatCanon leaves them unchanged. lc_bath_toilet_ ids are mapped by CzSeatCanon but
            /// not counted here.
            /// </summary>
            internal static bool CzLcSeatId(string id)
            {
                if (id == null) return false;
                if (id.StartsWith("lc_sofa2_", StringComparison.Ordinal)) return true;
                if (id.StartsWith("lc_piano_", StringComparison.Ordinal)) return true;
                if (id.StartsWith("lc_plant_", StringComparison.Ordinal)) return true;
                if (id.StartsWith("lc_bath_stool_", StringComparison.Ordinal)) return true;
                if (id.StartsWith("lc_stool_", StringComparison.Ordinal)) return true;
                if (id.StartsWith("lc_dchair_", StringComparison.Ordinal)) return true;
                if (id.StartsWith("lc_chair_", StringComparison.Ordinal)) return true;
                return false;
            }

            /// <summary>
            /// Maps an lc_ id to the id of a built-in seat. "lc_sofa2_oat" becomes
            /// "cozy_sofa_3230", "lc_dchair_oakwindsor" becomes "cozy_sofa_chair", and any
            /// unmatched id, such as "lc_plant_olive", comes back unchanged.
            /// </summary>
            internal static string CzSeatCanon(string id)
            {
                if (id == null) return null;
                if (id.StartsWith("lc_sofa2_", StringComparison.Ordinal)) return "cozy_sofa_3230";
                if (id.StartsWith("lc_chair_", StringComparison.Ordinal)) return "cozy_sofa_chair";
                if (id.StartsWith("lc_piano_", StringComparison.Ordinal)) return "cozy_sofa_chair";
                // "lc_bath_stool_" and "lc_stool_" cannot both match one id, so the order of these
                // tests does not change the result.
                if (id.StartsWith("lc_bath_stool_", StringComparison.Ordinal)) return "cozy_sofa_chair";
                if (id.StartsWith("lc_stool_", StringComparison.Ordinal)) return "cozy_sofa_chair";
                if (id.StartsWith("lc_dchair_", StringComparison.Ordinal)) return "cozy_sofa_chair";
                if (id.StartsWith("lc_bath_toilet_", StringComparison.Ordinal)) return "cozy_toilet";
                return id;
            }

            /// <summary>
            /// Table lookup by exact id and index k. It returns dflt for a null or unlisted id and
            /// for any index a row lacks. Sofas, chairs, pianos, stools and dining chairs fill
            /// indexes 0–10, and toilets fill only 11 and 12. For example ("lc_sofa2_sage", 8, 1f)
            /// gives 2.8, and ("lc_sofa2_sage", 11, 1f) gives 1f.
            /// </summary>
            internal static float CzSeatDim(string id, int k, float dflt)
            {
                if (id == null) return dflt;

                // In the sofa and armchair rows index 8 is 0.8 × index 0 (3.07 × 0.8 = 2.456).
                // Indexes 6, 9 and 10 are 0.5, 0.25 and 0.3 for sofas and 1, 0.48 and 0.9 for the
                // other seats.
                if (id == "lc_sofa2_powderblue") {
                    if (k == 0) return 3.07f;
                    if (k == 1) return 1.72f;
                    if (k == 2) return 0.91f;
                    if (k == 3) return -0.05f;
                    if (k == 4) return 1.06f;
                    if (k == 5) return -0.6f;
                    if (k == 6) return 0.5f;
                    if (k == 7) return 0.86f;
                    if (k == 8) return 2.456f;
                    if (k == 9) return 0.25f;
                    if (k == 10) return 0.3f;
                    return dflt;
                }

                if (id == "lc_sofa2_blush") {
                    if (k == 0) return 3.2f;
                    if (k == 1) return 1.71f;
                    if (k == 2) return 0.86f;
                    if (k == 3) return -0.16f;
                    if (k == 4) return 1.01f;
                    if (k == 5) return -0.71f;
                    if (k == 6) return 0.5f;
                    if (k == 7) return 0.855f;
                    if (k == 8) return 2.56f;
                    if (k == 9) return 0.25f;
                    if (k == 10) return 0.3f;
                    return dflt;
                }

                if (id == "lc_chair_lilac") {
                    if (k == 0) return 1.36f;
                    if (k == 1) return 1.53f;
                    if (k == 2) return 0.89f;
                    if (k == 3) return -0.17f;
                    if (k == 4) return 1.04f;
                    if (k == 5) return -0.72f;
                    if (k == 6) return 1f;
                    if (k == 7) return 0.765f;
                    if (k == 8) return 1.088f;
                    if (k == 9) return 0.48f;
                    if (k == 10) return 0.9f;
                    return dflt;
                }

                if (id == "lc_chair_boucle") {
                    if (k == 0) return 1.62f;
                    if (k == 1) return 1.5f;
                    if (k == 2) return 0.7f;
                    if (k == 3) return -0.02f;
                    if (k == 4) return 0.85f;
                    if (k == 5) return -0.57f;
                    if (k == 6) return 1f;
                    if (k == 7) return 0.75f;
                    if (k == 8) return 1.296f;
                    if (k == 9) return 0.48f;
                    if (k == 10) return 0.9f;
                    return dflt;
                }

                if (id == "lc_sofa2_sage") {
                    if (k == 0) return 3.5f;
                    if (k == 1) return 1.75f;
                    if (k == 2) return 0.86f;
                    if (k == 3) return -0.2f;
                    if (k == 4) return 1.01f;
                    if (k == 5) return -0.75f;
                    if (k == 6) return 0.5f;
                    if (k == 7) return 0.875f;
                    if (k == 8) return 2.8f;
                    if (k == 9) return 0.25f;
                    if (k == 10) return 0.3f;
                    return dflt;
                }

                if (id == "lc_sofa2_butter") {
                    if (k == 0) return 3.45f;
                    if (k == 1) return 1.79f;
                    if (k == 2) return 0.87f;
                    if (k == 3) return -0.26f;
                    if (k == 4) return 1.02f;
                    if (k == 5) return -0.81f;
                    if (k == 6) return 0.5f;
                    if (k == 7) return 0.895f;
                    if (k == 8) return 2.76f;
                    if (k == 9) return 0.25f;
                    if (k == 10) return 0.3f;
                    return dflt;
                }

                if (id == "lc_sofa2_oat") {
                    if (k == 0) return 3.26f;
                    if (k == 1) return 1.75f;
                    if (k == 2) return 0.95f;
                    if (k == 3) return -0.24f;
                    if (k == 4) return 1.10f;
                    if (k == 5) return -0.79f;
                    if (k == 6) return 0.5f;
                    if (k == 7) return 0.875f;
                    if (k == 8) return 2.608f;
                    if (k == 9) return 0.25f;
                    if (k == 10) return 0.3f;
                    return dflt;
                }

                if (id == "lc_chair_cognac") {
                    if (k == 0) return 1.22f;
                    if (k == 1) return 1.48f;
                    if (k == 2) return 0.64f;
                    if (k == 3) return 0.05f;
                    if (k == 4) return 0.79f;
                    if (k == 5) return -0.50f;
                    if (k == 6) return 1f;
                    if (k == 7) return 0.74f;
                    if (k == 8) return 0.976f;
                    if (k == 9) return 0.48f;
                    if (k == 10) return 0.9f;
                    return dflt;
                }

                // The four toilet colours share the same two values.
                if (id == "lc_bath_toilet_blush") { if (k == 11) return 0.8f; if (k == 12) return -0.09f; return dflt; }
                if (id == "lc_bath_toilet_butter") { if (k == 11) return 0.8f; if (k == 12) return -0.09f; return dflt; }
                if (id == "lc_bath_toilet_sage") { if (k == 11) return 0.8f; if (k == 12) return -0.09f; return dflt; }
                if (id == "lc_bath_toilet_skyblue") { if (k == 11) return 0.8f; if (k == 12) return -0.09f; return dflt; }

                // The black and white pianos carry identical rows.
                if (id == "lc_piano_black") {
                    if (k == 0) return 1.47f;
                    if (k == 1) return 3.50f;
                    if (k == 2) return 0.92f;
                    if (k == 3) return 1.36f;
                    if (k == 4) return 1.06f;
                    if (k == 5) return 1.33f;
                    if (k == 6) return 1f;
                    if (k == 7) return 0.75f;
                    if (k == 8) return 1.3f;
                    if (k == 9) return 0.48f;
                    if (k == 10) return 0.9f;
                    return dflt;
                }

                if (id == "lc_piano_white") {
                    if (k == 0) return 1.47f;
                    if (k == 1) return 3.50f;
                    if (k == 2) return 0.92f;
                    if (k == 3) return 1.36f;
                    if (k == 4) return 1.06f;
                    if (k == 5) return 1.33f;
                    if (k == 6) return 1f;
                    if (k == 7) return 0.75f;
                    if (k == 8) return 1.3f;
                    if (k == 9) return 0.48f;
                    if (k == 10) return 0.9f;
                    return dflt;
                }

                // In the stool and dining-chair rows index 8 is about 0.85 × index 0 (0.888 × 0.85
                // ≈ 0.755).
                if (id == "lc_bath_stool_teak") {
                    if (k == 0) return 0.644f;
                    if (k == 1) return 0.672f;
                    if (k == 2) return 0.677f;
                    if (k == 3) return 0.200f;
                    if (k == 4) return 0.827f;
                    if (k == 5) return -0.05f;
                    if (k == 6) return 1f;
                    if (k == 7) return 0.403f;
                    if (k == 8) return 0.547f;
                    if (k == 9) return 0.48f;
                    if (k == 10) return 0.9f;
                    return dflt;
                }

                if (id == "lc_stool_vanity_blush") {
                    if (k == 0) return 0.758f;
                    if (k == 1) return 0.758f;
                    if (k == 2) return 0.808f;
                    if (k == 3) return 0.200f;
                    if (k == 4) return 0.958f;
                    if (k == 5) return -0.050f;
                    if (k == 6) return 1f;
                    if (k == 7) return 0.455f;
                    if (k == 8) return 0.644f;
                    if (k == 9) return 0.48f;
                    if (k == 10) return 0.9f;
                    return dflt;
                }

                if (id == "lc_dchair_oakpapercord") {
                    if (k == 0) return 0.888f;
                    if (k == 1) return 0.899f;
                    if (k == 2) return 0.753f;
                    if (k == 3) return 0.313f;
                    if (k == 4) return 0.903f;
                    if (k == 5) return -0.05f;
                    if (k == 6) return 1f;
                    if (k == 7) return 0.539f;
                    if (k == 8) return 0.755f;
                    if (k == 9) return 0.48f;
                    if (k == 10) return 0.9f;
                    return dflt;
                }

                if (id == "lc_dchair_sageupholstered") {
                    if (k == 0) return 0.914f;
                    if (k == 1) return 1.084f;
                    if (k == 2) return 0.862f;
                    if (k == 3) return 0.240f;
                    if (k == 4) return 1.012f;
                    if (k == 5) return -0.050f;
                    if (k == 6) return 1f;
                    if (k == 7) return 0.620f;
                    if (k == 8) return 0.777f;
                    if (k == 9) return 0.48f;
                    if (k == 10) return 0.9f;
                    return dflt;
                }

                if (id == "lc_dchair_oakwindsor") {
                    if (k == 0) return 0.869f;
                    if (k == 1) return 0.884f;
                    if (k == 2) return 0.832f;
                    if (k == 3) return 0.172f;
                    if (k == 4) return 0.982f;
                    if (k == 5) return -0.050f;
                    if (k == 6) return 1f;
                    if (k == 7) return 0.530f;
                    if (k == 8) return 0.739f;
                    if (k == 9) return 0.48f;
                    if (k == 10) return 0.9f;
                    return dflt;
                }

                if (id == "lc_dchair_walnutcrossback") {
                    if (k == 0) return 0.814f;
                    if (k == 1) return 0.932f;
                    if (k == 2) return 0.862f;
                    if (k == 3) return 0.314f;
                    if (k == 4) return 1.012f;
                    if (k == 5) return -0.050f;
                    if (k == 6) return 1f;
                    if (k == 7) return 0.559f;
                    if (k == 8) return 0.692f;
                    if (k == 9) return 0.48f;
                    if (k == 10) return 0.9f;
                    return dflt;
                }

                return dflt;
            }

            /// <summary>
            /// Runs the same lookup for the id held in czSeatId. The arguments come in (dflt, k)
            /// order, the reverse of CzSeatDim.
            /// </summary>
            internal static float CzSeatDimR(float dflt, int k)
            {
                return CzSeatDim(czSeatId, k, dflt);
            }

            /// <summary>
            /// Returns a new list in the same order that drops null entries and any "track_" item
            /// whose audio CozyMusicPlayer reports as unavailable. Non-track items always pass. A
            /// null list is returned as null, and src itself is never changed.
            /// </summary>
            internal static List<ShopItem> CzMusicShopFilter(List<ShopItem> src)
            {
                if (src == null) return src;
                List<ShopItem> f = new List<ShopItem>();
                for (int i = 0; i < src.Count; i++)
                {
                    ShopItem it = src[i];
                    if (it == null) continue;
                    if (it.id.StartsWith("track_", StringComparison.Ordinal) &&
                        !CozyMusicPlayer.IsTrackAudioAvailable(it.id)) continue;
                    f.Add(it);
                }
                return f;
            }

            /// <summary>
            /// Moves "lc_plant_olive" to sit right after "lc_plant_snake"; [snake, fern, olive]
            /// becomes [snake, olive, fern]. With no olive, src is returned as the same instance,
            /// otherwise a new list.
            /// </summary>
            internal static List<ShopItem> CzPlantOrder(List<ShopItem> src)
            {
                if (src == null) return src;
                ShopItem olive = null;
                for (int i = 0; i < src.Count; i++)
                {
                    ShopItem it = src[i];
                    // If olive appears more than once, the last one found is the entry moved. The
                    // skip below compares by reference, so the other olive entries stay in place.
                    if (it != null && it.id == "lc_plant_olive") olive = it;
                }
                if (olive == null) return src;

                List<ShopItem> o = new List<ShopItem>();
                for (int i = 0; i < src.Count; i++)
                {
                    ShopItem it = src[i];
                    if (it == olive) continue;
                    o.Add(it);
                    // Null entries are kept in their place.
                    if (it != null && it.id == "lc_plant_snake") o.Add(olive);
                }
                return o;
            }

            /// <summary>
            /// Gives the drawer's index among all drawers, including inactive ones, under its
            /// nearest NetworkObject (GetComponentInParent also checks the drawer's own object); -1
            /// with none. The third drawer found returns 2. The index follows hierarchy order, so
            /// peers agree on it only while their hierarchies under that object are built alike.
            /// </summary>
            internal static int CzDrawerOrd(CozyInteractiveDrawer d)
            {
                NetworkObject net = d.GetComponentInParent<NetworkObject>();
                if (net != null)
                {
                    CozyInteractiveDrawer[] all = net.GetComponentsInChildren<CozyInteractiveDrawer>(true);
                    for (int i = 0; i < all.Length; i++)
                        if (all[i] == d) return i;
                    return -1;
                }
                return -1;
            }

            /// <summary>
            /// Uses the NetworkObject id once the parent object is spawned, and
            /// CozyMultiplayer.StableKey of the side's transform otherwise. Both kinds of key are
            /// ulong values, and CzStoreList tries the spawned id first.
            /// </summary>
            internal static ulong CzStoreId(CozyCabinetStorageSide s)
            {
                NetworkObject net = s.GetComponentInParent<NetworkObject>();
                if (net != null && net.IsSpawned) return net.NetworkObjectId;
                return CozyMultiplayer.StableKey(s.transform);
            }

            /// <summary>
            /// Resolves an id from CzStoreId back to candidate sides. A spawned object gives its
            /// own sides. Otherwise every side in the active room is returned, or an empty array
            /// when there is no room.
            /// </summary>
            internal static CozyCabinetStorageSide[] CzStoreList(ulong id)
            {
                NetworkObject net;
                if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out net))
                    return net.GetComponentsInChildren<CozyCabinetStorageSide>(true);
                GameObject home = CozyRoomPlugin.ActiveRoomInstance;
                if (home != null) return home.GetComponentsInChildren<CozyCabinetStorageSide>(true);
                return new CozyCabinetStorageSide[0];
            }

            /// <summary>
            /// CzStoreList can return every side in the room, so both the side index and the full
            /// store id must match to pick one side.
            /// </summary>
            internal static bool CzStoreMatch(CozyCabinetStorageSide s, ulong id, int side)
            {
                return CozyShelfStorageSync.SideIndex(s.side) == side && CzStoreId(s) == id;
            }

            /// <summary>
            /// Picks the player to control. The first powered-on player found wins at once.
            /// Otherwise the last active and enabled one found is used, and failing that
            /// CozyMusicPlayer.Instance. Among several, the winner depends on the order
            /// FindObjectsOfType returns.
            /// </summary>
            internal static CozyMusicPlayer CzMusicActive()
            {
                CozyMusicPlayer sel = null;
                foreach (CozyMusicPlayer m in UnityEngine.Object.FindObjectsOfType<CozyMusicPlayer>())
                {
                    if (m.isPowerOn) return m;
                    if (m.isActiveAndEnabled) sel = m;
                }
                return sel != null ? sel : CozyMusicPlayer.Instance;
            }

            /// <summary>
            /// For "lc_bath_tub_" ids only, turns the piece's box collider into a trigger so it no
            /// longer blocks movement. It then gives every non-water mesh, inactive ones included,
            /// a mesh collider of its own shape, so the tub's walls collide but its inside is open.
            /// </summary>
            internal static void CzTubHollow(string id, GameObject root, BoxCollider box)
            {
                if (!id.StartsWith("lc_bath_tub_", StringComparison.Ordinal)) return;
                box.isTrigger = true;
                foreach (MeshFilter m in root.GetComponentsInChildren<MeshFilter>(true))
                    if (!m.name.StartsWith("Water", StringComparison.Ordinal) && m.sharedMesh != null)
                        m.gameObject.AddComponent<MeshCollider>().sharedMesh = m.sharedMesh;
            }

            /// <summary>
            /// Fits the working parts of an lc_ model after its meshes are built. A tub's or
            /// vanity's "Water_Water_0" part becomes the "욕조 물" / "세면대 물" water drawer that
            /// CzWaterTick fills. The tree holds no fill height or E box for it, so both come from
            /// the part's bounds: closed (empty) it sits its own height lower, open (full) at its
            /// place, and CzBathFix gives its E box the part's bounds. A mirror's
            /// "Mirror_Mirror_0" part gets the "LC 거울" drawer that CzMirrorTick turns into the
            /// mirror camera. That drawer is a direct child of root; its closed pose is the camera
            /// pose (the middle of the glass's front face, looking out along +z, the model's
            /// front) and openLocalPos carries the render texture size (512 px wide, the glass's
            /// aspect) and Unity's default 60° field of view. Every other id, and a piece without
            /// its part, is left untouched.
            /// </summary>
            public static void CzAttachLcDoors(string id, GameObject root)
            {
                if (id == null || root == null) return;
                bool tub = id.StartsWith("lc_bath_tub_", StringComparison.Ordinal);
                if (tub || id.StartsWith("lc_bath_vanity_", StringComparison.Ordinal))
                {
                    string label = tub ? "욕조 물" : "세면대 물";
                    Transform water = root.transform.Find("Water_Water_0");
                    MeshFilter wf = water != null ? water.GetComponent<MeshFilter>() : null;
                    // A water part with no mesh or zero height gets no drawer, since its closed
                    // pose is derived from that height.
                    if (wf == null || wf.sharedMesh == null || wf.sharedMesh.bounds.size.y <= 0f) return;
                    Bounds wb = wf.sharedMesh.bounds;
                    CozyDrawerSetup.AttachHingedFromNames(root, label, 0f, 0f, 0f, "Water_Water_0");
                    Transform pivot = root.transform.Find("CozyHingedDoor_" + label);
                    if (pivot == null) return;
                    CozyInteractiveDrawer wd = pivot.GetComponent<CozyInteractiveDrawer>();
                    // Setting the pivot's position along with closedLocalPos makes the water start
                    // in its closed pose. A part 0.3 tall starts at (0, -0.3, 0).
                    wd.closedLocalPos = pivot.localPosition = new Vector3(0f, -wb.size.y, 0f);
                    CzBathFix(root, pivot.name, "CozyDoorE_" + pivot.name,
                        wb.center.x, wb.center.y, wb.center.z, wb.size.x, wb.size.y, wb.size.z);
                    // Tubs and vanities return here, so they never get a mirror drawer.
                    return;
                }
                if (!id.StartsWith("lc_bath_mirror_", StringComparison.Ordinal) && !id.StartsWith("lc_floormirror_", StringComparison.Ordinal)) return;
                Transform glass = root.transform.Find("Mirror_Mirror_0");
                MeshFilter mf = glass != null ? glass.GetComponent<MeshFilter>() : null;
                // Returns early when the mirror drawer already exists, so a repeated call does not
                // add a second camera drawer.
                if (mf == null || mf.sharedMesh == null || root.transform.Find("CozyDrawer_LC 거울") != null) return;
                Bounds b = mf.sharedMesh.bounds;
                // A zero width or height would leave no glass to render and would divide by zero
                // in the size below.
                if (b.size.x <= 0f || b.size.y <= 0f) return;
                GameObject o = new GameObject("CozyDrawer_LC 거울");
                o.transform.SetParent(root.transform, false);
                CozyInteractiveDrawer d = o.AddComponent<CozyInteractiveDrawer>();
                d.drawerName = "LC 거울";
                // Mesh bounds are in the glass's own space, so the point is scaled, rotated and
                // offset by the glass's local transform into root space. Glass at (0, 1, 0) with
                // unit scale and no rotation, whose bounds centre is (0, 0.5, 0) and front z 0.02,
                // gives (0, 1.5, 0.02).
                d.closedLocalPos = glass.localRotation * Vector3.Scale(glass.localScale, new Vector3(b.center.x, b.center.y, b.max.z)) + glass.localPosition;
                d.closedLocalRotation = Quaternion.identity;
                // Height is 512 × height / width, rounded and held to 128–1024. Glass 1 wide and
                // 0.3 tall gives 154, while glass 0.5 wide and 2 tall would give 2048 and is held
                // to 1024.
                d.openLocalPos = new Vector3(512f, Mathf.Clamp(Mathf.Round(512f * b.size.y / b.size.x), 128f, 1024f), 60f);
            }
        }
    }
