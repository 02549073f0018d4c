/*
 * Keeps a legacy furniture placement component from doing anything, and relays bath and toilet
 * interactions between host and clients over Netcode named messages. LegacyPlacementGuard finds
 * the mover type by name, patches some of its methods with a prefix that skips them, and on each
 * throttled Tick disables any live instances it finds. NativeBathToiletSync.Tick registers the two
 * message handlers whenever the NetworkManager or its messaging manager changes, and on the server
 * periodically pushes every spawned bath's state. Clients send requests on one channel; the server
 * checks them, applies them and answers on the other, which clients apply locally.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace CozyNativeFurnitureBridge
{
    internal static class LegacyPlacementGuard
    {
        private static ManualLogSource log;
        /// <summary>
        /// Stays null if Install never ran or no loaded assembly defines the type, and Tick then
        /// returns at once.
        /// </summary>
        private static Type moverType;
        /// <summary>
        /// May be null when the type has no CancelMoving method; Tick then only disables
        /// components.
        /// </summary>
        private static MethodInfo cancel;
        /// <summary>
        /// Unscaled time before which Tick skips scanning; it starts at 0, so the first Tick scans
        /// at once.
        /// </summary>
        private static float nextScan;
        /// <summary>
        /// Counts every disable, but only the first four are logged, which keeps the log short in
        /// scenes with many objects.
        /// </summary>
        private static int disabled;

        internal static void Install(ManualLogSource logger)
        {
            log = logger;
            // GetType with throwOnError false returns null instead of throwing, so the loop stops
            // at the first assembly that defines the type.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                moverType = assembly.GetType("CozyRoom.MovableCozyObject", false);
                if (moverType != null) break;
            }
            if (moverType == null)
            {
                log.LogWarning("[VanillaOnly0320] No legacy mover type loaded. Nothing to disable.");
                return;
            }
            // NonPublic is needed because Unity message methods such as Update are often private.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            cancel = moverType.GetMethod("CancelMoving", flags);
            var harmony = new Harmony("com.velnetro.cozyroom.nativebridge.vanillaonly.0320");
            // Each method that is found gets the same prefix, and a missing one is only logged, so
            // the type can end up partly patched.
            foreach (var methodName in new[] { "Update", "OnGUI", "StartMoving" })
            {
                var method = moverType.GetMethod(methodName, flags);
                if (method != null)
                {
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(LegacyPlacementGuard), nameof(BlockOriginalPlacement)));
                }
                else log.LogWarning("[VanillaOnly0320] Legacy method not found: " + methodName);
            }
            log.LogWarning("[VanillaOnly0320] Legacy furniture B/left-click green ghost and HUD disabled. Original component retained for save/E/portal. Vanilla ShipBuildModeManager only.");
        }

        /// <summary>
        /// A Harmony prefix that returns false makes Harmony skip the patched method's body.
        /// </summary>
        private static bool BlockOriginalPlacement()
        {
            // Return false only for this repaired mod's methods. Other mods stay normal.
            return false;
        }

        internal static void Tick()
        {
            if (moverType == null || Time.unscaledTime < nextScan) return;
            // Unscaled time keeps the 7.83 second interval running even when Time.timeScale is 0.
            nextScan = Time.unscaledTime + 7.83f;
            var objects = UnityEngine.Object.FindObjectsOfType(moverType);
            foreach (var obj in objects)
            {
                var behaviour = obj as MonoBehaviour;
                // Components that are already disabled are skipped, so an instance is only counted
                // again if something re-enables it.
                if (behaviour == null || !behaviour.enabled) continue;
                try
                {
                    // Only a public instance field is looked up; if it holds something other than
                    // a bool, the cast throws and the catch below logs it.
                    var moved = moverType.GetField("isBeingMoved", BindingFlags.Instance | BindingFlags.Public);
                    // The move is cancelled before the component is disabled, so an object caught
                    // mid-move goes through the type's own cancel logic.
                    if (moved != null && (bool)moved.GetValue(behaviour) && cancel != null) cancel.Invoke(behaviour, null);
                    behaviour.enabled = false;
                    if (++disabled <= 4) log.LogInfo("[VanillaOnly0320] Disabled old placement component on " + behaviour.gameObject.name);
                }
                catch (Exception e) { log.LogWarning("[VanillaOnly0320] Component disable failed: " + e.Message); }
            }
        }
    }

    internal static class NativeBathToiletSync
    {
        private const string RequestChannel = "CozyRoom.BathToilet135.Request";
        private const string StateChannel = "CozyRoom.BathToilet135.State";
        private const int BathToggle = 1;
        private const int ToiletEvent = 2;
        private const int BathState = 3;
        /// <summary>
        /// The cached manager and messaging manager let Tick notice a new session or a replaced
        /// messaging manager and register again.
        /// </summary>
        private static NetworkManager installed;
        private static object installedMessages;
        private static float nextSnapshot;
        private static ManualLogSource log;

        internal static void Install(ManualLogSource logger) { log = logger; }

        internal static void Tick()
        {
            var network = NetworkManager.Singleton;
            // When networking stops, the cache is cleared so the next session registers fresh and
            // sends its first snapshot at once.
            if (network == null || !network.IsListening || network.CustomMessagingManager == null)
            {
                installed = null;
                installedMessages = null;
                nextSnapshot = 0f;
                return;
            }
            if (network != installed || installedMessages != network.CustomMessagingManager)
            {
                installed = network;
                installedMessages = network.CustomMessagingManager;
                nextSnapshot = 0f;
                try
                {
                    // Removing any existing handlers first keeps a second registration on the same
                    // names from colliding.
                    network.CustomMessagingManager.UnregisterNamedMessageHandler(RequestChannel);
                    network.CustomMessagingManager.UnregisterNamedMessageHandler(StateChannel);
                    network.CustomMessagingManager.RegisterNamedMessageHandler(RequestChannel, OnRequest);
                    network.CustomMessagingManager.RegisterNamedMessageHandler(StateChannel, OnState);
                    log?.LogInfo("[BathToilet135] 0.2.2.8 networked bath/toilet sync active.");
                }
                catch (Exception e) { log?.LogError("[BathToilet135] Registration failed: " + e); }
            }
            // Only the server sends snapshots, at most every 12.11 seconds, so clients resync even
            // if they missed a state message.
            if (!network.IsServer || Time.unscaledTime < nextSnapshot) return;
            nextSnapshot = Time.unscaledTime + 12.11f;
            foreach (var bath in UnityEngine.Object.FindObjectsOfType<NativeBathWater>())
                if (bath != null && bath.IsSpawned) BroadcastBathState(bath);
        }

        /// <summary>
        /// Wire layout is kind, id, a, b, then x, y, z and level: 4+8+4+4+12+4 = 36 bytes. Read
        /// must use the same order.
        /// </summary>
        private static void Write(FastBufferWriter writer, int kind, ulong id, int a, int b, Vector3 point, float level)
        {
            writer.WriteValueSafe(kind);
            writer.WriteValueSafe(id);
            writer.WriteValueSafe(a);
            writer.WriteValueSafe(b);
            writer.WriteValueSafe(point.x);
            writer.WriteValueSafe(point.y);
            writer.WriteValueSafe(point.z);
            writer.WriteValueSafe(level);
        }

        private static void Read(FastBufferReader reader, out int kind, out ulong id, out int a, out int b, out Vector3 point, out float level)
        {
            reader.ReadValueSafe(out kind);
            reader.ReadValueSafe(out id);
            reader.ReadValueSafe(out a);
            reader.ReadValueSafe(out b);
            reader.ReadValueSafe(out float x);
            reader.ReadValueSafe(out float y);
            reader.ReadValueSafe(out float z);
            reader.ReadValueSafe(out level);
            point = new Vector3(x, y, z);
        }

        /// <summary>
        /// With maxSize -1 the writer cannot grow past the 80 bytes it starts with, which still
        /// fits the 36-byte payload. The using block releases the Temp buffer. ReliableSequenced
        /// keeps messages in order.
        /// </summary>
        private static void Send(NetworkManager net, ulong peer, string channel, int kind, ulong id, int a, int b, Vector3 point, float level)
        {
            using (var writer = new FastBufferWriter(80, Allocator.Temp, -1))
            {
                Write(writer, kind, id, a, b, point, level);
                net.CustomMessagingManager.SendNamedMessage(channel, peer, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// The default except value skips no client. The server's own client id is always left out,
        /// and point is sent as zero because state messages don't use it.
        /// </summary>
        private static void Broadcast(int kind, ulong id, int a, int b, float level, ulong except = ulong.MaxValue)
        {
            var network = NetworkManager.Singleton;
            if (network == null || !network.IsListening || !network.IsServer || network.CustomMessagingManager == null) return;
            foreach (var peer in network.ConnectedClientsIds)
                if (peer != NetworkManager.ServerClientId && peer != except) Send(network, peer, StateChannel, kind, id, a, b, Vector3.zero, level);
        }

        private static bool Find(ulong id, out NetworkObject furniture)
        {
            furniture = null;
            var network = NetworkManager.Singleton;
            // True only when the id maps to an object that is still spawned; any other case leaves
            // furniture null or unusable and returns false.
            return network != null && network.SpawnManager != null && network.SpawnManager.SpawnedObjects.TryGetValue(id, out furniture) && furniture != null && furniture.IsSpawned;
        }

        internal static void RequestBathToggle(NativeBathWater bath, Vector3 senderPosition)
        {
            var network = NetworkManager.Singleton;
            var furniture = bath != null ? bath.GetComponent<NetworkObject>() : null;
            // Only a non-server peer sends this. The host skips it because it is the server
            // itself.
            if (network == null || network.IsServer || !network.IsListening || furniture == null || !furniture.IsSpawned || network.CustomMessagingManager == null) return;
            Send(network, NetworkManager.ServerClientId, RequestChannel, BathToggle, furniture.NetworkObjectId, 0, 0, senderPosition, 0f);
        }

        internal static void BroadcastBathState(NativeBathWater bath)
        {
            var furniture = bath != null ? bath.GetComponent<NetworkObject>() : null;
            if (furniture == null || !furniture.IsSpawned) return;
            // TargetLevel goes out as an int in thousandths, for example 0.7234 becomes 723 and
            // the client reads 0.723. Paused goes out as 1 or 0, and WaterLevel is sent as a raw
            // float.
            Broadcast(BathState, furniture.NetworkObjectId, Mathf.RoundToInt(bath.TargetLevel * 1000f), bath.IsPaused ? 1 : 0, bath.WaterLevel, ulong.MaxValue);
        }

        internal static void NotifyToilet(NativeToiletSeatSfx toilet, int action, Vector3 senderPosition)
        {
            var network = NetworkManager.Singleton;
            var furniture = toilet != null ? toilet.GetComponent<NetworkObject>() : null;
            // Only actions 1 and 2 are accepted. The server broadcasts straight to clients, while
            // a client forwards the event with its position so the server can check it.
            if (network == null || !network.IsListening || furniture == null || !furniture.IsSpawned || network.CustomMessagingManager == null || (action != 1 && action != 2)) return;
            if (network.IsServer) Broadcast(ToiletEvent, furniture.NetworkObjectId, action, 0, 0f, ulong.MaxValue);
            else Send(network, NetworkManager.ServerClientId, RequestChannel, ToiletEvent, furniture.NetworkObjectId, action, 0, senderPosition, 0f);
        }

        private static void OnRequest(ulong sender, FastBufferReader reader)
        {
            var network = NetworkManager.Singleton;
            // Runs on the server and ignores messages that claim to come from the server's own
            // client id.
            if (network == null || !network.IsServer || sender == NetworkManager.ServerClientId) return;
            try
            {
                Read(reader, out int kind, out ulong id, out int a, out int b, out Vector3 played, out _);
                // The request is dropped if the object is unknown, the sender can't be resolved to
                // a player, or NearAuthorized fails for the 7-unit radius and the reported
                // position.
                if (!Find(id, out var furniture) || !CozyRoom.CozyMultiplayer.TryResolveConnectedPlayer(sender, out var source)
                    || !CozyRoom.CozyMultiplayer.NearAuthorized(sender, source, furniture.transform, 7f, played)) return;
                if (kind == BathToggle)
                {
                    var bath = furniture.GetComponent<NativeBathWater>();
                    if (bath == null) return;
                    // The host toggles first and then broadcasts the new state to all clients, the
                    // requester included.
                    bath.ApplyHostToggle();
                    BroadcastBathState(bath);
                }
                else if (kind == ToiletEvent && (a == 1 || a == 2))
                {
                    var toilet = furniture.GetComponent<NativeToiletSeatSfx>();
                    if (toilet == null) return;
                    toilet.PlayNetworkSound(a);
                    // The sound plays on the server and is relayed to every other client except
                    // the sender.
                    Broadcast(ToiletEvent, id, a, 0, 0f, sender);
                }
            }
            catch (Exception e) { log?.LogWarning("[BathToilet135] Request failed: " + e.Message); }
        }

        private static void OnState(ulong sender, FastBufferReader reader)
        {
            var network = NetworkManager.Singleton;
            // Clients only accept state that comes from the server's client id.
            if (network == null || network.IsServer || sender != NetworkManager.ServerClientId) return;
            try
            {
                Read(reader, out int kind, out ulong id, out int a, out int b, out _, out float level);
                if (!Find(id, out var furniture)) return;
                if (kind == BathState)
                {
                    var bath = furniture.GetComponent<NativeBathWater>();
                    // Dividing by 1000 undoes the server's scaling, and any nonzero b means
                    // paused.
                    if (bath != null) bath.ApplyNetworkWater(level, a / 1000f, b != 0);
                }
                else if (kind == ToiletEvent && (a == 1 || a == 2))
                {
                    var toilet = furniture.GetComponent<NativeToiletSeatSfx>();
                    if (toilet != null) toilet.PlayNetworkSound(a);
                }
            }
            catch (Exception e) { log?.LogWarning("[BathToilet135] State ignored: " + e.Message); }
        }
    }
}
