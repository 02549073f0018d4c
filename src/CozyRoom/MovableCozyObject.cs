/*
 * Lets the local player pick up furniture they aim at, carry it in front of them, then place,
 * store or cancel it. Update polls each frame: when idle and aimed at, B calls StartMoving, which
 * saves the pose, measures the colliders, tints the model green and disables collision. While
 * moving, UpdateMoving repositions it and routes B or click to ConfirmPlacement, X to
 * StoreInStorage and Escape to CancelMoving. The static CurrentlyMovingObject allows one moving
 * instance at a time, and each exit restores materials, re-enables colliders and clears it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.InputSystem;

namespace CozyRoom
{
    public class MovableCozyObject : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances; Update and StartMoving refuse to start a move while it points
        /// at another object.
        /// </summary>
        public static MovableCozyObject CurrentlyMovingObject { get; private set; }
        public bool isBeingMoved = false;
        public string objectDisplayName = "가구";
        public string purchasedFurnitureInstanceId = "";
        public string builtInFurnitureId = "";

        /// <summary>
        /// World and local pose captured by StartMoving; CancelMoving uses the local pair when
        /// there was a parent and the world pair otherwise.
        /// </summary>
        private Vector3 originalPosition;
        private Quaternion originalRotation;
        /// <summary>
        /// Rotation left after removing the yaw at pickup. It is recombined as Euler(0, yaw, 0) *
        /// tilt, so a model's built-in pitch or roll survives 45-degree turns.
        /// </summary>
        private Quaternion furnitureBaseTilt = Quaternion.identity;
        private Transform originalParent;
        private Vector3 originalLocalPosition;
        private Quaternion originalLocalRotation;

        private Collider[] allColliders;
        private float currentYaw;
        /// <summary>
        /// Time of pickup, pushed forward by TeleportWithPlayer; UpdateMoving ignores input until
        /// 0.35 s past it.
        /// </summary>
        private float pickupTime;
        private Material greenPreviewMaterial;
        /// <summary>
        /// Each renderer's original material array, saved while the green preview is shown and
        /// written back by RestoreMovePreview.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> previousMaterials = new Dictionary<Renderer, Material[]>();

        /// <summary>
        /// Help font, style and background are static, built once on the first OnGUI of a moving
        /// object and shared by all instances.
        /// </summary>
        private static Font koreanHelpFont;
        private static GUIStyle koreanHelpStyle;
        private static Texture2D helpBackground;

        /// <summary>
        /// Box used by CheckWallCollision: a center offset in the object's rotated frame plus half
        /// extents. These defaults are also used when no solid collider exists.
        /// </summary>
        private Vector3 boxCenterOffset = Vector3.up * 0.6f;
        private Vector3 boxHalfExtents = new Vector3(0.6f, 0.6f, 0.6f);
        /// <summary>
        /// Height of the pivot above the lowest solid collider, added to the floor height when
        /// placing.
        /// </summary>
        private float bottomOffset = 0f;

        private void Awake()
        {
            // Includes inactive children, so colliders on disabled sub-objects are toggled too.
            allColliders = GetComponentsInChildren<Collider>(true);
            CalculateBottomOffset();
            CalculateBounds();
        }

        /// <summary>
        /// Example: a pivot at y 1.0 with the lowest collider bottom at y 0.2 gives 0.8, so the
        /// pivot is later set 0.82 above the floor. Triggers are ignored. With no solid collider
        /// the offset is 0.05, and with no colliders at all the previous value is kept.
        /// </summary>
        private void CalculateBottomOffset()
        {
            if (allColliders == null || allColliders.Length == 0) return;
            float minY = float.MaxValue;
            foreach (var c in allColliders)
            {
                if (c != null && !c.isTrigger)
                {
                    minY = Mathf.Min(minY, c.bounds.min.y);
                }
            }
            if (minY != float.MaxValue)
            {
                bottomOffset = transform.position.y - minY;
            }
            else
            {
                bottomOffset = 0.05f;
            }
        }

        /// <summary>
        /// Unions the world bounds of every solid collider and stores the center relative to the
        /// pivot, unrotated into the object's frame, so CheckWallCollision can rotate it by any
        /// test rotation. Each half extent is clamped to 0.35..1.6, so extents (0.1, 2.0, 0.5)
        /// become (0.35, 1.6, 0.5).
        /// </summary>
        private void CalculateBounds()
        {
            if (allColliders == null || allColliders.Length == 0)
            {
                boxCenterOffset = Vector3.up * 0.6f;
                boxHalfExtents = new Vector3(0.6f, 0.6f, 0.6f);
                return;
            }

            // Only a placeholder: the first solid collider replaces it, so the pivot point itself
            // is not pulled into the union.
            Bounds combinedBounds = new Bounds(transform.position, Vector3.zero);
            bool first = true;
            foreach (var col in allColliders)
            {
                if (col != null && !col.isTrigger)
                {
                    if (first)
                    {
                        combinedBounds = col.bounds;
                        first = false;
                    }
                    else
                    {
                        combinedBounds.Encapsulate(col.bounds);
                    }
                }
            }

            if (!first)
            {
                this.boxCenterOffset = Quaternion.Inverse(transform.rotation) * (combinedBounds.center - transform.position);
                this.boxHalfExtents = combinedBounds.extents;
                
                this.boxHalfExtents.x = Mathf.Clamp(this.boxHalfExtents.x, 0.35f, 1.6f);
                this.boxHalfExtents.y = Mathf.Clamp(this.boxHalfExtents.y, 0.35f, 1.6f);
                this.boxHalfExtents.z = Mathf.Clamp(this.boxHalfExtents.z, 0.35f, 1.6f);
            }
            else
            {
                this.boxCenterOffset = Vector3.up * 0.6f;
                this.boxHalfExtents = new Vector3(0.6f, 0.6f, 0.6f);
            }
        }

        /// <summary>
        /// Only the local player's controller is checked, and nothing happens until one exists.
        /// </summary>
        private void Update()
        {
            var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (player == null) return;

            if (isBeingMoved)
            {
                UpdateMoving(player);
            }
            else
            {
                // Idle objects ignore input during the game's own build mode and while another
                // object is being moved.
                if (ShipBuildModeManager.Instance != null && ShipBuildModeManager.Instance.InBuildMode) return;
                if (CurrentlyMovingObject != null && CurrentlyMovingObject != this) return;

                if (IsPlayerAimingAtMe(player))
                {
                    if (IsKeyTriggered("BuildMode", "bKey", KeyCode.B))
                    {
                        StartMoving(player);
                    }
                }
            }
        }

        /// <summary>
        /// Two tests, both within 6 units. First, a ray from the camera that hits this object or a
        /// child, triggers included. Failing that, a 28-degree cone around a point 0.6 above the
        /// pivot, checked only within 5.2 units, lets the object be picked without an exact
        /// collider hit.
        /// </summary>
        private bool IsPlayerAimingAtMe(GameNetcodeStuff.PlayerControllerB player)
        {
            if (player == null || player.gameplayCamera == null) return false;
            float dist = Vector3.Distance(player.transform.position, transform.position);
            if (dist > 6.0f) return false;

            Ray ray = new Ray(player.gameplayCamera.transform.position, player.gameplayCamera.transform.forward);
            RaycastHit[] hits = CozyRoomRuntime.CzState.CzRayAllShared(ray, 6.0f, ~0, QueryTriggerInteraction.Collide);
            foreach (var hit in hits)
            {
                if (hit.transform == transform || hit.transform.IsChildOf(transform))
                {
                    return true;
                }
            }

            Vector3 dirToCenter = (transform.position + Vector3.up * 0.6f) - player.gameplayCamera.transform.position;
            float angle = Vector3.Angle(player.gameplayCamera.transform.forward, dirToCenter);
            if (angle <= 28.0f && dist <= 5.2f)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ignored when this object is already moving or another object is.
        /// </summary>
        public void StartMoving(GameNetcodeStuff.PlayerControllerB player)
        {
            if (isBeingMoved || (CurrentlyMovingObject != null && CurrentlyMovingObject != this)) return;
            
            CozySofaSeats.ReleaseFor(gameObject);
            CurrentlyMovingObject = this;
            isBeingMoved = true;
            pickupTime = Time.time;
            
            originalPosition = transform.position;
            originalRotation = transform.rotation;
            originalParent = transform.parent;
            originalLocalPosition = transform.localPosition;
            originalLocalRotation = transform.localRotation;
            // The current yaw becomes the base for R rotations. The tilt is what remains once that
            // yaw is removed, so at pickup Euler(0, yaw, 0) * tilt equals the original rotation.
            currentYaw = transform.eulerAngles.y;
            furnitureBaseTilt = Quaternion.Inverse(Quaternion.Euler(0f, currentYaw, 0f)) * transform.rotation;

            // Colliders and the box are re-measured on every pickup. This must run while the
            // colliders are still enabled, before the loop below turns them off, because a
            // disabled collider reports empty bounds.
            allColliders = GetComponentsInChildren<Collider>(true);
            CalculateBottomOffset();
            CalculateBounds();
            ApplyGreenMovePreview();

            // With collision off, the held object does not block the player or the casts in
            // UpdateMoving.
            if (allColliders != null)
            {
                foreach (var c in allColliders)
                {
                    if (c != null) c.enabled = false;
                }
            }
        }

        /// <summary>
        /// Tests a box at 40% of the half extents (0.6 gives 0.24) against the "Room" layer only.
        /// The object's own colliders are not counted, nor is anything whose top is within 0.30
        /// above worldPos.y, such as the floor. If that layer does not exist, the mask is 0 and
        /// nothing ever blocks.
        /// </summary>
        public bool CheckWallCollision(Vector3 worldPos, Quaternion worldRot)
        {
            Vector3 checkCenter = worldPos + worldRot * boxCenterOffset;
            int mask = LayerMask.GetMask("Room");
            if (mask == 0) return false;

            Collider[] overlaps = Physics.OverlapBox(checkCenter, boxHalfExtents * 0.40f, worldRot, mask, QueryTriggerInteraction.Ignore);
            foreach (var col in overlaps)
            {
                if (col.transform == transform || col.transform.IsChildOf(transform)) continue;
                if (col.bounds.max.y <= worldPos.y + 0.30f) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Without a camera to aim from, the move is cancelled and the object returns to its
        /// original pose.
        /// </summary>
        private void UpdateMoving(GameNetcodeStuff.PlayerControllerB player)
        {
            if (player == null || player.gameplayCamera == null)
            {
                CancelMoving();
                return;
            }

            // Colliders are re-disabled each frame so the held object stays out of the casts
            // below.
            if (allColliders != null)
            {
                foreach (var c in allColliders)
                {
                    if (c != null && c.enabled) c.enabled = false;
                }
            }

            if (IsKeyTriggered(null, "rKey", KeyCode.R))
            {
                // Steps of 45 wrap through 360, so 315 becomes 0.
                currentYaw = (currentYaw + 45f) % 360f;
            }

            // Player facing flattened to the ground plane; if that leaves a near-zero vector,
            // world forward is used.
            Vector3 forward = player.transform.forward;
            forward.y = 0;
            if (forward.sqrMagnitude > 0.01f)
            {
                forward.Normalize();
            }
            else
            {
                forward = Vector3.forward;
            }

            // Defaults to 2.2 units ahead. A sphere cast of radius 0.3, from 1 unit above the feet
            // and up to 3 units over the Default and Room layers, pulls it back so the box front
            // stays 0.15 short of what was hit, never closer than 0.6. Example: a hit at 2.0 with
            // half depth 0.5 gives 1.35.
            float distance = 2.2f;
            int layerMask = LayerMask.GetMask("Default", "Room");
            if (Physics.SphereCast(player.transform.position + Vector3.up * 1.0f, 0.3f, forward, out RaycastHit hit, 3.0f, layerMask, QueryTriggerInteraction.Ignore))
            {
                if (hit.transform != transform && !hit.transform.IsChildOf(transform))
                {
                    distance = Mathf.Max(0.6f, hit.distance - (boxHalfExtents.z + 0.15f));
                }
            }

            Vector3 targetPos = player.transform.position + forward * distance;
            // Casts down from 1.5 above the target for 4 units, skipping player, prop and
            // interactable layers and this object. It keeps the highest point no more than 0.5
            // above the player's feet, so low surfaces count as floor but ceilings and tall
            // furniture do not. With no hit, the player's feet height is used.
            Ray ray = new Ray(targetPos + Vector3.up * 1.5f, Vector3.down);
            float floorY = player.transform.position.y;
            int floorLayerMask = ~LayerMask.GetMask("Player", "Props", "InteractableObject");
            RaycastHit[] hits = Physics.RaycastAll(ray, 4f, floorLayerMask);
            float bestY = float.MinValue;
            bool found = false;
            foreach (var h in hits)
            {
                if (h.transform == transform || h.transform.IsChildOf(transform)) continue;
                if (h.point.y > bestY && h.point.y <= player.transform.position.y + 0.5f)
                {
                    bestY = h.point.y;
                    found = true;
                }
            }
            if (found)
            {
                floorY = bestY;
            }

            Quaternion targetRot = Quaternion.Euler(0f, currentYaw, 0f) * furnitureBaseTilt;
            // Example: a floor at 0 and a bottom offset of 0.8 give a pivot height of 0.82; the
            // offset is never taken below -0.10.
            Vector3 finalPos = new Vector3(targetPos.x, floorY + Mathf.Max(-0.10f, bottomOffset) + 0.02f, targetPos.z);

            // When blocked, the distance steps back by 0.15 (2.2, 2.05, ...) down to 0.5, keeping
            // the same floor height and rotation, and the first clear spot is taken. If none is
            // clear, the object stays where it was, unless it sits exactly at the world origin, in
            // which case the blocked spot is used.
            if (CheckWallCollision(finalPos, targetRot))
            {
                bool adjustedSuccessfully = false;
                for (float dist = distance; dist >= 0.5f; dist -= 0.15f)
                {
                    Vector3 fallbackTarget = player.transform.position + forward * dist;
                    Vector3 fallbackPos = new Vector3(fallbackTarget.x, floorY + Mathf.Max(-0.10f, bottomOffset) + 0.02f, fallbackTarget.z);
                    if (!CheckWallCollision(fallbackPos, targetRot))
                    {
                        finalPos = fallbackPos;
                        adjustedSuccessfully = true;
                        break;
                    }
                }
                if (!adjustedSuccessfully)
                {
                    if (transform.position != Vector3.zero)
                    {
                        finalPos = transform.position;
                    }
                }
            }

            transform.position = finalPos;
            transform.rotation = targetRot;

            // Position updates continue, but input is ignored for 0.35 s after pickup, or longer
            // after TeleportWithPlayer.
            if (Time.time < pickupTime + 0.35f) return;

            // Placing takes priority over storing, and storing over cancelling, so only one of
            // them acts per frame.
            bool keyB = IsKeyTriggered("BuildMode", "bKey", KeyCode.B);
            bool mouseClick = false;
            try { mouseClick = Input.GetMouseButtonDown(0); } catch { }

            if (keyB || mouseClick)
            {
                // Re-checked at the pose just applied; when blocked, the move simply continues.
                if (CheckWallCollision(transform.position, transform.rotation))
                {
                    CozyRoomPlugin.Log?.LogWarning("[CozyRoom] Cannot place: blocked by wall.");
                    return;
                }
                ConfirmPlacement();
            }
            else if (IsKeyTriggered(null, "xKey", KeyCode.X))
            {
                StoreInStorage();
            }
            else if (IsKeyTriggered(null, "escapeKey", KeyCode.Escape))
            {
                CancelMoving();
            }
        }

        /// <summary>
        /// Restores first so a repeat call does not save the green materials as originals. Shaders
        /// are tried from HDRP unlit down to legacy ones; if none is found, no tint is applied.
        /// Color and blending are set under each property name a shader may use, with alpha 0.48
        /// and depth writes off in the transparent queue.
        /// </summary>
        private void ApplyGreenMovePreview()
        {
            RestoreMovePreview();
            Shader shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("Standard");
            if (shader == null) return;

            greenPreviewMaterial = new Material(shader);
            Color green = new Color(0.18f, 0.94f, 0.36f, 0.48f);
            greenPreviewMaterial.color = green;
            if (greenPreviewMaterial.HasProperty("_BaseColor"))
            {
                greenPreviewMaterial.SetColor("_BaseColor", green);
            }
            if (greenPreviewMaterial.HasProperty("_Color"))
            {
                greenPreviewMaterial.SetColor("_Color", green);
            }
            if (greenPreviewMaterial.HasProperty("_SurfaceType"))
            {
                greenPreviewMaterial.SetFloat("_SurfaceType", 1f);
            }
            if (greenPreviewMaterial.HasProperty("_Mode"))
            {
                greenPreviewMaterial.SetFloat("_Mode", 3f);
            }
            greenPreviewMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            greenPreviewMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            greenPreviewMaterial.SetInt("_ZWrite", 0);
            greenPreviewMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;

            // Every slot of each renderer gets the one shared green material, so each array keeps
            // its length and the saved original can be put back intact.
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || renderer.sharedMaterials == null || renderer.sharedMaterials.Length == 0) continue;
                previousMaterials[renderer] = renderer.sharedMaterials;
                Material[] previewMaterials = new Material[renderer.sharedMaterials.Length];
                for (int i = 0; i < previewMaterials.Length; i++)
                {
                    previewMaterials[i] = greenPreviewMaterial;
                }
                renderer.sharedMaterials = previewMaterials;
            }
        }

        /// <summary>
        /// Writes back each saved array, skipping destroyed renderers, then destroys the preview
        /// material. With nothing saved, it only clears the material reference.
        /// </summary>
        private void RestoreMovePreview()
        {
            foreach (var pair in previousMaterials)
            {
                if (pair.Key != null)
                {
                    pair.Key.sharedMaterials = pair.Value;
                }
            }
            previousMaterials.Clear();
            if (greenPreviewMaterial != null)
            {
                Destroy(greenPreviewMaterial);
            }
            greenPreviewMaterial = null;
        }

        /// <summary>
        /// Disabling the object mid-move cancels it, so the preview, the disabled colliders and the
        /// static reference are not left behind.
        /// </summary>
        private void OnDisable()
        {
            if (isBeingMoved) CancelMoving();
        }

        /// <summary>
        /// Drawn only for the instance that owns the current move.
        /// </summary>
        private void OnGUI()
        {
            if (!isBeingMoved || CurrentlyMovingObject != this) return;

            if (koreanHelpStyle == null)
            {
                try
                {
                    // If the OS font cannot be created, the English help text below is shown
                    // instead of the Korean one.
                    koreanHelpFont = Font.CreateDynamicFontFromOSFont("Malgun Gothic", 20);
                }
                catch
                {
                    koreanHelpFont = null;
                }

                helpBackground = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                helpBackground.SetPixel(0, 0, new Color(0.10f, 0.23f, 0.15f, 0.87f));
                helpBackground.Apply();

                koreanHelpStyle = new GUIStyle(GUI.skin.box)
                {
                    font = koreanHelpFont,
                    fontSize = 19,
                    fontStyle = FontStyle.Bold,
                    wordWrap = true,
                    alignment = TextAnchor.MiddleCenter
                };
                koreanHelpStyle.normal.textColor = Color.white;
                koreanHelpStyle.normal.background = helpBackground;
                koreanHelpStyle.padding = new RectOffset(12, 12, 10, 10);
            }

            string helpText = koreanHelpFont != null
                ? "가구 이동 중  |  B / 클릭: 배치  |  R: 45도 회전\nX: STORAGE 보관  |  ESC: 취소"
                : "MOVE  |  B/CLICK: Place  |  R: Rotate\nX: Store  |  ESC: Cancel";

            // Width is the screen width minus 28 px, capped at 640. On a 1920-wide screen it is
            // 640, placed at x 640, 150 px above the bottom and 82 px tall.
            float width = Mathf.Min(Screen.width - 28f, 640f);
            GUI.Box(new Rect((Screen.width - width) * 0.5f, Screen.height - 150f, width, 82f), helpText, koreanHelpStyle);
        }

        /// <summary>
        /// Collision is re-enabled before the object is handed to CozyComputerManager for saving.
        /// </summary>
        public void ConfirmPlacement()
        {
            RestoreMovePreview();
            isBeingMoved = false;
            if (CurrentlyMovingObject == this) CurrentlyMovingObject = null;

            if (allColliders != null)
            {
                foreach (var c in allColliders)
                {
                    if (c != null) c.enabled = true;
                }
            }

            CozyComputerManager.SaveFurniturePlacement(this, false);
        }

        /// <summary>
        /// Same reset as ConfirmPlacement, then hands the object to CozyStorageManager instead of
        /// saving its placement.
        /// </summary>
        public void StoreInStorage()
        {
            RestoreMovePreview();
            isBeingMoved = false;
            if (CurrentlyMovingObject == this) CurrentlyMovingObject = null;

            if (allColliders != null)
            {
                foreach (var c in allColliders)
                {
                    if (c != null) c.enabled = true;
                }
            }

            CozyStorageManager.StoreObject(this);
        }

        /// <summary>
        /// Puts the object back under its original parent at the saved local pose, or, with no
        /// parent, detaches it at its saved world pose. This also undoes any reparenting done by
        /// TeleportWithPlayer.
        /// </summary>
        public void CancelMoving()
        {
            RestoreMovePreview();
            isBeingMoved = false;
            if (CurrentlyMovingObject == this) CurrentlyMovingObject = null;

            if (originalParent != null)
            {
                transform.SetParent(originalParent, false);
                transform.localPosition = originalLocalPosition;
                transform.localRotation = originalLocalRotation;
            }
            else
            {
                transform.SetParent(null, true);
                transform.position = originalPosition;
                transform.rotation = originalRotation;
            }

            if (allColliders != null)
            {
                foreach (var c in allColliders)
                {
                    if (c != null) c.enabled = true;
                }
            }
        }

        /// <summary>
        /// Acts only while moving. It reparents keeping the world pose and places the object 1.5
        /// units along the player's flattened forward, at the player's height plus 0.05, facing
        /// that way with the saved tilt. pickupTime is set 0.6 s ahead, so with UpdateMoving's 0.35
        /// s, input stays blocked for 0.95 s.
        /// </summary>
        public void TeleportWithPlayer(Vector3 newPlayerPos, Vector3 playerFwd, Transform newParent)
        {
            if (!isBeingMoved) return;
            transform.SetParent(newParent, true);

            Vector3 flatFwd = playerFwd;
            flatFwd.y = 0f;
            if (flatFwd.sqrMagnitude < 0.01f)
            {
                flatFwd = Vector3.forward;
            }
            else
            {
                flatFwd.Normalize();
            }

            Vector3 targetPos = newPlayerPos + flatFwd * 1.5f;
            targetPos.y = newPlayerPos.y + 0.05f;
            transform.position = targetPos;
            currentYaw = Quaternion.LookRotation(flatFwd).eulerAngles.y;
            transform.rotation = Quaternion.Euler(0f, currentYaw, 0f) * furnitureBaseTilt;
            pickupTime = Time.time + 0.6f;
        }

        /// <summary>
        /// Returns true if any of three sources reports the press this frame, tried in order.
        /// First, the game's named input action, found by reflection, whose triggered flag is read.
        /// Then the Input System keyboard key's wasPressedThisFrame, also by reflection. Last,
        /// legacy Input.GetKeyDown. An exception in one source moves on to the next, and a null or
        /// empty actionName skips the first.
        /// </summary>
        public static bool IsKeyTriggered(string actionName, string inputSystemKeyProp, KeyCode legacyKey)
        {
            if (!string.IsNullOrEmpty(actionName))
            {
                try
                {
                    var settings = IngamePlayerSettings.Instance;
                    if (settings != null)
                    {
                        var pIn = ((object)settings).GetType().GetProperty("playerInput")?.GetValue((object)settings);
                        if (pIn != null)
                        {
                            var actionsProp = pIn.GetType().GetProperty("actions")?.GetValue(pIn);
                            if (actionsProp != null)
                            {
                                var findMethod = actionsProp.GetType().GetMethod("FindAction", new Type[] { typeof(string) });
                                if (findMethod != null)
                                {
                                    var act = findMethod.Invoke(actionsProp, new object[] { actionName });
                                    if (act != null)
                                    {
                                        System.Reflection.PropertyInfo pTrig = act.GetType().GetProperty("triggered");
                                        if (pTrig != null && (bool)pTrig.GetValue(act))
                                        {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            try
            {
                // Stops at the first loaded assembly that defines the Keyboard type, whether or
                // not a keyboard is present.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type kbType = asm.GetType("UnityEngine.InputSystem.Keyboard");
                    if (kbType != null)
                    {
                        var kbCurrent = kbType.GetProperty("current", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
                        if (kbCurrent != null)
                        {
                            System.Reflection.PropertyInfo kProp = kbType.GetProperty(inputSystemKeyProp, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            if (kProp != null)
                            {
                                object keyControl = kProp.GetValue(kbCurrent);
                                if (keyControl != null)
                                {
                                    System.Reflection.PropertyInfo pWPTF = keyControl.GetType().GetProperty("wasPressedThisFrame", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                                    if (pWPTF != null && (bool)pWPTF.GetValue(keyControl))
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                        break;
                    }
                }
            }
            catch { }

            try { return Input.GetKeyDown(legacyKey); } catch { }
            return false;
        }
    }
}
