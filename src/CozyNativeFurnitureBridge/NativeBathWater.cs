/*
 * Drives a networked bathtub's water. A local raycast picks the bath the player aims at, and an E
 * press either toggles it here (host, or no running session) or is sent to the host. Each spawned
 * instance's Update moves waterLevel toward targetLevel, keeps looping fill or drain audio in
 * step, and reshapes two procedural meshes: the surface and the enclosed water volume.
 * HandleEPress is the one state machine for start, pause and resume, and ApplyNetworkWater
 * overwrites the same three fields from received state. Static fields shared by all baths feed the
 * prompt drawn in OnGUI, and NativeBathWaterContour gives both meshes the same radius per segment.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using CozyRoom;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CozyNativeFurnitureBridge
{
    /// <summary>
    /// Attached to a bath object; its per-frame work runs only once the NetworkObject is spawned,
    /// and the water meshes are child objects created on first need.
    /// </summary>
    internal sealed class NativeBathWater : MonoBehaviour
    {
        /// <summary>
        /// Shared logger set by Install; every use goes through ?. so messages are skipped while it
        /// is null.
        /// </summary>
        private static ManualLogSource log;
        /// <summary>
        /// A full 0 to 1 fill at constant rate takes 15 s, so a half-full tub reaches full in 7.5
        /// s.
        /// </summary>
        internal const float FillSeconds = 15f;
        /// <summary>
        /// A full drain takes 9 s; from level 0.6 a drain lasts 0.6 × 9 = 5.4 s.
        /// </summary>
        internal const float EmptySeconds = 9f;

        // Water always starts on the tub floor.
        private const int Segments = 48;
        /// <summary>
        /// Ring 13 lies on the contour and ring 1 is 1/13 of the way out; with 48 segments the
        /// surface has 1 + 13 × 48 = 625 vertices, well within the UInt16 index format.
        /// </summary>
        private const int Rings = 13;
        /// <summary>
        /// Bath-local surface height at level 0; with WaterTop it bounds the height, so progress
        /// 0.5 gives y = 0.222 + 0.5 × 0.698 = 0.571.
        /// </summary>
        private const float WaterBottom = +0.222f;
        private const float WaterTop = 0.92f;
        /// <summary>
        /// Bath the local player aims at, reset and refound by each PollLocalInteraction call and
        /// read by every instance's OnGUI.
        /// </summary>
        private static NativeBathWater lookedAt;
        /// <summary>
        /// Time of the last accepted E press, shared by all baths, so any two presses closer than
        /// 0.35 s count once.
        /// </summary>
        private static float lastToggle;
        private static GUIStyle promptStyle;
        private GameObject visual;
        private Mesh surface;
        private MeshRenderer surfaceRenderer;
        private Material topWaterMaterial;
        /// <summary>
        /// Surface vertex and UV buffers reused on every mesh update; index 0 is the centre, then
        /// ring by ring outward.
        /// </summary>
        private Vector3[] vertices;
        private Vector2[] uvs;
        private GameObject bodyObject;
        private Mesh waterBodyMesh;
        private MeshRenderer bodyRenderer;
        private Material bodyWaterMaterial;
        private Vector3[] bodyVertices;
        /// <summary>
        /// Seven bands give 8 vertex rings of 48, plus two cap centres: 386 vertices in the volume
        /// mesh.
        /// </summary>
        private const int BodySlices = 7;
        /// <summary>
        /// Ripple amplitude in local units; the rim ring gets none because of the (1 − t²) falloff.
        /// </summary>
        private const float RippleHeight = 0.004f;
        /// <summary>
        /// Surface height at the last volume rebuild; -1 lies below any real height, so the first
        /// AnimateSurface always builds the volume.
        /// </summary>
        private float lastBodyLevel = -1f;
        private float lastProgressLog;
        /// <summary>
        /// Bath last operated by the local player and when, so its status stays on screen for 3 s
        /// after E.
        /// </summary>
        private static NativeBathWater lastOperated;
        private static float lastOperatedAt;

        /// <summary>
        /// Fill fraction 0..1 that is shown; it moves toward targetLevel in Update unless paused.
        /// </summary>
        private float waterLevel;
        /// <summary>
        /// Level the water is heading for; within WaterMotionEpsilon of waterLevel means at rest.
        /// </summary>
        private float targetLevel;
        private bool isPaused;
        private AudioSource bathAudio;
        private AudioClip currentSound;
        /// <summary>
        /// True when bathAudio was paused mid-clip, so resuming continues with UnPause instead of
        /// restarting with Play.
        /// </summary>
        private bool audioWasPaused;
        /// <summary>
        /// Set before loading, so missing files are tried and reported once for all baths.
        /// </summary>
        private static bool soundLoadAttempted;
        private static AudioClip fillSound;
        private static AudioClip drainSound;
        /// <summary>
        /// True only when this object has a NetworkObject that is spawned; ApplyHostToggle does
        /// nothing otherwise.
        /// </summary>
        internal bool IsSpawned
        {
            get
            {
                NetworkObject networkObject = GetComponent<NetworkObject>();
                return networkObject != null && networkObject.IsSpawned;
            }
        }

        internal float WaterLevel => waterLevel;
        internal float TargetLevel => targetLevel;
        internal bool IsPaused => isPaused;
        /// <summary>
        /// Level gaps up to this size count as no motion for audio, the prompt and hiding the
        /// meshes.
        /// </summary>
        private const float WaterMotionEpsilon = 0.0001f;

        internal static void Install(ManualLogSource logger) { log = logger; _ = log; }

        // Enumerate all colliders the local ray hits, nearest first. Triggers in front of the
        // bath are passed through; this also catches every subcollider on the bath prefab.
        private static readonly RaycastHit[] aimHits = new RaycastHit[96];
        /// <summary>
        /// Orders hits nearest first, since RaycastNonAlloc does not return them sorted.
        /// </summary>
        private static readonly IComparer<RaycastHit> hitDistanceComparer = Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));
        /// <summary>
        /// Finds which spawned bath the local player looks at within 3 m, then on a fresh E press
        /// either asks the host to toggle it (connected client) or toggles it locally and
        /// broadcasts the new state. Returns early with lookedAt null while the player is dead, in
        /// a special animation, typing, in the terminal or in build mode.
        /// </summary>
        internal static void PollLocalInteraction()
        {
            lookedAt = null;
            if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController == null)
                return;
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            if (player.isPlayerDead || player.inSpecialInteractAnimation || player.isTypingChat || player.inTerminalMenu)
                return;
            if (ShipBuildModeManager.Instance != null && ShipBuildModeManager.Instance.InBuildMode)
                return;
            Camera cam = player.gameplayCamera;
            if (cam == null || !cam.isActiveAndEnabled)
                return;
            // ~0 tests every layer and Collide reports triggers too, so trigger volumes in front
            // can be passed over below.
            int hitCount = Physics.RaycastNonAlloc(cam.transform.position, cam.transform.forward,
                aimHits, 3f, ~0, QueryTriggerInteraction.Collide);
            if (hitCount > 1)
                System.Array.Sort(aimHits, 0, hitCount, hitDistanceComparer);
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = aimHits[i];
                Collider c = hit.collider;
                // Skips the player's own colliders so the ray is not stopped at the camera.
                if (c == null || c.transform.IsChildOf(player.transform))
                    continue;
                NativeBathWater b = c.GetComponentInParent<NativeBathWater>();
                if (b != null)
                {
                    // Require the spawned network object too.
                    // Hitting a detached/failed spawn must never arm a one-way fill.
                    NetworkObject net = b.GetComponent<NetworkObject>();
                    if (net != null && net.IsSpawned)
                        lookedAt = b;
                    // The nearest bath ends the search whether or not it qualified.
                    break;
                }
                // Stop at the first non-bath solid collider, so E cannot activate the bath
                // from behind or through it.
                if (!c.isTrigger)
                    break;
            }
            // With the last accepted press at 10.00 s, a press at 10.20 s is ignored and one at
            // 10.40 s is taken.
            if (lookedAt == null || Keyboard.current == null || !Keyboard.current.eKey.wasPressedThisFrame ||
                Time.unscaledTime - lastToggle < 0.35f)
                return;

            lastToggle = Time.unscaledTime;
            lastOperated = lookedAt;
            lastOperatedAt = Time.unscaledTime;
            // A connected client only sends a request with its position; its own water changes
            // when the host's state arrives.
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening &&
                !NetworkManager.Singleton.IsServer)
            {
                NativeBathToiletSync.RequestBathToggle(lookedAt, player.transform.position);
                return;
            }

            // Host or no session: apply the press here, then push the resulting state.
            lookedAt.HandleEPress();
            NativeBathToiletSync.BroadcastBathState(lookedAt);
        }

        // 4-state cycle for every E press:
        // draining -> pause -> fill -> pause -> draining -> pause -> ...
        // Also starts opposite direction from FULL state (and from empty for symmetry).
        private string HandleEPress()
        {
            // A paused bath resumes in the direction it had; the returned label names the
            // transition taken.
            if (isPaused)
            {
                isPaused = false;
                SyncMotionAudio();
                return targetLevel > waterLevel ? "RESUME_FILL" : "RESUME_DRAIN";
            }

            // Still moving toward the target, so this press pauses the water where it is.
            if (Mathf.Abs(targetLevel - waterLevel) > WaterMotionEpsilon)
            {
                isPaused = true;
                SyncMotionAudio();
                return targetLevel > waterLevel ? "PAUSE_FILL" : "PAUSE_DRAIN";
            }

            // At rest, 0.999 or more counts as full and drains; any lower level, including one
            // left at rest part way by network state, fills to 1.
            targetLevel = waterLevel >= 0.999f ? 0f : 1f;
            SyncMotionAudio();
            return targetLevel > waterLevel ? "START_FILL" : "START_DRAIN";
        }


        /// <summary>
        /// Host-side entry for a client's toggle request; ignored until this bath's network object
        /// is spawned.
        /// </summary>
        internal void ApplyHostToggle()
        {
            if (!IsSpawned) return;
            HandleEPress();
        }

        /// <summary>
        /// Replaces local state with the received values clamped to 0..1 (a level of 1.3 becomes
        /// 1), then re-syncs audio at once so a pause or direction change is heard immediately.
        /// </summary>
        internal void ApplyNetworkWater(float level, float target, bool paused)
        {
            waterLevel = Mathf.Clamp01(level);
            targetLevel = Mathf.Clamp01(target);
            isPaused = paused;
            SyncMotionAudio();
        }


        /// <summary>
        /// Loads both clips the first time any bath starts moving; a missing file leaves its clip
        /// null, and that direction then has no sound.
        /// </summary>
        private static void LoadUserBathSoundsOnce()
        {
            if (soundLoadAttempted) return;
            soundLoadAttempted = true;
            fillSound = RuntimeAudio.LoadWavFromModFolder("Sounds/bath_fill.wav");
            drainSound = RuntimeAudio.LoadWavFromModFolder("Sounds/bath_drain.wav");
            if (fillSound == null || drainSound == null)
                log?.LogWarning("[BathWater2463] Bath sound file(s) missing: Sounds/bath_fill.wav / Sounds/bath_drain.wav. Water and E pause/resume still work; no fabricated audio or toilet SFX is used.");
        }

        /// <summary>
        /// Matches the looping AudioSource to the motion state: a pause keeps the clip position,
        /// reaching the target stops it, and motion plays the fill or drain clip. Called every
        /// frame from Update and after each state change; while the right clip is already playing
        /// it changes nothing.
        /// </summary>
        private void SyncMotionAudio()
        {
            bool moving = !isPaused && Mathf.Abs(targetLevel - waterLevel) > WaterMotionEpsilon;
            if (!moving)
            {
                // No source has been created yet, so there is nothing to pause or stop.
                if (bathAudio == null) return;
                if (isPaused)
                {
                    if (bathAudio.isPlaying)
                    {
                        bathAudio.Pause();
                        audioWasPaused = true;
                    }
                }
                else
                {
                    bathAudio.Stop();
                    audioWasPaused = false;
                }
                return;
            }
            LoadUserBathSoundsOnce();
            AudioClip clip = targetLevel > waterLevel ? fillSound : drainSound;
            // Without a clip for this direction no AudioSource is created.
            if (clip == null) return;
            if (bathAudio == null)
            {
                // Created on first use as a 3D looping source that fades out by 9 m.
                bathAudio = gameObject.AddComponent<AudioSource>();
                bathAudio.playOnAwake = false;
                bathAudio.loop = true;
                bathAudio.spatialBlend = 1f;
                bathAudio.rolloffMode = AudioRolloffMode.Logarithmic;
                bathAudio.minDistance = 1f;
                bathAudio.maxDistance = 9f;
                bathAudio.dopplerLevel = 0f;
                bathAudio.volume = 0.91f;
            }
            // Direction changed or first play: restart with the new clip rather than resuming the
            // old clip's position.
            if (currentSound != clip)
            {
                bathAudio.Stop();
                bathAudio.clip = clip;
                currentSound = clip;
                audioWasPaused = false;
            }
            if (!bathAudio.isPlaying)
            {
                if (audioWasPaused) bathAudio.UnPause();
                else bathAudio.Play();
                audioWasPaused = false;
            }
        }

        private void Update()
        {
            // Nothing runs, not even drawing or the collision exemption, until the network object
            // is spawned.
            NetworkObject net = GetComponent<NetworkObject>();
            if (net == null || !net.IsSpawned)
                return;
            KeepVanillaSelectionRaycastWithoutPlayerBlocking();

            if (!isPaused)
            {
                // 15 s fill, 9 s drain.
                float speed = targetLevel > waterLevel ? 1f / FillSeconds : 1f / EmptySeconds;
                // MoveTowards cannot overshoot, so the level lands exactly on targetLevel; at 60
                // fps one fill step is (1/60) / 15 ≈ 0.0011.
                waterLevel = Mathf.MoveTowards(waterLevel, targetLevel, Time.deltaTime * speed);
            }
            SyncMotionAudio();

            // An empty tub hides both meshes; the early return also skips mesh animation and the
            // progress broadcast while empty.
            if (waterLevel <= WaterMotionEpsilon)
            {
                if (visual != null && visual.activeSelf)
                    visual.SetActive(false);
                if (bodyObject != null && bodyObject.activeSelf) bodyObject.SetActive(false);
                return;
            }
            // Builds the meshes on first need; after a build that threw, the materials stay set,
            // so no new attempt is made and the next check returns.
            if (visual == null && topWaterMaterial == null)
                CreateWaterVisual();
            if (visual == null)
                return;
            if (!visual.activeSelf) visual.SetActive(true);
            if (bodyObject != null && !bodyObject.activeSelf) bodyObject.SetActive(true);

            float nowTime = Time.unscaledTime;
            // Mesh rewrites are throttled to about 20 per second of unscaled time.
            if (nowTime >= nextWaterMeshFrame)
            {
                nextWaterMeshFrame = nowTime + 0.05f;
                AnimateSurface();
            }

            // The host broadcasts progress on a throttled cadence while water is moving.
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening &&
                NetworkManager.Singleton.IsServer && nowTime >= nextNetworkProgress &&
                !isPaused && Mathf.Abs(targetLevel - waterLevel) > WaterMotionEpsilon) {
                // At most one progress broadcast per 0.85 s of unscaled time while the water is
                // moving.
                nextNetworkProgress = nowTime + 0.85f;
                NativeBathToiletSync.BroadcastBathState(this);
            }

            if (!isPaused && Time.time > lastProgressLog + 4f && Mathf.Abs(targetLevel - waterLevel) > 0.005f)
            {
                lastProgressLog = Time.time;
            }
        }

        /// <summary>
        /// Next due times for throttled work: scaled Time.time for the collision pass, unscaled
        /// time for the mesh and network updates.
        /// </summary>
        private float nextPlayerCollisionPass;
        private float nextWaterMeshFrame;
        private float nextNetworkProgress;

        // Keep the bath's placement helper collider selectable by raycasts while letting
        // players pass through it. Reassert that exception on a short cadence.
        private void KeepVanillaSelectionRaycastWithoutPlayerBlocking()
        {
            // Runs at most every 2 s, so players who spawn later are exempted within about 2 s.
            if (Time.time < nextPlayerCollisionPass) return;
            nextPlayerCollisionPass = Time.time + 2f;
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null) return;

            // Only this high-layer, named helper collider is exempt from player blocking.
            BoxCollider placement = null;
            // Searches inactive children as well; only the first matching box is exempted.
            foreach (BoxCollider box in GetComponentsInChildren<BoxCollider>(true)) {
                if (box != null && box.gameObject.layer == 26 && box.name.IndexOf("PlacementCollider", StringComparison.OrdinalIgnoreCase) >= 0) {
                    placement = box;
                    break;
                }
            }
            if (placement == null) return;

            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts) {
                if (p == null) continue;
                // Every collider of every player, inactive ones included, ignores the placement
                // box; raycasts are unaffected by IgnoreCollision, so the box stays selectable.
                foreach (Collider col in p.GetComponentsInChildren<Collider>(true)) {
                    if (col != null && col != placement) Physics.IgnoreCollision(placement, col, true);
                }
            }
        }

        /// <summary>
        /// Builds a transparent, double-sided HDRP Lit material with plane refraction in the given
        /// colour; returns null when neither shader name resolves, and the caller then shows no
        /// water at all.
        /// </summary>
        private static Material NewTransparentLit(string name, Color color, float smoothness)
        {
            Shader shader = Shader.Find("HDRP/Lit");
            if (shader == null) shader = Shader.Find("High Definition Render Pipeline/Lit");
            if (shader == null) return null;
            Material m = new Material(shader) { name = name };
            m.SetOverrideTag("RenderType", "Transparent");
            m.SetFloat("_SurfaceType", 1f);        // Transparent
            m.SetFloat("_BlendMode", 0f);          // Alpha
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_TransparentZWrite", 0f);
            m.SetFloat("_TransparentCullMode", 0f);
            m.SetFloat("_SrcBlend", 5f);           // SrcAlpha
            m.SetFloat("_DstBlend", 10f);          // OneMinusSrcAlpha
            m.SetFloat("_AlphaCutoffEnable", 0f);
            m.SetFloat("_CullMode", 0f);
            m.SetFloat("_DoubleSidedEnable", 1f);
            m.SetFloat("_Metallic", 0f);
            m.SetFloat("_Smoothness", smoothness);
            m.SetFloat("_Ior", 1.333f);
            m.SetFloat("_RefractionModel", 1f);    // plane
            m.SetFloat("_Thickness", 0.2f);
            m.SetColor("_BaseColor", color);
            // 3000 is the Transparent render queue, so the water draws after opaque geometry.
            m.renderQueue = 3000;
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.EnableKeyword("_DOUBLESIDED_ON");
            m.EnableKeyword("_REFRACTION_PLANE");
            m.enableInstancing = true;
            return m;
        }

        /// <summary>
        /// Builds both water objects under the bath with fixed triangle lists and zeroed vertices;
        /// AnimateSurface later only moves vertices. An exception destroys whatever objects were
        /// made and leaves visual null.
        /// </summary>
        private void CreateWaterVisual()
        {
            try
            {
                // A flat upper surface plus a closed, semi-transparent HDRP volume.
                // There is intentionally no opaque fake-water top cap.
                topWaterMaterial = NewTransparentLit("CozyBath_TransparentSurface_HDRPLit",
                    new Color(0.66f, 0.88f, 0.93f, 0.32f), 0.96f);
                bodyWaterMaterial = NewTransparentLit("CozyBath_TransparentVolume_HDRPLit",
                    new Color(0.46f, 0.79f, 0.88f, 0.12f), 0.9f);
                // If either material failed, both are discarded and nothing is shown.
                if (topWaterMaterial == null || bodyWaterMaterial == null)
                {
                    log?.LogError("[BathWater2463] HDRP/Lit shader unavailable. Refusing to show an opaque fake-water disc.");
                    if (topWaterMaterial != null) Destroy(topWaterMaterial);
                    if (bodyWaterMaterial != null) Destroy(bodyWaterMaterial);
                    topWaterMaterial = null; bodyWaterMaterial = null; return;
                }
                visual = new GameObject("CozyBath_WaterTop_Transparent_WithRipples");
                visual.transform.SetParent(transform, false);
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;
                visual.transform.localScale = Vector3.one;
                visual.layer = 0;
                MeshFilter mf = visual.AddComponent<MeshFilter>();
                surface = new Mesh { name = "CozyBath_WaterTop", indexFormat = UnityEngine.Rendering.IndexFormat.UInt16 };
                // Marked dynamic because vertices are rewritten up to 20 times a second.
                surface.MarkDynamic();
                vertices = new Vector3[1 + Rings * Segments];
                uvs = new Vector2[vertices.Length];
                // 48 centre-fan triangles plus two per quad across 12 ring gaps: (48 + 12 × 48 ×
                // 2) × 3 = 3600 indices.
                int[] tris = new int[(Segments + (Rings - 1) * Segments * 2) * 3];
                int ti = 0;
                for (int s = 0; s < Segments; s++)
                {
                    // Fan from centre vertex 0 to ring 1; the modulo closes the circle, so segment
                    // 47 joins back to vertex 1.
                    tris[ti++] = 0;
                    tris[ti++] = 1 + s;
                    tris[ti++] = 1 + (s + 1) % Segments;
                }
                for (int r = 1; r < Rings; r++)
                {
                    for (int s = 0; s < Segments; s++)
                    {
                        // a and b are on ring r − 1, c and d on ring r; with r = 1 and s = 47 this
                        // gives a = 48, b = 1, c = 96, d = 49.
                        int a = 1 + (r - 1) * Segments + s;
                        int b = 1 + (r - 1) * Segments + (s + 1) % Segments;
                        int c = 1 + r * Segments + s;
                        int d = 1 + r * Segments + (s + 1) % Segments;
                        tris[ti++] = a; tris[ti++] = c; tris[ti++] = b;
                        tris[ti++] = b; tris[ti++] = c; tris[ti++] = d;
                    }
                }
                // Positions stay all zero until the first AnimateSurface fills them in.
                surface.vertices = vertices;
                surface.triangles = tris;
                mf.sharedMesh = surface;
                surfaceRenderer = visual.AddComponent<MeshRenderer>();
                surfaceRenderer.sharedMaterial = topWaterMaterial;
                surfaceRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                surfaceRenderer.receiveShadows = false;

                // No MeshCollider/trigger here. This avoids covering the Bath's detection.
                bodyObject = new GameObject("CozyBath_Closed3DWaterVolume_NoCollider");
                bodyObject.transform.SetParent(transform, false);
                bodyObject.transform.localPosition = Vector3.zero;
                bodyObject.layer = 0;
                MeshFilter bf = bodyObject.AddComponent<MeshFilter>();
                waterBodyMesh = new Mesh { name = "CozyBath_EnclosedTaperedWaterVolume", indexFormat = UnityEngine.Rendering.IndexFormat.UInt16 };
                waterBodyMesh.MarkDynamic();
                // Rings are stored bottom to top, 48 each, then the bottom centre at 384 and the
                // top centre at 385.
                bodyVertices = new Vector3[(BodySlices + 1) * Segments + 2];
                // Seven bands of 48 quads at 6 indices each give 2016 indices, plus 288 for the
                // two caps.
                int bodySideCount = BodySlices * Segments * 6;
                int[] bodyTris = new int[bodySideCount + Segments * 6];
                int bti = 0;
                for (int slice = 0; slice < BodySlices; slice++)
                {
                    for (int segment = 0; segment < Segments; segment++)
                    {
                        int i0 = slice * Segments + segment;
                        int i1 = slice * Segments + (segment + 1) % Segments;
                        int i2 = (slice + 1) * Segments + segment;
                        int i3 = (slice + 1) * Segments + (segment + 1) % Segments;
                        bodyTris[bti++] = i0; bodyTris[bti++] = i1; bodyTris[bti++] = i2;
                        bodyTris[bti++] = i1; bodyTris[bti++] = i3; bodyTris[bti++] = i2;
                    }
                }
                int bottomCenter = (BodySlices + 1) * Segments;
                int topCenter = bottomCenter + 1;
                for (int segment = 0; segment < Segments; segment++)
                {
                    int next = (segment + 1) % Segments;
                    // The bottom cap fans from 384 over ring 0 and the top cap from 385 over ring
                    // 7, wound in opposite orders.
                    bodyTris[bti++] = bottomCenter; bodyTris[bti++] = next; bodyTris[bti++] = segment;
                    bodyTris[bti++] = topCenter; bodyTris[bti++] = BodySlices * Segments + segment;
                    bodyTris[bti++] = BodySlices * Segments + next;
                }
                waterBodyMesh.vertices = bodyVertices;
                waterBodyMesh.triangles = bodyTris;
                bf.sharedMesh = waterBodyMesh;
                bodyRenderer = bodyObject.AddComponent<MeshRenderer>();
                bodyRenderer.sharedMaterial = bodyWaterMaterial;
                bodyRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                bodyRenderer.receiveShadows = false;
            }
            catch (Exception ex)
            {
                log?.LogError("[BathWater2463] Could not build water volume: " + ex);
                // Materials are kept on failure and released in OnDestroy.
                if (visual != null) Destroy(visual);
                if (bodyObject != null) Destroy(bodyObject);
                visual = null; bodyObject = null;
            }
        }

        /// <summary>
        /// Rewrites the surface on every call and the volume only when the height has changed; both
        /// use RadiusAt at the surface height, so the surface rim meets the volume's top ring.
        /// </summary>
        private void AnimateSurface()
        {
            if (surface == null || waterBodyMesh == null)
                return;
            // SmoothStep eases the rise near empty and full: level 0.25 gives progress 0.156 and y
            // ≈ 0.331, against 0.397 for a linear rise.
            float progress = Mathf.SmoothStep(0f, 1f, waterLevel);
            float waterY = Mathf.Lerp(WaterBottom, WaterTop, progress);
            float time = Time.time;
            // Ripples fade in over the first 10 % of progress through Clamp01(progress × 10), so a
            // barely filled tub stays flat.
            vertices[0] = new Vector3(0f, waterY + RippleHeight * Mathf.Sin(time * 1.45f) * Mathf.Clamp01(progress * 10f), 0f);
            uvs[0] = new Vector2(0.5f, 0.5f);
            for (int ring = 1; ring <= Rings; ring++)
            {
                float t = (float)ring / Rings;
                for (int seg = 0; seg < Segments; seg++)
                {
                    float angle = Mathf.PI * 2f * seg / Segments;
                    float radius = NativeBathWaterContour.RadiusAt(seg, waterY);
                    float x = Mathf.Sin(angle) * t * radius, z = Mathf.Cos(angle) * t * radius;
                    // Two travelling waves mixed 0.6/0.4 with a (1 − t²) falloff; t = 1 at the rim
                    // gives zero, so the edge stays on the volume's top ring.
                    float ripple = RippleHeight * (1f - t * t) *
                        (Mathf.Sin(time * 1.5f + x * 9f + z * 2f) * 0.6f +
                         Mathf.Cos(time * 0.8f + z * 7f - x * 3f) * 0.4f) *
                        Mathf.Clamp01(progress * 10f);
                    int index = 1 + (ring - 1) * Segments + seg;
                    vertices[index] = new Vector3(x, waterY + ripple, z);
                    // UVs scale positions by 1/3.1 around 0.5, so the far end at z = 1.58 maps to
                    // about 1.01.
                    uvs[index] = new Vector2(0.5f + x / 3.1f, 0.5f + z / 3.1f);
                }
            }
            surface.vertices = vertices;
            surface.uv = uvs;
            surface.RecalculateNormals();
            surface.RecalculateBounds();

            // Rebuild the enclosed volume only when the level has moved noticeably.
            if (Mathf.Abs(waterY - lastBodyLevel) < 0.002f)
                return;
            // Recorded only on rebuild, so slow drifts accumulate until they pass 0.002.
            lastBodyLevel = waterY;
            for (int slice = 0; slice <= BodySlices; slice++)
            {
                float sliceT = (float)slice / BodySlices;
                // Slices are spread evenly from the floor to the current surface, so the volume
                // grows with the level while the ring count stays fixed.
                float y = Mathf.Lerp(WaterBottom, waterY, sliceT);
                for (int seg = 0; seg < Segments; seg++)
                {
                    float angle = Mathf.PI * 2f * seg / Segments;
                    float r = NativeBathWaterContour.RadiusAt(seg, y);
                    bodyVertices[slice * Segments + seg] = new Vector3(Mathf.Sin(angle) * r, y, Mathf.Cos(angle) * r);
                }
            }
            bodyVertices[(BodySlices + 1) * Segments] = new Vector3(0f, WaterBottom, 0f);
            bodyVertices[(BodySlices + 1) * Segments + 1] = new Vector3(0f, waterY, 0f);
            waterBodyMesh.vertices = bodyVertices;
            waterBodyMesh.RecalculateNormals(); waterBodyMesh.RecalculateBounds();
        }

        /// <summary>
        /// Draws only on Repaint events, for the bath that is looked at or was operated within the
        /// last 3 s.
        /// </summary>
        private void OnGUI()
        {
            if (Event.current.type != EventType.Repaint)
                return;
            bool lookedAtBath = lookedAt == this;
            bool operatedBath = lastOperated == this && Time.unscaledTime - lastOperatedAt < 3f;
            if (!lookedAtBath && !operatedBath)
                return;
            // Shared style created lazily here, where GUI.skin can be read.
            if (promptStyle == null)
            {
                promptStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 18,
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                };
                promptStyle.normal.textColor = Color.white;
            }
            // A level of 0.456 rounds to 46 %.
            int percent = Mathf.RoundToInt(waterLevel * 100f);
            string status;
            string action;
            if (isPaused)
            {
                status = targetLevel > waterLevel ? "Bath | Filling paused at " + percent + "%" : "Bath | Draining paused at " + percent + "%";
                action = "Resume";
            }
            else if (targetLevel > waterLevel + WaterMotionEpsilon)
            {
                status = "Bath | Filling water... " + percent + "%";
                action = "Pause";
            }
            else if (targetLevel < waterLevel - WaterMotionEpsilon)
            {
                status = "Bath | Draining water... " + percent + "%";
                action = "Pause";
            }
            else
            {
                // At rest, a level above 0.999 shows full and offers Drain; anything else shows
                // empty and offers Fill.
                status = waterLevel > 0.999f ? "Bath | Water full" : "Bath | Empty";
                action = waterLevel > 0.999f ? "Drain" : "Fill";
            }

            // Feedback repeats when E is used even when the player is looking elsewhere.
            // Idle non-looked baths remain silent.
            if (lookedAtBath)
                status += "  [E: " + action + "]";
            const float width = 500f, height = 42f;
            // A 500 × 42 box centred horizontally, with its top at 72 % of the screen height.
            Rect r = new Rect(Screen.width / 2f - width / 2f, Screen.height * 0.72f, width, height);
            GUI.Box(r, GUIContent.none);
            GUI.Label(r, status, promptStyle);
        }

        /// <summary>
        /// Clears the static references to this bath and frees the meshes and materials made with
        /// new, which are not destroyed along with the GameObject.
        /// </summary>
        private void OnDestroy()
        {
            if (lookedAt == this) lookedAt = null;
            if (lastOperated == this) lastOperated = null;
            if (bathAudio != null)
                bathAudio.Stop();
            if (surface != null) Destroy(surface);
            if (waterBodyMesh != null) Destroy(waterBodyMesh);
            if (topWaterMaterial != null) Destroy(topWaterMaterial);
            if (bodyWaterMaterial != null) Destroy(bodyWaterMaterial);
        }
    }

    /// <summary>
    /// Outline of the water inside the bath, in bath-local units. The tub's inner cavity is the
    /// one the shell walls in Plugin.ConfigureBathHollowCollision leave: 1.12 wide across x
    /// (walls at ±0.66, 0.20 thick) and 3.16 long along z (walls at ±1.73, 0.30 thick). The water
    /// is the ellipse inscribed in that cavity, the same at every height.
    /// </summary>
    internal static class NativeBathWaterContour
    {
        /// <summary>
        /// Must equal NativeBathWater.Segments, because callers pass that class's segment index.
        /// </summary>
        private const int Segments = 48;
        private const float HalfWidth = 0.56f;
        private const float HalfLength = 1.58f;

        /// <summary>
        /// Radius toward segment's direction, angle = 2π·segment/48 with x = sin and z = cos, so
        /// segment 0 points along +z (1.58) and segment 12 along +x (0.56). y is not used: the
        /// cavity walls are taken as upright.
        /// </summary>
        internal static float RadiusAt(int segment, float y)
        {
            float angle = Mathf.PI * 2f * segment / Segments;
            float sx = Mathf.Sin(angle) * HalfLength;
            float cz = Mathf.Cos(angle) * HalfWidth;
            // Polar form of the ellipse, r = a·b / √((b·sinθ)² + (a·cosθ)²). For segment 6 (45°),
            // √(1.117² + 0.396²) ≈ 1.185, so r ≈ 0.885 / 1.185 ≈ 0.747.
            return HalfWidth * HalfLength / Mathf.Sqrt(sx * sx + cz * cz);
        }
    }
}
