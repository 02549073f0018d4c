using System;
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
    public class CozyRoomPlugin : BaseUnityPlugin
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
            Log = base.Logger;

            // Echo Hideout Shortcode Config
            HideoutShortcode = base.Config.Bind("Cozy Hideout", "Shortcode", "COZY");
            CozyMasterSetting = base.Config.Bind(
                "Cozy Apartment",
                "CozyMasterSetting",
                false,
                "One master switch: true = all local weather/daylight/space fixes; false = all normal.");
            // Copies the master switch into the separate weather, bounds and window toggles at
            // startup, before the scene monitor can trigger a room build that reads them.
            ApplyMasterSettingToLegacyToggles();

            // Echo Hideout Terminal & Room Builder Patches
            Harmony harmony = new Harmony(MyPluginInfo.PLUGIN_GUID);
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            // Runs after PatchAll so it works on the Harmony instance that already holds this
            // assembly's patches.
            CzHarmonyRecovery.Ensure(harmony);

            // Scene Monitor to spawn hideout room
            GameObject monitor = new GameObject("CozyRoomSceneMonitor");
            // The monitor and every component added below survive scene loads, so they are created
            // once per game process.
            Object.DontDestroyOnLoad(monitor);
            monitor.AddComponent<CozyRoomSceneMonitor>();
            monitor.AddComponent<CozyOneTeamSync>();
            monitor.AddComponent<CozyProceduralAudioSfx>(); // Cozy Room Native Procedural Wind, Rain, and Thunder SFX Generator
            monitor.AddComponent<CozyComputerManager>();
            monitor.AddComponent<CozyMusicPlayer>();
            monitor.AddComponent<CozyTmrManager>();
            monitor.AddComponent<CozyBGMInjector>();
            monitor.AddComponent<CozyObjectDurationManager>();
            monitor.AddComponent<CozyEfficiencyManager>();
            monitor.AddComponent<CozyRoomManager>();
            Log.LogInfo((object)"🌸 [CozyRoom] Affordable Purchasable Cozy Room, Bottle-Bin Trash, and Terminal aliases loaded.");
            Log.LogInfo((object)"🌸 [CozyRoom] Owner authority with strict client anchoring integrated.");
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

        public static ManualLogSource? Log;
        public static GameObject? ActiveRoomInstance;
        public static GameObject? RoomInstance;
        public static ConfigEntry<string> HideoutShortcode;

        public static CozyRoomPlugin Instance;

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
}
