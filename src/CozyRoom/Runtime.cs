/*
 * Four scene behaviours for a furnished room. A drawer, door or water fixture flips between two
 * stored local poses with an eased animation and a sound, and an interact press is routed into a
 * networked request path rather than toggling directly. An isolation component mutes outdoor and
 * weather audio, switches off exterior directional lights and hides weather particles while the
 * local player stands inside the active room. It spreads that scan over several frames through the
 * shared CzState.czIsoPhase counter and restores every changed value on leaving. A HUD component
 * swaps in a Korean-capable TMP font for Hangul text, and a light switch toggles its lights, lamp
 * materials, rocker tilt and LED together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using GameNetcodeStuff;
using TMPro;
using UnityEngine.InputSystem.UI;
using Unity.Netcode;

namespace CozyRoom
{
    public class CozyInteractiveDrawer : MonoBehaviour
    {
        /// <summary>
        /// Used in hover tips and compared against the two water fixture names in ToggleDrawer,
        /// which switch on water-specific sounds and timings.
        /// </summary>
        public string drawerName = "서랍";

        /// <summary>
        /// The two local positions the animation moves between; isOpen picks which one is the
        /// target.
        /// </summary>
        public Vector3 closedLocalPos;
        public Vector3 openLocalPos;
        public bool isOpen = false;

        /// <summary>
        /// Used only when rotateOnHinge is true; otherwise the animation changes position alone.
        /// </summary>
        public Quaternion closedLocalRotation = Quaternion.identity;
        public Quaternion openLocalRotation = Quaternion.identity;
        public bool rotateOnHinge = false;
        public bool networkedTableDrawer = false;
        /// <summary>
        /// -1 means no index; Start looks for a fallback door trigger only for indices 15 and 16.
        /// </summary>
        public int tableDrawerIndex = -1;
        public bool hideOpenTriggerWhileHoldingItem = false;
        /// <summary>
        /// Seconds per animation, clamped to 0.1–12 in SlideDrawer; the water fixtures overwrite it
        /// on every toggle.
        /// </summary>
        public float animationDuration = 0.28f;

        private BoxCollider interactionCollider;
        private InteractTrigger trigger;
        private AudioSource audioSource;
        private AudioClip openSound;
        private AudioClip closeSound;
        /// <summary>
        /// Handle of the running animation, so a new toggle can stop it before starting the reverse
        /// one.
        /// </summary>
        private Coroutine slideCoroutine;

        // 공용(static) 클립 캐시 — 서랍 하나씩 로드하지 않고 모든 서랍이 공유한다.
        private static AudioClip sharedOpenSound;
        /// <summary>
        /// Loaded by the first Awake that finds them null; if loading returns null, each later
        /// Awake tries again.
        /// </summary>
        private static AudioClip sharedCloseSound;

        void Awake()
        {
            // Fully 3D source with linear falloff, so the sound fades to nothing by 12 units from
            // the drawer.
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.spatialBlend = 1.0f; // 3D 위치 음향
            audioSource.minDistance = 1f;
            audioSource.maxDistance = 12f;
            audioSource.rolloffMode = AudioRolloffMode.Linear;
            audioSource.playOnAwake = false;

            if (sharedOpenSound == null)
                sharedOpenSound = RuntimeAudio.LoadWavFromModFolder("Sounds/drawer_open.wav");
            if (sharedCloseSound == null)
                sharedCloseSound = RuntimeAudio.LoadWavFromModFolder("Sounds/drawer_close.wav");

            openSound = sharedOpenSound;
            closeSound = sharedCloseSound;
        }

        void Start()
        {
            // Searches inactive children too (the true argument).
            InteractTrigger foundTrigger = GetComponentInChildren<InteractTrigger>(true);

            // Fallback for indices 15–16 with no child trigger: take the InteractTrigger from a
            // sibling named RetroFridge_Door_E_ plus the index, e.g. RetroFridge_Door_E_15.
            if (foundTrigger == null && networkedTableDrawer && tableDrawerIndex >= 15 && tableDrawerIndex <= 16)
            {
                if (transform.parent != null)
                {
                    Transform doorT = transform.parent.Find("RetroFridge_Door_E_" + tableDrawerIndex);
                    if (doorT != null)
                    {
                        foundTrigger = doorT.GetComponent<InteractTrigger>();
                    }
                }
            }

            if (foundTrigger != null)
            {
                RegisterTrigger(foundTrigger);
            }
            // Runs whether or not a trigger was found.
            CozyRoomRuntime.CzState.CzRebindDoorTriggers(this);
        }
        /// <summary>
        /// Binds a trigger to this drawer: caches its BoxCollider for Update, refreshes the tip,
        /// and makes OnInteract its only listener.
        /// </summary>
        public void RegisterTrigger(InteractTrigger trig)
        {
            trigger = trig;
            interactionCollider = trig.GetComponent<BoxCollider>();
            UpdateHoverTip();

            if (trig.onInteract == null) trig.onInteract = new InteractEvent();
            // Clearing first means registering the same trigger again never stacks duplicate
            // callbacks.
            trig.onInteract.RemoveAllListeners();
            trig.onInteract.AddListener(OnInteract);
        }

        /// <summary>
        /// Ignores presses during a grab animation. Otherwise the request goes through
        /// CozyTableDrawerSync when a spawned NetworkObject sits above this drawer, and through the
        /// scene-drawer path of CozyMultiplayer in every other case.
        /// </summary>
        public void OnInteract(PlayerControllerB player)
        {
            if (player != null && player.isGrabbingObjectAnimation) return;
            CozyMultiplayer.MarkGuestInteraction();
            var drawerNetworkObject = GetComponentInParent<Unity.Netcode.NetworkObject>();
            if (drawerNetworkObject != null && drawerNetworkObject.IsSpawned)
                CozyTableDrawerSync.RequestToggle(this, player);
            else
                CozyMultiplayer.RequestSceneDrawer(this, player);
        }

        void Update()
        {
            CozyRoomRuntime.CzState.CzDoorLetItemsThrough(this, interactionCollider);
            // When the fridge gate returns true, the rest of this frame's trigger handling is
            // skipped.
            if (CozyRoomRuntime.CzState.CzLcFridgeGate(this, trigger, interactionCollider)) return;
            if (!hideOpenTriggerWhileHoldingItem || trigger == null) return;
            PlayerControllerB localPlayer = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
            bool holdsItem = localPlayer != null && localPlayer.currentlyHeldObjectServer != null;
            // The trigger is hidden only when the drawer is open and the local player holds an
            // item. Open with empty hands, or closed in any case, shows it, and it is re-enabled
            // every frame once that state ends.
            bool showTrigger = !(isOpen && holdsItem);
            trigger.interactable = showTrigger;
            if (interactionCollider != null) interactionCollider.enabled = showTrigger;
        }

        /// <summary>
        /// Flips the state and animates toward the new target. The CzState hooks run before the
        /// flip, so they see the old isOpen value.
        /// </summary>
        public void ToggleDrawer()
        {
            CozyRoomRuntime.CzState.CzKcLimitDoor(this);
            CozyRoomRuntime.CzState.CzLcDoorStop(this);
            CozyRoomRuntime.CzState.CzFxPrep(this);
            if (drawerName == "욕조 물" || drawerName == "세면대 물")
            {
                openSound = CozyRoomRuntime.CzState.CzWaterClip(drawerName, 0);
                closeSound = CozyRoomRuntime.CzState.CzWaterClip(drawerName, 1);
                // isOpen is still the old value here. The bath water takes 7.5 s to open and 6 s
                // to close; the sink water takes 4 s to open and 3 s to close.
                animationDuration = drawerName == "욕조 물" ? (isOpen ? 6f : 7.5f) : (isOpen ? 3f : 4f);
            }
            isOpen = !isOpen;
            UpdateHoverTip();

            if (isOpen && openSound != null)
            {
                audioSource.PlayOneShot(openSound, 0.85f);
            }
            else if (!isOpen && closeSound != null)
            {
                audioSource.PlayOneShot(closeSound, 0.85f);
            }

            // 부드러운 슬라이드 애니메이션 실행 (Coroutine)
            if (slideCoroutine != null) StopCoroutine(slideCoroutine);
            // A new coroutine starts from the current pose, so reversing mid-move continues from
            // wherever the drawer is instead of jumping to an end.
            slideCoroutine = StartCoroutine(SlideDrawer(isOpen ? openLocalPos : closedLocalPos, isOpen ? openLocalRotation : closedLocalRotation));
        }

        /// <summary>
        /// Eases from the current local pose to the target over the clamped duration, and lands
        /// exactly on the target at the end.
        /// </summary>
        private IEnumerator SlideDrawer(Vector3 targetPos, Quaternion targetRotation)
        {
            Vector3 startPos = transform.localPosition;
            Quaternion startRotation = transform.localRotation;
            float elapsed = 0f;
            float duration = Mathf.Clamp(animationDuration, 0.1f, 12f);
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float progress = Mathf.Clamp01(elapsed / duration);
                // Ease-out curve 1-(1-p)^2. At p = 0.5 the drawer has covered 0.75 of the
                // distance, so it slows as it nears the target.
                float damped = 1f - ((1f - progress) * (1f - progress));
                transform.localPosition = Vector3.Lerp(startPos, targetPos, damped);
                if (rotateOnHinge) transform.localRotation = Quaternion.Slerp(startRotation, targetRotation, damped);
                yield return null;
            }
            // 마지막에 정확히 타겟 위치로 맞춤
            transform.localPosition = targetPos;
            if (rotateOnHinge) transform.localRotation = targetRotation;
            slideCoroutine = null;
        }

        private void UpdateHoverTip()
        {
            if (trigger != null)
            {
                // Shows the close label while open and the open label while closed, using the
                // shortened fixture name; the water tip hook may then adjust it.
                trigger.hoverTip = isOpen ? "[E] " + CozyRoomRuntime.CzState.CzDrawerShortName(drawerName) + " 닫기" : "[E] " + CozyRoomRuntime.CzState.CzDrawerShortName(drawerName) + " 열기";
                CozyRoomRuntime.CzState.CzWaterTip(this, trigger);
            }
            // Called even when trigger is null.
            CozyRoomRuntime.CzState.CzCopyPanelTip(this, trigger);
        }
    }

    // 실내 사운드 격리 컴포넌트
    // === 135v-start 작외 사운드 격리·보호 봉인 ===
    internal sealed class CozyInteriorIsolation : MonoBehaviour
    {
        /// <summary>
        /// Substring tokens, matched case-insensitively, that mark a clip, object or particle as
        /// weather.
        /// </summary>
        static readonly string[] WeatherNames = { "rain", "snow", "blizzard", "weather", "thunder", "storm", "hail", "wind", "drizzle" };
        static readonly string[] OutdoorAudioNames = { "ambient", "ambience", "environment", "exterior", "outdoor", "outside", "shiphum", "nature" };
        /// <summary>
        /// Each dictionary holds the state an object had the first time this component changed it,
        /// so Restore can put that state back.
        /// </summary>
        readonly Dictionary<AudioSource, bool> previousAudioMute = new Dictionary<AudioSource, bool>();
        readonly Dictionary<ParticleSystemRenderer, bool> previousWeatherVisible = new Dictionary<ParticleSystemRenderer, bool>();
        readonly Dictionary<Light, bool> previousExteriorDirectional = new Dictionary<Light, bool>();
        /// <summary>
        /// inRoom and the dictionary counts tell Update whether there is anything to restore when
        /// the player leaves.
        /// </summary>
        bool inRoom;
        float nextScan;

        internal static bool HasWeatherName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (string token in WeatherNames) if (name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        static bool HasOutdoorAudioName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (string token in OutdoorAudioNames) if (name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }


        /// <summary>
        /// Tests against a box in the active room's local space: x and z within ±38, y from -4 to
        /// 15. A point at local (10, 20, 0) is outside because y exceeds 15. Returns false when
        /// there is no room or it is inactive.
        /// </summary>
        static bool InsideRoom(Vector3 position)
        {
            GameObject room = CozyRoomPlugin.ActiveRoomInstance;
            if (room == null || !room.activeInHierarchy) return false;
            Vector3 local = room.transform.InverseTransformPoint(position);
            return local.x >= -38f && local.x <= 38f && local.y >= -4f && local.y <= 15f && local.z >= -38f && local.z <= 38f;
        }

        /// <summary>
        /// A source counts as part of the room if it sits under the music player or either native
        /// fixture component, lies inside the room box, or its object name starts with Cozy.
        /// </summary>
        static bool IsCozySound(AudioSource source)
        {
            if (source == null) return false;
            if (source.GetComponentInParent<CozyMusicPlayer>() != null) return true;
            if (source.GetComponentInParent<CozyNativeFurnitureBridge.NativeBathWater>() != null) return true;
            if (source.GetComponentInParent<CozyNativeFurnitureBridge.NativeToiletSeatSfx>() != null) return true;
            if (InsideRoom(source.transform.position)) return true;
            return source.gameObject.name.StartsWith("Cozy", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// False for a dead player or when there is no local player, so leaving by death also
        /// triggers a restore.
        /// </summary>
        internal static bool IsListenerInsideRoom()
        {
            PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            return player != null && !player.isPlayerDead && InsideRoom(player.transform.position);
        }

        /// <summary>
        /// Outside the room, anything changed is restored and the phase is reset. Inside, a pass
        /// starts at most every 15 s of unscaled time and is split over frames: phase 1 handles
        /// audio, phase 2 handles lights, and the next frame handles particles before returning to
        /// 0.
        /// </summary>
        void Update()
        {
            if (!IsListenerInsideRoom())
            {
                // Also restores when inRoom is false but entries remain, e.g. after a scan ran
                // just before the player left.
                if (inRoom || previousAudioMute.Count > 0 || previousWeatherVisible.Count > 0 || previousExteriorDirectional.Count > 0)
                    Restore();
                inRoom = false;
                nextScan = 0f;
                // The phase lives in shared CzState, so every instance of this component reads and
                // resets the same counter.
                CozyRoomRuntime.CzState.czIsoPhase = 0;
                return;
            }
            inRoom = true;
            if (CozyRoomRuntime.CzState.czIsoPhase == 0)
            {
                if (Time.unscaledTime < nextScan) return;
                nextScan = Time.unscaledTime + 15f;
                CozyRoomRuntime.CzState.czIsoPhase = 1;
            }
            if (CozyRoomRuntime.CzState.czIsoPhase == 1)
            {
                foreach (AudioSource source in FindObjectsOfType<AudioSource>())
                {
                    if (source == null) continue;
                    string clipName = source.clip != null ? source.clip.name : "";
                    // Weather-named sources are muted even when they belong to the room.
                    bool weatherLike = HasWeatherName(clipName) || HasWeatherName(source.gameObject.name);
                    bool cozy = IsCozySound(source);
                    bool outdoorLike = !cozy && (HasOutdoorAudioName(clipName) || HasOutdoorAudioName(source.gameObject.name));
                    if (!weatherLike && cozy) continue;
                    // Any source with more than 0.01 spatial blend positioned outside the room box
                    // is muted. A 2D source with a neutral name that is not part of the room is
                    // left playing.
                    bool spatialOutdoor = source.spatialBlend > 0.01f && !InsideRoom(source.transform.position);
                    if (!weatherLike && !outdoorLike && !spatialOutdoor) continue;
                    // Only the first sighting records the original value. Later scans see mute
                    // already true and must not overwrite what was saved.
                    if (!previousAudioMute.ContainsKey(source)) previousAudioMute[source] = source.mute;
                    source.mute = true;
                }
                CozyRoomRuntime.CzState.czIsoPhase = 2; return;
            }
            if (CozyRoomRuntime.CzState.czIsoPhase == 2)
            {
                GameObject room = CozyRoomPlugin.ActiveRoomInstance;
                foreach (Light light in FindObjectsOfType<Light>())
                {
                    if (light == null || light.type != LightType.Directional) continue; // 135v: exterior only
                    // Directional lights parented under the room are kept.
                    if (room != null && light.transform.IsChildOf(room.transform)) continue;
                    if (!previousExteriorDirectional.ContainsKey(light)) previousExteriorDirectional[light] = light.enabled;
                    light.enabled = false;
                }
                CozyRoomRuntime.CzState.czIsoPhase = 3; return;
            }
            foreach (ParticleSystemRenderer renderer in FindObjectsOfType<ParticleSystemRenderer>())
            {
                if (renderer == null) continue;
                string own = renderer.gameObject.name;
                string parent = renderer.transform.parent != null ? renderer.transform.parent.name : "";
                // A renderer is hidden when its own object or its direct parent has a weather-like
                // name.
                if (!HasWeatherName(own) && !HasWeatherName(parent)) continue;
                if (!previousWeatherVisible.ContainsKey(renderer)) previousWeatherVisible[renderer] = renderer.enabled;
                renderer.enabled = false;
            }
            CozyRoomRuntime.CzState.czIsoPhase = 0;
        }

        /// <summary>
        /// Puts every recorded value back and empties the maps. Unity-null entries (destroyed
        /// objects) are skipped.
        /// </summary>
        void Restore()
        {
            foreach (KeyValuePair<AudioSource, bool> entry in previousAudioMute)
                if (entry.Key != null) entry.Key.mute = entry.Value;
            foreach (KeyValuePair<ParticleSystemRenderer, bool> entry in previousWeatherVisible)
                if (entry.Key != null) entry.Key.enabled = entry.Value;
            foreach (KeyValuePair<Light, bool> entry in previousExteriorDirectional)
                if (entry.Key != null) entry.Key.enabled = entry.Value;
            previousAudioMute.Clear(); previousWeatherVisible.Clear(); previousExteriorDirectional.Clear();
        }

        void OnDisable() { Restore(); inRoom = false; }
        void OnDestroy() { Restore(); }
    }
    // === 135v-end 작외 사운드 격리·보호 봉인 ===

    // === 103v-start/104v/126v Korean HUD font reuse ===
    public sealed class CozyKoreanHudFont : MonoBehaviour
    {
        /// <summary>
        /// Seven Hangul probes, so CountKoreanGlyphs returns a value from 0 to 7.
        /// </summary>
        static readonly char[] HangulSamples = { '가', '나', '한', '글', '안', '방', '배' };

        static int CountKoreanGlyphs(TMP_FontAsset asset)
        {
            if (asset == null) return 0;
            int count = 0;
            foreach (char ch in HangulSamples)
            {
                // A probe that throws is treated as missing rather than aborting the count.
                try { if (asset.HasCharacter(ch, false, false)) count++; } catch { }
            }
            return count;
        }

        static bool ContainsHangul(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            // Range of precomposed Hangul syllables; separate jamo outside it do not count.
            foreach (char c in s) if (c >= 0xAC00 && c <= 0xD7A3) return true;
            return false;
        }

        /// <summary>
        /// Scores each loaded font asset as ten per Hangul probe found, plus 50 when its lowercased
        /// name contains one of the listed tokens. A name match with 3 probes (80) beats an unnamed
        /// font with all 7 (70). Assets with no probes and no name match are skipped, and on a tie
        /// the first asset found is kept.
        /// </summary>
        internal TMP_FontAsset FindLckrlFont()
        {
            TMP_FontAsset best = null; int bestScore = 0;
            foreach (TMP_FontAsset asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (asset == null) continue;
                int korean = CountKoreanGlyphs(asset);
                string name = (asset.name ?? "").ToLowerInvariant();
                bool named = name.Contains("orbit") || name.Contains("galmuri") || name.Contains("lckr") || name.Contains("korean");
                if (korean == 0 && !named) continue;
                string n = (asset.name ?? "").ToLowerInvariant();
                int score = korean * 10 + (n.Contains("orbit") || n.Contains("galmuri") || n.Contains("lckr") || n.Contains("korean") ? 50 : 0);
                if (score > bestScore) { bestScore = score; best = asset; }
            }
            return best;
        }
        TMP_FontAsset korean;
        float nextScan;
        bool warned;
        bool assignmentWarningShown;

        void LateUpdate()
        {
            // Runs at most twice per second of unscaled time, and only while the HUD object is
            // active.
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 0.5f;
            if (HUDManager.Instance == null || !HUDManager.Instance.gameObject.activeInHierarchy) return;
            // Looks for a font again when none is cached or the cached one no longer reports any
            // probe glyphs, e.g. after it was unloaded.
            if (korean == null || CountKoreanGlyphs(korean) == 0)
            {
                korean = CozyRoomRuntime.CzState.CzFontFind(this);
                if (korean == null)
                {
                    // Warns once; the lookup is retried on every later half-second tick.
                    if (!warned)
                    {
                        warned = true;
                        CozyRoomPlugin.Log?.LogWarning("[CozyFont] Waiting for a loaded LCKRL/LCKR Korean TMP font; no font files are bundled.");
                    }
                    return;
                }
                CozyRoomPlugin.Log?.LogInfo("[CozyFont] Reusing Korean TMP asset: " + korean.name);
            }
            TMP_Text[] texts = HUDManager.Instance.GetComponentsInChildren<TMP_Text>(true);
            foreach (TMP_Text text in texts)
            {
                if (text == null || !text.isActiveAndEnabled || !text.gameObject.activeInHierarchy) continue;
                // 3F 103v: never call TMP_Text.SetFontInternal/Invalidate here. Compatible
                // modded fonts may provide null sub-assets or incompatible materials.
                try
                {
                    if (!ContainsHangul(text.text)) continue;
                    // A text is left alone when its current font already has at least 4 of the 7
                    // probes, and is changed only if its content contains Hangul.
                    if (text.font != null && CountKoreanGlyphs(text.font) >= 4) continue;
                    if (korean == null || korean.material == null) continue;
                    text.font = korean;
                }
                catch (Exception ex)
                {
                    // Only the first failure is logged; later ones are swallowed so the loop keeps
                    // going.
                    if (!assignmentWarningShown)
                    {
                        assignmentWarningShown = true;
                        CozyRoomPlugin.Log?.LogWarning("[CozyFont103] Skipping unsafe TMP font reassignment: " + ex.Message);
                    }
                }
            }
        }
    }
    // === 103v-end/104/126v ===

    public class CozyLightSwitch : MonoBehaviour
    {
        public string roomName = "거실";
        public bool isOn = true;

        /// <summary>
        /// Both lists are driven together by ToggleLights; null entries are skipped.
        /// </summary>
        public List<Light> targetLights = new List<Light>();
        public List<Renderer> targetDiffusers = new List<Renderer>();

        private Transform rocker;
        private Renderer ledIndicator;

        private AudioSource audioSource;
        private AudioClip clickClip;
        private InteractTrigger trigger;
        public bool isAlongZ = false;

        void Awake()
        {
            // Reuses an existing AudioSource, so a pre-configured one gets these settings
            // overwritten instead of a duplicate being added.
            audioSource = gameObject.GetComponent<AudioSource>();
            if (audioSource == null) audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            // Mostly 2D blend, so the click stays audible across a room.
            audioSource.spatialBlend = 0.2f;
            audioSource.maxDistance = 18f;
            audioSource.minDistance = 4f;
            audioSource.volume = 1.0f;
            clickClip = RuntimeAudio.LoadWavFromModFolder(Path.Combine("Sounds", "switch_click.wav"));
        }

        public void SetupVisuals(Transform rockerTransform, Renderer ledRenderer)
        {
            this.rocker = rockerTransform;
            this.ledIndicator = ledRenderer;
            UpdateSwitchVisuals();
        }

        public void RegisterTrigger(InteractTrigger t)
        {
            trigger = t;
            if (trigger != null)
            {
                UpdateHoverTip();
                trigger.interactable = true;
                trigger.holdInteraction = false;
                trigger.oneHandedItemAllowed = true;
                trigger.twoHandedItemAllowed = true;

                if (trigger.onInteract == null) trigger.onInteract = new InteractEvent();
                trigger.onInteract.RemoveAllListeners();
                trigger.onInteract.AddListener(OnInteractSwitch);
            }
        }

        /// <summary>
        /// Interaction only sends a request; the state changes when ToggleLights or
        /// ApplyNetworkLightState runs.
        /// </summary>
        public void OnInteractSwitch(PlayerControllerB player)
        {
            CozyMultiplayer.RequestSwitch(this, player);
        }

        /// <summary>
        /// Toggles only on a mismatch, so repeated messages with the same state do nothing. A real
        /// change still plays the click.
        /// </summary>
        public void ApplyNetworkLightState(bool on)
        {
            if (isOn != on) ToggleLights();
        }

        public void ToggleLights(PlayerControllerB player = null)
        {
            isOn = !isOn;

            if (clickClip != null)
            {
                // The click comes from the interacting player's movement audio when one is given;
                // otherwise, e.g. for network-applied changes, it comes from the switch's own
                // source.
                if (player != null && player.movementAudio != null)
                {
                    player.movementAudio.PlayOneShot(clickClip, 1.0f);
                }
                else if (audioSource != null)
                {
                    audioSource.PlayOneShot(clickClip, 1.0f);
                }
            }

            foreach (Light light in targetLights)
            {
                if (light != null) light.enabled = isOn;
            }

            foreach (Renderer diffuser in targetDiffusers)
            {
                // Works on sharedMaterial, so every renderer sharing that material follows the
                // state.
                if (diffuser != null) CozyRoomLighting.SetLampState(diffuser.sharedMaterial, isOn);
            }

            UpdateSwitchVisuals();
            UpdateHoverTip();
        }

        private void UpdateSwitchVisuals()
        {
            // 레버형 스위치 회륜(rocker) 회전 연동
            if (rocker != null)
            {
                // Tilts the rocker 12 degrees: -12 when on and +12 when off, about Z for switches
                // laid along Z and about X otherwise.
                if (isAlongZ)
                {
                    rocker.localRotation = Quaternion.Euler(0, 0, isOn ? -12f : 12f);
                }
                else
                {
                    rocker.localRotation = Quaternion.Euler(isOn ? -12f : 12f, 0, 0);
                }
            }

            // 상태 LED 초록색/회색 토글
            if (ledIndicator != null && ledIndicator.material != null)
            {
                // Reading .material gives this renderer its own material instance, so only this
                // LED changes colour.
                Color ledColor = isOn ? new Color(0.2f, 1.0f, 0.4f) : new Color(0.3f, 0.3f, 0.3f);
                // Each colour is set under both common shader property names and skipped when the
                // shader lacks one.
                if (ledIndicator.material.HasProperty("_BaseColor")) ledIndicator.material.SetColor("_BaseColor", ledColor);
                if (ledIndicator.material.HasProperty("_Color")) ledIndicator.material.SetColor("_Color", ledColor);
                // The pip is made emissive (green x 2.5), so the glow follows the state too.
                Color glow = isOn ? ledColor * 2.5f : Color.black;
                if (ledIndicator.material.HasProperty("_EmissiveColor")) ledIndicator.material.SetColor("_EmissiveColor", glow);
                if (ledIndicator.material.HasProperty("_EmissionColor")) ledIndicator.material.SetColor("_EmissionColor", glow);
            }
        }

        private void UpdateHoverTip()
        {
            if (trigger != null)
            {
                // Shows the turn-off label while lit and the turn-on label while dark, prefixed
                // with the room name.
                trigger.hoverTip = isOn ? "[E] " + roomName + " 조명 끄기" : "[E] " + roomName + " 조명 켜기";
            }
        }
    }
}
