/*
 * Clears the mod's purchases and layouts when the game resets saved values or the ship. Install
 * adds postfixes to GameNetworkManager.ResetSavedGameValues and StartOfRound.ResetShip, and both
 * lead to DoReset. DoReset calls four reset methods in a fixed order. A shared timestamp makes
 * hooks that fire within 2 seconds of each other produce one reset.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
namespace CozyNativeFurnitureBridge
{
    internal static class NativeSaveResetHooks
    {
        /// <summary>
        /// Starts at -100, so the first reset is never debounced.
        /// </summary>
        static BepInEx.Logging.ManualLogSource log; static float lastResetTime=-100f;
        internal static void Install(BepInEx.Logging.ManualLogSource logger)
        {
            log = logger; Harmony harmony = new Harmony("com.velnetro.cozyroom.nativebridge.reset.0322"); int hooks=0;
            // Missing methods are skipped silently; hooks counts only successful patches.
            foreach (string name in new[]{"ResetSavedGameValues"}) { MethodInfo target=AccessTools.Method(typeof(GameNetworkManager),name); if(target==null)continue; try{harmony.Patch(target,postfix:new HarmonyMethod(typeof(NativeSaveResetHooks),"AfterReset"));hooks++;log.LogWarning("[SaveReset0322] Hooked vanilla "+target.Name);}catch(Exception e){log.LogError("[SaveReset0322] Reset hook failed: "+e);} }
            MethodInfo shipReset=AccessTools.Method(typeof(StartOfRound),"ResetShip");
            if(shipReset!=null){try{harmony.Patch(shipReset,postfix:new HarmonyMethod(typeof(NativeSaveResetHooks),"AfterResetShip"));hooks++;log.LogWarning("[VanillaLifecycle0326] Hooked StartOfRound.ResetShip");}catch(Exception e){log.LogError("[VanillaLifecycle0326] ResetShip hook failed: "+e);}}
            if(hooks==0)log.LogWarning("[SaveReset0322] No known vanilla reset method found. New-save GUID isolation remains active; firing needs validation.");
        }
        static void AfterResetShip(StartOfRound __instance){
            // The ship-reset path runs only on the server and never for challenge files.
            if(__instance==null||!__instance.IsServer||__instance.isChallengeFile) return;
            DoReset("StartOfRound.ResetShip");
        }
        static void AfterReset()
        {
            DoReset("GameNetworkManager.ResetSavedGameValues");
        }
        static void DoReset(string source)
        {
            try{
                // Example: after a reset at 10.0 s, one at 11.5 s is skipped and one at 12.1 s
                // runs. realtimeSinceStartup ignores timeScale.
                if(Time.realtimeSinceStartup-lastResetTime<2f)return;
                // The stamp is written before the calls, so a throwing reset still blocks retries
                // inside the window.
                lastResetTime=Time.realtimeSinceStartup;
                // If one call throws, the ones after it are skipped and the error is logged.
                NativeSpecialFurniture.ResetForNewCompany(); NativeMallDelivery.ResetForNewGame(); NativeSpecialPositions.ResetForNewGame(); CozyRoom.CozyComputerManager.ResetForVanillaCompany();
                log?.LogWarning("[VanillaLifecycle0326] "+source+": CozyRoom purchases and layouts reset to match vanilla company. No user files deleted.");
            }catch(Exception e){log?.LogError("[SaveReset0322] Reset failed: "+e);}
        }
    }
}
