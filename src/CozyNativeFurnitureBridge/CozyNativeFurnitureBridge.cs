/*
 * Once per rendered frame, a Harmony postfix on StartOfRound.LateUpdate drives the mod's per-frame
 * ticks in a fixed order. A cleanup hides starter movable objects under a room when the company
 * counts as new. Install must run first to resolve the movable type by reflection. Cleanup Tick
 * acts at most once per room, and its memory resets when the StartOfRound instance changes or
 * MarkFiredReset is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using CozyRoom;

namespace CozyNativeFurnitureBridge
{
    [HarmonyPatch(typeof(StartOfRound), "LateUpdate")]
    internal static class NativeBridgeGameFrame
    {
        private static bool logged;

        [HarmonyPostfix]
        private static void AfterRoundLateUpdate()
        {
            // If the postfix is invoked again within the same frame, it returns early so the ticks
            // do not run twice. lastFrame starts at -1, so the first call always passes.
            if (lastFrame == Time.frameCount) return; lastFrame = Time.frameCount;
            if (!logged) { logged = true; PluginBridgeLog(); }
            NativeMallDelivery.Tick();
            NativeSpecialFurniture.Tick();
            NativeBathWater.PollLocalInteraction();
            CozyMultiplayer.Tick();
            CozyGuestInteraction.LateTick();
            CozyTableDrawerSync.Tick();
            CozyShelfStorageSync.Tick();
        }

        private static void PluginBridgeLog()
        {
            if (CozyRoomPlugin.Log == null) return;
        }

        private static int lastFrame = -1;
    }

    internal static class NativeFreshRoomCleanup
    {
        private static ManualLogSource log;
        private static HashSet<int> cleanedRooms = new HashSet<int>();
        private static Type moverType;
        private static StartOfRound lastRound;
        private static bool fired;

        internal static void Install(ManualLogSource logger)
        {
            log = logger;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The first loaded assembly that defines the type wins. If no assembly defines it,
                // moverType stays null and every cleanup Tick returns immediately.
                moverType = asm.GetType("CozyRoom.MovableCozyObject", false);
                if (moverType != null) break;
            }
            if (moverType == null)
            {
                log.LogWarning("[FreshRoom0323] Original movable type unavailable; leave starter furniture unchanged.");
                return;
            }
            _ = log;
        }

        internal static void MarkFiredReset()
        {
            // The next Tick will treat the company as new, and clearing cleanedRooms lets rooms
            // that were already processed be cleaned again.
            fired = true;
            cleanedRooms.Clear();
        }

        internal static void Tick(GameObject room, bool sessionOnlyLedger, string slot)
        {
            if (room == null || moverType == null || StartOfRound.Instance == null) return;
            // A new StartOfRound instance discards the previous round's cleaned rooms and any
            // pending fired flag.
            if (lastRound != StartOfRound.Instance)
            {
                lastRound = StartOfRound.Instance;
                cleanedRooms.Clear();
                fired = false;
            }
            NetworkManager nm = NetworkManager.Singleton;
            // Only a listening server does the hiding; clients and an idle manager skip it.
            if (nm == null || !nm.IsServer || !nm.IsListening) return;
            int id = room.GetInstanceID();
            if (cleanedRooms.Contains(id)) return;

            bool newMarkedCompany = fired || CozyComputerManager.IsFreshCompanyForCleanup;
            // Without a new-company mark, cleanup runs only for a session-only ledger whose
            // non-empty slot file is missing under persistentDataPath. For example,
            // sessionOnlyLedger true with a slot whose file does not exist goes on to clean up.
            if (!newMarkedCompany && (!sessionOnlyLedger || string.IsNullOrEmpty(slot) ||
                File.Exists(Path.Combine(Application.persistentDataPath, slot))))
                return;
            // The room is recorded before scanning, so a failure in the loop still prevents
            // repeated attempts.
            cleanedRooms.Add(id);

            int hidden = 0, protectedOut = 0;
            try
            {
                UnityEngine.Object[] all = UnityEngine.Object.FindObjectsOfType(moverType);
                for (int i = 0; i < all.Length; i++)
                {
                    Component c = all[i] as Component;
                    if (c == null || c.gameObject == null) continue;
                    GameObject go = c.gameObject;
                    if (go == room || !go.transform.IsChildOf(room.transform)) continue;
                    string n = go.name.ToLowerInvariant();
                    bool house =
                        n.Contains("door") || n.Contains("portal") || n.Contains("entrance") ||
                        n.Contains("laptop") || n.Contains("computer_purchased") ||
                        n.Contains("shopping") || n.Contains("cozycomputer") || n.Contains("teleport") ||
                        n.Contains("foyer") || n.Contains("trigger") || n.Contains("wall") || n.Contains("floor") || n.Contains("stair");
                    bool nativeHier = false;
                    // The walk goes from the object up to the room. It protects the object if it
                    // or any ancestor has a NetworkObject or an AutoParentToShip, or has a
                    // CozyNative name prefix.
                    for (Transform t = go.transform; t != null && t != room.transform; t = t.parent)
                    {
                        if (t.GetComponent<NetworkObject>() != null || t.GetComponent<AutoParentToShip>() != null || t.name.StartsWith("CozyNative", StringComparison.OrdinalIgnoreCase))
                        { nativeHier = true; break; }
                    }
                    if (house || nativeHier || go.name.StartsWith("CozyNative", StringComparison.OrdinalIgnoreCase)) { protectedOut++; continue; }
                    // Objects are deactivated, not destroyed.
                    go.SetActive(false);
                    hidden++;
                    // Only the first 12 hidden objects are logged by name.
                    if (hidden <= 12 && log != null) log.LogInfo("[FreshRoom0323] Cleared starter movable: " + go.name);
                }
            }
            catch (Exception e) { if (log != null) log.LogError("[FreshRoom0323] Cleanup error (no saves deleted): " + e); }
            // The summary is logged even after an error or when nothing was found.
            if (log != null) log.LogWarning("[FreshRoom0323] NEW COMPANY layout check: hiddenStarter=" + hidden + " protected=" + protectedOut + " room=" + room.name + ". Purchased native furniture is handled separately by save GUID.");
        }
    }
}
