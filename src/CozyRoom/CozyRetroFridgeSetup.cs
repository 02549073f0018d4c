/*
 * Builds the retro fridge's interactive parts under a given root: hollow collider walls, two
 * sliding crisper drawers cut from an original mesh, and two hinged doors with shelf storage.
 * AddOriginalCrisperDrawers should run before AttachDoorsAndStorage. The latter finds the
 * CozyFridgeCrisperGate components to hand them the lower door and to link the lower shelves to
 * the crispers. Gates created afterwards keep a null lowerDoor, which leaves their crisper locked.
 * Each frame, the gate component enables the crisper click area only while the lower door is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace CozyRoom;

// Restores the opaque original crisper surfaces as drawers and adds
// door, shelf and drawer storage to the retro fridge.
internal static class CozyRetroFridgeSetup
{
    /// <summary>
    /// Shared hinge point in root-local space for both doors, at floor height. Each door's pivot
    /// object sits here and its meshes are offset by the negative of this point.
    /// </summary>
    private const float HingeX = 0.3546f, HingeZ = -0.745f;
    /// <summary>
    /// Used as tableDrawerIndex on the networked drawers. CreateShelf also uses the two crisper
    /// values to tell the left gate from the right.
    /// </summary>
    private const int LowerDoorIndex = 15, UpperDoorIndex = 16,
                      LeftCrisperIndex = 17, RightCrisperIndex = 18;

    /// <summary>
    /// Five solid boxes (back, both sides, base and top) leave the +X face open, so the inside
    /// stays reachable while the outside blocks movement.
    /// </summary>
    internal static void AddHollowShellColliders(GameObject root)
    {
        if (root == null) return;
        AddShellWall(root, "Back", new Vector3(-0.56f, 1.23f, 0f), new Vector3(0.10f, 2.46f, 1.51f));
        AddShellWall(root, "Left", new Vector3(-0.01f, 1.23f, -0.726f), new Vector3(1.08f, 2.46f, 0.09f));
        AddShellWall(root, "Right", new Vector3(-0.01f, 1.23f, 0.726f), new Vector3(1.08f, 2.46f, 0.09f));
        AddShellWall(root, "Base", new Vector3(0f, 0.045f, 0f), new Vector3(1.14f, 0.09f, 1.48f));
        AddShellWall(root, "Top", new Vector3(0f, 2.435f, 0f), new Vector3(1.14f, 0.09f, 1.48f));
    }

    private static void AddShellWall(GameObject root, string label, Vector3 center, Vector3 size)
    {
        GameObject wall = new GameObject("RetroFridge_OuterCollider_" + label);
        wall.transform.SetParent(root.transform, false);
        wall.transform.localPosition = center;
        // Layer 2 is Unity's built-in Ignore Raycast layer, so these walls collide but are skipped
        // by raycasts using default masks.
        wall.layer = 2;
        BoxCollider collider = wall.AddComponent<BoxCollider>();
        collider.size = size;
        collider.isTrigger = false;
    }

    // Copies the original crisper surfaces onto two ordinary drawer
    // bodies. The original pair ends below y=0.75; everything above belongs to
    // the top door and is left out.
    internal static void AddOriginalCrisperDrawers(GameObject root, Mesh original)
    {
        if (root == null || original == null) return;

        Material material = CozyRoomManager.CreateHDRPMaterial(new Color(199f/255f,224f/255f,223f/255f,1f), null);
        Vector3[] vertices = original.vertices; Vector2[] uvs = original.uv; int[] triangles = original.triangles;

        // Pass 0 builds the left crisper from triangles on the negative-Z side; pass 1 builds the
        // right one from the positive-Z side.
        for (int crisper = 0; crisper < 2; crisper++)
        {
            bool negativeZ = crisper == 0;
            // Remap is per crisper, so a vertex shared by several kept triangles is copied once
            // into that crisper's mesh.
            Dictionary<int,int> remap = new Dictionary<int,int>();
            List<Vector3> outVertices = new List<Vector3>();
            List<Vector2> outUVs = new List<Vector2>();
            List<int> outTriangles = new List<int>();

            // The i + 2 bound ignores a trailing incomplete index triple.
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a=triangles[i], b=triangles[i+1], c=triangles[i+2];
                Vector3 centroid = (vertices[a]+vertices[b]+vertices[c]) / 3f;
                // Triangles are sorted by centroid. For example, vertices at y 0.2, 0.3, 0.4 and z
                // −0.1, −0.2, −0.3 give centroid y 0.3 and z −0.2, so the triangle goes to the
                // left crisper. Any triangle whose centroid is above 0.75 is dropped.
                if (centroid.y > 0.75f || (centroid.z < 0f) != negativeZ) continue;
                AddOriginalVertex(a, vertices, uvs, remap, outVertices, outUVs, outTriangles);
                AddOriginalVertex(b, vertices, uvs, remap, outVertices, outUVs, outTriangles);
                AddOriginalVertex(c, vertices, uvs, remap, outVertices, outUVs, outTriangles);
            }
            // With no matching triangles, that side gets no body, drawer, gate or storage.
            if (outTriangles.Count == 0)
            {
                CozyRoomPlugin.Log?.LogWarning("[RetroFridge023] No original crisper triangles: " + crisper);
                continue;
            }

            Mesh mesh = new Mesh();
            mesh.name = negativeZ ? "OriginalCrisperLeft" : "OriginalCrisperRight";
            mesh.SetVertices(outVertices); mesh.SetUVs(0, outUVs);
            // Only positions and UVs are copied, so normals and bounds are rebuilt from the new
            // triangles.
            mesh.SetTriangles(outTriangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();

            GameObject body = new GameObject(negativeZ ? "RetroFridge_CrisperLeft" : "RetroFridge_CrisperRight");
            body.transform.SetParent(root.transform, false);
            body.layer = 2;
            body.AddComponent<MeshFilter>().sharedMesh = mesh;
            body.AddComponent<MeshRenderer>().sharedMaterial = material;
            // Thin floor box at the drawer bottom; CreateCrisperStorage later passes it to the
            // storage as drawerFloorCollider.
            BoxCollider outer = body.AddComponent<BoxCollider>();
            outer.center = new Vector3(-0.14f, 0.219f, negativeZ ? -0.30f : 0.30f);
            outer.size = new Vector3(0.60f, 0.016f, 0.55f);
            outer.isTrigger = false;

            int drawerIndex = negativeZ ? LeftCrisperIndex : RightCrisperIndex;
            CozyInteractiveDrawer drawer = body.AddComponent<CozyInteractiveDrawer>();
            drawer.drawerName = negativeZ ? "냉장고 왼쪽 서랍" : "냉장고 오른쪽 서랍";
            drawer.closedLocalPos = Vector3.zero;
            // Opening slides the body 0.43 along +X with no rotation.
            drawer.openLocalPos = new Vector3(0.43f, 0f, 0f);
            drawer.rotateOnHinge = false;
            drawer.animationDuration = 0.48f;
            drawer.networkedTableDrawer = true;
            drawer.tableDrawerIndex = drawerIndex;
            drawer.hideOpenTriggerWhileHoldingItem = true;

            int interactLayer = InteractLayer();
            GameObject interact = new GameObject("RetroFridge_Crisper_E_" + drawerIndex);
            interact.transform.SetParent(body.transform, false);
            // Start position for the closed state; the gate rewrites this position and the
            // collider height every frame.
            interact.transform.localPosition = new Vector3(0.225f, 0.416f, negativeZ ? -0.295f : 0.295f);
            interact.layer = interactLayer;
            interact.tag = "InteractTrigger";
            // Exact crisper footprint only. No side wall or dead bezel.
            BoxCollider hit = interact.AddComponent<BoxCollider>();
            hit.isTrigger = true;
            hit.size = new Vector3(0.22f, 0.38f, 0.54f);
            InteractTrigger trigger = interact.AddComponent<InteractTrigger>();
            trigger.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
            trigger.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
            trigger.interactable = false; // only the lower-door gate
            trigger.oneHandedItemAllowed = true; trigger.twoHandedItemAllowed = true;
            trigger.holdInteraction = false;
            // Registering ties this click trigger to the drawer's open and close handling.
            drawer.RegisterTrigger(trigger);

            CozyFridgeCrisperGate gate = body.AddComponent<CozyFridgeCrisperGate>();
            gate.drawer = drawer; gate.click = trigger; gate.hit = hit; gate.clickTransform = interact.transform;

            // Storage is created as a child of the drawer body, so stored items move with the
            // drawer.
            CreateCrisperStorage(body, drawer, negativeZ, interactLayer);
        }
    }

    /// <summary>
    /// Appends one index to indices. The first time a source index is met, its position and UV are
    /// added and remembered in remap. A null or too-short UV array yields Vector2.zero instead of
    /// an out-of-range read.
    /// </summary>
    private static void AddOriginalVertex(int originalIndex, Vector3[] source, Vector2[] originalUV,
                                          Dictionary<int,int> remap, List<Vector3> vertices,
                                          List<Vector2> uvs, List<int> indices)
    {
        if (!remap.TryGetValue(originalIndex, out int mappedIndex))
        {
            mappedIndex = vertices.Count;
            remap.Add(originalIndex, mappedIndex);
            vertices.Add(source[originalIndex]);
            uvs.Add(originalUV != null && originalIndex < originalUV.Length ? originalUV[originalIndex] : Vector2.zero);
        }
        indices.Add(mappedIndex);
    }

    private static void CreateCrisperStorage(GameObject drawerBody, CozyInteractiveDrawer movement, bool negativeZ, int interactLayer)
    {
        GameObject storage = new GameObject(negativeZ ? "RetroFridgeStorage_E_crisper_left" : "RetroFridgeStorage_E_crisper_right");
        storage.transform.SetParent(drawerBody.transform, false);
        // Local to the drawer body, so with the body at the root origin the storage sits above the
        // crisper floor.
        storage.transform.localPosition = new Vector3(-0.05f, 0.425f, negativeZ ? -0.30f : 0.30f);
        storage.layer = interactLayer;
        storage.tag = "InteractTrigger";

        BoxCollider hit = storage.AddComponent<BoxCollider>();
        hit.isTrigger = true;
        hit.size = new Vector3(0.78f, 0.46f, 0.57f);
        InteractTrigger trigger = storage.AddComponent<InteractTrigger>();
        trigger.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
        trigger.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
        trigger.interactable = false; trigger.oneHandedItemAllowed = true; trigger.twoHandedItemAllowed = true; trigger.holdInteraction = false;

        CozyCabinetStorageSide store = storage.AddComponent<CozyCabinetStorageSide>();
        store.side = negativeZ ? "fridge_crisper_left" : "fridge_crisper_right";
        store.title = negativeZ ? "왼쪽 냉장고 서랍" : "오른쪽 냉장고 서랍";
        store.visualRoot = drawerBody.transform;
        store.requiredOpenDrawer = movement;
        store.drawerFloorCollider = drawerBody.GetComponent<BoxCollider>();
        store.capacity = 4;
        store.useFridgeFacingX = true;
        store.useItemRestingPose = true;
        store.useStraightShelfPlacement = true;
        float localZ = negativeZ ? -0.30f : 0.30f;
        store.localShelfCenter = new Vector3(-0.14f, 0.231f, localZ);
        store.localShelfHalfWidth = 0.27f;
        store.localShelfBackZ = negativeZ ? -0.56f : 0.04f;
        // The left shelf spans z −0.56 to −0.04 and the right one 0.04 to 0.56, leaving a 0.08 gap
        // at the centre line.
        store.localShelfFrontZ = negativeZ ? -0.04f : 0.56f;
    }

    /// <summary>
    /// Lower door covers y 0.08–1.65 and opens 108°; upper door covers 1.72–2.48 and opens 105°. A
    /// door whose exterior mesh is missing comes back null, and CreateShelf then skips every shelf
    /// for that door.
    /// </summary>
    internal static void AttachDoorsAndStorage(GameObject root)
    {
        if (root == null) return;
        CozyInteractiveDrawer lower = MakeDoor(root, "냉장고 아랫문", "RetroFridge_LowerOriginalDoor", "RetroFridge_LowerInner_", LowerDoorIndex, 0.08f, 1.65f, 108f);
        CozyInteractiveDrawer upper = MakeDoor(root, "냉장고 윗문", "RetroFridge_UpperOriginalDoor", "RetroFridge_UpperInner_", UpperDoorIndex, 1.72f, 2.48f, 105f);
        // The lower-door shelves are made after the crisper gates exist, which is what lets
        // CreateShelf link the base and first shelf to the crisper drawers.
        CreateShelf(root, lower, "아랫칸 바닥", "fridge_lower_base", 0.165f);
        CreateShelf(root, lower, "아랫칸 첫 번째 선반", "fridge_lower_1", 0.632f);
        CreateShelf(root, lower, "아랫칸 두 번째 선반", "fridge_lower_2", 0.927f);
        CreateShelf(root, lower, "아랫칸 세 번째 선반", "fridge_lower_3", 1.260f);
        CreateShelf(root, upper, "윗칸 바닥", "fridge_upper_base", 1.761f);
        CreateShelf(root, upper, "윗칸 선반", "fridge_upper_1", 2.056f);

        // Drawer-specific gate: both crispers are locked until the lower door is open.
        foreach (CozyFridgeCrisperGate gate in root.GetComponentsInChildren<CozyFridgeCrisperGate>(true)) 
        {
            gate.lowerDoor = lower;
            CozyCabinetStorageSide store = gate.GetComponentInChildren<CozyCabinetStorageSide>(true);
            // Crisper storage is also tied to the lower door, on top of its own
            // requiredOpenDrawer.
            if (store != null) store.hingedDoor = lower;
        }
    }

    /// <summary>
    /// Falls back to layer 0 when no layer is named "InteractableObject".
    /// </summary>
    private static int InteractLayer() { int l = LayerMask.NameToLayer("InteractableObject"); return l >= 0 ? l : 0; }

    private static CozyInteractiveDrawer MakeDoor(GameObject root, string label, string exterior,
                                                  string insidePrefix, int index, float minY, float maxY, float openDegrees)
    {
        Transform mesh = root.transform.Find(exterior);
        if (mesh == null) { CozyRoomPlugin.Log?.LogWarning("[RetroFridge023] Missing original door mesh: " + exterior); return null; }
        // Pivot rotation turns everything parented to it around this vertical line.
        Vector3 hinge = new Vector3(HingeX, 0f, HingeZ);
        GameObject pivot = new GameObject("RetroFridgeHinge_" + index); pivot.transform.SetParent(root.transform, false); pivot.transform.localPosition = hinge;
        // The exterior door mesh moves first; inner meshes whose names start with insidePrefix
        // follow in the loop below.
        MoveToPivot(mesh, pivot.transform, hinge);
        // Moving a child shrinks root's child list, so step back after each
        // move to visit the next inner mesh with the door's prefix.
        for (int child = 0; child < root.transform.childCount; child++)
        {
            Transform candidate = root.transform.GetChild(child);
            if (candidate != null && candidate.name.StartsWith(insidePrefix, StringComparison.Ordinal))
            {
                MoveToPivot(candidate, pivot.transform, hinge);
                child--;
            }
        }
        CozyInteractiveDrawer drawer = pivot.AddComponent<CozyInteractiveDrawer>();
        // Closed and open positions are both the hinge, so only the rotation animates.
        drawer.drawerName = label; drawer.rotateOnHinge = true; drawer.closedLocalPos = hinge; drawer.openLocalPos = hinge;
        drawer.closedLocalRotation = Quaternion.identity; drawer.openLocalRotation = Quaternion.Euler(0f,openDegrees,0f); drawer.animationDuration = 1.30f;
        drawer.networkedTableDrawer = true; drawer.tableDrawerIndex = index;
        drawer.hideOpenTriggerWhileHoldingItem = true;
        GameObject t = new GameObject("RetroFridge_Door_E_" + index); t.transform.SetParent(pivot.transform,false);
        // The trigger is local to the pivot, so x 0.2704 and z 0.745 put it at root (0.625, —,
        // 0.0), centred across the fridge width. It sits at the door's mid height: 0.865 for the
        // lower door and 2.10 for the upper.
        t.transform.localPosition=new Vector3(0.2704f,(minY+maxY)*0.5f,0.745f); t.layer=InteractLayer(); t.tag="InteractTrigger";
        // Height is the door span minus 0.06 but never below 0.48. The lower door gives 1.51 and
        // the upper 0.70.
        BoxCollider c=t.AddComponent<BoxCollider>(); c.isTrigger=true; c.size=new Vector3(0.27f,Mathf.Max(0.48f,maxY-minY-0.06f),1.38f);
        InteractTrigger trigger=t.AddComponent<InteractTrigger>();
        trigger.hoverIcon=TeleportPatches.GetTransparentHoverSprite();
        trigger.disabledHoverIcon=TeleportPatches.GetTransparentHoverSprite();
        trigger.interactable=true;trigger.holdInteraction=false;trigger.oneHandedItemAllowed=true;trigger.twoHandedItemAllowed=true; drawer.RegisterTrigger(trigger);
        return drawer;
    }
    /// <summary>
    /// The mesh origin lands back on the root origin because pivot (at hinge) plus −hinge is zero.
    /// A closed door therefore keeps its place only for meshes authored at the root origin; any
    /// earlier local offset, rotation or scale is replaced.
    /// </summary>
    private static void MoveToPivot(Transform mesh, Transform pivot, Vector3 hinge)
    { mesh.SetParent(pivot,false); mesh.localPosition=-hinge; mesh.localRotation=Quaternion.identity; mesh.localScale=Vector3.one; }

    private static void CreateShelf(GameObject root, CozyInteractiveDrawer door, string label, string uniqueName, float surfaceY)
    {
        // A null door (missing mesh) means no shelf is created.
        if (door == null) return;
        GameObject o=new GameObject("RetroFridgeStorage_E_"+uniqueName); o.transform.SetParent(root.transform,false);
        bool lowerBase = uniqueName == "fridge_lower_base";
        float x = 0.43f;
        float y = surfaceY + 0.12f;
        float sx = 0.32f;
        float sy = 0.22f;
        float sz = 1.12f;

        // The base gets a small trigger near the back at y 0.185. Other shelves get a thin trigger
        // 0.038 above their surface. For fridge_lower_1 (surface 0.632) that is y 0.670, size 0.44
        // × 0.072 × 1.12 at x 0.36.
        if (lowerBase)
        {
            x = 0.02f;
            y = 0.185f;
            sx = 0.10f;
            sy = 0.045f;
        }
        else
        {
            x = 0.36f;
            y = surfaceY + 0.038f;
            sx = 0.44f;
            sy = 0.072f;

            if (uniqueName == "fridge_lower_2")
            {
                x = 0.35f;
                sx = 0.42f;
                sy = 0.060f;
            }
            else if (uniqueName == "fridge_lower_3")
            {
                x = 0.34f;
                sx = 0.46f;
                sy = 0.060f;
            }
            else if (uniqueName == "fridge_upper_1")
            {
                x = 0.35f;
                sx = 0.42f;
            }
        }

        o.transform.localPosition = new Vector3(x, y, 0f);
        o.layer=InteractLayer();o.tag="InteractTrigger";
        BoxCollider c=o.AddComponent<BoxCollider>();c.isTrigger=true;c.size=new Vector3(sx,sy,sz);
        InteractTrigger t=o.AddComponent<InteractTrigger>();t.hoverIcon=TeleportPatches.GetTransparentHoverSprite();t.disabledHoverIcon=TeleportPatches.GetTransparentHoverSprite();t.interactable=false;t.oneHandedItemAllowed=true;t.twoHandedItemAllowed=true;t.holdInteraction=false;
        // visualRoot is the fridge root, not the door, so shelves stay fixed while the door only
        // gates access.
        CozyCabinetStorageSide s=o.AddComponent<CozyCabinetStorageSide>();s.side=uniqueName;s.title=label;s.visualRoot=root.transform;s.hingedDoor=door;s.capacity=4;
        s.useFridgeFacingX = true; s.useItemRestingPose = true;
        s.useStraightShelfPlacement = true;
        // Items rest on the shelf surface height itself, not on the trigger's raised centre.
        s.localShelfCenter=new Vector3(-0.12f,surfaceY,0f);
        s.localShelfHalfWidth=0.30f;
        s.localShelfBackZ=-0.56f;
        s.localShelfFrontZ=0.56f;

        // The lower base and first shelf are suppressed while either crisper
        // drawer is open.
        if (uniqueName == "fridge_lower_1" || uniqueName == "fridge_lower_base")
        {
            foreach (CozyFridgeCrisperGate gate in root.GetComponentsInChildren<CozyFridgeCrisperGate>(true))
            {
                // A gate with no drawer is skipped. Only the two crisper indices are matched, so
                // other gates never set suppression.
                if (gate == null || gate.drawer == null) { continue; }
                if (gate.drawer.tableDrawerIndex == LeftCrisperIndex) { s.suppressWhileDrawerOpenLeft = gate.drawer; }
                else if (gate.drawer.tableDrawerIndex == RightCrisperIndex) { s.suppressWhileDrawerOpenRight = gate.drawer; }
            }
        }
    }
}

// Keeps the crisper interaction locked until the lower door is open.
internal sealed class CozyFridgeCrisperGate : MonoBehaviour
{
    public CozyInteractiveDrawer lowerDoor;
    public CozyInteractiveDrawer drawer;
    public InteractTrigger click;
    public BoxCollider hit;
    public Transform clickTransform;

    private void Update()
    {
        // Until every reference is assigned, the trigger keeps whatever state it had.
        if (drawer == null || click == null || hit == null || clickTransform == null) { return; }
        PlayerControllerB local = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
        // Holding counts only through currentlyHeldObjectServer on the local player.
        bool hands = local != null && local.currentlyHeldObjectServer != null;
        // An open crisper can only be closed with free hands.
        bool ready = lowerDoor != null && lowerDoor.isOpen && !(drawer.isOpen && hands);
        // Example: lower door open, crisper open and an item held gives false. Letting go of the
        // item gives true, and a closed lower door gives false in every case.
        click.interactable = ready;
        hit.enabled = ready;
        // An open crisper moves the click area up to 0.588 and shrinks it to 0.12 tall. The side
        // comes from this object's name: bodies are named RetroFridge_CrisperLeft or
        // RetroFridge_CrisperRight, and a name ending in "Left" means z −0.295.
        clickTransform.localPosition = new Vector3(0.225f, drawer.isOpen ? 0.588f : 0.416f,
            name.EndsWith("Left", StringComparison.Ordinal) ? -0.295f : 0.295f);
        hit.size = new Vector3(0.22f, drawer.isOpen ? 0.12f : 0.38f, 0.54f);
    }
}
