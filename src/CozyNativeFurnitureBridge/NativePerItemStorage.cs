/*
 * Adds per-piece furniture storage by patching two game methods with Harmony. A prefix on
 * ShipBuildModeManager.StoreObjectServerRpc runs on the server: it refuses to store an object
 * whose cabinet sides still hold contents, and diverts objects that NativeMallDelivery accepts
 * into its own store. A prefix and postfix on Terminal.ParsePlayerSentence handle typed commands:
 * "storage" appends a stored-furniture listing to the normal response. "n" followed by a number
 * from 1 to 1000 retrieves that slot, on the host directly or by a request to the host from a
 * client. Setup and store-interception failures leave the game's own behavior in place.
 */
using BepInEx.Logging;
using CozyRoom;
using HarmonyLib;
using System;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace CozyNativeFurnitureBridge
{
    internal static class NativePerItemStorage
    {
        private static ManualLogSource log;
        internal static void Install(ManualLogSource logger)
        {
            log = logger;
            try
            {
                Harmony h = new Harmony("com.velnetro.cozyroom.nativebridge.peritemstorage.0322");
                MethodInfo store = AccessTools.Method(typeof(ShipBuildModeManager), "StoreObjectServerRpc");
                if (store != null)
                    h.Patch(store, prefix: new HarmonyMethod(typeof(NativePerItemStorage), nameof(BeforeStore)));
                else log.LogWarning("[Storage0322] StoreObjectServerRpc unavailable; vanilla X will remain untouched.");
                MethodInfo parse = AccessTools.Method(typeof(Terminal), "ParsePlayerSentence");
                if (parse != null)
                    h.Patch(parse, prefix: new HarmonyMethod(typeof(NativePerItemStorage), nameof(BeforeTerminal)) { priority = Priority.First },
                        postfix: new HarmonyMethod(typeof(NativePerItemStorage), nameof(AfterTerminal)) { priority = Priority.Last });
                log.LogWarning("[Storage0322] Individual CozyMall furniture X storage, STORAGE listing and N-number retrieval enabled; vanilla items untouched.");
            }
            catch (Exception ex) { log.LogError("[Storage0322] Setup failed; vanilla storage unchanged: " + ex); }
        }

        /// <summary>
        /// __0 binds the RPC's first parameter by position; returning false skips the original
        /// method.
        /// </summary>
        private static bool BeforeStore(NetworkObjectReference __0)
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Without a network manager or on a client, the original RPC runs untouched.
                if (nm == null || !nm.IsServer) return true;
                NetworkObject no; if (!__0.TryGet(out no) || no == null) return true;
                // Searches inactive children too; a single side with contents blocks the whole
                // object.
                CozyCabinetStorageSide[] sides = no.GetComponentsInChildren<CozyCabinetStorageSide>(true);
                for (int i = 0; i < sides.Length; i++)
                    if (sides[i].HasContents)
                    {
                        CozyHudTip.Show("수납 중인 가구",
                            "안의 아이템을 먼저 꺼낸 다음 X로 보관하세요.",
                            true, false, "LC_Tip1");
                        // Skipping the original leaves the furniture placed, so the contents are
                        // not stored away with it.
                        return false;
                    }
                // True means NativeMallDelivery took the object, so vanilla storage is skipped;
                // false lets the game store it normally.
                if (NativeMallDelivery.StoreNativeInstance(no.gameObject)) return false;
                return true;
            }
            catch (Exception ex)
            { if (log != null) log.LogWarning("[Storage0322] X interception failed; handing to vanilla: " + ex); return true; }
        }

        private static string LastCommand(Terminal terminal) => NativeSpecialFurniture.ReadTerminalCommand(terminal);
        /// <summary>
        /// Builds a fresh node per call; clearPreviousText makes the message replace the screen
        /// contents.
        /// </summary>
        private static TerminalNode Response(string msg)
        {
            TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = "\n" + msg + "\n\n"; node.clearPreviousText = true; return node;
        }

        private static bool BeforeTerminal(Terminal __instance, ref TerminalNode __result)
        {
            string cmd = LastCommand(__instance);
            if (cmd == "storage")
            {
                NetworkManager nm0 = NetworkManager.Singleton;
                // A connected client asks the host for its list, and the original still runs to
                // produce the base node the postfix appends to.
                if (nm0 != null && nm0.IsListening && !nm0.IsServer)
                    CozyMultiplayer.RequestStoredList();
                return true;
            }
            // Parses slot commands: "n12" gives slot 12, while "n", "n0", "n1001" and "nx" fall
            // through to the game's own parsing.
            if (!cmd.StartsWith("n", StringComparison.Ordinal) || cmd.Length < 2) return true;
            int slot; if (!int.TryParse(cmd.Substring(1), out slot) || slot < 1 || slot > 1000) return true;
            NetworkManager nm = NetworkManager.Singleton;
            if (nm != null && nm.IsListening && !nm.IsServer)
            {
                // On a client the reply only reports whether the request was sent; the retrieval
                // itself happens on the host.
                bool requested = CozyMultiplayer.RequestStoredFurniture(slot);
                __result = Response(requested ? "방장에게 코지룸 가구 N" + slot + " 꺼내기를 요청했습니다." : "가구 꺼내기 요청 실패: 멀티 연결을 확인해주세요.");
                return false;
            }
            string message = NativeMallDelivery.RetrieveStored(slot);
            // Null means the slot was not handled here, so the game parses the command as usual.
            if (message == null) return true;
            __result = Response(message);
            return false;
        }

        private static void AfterTerminal(Terminal __instance, ref TerminalNode __result)
        {
            // Only post-processes "storage", and only when some node was produced.
            if (LastCommand(__instance) != "storage" || __result == null) return;
            NetworkManager nmL = NetworkManager.Singleton;
            string listing = nmL != null && nmL.IsListening && !nmL.IsServer
                ? CozyMultiplayer.GuestStorageListing()
                : NativeMallDelivery.StorageListing();
            if (string.IsNullOrEmpty(listing)) return;
            // Appends to a clone so the shared TerminalNode asset is not altered for later
            // commands.
            TerminalNode clone = UnityEngine.Object.Instantiate(__result);
            clone.displayText = (clone.displayText ?? string.Empty) + listing;
            __result = clone;
        }
    }
}
