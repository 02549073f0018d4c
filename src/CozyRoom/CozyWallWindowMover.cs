/*
 * Lets the player pick up a wall window and drag it along room walls, then stores the chosen spot
 * for the living or study window depending on PlacementId. Start snaps the window onto the closest
 * fitting wall, and Update starts a move when the player looks at it and presses B. While moving,
 * UpdatePreview aims at walls, FindFit checks that the window fits, and ConfirmMove or CancelMove
 * ends the move. The static active field allows only one window to move at a time, and no move
 * starts while a MovableCozyObject is moving or ship build mode is on.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;

namespace CozyRoom;

public sealed class CozyWallWindowMover : MonoBehaviour
{
    public string PlacementId = "living";
    public float WindowWidth = 2.08f;
    public float WindowHeight = 2.24f;
    const float WallMargin = 0.12f;
    const float ProbeRange = 7f;
    const float SurfaceOffset = 0.095f;
    /// <summary>
    /// Set only between BeginMove and ConfirmMove or CancelMove, so any other mover's Update
    /// returns early meanwhile.
    /// </summary>
    static CozyWallWindowMover active;
    Transform room;
    bool moving;
    bool validPreview;
    float pickedTime;
    Vector3 savedPosition;
    Quaternion savedRotation;
    Vector3 previewPosition;
    Vector3 previewFacing;
    static GUIStyle helpStyle;

    void Start()
    {
        // The room is the grandparent transform; without one, Update never does anything.
        room = transform.parent != null ? transform.parent.parent : null;
        if (room == null)
            return;
        Transform best = null;
        // Snaps only when a fitting wall point lies closer than 0.6 units, using the window's own
        // forward as the wall normal.
        float nearest = 0.6f;
        foreach (Transform wall in room.GetComponentsInChildren<Transform>(true))
        {
            if (wall.name != "ApartmentWall" ||
                !FindFit(wall, transform.position, transform.forward, out Vector3 fit))
                continue;
            float distance = Vector3.Distance(fit, transform.position);
            if (distance >= nearest)
                continue;
            best = wall;
            nearest = distance;
            previewPosition = fit;
        }
        if (best != null)
            transform.position = previewPosition;
    }

    void Update()
    {
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null || room == null || CozyRoomPlugin.ActiveRoomInstance == null)
            return;
        if (moving)
        {
            UpdatePreview(player);
            return;
        }
        if (active != null || MovableCozyObject.CurrentlyMovingObject != null ||
            (ShipBuildModeManager.Instance != null && ShipBuildModeManager.Instance.InBuildMode))
            return;
        if (player.gameplayCamera == null)
            return;
        var camera = player.gameplayCamera.transform.position;
        // A move can start only within 5 units and when the camera looks within 16 degrees of the
        // window.
        if (Vector3.Distance(camera, transform.position) > 5f ||
            Vector3.Angle(player.gameplayCamera.transform.forward, transform.position - camera) > 16f)
            return;
        if (MovableCozyObject.IsKeyTriggered("BuildMode", "bKey", KeyCode.B))
        {
            BeginMove();
        }
    }

    void BeginMove()
    {
        active = this;
        moving = true;
        validPreview = false;
        pickedTime = Time.time;
        savedPosition = transform.position;
        savedRotation = transform.rotation;
    }

    /// <summary>
    /// The wall must be thin on one axis and long enough on the other. For lossyScale (0.2, 3, 6),
    /// facesX holds, horizontal = 2.08/12 ≈ 0.173 and margin 0.12/6 = 0.02, so |local.z| may be at
    /// most about 0.307, which is about 1.84 units from the centre. Vertical = 2.24/6 ≈ 0.373 plus
    /// 0.04 allows |local.y| up to about 0.087.
    /// </summary>
    bool FindFit(Transform wall, Vector3 hit, Vector3 inward, out Vector3 result)
    {
        result = hit;
        Vector3 wallScale = wall.lossyScale;
        bool facesX = Mathf.Abs(wallScale.x) < 0.72f && Mathf.Abs(wallScale.z) >= WindowWidth + 0.25f;
        bool facesZ = Mathf.Abs(wallScale.z) < 0.72f && Mathf.Abs(wallScale.x) >= WindowWidth + 0.25f;
        if (!facesX && !facesZ) return false;
        var normal = inward.normalized;
        if (Mathf.Abs(normal.y) > .2f) return false;
        if (facesX && Mathf.Abs(normal.x) < .85f) return false;
        if (facesZ && Mathf.Abs(normal.z) < .85f) return false;
        Vector3 local = wall.InverseTransformPoint(hit);
        // Moves the point onto the wall face on the side the normal points to, in the wall's
        // unit-cube local space.
        if (facesX) local.x = normal.x > 0f ? .5f : -.5f;
        else local.z = normal.z > 0f ? .5f : -.5f;
        float horizontalSize = facesX ? wallScale.z : wallScale.x;
        float horizontal = WindowWidth / (2f * horizontalSize);
        float vertical = WindowHeight / (2f * Mathf.Abs(wallScale.y));
        if (Mathf.Abs(facesX ? local.z : local.x) + horizontal + WallMargin / horizontalSize > 0.5f ||
            Mathf.Abs(local.y) + vertical + WallMargin / Mathf.Abs(wallScale.y) > 0.5f)
            return false;
        Vector3 point = wall.TransformPoint(local);
        // Raises the point slightly off the surface along the normal.
        result = point + normal * SurfaceOffset;
        // Rejects points on a wall whose x is within 0.35 of room x + 14, for z between 0.3 and
        // 8.2 past the room origin.
        if (Mathf.Abs(wall.position.x - (room.position.x + 14f)) < .35f &&
            result.z > room.position.z + 0.3f &&
            result.z < room.position.z + 8.2f)
            return false;
        return true;
    }

    void UpdatePreview(PlayerControllerB player)
    {
        if (player.gameplayCamera == null)
        {
            CancelMove();
            return;
        }
        var hits = Physics.RaycastAll(
            new Ray(player.gameplayCamera.transform.position, player.gameplayCamera.transform.forward),
            ProbeRange, ~0, QueryTriggerInteraction.Ignore);
        // Sorted nearest first, so the first hit that fits wins; farther walls are tried only when
        // nearer ones do not fit.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        // Cleared every frame, so it is true only when this frame's aim found a fit.
        validPreview = false;
        foreach (var hit in hits)
        {
            if (hit.collider == null || hit.collider.gameObject.name != "ApartmentWall" ||
                !FindFit(hit.collider.transform, hit.point, hit.normal, out Vector3 fit))
                continue;
            previewPosition = fit;
            previewFacing = hit.normal;
            transform.position = fit;
            transform.rotation = Quaternion.LookRotation(hit.normal, Vector3.up);
            validPreview = true;
            break;
        }
        // Ignores keys for 0.35 s, so the B press that started the move does not confirm it at
        // once.
        if (Time.time < pickedTime + .35f)
            return;
        if (MovableCozyObject.IsKeyTriggered(null, "escapeKey", KeyCode.Escape))
        {
            CancelMove();
            return;
        }
        if (MovableCozyObject.IsKeyTriggered("BuildMode", "bKey", KeyCode.B))
        {
            if (validPreview)
                ConfirmMove();
            else
                CozyRoomPlugin.Log?.LogWarning("[CozyWindow] Only a flat wall with enough room is valid.");
        }
    }

    void ConfirmMove()
    {
        if (!validPreview)
            return;
        moving = false;
        active = null;
        // Saved in room-local space, so the placement follows the room when it moves.
        Vector3 localPosition = room.InverseTransformPoint(transform.position);
        Vector3 localFacing = room.InverseTransformDirection(transform.forward).normalized;
        if (PlacementId == "study")
            CozyComputerManager.SaveStudyWindowPlacement(localPosition, localFacing);
        else
            CozyComputerManager.SaveLivingWindowPlacement(localPosition, localFacing);
    }

    void CancelMove()
    {
        transform.position = savedPosition;
        transform.rotation = savedRotation;
        moving = false;
        active = null;
    }

    void OnDisable()
    {
        // Puts the window back if it is disabled in the middle of a move.
        if (moving)
            CancelMove();
        if (active == this)
            active = null;
    }

    void OnDestroy()
    {
        if (active == this)
            active = null;
    }

    void OnGUI()
    {
        if (!moving)
            return;
        // Built on first use inside OnGUI, where GUI.skin can be read, and shared by all movers.
        if (helpStyle == null)
        {
            helpStyle = new GUIStyle(GUI.skin.box);
            helpStyle.fontSize = 18;
            helpStyle.alignment = TextAnchor.MiddleCenter;
            helpStyle.wordWrap = true;
            helpStyle.normal.textColor = Color.white;
        }
        float width = Mathf.Min(Screen.width - 36f, 610f);
        GUI.Box(new Rect((Screen.width - width) * .5f, Screen.height - 132f, width, 64f),
            validPreview ? "WINDOW  |  B: Place on wall  |  ESC: Cancel" : "WINDOW  |  Aim at a flat wall  |  ESC: Cancel",
            helpStyle);
    }
}
