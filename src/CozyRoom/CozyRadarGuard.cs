/*
 * Hooks into the scriptable render pipeline's per-camera begin and end events. Matching cameras
 * render with the players' radar lights switched off, and those lights are put back as soon as
 * that camera finishes. The saved dictionary is the only state shared between the two callbacks,
 * and it is emptied on every restore. Lights are therefore changed only inside a single camera's
 * render window.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace CozyRoom;

// Suppresses every player's night-vision radar light on the local gameplay
// camera, or on cameras near the room, while the listener is indoors.
[DefaultExecutionOrder(32000)]
internal sealed class CozyRadarGuard : MonoBehaviour
{
    /// <summary>
    /// Holds each light's enabled flag and intensity from before the current camera, so Restore can
    /// put back exactly those values.
    /// </summary>
    private readonly Dictionary<Light,State> saved=new Dictionary<Light,State>();
    private struct State{internal bool enabled;internal float intensity;}
    private void OnEnable(){RenderPipelineManager.beginCameraRendering+=BeforeCamera;RenderPipelineManager.endCameraRendering+=AfterCamera;}
    private void BeforeCamera(ScriptableRenderContext context,Camera camera)
    {
        // Restoring first means any state left from a previous camera is undone before new values
        // are recorded. The saved values are then the real ones rather than already-zeroed ones.
        Restore();if(!CozyInteriorIsolation.IsListenerInsideRoom())return;
        PlayerControllerB local=GameNetworkManager.Instance?.localPlayerController;if(camera==null||local==null)return;
        // A camera other than the local gameplay camera is affected only within 100 units of the
        // room (10000 is the squared distance). If no room instance exists, such a camera is left
        // alone.
        GameObject room=CozyRoomPlugin.ActiveRoomInstance; if(camera!=local.gameplayCamera){if(room==null||(camera.transform.position-room.transform.position).sqrMagnitude>10000f)return;}
        PlayerControllerB[]players=StartOfRound.Instance?.allPlayerScripts;if(players==null)return;
        // Skipping a light already in saved stops a light referenced by two players from being
        // saved a second time. That second save would record its zeroed state and restore it as
        // off.
        foreach(PlayerControllerB player in players){Light light=player!=null?player.nightVisionRadar:null;if(light==null||saved.ContainsKey(light))continue;
            saved.Add(light,new State{enabled=light.enabled,intensity=light.intensity});light.enabled=false;light.intensity=0f;}
    }
    private void AfterCamera(ScriptableRenderContext context,Camera camera){Restore();}
    /// <summary>
    /// The null check skips lights destroyed since they were saved; the dictionary is cleared
    /// either way.
    /// </summary>
    private void Restore(){foreach(KeyValuePair<Light,State>entry in saved){if(entry.Key!=null){entry.Key.intensity=entry.Value.intensity;entry.Key.enabled=entry.Value.enabled;}}saved.Clear();}
    /// <summary>
    /// Unsubscribing and restoring together stops lights being left off after the component is
    /// disabled.
    /// </summary>
    private void OnDisable(){RenderPipelineManager.beginCameraRendering-=BeforeCamera;RenderPipelineManager.endCameraRendering-=AfterCamera;Restore();}
}
