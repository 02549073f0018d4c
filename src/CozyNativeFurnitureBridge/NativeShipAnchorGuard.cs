/*
 * Harmony prefixes on AutoParentToShip's LateUpdate and MoveToOffset decide, by GameObject name,
 * whether the original ship-following offset update runs for each object. Install must run first:
 * it stores the logger and patches both methods with the same prefix. If either method is missing,
 * or patching throws, the error is logged and the game keeps running. The prefix skips the update
 * for null instances, for matching names while the network or ship elevator isn't ready, and for
 * matching objects without a spawned NetworkObject. Names that match none of the patterns always
 * pass through to vanilla.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Unity.Netcode;

namespace CozyNativeFurnitureBridge
{
    internal static class NativeShipAnchorGuard
    {
        private static ManualLogSource log;
        /// <summary>
        /// Each of these two flags makes its info message below print only once while the class is
        /// loaded.
        /// </summary>
        private static bool reportedTemplate;
        private static bool reportedLive;

        internal static void Install(ManualLogSource logger)
        {
            log = logger;
            try
            {
                // AccessTools finds methods of any visibility. A missing one throws into the catch
                // below before either patch is applied.
                MethodInfo original = AccessTools.Method(typeof(AutoParentToShip), "LateUpdate");
                MethodInfo target = AccessTools.Method(typeof(AutoParentToShip), "MoveToOffset");
                if (original == null || target == null)
                {
                    throw new MissingMethodException("AutoParentToShip.LateUpdate/MoveToOffset");
                }

                Harmony harmony = new Harmony("com.velnetro.cozyroom.nativebridge.shipanchor.0316");
                // The same prefix gates both methods, so a direct MoveToOffset call is held back
                // just like the per-frame LateUpdate.
                harmony.Patch(
                    original,
                    prefix: new HarmonyMethod(typeof(NativeShipAnchorGuard), nameof(AllowActiveFurnitureMotion)));
                harmony.Patch(
                    target,
                    prefix: new HarmonyMethod(typeof(NativeShipAnchorGuard), nameof(AllowActiveFurnitureMotion)));

                log.LogWarning("[ShipAnchor0316] Spawned CozyNative instances use VANILLA offset updates. Only inert prefab templates/unready ship anchors are skipped.");
            }
            catch (Exception ex)
            {
                log.LogError("[ShipAnchor0316] Hook failed: " + ex);
            }
        }

        /// <summary>
        /// As a Harmony prefix, returning false skips the patched method and returning true lets it
        /// run.
        /// </summary>
        private static bool AllowActiveFurnitureMotion(AutoParentToShip __instance)
        {
            if (__instance == null || __instance.gameObject == null)
            {
                return false;
            }

            string n = __instance.gameObject.name;
            // This covers every name pattern handled below. Other objects never reach the
            // readiness gate.
            bool furnitureTransport = n == "CozyShoppingComputer_Purchased" ||
                n == "CozyRoom_ShipCuteDoor" ||
                n.StartsWith("CozyNative_", StringComparison.Ordinal) ||
                n.StartsWith("CozyNativeTest_v1_", StringComparison.Ordinal) ||
                n.StartsWith("CozyNativeSpecial_v2488_", StringComparison.Ordinal);

            // Any one missing or inactive piece of networking or ship state blocks motion for
            // every matched name.
            if (furnitureTransport &&
                (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening ||
                StartOfRound.Instance == null || !StartOfRound.Instance.isActiveAndEnabled ||
                StartOfRound.Instance.elevatorTransform == null ||
                !StartOfRound.Instance.elevatorTransform.gameObject.activeInHierarchy))
            {
                return false;
            }

            bool nativeSpecial = n.StartsWith("CozyNativeSpecial_v2488_", StringComparison.Ordinal);
            if (nativeSpecial)
            {
                NetworkObject nativeSpecialObject = __instance.GetComponent<NetworkObject>();
                // Only a spawned network instance may move. An unspawned copy is skipped.
                if (nativeSpecialObject == null || !nativeSpecialObject.IsSpawned)
                {
                    return false;
                }
                return true;
            }

            if (n == "CozyShoppingComputer_Purchased" || n == "CozyRoom_ShipCuteDoor")
            {
                NetworkObject furnitureTransportObject = __instance.GetComponent<NetworkObject>();
                // The two exact names also need a spawned NetworkObject and an existing elevator
                // transform.
                if (furnitureTransportObject == null ||
                    !furnitureTransportObject.IsSpawned ||
                    StartOfRound.Instance == null ||
                    StartOfRound.Instance.elevatorTransform == null)
                {
                    return false;
                }
                return true;
            }

            // Objects outside these naming schemes keep vanilla behaviour untouched.
            if (!n.StartsWith("CozyNative_", StringComparison.Ordinal) &&
                !n.StartsWith("CozyNativeTest_v1_", StringComparison.Ordinal))
            {
                return true;
            }

            NetworkObject networkObject = __instance.GetComponent<NetworkObject>();
            StartOfRound start = StartOfRound.Instance;
            // An unspawned object is treated as an inert prefab template and skipped. Only the
            // first such skip is logged.
            if (networkObject == null || !networkObject.IsSpawned || start == null || start.elevatorTransform == null)
            {
                if (!reportedTemplate)
                {
                    reportedTemplate = true;
                    log?.LogInfo("[ShipAnchor0316] Skipped UNREADY prefab/anchor: " + n);
                }
                return false;
            }

            // The first live instance logs its world position and positionOffset before vanilla
            // motion runs.
            if (!reportedLive)
            {
                reportedLive = true;
                log?.LogInfo("[ShipAnchor0316] LIVE VANILLA motion enabled: " + n +
                    " initialWorld=" + __instance.transform.position +
                    " localOffset=" + __instance.positionOffset);
            }
            return true;
        }
    }
}
