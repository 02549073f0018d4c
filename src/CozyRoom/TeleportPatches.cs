/*
 * Adds a hideout to the ship and hooks the game with Harmony patches so that the game treats the
 * local player as standing inside the ship while IsInHideout is set. TeleportPlayerToHideout moves
 * the player to the hideout foyer and sets that flag. TeleportPlayerBackToShip moves the player
 * back and clears it. While the flag is set, the patches re-assert ship parenting every frame and
 * block snap-back, out-of-bounds, damage and kill handling. The terminal patches intercept
 * commands for storage, deleting, computers and buying the door before vanilla parsing, then add
 * the storage list to vanilla output. Teleport sound is resolved once through a chain of lookups
 * and cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CozyRoom
{
    [HarmonyPatch]
    public static class TeleportPatches
    {
        /// <summary>
        /// Shared static flag that every blocking patch here reads; only the two teleport methods
        /// write it, so it describes the local client's own position.
        /// </summary>
        public static bool IsInHideout = false;
        public static GameObject? ShipDoorInstance = null;
        /// <summary>
        /// Cached result of GetTransparentHoverSprite; null until the first call.
        /// </summary>
        private static Sprite? _transparentHoverSprite = null;
        /// <summary>
        /// Cached vanilla beam clip; stays null if every lookup fails, so later calls search again.
        /// </summary>
        private static AudioClip? vanillaTeleportClip = null;

        /// <summary>
        /// Lazily builds a 1x1 ARGB32 texture holding one clear pixel, then wraps it in a sprite
        /// with a centred pivot. The same sprite is returned on every later call.
        /// </summary>
        public static Sprite GetTransparentHoverSprite()
        {
            if (_transparentHoverSprite == null)
            {
                Texture2D transp = new Texture2D(1, 1, TextureFormat.ARGB32, false);
                transp.SetPixel(0, 0, Color.clear);
                // Apply uploads the SetPixel change to the GPU; without it the sprite would show
                // whatever the texture was first allocated with.
                transp.Apply();
                _transparentHoverSprite = Sprite.Create(transp, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            }
            return _transparentHoverSprite;
        }
        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        [HarmonyPostfix]
        public static void CozyPlayerUpdatePostfix(PlayerControllerB __instance)
        {
            // Harmony runs this after every player's Update, so remote players and a missing
            // network manager are filtered out here.
            if (__instance == null || __instance != GameNetworkManager.Instance?.localPlayerController) return;

            if (IsInHideout)
            {
                // The game can re-parent the player away from the ship every frame, so the parent
                // is checked and restored on each Update rather than set once at teleport time.
                Transform? expectedParent = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
                if (expectedParent != null && __instance.transform.parent != expectedParent)
                {
                    // worldPositionStays true keeps the player's world position when the parent
                    // changes, so the player does not jump.
                    __instance.transform.SetParent(expectedParent, true);
                }

                // These flags tell the game the player is inside the ship and not falling, even
                // though the hideout lies outside the ship's room bounds.
                __instance.isInsideFactory = false;
                __instance.isInElevator = true;
                __instance.isInHangarShipRoom = true;
                __instance.parentedToElevatorLastFrame = true;
                __instance.takingFallDamage = false;
            }
        }

        /// <summary>
        /// Returning false from a Harmony prefix skips the original method, so the ship does not
        /// pull the player back into its room bounds while they are in the hideout.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "TeleportPlayerInShipIfOutOfRoomBounds")]
        [HarmonyPrefix]
        public static bool PreventShipSnapbackInHideout()
        {
            if (IsInHideout)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same skip for any out-of-bounds trigger contact while in the hideout. The collider
        /// argument is not examined, so the check applies to every object that enters the trigger.
        /// </summary>
        [HarmonyPatch(typeof(OutOfBoundsTrigger), "OnTriggerEnter")]
        [HarmonyPrefix]
        public static bool PreventOutOfBoundsInHideout(Collider other)
        {
            if (IsInHideout)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs before vanilla command parsing. A false return skips vanilla and the game uses
        /// __result as the node to show; a true return hands the input to vanilla unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
        [HarmonyPrefix]
        public static bool TerminalCommandPrefix(ref TerminalNode __result, Terminal __instance)
        {
            // The command is read from the terminal screen text, so a terminal without screenText
            // falls through to vanilla.
            if (__instance == null || __instance.screenText == null) return true;
            string input = CozyNativeFurnitureBridge.NativeSpecialFurniture.ReadTerminalCommand(__instance);
            if (string.IsNullOrEmpty(input)) return true;

            // Delete is tried first so that its confirmation steps (number, then YES/NO) are not
            // caught as furniture names by the checks below.
            if (CozyStorageManager.TryHandleDeleteCommand(input, out string deleteResponse))
            {
                // A fresh node is created on every call so that vanilla nodes are never changed;
                // clearPreviousText replaces the screen instead of appending.
                TerminalNode deleteNode = ScriptableObject.CreateInstance<TerminalNode>();
                deleteNode.displayText = $"\n\n{deleteResponse}\n\n";
                deleteNode.clearPreviousText = true;
                __result = deleteNode;
                return false;
            }

            // Computer commands come before storage retrieval, so a computer command wins over a
            // stored item with the same command.
            if (CozyComputerManager.TryTerminalCommand(__instance, input, out TerminalNode computerNode))
            {
                __result = computerNode;
                return false;
            }

            // 1. Intercept normal storage extraction commands (e.g. "pinkbed", "storeddingroundtablescrew")
            if (CozyStorageManager.HasStoredItems())
            {
                // RetrieveObject matches the input against the stored items' commands; a null
                // result means no match, and the input moves on to the list and purchase checks.
                MovableCozyObject storedObj = CozyStorageManager.RetrieveObject(input, GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null);
                if (storedObj != null)
                {
                    TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
                    node.displayText = $"\n\n========================================\n📦 [CozyRoom STORAGE] {storedObj.objectDisplayName}을(를) 보관함에서 꺼냈습니다!\n\n플레이어 앞 바닥에 가구가 배치되었습니다.\n[B] 키로 원하는 위치 어디든 자유롭게 이동/회전할 수 있습니다!\n========================================\n\n";
                    node.clearPreviousText = true;
                    __result = node;
                    return false;
                }
            }

            // 2. List current Storage command
            if (input == "cozystorage" || input == "코지보관함")
            {
                TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
                node.displayText = $"\n\n========================================\n🌸 [CozyRoom STORAGE] [코지룸 가구 보관함 목록]\n\n{CozyStorageManager.GetStoredItemsListString()}\n* 꺼내기: STORAGE 목록에 표시된 각 가구의 꺼내기 명령어 입력\n* 삭제: DEL → 번호 → YES/NO\n========================================\n\n";
                node.clearPreviousText = true;
                __result = node;
                return false;
            }

            // 3. Vanilla-style pastel door purchase.
            if (input == "house" || input == "cozy" || input == "room")
            {
                if (CozyNativeFurnitureBridge.NativeSpecialFurniture.TryOpenVanillaPurchase("ship_entrance_door", __instance, out TerminalNode vanillaNode))
                {
                    __result = vanillaNode;
                    return false;
                }
                // If the purchase node is unavailable, the player gets a notice and vanilla
                // parsing is still skipped, so these words never reach vanilla.
                TerminalNode waitNode = ScriptableObject.CreateInstance<TerminalNode>();
                waitNode.displayText = "\n\n[CozyRoom] Vanilla pastel-door BUY node not ready. Check LethalLib registration; nothing was unlocked.\n\n";
                waitNode.clearPreviousText = true;
                __result = waitNode;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Harmony postfixes also run when a prefix skipped the original, so __result may be a node
        /// built by the prefix above. Only the exact "storage" input is extended.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
        [HarmonyPostfix]
        public static void TerminalStoragePostfix(ref TerminalNode __result, Terminal __instance)
        {
            if (__instance == null || __instance.screenText == null || __result == null) return;
            string input = CozyNativeFurnitureBridge.NativeSpecialFurniture.ReadTerminalCommand(__instance);
            if (string.IsNullOrEmpty(input))
                return;

            if (input == "storage" && CozyStorageManager.HasStoredItems())
            {
                // Instantiate copies the node. Appending to the original would change the shared
                // vanilla asset, and the list would pile up on each visit.
                TerminalNode customNode = UnityEngine.Object.Instantiate(__result);
                customNode.displayText += "\n\n========================================\n[CozyRoom STORAGE]\n" + CozyStorageManager.GetStoredItemsListString() + "꺼내기: 위 목록의 가구별 명령어 입력 (예: whitedesk, pinkbed)\n보관 가구 삭제: DEL\n========================================\n";
                __result = customNode;
            }
        }

        /// <summary>
        /// Runs on every text post-process. It appends the stored-item list to any output that
        /// mentions storage in English or Korean, or that holds the vanilla stored-unlockables
        /// token.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "TextPostProcess")]
        [HarmonyPostfix]
        public static void TerminalTextPostProcessPostfix(ref string __result, TerminalNode node)
        {
            if (node == null || string.IsNullOrEmpty(__result)) return;
            // Text that already carries either marker was built by the handlers above, so this
            // early return stops the list from appearing twice.
            if (__result.Contains("[CozyRoom STORAGE]") || __result.Contains("[CozyRoom DEL]")) return;

            if (__result.Contains("storage") || __result.Contains("Storage") || __result.Contains("보관") || __result.Contains("[storedUnlockablesList]"))
            {
                if (CozyStorageManager.HasStoredItems())
                {
                    __result += "\n\n========================================\n🌸 [코지룸 보관 가구 목록]\n" + CozyStorageManager.GetStoredItemsListString() + "* 가구 꺼내기: 위 명령어 입력 / 영구 삭제: DEL\n========================================\n";
                }
            }
        }

        /// <summary>
        /// Only logs a warning; it builds nothing and changes no state.
        /// </summary>
        public static void SpawnShipCuteDoor()
        {
            CozyRoomPlugin.Log?.LogWarning("[Vanilla111] Legacy scene-only portal creation disabled. Use HOUSE on the host.");
        }

        /// <summary>
        /// Passes the door root on to the runtime builder that creates the door visuals.
        /// </summary>
        public static void BuildShipCuteDoorVisual(GameObject doorRoot)
        {
            CozyRoomRuntime.CzState.CzEntryDoorBuild(doorRoot);
        }

        // ==========================================
        // 🔊 Teleportation Sound & Actual Combat Controller Teleport
        // ==========================================
        private static AudioClip? fallbackTeleportClip = null;
        /// <summary>
        /// Tries four sources in order: the teleporter unlockables' prefabs, live ShipTeleporter
        /// objects, loaded clips matched by name, then a WAV in the mod folder. Each step swallows
        /// its own exceptions so the next one still runs. It may return null if even the WAV fails
        /// to load.
        /// </summary>
        public static AudioClip? GetVanillaTeleportClip()
        {
            if (vanillaTeleportClip != null) return vanillaTeleportClip;

            // 1. Search dynamically from all registered Unlockable Prefabs in StartOfRound (Teleporter / Inverse Teleporter)
            try
            {
                if (StartOfRound.Instance != null && StartOfRound.Instance.unlockablesList != null && StartOfRound.Instance.unlockablesList.unlockables != null)
                {
                    // Find returns the first list entry whose name matches either teleporter type;
                    // the second type is used only when the first is absent or listed after it.
                    var teleportRecord = StartOfRound.Instance.unlockablesList.unlockables.Find(u => u != null && (u.unlockableName == "Teleporter" || u.unlockableName == "Inverse Teleporter"));
                    if (teleportRecord != null && teleportRecord.prefabObject != null)
                    {
                        ShipTeleporter st = teleportRecord.prefabObject.GetComponent<ShipTeleporter>();
                        if (st != null && st.teleporterBeamUpSFX != null)
                        {
                            vanillaTeleportClip = st.teleporterBeamUpSFX;
                            return vanillaTeleportClip;
                        }
                    }
                }
            }
            catch { }

            // 2. Directly search instantiated ShipTeleporter component in scene
            try
            {
                // FindObjectsOfType covers only active objects in loaded scenes, which is why it
                // comes after the prefab lookup.
                ShipTeleporter[] teleporters = UnityEngine.Object.FindObjectsOfType<ShipTeleporter>();
                foreach (ShipTeleporter st in teleporters)
                {
                    if (st != null && st.teleporterBeamUpSFX != null)
                    {
                        vanillaTeleportClip = st.teleporterBeamUpSFX;
                        return vanillaTeleportClip;
                    }
                }
            }
            catch { }

            // 3. Search exact name match among all loaded AudioClips in Resources
            try
            {
                // FindObjectsOfTypeAll also returns assets that are loaded but not in a scene, so
                // a clip can be found here when no teleporter exists.
                AudioClip[] allClips = Resources.FindObjectsOfTypeAll<AudioClip>();
                foreach (AudioClip clip in allClips)
                {
                    if (clip != null && (clip.name == "ShipTeleporterBeam" || clip.name == "ShipTeleporterBeamPlayerBody"))
                    {
                        vanillaTeleportClip = clip;
                        return clip;
                    }
                }
            }
            catch { }

            // 4. Fallback to custom embedded custom teleport.wav
            if (fallbackTeleportClip == null)
            {
                // Loaded only once. After that the cached clip is returned, but the three searches
                // above are still tried on each call.
                fallbackTeleportClip = RuntimeAudio.LoadWavFromModFolder(Path.Combine("Sounds", "teleport.wav"));
            }
            return fallbackTeleportClip;
        }

        /// <summary>
        /// Plays the clip on two of the player's audio sources, fires the beam particle, and shakes
        /// the camera only for the local player. With a null player, it plays the clip at the world
        /// origin.
        /// </summary>
        public static void PlayTeleportSound(PlayerControllerB player)
        {
            try
            {
                AudioClip? clip = GetVanillaTeleportClip();
                if (player != null)
                {
                    if (player.movementAudio != null && clip != null)
                    {
                        player.movementAudio.PlayOneShot(clip, 1f);
                    }
                    if (player.statusEffectAudio != null && clip != null)
                    {
                        player.statusEffectAudio.PlayOneShot(clip, 1f);
                    }

                    // Activate vanilla light beam boom particles
                    try
                    {
                        // The particle field is read by reflection with default binding, so only a
                        // public instance or static field is found. If the field is missing, the
                        // particle step is skipped.
                        FieldInfo fInfo = typeof(PlayerControllerB).GetField("beamOutParticle");
                        if (fInfo != null)
                        {
                            object pSys = fInfo.GetValue(player);
                            if (pSys != null)
                            {
                                // Looks up a parameterless Play so that the overload with a bool
                                // argument is not chosen.
                                MethodInfo playMethod = pSys.GetType().GetMethod("Play", Type.EmptyTypes);
                                playMethod?.Invoke(pSys, null);
                            }
                        }
                    }
                    catch { }

                    // Native vanilla teleporter beam out camera shake effect (ScreenShakeType.Big)
                    if (HUDManager.Instance != null && player == GameNetworkManager.Instance?.localPlayerController)
                    {
                        HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
                    }
                }
                else if (clip != null)
                {
                    AudioSource.PlayClipAtPoint(clip, Vector3.zero, 1.0f);
                }
            }
            catch (Exception ex)
            {
                CozyRoomPlugin.Log?.LogWarning($"[CozyRoom] Teleport sound notice: {ex.Message}");
            }
        }

        /// <summary>
        /// Spawns the hideout if needed, then moves the player to its foyer. The steps are ordered:
        /// parent to the ship, clear motion, disable the controller, set position, re-parent,
        /// re-enable. Any exception is logged and IsInHideout stays unchanged.
        /// </summary>
        public static void TeleportPlayerToHideout(PlayerControllerB player)
        {
            if (player == null) return;
            try
            {
                // Must run before the foyer position is read, or no hideout may exist to take a
                // position from.
                CozyRoomManager.EnsureHideoutSpawned();

                Vector3 foyerPos = CozyRoomManager.GetHideoutFoyerWorldPos();

                // Play vanilla/fallback teleport sound
                PlayTeleportSound(player);

                // Ship build mode requires native build bounds; otherwise show a tip and stop
                ShipBuildModeManager shipBuildMgr = ShipBuildModeManager.Instance;
                // If the player is in build mode and the build bounds are not ready, a tip is
                // shown and the method returns before the player moves. The sound has already
                // played by then.
                if (shipBuildMgr != null && shipBuildMgr.InBuildMode && !CozyNativeBuildBounds.IsReady)
                {
                    CozyHudTip.Show("CozyRoom", "기본 가구 배치를 사용하려면 Pocket Room Library 2.1.7을 설치해야 합니다.", true, false);
                    return;
                }

                // Preserve host / client ship parenting and physics state
                Transform? elevatorTransform = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
                if (elevatorTransform != null)
                {
                    // Parenting before the move means the position set below is applied while the
                    // player is a child of the ship.
                    player.transform.SetParent(elevatorTransform, true);
                }

                player.isInsideFactory = false;
                player.isInElevator = true;
                player.isInHangarShipRoom = true;
                player.parentedToElevatorLastFrame = true;
                // Zeroing velocity, fall values and external forces stops the move from counting
                // as a long fall, so no fall damage or leftover momentum applies at the foyer.
                player.averageVelocity = 0f;
                player.velocityLastFrame = Vector3.zero;
                player.fallValue = 0f;
                player.fallValueUncapped = 0f;
                player.takingFallDamage = false;
                player.externalForces = Vector3.zero;

                // Clear sliding state if active
                try
                {
                    // Sliding state is cleared through reflection, whether the fields are public
                    // or not; if either field is missing it is skipped.
                    FieldInfo? isSlidingField = typeof(PlayerControllerB).GetField("isPlayerSliding", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    if (isSlidingField != null)
                    {
                        isSlidingField.SetValue(player, false);
                    }
                    FieldInfo? slidingTimerField = typeof(PlayerControllerB).GetField("playerSlidingTimer", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    if (slidingTimerField != null)
                    {
                        slidingTimerField.SetValue(player, 0f);
                    }
                }
                catch { }

                // Disable character controller to prevent physics overwriting during teleport
                if (player.thisController != null)
                {
                    // An enabled CharacterController can overwrite the transform position during
                    // the move, so it stays off until the new position is in place.
                    player.thisController.enabled = false;
                }

                // Teleport position
                player.transform.position = foyerPos;
                // serverPlayerPosition is set as well so that networked position code does not
                // pull the player back to the old spot.
                player.serverPlayerPosition = foyerPos;
                player.TeleportPlayer(foyerPos, false, 0f, false, true);

                // Restore ship parenting
                if (elevatorTransform != null)
                {
                    // Parenting is set again after TeleportPlayer in case that call changed the
                    // parent.
                    player.transform.SetParent(elevatorTransform, true);
                }

                if (player.thisController != null)
                {
                    player.thisController.enabled = true;
                }

                // Update active moving object to hideout as well
                if (MovableCozyObject.CurrentlyMovingObject != null && MovableCozyObject.CurrentlyMovingObject.isBeingMoved)
                {
                    Transform? hideoutParent = CozyRoomPlugin.ActiveRoomInstance != null ? CozyRoomPlugin.ActiveRoomInstance.transform : null;
                    // Furniture being carried moves with the player, facing world forward, and is
                    // parented to the active room instance. A null parent is passed if no room
                    // instance exists.
                    MovableCozyObject.CurrentlyMovingObject.TeleportWithPlayer(foyerPos, Vector3.forward, hideoutParent);
                }

                // Set only after a full success, so the blocking patches turn on only once the
                // player has actually arrived.
                IsInHideout = true;
                CozyMultiplayer.NotifyPortal(true, player);
            }
            catch (Exception ex)
            {
                CozyRoomPlugin.Log.LogError($"[CozyRoom] Error teleporting to hideout: {ex}");
            }
        }

        // Invincibility while in Cozy Hideout (prevents Goldfish or Bracken from killing us!)
        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
        [HarmonyPrefix]
        public static bool PreventDamageInHideout(PlayerControllerB __instance)
        {
            if (IsInHideout)
            {
                return false;
            }
            return true;
        }

        // Invincibility against KillPlayer while in Cozy Hideout
        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
        [HarmonyPrefix]
        public static bool PreventKillInHideout(PlayerControllerB __instance)
        {
            if (IsInHideout)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Chooses a return point, resets movement and interaction state, moves the player with the
        /// same controller-off sequence as the hideout teleport, then clears IsInHideout. Unlike
        /// the hideout teleport, it has no try/catch.
        /// </summary>
        public static void TeleportPlayerBackToShip(PlayerControllerB player)
        {
            if (player == null || StartOfRound.Instance == null) return;

            // Fallback order: one metre in front of the door, then the first spawn point, then the
            // ship origin, then the world origin. For example, a door at (10,0,5) facing +X gives
            // (11,0,5).
            Vector3 targetPos = Vector3.zero;
            if (ShipDoorInstance != null)
            {
                targetPos = ShipDoorInstance.transform.position + ShipDoorInstance.transform.forward * 1.0f;
            }
            else if (StartOfRound.Instance.playerSpawnPositions != null && StartOfRound.Instance.playerSpawnPositions.Length > 0)
            {
                targetPos = StartOfRound.Instance.playerSpawnPositions[0].position;
            }
            else if (StartOfRound.Instance.elevatorTransform != null)
            {
                targetPos = StartOfRound.Instance.elevatorTransform.position;
            }

            // Restore parent and physics states
            if (StartOfRound.Instance.elevatorTransform != null)
            {
                // The single-argument SetParent keeps the world position, like the explicit true
                // used elsewhere.
                player.transform.SetParent(StartOfRound.Instance.elevatorTransform);
            }
            player.isInsideFactory = false;
            player.isInElevator = true;
            player.isInHangarShipRoom = true;
            player.parentedToElevatorLastFrame = true;
            player.averageVelocity = 0f;
            player.velocityLastFrame = Vector3.zero;
            player.fallValue = 0f;
            player.fallValueUncapped = 0f;
            player.takingFallDamage = false;
            player.externalForces = Vector3.zero;
            // Terminal, ladder and special-animation states are cleared so the player does not
            // arrive locked in an interaction that began in the hideout.
            player.inSpecialInteractAnimation = false;
            player.inTerminalMenu = false;
            player.disableLookInput = false;
            player.disableMoveInput = false;
            player.isClimbingLadder = false;
            if (player.currentTriggerInAnimationWith != null)
            {
                // The animation is stopped on the trigger before the reference is cleared, because
                // after clearing nothing would point to the trigger to stop it.
                player.currentTriggerInAnimationWith.StopSpecialAnimation();
                player.currentTriggerInAnimationWith = null;
            }

            // Play vanilla teleporter sound
            PlayTeleportSound(player);

            // Disable controller, move to target, re-enable
            if (player.thisController != null)
            {
                player.thisController.enabled = false;
            }

            player.transform.position = targetPos;
            player.serverPlayerPosition = targetPos;
            player.TeleportPlayer(targetPos, false, 0f, false, true);

            // Re-sync parent
            if (StartOfRound.Instance != null && StartOfRound.Instance.elevatorTransform != null)
            {
                player.transform.SetParent(StartOfRound.Instance.elevatorTransform, true);
            }

            if (player.thisController != null)
            {
                player.thisController.enabled = true;
            }

            // If moving furniture, teleport it back to ship entrance
            MovableCozyObject? currentMove = MovableCozyObject.CurrentlyMovingObject;
            if (currentMove != null && currentMove.isBeingMoved)
            {
                Transform? shipParent = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
                // Carried furniture is dropped along the door's facing when a door exists, and
                // otherwise along world forward, under the ship's parent.
                Vector3 dropDir = ShipDoorInstance != null ? ShipDoorInstance.transform.forward : Vector3.forward;
                currentMove.TeleportWithPlayer(targetPos, dropDir, shipParent);
            }

            // The ship flags are set again after the move in case TeleportPlayer or the
            // re-parenting changed them.
            player.isInsideFactory = false;
            player.isInElevator = true;
            player.isInHangarShipRoom = true;
            player.parentedToElevatorLastFrame = true;
            // Cleared last, so that damage and bounds blocking stay on until the move is finished.
            // Peers are then notified of the exit.
            IsInHideout = false;
            CozyMultiplayer.NotifyPortal(false, player);
        }

    }
}
