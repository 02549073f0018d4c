/*
 * Adjusts the player after the teleports in CozyRoom.TeleportPatches: it moves or turns them and
 * delays portal reentry. Install finds that type and CozyRoom.CozyPortalTrigger by name in the
 * loaded assemblies. It then adds the postfixes AfterShip and AfterHome to whichever of the two
 * static teleport methods exist. Both postfixes act only for the local player. They call Face,
 * which re-teleports the player with a yaw taken from a horizontal direction, and then
 * DelayReentry, which sets the trigger type's static LastTeleportTime to 1.3 seconds ahead.
 */
using System; using System.Reflection; using GameNetcodeStuff; using HarmonyLib; using UnityEngine;
namespace CozyNativeFurnitureBridge{
 internal static class NativePortalComfort{
  /// <summary>
  /// Both types are resolved by name in Install and stay null when no assembly defines them.
  /// </summary>
  static BepInEx.Logging.ManualLogSource log; static Type teleportType,portalTriggerType;
  /// <summary>
  /// Static members only, public or not; every reflected method and field here is static.
  /// </summary>
  const BindingFlags Flags=BindingFlags.Static|BindingFlags.NonPublic|BindingFlags.Public;
  /// <summary>
  /// A later assembly that defines a name replaces an earlier hit. Without the trigger type,
  /// install continues and DelayReentry does nothing.
  /// </summary>
  internal static void Install(BepInEx.Logging.ManualLogSource logger){log=logger; foreach(Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()){teleportType=assembly.GetType("CozyRoom.TeleportPatches",false)??teleportType;portalTriggerType=assembly.GetType("CozyRoom.CozyPortalTrigger",false)??portalTriggerType;} if(teleportType==null){log.LogWarning("[Portal0322] Original CozyRoom teleport class unavailable");return;}
   // Each method is patched only if found, so one missing method still leaves the other hooked.
   try{Harmony harmony=new Harmony("com.velnetro.cozyroom.nativebridge.portalcomfort.0322");MethodInfo toShip=teleportType.GetMethod("TeleportPlayerBackToShip",Flags),toHome=teleportType.GetMethod("TeleportPlayerToHideout",Flags);if(toShip!=null)harmony.Patch(toShip,postfix:new HarmonyMethod(typeof(NativePortalComfort),"AfterShip"));if(toHome!=null)harmony.Patch(toHome,postfix:new HarmonyMethod(typeof(NativePortalComfort),"AfterHome"));log.LogWarning("[Portal0322] Exit distance + forward-facing yaw + teleport reentry cooldown installed; original portal logic retained.");}catch(Exception e){log.LogError("[Portal0322] Patch failed: "+e);}
  }
  /// <summary>
  /// Example: at Time.time 40 the field becomes 41.3. Failures are only logged as warnings.
  /// </summary>
  static void DelayReentry(){try{FieldInfo f=portalTriggerType?.GetField("LastTeleportTime",Flags);if(f!=null)f.SetValue(null,Time.time+1.3f);}catch(Exception e){log?.LogWarning("[Portal0322] Cooldown: "+e.Message);}}
  /// <summary>
  /// Prefers the static ShipDoorInstance field and falls back to a scene search by object name;
  /// null if neither yields a GameObject.
  /// </summary>
  static GameObject ShipDoor(){return teleportType?.GetField("ShipDoorInstance",Flags)?.GetValue(null) as GameObject??GameObject.Find("CozyRoom_ShipCuteDoor");}
  /// <summary>
  /// Vertical movement is dropped, and a flattened direction with squared length under 0.01 aborts.
  /// Yaw is atan2(x,z) in degrees: (1,0,0) gives 90 and (0,0,1) gives 0. With no position, the
  /// player is re-teleported in place only to apply the yaw.
  /// </summary>
  static void Face(PlayerControllerB player,Vector3 direction,Vector3? position){direction.y=0;if(direction.sqrMagnitude<.01f)return;float y=Mathf.Atan2(direction.x,direction.z)*Mathf.Rad2Deg;Vector3 target=position??player.transform.position;player.TeleportPlayer(target,true,y,false,true);player.serverPlayerPosition=target;}
  /// <summary>
  /// The target is 2.5 m from the door along its flattened forward, at the player's current height.
  /// Example: a door at the origin facing +z gives (0, y, 2.5) with yaw 0. DelayReentry runs even
  /// when no door is found.
  /// </summary>
  static void AfterShip(PlayerControllerB player){if(player==null||GameNetworkManager.Instance==null||player!=GameNetworkManager.Instance.localPlayerController)return;try{GameObject door=ShipDoor();if(door!=null){Vector3 facing=door.transform.forward;facing.y=0;facing.Normalize();Vector3 clear=door.transform.position+facing*2.5f;clear.y=player.transform.position.y;Face(player,facing,clear);log?.LogWarning($"[Portal0322] Ship exit 2.5m away, facing into ship: {clear}");}DelayReentry();}catch(Exception e){log?.LogWarning("[Portal0322] Ship exit correction failed: "+e);}}
  /// <summary>
  /// Faces along the door-to-player line, away from the door, without moving the player. If the
  /// player stands on the door, the door's backward direction is used.
  /// </summary>
  static void AfterHome(PlayerControllerB player){if(player==null||GameNetworkManager.Instance==null||player!=GameNetworkManager.Instance.localPlayerController)return;try{GameObject door=GameObject.Find("MitaShipReturnDoor");if(door!=null){Vector3 facing=player.transform.position-door.transform.position;if(facing.sqrMagnitude<.01f)facing=-door.transform.forward;Face(player,facing,null);}DelayReentry();}catch(Exception e){log?.LogWarning("[Portal0322] Home orientation failed: "+e);}}
 }
}
