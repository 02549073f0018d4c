/*
 * Lets the local player sit on sofa and chair furniture and stand up again, with an optional
 * orbiting third-person camera while seated. AddTo decides from the id and name whether an object
 * is seating and how many seats it has, then Build creates a sit point, an exit point and an E
 * prompt trigger for each seat. The prompt's listener calls EnterSeat, which moves the player onto
 * the seat and records the seat in static fields, so only one seat can be active at a time across
 * all furniture. LateUpdate watches for exit keys, the C camera toggle and invalid states, and
 * keeps the prompt text and availability current. ExitLocal undoes everything EnterSeat and the
 * orbit camera changed and places the player at the seat's exit point.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace CozyRoom
{
    /// <summary>
    /// Seating for sofas and chairs.
    /// The E prompt is attached to the furniture, not the player; E/Space/Escape stand up again.
    /// C toggles a third-person orbit camera while seated.
    /// </summary>
    public sealed class CozySofaSeats : MonoBehaviour
    {
        /// <summary>
        /// The local player's current seat, shared by every instance; a non-null activeFurniture
        /// means the local player is seated somewhere.
        /// </summary>
        static CozySofaSeats activeFurniture;
        static GameNetcodeStuff.PlayerControllerB activePlayer;
        static int activeIndex = -1;
        /// <summary>
        /// Time of the last sit or stand, so one key press cannot do both within ToggleCooldown.
        /// The -10 start value lets the first sit happen at once.
        /// </summary>
        static float lastToggle = -10f;
        const float EnterRange = 4f;
        const float ToggleCooldown = 0.45f;
        /// <summary>
        /// Other live players closer than this to a sit point count as sitting there, even though
        /// occupants only records the local player.
        /// </summary>
        const float OccupancyRadius = 0.52f;
        /// <summary>
        /// Render layer removed from the orbit camera's mask and kept in legCamera's mask while the
        /// player is seated in first person.
        /// </summary>
        const int LegLayer = 30;

        Transform[] sitPoints;
        Transform[] exitPoints;
        InteractTrigger[] triggers;
        /// <summary>
        /// Client id per seat, with ulong.MaxValue meaning free.
        /// </summary>
        ulong[] occupants;
        MovableCozyObject mover;
        readonly List<Collider> playerColliders = new List<Collider>();
        int count;
        bool built;
        /// <summary>
        /// Player input flags saved on entry and put back by ExitLocal.
        /// </summary>
        bool previousMoveLock, previousLookLock, previousClamp;
        bool bodyAnimatorStarted;
        GameObject legPreview;
        Mesh legMesh;
        Camera legCamera;
        bool legLayerWasEnabled;
        Camera orbitCamera;
        Camera gameplayCameraBeforeOrbit;
        SkinnedMeshRenderer thirdPersonModel;
        bool savedThirdPersonModelEnabled;
        bool savedThirdPersonForceRenderingOff;
        ShadowCastingMode savedThirdPersonShadowMode;
        bool savedThirdPersonOffscreen;
        SkinnedMeshRenderer firstPersonArms;
        bool savedFirstPersonArmsEnabled;
        float orbitYaw;
        float orbitPitch = 16f;
        float orbitDistance = 3.2f;
        float lastCameraToggle = -10f;
        bool thirdPersonActive;

        static PlayerControllerB LocalPlayer => GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>
        /// Does nothing unless the id or name marks the object as a sofa or chair. Chairs and ids
        /// or names with a single-seat marker get one seat, and other sofas get two. For example
        /// "armchair" gives 1 and "sofa_large" gives 2. If the component already exists it is
        /// reused, and Build's built flag makes repeated calls do nothing.
        /// </summary>
        public static void AddTo(GameObject furniture, string id, string name)
        {
            if (furniture == null || string.IsNullOrEmpty(id)) return;
            string s = id.ToLowerInvariant();
            string n = (name ?? "").ToLowerInvariant();
            bool isSofa = s.Contains("sofa") || n.Contains("sofa") || n.Contains("소파");
            bool isChair = s.Contains("chair") || n.Contains("chair") || n.Contains("의자");
            if (!isSofa && !isChair) return;
            int detected = isChair || s.Contains("single") || s.Contains("1seat") || n.Contains("1인") ? 1 : 2;
            CozySofaSeats comp = furniture.GetComponent<CozySofaSeats>();
            if (comp == null) comp = furniture.AddComponent<CozySofaSeats>();
            comp.Build(detected);
        }

        /// <summary>
        /// Seat layout comes from the BoxCollider bounds in local space, or from a default box when
        /// there is none. With the default box (center 0,0.65,0, size 2.8,1.3,1.3) and two seats,
        /// the sit points are at x = ±0.644, y 0.07, z -0.208, and the exits are at z -1.6.
        /// </summary>
        void Build(int number)
        {
            if (built) return;
            mover = GetComponent<MovableCozyObject>();
            BoxCollider furnitureCollider = GetComponent<BoxCollider>();
            Bounds b = furnitureCollider != null
                ? new Bounds(furnitureCollider.center, furnitureCollider.size)
                : new Bounds(new Vector3(0f, 0.65f, 0f), new Vector3(2.8f, 1.3f, 1.3f));
            count = Mathf.Clamp(number, 1, 2);
            sitPoints = new Transform[count];
            exitPoints = new Transform[count];
            triggers = new InteractTrigger[count];
            occupants = new ulong[count];
            int interactionLayer = LayerMask.NameToLayer("InteractableObject");
            for (int point = 0; point < count; point++)
            {
                // A per-iteration copy for the listener closure. The for-loop variable is shared
                // across iterations, so capturing point would hand every listener the final value,
                // count.
                int seatIndex = point;
                // Every seat starts free.
                occupants[point] = ulong.MaxValue;
                float x = b.center.x + (count == 1 ? 0f : ((point == 0 ? -0.23f : 0.23f) * b.size.x));
                float seatY = b.min.y + 0.07f;
                float seatZ = b.center.z - b.size.z * 0.16f;
                GameObject sit = new GameObject("PlayerSitPoint" + (point == 0 ? "A" : "B"));
                sit.transform.SetParent(transform, false);
                sit.transform.localPosition = new Vector3(x, seatY, seatZ);
                // A 180-degree yaw faces the seated player toward local -Z, the side where the
                // exit point and prompt sit.
                sit.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                sitPoints[point] = sit.transform;

                GameObject exit = new GameObject("CozyStand_" + (point + 1));
                exit.transform.SetParent(transform, false);
                exit.transform.localPosition = new Vector3(x, seatY, b.min.z - 0.95f);
                exitPoints[point] = exit.transform;

                // About waist height, with a transparent HoverIcon (instead of the default finger cursor).
                GameObject promptObject = new GameObject("CozySit_E_" + (point + 1));
                promptObject.transform.SetParent(transform, false);
                // The prompt height is 65% of the bounds height clamped to 0.7–1.05, so the
                // default box gives 0.845. The prompt sits 0.28 in front of the front face.
                promptObject.transform.localPosition = new Vector3(x, b.min.y + Mathf.Clamp(b.size.y * 0.65f, 0.7f, 1.05f), b.min.z - 0.28f);
                if (interactionLayer >= 0) promptObject.layer = interactionLayer;
                promptObject.tag = "InteractTrigger";
                BoxCollider promptCollider = promptObject.AddComponent<BoxCollider>();
                promptCollider.isTrigger = true;
                // The width is the bounds width split into count+1 parts, but at least 0.85. The
                // default box with two seats gives 0.933.
                promptCollider.size = new Vector3(Mathf.Max(0.85f, b.size.x / (count + 1)), 1.55f, 0.68f);
                InteractTrigger trigger = promptObject.AddComponent<InteractTrigger>();
                trigger.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
                trigger.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
                trigger.hoverTip = "[E] 앉기 / Sit (" + (point + 1) + "/" + count + ")";
                trigger.hoverIcon = TeleportPatches.GetTransparentHoverSprite();
                trigger.disabledHoverIcon = TeleportPatches.GetTransparentHoverSprite();
                trigger.holdInteraction = false;
                trigger.oneHandedItemAllowed = true;
                trigger.twoHandedItemAllowed = true;
                trigger.interactable = true;
                trigger.triggerOnce = false;
                trigger.interactCooldown = true;
                trigger.cooldownTime = 0.2f;
                // Do not play the vending-machine operation clip.
                trigger.specialCharacterAnimation = false;
                trigger.lockPlayerPosition = false;
                trigger.clampLooking = false;
                trigger.setVehicleAnimation = false;
                if (trigger.onInteract == null) trigger.onInteract = new InteractEvent();
                // Clearing first leaves EnterSeat with its captured index as the only listener on
                // this trigger.
                trigger.onInteract.RemoveAllListeners();
                trigger.onInteract.AddListener(p => EnterSeat(p, seatIndex));
                triggers[point] = trigger;
            }
            built = true;
        }

        bool IsOccupied(int index, PlayerControllerB applicant)
        {
            // An index out of range counts as occupied, so callers treat it as unusable.
            if (index < 0 || index >= count) return true;
            // A null applicant maps to ulong.MaxValue, the free marker. Any recorded occupant then
            // counts as taken.
            ulong cid = (ulong)(applicant != null ? (long)Convert.ToUInt64(applicant.playerClientId) : -1L);
            // A seat held by the applicant itself is not treated as occupied.
            if (occupants[index] != ulong.MaxValue && occupants[index] != cid) return true;
            StartOfRound sor = StartOfRound.Instance;
            if (sor != null && sor.allPlayerScripts != null)
                foreach (var p in sor.allPlayerScripts)
                    if (p != null && p != applicant && p.isPlayerControlled && !p.isPlayerDead && Vector3.Distance(p.transform.position, sitPoints[index].position) < OccupancyRadius)
                        return true;
            return false;
        }

        /// <summary>
        /// Turning collisions off records the player's non-trigger colliders. Turning them back on
        /// uses only that recorded list, so the two calls must be paired, with the ignore call
        /// first.
        /// </summary>
        void IgnoreCollision(PlayerControllerB p, bool ignore)
        {
            Collider furnitureCollider = GetComponent<Collider>();
            if (furnitureCollider == null || p == null) return;
            if (ignore)
            {
                playerColliders.Clear();
                foreach (Collider c in p.GetComponentsInChildren<Collider>())
                    if (c != null && !c.isTrigger) { Physics.IgnoreCollision(furnitureCollider, c, true); playerColliders.Add(c); }
            }
            else
            {
                foreach (Collider c in playerColliders)
                    if (c != null) Physics.IgnoreCollision(furnitureCollider, c, false);
                playerColliders.Clear();
            }
        }

        /// <summary>
        /// Runs only for the local player. While any seat is active, pressing E on that same seat
        /// stands up and every other prompt is ignored. The cooldown stops the E press that just
        /// stood the player up from sitting them down again.
        /// </summary>
        void EnterSeat(PlayerControllerB p, int index)
        {
            if (!built || p == null || p != LocalPlayer || index < 0 || index >= count) return;
            if (Time.unscaledTime - lastToggle < ToggleCooldown) return;
            if (activeFurniture != null)
            {
                if (activeFurniture == this && activeIndex == index) ExitLocal();
                return;
            }
            if (mover != null && mover.isBeingMoved) return;
            if (p.isPlayerDead || p.inTerminalMenu || p.isClimbingLadder || p.inSpecialInteractAnimation) return;
            // The player must be within 4 units of the sit point, and no one else may be holding
            // it or standing on it.
            if (Vector3.Distance(p.transform.position, sitPoints[index].position) > EnterRange || IsOccupied(index, p)) return;

            activeFurniture = this;
            activePlayer = p;
            activeIndex = index;
            // The seat is recorded before the move, and lastToggle stamps the entry so
            // LateUpdate's E check cannot exit during the same press.
            occupants[index] = Convert.ToUInt64(p.playerClientId);
            lastToggle = Time.unscaledTime;

            previousMoveLock = p.disableMoveInput;
            previousLookLock = p.disableLookInput;
            previousClamp = p.clampLooking;
            p.disableMoveInput = true;
            // The body stays fixed on the seat; look input stays free.
            p.disableLookInput = false;
            p.clampLooking = false;
            // Collisions with the furniture are switched off before the player is placed inside
            // its collider.
            IgnoreCollision(p, true);
            CharacterController cc = p.thisController;
            bool ccWasEnabled = cc != null && cc.enabled;
            // The CharacterController is turned off around the teleport because an enabled
            // controller overrides direct transform writes. It is turned back on only if it was on
            // before.
            if (ccWasEnabled) cc.enabled = false;
            p.transform.position = sitPoints[index].position;
            p.transform.rotation = Quaternion.Euler(0f, sitPoints[index].eulerAngles.y, 0f);
            // The server position, fall values and velocity are reset so the teleport carries no
            // stored fall or motion state.
            p.serverPlayerPosition = p.transform.position;
            p.fallValue = 0f;
            p.fallValueUncapped = 0f;
            p.velocityLastFrame = Vector3.zero;
            if (ccWasEnabled) cc.enabled = true;

            // This records whether the sitting trigger was set, so ExitLocal sends the stop
            // trigger only when needed. Animator errors are logged and do not stop seating.
            bodyAnimatorStarted = false;
            if (p.playerBodyAnimator != null)
                try
                {
                    p.playerBodyAnimator.ResetTrigger("SA_stopAnimation");
                    p.playerBodyAnimator.SetTrigger("SA_Truck");
                    bodyAnimatorStarted = true;
                }
                catch (Exception e) { CozyRoomPlugin.Log?.LogWarning("[CozySeats] SA_Truck: " + e.Message); }
            CreateLocalLegView(p);
            thirdPersonActive = false;
            lastCameraToggle = Time.unscaledTime;
            CozyRoomPlugin.Log?.LogInfo("[CozySeats] Entered seat=" + (index + 1) + "; C orbit preview, E/Space/Escape exit.");
        }

        static bool ExitPressed()
        {
            return CozyComputerUI.NewKeyPressed("eKey")
                || CozyComputerUI.NewKeyPressed("spaceKey")
                || CozyComputerUI.NewKeyPressed("escapeKey");
        }

        void LateUpdate()
        {
            if (!built) return;
            // This block runs only on the furniture the local player sits on. The trigger loop
            // below runs for every instance.
            if (activeFurniture == this)
            {
                // Automatic stand-up happens if the player changed, died, lost control, the
                // furniture was deactivated, or the furniture started being moved.
                if (activePlayer == null || activePlayer != LocalPlayer || activePlayer.isPlayerDead
                    || !activePlayer.isPlayerControlled || !gameObject.activeInHierarchy
                    || (mover != null && mover.isBeingMoved))
                {
                    ExitLocal();
                    return;
                }
                // The cooldown keeps the E press that sat the player down from also standing them
                // up.
                if (Time.unscaledTime - lastToggle >= ToggleCooldown && ExitPressed())
                {
                    ExitLocal();
                    return;
                }

                // Look input is kept unlocked every frame in first person, and clamping is always
                // cleared, in case other code sets them while seated.
                if (!thirdPersonActive && activePlayer.disableLookInput) activePlayer.disableLookInput = false;
                if (activePlayer.clampLooking) activePlayer.clampLooking = false;

                // The C toggle has its own 0.28 s debounce, separate from the sit cooldown.
                if (CozyComputerUI.NewKeyPressed("cKey") && Time.unscaledTime - lastCameraToggle > 0.28f)
                {
                    lastCameraToggle = Time.unscaledTime;
                    if (thirdPersonActive) DisableThirdPerson();
                    else EnableThirdPerson(activePlayer);
                }
                if (thirdPersonActive)
                {
                    // The mouse drives the orbit camera instead of the player's look.
                    activePlayer.disableLookInput = true;
                    RestoreFullBodyForOrbit();
                    UpdateOrbitCamera(activePlayer);
                }
                else if (legCamera != null && legPreview != null)
                {
                    // Compatibility layers can reset culling after our Late/Pre hooks.
                    legCamera.cullingMask |= 1 << LegLayer;
                }
            }

            for (int point = 0; point < count; point++)
            {
                InteractTrigger trigger = triggers[point];
                if (trigger == null) continue;
                // While seated here, every prompt stays interactable but only the occupied seat's
                // tip offers standing. EnterSeat ignores E on the other seats.
                if (activeFurniture == this)
                {
                    trigger.interactable = true;
                    trigger.hoverTip = point == activeIndex ? "[E] 일어나기" : "[E] 앉기 / Sit";
                }
                else
                {
                    // When the local player is not seated here, a seat is offered only if it is
                    // free and the furniture is not being moved.
                    bool taken = IsOccupied(point, LocalPlayer);
                    trigger.interactable = !taken && (mover == null || !mover.isBeingMoved);
                    trigger.hoverTip = taken ? "사용 중인 좌석" : CozyRoomRuntime.CzState.CzSeatTip(point, count);
                }
            }
        }

        void CreateLocalLegView(PlayerControllerB p)
        {
            if (CozyRoomPlugin.Log == null) return;
        }

        /// <summary>
        /// The body renderer's state is saved before any change so DisableThirdPerson can restore
        /// it. Without a body renderer the orbit is not started and no camera is created.
        /// </summary>
        void EnableThirdPerson(PlayerControllerB p)
        {
            if (thirdPersonActive || p == null || p.gameplayCamera == null) return;
            try
            {
                Camera gameplay = p.gameplayCamera;
                thirdPersonModel = p.thisPlayerModel;
                if (thirdPersonModel == null)
                {
                    CozyRoomPlugin.Log?.LogWarning("[CozySeats] No body renderer found; 3rd-person preview cancelled.");
                    return;
                }
                savedThirdPersonModelEnabled = thirdPersonModel.enabled;
                savedThirdPersonForceRenderingOff = thirdPersonModel.forceRenderingOff;
                savedThirdPersonShadowMode = thirdPersonModel.shadowCastingMode;
                savedThirdPersonOffscreen = thirdPersonModel.updateWhenOffscreen;
                firstPersonArms = p.thisPlayerModelArms;
                if (firstPersonArms != null) savedFirstPersonArmsEnabled = firstPersonArms.enabled;

                GameObject orbitObject = new GameObject("CozySeat_ThirdPersonOrbitCamera");
                orbitCamera = orbitObject.AddComponent<Camera>();
                // The new camera copies the gameplay camera. Depth +1 draws it over the gameplay
                // camera, and a null targetTexture sends its output to the screen even if the
                // copied camera rendered to a texture.
                orbitCamera.CopyFrom(gameplay);
                orbitCamera.depth = gameplay.depth + 1f;
                orbitCamera.targetTexture = null;
                orbitCamera.nearClipPlane = 0.08f;
                orbitCamera.cullingMask |= 1 << thirdPersonModel.gameObject.layer;
                // The body's layer is added, the leg layer is removed, and CzMaskWithoutVisor then
                // adjusts the mask for this player.
                orbitCamera.cullingMask = CozyRoomRuntime.CzState.CzMaskWithoutVisor(orbitCamera.cullingMask & ~(1 << LegLayer), p);

                // The orbit starts behind the player's current heading at the default pitch and
                // distance.
                orbitYaw = p.transform.eulerAngles.y;
                orbitPitch = 16f;
                orbitDistance = 3.2f;
                gameplayCameraBeforeOrbit = gameplay;
                thirdPersonActive = true;
                RestoreFullBodyForOrbit();
                UpdateOrbitCamera(p);
                // The gameplay camera is turned off only after the orbit camera has its first
                // position.
                gameplay.enabled = false;
                CozyRoomPlugin.Log?.LogInfo("[CozySeats] C: full third-person suit visible (not shadow-only), arms hidden, 360-degree orbit enabled. body=" + thirdPersonModel.name + " worldBounds=" + thirdPersonModel.bounds + " playerRoot=" + p.transform.position);
            }
            catch (Exception e)
            {
                CozyRoomPlugin.Log?.LogError("[CozySeats] 3rd-person camera could not start: " + e);
                // On any failure, DisableThirdPerson undoes whatever was already changed.
                DisableThirdPerson();
            }
        }

        // ==========================================================
        // 3rd person — camera + body-rendering lockdown
        // ==========================================================
        void RestoreFullBodyForOrbit()
        {
            // LateUpdate calls this every orbit frame, so any reset of the body's renderer by
            // other code is overridden again.
            if (!thirdPersonActive) return;
            if (thirdPersonModel != null)
            {
                // The local body may be shadow-only in first person; force full rendering here.
                // DisableThirdPerson restores the state saved on entry.
                thirdPersonModel.enabled = true;
                thirdPersonModel.forceRenderingOff = false;
                thirdPersonModel.shadowCastingMode = ShadowCastingMode.On;
                thirdPersonModel.updateWhenOffscreen = true;
            }
            if (firstPersonArms != null) firstPersonArms.enabled = false;
        }

        /// <summary>
        /// Mouse movement turns and tilts the orbit, and the scroll wheel zooms. Pitch is held to
        /// -55..75 degrees and distance to 1.65..5.5. Positive pitch puts the camera above the aim
        /// point.
        /// </summary>
        void UpdateOrbitCamera(PlayerControllerB p)
        {
            if (!thirdPersonActive || orbitCamera == null || p == null) return;
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                Vector2 delta = mouse.delta.ReadValue();
                orbitYaw += delta.x * 0.17f;
                orbitPitch = Mathf.Clamp(orbitPitch + delta.y * 0.14f, -55f, 75f);
                float wheel = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(wheel) > 0.001f)
                    orbitDistance = Mathf.Clamp(orbitDistance - wheel * 0.0025f, 1.65f, 5.5f);
            }
            Vector3 aim = p.transform.position + Vector3.up * 1.2f;
            if (thirdPersonModel != null)
            {
                Bounds b = thirdPersonModel.bounds;
                // Aim toward the body's bounds unless they are degenerate or far from the player root.
                if (b.size.sqrMagnitude > 0.04f && (b.center - aim).sqrMagnitude < 16f)
                    aim = Vector3.Lerp(aim, b.center, 0.6f);
            }
            // Rotating Vector3.back by pitch and yaw and scaling it gives the camera offset from
            // the aim point.
            Vector3 offset = Quaternion.Euler(orbitPitch, orbitYaw, 0f) * Vector3.back * orbitDistance;
            Vector3 desired = aim + offset;
            Vector3 castOrigin = aim + Vector3.up * 0.3f;
            Vector3 towardCamera = desired - castOrigin;
            float dist = towardCamera.magnitude;
            if (dist > 0.01f)
            {
                // The sphere cast starts 0.3 above the aim point and covers all layers but ignores
                // triggers. It finds walls between the player and the wanted camera position.
                RaycastHit[] hits = Physics.SphereCastAll(castOrigin, 0.16f, towardCamera / dist, dist, ~0, QueryTriggerInteraction.Ignore);
                float shortest = dist;
                // Hits on the player's own colliders or this furniture are skipped, and so are
                // hits closer than 0.08. Each other hit pulls the camera 0.12 in front of it. For
                // example, a wall at 2.0 with dist 3.2 places the camera at 1.88, and a hit at 0.5
                // is raised to the 0.65 minimum.
                foreach (RaycastHit hit in hits)
                    if (hit.collider != null && !hit.collider.transform.IsChildOf(p.transform)
                        && !hit.collider.transform.IsChildOf(transform) && hit.distance >= 0.08f)
                        shortest = Mathf.Min(shortest, hit.distance - 0.12f);
                if (shortest < dist) desired = castOrigin + towardCamera / dist * Mathf.Max(0.65f, shortest);
            }
            orbitCamera.transform.position = desired;
            orbitCamera.transform.rotation = Quaternion.LookRotation(aim - desired, Vector3.up);
        }

        /// <summary>
        /// Each restore step checks for null first, so ExitLocal can call this whether or not the
        /// orbit is running. It also unlocks the player's look input.
        /// </summary>
        void DisableThirdPerson()
        {
            if (gameplayCameraBeforeOrbit != null) gameplayCameraBeforeOrbit.enabled = true;
            if (thirdPersonModel != null)
            {
                thirdPersonModel.enabled = savedThirdPersonModelEnabled;
                thirdPersonModel.forceRenderingOff = savedThirdPersonForceRenderingOff;
                thirdPersonModel.shadowCastingMode = savedThirdPersonShadowMode;
                thirdPersonModel.updateWhenOffscreen = savedThirdPersonOffscreen;
            }
            if (firstPersonArms != null) firstPersonArms.enabled = savedFirstPersonArmsEnabled;
            firstPersonArms = null;
            if (orbitCamera != null)
            {
                orbitCamera.enabled = false;
                UnityEngine.Object.Destroy(orbitCamera.gameObject);
            }
            orbitCamera = null;
            gameplayCameraBeforeOrbit = null;
            thirdPersonModel = null;
            thirdPersonActive = false;
            if (activePlayer != null)
            {
                activePlayer.disableLookInput = false;
                activePlayer.clampLooking = false;
            }
        }

        void DestroyLocalLegView()
        {
            // The leg layer is removed from the camera's mask only if it was not already enabled
            // before seating.
            if (legCamera != null && !legLayerWasEnabled) legCamera.cullingMask &= ~(1 << LegLayer);
            if (legPreview != null) Destroy(legPreview);
            if (legMesh != null) Destroy(legMesh);
            legPreview = null;
            legMesh = null;
            legCamera = null;
            legLayerWasEnabled = false;
        }

        /// <summary>
        /// The static seat state is cleared before any teardown. A nested call, such as from
        /// OnDisable, then finds no active furniture and returns. The lastToggle stamp stops the
        /// standing press from re-sitting through the trigger.
        /// </summary>
        static void ExitLocal()
        {
            CozySofaSeats furniture = activeFurniture;
            if (furniture == null) return;
            PlayerControllerB p = activePlayer;
            int index = activeIndex;
            activeFurniture = null;
            activePlayer = null;
            activeIndex = -1;
            lastToggle = Time.unscaledTime;
            if (index >= 0 && index < furniture.occupants.Length) furniture.occupants[index] = ulong.MaxValue;
            furniture.DisableThirdPerson();
            furniture.DestroyLocalLegView();
            if (p != null)
                try
                {
                    if (furniture.bodyAnimatorStarted && p.playerBodyAnimator != null)
                    {
                        p.playerBodyAnimator.ResetTrigger("SA_Truck");
                        p.playerBodyAnimator.SetTrigger("SA_stopAnimation");
                    }
                    p.inSpecialInteractAnimation = false;
                    // The input locks go back to the values saved in EnterSeat rather than to
                    // fixed values.
                    p.disableLookInput = furniture.previousLookLock;
                    p.clampLooking = furniture.previousClamp;
                    p.disableMoveInput = furniture.previousMoveLock;
                    // The player is moved to the seat's exit point with the same controller-off
                    // teleport and state reset that EnterSeat uses.
                    if (index >= 0 && index < furniture.exitPoints.Length && furniture.exitPoints[index] != null)
                    {
                        CharacterController cc = p.thisController;
                        bool ccWasEnabled = cc != null && cc.enabled;
                        if (ccWasEnabled) cc.enabled = false;
                        Vector3 exit = furniture.exitPoints[index].position;
                        p.transform.position = exit;
                        p.serverPlayerPosition = exit;
                        p.fallValue = 0f;
                        p.fallValueUncapped = 0f;
                        p.velocityLastFrame = Vector3.zero;
                        if (ccWasEnabled) cc.enabled = true;
                    }
                    // Collisions come back only after the player has been moved out of the
                    // furniture's collider.
                    furniture.IgnoreCollision(p, false);
                    CozyRoomPlugin.Log?.LogInfo("[CozySeats] Exited through visible manual E/twin-seat exit.");
                }
                catch (Exception e)
                {
                    CozyRoomPlugin.Log?.LogError("[CozySeats] Exit recovery: " + e);
                    p.inSpecialInteractAnimation = false;
                    p.disableMoveInput = false;
                    p.disableLookInput = false;
                    p.clampLooking = false;
                    furniture.IgnoreCollision(p, false);
                }
            else furniture.playerColliders.Clear();
            furniture.bodyAnimatorStarted = false;
        }

        /// <summary>
        /// Lets other code stand the local player up from a given furniture object, such as before
        /// changing it. It does nothing if that object is not the active seat.
        /// </summary>
        public static void ReleaseFor(GameObject furniture)
        {
            if (furniture != null && activeFurniture != null && activeFurniture.gameObject == furniture) ExitLocal();
        }

        /// <summary>
        /// If the active furniture is disabled or destroyed, the player is stood up first so they
        /// are not left locked in place.
        /// </summary>
        void OnDisable()
        {
            if (activeFurniture == this) ExitLocal();
        }

        void OnDestroy()
        {
            if (activeFurniture == this) ExitLocal();
        }
    }
}
