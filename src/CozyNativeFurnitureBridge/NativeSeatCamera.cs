/*
 * Gives the local player an orbiting third-person camera while they sit on a seat that carries
 * NativeMiSideSeatExitOnW. Update checks seating and the V key and toggles between Enable and
 * Restore. LateUpdate moves the orbit camera each frame the orbit is active. Enable saves the
 * body, arm and camera state into static fields and makes a copy of the gameplay camera; Restore
 * writes that state back and destroys the copy. Leaving the seat, dying or a change of local
 * player restores the normal view.
 */
using System; using GameNetcodeStuff; using UnityEngine; using UnityEngine.InputSystem; using UnityEngine.Rendering;
namespace CozyNativeFurnitureBridge{
 internal static class NativeSeatCamera{
  /// <summary>
  /// A non-null orbitCamera marks orbit mode as active; the other fields keep what Restore needs to
  /// put back.
  /// </summary>
  static BepInEx.Logging.ManualLogSource log; static Camera orbitCamera,gameplayCamera; static bool gameplayWasEnabled; static PlayerControllerB seatedPlayer;
  static SkinnedMeshRenderer body,arms; static bool bodyEnabled,bodyForceOff,bodyOffscreen,armsEnabled; static ShadowCastingMode bodyShadowMode;
  /// <summary>
  /// Enable resets the orbit values; lastToggle starts at -10, so the first press is accepted.
  /// </summary>
  static float yaw,pitch=18f,distance=3.25f,lastToggle=-10f;
  internal static void Install(BepInEx.Logging.ManualLogSource logger){log=logger;log.LogWarning("[SeatCamera0324] V toggles full-body orbit only while MiSide sitting; mouse moves orbit, scroll zooms; W/E stand restores vanilla view.");}
  static bool IsOurSeat(PlayerControllerB player){
   // Seated means the player is in a special interact animation and is not dead, at a terminal or
   // climbing.
   if(player==null||player.isPlayerDead||player.inTerminalMenu||player.isClimbingLadder||!player.inSpecialInteractAnimation) return false;
   // With a trigger present, the seat component must sit on it or a parent; otherwise LocalSeat
   // decides.
   if(player.currentTriggerInAnimationWith!=null) return player.currentTriggerInAnimationWith.GetComponentInParent<NativeMiSideSeatExitOnW>()!=null;
   NativeMiSideSeatExitOnW seat=NativeMiSideSeatExitOnW.LocalSeat; return seat!=null&&seat.IsLocalPlayerSittingOnThisSeat(player);
  }
  internal static void Update(){
   PlayerControllerB player=GameNetworkManager.Instance==null?null:GameNetworkManager.Instance.localPlayerController; bool ok=IsOurSeat(player);
   // Restores first when the local player changed or is no longer seated, before any toggle.
   if(orbitCamera!=null && (player!=seatedPlayer || !ok)) Restore();
   if(!ok) return;
   // The 0.25 s debounce uses unscaled time, so pauses do not affect it.
   if(Keyboard.current!=null&&Keyboard.current.vKey.wasPressedThisFrame&&Time.unscaledTime-lastToggle>.25f){lastToggle=Time.unscaledTime;if(orbitCamera!=null)Restore();else Enable(player);}
  }
  /// <summary>
  /// The CzState tick runs on every call, before the orbit check.
  /// </summary>
  internal static void LateUpdate(){ CozyRoomRuntime.CzState.CzPa_safeTick();
   if(orbitCamera==null||seatedPlayer==null||!IsOurSeat(seatedPlayer))return;
   // Body visibility is reapplied each frame while orbiting, and arms stay hidden.
   if(body!=null){body.enabled=true;body.forceRenderingOff=false;body.shadowCastingMode=ShadowCastingMode.On;body.updateWhenOffscreen=true;}
   if(arms!=null)arms.enabled=false;
   // Example: a mouse delta x of 10 turns yaw by 1.7°, and a scroll of 120 shortens distance by
   // 0.3. Pitch stays within -35 to 70 and distance within 1.8 to 5.5.
   Mouse mouse=Mouse.current; if(mouse!=null){Vector2 delta=mouse.delta.ReadValue();yaw+=delta.x*.17f;pitch=Mathf.Clamp(pitch-delta.y*.14f,-35f,70f);float scroll=mouse.scroll.ReadValue().y;if(Mathf.Abs(scroll)>.001f)distance=Mathf.Clamp(distance-scroll*.0025f,1.8f,5.5f);}
   // The focus is 1.15 m above the feet. It moves 60% toward the body bounds' center when the
   // bounds have a squared size over 0.04 and the center is within 4 m.
   Vector3 target=seatedPlayer.transform.position+Vector3.up*1.15f; if(body!=null){Bounds bounds=body.bounds;if(bounds.size.sqrMagnitude>.04f&&(bounds.center-target).sqrMagnitude<16f)target=Vector3.Lerp(target,bounds.center,.6f);}
   // Vector3.back rotated by pitch and yaw; the starting pitch of 18 puts the camera behind and
   // above.
   Vector3 direction=Quaternion.Euler(pitch,yaw,0f)*Vector3.back; Vector3 wanted=target+direction*distance,away=wanted-target;
   // The sphere cast ignores the player's own hierarchy, the seat and hits closer than 0.08. The
   // camera stops 0.18 before a hit but never nearer than 0.9: a hit at 2.0 gives 1.82, one at 0.5
   // gives 0.9.
   if(away.sqrMagnitude>.01f){float len=away.magnitude;foreach(RaycastHit hit in Physics.SphereCastAll(target,.13f,away.normalized,away.magnitude,~0,QueryTriggerInteraction.Ignore))if(hit.collider!=null&&!hit.collider.transform.IsChildOf(seatedPlayer.transform)&&hit.distance>=.08f&&hit.collider.GetComponentInParent<NativeMiSideSeatExitOnW>()==null)len=Mathf.Min(len,Mathf.Max(.9f,hit.distance-.18f));if(len<away.magnitude)wanted=target+away.normalized*len;}
   orbitCamera.transform.position=wanted;orbitCamera.transform.rotation=Quaternion.LookRotation(target-wanted,Vector3.up);
  }
  /// <summary>
  /// V does nothing without a gameplay camera or body renderer.
  /// </summary>
  static void Enable(PlayerControllerB player){Camera physical=player!=null?player.gameplayCamera:null;if(physical==null)return;SkinnedMeshRenderer modelBody=player.thisPlayerModel;if(modelBody==null){log?.LogWarning("[SeatCamera0324] No third-person suit renderer; V ignored instead of showing floating arms.");return;}
  // Original state is saved before anything changes, so Restore can return it.
  try{body=modelBody;arms=player.thisPlayerModelArms;bodyEnabled=body.enabled;bodyForceOff=body.forceRenderingOff;bodyOffscreen=body.updateWhenOffscreen;bodyShadowMode=body.shadowCastingMode;armsEnabled=arms!=null&&arms.enabled;gameplayCamera=physical;gameplayWasEnabled=physical.enabled;seatedPlayer=player;
   // The copy renders to screen one depth above the gameplay camera and adds the body's layer to
   // its mask. The immediate LateUpdate call positions it before the first frame.
   orbitCamera=new GameObject("CozyRoom_MiSide_V_FullBody_OrbitCamera_Local").AddComponent<Camera>();orbitCamera.CopyFrom(physical);orbitCamera.targetTexture=null;orbitCamera.nearClipPlane=.08f;orbitCamera.depth=physical.depth+1f;orbitCamera.cullingMask=CozyRoomRuntime.CzState.CzMaskWithoutVisor(orbitCamera.cullingMask|1<<body.gameObject.layer,player);yaw=player.transform.eulerAngles.y;pitch=18f;distance=3.25f;body.enabled=true;body.forceRenderingOff=false;body.shadowCastingMode=ShadowCastingMode.On;body.updateWhenOffscreen=true;if(arms!=null)arms.enabled=false;LateUpdate();
   // The gameplay camera is switched off last; on an exception, Restore undoes what was already
   // set.
   physical.enabled=false;}catch(Exception e){log?.LogError("[SeatCamera0324] Orbit initialization failed: "+e);Restore();}
}
  /// <summary>
  /// Every step checks for null, so a call with no active orbit only clears the fields.
  /// </summary>
  internal static void Restore(){if(gameplayCamera!=null)gameplayCamera.enabled=gameplayWasEnabled;if(body!=null){body.enabled=bodyEnabled;body.forceRenderingOff=bodyForceOff;body.updateWhenOffscreen=bodyOffscreen;body.shadowCastingMode=bodyShadowMode;}if(arms!=null)arms.enabled=armsEnabled;if(orbitCamera!=null)UnityEngine.Object.Destroy(orbitCamera.gameObject);orbitCamera=null;gameplayCamera=null;seatedPlayer=null;body=null;arms=null;}
}
}
