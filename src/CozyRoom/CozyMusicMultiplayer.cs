/*
 * Keeps the room's music player in step across a Netcode session, with the server as the only
 * authority. On each Tick it registers both named-message handlers again whenever the
 * NetworkManager or its messaging manager changes. The server then broadcasts a snapshot about
 * every four seconds, and a guest reapplies the last snapshot it received. A snapshot is a run of
 * kind-1 unlock messages followed by one kind-2 playback message, all on the state channel. Guests
 * send action codes to the server, which changes its own player and broadcasts straight away. The
 * static fields hold the tracked connection and the guest's last requested state.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace CozyRoom
{
    // v1.3.5: Music remains host/server authoritative in multiplayer.
    // Normal clients are projections of the server state.
    internal static class CozyMusicMultiplayer
    {
        /// <summary>
        /// Handlers are matched by this exact string, so every peer must use the same names for
        /// messages to be received.
        /// </summary>
        private const string StateChannel = "CozyRoom.Music135.State";
        private const string ActionChannel = "CozyRoom.Music135.Action";
        /// <summary>
        /// These two references record which NetworkManager and messaging manager currently hold
        /// the handlers, so a new session or a recreated messaging manager is noticed by reference
        /// comparison.
        /// </summary>
        private static NetworkManager installed;
        private static object installedMessages;
        /// <summary>
        /// Measured in Time.unscaledTime, so a paused or slowed timescale does not delay snapshots.
        /// </summary>
        private static float nextSnapshot;
        private static string requestedTrack;
        /// <summary>
        /// receivedPlayback stays false until the first kind-2 message arrives, so a guest does not
        /// touch its player before it has heard from the server.
        /// </summary>
        private static bool requestedPlay, receivedPlayback;
        /// <summary>
        /// lastAppliedTrack is the track this guest last started successfully, and lastPlayer is
        /// the player instance it was started on.
        /// </summary>
        private static string lastAppliedTrack;
        private static CozyMusicPlayer lastPlayer;

        internal static bool IsGuest
        {
            // Only true for a connected pure client; a host is also the server, so this is false
            // there.
            get { var n = NetworkManager.Singleton; return n != null && n.IsListening && !n.IsServer; }
        }

        internal static void Tick()
        {
            var net = NetworkManager.Singleton;
            if (net == null || !net.IsListening || net.CustomMessagingManager == null)
            {
                // With no session, all state is cleared so the next session starts from scratch
                // and snapshots go out at once (nextSnapshot 0).
                installed = null; installedMessages = null; receivedPlayback = false;
                requestedTrack = null; lastAppliedTrack = null; lastPlayer = null; nextSnapshot = 0f;
                return;
            }

            // Resetting guest state here stops playback requests from a previous session being
            // applied in a new one.
            if (!ReferenceEquals(net, installed) || installedMessages != net.CustomMessagingManager)
            {
                installed = net;
                installedMessages = net.CustomMessagingManager;
                receivedPlayback = false;
                requestedTrack = null;
                lastAppliedTrack = null;
                lastPlayer = null;
                nextSnapshot = 0f;
                try
                {
                    // Normal clients can retry the join, so never accumulate duplicate handlers.
                    net.CustomMessagingManager.UnregisterNamedMessageHandler(StateChannel);
                    net.CustomMessagingManager.UnregisterNamedMessageHandler(ActionChannel);
                    net.CustomMessagingManager.RegisterNamedMessageHandler(StateChannel, OnState);
                    net.CustomMessagingManager.RegisterNamedMessageHandler(ActionChannel, OnAction);
                }
                catch (Exception e) { CozyRoomPlugin.Log?.LogWarning("[CozyMusic135] Register failed: " + e); }
            }

            if (net.IsServer)
            {
                // Example: a broadcast at unscaledTime 10.0 sets nextSnapshot to 14.07, and every
                // Tick before that returns here.
                if (Time.unscaledTime < nextSnapshot) return;
                nextSnapshot = Time.unscaledTime + 4.07f;
                BroadcastState(net);
            }
            else if (receivedPlayback) ApplyGuestPlayback();
        }

        /// <summary>
        /// Packs kind, catalogIndex and power as three ints (12 bytes, within the 32-byte buffer).
        /// It always sends on the state channel, and ReliableSequenced keeps the messages to each
        /// peer in order.
        /// </summary>
        private static void Send(NetworkManager net, ulong peer, int kind, int catalogIndex, int power)
        {
            if (net == null || net.CustomMessagingManager == null) return;
            using var writer = new FastBufferWriter(32, Allocator.Temp);
            writer.WriteValueSafe(kind);
            writer.WriteValueSafe(catalogIndex);
            writer.WriteValueSafe(power);
            net.CustomMessagingManager.SendNamedMessage(StateChannel, peer, writer, NetworkDelivery.ReliableSequenced);
        }

        private static void BroadcastState(NetworkManager net)
        {
            if (net == null || !net.IsServer) return;
            // Send the full unlocked catalog, not only the current track.
            foreach (ulong peer in net.ConnectedClientsIds)
            {
                // The host is the source of the state, so it gets no copy.
                if (peer == NetworkManager.ServerClientId) continue;
                foreach (var song in CozyMusicPlayer.TrackNames)
                {
                    if (!CozyComputerManager.HasUnlocked(song.Key)) continue;
                    // The position in CozyCatalog.AllItems is sent instead of the id string;
                    // OnState maps it back, so both sides need the same catalog order.
                    int i = CozyCatalog.AllItems.FindIndex(x => x != null && x.id == song.Key);
                    if (i >= 0) Send(net, peer, 1, i, 0);
                }
                CozyMusicPlayer mp = CozyMusicPlayer.Instance;
                string id = mp == null ? null : mp.CurrentTrackId;
                // Play is reported only when the player is powered and its AudioSource is actually
                // playing.
                bool play = mp != null && mp.isPowerOn && mp.audioSource != null && mp.audioSource.isPlaying;
                // Example: no current track, or an id not in the catalog, gives -1, which the
                // guest reads as no track.
                int ci = string.IsNullOrEmpty(id) ? -1 : CozyCatalog.AllItems.FindIndex(x => x != null && x.id == id);
                Send(net, peer, 2, ci, play ? 1 : 0);
            }
        }

        /// <summary>
        /// Broadcasts at once on the server but leaves the periodic timer alone; it does nothing on
        /// a guest or when not connected.
        /// </summary>
        internal static void NotifyChanged()
        {
            var net = NetworkManager.Singleton;
            if (net != null && net.IsListening && net.IsServer) BroadcastState(net);
        }

        internal static void RequestAction(int action)
        {
            var net = NetworkManager.Singleton;
            // Only pure clients send; the call is dropped on the server or without a session.
            if (net == null || !net.IsListening || net.IsServer || net.CustomMessagingManager == null) return;
            using var writer = new FastBufferWriter(16, Allocator.Temp);
            writer.WriteValueSafe(action);
            net.CustomMessagingManager.SendNamedMessage(ActionChannel, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }

        private static void OnAction(ulong sender, FastBufferReader reader)
        {
            var net = NetworkManager.Singleton;
            // Accepted only on the server, and only from a connected remote player that can be
            // resolved.
            if (net == null || !net.IsServer || sender == NetworkManager.ServerClientId ||
                !CozyMultiplayer.TryResolveConnectedPlayer(sender, out GameNetcodeStuff.PlayerControllerB player)) return;
            reader.ReadValueSafe(out int action);
            CozyMusicPlayer mp = CozyMusicPlayer.Instance;
            if (mp == null || player == null || Vector3.Distance(player.transform.position, mp.transform.position) > 1e9f) return;
            // Action 0 toggles power, 2 only powers on, and 1 skips to the next track.
            if (action == 0)
            {
                if (mp.isPowerOn) mp.StopPlayback(false);
                else mp.ResumePlayback();
            }
            else if (action == 2)
            {
                if (!mp.isPowerOn) mp.ResumePlayback();
            }
            else if (action == 1) mp.NextTrack(false);
            // Runs for every accepted message, so even an unknown code makes guests receive a
            // fresh snapshot.
            NotifyChanged();
        }

        private static void OnState(ulong sender, FastBufferReader reader)
        {
            var net = NetworkManager.Singleton;
            // Only the server's messages are accepted, so one guest cannot push state to another.
            if (net == null || net.IsServer || sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out int kind); reader.ReadValueSafe(out int catalogIndex); reader.ReadValueSafe(out int power);
            if (kind == 1)
            {
                // Bad indices and catalog items that are not music tracks are ignored, so a kind-1
                // message can unlock only a song.
                if (catalogIndex < 0 || catalogIndex >= CozyCatalog.AllItems.Count) return;
                ShopItem item = CozyCatalog.AllItems[catalogIndex];
                if (item == null || !CozyMusicPlayer.TrackNames.ContainsKey(item.id)) return;
                CozyComputerManager.ApplyGuestUnlock(item.id);
                CozyMusicPlayer.UnlockTrack(item.id, item.name);
            }
            else if (kind == 2)
            {
                // An out-of-range index, including -1, or a null catalog entry becomes a null
                // track.
                requestedTrack = catalogIndex >= 0 && catalogIndex < CozyCatalog.AllItems.Count ? CozyCatalog.AllItems[catalogIndex]?.id : null;
                requestedPlay = power == 1; receivedPlayback = true;
                // Applied now rather than on the next Tick, so guests react as soon as the message
                // arrives.
                ApplyGuestPlayback();
            }
        }

        private static void ApplyGuestPlayback()
        {
            CozyMusicPlayer mp = CozyMusicPlayer.Instance;
            if (mp == null) return;
            // A new player instance forgets the applied track, so the song is started again on it.
            if (!ReferenceEquals(mp, lastPlayer)) { lastPlayer = mp; lastAppliedTrack = null; }
            if (!requestedPlay)
            {
                // Stops with networkState true so the local stop is marked as coming from the
                // server's state.
                if (mp.isPowerOn) mp.StopPlayback(networkState: true);
                lastAppliedTrack = null; return;
            }
            // Each broadcast sends its unlock messages before the playback message. If the track
            // is still locked, the request stays pending and the next Tick retries it.
            if (string.IsNullOrEmpty(requestedTrack) || !CozyComputerManager.HasUnlocked(requestedTrack)) return;
            // Resending this durable guest state must not restart the song
            // that is already playing.
            if (lastAppliedTrack == requestedTrack && mp.audioSource != null && mp.audioSource.isPlaying) return;
            // The track is recorded only when PlayPurchasedTrack succeeds, so a failed start is
            // tried again on a later call.
            if (mp.PlayPurchasedTrack(requestedTrack)) lastAppliedTrack = requestedTrack;
        }
    }
}
