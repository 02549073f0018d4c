/*
 * Runs the plugin's per-frame work and hooks the game's save calls. Update fires a pending
 * checkpoint once its due time passes, then ticks computer spawning and the two multiplayer
 * systems every frame. OnApplicationQuit runs a still-pending checkpoint at once and flushes
 * furniture state. Two Harmony postfixes on the game's save methods flush computer furniture, mall
 * delivery and special furniture while czVanillaSaveOpen is raised, lowering it afterwards.
 * LoadAssets loads a bundle beside the plugin DLL, or logs a warning when there is none.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CozyRoom
{
    /// <summary>
    /// The version passed to BepInPlugin (MyPluginInfo.PLUGIN_VERSION, "2.4.219") differs from
    /// PLUGIN_VERSION; BepInEx reports the attribute value, so keep the two in step when bumping
    /// either.
    /// </summary>
    public partial class CozyRoomPlugin
    {
        public const string PLUGIN_GUID = "com.velnetro.cozyroom";
        public const string PLUGIN_NAME = "CozyRoom";
        public const string PLUGIN_VERSION = "2.4.140";

        public static readonly Vector3 HideoutSpawnPosition = new Vector3(2000f, 100f, 2000f);

        public static CozyRoomPlugin Instance;
        public static ManualLogSource Log;
        public static AssetBundle CozyBundle;
        public static GameObject CozyRoomPrefab;
        public static GameObject ActiveRoomInstance;
        
        private readonly Harmony harmony = new Harmony(PLUGIN_GUID);

        private void Update()
        {
            // A due time of 0 means no checkpoint is pending. The unscaled clock keeps timeScale
            // changes from delaying it: a due time of 12.5 fires on the first frame where
            // Time.unscaledTime reaches 12.5.
            if (CozyRoomRuntime.CzState.czCheckpointDue > 0f && Time.unscaledTime >= CozyRoomRuntime.CzState.czCheckpointDue)
            {
                // Clearing before the call makes it fire once per scheduling. Any new due time set
                // during CzCheckpointNow survives, where clearing afterwards would erase it.
                CozyRoomRuntime.CzState.czCheckpointDue = 0f;
                CozyRoomRuntime.CzState.CzCheckpointNow();
            }
            CozyComputerManager.UpdateComputerSpawn();
            CozyMultiplayer.Tick();
            CozyMusicMultiplayer.Tick();
        }

        private void OnApplicationQuit()
        {
            // On quit the due time is not waited for; any pending checkpoint is written now.
            if (CozyRoomRuntime.CzState.czCheckpointDue > 0f)
            {
                CozyRoomRuntime.CzState.czCheckpointDue = 0f;
                CozyRoomRuntime.CzState.CzCheckpointNow();
            }
            CozyComputerManager.FlushFurnitureState();
        }

        private void LoadAssets()
        {
            // Asset loader errors are logged and do not stop the bundle load below.
            try { MisideAssetLoader.Initialize(); }
            catch (Exception e) { Log.LogError($"[CozyRoom] MisideAssetLoader error: {e}"); }

            // Info.Location is the plugin DLL's path, so the bundle is looked for in the same
            // folder.
            var baseDir = Path.GetDirectoryName(Info.Location);
            var bundlePath = Path.Combine(baseDir, "cozyroom.bundle");
            if (File.Exists(bundlePath))
            {
                try
                {
                    CozyBundle = AssetBundle.LoadFromFile(bundlePath);
                    // When the asset is missing from a loaded bundle, CozyRoomPrefab is left null.
                    CozyRoomPrefab = CozyBundle.LoadAsset<GameObject>("CozyRoomStructure");
                }
                catch (Exception e)
                {
                    Log.LogError($"Failed to load AssetBundle: {e}");
                }
            }
            else
            {
                Log.LogWarning("AssetBundle not found on disk. Dynamic runtime procedural builder will construct CozyRoom.");
            }
        }

        // Furniture state is flushed at the vanilla save checkpoints.
        [HarmonyPatch(typeof(GameNetworkManager), "SaveGameValues")]
        static class VanillaFurnitureSaveCheckpoint
        {
            [HarmonyPostfix]
            static void AfterVanillaSaveGameValues()
            {
                // The flag stays raised only across these three flushes, in this order.
                CozyRoomRuntime.CzState.czVanillaSaveOpen = true;
                CozyComputerManager.FlushFurnitureState();
                CozyNativeFurnitureBridge.NativeMallDelivery.Flush();
                CozyNativeFurnitureBridge.NativeSpecialFurniture.Flush();
                CozyRoomRuntime.CzState.czVanillaSaveOpen = false;
            }
        }

        [HarmonyPatch(typeof(GameNetworkManager), "SaveGame")]
        static class VanillaFullSaveCheckpoint
        {
            [HarmonyPostfix]
            static void AfterVanillaSave()
            {
                // A full save repeats the same flag-wrapped flush sequence as the SaveGameValues
                // postfix.
                CozyRoomRuntime.CzState.czVanillaSaveOpen = true;
                CozyComputerManager.FlushFurnitureState();
                CozyNativeFurnitureBridge.NativeMallDelivery.Flush();
                CozyNativeFurnitureBridge.NativeSpecialFurniture.Flush();
                CozyRoomRuntime.CzState.czVanillaSaveOpen = false;
            }
        }

    }
}
