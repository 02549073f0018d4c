using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;
using GameNetcodeStuff;
using Object = UnityEngine.Object;

namespace CozyRoom
{
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    [BepInDependency("modauthor.mod.lethalcompany.teleport", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class CozyRoomPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Decides whether this process may build the room. No NetworkManager gives false. A
        /// manager that is not listening, as in single-player or before a session starts, gives
        /// true. A listening manager defers to IsServer. Any exception gives false.
        /// </summary>
        public static bool IsAuthoritativeRoomBuilder()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null)
                {
                    return false;
                }
                if (!nm.IsListening)
                {
                    return true;
                }
                return nm.IsServer;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only for a connected client that is not the host. A missing manager, a stopped
        /// session or an exception all give false.
        /// </summary>
        public static bool IsNetworkClientWaitingForHostRoom()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                return nm != null && nm.IsListening && !nm.IsServer;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the Input System has no keyboard, so callers must null-check the
        /// result.
        /// </summary>
        public static Keyboard KeyboardCurrent()
        {
            return Keyboard.current;
        }

        public static Mouse MouseCurrent()
        {
            return Mouse.current;
        }

        /// <summary>
        /// A missing mouse counts as no movement rather than throwing.
        /// </summary>
        public static bool IsMouseDeltaNonZero()
        {
            Mouse m = Mouse.current;
            return m != null && m.delta.ReadValue() != Vector2.zero;
        }

        public void Awake()
        {
            // Only the first plugin instance claims the singleton; a second Awake still replaces
            // Log.
            if (Instance == null)
            {
                Instance = this;
            }
            Log = base.Logger;

            // Echo Hideout Shortcode Config
            HideoutShortcode = base.Config.Bind("Cozy Hideout", "Shortcode", "COZY");
            CozyMasterSetting = base.Config.Bind(
                "Cozy Apartment",
                "CozyMasterSetting",
                false,
                "One master switch: true = all local weather/daylight/space fixes; false = all normal.");

            // Initialize new features
            CozyComputerManager.Initialize(Config);
            CozyMusicPlayer.Configure(Config);
            CozySunlitWindows.ConfigureKitchenSunTest(Config);
            // Copies the master switch into the separate weather, bounds and window toggles at
            // startup, before the scene monitor can trigger a room build that reads them. It runs
            // after the window config above, so the master switch decides the window toggles.
            ApplyMasterSettingToLegacyToggles();

            gameObject.AddComponent<CozyKoreanHudFont>();
            gameObject.AddComponent<CozyHudTip>();
            gameObject.AddComponent<CozyInteriorIsolation>();
            gameObject.AddComponent<CozyRoomRenderBudget>();
            gameObject.AddComponent<CozyRadarGuard>();

            // Load AssetBundle dynamically from disk
            LoadAssets();

            // Echo Hideout Terminal & Room Builder Patches
            try
            {
                // A failed PatchAll is logged instead of thrown so the assets and components set
                // up above stay loaded.
                harmony.PatchAll(Assembly.GetExecutingAssembly());
            }
            catch (Exception e)
            {
                Log.LogError($"[CozyRoom] Harmony PatchAll error: {e}");
            }
            // Runs after PatchAll so it works on the Harmony instance that already holds this
            // assembly's patches.
            CzHarmonyRecovery.Ensure(harmony);

            // Scene Monitor to spawn hideout room
            GameObject monitor = new GameObject("CozyRoomSceneMonitor");
            // The monitor and every component added below survive scene loads, so they are created
            // once per game process.
            Object.DontDestroyOnLoad(monitor);
            monitor.AddComponent<CozyRoomSceneMonitor>();
            monitor.AddComponent<CozyRoomManager>();
            Log.LogInfo("🌸 [CozyRoom] Affordable Purchasable Cozy Room, Bottle-Bin Trash, and Terminal aliases loaded.");
            Log.LogInfo("🌸 [CozyRoom] Owner authority with strict client anchoring integrated.");
        }

        public static void ApplyMasterSettingToLegacyToggles()
        {
            CozyAtmosphere.LocalWeatherEffectDisabled = CozyMasterSwitch.WeatherEffectsDisabled;
            // Turning the weather effects off also clears renderers that already exist, not just
            // future ones.
            if (CozyMasterSwitch.WeatherEffectsDisabled)
                CozyAtmosphere.ClearLocalRenderers();

            CozyNativeBuildBounds.RestoreEnabled = CozyMasterSwitch.SpaceBoundsEnabled;
            CozySunlitWindows.KitchenSunTestEnabled = CozyMasterSwitch.DaylightWindowsEnabled;
            CozySunlitWindows.OtherWindowOpeningsEnabled = CozyMasterSwitch.DaylightWindowsEnabled;
        }

        public static GameObject? RoomInstance;
        public static ConfigEntry<string> HideoutShortcode;

        /// <summary>
        /// Searches by type first. If that fails, it falls back to a GameObject named
        /// "TerminalScript". Returns null when neither exists.
        /// </summary>
        public static Terminal? FindTerminal()
        {
            Terminal t = Object.FindObjectOfType<Terminal>();
            if (t != null) return t;
            GameObject go = GameObject.Find("TerminalScript");
            if (go != null) return go.GetComponent<Terminal>();
            return null;
        }

        public static void EnsureHideoutSpawned()
        {
            CozyRoomManager.EnsureHideoutSpawned();
        }

        public static Vector3 GetHideoutFoyerWorldPos()
        {
            return CozyRoomManager.GetHideoutFoyerWorldPos();
        }

        public static ConfigEntry<bool> CozyMasterSetting;
    }

    /// <summary>
    /// The plug-in's identity, as the BepInPlugin attribute and the Harmony id use it. The version
    /// is the one the plug-in reports to the loader.
    /// </summary>
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = CozyRoomPlugin.PLUGIN_GUID;
        public const string PLUGIN_NAME = CozyRoomPlugin.PLUGIN_NAME;
        public const string PLUGIN_VERSION = "2.4.219";
    }

    /// <summary>
    /// PatchAll stops at the first patch class that throws, so the classes after it are never
    /// applied. This checks every patch class of the assembly against the patches the Harmony
    /// instance owns and applies again, one by one, each class that has none.
    /// </summary>
    internal static class CzHarmonyRecovery
    {
        internal static void Ensure(Harmony h)
        {
            if (h == null) return;
            // Patch classes that already own at least one patch of this Harmony id.
            var applied = new HashSet<Type>();
            foreach (MethodBase target in h.GetPatchedMethods())
            {
                Patches info = Harmony.GetPatchInfo(target);
                if (info == null) continue;
                foreach (var list in new[] { info.Prefixes, info.Postfixes, info.Transpilers, info.Finalizers })
                    foreach (Patch p in list)
                        if (p.owner == h.Id && p.PatchMethod != null) applied.Add(p.PatchMethod.DeclaringType);
            }
            int total = 0, recovered = 0, failed = 0;
            foreach (Type t in AccessTools.GetTypesFromAssembly(typeof(CozyRoomPlugin).Assembly))
            {
                // Only classes carrying a class-level Harmony attribute are patch classes, the
                // same set PatchAll walks.
                if (HarmonyMethodExtensions.GetFromType(t).Count == 0) continue;
                total++;
                if (applied.Contains(t)) continue;
                try
                {
                    var done = h.CreateClassProcessor(t).Patch();
                    // An empty result means Prepare declined the class; that is not a failure.
                    if (done != null && done.Count > 0)
                    {
                        recovered++;
                        CozyRoomPlugin.Log?.LogWarning("[CozyRoom] Harmony patch class re-applied: " + t.FullName);
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    CozyRoomPlugin.Log?.LogError("[CozyRoom] Harmony patch class " + t.FullName + " failed: " + ex.Message);
                }
            }
            CozyRoomPlugin.Log?.LogInfo("[CozyRoom] Harmony patch classes: " + total + " total, " + recovered + " re-applied, " + failed + " failed.");
        }
    }

    /// <summary>
    /// Builds the hideout once a round is up: the ship (StartOfRound's elevator) and the local
    /// player must exist, the same readiness the on-demand callers of EnsureHideoutSpawned check.
    /// </summary>
    internal sealed class CozyRoomSceneMonitor : MonoBehaviour
    {
        float nextCheck;

        void Update()
        {
            // Checked at most once a second; with a live room there is nothing to do.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f;
            if (CozyRoomPlugin.ActiveRoomInstance != null) return;
            if (StartOfRound.Instance == null || StartOfRound.Instance.elevatorTransform == null) return;
            if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController == null) return;
            try
            {
                CozyRoomManager.EnsureHideoutSpawned();
            }
            catch (Exception ex)
            {
                // A failed build is retried after 10 s rather than every second.
                nextCheck = Time.unscaledTime + 10f;
                CozyRoomPlugin.Log?.LogError("[CozyRoom] Hideout spawn failed: " + ex);
            }
        }
    }

    /// <summary>
    /// This client's weather-effect switch, set from the master switch at startup.
    /// </summary>
    internal static class CozyAtmosphere
    {
        public static bool LocalWeatherEffectDisabled { get; set; }

        /// <summary>
        /// Hides the weather particle renderers that already exist in the scene, found by the
        /// same weather-name rule as the interior isolation.
        /// </summary>
        public static void ClearLocalRenderers()
        {
            foreach (ParticleSystemRenderer renderer in Object.FindObjectsOfType<ParticleSystemRenderer>())
            {
                if (renderer == null) continue;
                string parent = renderer.transform.parent != null ? renderer.transform.parent.name : "";
                if (CozyInteriorIsolation.HasWeatherName(renderer.gameObject.name) || CozyInteriorIsolation.HasWeatherName(parent))
                    renderer.enabled = false;
            }
        }
    }

    /// <summary>
    /// The separate toggles the master switch drives: true turns all local weather, daylight and
    /// space fixes on, false leaves all of them off. Before the entry is bound every toggle is
    /// off.
    /// </summary>
    internal static class CozyMasterSwitch
    {
        static bool On => CozyRoomPlugin.CozyMasterSetting != null && CozyRoomPlugin.CozyMasterSetting.Value;
        public static bool WeatherEffectsDisabled => On;
        public static bool SpaceBoundsEnabled => On;
        public static bool DaylightWindowsEnabled => On;
    }
}
