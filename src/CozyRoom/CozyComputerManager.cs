/*
 * Keeps the host's room decor for each vanilla save slot: window placements, wallpaper and floor
 * choices, unlock IDs, purchased furniture and the placement of built-in furniture. State lives in
 * the static `state` record, written to a JSON file per slot under the Saves folder and mirrored
 * into the vanilla save through ES3 methods found by reflection. EnsureSlot is called first by
 * nearly every accessor: it detects the slot, merges the ES3, JSON, .bak and .good copies, and
 * discards them when identity checks show a different company. Mutators edit `state` and then call
 * WriteSlot, while UpdateComputerSpawn restores layouts and snapshots moved furniture on timers.
 * Guests never load files and keep only in-memory copies of the host's choices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Unity.Netcode;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;

namespace CozyRoom
{
 public static partial class CozyComputerManager
 {
  public const int ComputerPrice=500;
  /// <summary>
  /// Evaluated once at type initialization; the per-slot JSON, its .tmp/.bak siblings,
  /// PreviousLayouts, VanillaBackups and the retired-ID lists all live under this folder.
  /// </summary>
  static readonly string saveFolder=Path.Combine(CozyRoomRuntime.CzState.CzMall_cd_root(),"Saves");
  static ConfigFile config;
  /// <summary>
  /// Live record for the active slot; null until EnsureSlot builds it and cleared again on a slot
  /// change or company reset, so readers must tolerate null.
  /// </summary>
  internal static SlotData state;
  internal static string activeSlot;
  /// <summary>
  /// The StartOfRound instance `state` was loaded for; a different instance forces EnsureSlot to
  /// reload even when the slot name is unchanged.
  /// </summary>
  static StartOfRound activeRound;
  static string savePath;
  static ConfigEntry<string> legacyImportSlot;
  /// <summary>
  /// True when `state` was created while the vanilla save file did not exist yet; EnsureSlot clears
  /// it once the file appears, which enables the timestamp identity check.
  /// </summary>
  static bool initializedWithoutVanillaFile;
  /// <summary>
  /// Set by EnsureSlot for a new game or right after a firing; IsFreshCompanyForCleanup only
  /// reports it for the round it was set in.
  /// </summary>
  static bool freshCompanyCleanupAuthorized;
  /// <summary>
  /// Unscaled time before which EnsureSlot skips detection, as long as a slot is active for the
  /// current round.
  /// </summary>
  internal static float nextSlotRefresh;
  /// <summary>
  /// Bound in Initialize; the themes map holds one "wall_&lt;room&gt;" and one "floor_&lt;room&gt;"
  /// entry per room ID.
  /// </summary>
  static ConfigEntry<bool> owned,stored;static ConfigEntry<string> unlocks;static readonly Dictionary<string,ConfigEntry<string>> themes=new Dictionary<string,ConfigEntry<string>>();
  /// <summary>
  /// The restoredFurnitureRoom/restoredFurnitureSlot pair records which room instance and slot
  /// purchased furniture was last respawned into, so RestorePurchasedFurniture runs once per pair;
  /// nextFurnitureSnapshot schedules the 12 s snapshot.
  /// </summary>
  static GameObject computer;static GameObject restoredFurnitureRoom;static string restoredFurnitureSlot;static float nextFurnitureSnapshot;
  /// <summary>
  /// One registration per built-in ID (ordinal match); registering a different mover under an
  /// existing ID replaces the entry and its baseline.
  /// </summary>
  static readonly System.Collections.Generic.Dictionary<string,BuiltInRegistration> builtInObjects=new System.Collections.Generic.Dictionary<string,BuiltInRegistration>(StringComparer.Ordinal);
  /// <summary>
  /// Together with nextLayoutRecovery, throttles RestoreFurnitureLayout to once per second, except
  /// that a new layoutGeneration runs it immediately.
  /// </summary>
  static int lastLayoutRecoveryGeneration=-1;
  /// <summary>
  /// Bumped on every slot reload or company reset; built-ins whose restoredGeneration differs are
  /// restored again, and their saves are refused until then.
  /// </summary>
  static int layoutGeneration;
  /// <summary>
  /// Vanilla ID of the company that was just fired; while the vanilla file still reports this ID,
  /// EnsureSlot treats the slot as having no vanilla file.
  /// </summary>
  static string blockedFiredSaveId;
  static float nextLayoutRecovery;
  internal static bool IsFreshCompanyForCleanup
  {
   // After ResetForVanillaCompany clears activeRound this reads false until EnsureSlot loads the
   // slot again for the current round.
   get{return activeRound==StartOfRound.Instance && freshCompanyCleanupAuthorized;}
  }
  public static bool IsOwned
  {
   get{return CozyNativeFurnitureBridge.NativeSpecialFurniture.IsPurchasedByVanilla("shopping_computer");}
  }

  /// <summary>
  /// ES3 key in the vanilla save that holds the whole SlotData JSON.
  /// </summary>
  const string VanillaFurnitureStateKey="BelbeZa_CozyRoom_SlotState_v241";
  static AssetBundle computerBundle;
  /// <summary>
  /// ES3 key in the vanilla save that holds this code's per-company GUID.
  /// </summary>
  const string VanillaIdKey="BelbeZa_CozyRoom_SaveIdentity_v224";
  /// <summary>
  /// Limits the identity fallback warning to one log line per session.
  /// </summary>
  static bool vanillaIdWarningShown;

  /// <summary>
  /// One furniture placement. position and rotation are local to `space` ("room" is the active room
  /// instance, "ship" is the elevator transform), or world values when CaptureFurniture found no
  /// frame; instanceId is a GUID for purchases and a fixed ID or hierarchy path for built-ins.
  /// </summary>
  [Serializable] internal sealed class FurnitureSave
  {
   public string instanceId;
   public string productId;
   public string space;
   public Vector3 position;
   public Quaternion rotation;
   public bool inStorage;
   public bool deleted;
  }
  [Serializable] internal sealed partial class SlotData
  {
   /// <summary>
   /// slot must equal the vanilla file name for any loaded copy to be accepted;
   /// originalSaveCreatedTicks is the vanilla file's UTC creation time, used as identity when no
   /// GUID is available; only schema 224-226 is accepted; saveRevision rises by one per write and
   /// breaks ties between copies.
   /// </summary>
   public string slot;public long originalSaveCreatedTicks;public string vanillaSaveId;public int schemaVersion;public long saveRevision;
   /// <summary>
   /// purchased and inStorage describe the computer; inStorage is used as its stored flag only when
   /// the computer has no built-in record. pinkDeskInitialStorageApplied makes the study desk's
   /// first move into storage happen once per slot.
   /// </summary>
   public bool purchased;public bool inStorage;public bool pinkDeskInitialStorageApplied;
   public bool livingWindowMoved;
   public Vector3 livingWindowLocalPosition;
   public Vector3 livingWindowLocalFacing;
   public bool studyWindowMoved;public Vector3 studyWindowLocalPosition;public Vector3 studyWindowLocalFacing;
   /// <summary>
   /// unlockedIds is a pipe-separated list; wallpaper and flooring are indexed like
   /// CozyRoomThemes.RoomIds.
   /// </summary>
   public string unlockedIds;public string[] wallpaper;public string[] flooring;
   public List<FurnitureSave> purchasedFurniture;public List<FurnitureSave> builtInFurniture;public List<LooseItemSave> looseItems;
   public SlotData(){purchasedFurniture=new List<FurnitureSave>();builtInFurniture=new List<FurnitureSave>();looseItems=new List<LooseItemSave>();unlockedIds="";wallpaper=new string[CozyRoomThemes.RoomIds.Length];flooring=new string[CozyRoomThemes.RoomIds.Length];}
  }

  /// <summary>
  /// Links a live built-in mover to the pose it had when registered (used when the slot has no
  /// record for it) and to the layoutGeneration it was last restored in.
  /// </summary>
  sealed class BuiltInRegistration
  {
   internal MovableCozyObject mover;
   internal FurnitureSave defaultPlacement;
   internal int restoredGeneration=-1;
  }

  static float nextComputerTick;

  /// <summary>
  /// Binds settings only; the per-room theme entries are created in RoomIds order.
  /// </summary>
  public static void Initialize(ConfigFile cfg)
  {
   config=cfg;
   legacyImportSlot=cfg.Bind("SaveMigration","LegacyImportedToSlot","","The one legacy save slot that received the previous global settings. Other slots always start clean.");
   owned=cfg.Bind("Computer","Purchased",false,"Host-only experimental computer ownership for this r2modman profile.");
   stored=cfg.Bind("Computer","Stored",false,"Was the PC sent into its local STORAGE?");
   unlocks=cfg.Bind("Shop","UnlockedProductIds","","Bought wallpaper/floor colors and music IDs, pipe-separated.");
   foreach(string c in CozyRoomThemes.RoomIds){
    themes["wall_"+c]=cfg.Bind("RoomStyles","wall_"+c,"","Selected wallpaper for this room.");
    themes["floor_"+c]=cfg.Bind("RoomStyles","floor_"+c,"","Selected floor finish for this room.");
   }
  }

  /// <summary>
  /// Re-reads the game's current save file name on every access.
  /// </summary>
  public static string VanillaSlotName{get{return DetectSlot();}}

  /// <summary>
  /// Reads currentSaveFileName by reflection, trying a field first and then a property, public or
  /// not; a missing manager, a missing member or any exception gives null, which EnsureSlot treats
  /// as "no slot yet".
  /// </summary>
  static string DetectSlot()
  {
   GameNetworkManager gnm=GameNetworkManager.Instance;
   if(gnm==null)return null;
   try{
    System.Reflection.FieldInfo f=typeof(GameNetworkManager).GetField("currentSaveFileName",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);
    if(f!=null)return f.GetValue(gnm) as string;
    System.Reflection.PropertyInfo p=typeof(GameNetworkManager).GetProperty("currentSaveFileName",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);
    return p==null?null:p.GetValue(gnm,null) as string;
   }catch{return null;}
  }
  /// <summary>
  /// Replaces each character the platform rejects in file names with '_', so the slot name can be
  /// used as a file name.
  /// </summary>
  internal static string SafeSlot(string slot)
  {
   foreach(char c in Path.GetInvalidFileNameChars())slot=slot.Replace(c,'_');
   return slot;
  }
  /// <summary>
  /// Returns 0 when the file is missing or its metadata cannot be read; every identity comparison
  /// treats 0 as unknown.
  /// </summary>
  static long GetVanillaSaveBirth(string slot)
  {
   try{
    string f=Path.Combine(Application.persistentDataPath,slot);
    if(File.Exists(f)){
     DateTime created=File.GetCreationTimeUtc(f);
     return created.Ticks;
    }
   }catch(Exception e){CozyRoomPlugin.Log?.LogWarning("[CozySave] File metadata: "+e.Message);}
   return 0L;
  }

  /// <summary>
  /// Resolves ES3 KeyExists, Load&lt;T&gt; and Save&lt;T&gt; by their parameter shapes. A file
  /// without the ID key is backed up and then given a new 32-hex GUID; a retired ID is swapped for
  /// a new one. Returns null when the file, ES3 or a method is missing, or on any exception, and
  /// EnsureSlot then relies on creation times.
  /// </summary>
  static string TryGetVanillaSaveId(string slot)
  {
   try{
    string vanilla=Path.Combine(Application.persistentDataPath,slot);
    if(!File.Exists(vanilla))return null;
    Type es3=FindTypeByName("ES3");
    if(es3==null)return null;
    System.Reflection.MethodInfo exists=null,load=null,save=null;
    foreach(var m in es3.GetMethods(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static)){
     var p=m.GetParameters();
     if(m.Name=="KeyExists" && p.Length==2 && p[0].ParameterType==typeof(string) && p[1].ParameterType==typeof(string))exists=m;
     if(m.Name=="Load" && m.IsGenericMethodDefinition && p.Length==2 && p[0].ParameterType==typeof(string) && p[1].ParameterType==typeof(string))load=m;
     if(m.Name=="Save" && m.IsGenericMethodDefinition && p.Length==3 && p[0].ParameterType==typeof(string) && p[2].ParameterType==typeof(string))save=m;
    }
    if(exists==null||load==null||save==null)return null;
    // The backup is taken before the first write into the vanilla file; File.Copy without
    // overwrite throws on an existing name, and that exception ends in the null return.
    if(!(bool)exists.Invoke(null,new object[]{VanillaIdKey,slot})){
     string dir=Path.Combine(saveFolder,"VanillaBackups");Directory.CreateDirectory(dir);
     string copy=Path.Combine(dir,SafeSlot(slot)+"_"+DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff")+".bak");
     File.Copy(vanilla,copy,false);
     string fresh=Guid.NewGuid().ToString("N");
     save.MakeGenericMethod(typeof(string)).Invoke(null,new object[]{VanillaIdKey,fresh,slot});
     CozyRoomPlugin.Log?.LogInfo("[CozySave] Vanilla save ID registered; safety copy: "+copy);
     return fresh;
    }
    string id=load.MakeGenericMethod(typeof(string)).Invoke(null,new object[]{VanillaIdKey,slot}) as string;
    // A retired ID belongs to a fired company, so issuing a new GUID keeps the old layout from
    // matching this save.
    if(IsRetiredCompanySaveId(slot,id)){
     string replacement=Guid.NewGuid().ToString("N");
     save.MakeGenericMethod(typeof(string)).Invoke(null,new object[]{VanillaIdKey,replacement,slot});
     CozyRoomPlugin.Log?.LogWarning("[SaveFix033] Replaced retired company GUID in "+slot);
     return replacement;
    }
    return id;
   }catch(Exception e){
    if(!vanillaIdWarningShown){
     vanillaIdWarningShown=true;
     CozyRoomPlugin.Log?.LogWarning("[CozySave] Vanilla identity unavailable, falling back to file timestamp: "+e.Message);
    }
   }
   return null;
  }
  /// <summary>
  /// Copies the current JSON into PreviousLayouts under a timestamped name before a reset; a
  /// failure is only logged and the reset still goes on.
  /// </summary>
  static void BackupOldSlot()
  {
   try{
    if(!string.IsNullOrEmpty(savePath) && File.Exists(savePath)){
     string dir=Path.Combine(saveFolder,"PreviousLayouts");Directory.CreateDirectory(dir);
     File.Copy(savePath,Path.Combine(dir,Path.GetFileNameWithoutExtension(savePath)+"_"+DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff")+".json"),false);
    }
   }catch(Exception e){CozyRoomPlugin.Log?.LogWarning("[CozySave] Backup failed: "+e.Message);}
  }

  /// <summary>
  /// Host-only slot loader, throttled to one detection every 1.5 s. On a change it reads the ES3
  /// copy, reconciles it with the JSON, .bak and .good files through SelectLatestSlot, applies the
  /// identity checks, creates a blank schema-226 record when needed, bumps layoutGeneration, resets
  /// per-slot sessions and writes the result.
  /// </summary>
  public static void EnsureSlot()
  {
   if(!IsHost || StartOfRound.Instance==null)return;
   // The early return needs all three conditions, so an unknown slot or a new round is rechecked
   // on the next call regardless of the timer.
   if(Time.unscaledTime<nextSlotRefresh && activeSlot!=null && activeRound==StartOfRound.Instance)return;
   nextSlotRefresh=Time.unscaledTime+1.5f;
   string slot=DetectSlot();
   if(string.IsNullOrWhiteSpace(slot))return;
   bool vanillaFileExists=File.Exists(Path.Combine(Application.persistentDataPath,slot));
   long birth=vanillaFileExists ? GetVanillaSaveBirth(slot):0L;
   string vanillaId=vanillaFileExists ? TryGetVanillaSaveId(slot):null;
   // Captured before the block can be lifted below, so the cleanup flag still reflects the firing.
   bool blockedByFiredCompany=!string.IsNullOrEmpty(blockedFiredSaveId);
   if(!string.IsNullOrEmpty(blockedFiredSaveId)){
    // Same ID means the vanilla file still holds the fired company, so it is treated as absent;
    // any other non-empty ID is a new company and lifts the block.
    if(string.Equals(vanillaId,blockedFiredSaveId,StringComparison.Ordinal)){
     vanillaFileExists=false;vanillaId=null;birth=0L;
    }else if(!string.IsNullOrEmpty(vanillaId)){
     blockedFiredSaveId=null;
    }
   }
   // When the vanilla file is gone but `state` came from a file-backed company (or carries a
   // vanilla ID), the slot is reloaded so that layout does not leak into a new game.
   bool hasPersistentCozyRecord=state!=null && !vanillaFileExists && (!initializedWithoutVanillaFile || !string.IsNullOrEmpty(state.vanillaSaveId));
   bool changed=slot!=activeSlot || activeRound!=StartOfRound.Instance || state==null || hasPersistentCozyRecord;
   if(changed){
    activeSlot=slot;activeRound=StartOfRound.Instance;ReleaseComputerReferenceForSlotChange();
    Directory.CreateDirectory(saveFolder);
    savePath=Path.Combine(saveFolder,SafeSlot(slot)+".json");
    state=null;restoredFurnitureRoom=null;restoredFurnitureSlot=null;
    initializedWithoutVanillaFile=!vanillaFileExists;
    // Cleanup is allowed for a brand-new game or for the first load after a firing.
    freshCompanyCleanupAuthorized=!vanillaFileExists || blockedByFiredCompany;
    // The ES3 copy is the primary candidate; the JSON files can only replace it through
    // SelectLatestSlot.
    if(vanillaFileExists) state=TryReadVanillaSlot(slot);
    if(File.Exists(savePath)){
     // A JSON with no vanilla file is left-over decor; it is backed up and not loaded, so the new
     // game starts blank.
     if(!vanillaFileExists){
      BackupOldSlot();
      CozyRoomPlugin.Log?.LogWarning("[CozySave] No vanilla save for "+slot+"; resetting stale decor for a new game (backup preserved).");
     }else{
      try{
       SlotData disk=JsonUtility.FromJson<SlotData>(File.ReadAllText(savePath,Encoding.UTF8));
       // A JSON written for another slot name is treated like a corrupt file and sends the code to
       // the .bak path.
       if(disk==null || disk.slot!=slot)throw new InvalidDataException("CozyRoom main JSON has no valid slot payload.");
       state=SelectLatestSlot(state,disk,slot,vanillaId,birth);
      }catch(Exception e){
       CozyRoomPlugin.Log?.LogWarning("[CozySave103] Main JSON unreadable; checking safe .bak: "+e.Message);
       string back=savePath+".bak";
       // The .bak is used only when MatchesSave confirms it belongs to this company.
       if(File.Exists(back)){
        try{var backup=JsonUtility.FromJson<SlotData>(File.ReadAllText(back,Encoding.UTF8));if(MatchesSave(backup,slot,vanillaId,birth)){state=SelectLatestSlot(state,backup,slot,vanillaId,birth);CozyRoomPlugin.Log?.LogWarning("[CozySave103] Recovered valid same-company layout from: "+back);}else CozyRoomPlugin.Log?.LogWarning("[CozySave103] Backup identity does not match the current company; skipped.");}catch(Exception backupEx){CozyRoomPlugin.Log?.LogWarning("[CozySave103] Could not read backup: "+backupEx.Message);}
       }
      }
     }
    }
    // Each matching .bak and .good copy also goes through SelectLatestSlot, so a copy with more
    // purchased furniture than the current pick wins.
    if(vanillaFileExists) foreach(string d in new[]{savePath+".bak",savePath+".good"}){
     if(!File.Exists(d))continue;
     try{var backup=JsonUtility.FromJson<SlotData>(File.ReadAllText(d,Encoding.UTF8)); if(!MatchesSave(backup,slot,vanillaId,birth))continue; int beforeCount=state==null||state.purchasedFurniture==null?0:state.purchasedFurniture.Count; state=SelectLatestSlot(state,backup,slot,vanillaId,birth); int afterCount=state==null||state.purchasedFurniture==null?0:state.purchasedFurniture.Count; if(afterCount>beforeCount) CozyRoomPlugin.Log?.LogWarning("[CozyRecover106] Recovered "+afterCount+" same-company furniture record(s) from "+d);
     }catch(Exception e){CozyRoomPlugin.Log?.LogWarning("[CozyRecover106] Backup scan skipped "+Path.GetFileName(d)+": "+e.Message);}
    }
   }
   // Once the vanilla file exists, the creation-time check below applies to this record.
   if(initializedWithoutVanillaFile && vanillaFileExists) initializedWithoutVanillaFile=false;
   // Only a confirmed different company, a save-birth mismatch or a legacy schema resets the layout.
   bool vanillaIdConflict=state!=null && !string.IsNullOrEmpty(vanillaId) && !string.IsNullOrEmpty(state.vanillaSaveId) && !string.Equals(state.vanillaSaveId,vanillaId,StringComparison.Ordinal);
   // With no vanilla ID, creation times more than 10,000,000 ticks (1 s) apart mean the save was
   // recreated: a 20,000,000-tick gap resets the layout, a 5,000,000-tick gap keeps it.
   bool unprovenTimingOnlyId=state!=null && string.IsNullOrEmpty(vanillaId) && birth>0L && state.originalSaveCreatedTicks>0L && !initializedWithoutVanillaFile && Math.Abs(state.originalSaveCreatedTicks-birth)>10000000L;
   // Any other schema resets, including 0 from a record that lacks the field.
   bool removedLegacyFloatingPC=state!=null && state.schemaVersion!=224 && state.schemaVersion!=225 && state.schemaVersion!=226;
   if(vanillaIdConflict || unprovenTimingOnlyId || removedLegacyFloatingPC){
    BackupOldSlot();
    CozyRoomPlugin.Log?.LogWarning("[CozySave] New/recreated vanilla slot detected; old room decor backed up and reset: "+slot);
    state=null;ReleaseComputerReferenceForSlotChange();changed=true;
   }
   // Remembers whether a reload or reset happened; later `changed` flags from backfills only cause
   // a write.
   bool changedSlot=changed;
   if(state==null){
    state=new SlotData{slot=slot,originalSaveCreatedTicks=birth,vanillaSaveId=vanillaId,schemaVersion=226};
    changed=true;
   }else{
    // Backfills identity on an existing record and moves 224/225 to 226, writing only if something
    // changed.
    if(string.IsNullOrEmpty(state.vanillaSaveId) && !string.IsNullOrEmpty(vanillaId)){state.vanillaSaveId=vanillaId;changed=true;}
    if(birth>0 && state.originalSaveCreatedTicks==0){state.originalSaveCreatedTicks=birth;changed=true;}
    if(state.schemaVersion==224 || state.schemaVersion==225){state.schemaVersion=226;changed=true;}
   }
   ResizeArrays();
   // A reload bumps the generation, so every built-in is restored again, and resets storage, the
   // loose-item session, the purchased-furniture restore marker and the music track list.
   if(changedSlot){layoutGeneration++;CozyStorageManager.ResetForSlot();ResetLooseSession();restoredFurnitureRoom=null;restoredFurnitureSlot=null;CozyMusicPlayer.TrackIDs.Clear();
    CozyRoomPlugin.Log?.LogInfo("[CozySave] Loaded slot "+slot+(string.IsNullOrEmpty(vanillaId)?" (timestamp fallback)":" (vanilla ID active)"));}
   // Writes and re-applies wallpaper and floors when anything was loaded, created or upgraded.
   if(changed){WriteSlot();CozyRoomThemes.ReapplyCurrentSelections();}
  }

  public static bool TryGetLivingWindowPlacement(out Vector3 localPosition,out Vector3 localFacing)
  {
   // The out values always start at the default pose and are replaced only by a valid saved one.
   localPosition=new Vector3(13.83f,2.05f,8.65f);localFacing=Vector3.left;EnsureSlot();
   if(state==null || !state.livingWindowMoved) return false;
   // A facing shorter than 0.5 (squared length below 0.25), such as a zeroed vector, is treated as
   // no saved placement.
   if(state.livingWindowLocalFacing.sqrMagnitude<.25f) return false;
   localPosition=state.livingWindowLocalPosition;localFacing=state.livingWindowLocalFacing.normalized;
   return true;
  }
  /// <summary>
  /// Host only; the facing is normalized before storing, so reads get a unit vector.
  /// </summary>
  public static void SaveLivingWindowPlacement(Vector3 localPosition,Vector3 localFacing)
  {
   EnsureSlot();
   if(state==null || !IsHost) return;
   state.livingWindowMoved=true;state.livingWindowLocalPosition=localPosition;state.livingWindowLocalFacing=localFacing.normalized;
   WriteSlot();CozyRoomPlugin.Log?.LogInfo("[CozyWindow] Saved living window wall placement in "+activeSlot);
  }
  public static bool TryGetStudyWindowPlacement(out Vector3 localPosition,out Vector3 localFacing)
  {
   // Same rules as the living window, with the study room's default pose.
   localPosition=new Vector3(-9.58f,2.34f,-3.6f);localFacing=Vector3.right;EnsureSlot();
   if(state==null || !state.studyWindowMoved) return false;
   if(state.studyWindowLocalFacing.sqrMagnitude<.25f) return false;
   localPosition=state.studyWindowLocalPosition;localFacing=state.studyWindowLocalFacing.normalized;return true;
  }
  public static void SaveStudyWindowPlacement(Vector3 localPosition,Vector3 localFacing)
  {
   EnsureSlot();
   if(state==null || !IsHost) return;
   state.studyWindowMoved=true;state.studyWindowLocalPosition=localPosition;state.studyWindowLocalFacing=localFacing.normalized;
   WriteSlot();CozyRoomPlugin.Log?.LogInfo("[CozyWindow] Saved study window wall placement in "+activeSlot);
  }

  /// <summary>
  /// Replaces null lists and arrays, then sizes the theme arrays to the room list so that an index
  /// from RoomIds is always valid. Array.Resize keeps existing entries and drops extra ones;
  /// wallpaper is sized one longer than the room list, flooring exactly to it.
  /// </summary>
  internal static void ResizeArrays()
  {
   if(state==null)return;
   if(state.purchasedFurniture==null)state.purchasedFurniture=new List<FurnitureSave>();
   if(state.builtInFurniture==null)state.builtInFurniture=new List<FurnitureSave>();
   if(state.looseItems==null)state.looseItems=new List<LooseItemSave>();
   if(state.wallpaper==null)state.wallpaper=new string[CozyRoomThemes.RoomIds.Length];
   if(state.flooring==null)state.flooring=new string[CozyRoomThemes.RoomIds.Length];
   Array.Resize(ref state.wallpaper,CozyRoomThemes.RoomIds.Length+1);
   Array.Resize(ref state.flooring,CozyRoomThemes.RoomIds.Length);
  }

  /// <summary>
  /// Scans every loaded assembly for a type named ES3 and returns the first public static method
  /// with the given name, genericness and argument count whose first and last parameters are
  /// strings; null if none.
  /// </summary>
  static System.Reflection.MethodInfo FindEs3Method(string name,bool generic,int argCount)
  {
   foreach(var asm in AppDomain.CurrentDomain.GetAssemblies()){var t=asm.GetType("ES3",false);if(t==null)continue;
    foreach(var m in t.GetMethods(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static)){
     if(m.Name!=name||m.IsGenericMethodDefinition!=generic)continue;var p=m.GetParameters();
     if(p.Length==argCount && p[0].ParameterType==typeof(string) && p[p.Length-1].ParameterType==typeof(string))return m;
    }
   }
   return null;
  }
  /// <summary>
  /// Returns null for a missing file, missing ES3 methods, a missing key, empty JSON, a slot
  /// mismatch or an exception; null lets the JSON files decide.
  /// </summary>
  static SlotData TryReadVanillaSlot(string slot)
  {
   try{
    if(!File.Exists(Path.Combine(Application.persistentDataPath,slot)))return null;
    var exists=FindEs3Method("KeyExists",false,2);var load=FindEs3Method("Load",true,2);
    if(exists==null||load==null)return null;
    if(!(bool)exists.Invoke(null,new object[]{VanillaFurnitureStateKey,slot}))return null;
    string json=load.MakeGenericMethod(typeof(string)).Invoke(null,new object[]{VanillaFurnitureStateKey,slot}) as string;
    if(string.IsNullOrWhiteSpace(json))return null;
    SlotData data=JsonUtility.FromJson<SlotData>(json);
    if(data==null||data.slot!=slot)return null;
    CozyRoomPlugin.Log?.LogInfo("[CozyFurnitureSave] Loaded state from vanilla ES3 slot: "+slot);
    return data;
   }catch(Exception e){CozyRoomPlugin.Log?.LogWarning("[CozyFurnitureSave] ES3 load failed; JSON fallback: "+e.Message);return null;}
  }
  /// <summary>
  /// Writes only into a vanilla file that already exists, so it never creates a save on its own.
  /// </summary>
  static void TryWriteVanillaSlot(string slot,string json)
  {
   try{
    if(!File.Exists(Path.Combine(Application.persistentDataPath,slot)))return;
    var save=FindEs3Method("Save",true,3);if(save==null)return;
    save.MakeGenericMethod(typeof(string)).Invoke(null,new object[]{VanillaFurnitureStateKey,json,slot});
   }catch(Exception e){CozyRoomPlugin.Log?.LogWarning("[CozyFurnitureSave] ES3 save failed; JSON backup remains: "+e.Message);}
  }
  /// <summary>
  /// Does nothing while the vanilla save is not open or no slot is loaded. The revision is raised
  /// before serializing, so the file carries the new number. The JSON goes to a .tmp first, then
  /// File.Replace swaps it in and turns the previous file into .bak; if replace throws, any
  /// existing .bak is kept and the temp file is copied over. Finally the same JSON is mirrored into
  /// ES3. Errors are logged; the in-memory revision stays raised.
  /// </summary>
  internal static void WriteSlot(){
   if(!CozyRoomRuntime.CzState.czVanillaSaveOpen) return;
   if(state==null || string.IsNullOrEmpty(savePath))return;
   try{
    Directory.CreateDirectory(saveFolder);
    state.saveRevision++;
    string json=JsonUtility.ToJson(state,true);
    string tmp=savePath+".tmp";
    File.WriteAllText(tmp,json,Encoding.UTF8);
    if(File.Exists(savePath)){
     try{File.Replace(tmp,savePath,savePath+".bak");}
     catch(Exception replaceEx){
      string back=savePath+".bak";if(!File.Exists(back))File.Copy(savePath,back,false);
      CozyRoomPlugin.Log?.LogWarning("[CozySave103] Atomic replace unavailable; preserved .bak before fallback: "+replaceEx.Message);
      File.Copy(tmp,savePath,true);File.Delete(tmp);
     }
    }
    else File.Move(tmp,savePath);
    if(!string.IsNullOrEmpty(activeSlot))TryWriteVanillaSlot(activeSlot,json);
   }catch(Exception e){CozyRoomPlugin.Log?.LogError("[CozySave] Save failed: "+e);}
  }

  public static void RegisterPurchasedFurniture(ShopItem product,MovableCozyObject mover)
  {
   EnsureSlot();
   if(!IsHost||state==null||product==null||mover==null)return;
   if(state.purchasedFurniture==null)state.purchasedFurniture=new List<FurnitureSave>();
   // A new GUID per purchase keeps two copies of one product as separate records.
   string instanceId=Guid.NewGuid().ToString("N");
   mover.purchasedFurnitureInstanceId=instanceId;
   var record=new FurnitureSave{instanceId=instanceId,productId=product.id};
   CaptureFurniture(record,mover.transform);
   state.purchasedFurniture.Add(record);
   WriteSlot();
   CozyRoomPlugin.Log?.LogInfo("[CozyFurnitureSave] Purchased and saved "+product.id+" instance="+instanceId);
  }

  /// <summary>
  /// Updates the first record with the mover's instance ID; a mover with no matching record is
  /// ignored and nothing is written.
  /// </summary>
  public static void SavePurchasedFurniture(MovableCozyObject mover,bool isStored)
  {
   if(mover==null||string.IsNullOrEmpty(mover.purchasedFurnitureInstanceId))return;
   EnsureSlot();
   if(!IsHost||state==null||state.purchasedFurniture==null)return;
   foreach(var record in state.purchasedFurniture){
    if(record==null||record.instanceId!=mover.purchasedFurnitureInstanceId)continue;
    CaptureFurniture(record,mover.transform);
    record.inStorage=isStored;
    WriteSlot();
    CozyRoomPlugin.Log?.LogInfo("[CozyFurnitureSave] Saved "+record.productId+" at "+record.position);
    return;
   }
  }

  /// <summary>
  /// Uses the active room as frame when the object sits under it, otherwise the ship elevator. For
  /// example, with an unrotated elevator at (10,0,0) an object at (12,1,0) is stored as (2,1,0).
  /// Without a StartOfRound the space is still "ship" but world values are stored.
  /// </summary>
  static void CaptureFurniture(FurnitureSave record,Transform t)
  {
   Transform space=null;
   if(CozyRoomPlugin.ActiveRoomInstance!=null && t.IsChildOf(CozyRoomPlugin.ActiveRoomInstance.transform)){record.space="room";space=CozyRoomPlugin.ActiveRoomInstance.transform;}
   else{record.space="ship";if(StartOfRound.Instance!=null)space=StartOfRound.Instance.elevatorTransform;}
   if(space!=null){
    record.position=space.InverseTransformPoint(t.position);record.rotation=Quaternion.Inverse(space.rotation)*t.rotation;
   }else{
    record.position=t.position;record.rotation=t.rotation;
   }
  }

  /// <summary>
  /// True while RestorePurchasedFurniture spawns objects; it blocks re-entry,
  /// SaveFurniturePlacement and snapshots, so poses set during a restore do not overwrite records.
  /// </summary>
  static bool restoringFurniture;
  public static void RestorePurchasedFurniture()
  {
   EnsureSlot();
   if(!IsHost||state==null||CozyRoomPlugin.ActiveRoomInstance==null||restoringFurniture)return;
   GameObject room=CozyRoomPlugin.ActiveRoomInstance;
   // Runs once per room instance and slot; a new room or a slot change triggers a full respawn.
   if(restoredFurnitureRoom==room && restoredFurnitureSlot==activeSlot)return;
   restoringFurniture=true;
   try{
    // FindObjectsOfTypeAll also finds inactive movers, so every existing purchased piece is
    // removed before the records are respawned.
    foreach(var stale in Resources.FindObjectsOfTypeAll<MovableCozyObject>()){
     if(stale==null||string.IsNullOrEmpty(stale.purchasedFurnitureInstanceId))continue;
     // Destroy takes effect later in the frame; deactivating first hides the object at once.
     stale.gameObject.SetActive(false);UnityEngine.Object.Destroy(stale.gameObject);
    }
    int restored=0;
    foreach(var saved in state.purchasedFurniture){
     // Records with no ID, an unknown product, a failed spawn or an unresolvable frame are skipped
     // but stay in `state`.
     if(saved==null||string.IsNullOrEmpty(saved.instanceId)||string.IsNullOrEmpty(saved.productId))continue;
     ShopItem product=CozyCatalog.AllItems.Find(x=>x.id==saved.productId);
     if(product==null)continue;
     GameObject obj=CozyRoomManager.SpawnFurnitureObject(product,false);
     if(obj==null)continue;
     MovableCozyObject mover=obj.GetComponent<MovableCozyObject>();
     if(mover!=null)mover.purchasedFurnitureInstanceId=saved.instanceId;
     if(!ApplyFurniturePose(obj.transform,saved)){obj.SetActive(false);UnityEngine.Object.Destroy(obj);continue;}
     if(mover!=null)CozyStorageManager.RestoreObjectState(mover,saved.inStorage);
     restored++;
    }
    // Marked done even when pieces were skipped, so they are not retried until the room or slot
    // changes.
    restoredFurnitureRoom=room;restoredFurnitureSlot=activeSlot;
    CozyRoomPlugin.Log?.LogInfo("[CozyFurnitureSave] Restored "+restored+" purchased furniture pieces for "+activeSlot);
   }finally{restoringFurniture=false;}
  }

  /// <summary>
  /// False when no NetworkManager exists, so every host-only path is inactive in menus.
  /// </summary>
  public static bool IsHost{get{NetworkManager nm=NetworkManager.Singleton;return nm!=null&&nm.IsHost;}}
  public static string GetStyleUnlockKey(string roomId,string kind,string productId)
  {
   // For example ("living","wall","blue") gives "style:living:wall:blue".
   return "style:"+roomId+":"+kind+":"+productId;
  }
  public static bool HasUnlocked(string id)
  {
   EnsureSlot();
   if(state==null||string.IsNullOrEmpty(id))return false;
   // Wrapping the list in pipes makes matches whole-token: in "a|abc", "abc" matches while "ab"
   // does not.
   return("|"+(state.unlockedIds??"").Trim('|')+"|").Contains("|"+id+"|");
  }
  public static void MarkUnlocked(string id)
  {
   // An ID that is already present is not added again; the new ID is appended after stray edge
   // pipes are trimmed.
   if(HasUnlocked(id)||state==null||string.IsNullOrEmpty(id))return;
   state.unlockedIds=string.IsNullOrEmpty(state.unlockedIds)?id:state.unlockedIds.Trim('|')+"|"+id;
   WriteSlot();
  }
  public static string GetRoomChoice(string roomId,string kind)
  {
   EnsureSlot();if(state==null)return"";
   int i=Array.IndexOf(CozyRoomThemes.RoomIds,roomId);if(i<0)return"";
   ResizeArrays();
   // Any kind other than "wall" reads the floor array; an unknown room or an unset entry gives "".
   string value=kind=="wall"?state.wallpaper[i]:state.flooring[i];
   return value??"";
  }
  // A guest has no host save file. Start from an empty profile so every client
  // converges on the host's synchronized live room state.
  internal static void PrepareGuestMultiplayerState()
  {
   // EnsureSlot returns at once on a guest, so this blank record stays in use and is filled only
   // by the ApplyGuest methods.
   if(IsHost)return;
   state=new SlotData();activeSlot=null;activeRound=null;
   CozyRoomPlugin.Log?.LogInfo("[CozyMP] Awaiting host room state; the guest's private profile was not loaded.");
  }

  /// <summary>
  /// Guest only; stores the host's choice in memory without writing a file, ignores an unknown
  /// room, an unknown kind or an unchanged value, and repaints only when the room exists.
  /// </summary>
  internal static void ApplyGuestRoomChoice(string roomId,string kind,string productId)
  {
   if(IsHost)return;
   EnsureSlot();if(state==null) state=new SlotData();
   int index=Array.IndexOf(CozyRoomThemes.RoomIds,roomId);if(index<0)return;
   ResizeArrays();
   string[] values=kind=="wall"?state.wallpaper:kind=="floor"?state.flooring:null;
   if(values==null || values[index]==productId)return;
   values[index]=productId;
   if(CozyRoomPlugin.ActiveRoomInstance!=null){
    if(kind=="wall")CozyRoomThemes.ApplyWallpaper(roomId,productId);
    else CozyRoomThemes.ApplyFloor(roomId,productId);
   }
  }

  /// <summary>
  /// Guest only; adds the ID in memory with the same whole-token test HasUnlocked uses.
  /// </summary>
  internal static void ApplyGuestUnlock(string id)
  {
   if(IsHost || string.IsNullOrEmpty(id))return;
   EnsureSlot();if(state==null)state=new SlotData();
   string bag="|"+(state.unlockedIds??"").Trim('|')+"|";
   if(!bag.Contains("|"+id+"|"))
    state.unlockedIds=string.IsNullOrEmpty(state.unlockedIds)?id:state.unlockedIds.Trim('|')+"|"+id;
  }

  /// <summary>
  /// Host only; an unknown room or a kind other than "wall"/"floor" returns without writing.
  /// </summary>
  public static void SetRoomChoice(string roomId,string kind,string productId)
  {
   EnsureSlot();if(state==null||!IsHost)return;
   int i=Array.IndexOf(CozyRoomThemes.RoomIds,roomId);if(i<0)return;
   ResizeArrays();
   if(kind=="wall")state.wallpaper[i]=productId;else if(kind=="floor")state.flooring[i]=productId;else return;
   WriteSlot();
  }
  // Arms the checkpoint that the plug-in's Update writes 2 s later. Purchases inside that window
  // share the one write, and a pending checkpoint is never pushed further out.
  public static void SavePurchaseCheckpoint(){if(CozyRoomRuntime.CzState.czCheckpointDue<=0f)CozyRoomRuntime.CzState.czCheckpointDue=Time.unscaledTime+2f;}

  // Shop items are paid with vanilla terminal credits; the host debits them and
  // syncs the new balance through the terminal's own RPC.
  public static bool TryCharge(int amount)
  {
   // Fails without charging for non-hosts, negative amounts, a missing terminal or too few
   // credits.
   if(!IsHost||amount<0)return false;
   Terminal t=UnityEngine.Object.FindObjectOfType<Terminal>();
   if(t==null||t.groupCredits<amount)return false;
   // For example, 1,200 credits and a 500 charge set the balance to 700 locally, then sync it with
   // the dropship item count unchanged.
   int next=t.groupCredits-amount;
   t.groupCredits=next;
   t.SyncGroupCreditsServerRpc(next,t.numberOfItemsInDropship);
   return true;
  }
  /// <summary>
  /// Reads 0 when no terminal exists.
  /// </summary>
  public static int Credits{get{Terminal t=UnityEngine.Object.FindObjectOfType<Terminal>();return t==null?0:t.groupCredits;}}

  /// <summary>
  /// Sets the computer's stored flag used by RestoreBuiltInFurniture when the computer has no
  /// built-in record.
  /// </summary>
  public static void MarkStored(bool value)
  {
   EnsureSlot();if(state==null)return;
   state.inStorage=value;WriteSlot();
  }

  /// <summary>
  /// Handles only the three exact inputs. It returns true even when the vanilla purchase node is
  /// missing, so the terminal shows the explanation node.
  /// </summary>
  public static bool TryTerminalCommand(Terminal terminal,string input,out TerminalNode output)
  {
   output=null;
   if(input!="computer"&&input!="computer buy"&&input!="buy computer")return false;
   if(CozyNativeFurnitureBridge.NativeSpecialFurniture.TryOpenVanillaPurchase("shopping_computer",terminal,out output))
    return true;
   output=ScriptableObject.CreateInstance<TerminalNode>();
   output.displayText="\n\n[CozyRoom] The vanilla shopping-computer BUY node is not ready. Check LethalLib registration; no credits were charged.\n\n";
   output.clearPreviousText=true;
   return true;
  }

  /// <summary>
  /// Throttled to every 0.4 s: loads the slot, restores the layout and ticks the item bridge; the
  /// host also snapshots placements every 12 s.
  /// </summary>
  public static void UpdateComputerSpawn()
  {
   if(Time.unscaledTime<nextComputerTick)return;nextComputerTick=Time.unscaledTime+0.4f;
   EnsureSlot();RestoreFurnitureLayout();CozyVanillaItemBridge.Tick();
   if(IsHost && Time.unscaledTime>=nextFurnitureSnapshot)
   {
    nextFurnitureSnapshot=Time.unscaledTime+12f;
    SnapshotPlacedFurniture();
   }
  }

  /// <summary>
  /// Only asks the native bridge for the purchased computer once that bridge reports ready.
  /// </summary>
  static void TrySpawnComputer()
  {
   if(CozyNativeFurnitureBridge.NativeSpecialFurniture.NativeReady)
    CozyNativeFurnitureBridge.NativeSpecialFurniture.EnsurePurchasedComputer();
  }

  /// <summary>
  /// Uses the bundled model when available, otherwise the built-in desk, then adds the shop sound,
  /// the UI and a child trigger box; pressing E on that box forwards the player to the UI.
  /// </summary>
  public static void BuildShoppingComputerVisual(GameObject root)
  {
   if(TrySpawnCustomModel(root.transform)==null)CozyRoomRuntime.CzState.CzLaptopDesk(root.transform);
   root.AddComponent<CozyShopUISound>();
   CozyComputerUI ui=root.AddComponent<CozyComputerUI>();

   GameObject colliderObj=new GameObject("Computer_E_Interact");
   colliderObj.transform.SetParent(root.transform,false);
   colliderObj.transform.localPosition=new Vector3(-0.09f,1.57f,-0.13f);
   // Falls back to layer 0 when the InteractableObject layer is not defined.
   int il=LayerMask.NameToLayer("InteractableObject");colliderObj.layer=il>=0?il:0;colliderObj.tag="InteractTrigger";
   var box=colliderObj.AddComponent<BoxCollider>();box.size=new Vector3(1.08f,0.72f,0.85f);box.isTrigger=true;
   var trigger=colliderObj.AddComponent<InteractTrigger>();InteractTrigger ac=trigger;
   trigger.hoverIcon=TeleportPatches.GetTransparentHoverSprite();trigger.disabledHoverIcon=TeleportPatches.GetTransparentHoverSprite();
   ac.hoverIcon=TeleportPatches.GetTransparentHoverSprite();ac.disabledHoverIcon=TeleportPatches.GetTransparentHoverSprite();
   ac.hoverTip="[E] 인터넷 열기";ac.interactable=true;ac.holdInteraction=false;ac.oneHandedItemAllowed=true;ac.twoHandedItemAllowed=true;
   if(ac.onInteract==null)ac.onInteract=new InteractEvent();
   ac.onInteract.AddListener((PlayerControllerB player)=>ui.OnInteractPC(player));
  }

  static void ReleaseComputerReferenceForSlotChange()
  {
   // Objects owned by the native bridge are left alive; only the reference is dropped.
   if(computer!=null && computer.GetComponent<CozyNativeFurnitureBridge.NativeSpecialInstance>()==null) UnityEngine.Object.Destroy(computer);
   computer=null;
  }

  public static void AttachNativeComputer(GameObject root)
  {
   computer=root;
   if(root!=null) CozyRoomLighting.PrepareImportedFurniture(root);
  }

  /// <summary>
  /// The bundle is loaded once and cached; a missing file returns null and is checked again on the
  /// next call.
  /// </summary>
  static GameObject TrySpawnCustomModel(Transform parent)
  {
   try{
    if(computerBundle==null){
     string dir=Path.GetDirectoryName(typeof(CozyRoomPlugin).Assembly.Location);
     string path=Path.Combine(dir,"Assets","Computer","cozycomputer");
     if(!File.Exists(path))return null;
     computerBundle=AssetBundle.LoadFromFile(path);
    }
    if(computerBundle==null)return null;
    GameObject prefab=computerBundle.LoadAsset<GameObject>("CozyComputer");
    if(prefab==null)return null;
    GameObject inst=UnityEngine.Object.Instantiate(prefab,parent,false);
    inst.name="Imported_CozyComputer";inst.transform.localPosition=Vector3.zero;
    return inst;
   }catch(Exception e){CozyRoomPlugin.Log?.LogWarning("[CozyComputer] Custom model unavailable: "+e.Message);return null;}
  }

  public static void RestorePurchasedMusic()
  {
   // Unlocks only tracks whose ID is in the unlock list and whose audio is available.
   foreach(var track in CozyMusicPlayer.TrackNames)
    if(HasUnlocked(track.Key)&&CozyMusicPlayer.IsTrackAudioAvailable(track.Key))CozyMusicPlayer.UnlockTrack(track.Key,track.Value);
  }

  // A local registry of fired company IDs per slot, so a recreated save never
  // reloads the old company's layout.
  static string RetiredCompanyList(string slot){return Path.Combine(saveFolder,"RetiredCompanyIDs_"+SafeSlot(slot)+".txt");}
  /// <summary>
  /// Compares each trimmed line with the ID exactly (ordinal); a missing list, an empty argument or
  /// a read error gives false.
  /// </summary>
  internal static bool IsRetiredCompanySaveId(string slot,string identity)
  {
   if(string.IsNullOrEmpty(slot) || string.IsNullOrEmpty(identity)) return false;
   try{
    string list=RetiredCompanyList(slot);
    if(!File.Exists(list))return false;
    foreach(string line in File.ReadAllLines(list)) if(string.Equals(line.Trim(),identity,StringComparison.Ordinal)) return true;
   }catch(Exception e){CozyRoomPlugin.Log?.LogWarning("[SaveFix033] Retirement lookup: "+e.Message);}
   return false;
  }
  static void RetireCompanySaveId(string slot,string identity)
  {
   // Appends the ID once; already-retired or empty IDs are skipped.
   if(string.IsNullOrEmpty(slot) || string.IsNullOrEmpty(identity) || IsRetiredCompanySaveId(slot,identity)) return;
   try{Directory.CreateDirectory(saveFolder);File.AppendAllText(RetiredCompanyList(slot),identity+Environment.NewLine);CozyRoomPlugin.Log?.LogWarning("[SaveFix033] Marked FIRED company ID as retired for "+slot);}
   catch(Exception e){CozyRoomPlugin.Log?.LogError("[SaveFix033] Could not record fired company ID: "+e);}   
  }
  /// <summary>
  /// A candidate matches only with the same slot, a known schema, a non-retired ID and a vanilla ID
  /// equal to the current one; with no current vanilla ID the save creation time must agree within
  /// one second instead.
  /// </summary>
  static bool MatchesSave(SlotData candidate,string slot,string id,long birth)
  {
   if(candidate==null||candidate.slot!=slot)return false;
   if(candidate.schemaVersion!=224 && candidate.schemaVersion!=225 && candidate.schemaVersion!=226)return false;
   if(IsRetiredCompanySaveId(slot,candidate.vanillaSaveId)) return false;
   // With a current vanilla ID, a candidate that has no ID is rejected even if its creation time
   // matches.
   if(!string.IsNullOrEmpty(id)){if(!string.IsNullOrEmpty(candidate.vanillaSaveId)&&string.Equals(candidate.vanillaSaveId,id,StringComparison.Ordinal))return true;return false;}
   // A 0 birth or 0 stored time never matches, so a record with neither ID nor time is always
   // rejected.
   return birth>0L && candidate.originalSaveCreatedTicks>0L && Math.Abs(candidate.originalSaveCreatedTicks-birth)<=10000000L;
  }

  /// <summary>
  /// A non-matching backup keeps the primary and a non-matching (or null) primary yields the
  /// backup. Otherwise the copy with more purchased furniture wins, then the higher saveRevision,
  /// with ties going to the primary: 3 vs 5 records picks the backup, and 4 vs 4 with revisions 40
  /// vs 41 also picks the backup.
  /// </summary>
  static SlotData SelectLatestSlot(SlotData primary,SlotData backup,string slot,string id,long birth)
  {
   if(!MatchesSave(backup,slot,id,birth))return primary;
   if(!MatchesSave(primary,slot,id,birth))return backup;
   int primaryCount=primary.purchasedFurniture==null?0:primary.purchasedFurniture.Count;
   int backupCount=backup.purchasedFurniture==null?0:backup.purchasedFurniture.Count;
   if(backupCount>primaryCount){CozyRoomPlugin.Log?.LogWarning("[SaveFix032] Recovered "+backupCount+" purchased furniture item(s) from local JSON instead of stale ES3 "+primaryCount+" in "+slot);return backup;}
   if(primaryCount>backupCount){CozyRoomPlugin.Log?.LogInfo("[SaveFix032] Keeping richer ES3 purchase state "+primaryCount+" vs JSON="+backupCount+" for "+slot);return primary;}
   if(backup.saveRevision>primary.saveRevision){CozyRoomPlugin.Log?.LogInfo("[CozyFurnitureSave] Using latest JSON layout revision "+backup.saveRevision);return backup;}
   return primary;
  }

  internal static void ResetForVanillaCompany()
  {
   // The fired ID is taken before `state` is cleared, retired for the slot, and then replaced in
   // the vanilla file by RotateIdentityAfterVanillaReset.
   blockedFiredSaveId=state==null?null:state.vanillaSaveId;
   RetireCompanySaveId(activeSlot??DetectSlot(),blockedFiredSaveId);
   RotateIdentityAfterVanillaReset();
   // A null savePath makes WriteSlot a no-op until EnsureSlot loads again, and the null
   // activeRound forces that reload.
   state=null;activeSlot=null;activeRound=null;savePath=null;initializedWithoutVanillaFile=true;freshCompanyCleanupAuthorized=true;
   restoredFurnitureRoom=null;restoredFurnitureSlot=null;layoutGeneration++;builtInObjects.Clear();ResetLooseSession();
   ReleaseComputerReferenceForSlotChange();
   CozyRoomPlugin.Log?.LogWarning("[VanillaLifecycle0326] Core furniture save cache reset with vanilla company.");
  }

  // When vanilla fires a company, back up the vanilla slot and give it a new
  // private save GUID so the old layout cannot reload.
  static void RotateIdentityAfterVanillaReset()
  {
   string slot=DetectSlot();
   if(string.IsNullOrEmpty(slot))return;
   string vanilla=Path.Combine(Application.persistentDataPath,slot);
   if(!File.Exists(vanilla))return;
   try{
    // Stops early when no ES3 type is loaded; the backup is taken before the ID key is
    // overwritten.
    var save=FindTypeByName("ES3")==null?null:FindEs3Method("Save",true,3);
    if(save==null)return;
    string backupDir=Path.Combine(saveFolder,"VanillaBackups");Directory.CreateDirectory(backupDir);
    string copy=Path.Combine(backupDir,SafeSlot(slot)+"_before_firing_"+DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff")+".bak");
    File.Copy(vanilla,copy,false);
    string next=Guid.NewGuid().ToString("N");
    save.MakeGenericMethod(typeof(string)).Invoke(null,new object[]{VanillaIdKey,next,slot});
    CozyRoomPlugin.Log?.LogWarning("[VanillaLifecycle0326] Rotated CozyRoom save GUID after firing; prior company layout cannot reload.");
   }catch(Exception e){CozyRoomPlugin.Log?.LogError("[VanillaLifecycle0326] Could not rotate save GUID (safe session-only fallback): "+e.Message);}
  }

  /// <summary>
  /// Returns the first loaded assembly's type with that exact name.
  /// </summary>
  static Type FindTypeByName(string name)
  {
   foreach(var asm in AppDomain.CurrentDomain.GetAssemblies()){var t=asm.GetType(name,false);if(t!=null)return t;}
   return null;
  }

  /// <summary>
  /// True when a non-deleted built-in record's ID contains the study-desk name fragment, compared
  /// case-insensitively.
  /// </summary>
  public static bool ShouldSpawnLegacyStudyDesk()
  {
   EnsureSlot();
   if(state==null||state.builtInFurniture==null)return false;
   foreach(var s in state.builtInFurniture)
    if(s!=null&&!s.deleted&&s.instanceId!=null&&s.instanceId.IndexOf("Cute_Desk_Setup_PolyDavid",StringComparison.OrdinalIgnoreCase)>=0)return true;
   return false;
  }

  public static bool HasPersistedStoredFurniture()
  {
   EnsureSlot();if(!IsHost||state==null)return false;
   // Checks built-ins first, then purchases; deleted records never count.
   if(state.builtInFurniture!=null)foreach(var s in state.builtInFurniture)if(s!=null&&s.inStorage&&!s.deleted)return true;
   if(state.purchasedFurniture!=null)foreach(var s in state.purchasedFurniture)if(s!=null&&s.inStorage&&!s.deleted)return true;
   return false;
  }

  /// <summary>
  /// Gives each non-purchased mover under the room a path ID in which each segment carries a count
  /// of earlier siblings with the same name. For example, the second "Shelf" under "Living" becomes
  /// "room/Living[0]/Shelf[1]/". Renaming or reordering siblings changes the ID, so the old record
  /// no longer applies.
  /// </summary>
  public static void RegisterRoomFurniture(GameObject room)
  {
   if(room==null)return;
   var items=new List<KeyValuePair<string,MovableCozyObject>>();
   foreach(MovableCozyObject mover in room.GetComponentsInChildren<MovableCozyObject>(true)){
    if(!string.IsNullOrEmpty(mover.purchasedFurnitureInstanceId))continue;
    // Depth-aware ID: repeated object names must not collapse into one
    // shared save path and silently lose their independent locations.
    string path="";
    for(Transform c=mover.transform;c!=null && c!=room.transform;c=c.parent){int ordinal=0;if(c.parent!=null)for(int i=0;i<c.GetSiblingIndex();i++)if(c.parent.GetChild(i).name==c.name)ordinal++;path=c.name+"["+ordinal+"]/"+path;}
    items.Add(new KeyValuePair<string,MovableCozyObject>("room/"+path,mover));
   }
   // IDs are all built before registering, since registering can move objects out of the hierarchy
   // being walked.
   foreach(var item in items)RegisterBuiltInFurniture(item.Key,item.Value);
  }

  public static void RegisterBuiltInFurniture(string id,MovableCozyObject mover)
  {
   if(mover==null||string.IsNullOrEmpty(id))return;
   EnsureSlot();mover.builtInFurnitureId=id;
   // The study desk goes into storage once per slot, on its first registration by the host.
   if(IsHost&&state!=null&&id.IndexOf("Cute_Desk_Setup_PolyDavid",StringComparison.OrdinalIgnoreCase)>=0&&!state.pinkDeskInitialStorageApplied){
    var saved=state.builtInFurniture.Find(x=>x!=null&&x.instanceId==id);
    if(saved==null){saved=new FurnitureSave{instanceId=id};CaptureFurniture(saved,mover.transform);state.builtInFurniture.Add(saved);}
    // A deleted desk is not put back into storage, but the once-only flag is set either way.
    if(!saved.deleted)saved.inStorage=true;state.pinkDeskInitialStorageApplied=true;WriteSlot();
    CozyRoomPlugin.Log?.LogInfo("[StudyDesk] First storage activation saved in slot "+activeSlot);
   }
   BuiltInRegistration entry;
   if(!builtInObjects.TryGetValue(id,out entry)||entry.mover!=mover){
    // The baseline is captured from the pose at registration, before any restore moves the object,
    // and serves as its layout when the slot has no record.
    var baseline=new FurnitureSave{instanceId=id};
    CaptureFurniture(baseline,mover.transform);
    entry=new BuiltInRegistration{mover=mover,defaultPlacement=baseline};builtInObjects[id]=entry;
   }
   RestoreBuiltInFurniture(entry);
  }
  static void RestoreBuiltInFurniture(BuiltInRegistration entry)
  {
   // Skips entries already restored in this generation, which keeps repeated recovery passes
   // cheap.
   if(!IsHost||state==null||entry.mover==null||entry.restoredGeneration==layoutGeneration)return;
   var saved=state.builtInFurniture.Find(x=>x!=null&&x.instanceId==entry.mover.builtInFurnitureId);
   var placement=saved??entry.defaultPlacement;
   // A deleted built-in is hidden and removed from storage instead of being placed.
   if(saved!=null && saved.deleted){
    CozyStorageManager.RemoveStoredObject(entry.mover);entry.mover.gameObject.SetActive(false);
    entry.restoredGeneration=layoutGeneration;return;
   }
   // If the frame is missing, restoredGeneration stays old and the next recovery pass tries again.
   if(!ApplyFurniturePose(entry.mover.transform,placement))return;
   // A recorded entry uses its own stored flag; without one, only the shopping computer falls back
   // to state.inStorage.
   bool storedNow=saved!=null?saved.inStorage:entry.mover.builtInFurnitureId=="shopping_computer" && state.inStorage;
   CozyStorageManager.RestoreObjectState(entry.mover,storedNow);
   entry.restoredGeneration=layoutGeneration;
   if(saved!=null)CozyRoomPlugin.Log?.LogInfo("[CozyFurnitureSave] Restored built-in "+saved.instanceId+" at "+saved.position);
  }
  // Returns false for a clean pre-save start (for example, legacy fixed desk).
  public static bool HasSavedBuiltInPlacement(string id)
  {
   EnsureSlot();
   if(state==null||state.builtInFurniture==null||string.IsNullOrEmpty(id))return false;
   // Deleted records do not count as a saved placement.
   return state.builtInFurniture.Exists(x=>x!=null && !x.deleted && x.instanceId==id);
  }
  /// <summary>
  /// Resolves the frame named by saved.space and returns false when it does not exist yet.
  /// </summary>
  static bool ApplyFurniturePose(Transform target,FurnitureSave saved)
  {
   Transform space=saved.space=="room"?(CozyRoomPlugin.ActiveRoomInstance!=null?CozyRoomPlugin.ActiveRoomInstance.transform:null):(StartOfRound.Instance!=null?StartOfRound.Instance.elevatorTransform:null);
   if(space==null)return false;
   // An already-spawned network object is moved in world space instead of
   // being reparented.
   var networked=target.GetComponent<NetworkObject>();
   if(networked!=null && networked.IsSpawned){
    target.SetPositionAndRotation(space.TransformPoint(saved.position),space.rotation*saved.rotation);
    return true;
   }
   // Other objects are reparented into the frame and given the saved local pose directly.
   target.SetParent(space,false);
   target.localPosition=saved.position;target.localRotation=saved.rotation;
   return true;
  }
  static void RestoreFurnitureLayout()
  {
   if(!IsHost||state==null||StartOfRound.Instance==null)return;
   // Runs at most once per second unless a new generation arrived.
   if(lastLayoutRecoveryGeneration==layoutGeneration && Time.unscaledTime<nextLayoutRecovery)return;
   lastLayoutRecoveryGeneration=layoutGeneration;
   nextLayoutRecovery=Time.unscaledTime+1.0f;
   // The room is needed when there are purchases or a built-in record lives in the room, and it is
   // spawned only if it is missing and the ship exists.
   bool needsRoom=(state.purchasedFurniture.Count>0 || state.builtInFurniture.Exists(x=>x!=null&&(x.space=="room"||(x.instanceId!=null&&x.instanceId.StartsWith("room/",StringComparison.Ordinal))))) && CozyRoomPlugin.ActiveRoomInstance==null && StartOfRound.Instance.elevatorTransform!=null;
   if(needsRoom && GameNetworkManager.Instance!=null && GameNetworkManager.Instance.localPlayerController!=null)
    CozyRoomManager.EnsureHideoutSpawned();
   // Built-ins are restored before purchased furniture.
   foreach(var entry in builtInObjects.Values)RestoreBuiltInFurniture(entry);RestorePurchasedFurniture();
  }

  /// <summary>
  /// Only the shopping computer and ship entrance door take this path. After writing, it re-reads
  /// the JSON from disk and compares space, position (1 mm) and angle (0.1 degrees); if WriteSlot
  /// skipped the write, the older file fails this check and an error is logged.
  /// </summary>
  public static void SaveConfirmedSpecialPlacement(MovableCozyObject mover)
  {
   if(mover==null)return;string id=mover.builtInFurnitureId;
   if(id!="shopping_computer"&&id!="ship_entrance_door")return;
   EnsureSlot();
   if(!IsHost||state==null||string.IsNullOrEmpty(activeSlot)){
    CozyRoomPlugin.Log?.LogWarning("[SpecialFix2486] Cannot commit "+id+": no active vanilla save slot/host.");
    return;
   }
   if(state.builtInFurniture==null)state.builtInFurniture=new List<FurnitureSave>();
   var saved=state.builtInFurniture.Find(x=>x!=null&&x.instanceId==id);
   if(saved==null){saved=new FurnitureSave{instanceId=id};state.builtInFurniture.Add(saved);}
   CaptureFurniture(saved,mover.transform);
   // Committing a placement takes the object out of storage and undoes a deletion.
   saved.inStorage=false;saved.deleted=false;
   WriteSlot();
   try{
    var check=JsonUtility.FromJson<SlotData>(File.ReadAllText(savePath,Encoding.UTF8));
    var disk=check==null?null:check.builtInFurniture?.Find(x=>x!=null&&x.instanceId==id);
    if(disk==null||disk.space!=saved.space||Vector3.Distance(disk.position,saved.position)>.001f||Quaternion.Angle(disk.rotation,saved.rotation)>.1f){
     CozyRoomPlugin.Log?.LogError("[SpecialFix2486] CORE VERIFY FAILED "+id+" at "+savePath);return;
    }
    CozyRoomPlugin.Log?.LogInfo("[SpecialFix2486] COMMITTED core "+id+" slot="+activeSlot+" local="+saved.position+" revision="+check.saveRevision+" file="+savePath);
   }catch(Exception e){CozyRoomPlugin.Log?.LogError("[SpecialFix2486] CORE VERIFY ERROR "+id+": "+e);}
  }

  public static void SaveFurniturePlacement(MovableCozyObject mover,bool inStorage)
  {
   // Ignored while purchased furniture is being restored, so spawn poses are not saved.
   if(mover==null || restoringFurniture)return;
   EnsureSlot();
   if(!IsHost||state==null)return;
   if(!string.IsNullOrEmpty(mover.purchasedFurnitureInstanceId)){
    SavePurchasedFurniture(mover,inStorage);
    return;
   }
   string id=mover.builtInFurnitureId;
   // Placing either special object uses the verified commit; storing them goes through the generic
   // path below.
   if(!inStorage&&(id=="shopping_computer"||id=="ship_entrance_door")){SaveConfirmedSpecialPlacement(mover);return;}
   BuiltInRegistration entry;
   // Saves only for the registered mover already restored in this generation, so a default pose
   // cannot overwrite a saved layout before restore.
   if(string.IsNullOrEmpty(id)||!builtInObjects.TryGetValue(id,out entry)||entry.mover!=mover||entry.restoredGeneration!=layoutGeneration)return;
   var saved=state.builtInFurniture.Find(x=>x!=null&&x.instanceId==id);
   if(saved==null){saved=new FurnitureSave{instanceId=id};state.builtInFurniture.Add(saved);}
   CaptureFurniture(saved,mover.transform);saved.inStorage=inStorage;WriteSlot();
   CozyRoomPlugin.Log?.LogInfo("[CozyFurnitureSave] Saved built-in "+id+" at "+saved.position);
  }

  /// <summary>
  /// Allowed only for pieces that are in storage. A purchased record is removed outright; a
  /// built-in keeps its record, flagged as deleted. Returns false when nothing qualified.
  /// </summary>
  public static bool PermanentlyDeleteStoredFurniture(MovableCozyObject mover)
  {
   if(mover==null)return false;
   EnsureSlot();
   if(!IsHost||state==null)return false;
   string purchasedId=mover.purchasedFurnitureInstanceId;
   if(!string.IsNullOrEmpty(purchasedId)){
    if(state.purchasedFurniture==null)return false;
    int removed=state.purchasedFurniture.RemoveAll(x=>x!=null && x.instanceId==purchasedId && x.inStorage);
    if(removed==0)return false;
   }else{
    string id=mover.builtInFurnitureId;
    if(string.IsNullOrEmpty(id))return false;
    var saved=state.builtInFurniture.Find(x=>x!=null&&x.instanceId==id);
    if(saved==null){saved=new FurnitureSave{instanceId=id};CaptureFurniture(saved,mover.transform);state.builtInFurniture.Add(saved);}
    if(!saved.inStorage||saved.deleted)return false;
    // Built-ins keep their placement record; only the payload is marked deleted.
    saved.deleted=true;saved.inStorage=false;
   }
   WriteSlot();
   CozyRoomPlugin.Log?.LogInfo("[CozyStorage] Permanently deleted furniture "+mover.objectDisplayName);
   return true;
  }

  static bool CaptureIfChanged(FurnitureSave saved,MovableCozyObject mover)
  {
   // Objects being moved, inactive or stored are left alone, so in-progress drags and stored
   // pieces are never captured.
   if(mover==null||mover.isBeingMoved||!mover.gameObject.activeInHierarchy||saved.inStorage)return false;
   var current=new FurnitureSave();CaptureFurniture(current,mover.transform);
   // Movement within 1 mm and 0.1 degrees counts as unchanged and causes no write.
   if(saved.space==current.space && Vector3.Distance(saved.position,current.position)<=.001f && Quaternion.Angle(saved.rotation,current.rotation)<=.1f)return false;
   saved.space=current.space;saved.position=current.position;saved.rotation=current.rotation;return true;
  }

  // Periodic safety net: records placements that changed without an explicit save.
  static void SnapshotPlacedFurniture()
  {
   // Runs only for the round the slot was loaded in and not during a restore.
   if(!IsHost||state==null||activeRound!=StartOfRound.Instance||restoringFurniture)return;
   bool changed=false;
   // Purchased pieces are compared only after they were respawned for this room and slot, to avoid
   // capturing stale objects.
   if(restoredFurnitureRoom!=null&&restoredFurnitureSlot==activeSlot){
    var allMovers=Resources.FindObjectsOfTypeAll<MovableCozyObject>();
    foreach(var saved in state.purchasedFurniture){
     if(saved==null||string.IsNullOrEmpty(saved.instanceId))continue;
     foreach(var mover in allMovers)if(mover!=null && mover.purchasedFurnitureInstanceId==saved.instanceId){changed|=CaptureIfChanged(saved,mover);break;}
    }
   }
   foreach(var saved in state.builtInFurniture){
    if(saved==null||saved.instanceId==null)continue;
    // Both special objects are skipped here because they are saved through the verified commit.
    if(saved.instanceId=="shopping_computer" || saved.instanceId=="ship_entrance_door")continue;
    BuiltInRegistration entry;
    if(builtInObjects.TryGetValue(saved.instanceId,out entry) && entry.restoredGeneration==layoutGeneration)changed|=CaptureIfChanged(saved,entry.mover);
   }
   if(changed)WriteSlot();
  }

  public static void FlushFurnitureState()
  {
   // Leave foreign saves untouched if a timer/scene overlap somehow reaches here.
   if(!IsHost||state==null||activeRound!=StartOfRound.Instance||activeSlot!=DetectSlot())return;
   // The snapshot runs before the write so captured moves land in the same file; the write happens
   // even when nothing changed and raises the revision.
   SnapshotPlacedFurniture();FlushLooseItemPositions();WriteSlot();
  }

  [Serializable] internal sealed class LooseItemSave
  {
   /// <summary>
   /// Serialized inside SlotData.looseItems.
   /// </summary>
   public string id;public int itemIndex;public int scrapValue;
   public Vector3 roomPosition;public Quaternion roomRotation;
   public int itemSaveData;
  }
  static void ResetLooseSession()
  {
  }
  static void TickLooseItemPositions()
  {
  }
  internal static void SaveLooseBeforeVanillaShipSave(){}
  static void FlushLooseItemPositions(){}
 }
}
