/*
 * Keeps the open/closed state of furniture drawers in step across the session using Unity Netcode
 * named messages. Tick must run repeatedly: it registers both handlers whenever the NetworkManager
 * or its messaging manager instance changes. On the host it also rebroadcasts the state of every
 * drawer roughly every 9.29 seconds. RequestToggle handles a local press: the host toggles the
 * drawer and broadcasts at once, while a client sends the furniture id, the drawer index and its
 * own position to the server. Clients apply received state only when it differs from the local
 * state, so repeated snapshots change nothing.
 */
using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace CozyRoom
{
    /// <summary>
    /// Network-visible open/closed state for furniture drawers. Clients send toggle requests
    /// to the host, which applies them and broadcasts the resulting state.
    /// </summary>
    internal static class CozyTableDrawerSync
    {
        /// <summary>
        /// Host and clients must use identical channel names, or their messages never reach the
        /// handlers.
        /// </summary>
        private const string ToggleChannel = "CozyRoom.TableDrawer.Toggle.01";
        private const string StateChannel = "CozyRoom.TableDrawer.State.01";

        /// <summary>
        /// Records which manager and messaging manager the handlers were registered on. Both are
        /// cleared when networking stops, so the next session registers again.
        /// </summary>
        private static NetworkManager installed;
        private static object installedMessages;
        /// <summary>
        /// Unscaled time of the next host snapshot. It is reset to 0 on re-registration, so the
        /// first Tick of a new session broadcasts straight away.
        /// </summary>
        private static float nextSnapshot;

        internal static void Tick()
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsListening || net.CustomMessagingManager == null)
            {
                installed = null;
                installedMessages = null;
                return;
            }

            if (!ReferenceEquals(net, installed) || !ReferenceEquals(installedMessages, net.CustomMessagingManager))
            {
                installed = net;
                installedMessages = net.CustomMessagingManager;
                nextSnapshot = 0f;
                try
                {
                    // Re-register the named handlers whenever the network manager or its
                    // messaging manager changes.
                    net.CustomMessagingManager.UnregisterNamedMessageHandler(ToggleChannel);
                    net.CustomMessagingManager.UnregisterNamedMessageHandler(StateChannel);
                    net.CustomMessagingManager.RegisterNamedMessageHandler(ToggleChannel, OnToggleRequest);
                    net.CustomMessagingManager.RegisterNamedMessageHandler(StateChannel, OnState);
                }
                catch (Exception ex)
                {
                    CozyRoomPlugin.Log?.LogWarning("[TableDrawer] Message registration failed: " + ex);
                }
            }

            // Only the server sends snapshots, and unscaled time keeps the interval independent of
            // time scale.
            if (!net.IsServer || Time.unscaledTime < nextSnapshot) return;
            // The timer moves forward before the ladder check, so a snapshot skipped while the
            // host climbs waits for the next 9.29-second slot.
            nextSnapshot = Time.unscaledTime + 9.29f;
            GameNetcodeStuff.PlayerControllerB localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (localPlayer != null && localPlayer.isClimbingLadder) return;
            // Inactive drawers are included in the search; BroadcastState then drops any drawer
            // whose parent NetworkObject is missing or not spawned.
            CozyInteractiveDrawer[] drawers = UnityEngine.Object.FindObjectsOfType<CozyInteractiveDrawer>(true);
            for (int i = 0; i < drawers.Length; i++)
            {
                if (drawers[i] != null) BroadcastState(net, drawers[i]);
            }
        }

        internal static void RequestToggle(CozyInteractiveDrawer drawer, GameNetcodeStuff.PlayerControllerB player)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (drawer == null || player == null || net == null || !net.IsListening || net.CustomMessagingManager == null) return;
            // Only presses from the local player are sent, which keeps one request per press on
            // this machine.
            if (GameNetworkManager.Instance == null || !ReferenceEquals(player, GameNetworkManager.Instance.localPlayerController)) return;
            NetworkObject root = drawer.GetComponentInParent<NetworkObject>();
            if (root == null || !root.IsSpawned) return;
            // The same 4.5-unit reach is enforced again on the server in OnToggleRequest.
            if (Vector3.Distance(player.transform.position, drawer.transform.position) > 4.5f) return;

            if (net.IsServer)
            {
                // On the host no message is needed: it toggles the drawer itself and pushes the
                // result to clients.
                drawer.ToggleDrawer();
                BroadcastState(net, drawer);
                return;
            }

            // The payload is 24 bytes (8 for the id, 4 for the index and 3×4 for the position),
            // which fits the 32-byte buffer.
            using (FastBufferWriter writer = new FastBufferWriter(32, Allocator.Temp, -1))
            {
                ulong id = root.NetworkObjectId;
                writer.WriteValueSafe(ref id);
                // The receiver treats this value as a position in the furniture's
                // GetComponentsInChildren drawer array, inside TryResolve.
                int order = CozyRoomRuntime.CzState.CzDrawerOrd(drawer);
                writer.WriteValueSafe(ref order);
                Vector3 position = player.transform.position;
                writer.WriteValueSafe(ref position.x);
                writer.WriteValueSafe(ref position.y);
                writer.WriteValueSafe(ref position.z);
                // ReliableSequenced delivers requests in order and without loss, so two quick
                // presses arrive as two toggles in sequence.
                net.CustomMessagingManager.SendNamedMessage(ToggleChannel, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static bool TryResolve(ulong furnitureId, int drawerIndex, out CozyInteractiveDrawer result)
        {
            result = null;
            // Rejects negative or out-of-range indices before any lookup. Valid values are 0 to
            // 4096.
            if (drawerIndex < 0 || drawerIndex > 4096) return false;
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || net.SpawnManager == null) return false;
            NetworkObject root;
            if (!net.SpawnManager.SpawnedObjects.TryGetValue(furnitureId, out root)) return false;
            // Inactive children are included here, so the ordering matches a search that also
            // counts disabled drawers. An index past the end of the array returns false.
            CozyInteractiveDrawer[] drawers = root.GetComponentsInChildren<CozyInteractiveDrawer>(true);
            for (int i = 0; i < drawers.Length; i++)
            {
                CozyInteractiveDrawer candidate = drawers[i];
                if (candidate != null && i == drawerIndex)
                {
                    result = candidate;
                    return true;
                }
            }
            return false;
        }

        private static void OnToggleRequest(ulong sender, FastBufferReader reader)
        {
            NetworkManager net = NetworkManager.Singleton;
            // The server ignores messages from itself, because the host's own presses already
            // toggle the drawer directly in RequestToggle.
            if (net == null || !net.IsServer || sender == NetworkManager.ServerClientId) return;
            try
            {
                ulong id; reader.ReadValueSafe(out id);
                int index; reader.ReadValueSafe(out index);
                // Fields are read in the order RequestToggle wrote them. A truncated payload makes
                // ReadValueSafe throw, and the catch below logs the error and drops the request.
                float x, y, z; reader.ReadValueSafe(out x); reader.ReadValueSafe(out y); reader.ReadValueSafe(out z);
                CozyInteractiveDrawer drawer;
                if (!TryResolve(id, index, out drawer)) return;
                GameNetcodeStuff.PlayerControllerB player;
                if (!CozyMultiplayer.TryResolveConnectedPlayer(sender, out player))
                {
                    CozyRoomPlugin.Log?.LogWarning("[TableDrawer124] Guest player unresolved id=" + sender);
                    return;
                }
                // Proximity is checked against the drawer with the same 4.5 radius the client
                // used, and the client's reported position is passed along for that check.
                if (!CozyMultiplayer.IsGuestNear(sender, player, drawer.transform, 4.5f, new Vector3(x, y, z))) return;
                drawer.ToggleDrawer();
                BroadcastState(net, drawer);
            }
            catch (Exception ex) { CozyRoomPlugin.Log?.LogWarning("[TableDrawer] Toggle request rejected: " + ex.Message); }
        }

        private static void BroadcastState(NetworkManager net, CozyInteractiveDrawer drawer)
        {
            if (net == null || !net.IsServer || net.CustomMessagingManager == null || drawer == null) return;
            NetworkObject root = drawer.GetComponentInParent<NetworkObject>();
            if (root == null || !root.IsSpawned) return;
            using (FastBufferWriter writer = new FastBufferWriter(32, Allocator.Temp, -1))
            {
                ulong id = root.NetworkObjectId;
                writer.WriteValueSafe(ref id);
                int order = CozyRoomRuntime.CzState.CzDrawerOrd(drawer);
                writer.WriteValueSafe(ref order);
                // The open state is sent as an int, 1 for open and 0 for closed. OnState treats
                // any nonzero value as open.
                int open = drawer.isOpen ? 1 : 0;
                writer.WriteValueSafe(ref open);
                // The host is skipped because its own drawer already holds this state.
                foreach (ulong client in net.ConnectedClientsIds)
                {
                    if (client != NetworkManager.ServerClientId)
                        net.CustomMessagingManager.SendNamedMessage(StateChannel, client, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        private static void OnState(ulong sender, FastBufferReader reader)
        {
            NetworkManager net = NetworkManager.Singleton;
            // Clients accept state only from the server, and the host ignores these messages.
            if (net == null || net.IsServer || sender != NetworkManager.ServerClientId) return;
            try
            {
                ulong id; reader.ReadValueSafe(out id);
                int index; reader.ReadValueSafe(out index);
                int open; reader.ReadValueSafe(out open);
                CozyInteractiveDrawer drawer;
                if (!TryResolve(id, index, out drawer)) return;
                // Toggling only on a mismatch turns ToggleDrawer into a set operation: a snapshot
                // repeating the current state does nothing.
                if (drawer.isOpen != (open != 0)) drawer.ToggleDrawer();
            }
            catch (Exception ex) { CozyRoomPlugin.Log?.LogWarning("[TableDrawer] State update skipped: " + ex.Message); }
        }
    }
}
