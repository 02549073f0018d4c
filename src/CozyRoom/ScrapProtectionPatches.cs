using System;
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;

namespace CozyRoom
{
    [HarmonyPatch]
    public static class ScrapProtectionPatches
    {
        public static bool IsInCozyRoomBounds(Vector3 pos)
        {
            GameObject activeRoom = CozyRoomPlugin.ActiveRoomInstance;
            if (activeRoom == null) return false;

            // The box is tested in the room's local space, so it follows the room's rotation and
            // scale.
            Vector3 localPos = activeRoom.transform.InverseTransformPoint(pos);

            // A 90 x 90 box horizontally and 20 units vertically, from 5 below to 15 above the
            // room origin.
            if (localPos.x >= -45f && localPos.x <= 45f &&
                localPos.z >= -45f && localPos.z <= 45f &&
                localPos.y >= -5f && localPos.y <= 15f)
            {
                return true;
            }
            return false;
        }

        public static bool IsInShipBounds(Vector3 pos)
        {
            if (StartOfRound.Instance?.elevatorTransform == null) return false;
            Vector3 shipPos = StartOfRound.Instance.elevatorTransform.position;
            // A sphere of radius 14 around the elevator transform counts as on the ship.
            return Vector3.Distance(pos, shipPos) < 14f;
        }

        // Refresh protection before vanilla ship-cargo serialisation.
        [HarmonyPatch(typeof(GameNetworkManager), "SaveItemsInShip")]
        [HarmonyPrefix]
        public static void BeforeVanillaShipItemSave()
        {
            // Flags are refreshed only on the host, where vanilla writes the ship item save.
            if (!CozyComputerManager.IsHost) return;
            ProtectAllScrap();
        }

        // Intercept ShipLeave to ensure allPlayersDead doesn't skip despawn/save or send client to elevator
        [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
        [HarmonyPrefix]
        public static void ShipLeavePrefix(StartOfRound __instance)
        {
            try
            {
                var localPlayer = GameNetworkManager.Instance?.localPlayerController;
                // Only a living local player inside the hideout clears allPlayersDead, so an
                // actual wipe on other clients still counts.
                if (localPlayer != null && !localPlayer.isPlayerDead && TeleportPatches.IsInHideout)
                {
                    __instance.allPlayersDead = false;
                    CozyRoomPlugin.Log?.LogInfo("[ScrapProtect] ShipLeave prefix: forced allPlayersDead = false to ensure scrap/item despawn/save progresses!");
                }

                // ShipLeave internally calls DespawnPropsAtEndOfRound/removal routines.
                // Protect every scrap item physically ON the ship right before any removal logic runs!
                ProtectAllScrap();
            }
            catch (Exception ex)
            {
                CozyRoomPlugin.Log?.LogWarning($"[ScrapProtect] ShipLeave prefix error: {ex}");
            }
        }

        // Intercept EndOfGame
        [HarmonyPatch(typeof(StartOfRound), "EndOfGame")]
        [HarmonyPrefix]
        public static void EndOfGamePrefix(StartOfRound __instance)
        {
            try
            {
                var localPlayer = GameNetworkManager.Instance?.localPlayerController;
                if (localPlayer != null && !localPlayer.isPlayerDead && TeleportPatches.IsInHideout)
                {
                    __instance.allPlayersDead = false;
                }

                // EndOfGame leads to ship leave and item removal/saving.
                ProtectAllScrap();
            }
            catch { }
        }

        // Intercept DespawnPropsAtEndOfRound to explicitly protect registered sellable scrap and props
        [HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
        [HarmonyPrefix]
        public static void DespawnPropsPrefix(RoundManager __instance, ref bool despawnAllItems)
        {
            try
            {
                var localPlayer = GameNetworkManager.Instance?.localPlayerController;
                // Unlike the ShipLeave and EndOfGame prefixes, this does not require being in the
                // hideout to clear allPlayersDead; only a living local player in the hideout stops the full despawn.
                if (localPlayer != null && !localPlayer.isPlayerDead)
                {
                    StartOfRound.Instance.allPlayersDead = false;
                    if (TeleportPatches.IsInHideout) despawnAllItems = false;
                }

                // Aggressive protection before props are despawned
                ProtectAllScrap();
            }
            catch (Exception ex)
            {
                CozyRoomPlugin.Log?.LogWarning($"[ScrapProtect] DespawnProps prefix error: {ex}");
            }
        }

        /// <summary>
        /// Runs again after vanilla despawning so items whose flags vanilla reset are marked again.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
        [HarmonyPostfix]
        public static void DespawnPropsPostfix()
        {
            try
            {
                // Aggressive protection after props are despawned/saved, before ship is destroyed
                ProtectAllScrap();
            }
            catch { }
        }

        // Helper method to search and protect all scrap items in the scene
        public static void ProtectAllScrap()
        {
            try
            {
                GrabbableObject[] allObjects = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
                var shipTransform = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;

                int protectedCount = 0;
                foreach (var obj in allObjects)
                {
                    if (obj == null) continue;

                    bool isInCozyRoom = IsInCozyRoomBounds(obj.transform.position);
                    bool isInShip = IsInShipBounds(obj.transform.position);

                    bool isHeldByCozyRoom = false;
                    // Items held by a living player who is in the room or on the ship are kept
                    // even when the item position is outside both.
                    if (obj.isHeld && obj.playerHeldBy != null && !obj.playerHeldBy.isPlayerDead)
                    {
                        isHeldByCozyRoom = IsInCozyRoomBounds(obj.playerHeldBy.transform.position) || IsInShipBounds(obj.playerHeldBy.transform.position);
                    }

                    if (isInCozyRoom || isInShip || isHeldByCozyRoom)
                    {
                        // These flags make vanilla treat the item as ship cargo that survives the
                        // round and is saved.
                        obj.isInShipRoom = true;
                        obj.isInElevator = true;
                        obj.scrapPersistedThroughRounds = true;
                        obj.deactivated = false; // Make sure object is active and not disabled

                        // Ensure parent stays elevator or cozyroom root (NOT allowing vanilla Awake/Update reparenting to destroy it)
                        if (isInShip && shipTransform != null && obj.transform.parent != shipTransform && !obj.isHeld && !CozyVanillaItemBridge.IsTemporarilyStaged(obj))
                        {
                            obj.transform.SetParent(shipTransform, true);
                        }

                        protectedCount++;
                    }
                }

                if (protectedCount > 0)
                {
                    CozyRoomPlugin.Log?.LogInfo($"🌸 [ScrapProtect] Successfully protected {protectedCount} scrap/item props from despawn!");
                }
            }
            catch (Exception e)
            {
                CozyRoomPlugin.Log?.LogWarning($"[ScrapProtect] Error protecting scrap: {e}");
            }
        }
    }
}
