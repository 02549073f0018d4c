/*
 * Keeps the CozyRoom hideout in sync between a host and its guests over two Netcode named-message
 * channels. Guests send fixed-layout request packets to the host. The host checks each one against
 * the resolved player, distance limits and a rate limit, applies the change, and sends state
 * packets back. Tick must run every frame: it registers the handlers whenever the NetworkManager
 * or its messaging manager changes, clears the per-session caches when offline, and sends periodic
 * snapshots from the host. On guests it also polls for snapshots, resends portal notices until
 * acknowledged, and retries furniture poses. Doors, switches and drawers are matched across
 * machines by a hash of their transform path under the active room.
 */
using System.Collections.Generic;
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine.InputSystem;
using String = System.String;
using Object = UnityEngine.Object;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using System;

namespace CozyRoom
{
    internal static class CozyMultiplayer
    {
        /// <summary>
        /// Requests travel guest to host on RequestChannel; state travels host to guest on
        /// StateChannel. Both sides must register the same two names, or packets are never
        /// delivered to these handlers.
        /// </summary>
        private const string RequestChannel = "CozyRoom.Multi132.Request";
        private const string StateChannel = "CozyRoom.Multi132.State";
        /// <summary>
        /// Packet kind codes go in the first field of every packet. Host and guest compare them as
        /// plain integers, so both sides need the same numbering.
        /// </summary>
        private const int Door = 1;
        private const int Switch = 2;
        private const int PortalIn = 3;
        private const int PortalOut = 4;
        private const int Purchase = 5;
        private const int Snapshot = 6;
        private const int Style = 7;
        private const int Result = 8;
        private const int FrenchDoor = 9;
        private const int PortalAck = 10;
        private const int SceneDrawer = 11;
        private const int ShopOpen = 12;
        private const int ShopClose = 13;
        private const int RetrieveFurniture = 14;
        private const int RetrieveResult = 15;
        private const int StorageListRequest = 16;
        private const int StorageListBegin = 17;
        private const int StorageListEntry = 18;
        private const int StorageListEnd = 19;
        private const int FurniturePose = 20;
        /// <summary>
        /// The manager and messaging manager the handlers were last registered on. Tick compares
        /// against them to detect a new session and register again.
        /// </summary>
        private static NetworkManager installed;
        private static object installedMessages;
        /// <summary>
        /// Host only: the unscaled time after which the next round of snapshots to all guests may
        /// be sent.
        /// </summary>
        private static float nextSnapshot;
        /// <summary>
        /// Guest only: the unscaled time after which the next Snapshot poll is sent to the host.
        /// </summary>
        private static float nextClientRequest;
        /// <summary>
        /// Incremented once per newly detected session and included in the registration log line.
        /// </summary>
        private static int serial;
        /// <summary>
        /// The guest's portal resend state. NotifyPortal arms it, Tick resends kind and point every
        /// 0.2 s, and a matching PortalAck in OnState or the expiry clears it.
        /// </summary>
        private static float nextPortalRetry;
        private static float portalRetryExpires;
        private static int portalRetryKind;
        private static Vector3 portalRetryPoint;
        private static bool waitingForPortalAck;
        /// <summary>
        /// The StartOfRound instance seen last frame. A change of reference clears the caches keyed
        /// by network ids from the previous round.
        /// </summary>
        private static StartOfRound clientPortalRound;
        /// <summary>
        /// On a guest, the unscaled time of the last state packet received from the host. Zero
        /// while offline, which disables the no-reply warning.
        /// </summary>
        private static float latestHostSnapshot;
        private static bool warnedVersionMismatch;

        // v2.4.89 guest-interaction priority.
        // Guest native E input must not pass through a coincidentally nearby local host prompt.
        private static int lastGuestActionFrame = -1;

        /// <summary>
        /// Records the current frame only on a listening non-server instance. Calls on the host
        /// leave the marker untouched, so HandledGuestInteractionThisFrame stays false there.
        /// </summary>
        internal static void MarkGuestInteraction()
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net != null && net.IsListening && !net.IsServer)
            {
                lastGuestActionFrame = Time.frameCount;
            }
        }
        /// <summary>
        /// Compares against the current frame count, so the flag clears itself on the next frame
        /// without any reset call.
        /// </summary>
        internal static bool HandledGuestInteractionThisFrame => lastGuestActionFrame == Time.frameCount;

        /// <summary>
        /// Per-frame driver. It first resets the round caches, then either tears everything down
        /// when offline or registers handlers for a new session. After that it runs the guest pose
        /// retries, and then either the host snapshot loop or the guest polling and portal resends.
        /// </summary>
        internal static void Tick()
        {
            // Run once per frame — the first caller wins, repeats are free.
            if (tickFrame == Time.frameCount) return;
            tickFrame = Time.frameCount;
            CozyGuestFurniture.Tick();

            NetworkManager net = NetworkManager.Singleton;
            // Compared by reference, so a fresh StartOfRound object also counts as a new round.
            // Portal states and furniture poses are keyed by ids that only mean something within
            // one round.
            if (clientPortalRound != StartOfRound.Instance)
            {
                clientPortalRound = StartOfRound.Instance;
                clientPortalStateMulti.Clear();
                pendingFurniturePose.Clear();
                appliedFurniturePose.Clear();
                lastFurnitureSnapshot.Clear();
            }
            // With no listening manager, every per-session cache is dropped and installed is set
            // to null. The next session therefore always passes the registration check below.
            if (net == null || !net.IsListening || net.CustomMessagingManager == null)
            {
                installed = null;
                installedMessages = null;
                waitingForPortalAck = false;
                verifiedPortalPositions.Clear();
                verifiedPortalTimes.Clear();
                verifiedPortalKinds.Clear();
                lastActionTime.Clear();
                greetedClients.Clear();
                resolvedClientsLogged.Clear();
                missingClientWarnings.Clear();
                guestShopUntil.Clear();
                clientPortalStateMulti.Clear();
                pendingFurniturePose.Clear();
                appliedFurniturePose.Clear();
                lastFurnitureSnapshot.Clear();
                clientPortalRound = null;
                guestStoredProducts.Clear();
                // Zero here keeps the 12 s no-reply warning from firing while offline.
                latestHostSnapshot = 0f;
                warnedVersionMismatch = false;
                return;
            }
            // A new manager or a replaced messaging manager means the old handlers are gone.
            // Timers reset to zero so the first snapshot or poll goes out right away.
            if (installed != net || installedMessages != net.CustomMessagingManager)
            {
                installed = net;
                installedMessages = net.CustomMessagingManager;
                nextSnapshot = 0f;
                nextClientRequest = 0f;
                ++serial;
                waitingForPortalAck = false;
                verifiedPortalPositions.Clear();
                verifiedPortalTimes.Clear();
                verifiedPortalKinds.Clear();
                lastActionTime.Clear();
                greetedClients.Clear();
                resolvedClientsLogged.Clear();
                missingClientWarnings.Clear();
                guestShopUntil.Clear();
                clientPortalStateMulti.Clear();
                pendingFurniturePose.Clear();
                appliedFurniturePose.Clear();
                lastFurnitureSnapshot.Clear();
                guestStoredProducts.Clear();
                // Starts the no-reply clock at connection time. A guest that never hears from the
                // host warns about 12 s after joining.
                latestHostSnapshot = Time.unscaledTime;
                warnedVersionMismatch = false;
                // Guest-side state is prepared before the handlers are attached, so it is in place
                // when host packets start arriving.
                if (!net.IsServer)
                {
                    CozyComputerManager.PrepareGuestMultiplayerState();
                }
                try
                {
                    // Clears any handler left on these names before attaching the ones below.
                    net.CustomMessagingManager.UnregisterNamedMessageHandler(RequestChannel);
                    net.CustomMessagingManager.UnregisterNamedMessageHandler(StateChannel);
                    net.CustomMessagingManager.RegisterNamedMessageHandler(RequestChannel, OnRequest);
                    net.CustomMessagingManager.RegisterNamedMessageHandler(StateChannel, OnState);
                    CozyRoomPlugin.Log?.LogInfo("[CozyMulti132] Message handlers registered, lobby=" + serial);
                }
                catch (Exception ex)
                {
                    CozyRoomPlugin.Log?.LogError("[CozyMulti123] Handler setup failed: " + ex);
                    // installed was already set above, so after a failure registration is not
                    // attempted again until the manager changes.
                    return;
                }
            }
                // Guests retry furniture poses that arrived before their objects spawned. This
                // runs every frame, ahead of the throttled work below.
                if (!net.IsServer && pendingFurniturePose.Count > 0)
                {
                    RetryPendingFurniturePose(net);
                }

            if (net.IsServer)
            {
                PlayerControllerB hostPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                // Returning here leaves nextSnapshot unchanged. The snapshot is therefore sent on
                // the first frame after the host stops climbing, not a full period later.
                if (hostPlayer != null && hostPlayer.isClimbingLadder)
                {
                    // vanilla-owned ladder anchor; continue again next frame
                    return;
                }
                if (Time.unscaledTime < nextSnapshot)
                {
                    return;
                }
                // Snapshots go to every connected client except the host itself, at most once
                // every 3 s of unscaled time.
                nextSnapshot = Time.unscaledTime + 3f;
                foreach (ulong peer in net.ConnectedClientsIds)
                {
                    if (peer != NetworkManager.ServerClientId)
                    {
                        SendSnapshot(net, peer);
                    }
                }
                return;
            }

            // The Snapshot request carries no payload. The host treats it as a handshake and
            // answers with a full snapshot. Polling waits until a local player exists and repeats
            // every 5 s.
            if (Time.unscaledTime >= nextClientRequest && GameNetworkManager.Instance?.localPlayerController != null)
            {
                nextClientRequest = Time.unscaledTime + 5f;
                SendRequest(net, Snapshot, 0UL, 0, 0, Vector3.zero);
            }
            // Fires once per session, when no state packet of any kind has arrived for more than
            // 12 s.
            if (!warnedVersionMismatch && latestHostSnapshot > 0f && Time.unscaledTime - latestHostSnapshot > 12f)
            {
                warnedVersionMismatch = true;
                CozyRoomPlugin.Log?.LogWarning("[CozyMulti132] No host reply on protocol v132. HOST and GUEST must BOTH install identical CozyRoom 2.4.132 DLLs.");
            }
            // Nothing more is done on a guest unless a portal notice is waiting for its ACK and
            // the 0.2 s resend gap has passed.
            if (!waitingForPortalAck || Time.unscaledTime < nextPortalRetry)
            {
                return;
            }
            // The window ends 3 s after NotifyPortal. At one resend per 0.2 s that is roughly 15
            // attempts before giving up.
            if (Time.unscaledTime > portalRetryExpires)
            {
                waitingForPortalAck = false;
                CozyRoomPlugin.Log?.LogWarning("[CozyMulti123] Portal ACK timed out; check friend's DLL/version and host log.");
                return;
            }
            nextPortalRetry = Time.unscaledTime + 0.2f;
            SendRequest(net, portalRetryKind, 0UL, 0, 0, portalRetryPoint);
        }

        /// <summary>
        /// Builds a cross-machine id from the names on the path from the active room root down to
        /// t, excluding the root's own name. Names are hashed root-side first with 64-bit FNV-1a
        /// over UTF-16 chars, and a separator value is mixed in after each name so that split
        /// points change the hash. Returns 0 for null, for transforms outside the active room, and
        /// when no room exists; callers treat 0 as no key. Objects with identical name paths share
        /// a key.
        /// </summary>
        internal static ulong StableKey(Transform t)
        {
            Transform root = CozyRoomPlugin.ActiveRoomInstance != null ? CozyRoomPlugin.ActiveRoomInstance.transform : null;
            if (t == null || root == null || !t.IsChildOf(root))
            {
                return 0UL;
            }
            List<string> path = new List<string>();
            for (Transform cur = t; cur != null && cur != root; cur = cur.parent)
            {
                path.Add(cur.name);
            }
            // FNV-1a 64-bit offset basis; the multiplier below is the matching FNV prime.
            // Multiplication wraps silently because the project does not use checked arithmetic
            // here.
            ulong hash = 14695981039346656037UL;
            for (int i = path.Count - 1; i >= 0; --i)
            {
                string name = path[i];
                for (int j = 0; j < name.Length; ++j)
                {
                    hash ^= name[j];
                    hash *= 1099511628211UL;
                }
                hash ^= 47UL;
                hash *= 1099511628211UL;
            }
            return hash;
        }

        /// <summary>
        /// Linear search over every CozyDoor under the room, including inactive ones, recomputing
        /// each path hash. It returns the first door whose key matches, and false for key 0 or when
        /// no room is active.
        /// </summary>
        private static bool TryDoor(ulong id, out CozyDoor found)
        {
            found = null;
            if (id == 0UL || CozyRoomPlugin.ActiveRoomInstance == null)
            {
                return false;
            }
            foreach (CozyDoor door in CozyRoomPlugin.ActiveRoomInstance.GetComponentsInChildren<CozyDoor>(true))
            {
                if (door != null && StableKey(door.transform) == id)
                {
                    found = door;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The same first-match path-hash search as TryDoor, for French doors.
        /// </summary>
        private static bool TryFrenchDoor(ulong id, out CozyFrenchDoor found)
        {
            found = null;
            if (id == 0UL || CozyRoomPlugin.ActiveRoomInstance == null)
            {
                return false;
            }
            foreach (CozyFrenchDoor door in CozyRoomPlugin.ActiveRoomInstance.GetComponentsInChildren<CozyFrenchDoor>(true))
            {
                if (door != null && StableKey(door.transform) == id)
                {
                    found = door;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The same first-match path-hash search, for scene drawers. Table drawers are included
        /// here even though snapshots skip them.
        /// </summary>
        private static bool TrySceneDrawer(ulong id, out CozyInteractiveDrawer found)
        {
            found = null;
            if (id == 0UL || CozyRoomPlugin.ActiveRoomInstance == null)
            {
                return false;
            }
            foreach (CozyInteractiveDrawer drawer in CozyRoomPlugin.ActiveRoomInstance.GetComponentsInChildren<CozyInteractiveDrawer>(true))
            {
                if (drawer != null && StableKey(drawer.transform) == id)
                {
                    found = drawer;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The same first-match path-hash search, for light switches.
        /// </summary>
        private static bool TrySwitch(ulong id, out CozyLightSwitch found)
        {
            found = null;
            if (id == 0UL || CozyRoomPlugin.ActiveRoomInstance == null)
            {
                return false;
            }
            foreach (CozyLightSwitch sw in CozyRoomPlugin.ActiveRoomInstance.GetComponentsInChildren<CozyLightSwitch>(true))
            {
                if (sw != null && StableKey(sw.transform) == id)
                {
                    found = sw;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fixed 32-byte layout: int kind, ulong key, int a, int b, then x, y, z floats. ReadPacket
        /// reads in exactly this order. The Safe writes check capacity, and the 64-byte buffers
        /// used here leave room for that.
        /// </summary>
        private static void WritePacket(FastBufferWriter writer, int kind, ulong key, int a, int b, Vector3 point)
        {
            writer.WriteValueSafe(ref kind);
            writer.WriteValueSafe(ref key);
            writer.WriteValueSafe(ref a);
            writer.WriteValueSafe(ref b);
            writer.WriteValueSafe(ref point.x);
            writer.WriteValueSafe(ref point.y);
            writer.WriteValueSafe(ref point.z);
        }

        /// <summary>
        /// Mirror of WritePacket. The Safe reads throw if the packet is shorter than 32 bytes, and
        /// both handlers catch and log that.
        /// </summary>
        private static void ReadPacket(FastBufferReader reader, out int kind, out ulong key, out int a, out int b, out Vector3 point)
        {
            reader.ReadValueSafe(out kind);
            reader.ReadValueSafe(out key);
            reader.ReadValueSafe(out a);
            reader.ReadValueSafe(out b);
            float x;
            float y;
            float z;
            reader.ReadValueSafe(out x);
            reader.ReadValueSafe(out y);
            reader.ReadValueSafe(out z);
            point = new Vector3(x, y, z);
        }

        /// <summary>
        /// Guest to host only: it does nothing on the host or when offline. Uses reliable sequenced
        /// delivery, so requests arrive in send order. Send failures are logged and swallowed so
        /// interaction code keeps running.
        /// </summary>
        private static void SendRequest(NetworkManager net, int kind, ulong key, int a, int b, Vector3 point)
        {
            if (net == null || !net.IsListening || net.CustomMessagingManager == null || net.IsServer)
            {
                return;
            }
            try
            {
                using (FastBufferWriter writer = new FastBufferWriter(64, Unity.Collections.Allocator.Temp))
                {
                    WritePacket(writer, kind, key, a, b, point);
                    net.CustomMessagingManager.SendNamedMessage(RequestChannel, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception ex)
            {
                CozyRoomPlugin.Log?.LogWarning("[CozyMulti123] Send request failed kind=" + kind + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Host to a single guest only; it never sends to the host's own id. Unlike SendRequest,
        /// exceptions are not caught here and reach the caller.
        /// </summary>
        internal static void SendState(NetworkManager net, ulong peer, int kind, ulong key, int a, int b, Vector3 point)
        {
            if (net == null || !net.IsServer || peer == NetworkManager.ServerClientId || net.CustomMessagingManager == null)
            {
                return;
            }
            using (FastBufferWriter writer = new FastBufferWriter(64, Unity.Collections.Allocator.Temp))
            {
                WritePacket(writer, kind, key, a, b, point);
                net.CustomMessagingManager.SendNamedMessage(StateChannel, peer, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Sends the same state packet to each connected client other than the host. The guest that
        /// caused the change receives it too.
        /// </summary>
        private static void Broadcast(NetworkManager net, int kind, ulong key, int a, int b, Vector3 point)
        {
            if (net == null || !net.IsServer)
            {
                return;
            }
            foreach (ulong peer in net.ConnectedClientsIds)
            {
                if (peer != NetworkManager.ServerClientId)
                {
                    SendState(net, peer, kind, key, a, b, point);
                }
            }
        }

        /// <summary>
        /// Yaw is sent in thousandths of a degree in field a, for example 90.5 degrees becomes
        /// 90500. Euler y is in [0, 360), so the value stays far inside int range. The key carries
        /// the NetworkObjectId, and the world position goes in point.
        /// </summary>
        internal static void BroadcastFurniturePose(NetworkObject furniture)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || !net.IsListening || furniture == null || !furniture.IsSpawned)
            {
                return;
            }
            Vector3 world = furniture.transform.position;
            int yaw = Mathf.RoundToInt(furniture.transform.rotation.eulerAngles.y * 1000f);
            Broadcast(net, FurniturePose, furniture.NetworkObjectId, yaw, 0, world);
        }

        /// <summary>
        /// Single-peer form of BroadcastFurniturePose with the same encoding, used when a guest
        /// needs the poses during a snapshot.
        /// </summary>
        internal static void SendFurniturePoseTo(NetworkObject furniture, ulong peer)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || !net.IsListening || furniture == null || !furniture.IsSpawned)
            {
                return;
            }
            SendState(net, peer, FurniturePose, furniture.NetworkObjectId, Mathf.RoundToInt(furniture.transform.rotation.eulerAngles.y * 1000f), 0, furniture.transform.position);
        }

        /// <summary>
        /// Returns false when the pose should be retried later (object not spawned yet, no
        /// AutoParentToShip, or no ship) and true when nothing more is needed. Objects whose names
        /// lack the two native prefixes count as done without any change.
        /// </summary>
        private static bool ApplyFurniturePose(NetworkManager net, ulong id, FurniturePoseData pose)
        {
            NetworkObject networkObject;
            if (net == null || net.SpawnManager == null || !net.SpawnManager.SpawnedObjects.TryGetValue(id, out networkObject) ||
                networkObject == null || !networkObject.IsSpawned)
            {
                return false;
            }
            if (!networkObject.name.StartsWith("CozyNative_", StringComparison.OrdinalIgnoreCase) &&
                !networkObject.name.StartsWith("CozyNativeTest_v1_", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            AutoParentToShip autoParent = networkObject.GetComponent<AutoParentToShip>();
            Transform ship = StartOfRound.Instance?.elevatorTransform;
            if (autoParent == null || ship == null)
            {
                return false;
            }
            // A pose already applied this round is not reapplied while the object sits within 10
            // units of it. Periodic snapshots therefore do not keep overwriting small local
            // movement.
            if (appliedFurniturePose.Contains(id) && Vector3.Distance(networkObject.transform.position, pose.world) < 10f)
            {
                return true;
            }
            // Stores the pose as an offset relative to the ship's elevator, so AutoParentToShip
            // keeps holding the object there. The transform is also set directly for the current
            // frame.
            autoParent.overrideOffset = true;
            autoParent.positionOffset = ship.InverseTransformPoint(pose.world);
            autoParent.rotationOffset = (Quaternion.Inverse(ship.rotation) * pose.rotation).eulerAngles;
            networkObject.transform.SetPositionAndRotation(pose.world, pose.rotation);
            appliedFurniturePose.Add(id);
            CozyRoomPlugin.Log?.LogInfo("[CozyMulti132] Native furniture spawn pose corrected id=" + id + " name=" + networkObject.name + " world=" + pose.world);
            return true;
        }

        /// <summary>
        /// Finished ids are collected first and removed afterwards because the dictionary cannot
        /// change while it is being enumerated. Entries also leave once their 30 s lifetime passes,
        /// whether or not they were applied.
        /// </summary>
        private static void RetryPendingFurniturePose(NetworkManager net)
        {
            List<ulong> done = new List<ulong>();
            foreach (KeyValuePair<ulong, FurniturePoseData> item in pendingFurniturePose)
            {
                if (Time.unscaledTime > item.Value.expires || ApplyFurniturePose(net, item.Key, item.Value))
                {
                    done.Add(item.Key);
                }
            }
            foreach (ulong id in done)
            {
                pendingFurniturePose.Remove(id);
            }
        }

        /// <summary>
        /// Decodes thousandths of a degree back to a yaw, e.g. 90500 becomes 90.5 degrees. If the
        /// object cannot be posed yet, the pose is queued for 30 s, and a newer packet for the same
        /// id replaces the queued one.
        /// </summary>
        private static void ReceiveFurniturePose(NetworkManager net, ulong id, Vector3 position, int yawMilli)
        {
            FurniturePoseData pose = new FurniturePoseData {
                world = position,
                rotation = Quaternion.Euler(0f, yawMilli / 1000f, 0f),
                expires = Time.unscaledTime + 30f
            };
            if (!ApplyFurniturePose(net, id, pose))
            {
                pendingFurniturePose[id] = pose;
            }
        }

        /// <summary>
        /// True only for the player controlled on this machine. Request helpers use it so remote
        /// players' interactions never send packets from here.
        /// </summary>
        private static bool LocalEvent(PlayerControllerB player)
        {
            return player != null && GameNetworkManager.Instance != null && player == GameNetworkManager.Instance.localPlayerController;
        }

        /// <summary>
        /// The sender's portal-verified position is used while its record is at most 9 s old. After
        /// that the server-side transform is used, or zero when there is no player.
        /// </summary>
        private static Vector3 AuthorizedPosition(ulong sender, PlayerControllerB player)
        {
            Vector3 portal;
            float expires;
            if (player != null && verifiedPortalPositions.TryGetValue(sender, out portal) && verifiedPortalTimes.TryGetValue(sender, out expires) && Time.unscaledTime - expires <= 9f)
            {
                return portal;
            }
            return player != null ? player.transform.position : Vector3.zero;
        }

        /// <summary>
        /// A guest counts as near the target if any of three tests passes. The first is the
        /// server-side position; the second is the recent verified portal point. The third trusts
        /// the guest's claimed position only when a PortalIn record exists for it: the claim must
        /// lie within distance of the target, within 75 of the portal point, and within 145 of the
        /// room origin. That third test does not check the record's age.
        /// </summary>
        internal static bool NearAuthorized(ulong sender, PlayerControllerB player, Transform target, float distance, Vector3 clientPosition)
        {
            if (player == null || target == null)
            {
                return false;
            }
            if (Vector3.Distance(player.transform.position, target.position) <= distance)
            {
                return true;
            }
            if (Vector3.Distance(AuthorizedPosition(sender, player), target.position) <= distance)
            {
                return true;
            }
            float portalExpires;
            int portalKind;
            if (!verifiedPortalTimes.TryGetValue(sender, out portalExpires) || !verifiedPortalKinds.TryGetValue(sender, out portalKind) ||
                portalKind != PortalIn || CozyRoomPlugin.ActiveRoomInstance == null)
            {
                return false;
            }
            Vector3 foyer = CozyRoomPlugin.ActiveRoomInstance.transform.position;
            Vector3 portalPoint = verifiedPortalPositions[sender];
            return Vector3.Distance(clientPosition, target.position) <= distance &&
                Vector3.Distance(clientPosition, portalPoint) <= 75f &&
                Vector3.Distance(clientPosition, foyer) < 145f;
        }

        /// <summary>
        /// Exposes the same proximity test under a second name; the result is identical to
        /// NearAuthorized.
        /// </summary>
        internal static bool IsGuestNear(ulong sender, PlayerControllerB player, Transform target, float distance, Vector3 claimedPosition)
        {
            return NearAuthorized(sender, player, target, distance, claimedPosition);
        }

        /// <summary>
        /// Rate limit of one action per (sender, kind, key) every 0.24 s. Example: sender 5, kind
        /// 1, key K gives code (5&lt;&lt;32) ^ (1&lt;&lt;24) ^ K. The time is recorded only when
        /// the action is allowed, so steady spam still gets one action through per window.
        /// </summary>
        private static bool TooSoon(ulong sender, int kind, ulong key)
        {
            ulong code = (sender << 32) ^ ((ulong)(uint)kind << 24) ^ key;
            float previous;
            if (lastActionTime.TryGetValue(code, out previous) && Time.unscaledTime - previous < 0.24f)
            {
                return true;
            }
            lastActionTime[code] = Time.unscaledTime;
            return false;
        }

        /// <summary>
        /// The local side of door use. Guests send the request with their own position and leave
        /// the door alone; the host's OnRequest toggles it later. The host toggles right away when
        /// the door is active and not moving, then broadcasts. The 4.5 m local limit sits inside
        /// the host's 5.0 m acceptance radius.
        /// </summary>
        internal static void RequestDoor(CozyDoor door, PlayerControllerB player)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (!LocalEvent(player) || door == null || net == null || !net.IsListening ||
                Vector3.Distance(player.transform.position, door.transform.position) > 4.5f)
            {
                return;
            }
            ulong key = StableKey(door.transform);
            if (key == 0UL)
            {
                return;
            }
            if (!net.IsServer)
            {
                MarkGuestInteraction();
                SendRequest(net, Door, key, 0, 0, player.transform.position);
                return;
            }
            if (door.isActiveAndEnabled && !door.IsMovingNetwork)
            {
                // The target state is captured before toggling so the broadcast carries the state
                // the door is moving to.
                bool nextOpen = !door.isOpen;
                door.ToggleFromHost();
                Broadcast(net, Door, key, nextOpen ? 1 : 0, 0, Vector3.zero);
            }
        }

        /// <summary>
        /// Same flow as RequestDoor for French doors, except the host does not check
        /// isActiveAndEnabled.
        /// </summary>
        internal static void RequestFrenchDoor(CozyFrenchDoor door, PlayerControllerB player)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (!LocalEvent(player) || door == null || net == null || !net.IsListening ||
                Vector3.Distance(player.transform.position, door.transform.position) > 4.5f)
            {
                return;
            }
            ulong key = StableKey(door.transform);
            if (key == 0UL)
            {
                return;
            }
            if (!net.IsServer)
            {
                MarkGuestInteraction();
                SendRequest(net, FrenchDoor, key, 0, 0, player.transform.position);
                return;
            }
            if (!door.IsMovingNetwork)
            {
                bool nextOpen = !door.isOpen;
                door.ToggleFromHost();
                Broadcast(net, FrenchDoor, key, nextOpen ? 1 : 0, 0, Vector3.zero);
            }
        }

        /// <summary>
        /// Same guest and host split as RequestDoor. On the host the broadcast reads isOn after the
        /// toggle, so it carries the resulting state.
        /// </summary>
        internal static void RequestSwitch(CozyLightSwitch light, PlayerControllerB player)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (!LocalEvent(player) || light == null || net == null || !net.IsListening ||
                Vector3.Distance(player.transform.position, light.transform.position) > 4.5f)
            {
                return;
            }
            ulong key = StableKey(light.transform);
            if (key == 0UL)
            {
                return;
            }
            if (!net.IsServer)
            {
                MarkGuestInteraction();
                SendRequest(net, Switch, key, 0, 0, player.transform.position);
                return;
            }
            light.ToggleLights(player);
            Broadcast(net, Switch, key, light.isOn ? 1 : 0, 0, Vector3.zero);
        }

        /// <summary>
        /// A drawer outside the active room hierarchy (key 0) toggles locally with no distance
        /// check and no network traffic. Keyed drawers follow the guest request or host broadcast
        /// path.
        /// </summary>
        internal static void RequestSceneDrawer(CozyInteractiveDrawer drawer, PlayerControllerB player)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (!LocalEvent(player) || drawer == null || net == null || !net.IsListening)
            {
                return;
            }
            ulong key = StableKey(drawer.transform);
            if (key == 0UL)
            {
                drawer.ToggleDrawer();
                return;
            }
            if (Vector3.Distance(player.transform.position, drawer.transform.position) > 4.5f)
            {
                return;
            }
            if (!net.IsServer)
            {
                MarkGuestInteraction();
                SendRequest(net, SceneDrawer, key, 0, 0, player.transform.position);
                return;
            }
            drawer.ToggleDrawer();
            Broadcast(net, SceneDrawer, key, drawer.isOpen ? 1 : 0, 0, Vector3.zero);
        }

        /// <summary>
        /// Portal transitions. The host broadcasts directly, using its own client id as the key. A
        /// guest records kind and position for Tick's resends and sends the first notice
        /// immediately. The host answers with PortalAck once it accepts the point.
        /// </summary>
        internal static void NotifyPortal(bool entered, PlayerControllerB player)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (!LocalEvent(player) || net == null || !net.IsListening)
            {
                return;
            }
            int kind = entered ? PortalIn : PortalOut;
            if (net.IsServer)
            {
                Broadcast(net, kind, net.LocalClientId, 0, 0, player.transform.position);
                return;
            }
            portalRetryKind = kind;
            portalRetryPoint = player.transform.position;
            portalRetryExpires = Time.unscaledTime + 3f;
            nextPortalRetry = Time.unscaledTime + 0.2f;
            waitingForPortalAck = true;
            SendRequest(net, kind, 0UL, 0, 0, portalRetryPoint);
            CozyRoomPlugin.Log?.LogInfo($"[CozyMulti123] Portal update sent {kind} {portalRetryPoint}");
        }

        // ===== v2.4.130 Multiplayer N-item storage =====

        internal static bool RequestStoredList()
        {
            // Guest-only request for the host's storage list. It returns false on the host or when
            // offline so the caller can fall back to local storage.
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsListening || net.IsServer)
            {
                return false;
            }
            SendRequest(net, StorageListRequest, 0UL, 0, 0, Vector3.zero);
            return true;
        }

        /// <summary>
        /// Before any list has arrived, returns a fixed notice text. Otherwise it lists entries in
        /// ascending N order, because guestStoredProducts is a SortedDictionary.
        /// </summary>
        internal static string GuestStorageListing()
        {
            if (guestStoredProducts.Count == 0)
            {
                return "방장에게 STORAGE 목록을 요청했습니다. 잠시 후 STORAGE를 다시 입력하세요.";
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("\n--- 코지룸 가구 보관함 (방장 동기화) ---\n");
            foreach (KeyValuePair<int, string> item in guestStoredProducts)
            {
                sb.Append("N").Append(item.Key).Append("  ").Append(item.Value).Append("\n");
            }
            sb.Append("N번호를 입력하면 방장에게 꺼내기를 요청합니다.");
            return sb.ToString();
        }

        /// <summary>
        /// The 1..1000 range matches the host's own check in OnRequest. Dead or missing local
        /// players cannot request a retrieval.
        /// </summary>
        internal static bool RequestStoredFurniture(int number)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsListening || net.IsServer || number < 1 || number > 1000)
            {
                return false;
            }
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null || player.isPlayerDead)
            {
                return false;
            }
            SendRequest(net, RetrieveFurniture, 0UL, number, 0, player.transform.position);
            return true;
        }

        /// <summary>
        /// Tells the host when the guest's shop UI opens or closes. Opening starts a 120 s session
        /// that NearShop accepts in place of proximity.
        /// </summary>
        internal static void NotifyShopSession(bool opened, PlayerControllerB player)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsListening || net.IsServer || !LocalEvent(player))
            {
                return;
            }
            SendRequest(net, opened ? ShopOpen : ShopClose, 0UL, 0, 0, player.transform.position);
            CozyRoomPlugin.Log?.LogInfo("[CozyMulti126] Guest shop " + (opened ? "open" : "close") + " sent");
        }

        /// <summary>
        /// The key carries the item's index in the guest's catalog, and the host looks the item up
        /// by that index in its own list. b reports whether the guest's shop UI is open, which
        /// NearShop accepts once the host has a live shop.
        /// </summary>
        internal static bool RequestPurchase(ShopItem product, int roomIndex)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsListening || net.IsServer || product == null)
            {
                return false;
            }
            int itemIndex = CozyCatalog.AllItems.FindIndex(x => x != null && x.id == product.id);
            if (itemIndex < 0 || roomIndex < 0 || roomIndex >= CozyRoomThemes.RoomIds.Length)
            {
                return false;
            }
            PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
            SendRequest(net, Purchase, (ulong)itemIndex, roomIndex,
                CozyComputerUI.IsShopOpen ? 1 : 0,
                player != null ? player.transform.position : Vector3.zero);
            return true;
        }

        // v2.4.99: host resolves connected guest players by DIRECT scan of
        // StartOfRound.allPlayerScripts (vanilla roster, already ordered).
        // No host-spawned PlayerObject NetworkObject required.
        internal static bool TryResolveConnectedPlayer(ulong clientId, out PlayerControllerB player)
        {
            // First tries the vanilla clientId-to-slot map. The slot's player must be controlled
            // and carry the matching actualClientId, or an id of 0 with playerClientId equal to
            // the slot. Otherwise it scans every slot for a controlled player with that
            // actualClientId. On the host the client must also be in ConnectedClients. Each client
            // is logged only on its first successful resolution.
            player = null;
            NetworkManager net = NetworkManager.Singleton;
            StartOfRound round = StartOfRound.Instance;
            if (net == null || !net.IsListening || round == null || round.allPlayerScripts == null)
            {
                return false;
            }
            if (net.IsServer && !net.ConnectedClients.TryGetValue(clientId, out NetworkClient _))
            {
                return false;
            }
            PlayerControllerB[] players = round.allPlayerScripts;
            int slot;
            if (round.ClientPlayerList != null && round.ClientPlayerList.TryGetValue(clientId, out slot) &&
                slot >= 0 && slot < players.Length)
            {
                PlayerControllerB byMap = players[slot];
                if (byMap != null && byMap.isPlayerControlled &&
                    (byMap.actualClientId == clientId || (byMap.actualClientId == 0UL && byMap.playerClientId == (ulong)slot)))
                {
                    player = byMap;
                    if (net.IsServer && resolvedClientsLogged.Add(clientId))
                    {
                        CozyRoomPlugin.Log?.LogInfo("[CozyMulti124] Resolved guest client=" + clientId + " via vanilla slot=" + slot + " (PlayerObject not required)");
                    }
                    return true;
                }
            }
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB candidate = players[i];
                if (candidate == null || !candidate.isPlayerControlled) continue;
                if (candidate.actualClientId == clientId)
                {
                    player = candidate;
                    if (net.IsServer && resolvedClientsLogged.Add(clientId))
                    {
                        CozyRoomPlugin.Log?.LogInfo("[CozyMulti124] Resolved guest client=" + clientId + " via actualClientId (vanilla slot=" + i + ")");
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Host-side alias; it resolves exactly as TryResolveConnectedPlayer does.
        /// </summary>
        private static bool TryGuest(ulong clientId, out PlayerControllerB player)
        {
            return TryResolveConnectedPlayer(clientId, out player);
        }

        /// <summary>
        /// The host has a live shop if a native shopping computer exists or any CozyComputerUI is
        /// active in the hierarchy.
        /// </summary>
        private static bool HostHasLiveShop()
        {
            // Native mesh-backed laptops have no CozyComputerUI.
            if (CozyNativeFurnitureBridge.NativeSpecialFurniture.HasLiveShoppingComputer())
            {
                return true;
            }
            CozyComputerUI[] shops = Object.FindObjectsOfType<CozyComputerUI>();
            foreach (CozyComputerUI shop in shops)
            {
                if (shop != null && shop.gameObject.activeInHierarchy)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks are tried in order: a live host shop is required; then the guest's UI-open flag
        /// is accepted outright; then an open shop session that has not expired; then proximity
        /// within 6.5 to any enabled CozyComputerUI.
        /// </summary>
        private static bool NearShop(ulong sender, PlayerControllerB player, Vector3 claimed, bool clientUiOpen)
        {
            if (player == null || !HostHasLiveShop())
            {
                return false;
            }
            if (clientUiOpen)
            {
                return true;
            }
            float session;
            if (guestShopUntil.TryGetValue(sender, out session) && session >= Time.unscaledTime)
            {
                return true;
            }
            CozyComputerUI[] shops = Object.FindObjectsOfType<CozyComputerUI>();
            foreach (CozyComputerUI shop in shops)
            {
                if (shop != null && shop.isActiveAndEnabled && NearAuthorized(sender, player, shop.transform, 6.5f, claimed))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only ever raises credits back to the earlier balance and never lowers them. The restored
        /// amount is pushed through the terminal's credit sync RPC.
        /// </summary>
        private static void GiveBackCredits(int previousBalance)
        {
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            if (terminal == null || terminal.groupCredits >= previousBalance)
            {
                return;
            }
            terminal.groupCredits = previousBalance;
            terminal.SyncGroupCreditsServerRpc(previousBalance, terminal.numberOfItemsInDropship);
        }

        /// <summary>
        /// Runs on the host. Items whose id starts with "door_" go to a separate handler. Other
        /// items must be furniture, style, or music records. Credits are charged first; on any
        /// failure, including an exception or an early return inside the try, the finally block
        /// restores the balance seen before the charge.
        /// </summary>
        private static bool ExecutePurchase(ShopItem item, int roomIndex)
        {
            if (item != null && item.id.StartsWith("door_", StringComparison.Ordinal))
            {
                return CozyRoomRuntime.CzState.CzHostDoorPurchase(item);
            }

            if (item == null || !CozyComputerManager.IsHost || roomIndex < 0 || roomIndex >= CozyRoomThemes.RoomIds.Length)
            {
                return false;
            }
            string roomKey = CozyRoomThemes.RoomIds[roomIndex];
            // The turntable counts as furniture whatever its category, and it skips the
            // shop-availability check.
            bool furniture = item.category == ItemCategory.Furniture || item.category == ItemCategory.Storage || item.id == "cozy_turntable";
            if (furniture && !CozyCatalog.IsFurnitureAvailableInShop(item) && item.id != "cozy_turntable")
            {
                return false;
            }
            bool wallpaper = item.category == ItemCategory.Wallpaper || item.category == ItemCategory.Flooring;
            // Music is only music when it is not already furniture, so a turntable record never
            // goes down the track-unlock path.
            bool music = item.category == ItemCategory.MusicRecord && !furniture;
            if (!furniture && !wallpaper && !music)
            {
                return false;
            }
            if (furniture && item.id == "cozy_turntable")
            {
                // Only one turntable may exist, placed or in storage. OnRequest repeats this check
                // to report reason 5.
                bool already = UnityEngine.Object.FindObjectsOfType<CozyMusicPlayer>().Length > 0 ||
                    CozyNativeFurnitureBridge.NativeMallDelivery.StoredProductIds().Contains("cozy_turntable");
                if (already)
                {
                    return false;
                }
            }
            // Flooring maps to "floor" as well. The role is only used on the style path.
            string role = item.category == ItemCategory.Wallpaper ? "wall" : "floor";
            string unlockKey = wallpaper
                ? CozyComputerManager.GetStyleUnlockKey(roomKey, role, item.id)
                : item.id;
            // Styles and tracks that are already unlocked cost nothing. For example, re-buying an
            // owned wallpaper charges 0, while furniture is always charged its priceCredits.
            int charge = (wallpaper || music) && CozyComputerManager.HasUnlocked(unlockKey) ? 0 : item.priceCredits;
            if (charge < 0 || charge > 100000)
            {
                return false;
            }
            // The balance is captured before the charge so the finally block can restore exactly
            // this amount.
            int balance = CozyComputerManager.Credits;
            if (!CozyComputerManager.TryCharge(charge))
            {
                return false;
            }

            bool success = false;
            try
            {
                if (furniture)
                {
                    success = CozyRoomManager.SpawnFurnitureObject(item, true) != null;
                }
                else if (wallpaper)
                {
                    CozyRoomManager.EnsureHideoutSpawned();
                    CozyComputerManager.MarkUnlocked(unlockKey);
                    CozyComputerManager.SetRoomChoice(roomKey, role, item.id);
                    if (role == "wall")
                    {
                        CozyRoomThemes.ApplyWallpaper(roomKey, item.id);
                    }
                    else
                    {
                        CozyRoomThemes.ApplyFloor(roomKey, item.id);
                    }
                    success = true;
                }
                else if (music)
                {
                    if (!CozyMusicPlayer.IsTrackAudioAvailable(item.id))
                    {
                        // Returning here leaves success false, so the finally block refunds the
                        // charge.
                        return false;
                    }
                    CozyComputerManager.MarkUnlocked(item.id);
                    CozyMusicPlayer.UnlockTrack(item.id, item.name);
                    if (CozyMusicPlayer.Instance != null)
                    {
                        CozyMusicPlayer.Instance.PlayPurchasedTrack(item.id);
                    }
                    success = true;
                }
                if (success)
                {
                    // Progress is saved only after a successful purchase.
                    CozyComputerManager.SavePurchaseCheckpoint();
                }
                return success;
            }
            catch (Exception ex)
            {
                CozyRoomPlugin.Log?.LogError("[CozyMulti122] Host purchase failed: " + ex);
                return false;
            }
            finally
            {
                if (!success)
                {
                    GiveBackCredits(balance);
                }
            }
        }

        /// <summary>
        /// Host handler for guest requests. The packet is decoded and then handled in order: a
        /// Snapshot handshake, player resolution, shop session notices, storage list and retrieval,
        /// E interactions, purchases, and portals. Unmatched E interactions are logged at the end.
        /// Any exception, including a short packet, is logged and the request dropped.
        /// </summary>
        private static void OnRequest(ulong sender, FastBufferReader reader)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer || sender == NetworkManager.ServerClientId)
            {
                return;
            }
            try
            {
                int kind;
                ulong key;
                int a;
                int b;
                Vector3 point;
                ReadPacket(reader, out kind, out key, out a, out b, out point);
                // Snapshot is answered before player resolution, so the handshake works even while
                // the guest's slot cannot be resolved yet.
                if (kind == Snapshot)
                {
                    if (greetedClients.Add(sender))
                    {
                        CozyRoomPlugin.Log?.LogInfo("[CozyMulti124] Guest message handshake received client=" + sender);
                    }
                    SendSnapshot(net, sender);
                    return;
                }
                PlayerControllerB player;
                if (!TryGuest(sender, out player))
                {
                    int attempts;
                    // Warnings are throttled per sender: attempts 1, 2 and 3 are logged, then only
                    // every 40th (40, 80, ...).
                    missingClientWarnings.TryGetValue(sender, out attempts);
                    missingClientWarnings[sender] = ++attempts;
                    if (attempts <= 3 || attempts % 40 == 0)
                    {
                        CozyRoomPlugin.Log?.LogWarning("[CozyMulti124] Connected player slot unresolved for sender=" + sender +
                            " kind=" + kind + " retry=" + attempts + " vanillaSlots=" +
                            (StartOfRound.Instance?.allPlayerScripts?.Length ?? 0));
                    }
                    return;
                }

                if (kind == ShopOpen)
                {
                    if (HostHasLiveShop())
                    {
                        // The session lasts 120 s of unscaled time unless ShopClose removes it
                        // sooner. Without a live host shop it is not recorded at all.
                        guestShopUntil[sender] = Time.unscaledTime + 120f;
                        CozyRoomPlugin.Log?.LogInfo("[CozyMulti132] Guest shop opened sender=" + sender);
                    }
                    else
                    {
                        CozyRoomPlugin.Log?.LogWarning("[CozyMulti132] Purchased native laptop not network-spawned sender=" + sender);
                    }
                    return;
                }
                if (kind == ShopClose)
                {
                    guestShopUntil.Remove(sender);
                    return;
                }
                // ===== v2.4.130 Multiplayer N-item storage =====
                if (kind == StorageListRequest)
                {
                    // A Begin, up to 256 Entry packets numbered 1..N in field a, then an End
                    // carrying the count. Reliable sequenced delivery keeps this order. Products
                    // missing from the catalog go out with key ulong.MaxValue.
                    SendState(net, sender, StorageListBegin, 0UL, 0, 0, Vector3.zero);
                    List<string> stored = CozyNativeFurnitureBridge.NativeMallDelivery.StoredProductIds();
                    int sent = 0;
                    foreach (string productId in stored)
                    {
                        if (sent >= 256)
                        {
                            break;
                        }
                        ++sent;
                        int catalogIndex = CozyCatalog.AllItems.FindIndex(x => x != null && x.id == productId);
                        SendState(net, sender, StorageListEntry, catalogIndex < 0 ? ulong.MaxValue : (ulong)catalogIndex, sent, 0, Vector3.zero);
                    }
                    SendState(net, sender, StorageListEnd, 0UL, sent, 0, Vector3.zero);
                    CozyRoomPlugin.Log?.LogInfo("[CozyMulti130] Guest STORAGE sent sender=" + sender + " count=" + sent);
                    return;
                }
                if (kind == RetrieveFurniture)
                {
                    // The same 1..1000 range as the guest. The rate-limit key is the requested
                    // number, so different numbers are not throttled against each other.
                    if (a < 1 || a > 1000 || TooSoon(sender, kind, (ulong)a))
                    {
                        return;
                    }
                    string message = CozyNativeFurnitureBridge.NativeMallDelivery.RetrieveStored(a);
                    // Success is judged by whether the returned message contains the marker
                    // substring checked here. A null or empty message counts as failure.
                    bool ok = !String.IsNullOrEmpty(message) && message.IndexOf("완료", StringComparison.Ordinal) >= 0;
                    SendState(net, sender, RetrieveResult, (ulong)a, ok ? 1 : 0, 0, Vector3.zero);
                    CozyRoomPlugin.Log?.LogInfo("[CozyMulti130] Guest N retrieval sender=" + sender + " n=" + a + " success=" + ok + " result=" + (message ?? "missing"));
                    return;
                }

                CozyDoor door;
                // Conditions short-circuit left to right. TooSoon comes last, so a request that
                // fails lookup or distance does not use up the sender's 0.24 s slot.
                if (kind == Door && TryDoor(key, out door) && door.isActiveAndEnabled && !door.IsMovingNetwork &&
                    NearAuthorized(sender, player, door.transform, 5.0f, point) && !TooSoon(sender, kind, key))
                {
                    bool open = !door.isOpen;
                    door.ToggleFromHost();
                    Broadcast(net, Door, key, open ? 1 : 0, 0, Vector3.zero);
                    CozyRoomPlugin.Log?.LogInfo("[CozyMulti124] Guest E applied kind=" + kind + " sender=" + sender + " key=" + key);
                    return;
                }
                CozyFrenchDoor frenchDoor;
                if (kind == FrenchDoor && TryFrenchDoor(key, out frenchDoor) && !frenchDoor.IsMovingNetwork &&
                    NearAuthorized(sender, player, frenchDoor.transform, 5.0f, point) && !TooSoon(sender, kind, key))
                {
                    bool open = !frenchDoor.isOpen;
                    frenchDoor.ToggleFromHost();
                    Broadcast(net, FrenchDoor, key, open ? 1 : 0, 0, Vector3.zero);
                    CozyRoomPlugin.Log?.LogInfo("[CozyMulti124] Guest E applied kind=" + kind + " sender=" + sender + " key=" + key);
                    return;
                }
                CozyLightSwitch sw;
                if (kind == Switch && TrySwitch(key, out sw) && NearAuthorized(sender, player, sw.transform, 5.0f, point) &&
                    !TooSoon(sender, kind, key))
                {
                    // Toggled with no player argument on behalf of the guest. The broadcast reads
                    // the resulting isOn.
                    sw.ToggleLights(null);
                    Broadcast(net, Switch, key, sw.isOn ? 1 : 0, 0, Vector3.zero);
                    CozyRoomPlugin.Log?.LogInfo("[CozyMulti124] Guest E applied kind=" + kind + " sender=" + sender + " key=" + key);
                    return;
                }
                CozyInteractiveDrawer sceneDrawer;
                if (kind == SceneDrawer && TrySceneDrawer(key, out sceneDrawer) &&
                    NearAuthorized(sender, player, sceneDrawer.transform, 5.0f, point) && !TooSoon(sender, kind, key))
                {
                    sceneDrawer.ToggleDrawer();
                    Broadcast(net, SceneDrawer, key, sceneDrawer.isOpen ? 1 : 0, 0, Vector3.zero);
                    CozyRoomPlugin.Log?.LogInfo("[CozyMulti124] Guest E applied kind=" + kind + " sender=" + sender + " key=" + key);
                    return;
                }
                if (kind == Purchase)
                {
                    // The key is truncated to int. Out-of-range values are caught by the bounds
                    // check on the next line.
                    int itemIndex = (int)key;
                    bool known = itemIndex >= 0 && itemIndex < CozyCatalog.AllItems.Count;
                    bool validRoom = a >= 0 && a < CozyRoomThemes.RoomIds.Length;
                    bool shopValid = NearShop(sender, player, point, b == 1);
                    ShopItem item = known ? CozyCatalog.AllItems[itemIndex] : null;
                    bool ok = known && validRoom && shopValid && ExecutePurchase(item, a);
                    // Reason codes: 1 unknown item index, 4 bad room index, 2 shop not reachable,
                    // and 3 for any failure inside ExecutePurchase. Code 5 replaces it below for a
                    // duplicate turntable. OnState maps each code to a message.
                    int reason = !known ? 1 : !validRoom ? 4 : !shopValid ? 2 : 3;
                    if (!ok && item != null && item.id == "cozy_turntable")
                    {
                        bool already = UnityEngine.Object.FindObjectsOfType<CozyMusicPlayer>().Length > 0 ||
                            CozyNativeFurnitureBridge.NativeMallDelivery.StoredProductIds().Contains("cozy_turntable");
                        if (already)
                        {
                            reason = 5;
                        }
                    }
                    // The Result packet echoes the item index in the key, with success in a and
                    // the reason code in b.
                    SendState(net, sender, Result, key, ok ? 1 : 0, ok ? 0 : reason, Vector3.zero);
                    if (ok && item != null && (item.category == ItemCategory.Wallpaper || item.category == ItemCategory.Flooring))
                    {
                        // Style purchases are broadcast to every guest so all rooms show the new
                        // wall or floor. b is 0 for wall and 1 for floor.
                        Broadcast(net, Style, key, a, item.category == ItemCategory.Wallpaper ? 0 : 1, Vector3.zero);
                    }
                    CozyRoomPlugin.Log?.LogInfo($"[CozyMulti132] Guest purchase {(ok ? "accepted" : "rejected")} item={itemIndex} from={sender} reason={(ok ? 0 : reason)} shopValid={shopValid} guestUiOpen={b == 1} hostShopExists={HostHasLiveShop()} roomValid={validRoom} credits={CozyComputerManager.Credits} serverPos={player.transform.position} guestPos={point}");
                    return;
                }
                if (kind == PortalIn || kind == PortalOut)
                {
                    if (kind == PortalIn)
                    {
                        // The host may not be inside the hideout when a guest enters. Ensure the
                        // client's authorized foyer shell exists before validating distance.
                        CozyRoomManager.EnsureHideoutSpawned();
                        // A PortalIn point must lie within 7 of the foyer. The hideout is spawned
                        // first so the foyer position exists even when the host is elsewhere.
                        if (Vector3.Distance(point, CozyRoomManager.GetHideoutFoyerWorldPos()) > 7.0f)
                        {
                            CozyRoomPlugin.Log?.LogWarning("[CozyMulti123] Portal destination mismatch sender=" + sender + " point=" + point);
                            return;
                        }
                    }
                    else
                    {
                        Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
                        // A PortalOut point must lie within 35 of the ship elevator.
                        if (ship == null || Vector3.Distance(point, ship.position) > 35f)
                        {
                            CozyRoomPlugin.Log?.LogWarning("[CozyMulti123] Ship destination mismatch sender=" + sender + " point=" + point);
                            return;
                        }
                    }
                    // This verification record is what NearAuthorized and SendSnapshot read. It is
                    // trusted for 9 s.
                    verifiedPortalPositions[sender] = point;
                    verifiedPortalTimes[sender] = Time.unscaledTime;
                    verifiedPortalKinds[sender] = kind;
                    SnapRemotePlayer(player, point);
                    // Every guest receives the transition, the sender included; the sender's
                    // OnState ignores its own id. The ACK key carries the kind so the guest can
                    // match it against its pending resend.
                    Broadcast(net, kind, sender, 0, 0, point);
                    SendState(net, sender, PortalAck, (ulong)kind, 0, 0, point);
                    CozyRoomPlugin.Log?.LogInfo("[CozyMulti124] Portal snapped client=" + sender + " kind=" + kind);
                }
                else if (kind == Door || kind == FrenchDoor || kind == Switch || kind == SceneDrawer)
                {
                    CozyRoomPlugin.Log?.LogWarning("[CozyMulti123] E request not applied kind=" + kind + " key=" + key + " sender=" + sender + " serverPos=" + player.transform.position + " guestPos=" + point);
                }
            }
            catch (Exception ex)
            {
                CozyRoomPlugin.Log?.LogWarning("[CozyMulti123] Request rejected: " + ex);
            }
        }

        /// <summary>
        /// On the host, a spawned player is reparented to the ship elevator while keeping its world
        /// position, and the server-side position is updated. On both sides the transform moves to
        /// the point and the ship-interior flags are set.
        /// </summary>
        private static void SnapRemotePlayer(PlayerControllerB player, Vector3 world)
        {
            if (player == null)
            {
                return;
            }
            NetworkManager net = NetworkManager.Singleton;
            if (net != null && net.IsServer)
            {
                Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
                if (ship != null && player.transform.parent != ship && player.NetworkObject != null && player.NetworkObject.IsSpawned)
                {
                    player.transform.SetParent(ship, true);
                }
                player.serverPlayerPosition = world;
                player.parentedToElevatorLastFrame = true;
            }
            player.transform.position = world;
            player.isInsideFactory = false;
            player.isInElevator = true;
            player.isInHangarShipRoom = true;
        }

        /// <summary>
        /// Guest handler for host state. Packets from any sender other than the server are ignored,
        /// and malformed packets are logged and dropped.
        /// </summary>
        private static void OnState(ulong sender, FastBufferReader reader)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || net.IsServer || sender != NetworkManager.ServerClientId)
            {
                return;
            }
            try
            {
                int kind;
                ulong key;
                int a;
                int b;
                Vector3 point;
                ReadPacket(reader, out kind, out key, out a, out b, out point);
                // Any packet counts as proof the host is alive, which holds off the no-reply
                // warning in Tick.
                latestHostSnapshot = Time.unscaledTime;
                // Kinds 21 through 24 belong to CozyGuestFurniture and are passed on with the raw
                // fields.
                if (kind >= 21 && kind <= 24)
                {
                    CozyGuestFurniture.Receive(kind, key, a, b);
                    return;
                }
                if (kind == PortalAck)
                {
                    // An ACK counts only if it matches the kind currently being resent. An ACK for
                    // an earlier transition leaves the newer resend running.
                    if (waitingForPortalAck && portalRetryKind == (int)key)
                    {
                        waitingForPortalAck = false;
                        CozyRoomPlugin.Log?.LogInfo("[CozyMulti124] Portal ACK received kind=" + key);
                    }
                    return;
                }
                if (kind == FurniturePose)
                {
                    ReceiveFurniturePose(net, key, point, a);
                    return;
                }
                CozyDoor door;
                if (kind == Door && TryDoor(key, out door))
                {
                    door.ApplyNetworkDoorState(a != 0);
                    return;
                }
                CozyFrenchDoor frenchDoor;
                if (kind == FrenchDoor && TryFrenchDoor(key, out frenchDoor))
                {
                    frenchDoor.ApplyNetworkDoorState(a != 0);
                    return;
                }
                CozyInteractiveDrawer sceneDrawer;
                if (kind == SceneDrawer && TrySceneDrawer(key, out sceneDrawer))
                {
                    bool open = a != 0;
                    // ToggleDrawer flips the state, so it is called only when the local state
                    // differs from the host's. Repeated snapshots are then harmless.
                    if (sceneDrawer.isOpen != open)
                    {
                        sceneDrawer.ToggleDrawer();
                    }
                    return;
                }
                CozyLightSwitch sw;
                if (kind == Switch && TrySwitch(key, out sw))
                {
                    sw.ApplyNetworkLightState(a != 0);
                    return;
                }
                if (kind == StorageListBegin)
                {
                    guestStoredProducts.Clear();
                    return;
                }
                if (kind == StorageListEntry)
                {
                    // Entries numbered outside 1..256 are dropped, matching the host's cap. A
                    // Begin packet clears the list before each refresh.
                    if (a < 1 || a > 256)
                    {
                        return;
                    }
                    // ulong.MaxValue and other keys above int range become -1. Products missing
                    // from the catalog then fall back to a generic label.
                    int index = key <= int.MaxValue ? (int)key : -1;
                    ShopItem item = index >= 0 && index < CozyCatalog.AllItems.Count ? CozyCatalog.AllItems[index] : null;
                    guestStoredProducts[a] = item != null ? item.name : "가구";
                    return;
                }
                if (kind == StorageListEnd)
                {
                    CozyRoomPlugin.Log?.LogInfo("[CozyMulti130] Guest STORAGE received count=" + guestStoredProducts.Count);
                    return;
                }
                if (kind == RetrieveResult)
                {
                    // Shows a HUD tip whose text depends only on the success flag in a.
                    CozyHudTip.Show("코지룸 가구 보관함",
                        a != 0 ? "가구 꺼내기 완료. 코지룸에서 B키로 이동할 수 있습니다." : "가구 꺼내기 실패. 저장 상태와 N번호를 확인해주세요.",
                        true,
                        false,
                        "LC_Tip1");
                    return;
                }
                if (kind == Result)
                {
                    string reasonText;
                    // a is the success flag and b the reason code from the host's purchase
                    // handler. Codes with no case of their own, such as 3, use the default text.
                    if (a == 0)
                    {
                        switch (b)
                        {
                            case 4:
                                reasonText = "구매 실패: 방 선택 정보가 잘못됐습니다.";
                                break;
                            case 2:
                                reasonText = "구매 실패: 방장이 쇼핑 노트북의 네트워크 생성을 확인하지 못했습니다. 양쪽 버전을 확인하세요.";
                                break;
                            case 1:
                                reasonText = "구매 실패: 방장과 상품 목록이 다릅니다. 양쪽 DLL 버전을 확인해주세요.";
                                break;
                            case 5:
                                reasonText = "구매 실패: 턴테이블은 하나만 가질 수 있어요. (배치된 것·보관함 포함)";
                                break;
                            default:
                                reasonText = "구매 실패: 방장 크레딧·상품 배송·원본 에셋 상태를 확인해주세요.";
                                break;
                        }
                    }
                    else
                    {
                        reasonText = "방장이 구매·적용을 완료했습니다.";
                    }
                    CozyComputerUI.SetMultiplayerNotice(reasonText);
                    return;
                }
                if (kind == Style)
                {
                    // Both the room index and the item index are range-checked against this
                    // guest's tables, so a mismatched catalog is ignored instead of throwing.
                    int itemIndex = (int)key;
                    if (a < 0 || a >= CozyRoomThemes.RoomIds.Length || itemIndex < 0 || itemIndex >= CozyCatalog.AllItems.Count)
                    {
                        return;
                    }
                    ShopItem item = CozyCatalog.AllItems[itemIndex];
                    if (item == null)
                    {
                        return;
                    }
                    // Door style items are handled by CzGuestDoor, and the wall or floor path
                    // below is skipped when it accepts the item.
                    if (CozyRoomRuntime.CzState.CzGuestDoor(item))
                    {
                        return;
                    }
                    string role = b == 0 ? "wall" : "floor";
                    string unlockKey = CozyComputerManager.GetStyleUnlockKey(CozyRoomThemes.RoomIds[a], role, item.id);
                    CozyComputerManager.ApplyGuestUnlock(unlockKey);
                    CozyComputerManager.ApplyGuestRoomChoice(CozyRoomThemes.RoomIds[a], role, item.id);
                    return;
                }
                if (kind == PortalIn || kind == PortalOut)
                {
                    // Our own transitions are already applied locally and are not snapped again.
                    if (key == net.LocalClientId)
                    {
                        return;
                    }
                    int priorState;
                    // Each remote player is snapped only when their last known kind changes.
                    // Periodic snapshots that resend the same transition do not move the player
                    // again.
                    if (clientPortalStateMulti.TryGetValue(key, out priorState) && priorState == kind)
                    {
                        return;
                    }
                    PlayerControllerB player;
                    if (!TryResolveConnectedPlayer(key, out player))
                    {
                        return;
                    }
                    // The hideout must exist before a remote player can be placed at the foyer
                    // point.
                    if (kind == PortalIn)
                    {
                        CozyRoomManager.EnsureHideoutSpawned();
                    }
                    SnapRemotePlayer(player, point);
                    clientPortalStateMulti[key] = kind;
                    CozyRoomPlugin.Log?.LogInfo("[CozyMulti130] Remote portal transition ONCE player=" + key + " kind=" + kind);
                }
            }
            catch (Exception ex)
            {
                CozyRoomPlugin.Log?.LogWarning("[CozyMulti123] State ignored: " + ex.Message);
            }
        }

        /// <summary>
        /// Host only: the last accepted portal point, its accept time and its kind per guest
        /// client. NearAuthorized and SendSnapshot trust them for 9 s.
        /// </summary>
        private static readonly Dictionary<ulong, Vector3> verifiedPortalPositions = new Dictionary<ulong, Vector3>();
        private static readonly Dictionary<ulong, float> verifiedPortalTimes = new Dictionary<ulong, float>();
        private static readonly Dictionary<ulong, int> verifiedPortalKinds = new Dictionary<ulong, int>();
        /// <summary>
        /// Host only: the last allowed time per packed (sender, kind, key) code used by TooSoon.
        /// </summary>
        private static readonly Dictionary<ulong, float> lastActionTime = new Dictionary<ulong, float>();
        /// <summary>
        /// Host only: clients already logged for handshake or resolution, so each message appears
        /// once per session.
        /// </summary>
        private static readonly HashSet<ulong> greetedClients = new HashSet<ulong>();
        private static readonly HashSet<ulong> resolvedClientsLogged = new HashSet<ulong>();
        /// <summary>
        /// Host only: failed resolution attempts per sender, used to throttle the warning.
        /// </summary>
        private static readonly Dictionary<ulong, int> missingClientWarnings = new Dictionary<ulong, int>();
        /// <summary>
        /// Host only: the unscaled time until which each guest's shop session is treated as open.
        /// </summary>
        private static readonly Dictionary<ulong, float> guestShopUntil = new Dictionary<ulong, float>();
        /// <summary>
        /// Guest only: the last portal kind applied per remote client id, cleared on round change.
        /// </summary>
        private static readonly Dictionary<ulong, int> clientPortalStateMulti = new Dictionary<ulong, int>();
        /// <summary>
        /// Guest only: the host's storage list as N number to display name, kept sorted so listings
        /// appear in N order.
        /// </summary>
        private static readonly SortedDictionary<int, string> guestStoredProducts = new SortedDictionary<int, string>();
        /// <summary>
        /// A furniture pose received from the host, with the unscaled time after which it stops
        /// being retried.
        /// </summary>
        private struct FurniturePoseData
        {
            internal Vector3 world;
            internal Quaternion rotation;
            internal float expires;
        }

        /// <summary>
        /// Guest only: poses waiting for their objects to spawn, and the ids already corrected this
        /// round.
        /// </summary>
        private static readonly Dictionary<ulong, FurniturePoseData> pendingFurniturePose = new Dictionary<ulong, FurniturePoseData>();
        private static readonly HashSet<ulong> appliedFurniturePose = new HashSet<ulong>();
        /// <summary>
        /// Host only: the last time native furniture poses were sent to each peer, limiting that
        /// part of the snapshot to once per 12 s.
        /// </summary>
        private static readonly Dictionary<ulong, float> lastFurnitureSnapshot = new Dictionary<ulong, float>();
        /// <summary>
        /// The frame Tick last ran, so extra calls in the same frame return at once.
        /// </summary>
        private static int tickFrame = -1;
        /// <summary>
        /// Host to one guest. It sends guest-furniture state, native furniture poses (at most every
        /// 12 s per peer), and other guests' recent portal transitions. The host's own position is
        /// included when it is in the hideout. It then sends every keyed door, French door, switch
        /// and scene drawer, each room's wall and floor choice, and finally the door-style
        /// snapshot. Nothing is sent while no room is active.
        /// </summary>
        private static void SendSnapshot(NetworkManager net, ulong peer)
        {
            if (CozyRoomPlugin.ActiveRoomInstance == null)
            {
                return;
            }

            CozyGuestFurniture.Send(net, peer);

            float lastFurnitureFxt;
            if (!lastFurnitureSnapshot.TryGetValue(peer, out lastFurnitureFxt) || Time.unscaledTime - lastFurnitureFxt >= 12f)
            {
                lastFurnitureSnapshot[peer] = Time.unscaledTime;
                CozyNativeFurnitureBridge.NativeMallDelivery.SendActiveFurniturePoses(peer);
            }

            // A guest is never sent its own portal record, and records older than 9 s are skipped.
            foreach (KeyValuePair<ulong, Vector3> item in verifiedPortalPositions)
            {
                if (item.Key == peer)
                {
                    continue;
                }
                float expires;
                int kind;
                if (verifiedPortalTimes.TryGetValue(item.Key, out expires) && Time.unscaledTime - expires <= 9f &&
                    verifiedPortalKinds.TryGetValue(item.Key, out kind))
                {
                    SendState(net, peer, kind, item.Key, 0, 0, item.Value);
                }
            }
            PlayerControllerB hostPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (hostPlayer != null && TeleportPatches.IsInHideout)
            {
                SendState(net, peer, PortalIn, net.LocalClientId, 0, 0, hostPlayer.transform.position);
            }

            foreach (CozyDoor door in CozyRoomPlugin.ActiveRoomInstance.GetComponentsInChildren<CozyDoor>(true))
            {
                ulong key = StableKey(door.transform);
                if (key != 0UL)
                {
                    SendState(net, peer, Door, key, door.isOpen ? 1 : 0, 0, Vector3.zero);
                }
            }
            foreach (CozyFrenchDoor frenchDoor in CozyRoomPlugin.ActiveRoomInstance.GetComponentsInChildren<CozyFrenchDoor>(true))
            {
                ulong key = StableKey(frenchDoor.transform);
                if (key != 0UL)
                {
                    SendState(net, peer, FrenchDoor, key, frenchDoor.isOpen ? 1 : 0, 0, Vector3.zero);
                }
            }
            foreach (CozyLightSwitch light in CozyRoomPlugin.ActiveRoomInstance.GetComponentsInChildren<CozyLightSwitch>(true))
            {
                ulong key = StableKey(light.transform);
                if (key != 0UL)
                {
                    SendState(net, peer, Switch, key, light.isOn ? 1 : 0, 0, Vector3.zero);
                }
            }
            foreach (CozyInteractiveDrawer drawer in CozyRoomPlugin.ActiveRoomInstance.GetComponentsInChildren<CozyInteractiveDrawer>(true))
            {
                // Table drawers are skipped here and left to their own networking.
                if (drawer == null || drawer.networkedTableDrawer)
                {
                    continue;
                }
                ulong key = StableKey(drawer.transform);
                if (key != 0UL)
                {
                    SendState(net, peer, SceneDrawer, key, drawer.isOpen ? 1 : 0, 0, Vector3.zero);
                }
            }
            for (int roomIndex = 0; roomIndex < CozyRoomThemes.RoomIds.Length; ++roomIndex)
            {
                string roomId = CozyRoomThemes.RoomIds[roomIndex];
                foreach (string role in new string[] { "wall", "floor" })
                {
                    string chosen = CozyComputerManager.GetRoomChoice(roomId, role);
                    if (string.IsNullOrEmpty(chosen))
                    {
                        continue;
                    }
                    // Choices whose id is missing from the catalog are skipped, because the Style
                    // packet can only carry a catalog index.
                    int itemIndex = CozyCatalog.AllItems.FindIndex(x => x != null && x.id == chosen);
                    if (itemIndex >= 0)
                    {
                        SendState(net, peer, Style, (ulong)itemIndex, roomIndex, role == "wall" ? 0 : 1, Vector3.zero);
                    }
                }
            }
            CozyRoomRuntime.CzState.CzDoorSnapshot(net, peer);
        }
    }
}
