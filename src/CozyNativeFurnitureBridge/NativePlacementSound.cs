/*
 * Fills in a placement sound for furniture whose GameObject name starts with "CozyNative_".
 * Install puts a Harmony prefix, BeforePlace, on ShipBuildModeManager.PlaceShipObject. When the
 * placed object's placeObjectSFX field is empty, the prefix copies a clip into it by reflection,
 * taken from another placeable object. FindVanillaClip searches active scene objects first, then
 * every loaded instance. It keeps the first clip it finds in a static field that BeforePlace and
 * PlayAt share, and PlayAt plays that clip at a world position.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
namespace CozyNativeFurnitureBridge
{
    internal static class NativePlacementSound
    {
        /// <summary>
        /// Set by Install; later logging calls check it for null first.
        /// </summary>
        static BepInEx.Logging.ManualLogSource log;
        /// <summary>
        /// First clip FindVanillaClip found; once set, later lookups return it without scanning.
        /// </summary>
        static AudioClip cached;
        /// <summary>
        /// Shared by BeforePlace and PlayAt, so the missing-clip warning is logged at most once
        /// across both.
        /// </summary>
        static bool warned;
        const BindingFlags Any=BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public;

        internal static void Install(BepInEx.Logging.ManualLogSource logger)
        {
            log=logger;
            try
            {
                // AccessTools.Method returns null instead of throwing for a missing method, so the
                // explicit throw sends that case to the catch and its error log.
                MethodInfo place=AccessTools.Method(typeof(ShipBuildModeManager),"PlaceShipObject");
                if(place==null)throw new MissingMethodException("ShipBuildModeManager.PlaceShipObject");
                // Harmony hands the patched call's instance and argument array to BeforePlace
                // through the __instance and __args parameter names.
                new Harmony("com.velnetro.cozyroom.nativebridge.sound.039").Patch(
                    place,
                    prefix:new HarmonyMethod(typeof(NativePlacementSound),"BeforePlace"));
            }
            catch(Exception e)
            {
                log.LogError("[NativeSound] Sound hook unavailable: "+e);
            }
        }

        static void BeforePlace(ShipBuildModeManager __instance,object[] __args)
        {
            // Acts only while build mode is on.
            if(__instance==null||!__instance.InBuildMode||__args==null)return;
            PlaceableShipObject furniture=null;
            // The object is picked from the arguments by type, not position; the first
            // PlaceableShipObject wins.
            foreach(object arg in __args)
            {
                PlaceableShipObject candidate=arg as PlaceableShipObject;
                if(candidate!=null){furniture=candidate;break;}
            }
            // The ordinal comparison makes the prefix check case-sensitive.
            if(furniture==null||!furniture.gameObject.name.StartsWith("CozyNative_",StringComparison.Ordinal))
                return;
            // An existing clip is kept, so an object is filled once and skipped on later
            // placements.
            if(ReadClip(furniture)!=null)return;

            AudioClip clip=FindVanillaClip();
            // The type check below keeps SetValue from writing into a same-named field of another
            // type.
            FieldInfo field=typeof(PlaceableShipObject).GetField("placeObjectSFX",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public);
            if(clip!=null&&field!=null&&field.FieldType==typeof(AudioClip))
            {
                // The prefix runs before PlaceShipObject's body, so the field is already set when
                // that body executes.
                field.SetValue(furniture,clip);
                if(log!=null)log.LogWarning("[NativeSound] Attached vanilla placement SFX: "+clip.name);
            }
            else if(!warned)
            {
                warned=true;
                if(log!=null)log.LogWarning("[NativeSound] Could not find vanilla placeObjectSFX for native decor. No audio asset is invented.");
            }
        }

        internal static void PlayAt(Vector3 position)
        {
            AudioClip clip=FindVanillaClip();
            if(clip==null)
            {
                // If log is null the flag stays false, so a later call with a logger can still
                // warn.
                if(!warned && log!=null)
                {
                    warned=true;
                    log.LogWarning("[NativeSound] No vanilla furniture placement AudioClip found. Audio unchanged.");
                }
                return;
            }
            // PlayClipAtPoint makes a temporary audio source at the position and plays at volume
            // 0.8.
            AudioSource.PlayClipAtPoint(clip,position,.8f);
        }

        static AudioClip ReadClip(PlaceableShipObject p)
        {
            FieldInfo field=typeof(PlaceableShipObject).GetField("placeObjectSFX",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public);
            // Null when the field does not exist or holds no AudioClip.
            return field!=null?field.GetValue(p) as AudioClip:null;
        }

        static AudioClip FindVanillaClip()
        {
            if(cached!=null)return cached;
            try
            {
                // Active objects are searched first, and CozyNative_ objects are skipped, so only
                // clips from other placeables are used.
                foreach(PlaceableShipObject p in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>())
                {
                    if(p==null||p.gameObject.name.StartsWith("CozyNative_",StringComparison.Ordinal))continue;
                    cached=ReadClip(p);
                    if(cached!=null)return cached;
                }
                // The fallback also sees inactive objects and prefabs when no active object
                // carries a clip.
                foreach(PlaceableShipObject p in Resources.FindObjectsOfTypeAll<PlaceableShipObject>())
                {
                    if(p==null||p.gameObject.name.StartsWith("CozyNative_",StringComparison.Ordinal))continue;
                    cached=ReadClip(p);
                    if(cached!=null)return cached;
                }
            }
            catch(Exception e){log?.LogWarning("[NativeSound] Vanilla sound lookup: "+e.Message);}
            // Null after an empty or failed search; the cache stays null, so the next call scans
            // again.
            return null;
        }
    }
}
