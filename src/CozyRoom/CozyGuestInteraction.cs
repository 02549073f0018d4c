/*
 * Runs at most once per rendered frame on a connected client that is not the server, and only when
 * E has just been pressed. It raycasts from the local player's camera and hands the nearest usable
 * InteractTrigger to the handler of the room component it belongs to. A trigger qualifies if the
 * player is in the hideout and it lies within 145 units of the active room, or if it is the ship
 * door trigger or a native computer's interact trigger. A frame flag shared with CozyMultiplayer
 * stops a second handler from acting on the same press. A 0.28 s cooldown spaces out successful
 * uses.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace CozyRoom
{
    internal static class CozyGuestInteraction
    {
        /// <summary>
        /// Unscaled time before which presses are ignored; moved 0.28 s ahead after each dispatched
        /// interaction.
        /// </summary>
        private static float nextUse;
        /// <summary>
        /// Count of info lines written so far; info logging stops once it reaches 32.
        /// </summary>
        private static int logged;
        /// <summary>
        /// Frame number of the last run; starting at -1 means the first call always proceeds.
        /// </summary>
        private static int lastFrame = -1;

        internal static void LateTick()
        {
            // Makes extra calls within the same frame do nothing, so one key press is never
            // dispatched twice.
            if (lastFrame == Time.frameCount) return;
            lastFrame = Time.frameCount;

            NetworkManager network = NetworkManager.Singleton;
            // Only pure clients go on; a server (including a host) returns here, and so does any
            // client while the shop UI is open.
            if (network == null || !network.IsListening || network.IsServer ||
                CozyComputerUI.IsShopOpen)
                return;

            bool inRoom = TeleportPatches.IsInHideout && CozyRoomPlugin.ActiveRoomInstance != null;
            GameNetworkManager game = GameNetworkManager.Instance;
            PlayerControllerB player = game != null ? game.localPlayerController : null;
            if (player == null || player.isPlayerDead || player.isTypingChat ||
                player.inTerminalMenu || player.inSpecialInteractAnimation ||
                player.gameplayCamera == null || Time.unscaledTime < nextUse)
                return;
            if (!CozyComputerUI.NewKeyPressed("eKey")) return;
            if (CozyMultiplayer.HandledGuestInteractionThisFrame) return;

            Transform camera = player.gameplayCamera.transform;
            // Collide includes trigger colliders, which InteractTrigger objects usually use;
            // RaycastAll returns hits in no set order.
            RaycastHit[] hits = Physics.RaycastAll(new Ray(camera.position, camera.forward),
                5f, -1, QueryTriggerInteraction.Collide);
            // Nearest first, so the break below acts on the closest trigger that passes every
            // check.
            Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));

            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null) continue;
                InteractTrigger trigger = hit.collider.GetComponent<InteractTrigger>();
                // Falls back to a parent so that hitting a child collider still finds its trigger.
                if (trigger == null) trigger = hit.collider.GetComponentInParent<InteractTrigger>();
                if (trigger == null || !trigger.isActiveAndEnabled ||
                    !trigger.gameObject.activeInHierarchy)
                    continue;

                bool shipDoor = trigger.name == "Door_Trigger" &&
                    TeleportPatches.ShipDoorInstance != null &&
                    trigger.transform.IsChildOf(TeleportPatches.ShipDoorInstance.transform);
                CozyComputerUI computer = trigger.GetComponentInParent<CozyComputerUI>();
                bool nativeComputer = trigger.name == "Computer_E_Interact" && computer != null &&
                    computer.GetComponentInParent<CozyNativeFurnitureBridge.NativeSpecialInstance>() != null;
                bool nearRoom = inRoom && Vector3.Distance(trigger.transform.position,
                    CozyRoomPlugin.ActiveRoomInstance.transform.position) <= 145f;

                // Example: a trigger 150 units from the room is skipped unless it is the ship door
                // or a native computer.
                if (!nearRoom && !shipDoor && !nativeComputer) continue;
                // The ship door and native computer are used even when their trigger's
                // interactable flag is off.
                if (!trigger.interactable && !shipDoor && !nativeComputer) continue;
                if (Vector3.Distance(player.transform.position, trigger.transform.position) > 5f) continue;

                var held = player.currentlyHeldObjectServer;
                // Skips when a two-handed item is held and the trigger disallows two-handed items,
                // or when a held item exists and the trigger allows no held items at all.
                if (held != null &&
                    ((held.itemProperties != null && held.itemProperties.twoHanded &&
                      !trigger.twoHandedItemAllowed) ||
                     (!trigger.oneHandedItemAllowed && !trigger.twoHandedItemAllowed)))
                    continue;

                try
                {
                    CozyDoor door = trigger.GetComponentInParent<CozyDoor>();
                    CozyFrenchDoor frenchDoor = trigger.GetComponentInParent<CozyFrenchDoor>();
                    CozyLightSwitch lightSwitch = trigger.GetComponentInParent<CozyLightSwitch>();
                    CozyComputerUI shop = trigger.GetComponentInParent<CozyComputerUI>();
                    CozyInteractiveDrawer drawer = trigger.GetComponentInParent<CozyInteractiveDrawer>();
                    CozyCabinetStorageSide storage = trigger.GetComponentInParent<CozyCabinetStorageSide>();

                    // Order decides the outcome: a trigger under several of these components goes
                    // to the first match in this chain.
                    if (shipDoor) TeleportPatches.TeleportPlayerToHideout(player);
                    else if (nativeComputer) computer.OnInteractPC(player);
                    else if (door != null) door.OnInteractDoor(player);
                    else if (frenchDoor != null) frenchDoor.OnInteractDoor(player);
                    else if (lightSwitch != null) lightSwitch.OnInteractSwitch(player);
                    else if (shop != null) shop.OnInteractPC(player);
                    else if (drawer != null) drawer.OnInteract(player);
                    else if (storage != null) storage.DispatchGuestInteraction(player);
                    else if (trigger.onInteract != null) trigger.onInteract.Invoke(player);
                    else continue;

                    nextUse = Time.unscaledTime + 0.28f;
                    CozyMultiplayer.MarkGuestInteraction();
                    if (logged < 32)
                    {
                        logged++;
                        CozyRoomPlugin.Log?.LogInfo("[CozyGuest123] E fallback target=" + trigger.name +
                            " type=" + (door != null ? "door" :
                                frenchDoor != null ? "french" :
                                lightSwitch != null ? "light" :
                                shop != null ? "shop" :
                                drawer != null ? "drawer" :
                                storage != null ? "storage" : "other"));
                    }
                }
                catch (Exception ex)
                {
                    CozyRoomPlugin.Log?.LogWarning("[CozyGuest123] E dispatch error: " + ex.Message);
                }
                // Reached after a dispatch or after an exception, so one press affects at most one
                // trigger; after an exception the cooldown and frame flag may not be set.
                break;
            }
        }
    }
}
