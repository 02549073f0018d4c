/*
 * Marks special furniture with a networked component and, on the host, saves and restores those
 * objects' poses relative to the ship. NativeSpecialInstance switches its renderers and colliders
 * with spawn state and links itself to NativeSpecialFurniture. NativeSpecialPositions finds the
 * active slot and save identity by reflection. It loads a layout from a JSON file or an ES3 key,
 * whichever has the higher revision, and applies stored poses to registered roots once per load.
 * Moves made before the save has an identity are staged in memory and merged when it appears. Tick
 * must run periodically, and ResetForNewGame isolates the previous game's identity.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Unity.Netcode;

namespace CozyNativeFurnitureBridge
{
    public class NativeSpecialInstance : NetworkBehaviour
    {
        public string key;
        /// <summary>
        /// Null means no state has been applied yet, so the first SetNetworkVisuals call always
        /// runs.
        /// </summary>
        private bool? visualsEnabled;

        internal void SetNetworkVisuals(bool visible)
        {
            if (visualsEnabled.HasValue && visualsEnabled.Value == visible) return;
            visualsEnabled = visible;
            // The true argument also reaches inactive children, so hidden parts are switched as
            // well.
            foreach (var r in GetComponentsInChildren<Renderer>(true)) if (r != null) r.enabled = visible;
            foreach (var c in GetComponentsInChildren<Collider>(true)) if (c != null) c.enabled = visible;
        }

        public override void OnNetworkSpawn()
        {
            // The shared czNsiCache is nulled on both spawn and despawn, whenever the set of live
            // instances changes.
            CozyRoomRuntime.CzState.czNsiCache = null;
            base.OnNetworkSpawn();
            // HideFlags.None makes the spawned object show in the hierarchy and be handled
            // normally by Unity.
            gameObject.hideFlags = HideFlags.None;
            SetNetworkVisuals(true);
            NativeSpecialFurniture.LinkInstance(this);
        }

        public override void OnNetworkDespawn()
        {
            CozyRoomRuntime.CzState.czNsiCache = null;
            // Visuals are hidden and the instance unlinked before the base despawn runs.
            SetNetworkVisuals(false);
            NativeSpecialFurniture.UnlinkInstance(this);
            base.OnNetworkDespawn();
        }
    }

    // Save/load only the two most fragile bridge specials: the quest portal and the deluxe laptop.
    internal static class NativeSpecialPositions
    {
        /// <summary>
        /// The layout JSON is stored under this ES3 key inside the slot's save file.
        /// </summary>
        private const string VanillaSpecialKey = "BelbeZa_CozyRoom_SpecialPositions_2484";
        private const System.Reflection.BindingFlags Flags =
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;

        /// <summary>
        /// Pose in ship-local space, so it stays valid when the ship transform moves.
        /// </summary>
        [Serializable] private sealed class Position { public string key; public Vector3 localPosition; public Quaternion localRotation; }
        /// <summary>
        /// Revision goes up by one on each successful Save and decides whether JSON or ES3 data
        /// wins on load.
        /// </summary>
        [Serializable] private sealed class Layout { public string slot; public string identity; public long revision; public List<Position> positions = new List<Position>(); }
        /// <summary>
        /// applied is true once Apply has handled this root for the current load key.
        /// </summary>
        private sealed class Root { public string key; public GameObject obj; public bool applied; }

        private static BepInEx.Logging.ManualLogSource log;
        private static readonly Dictionary<string, Root> roots = new Dictionary<string, Root>();
        private static Layout layout = new Layout();
        /// <summary>
        /// loadedKey is "slot::identity" or "slot::SESSION", and an empty value forces the next
        /// RefreshIdentity to reload.
        /// </summary>
        private static string filePath, loadedKey = "";
        private static bool dirty;
        private static float nextRefresh;
        /// <summary>
        /// Poses captured while there is no file path, kept only while the slot in stagedSlot stays
        /// active.
        /// </summary>
        private static readonly Dictionary<string, Position> staged = new Dictionary<string, Position>();
        /// <summary>
        /// blockedIdentity holds the identity of a game that was reset, and RefreshIdentity treats
        /// it as absent.
        /// </summary>
        private static string blockedIdentity, stagedSlot;

        internal static void Install(BepInEx.Logging.ManualLogSource logger)
        {
            log = logger;
            log.LogWarning("[SpecialSave0322] Save GUID-bound local ship positions for portal/laptop; never restore old slot-only records on new games.");
        }

        private static Type FindType(string name)
        {
            // The first loaded assembly that defines the type wins, and null comes back if none
            // does.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) { var t = asm.GetType(name, false); if (t != null) return t; }
            return null;
        }
        private static string FieldString(object obj, string name)
        {
            if (obj == null) return null;
            var f = obj.GetType().GetField(name, Flags | System.Reflection.BindingFlags.Instance);
            return f == null ? null : f.GetValue(obj) as string;
        }
        /// <summary>
        /// Calls EnsureSlot, then reads activeSlot and state.vanillaSaveId. It succeeds whenever
        /// the slot is non-empty, even if identity is null.
        /// </summary>
        private static bool Identify(out string slot, out string identity)
        {
            slot = identity = null;
            try
            {
                var t = FindType("CozyRoom.CozyComputerManager");
                if (t == null) return false;
                t.GetMethod("EnsureSlot", Flags)?.Invoke(null, null);
                slot = t.GetField("activeSlot", Flags)?.GetValue(null) as string;
                identity = FieldString(t.GetField("state", Flags)?.GetValue(null), "vanillaSaveId");
                return !string.IsNullOrEmpty(slot);
            }
            catch (Exception ex) { log?.LogWarning("[SpecialSave0322] Save identity lookup: " + ex.Message); return false; }
        }
        private static bool Host()
        {
            var nm = NetworkManager.Singleton;
            // Only a listening server counts as host, so clients never register, capture or save.
            return nm != null && nm.IsServer && nm.IsListening;
        }
        private static Transform Ship() { return StartOfRound.Instance == null ? null : StartOfRound.Instance.elevatorTransform; }
        private static Position Find(string key) { return layout.positions.Find(x => x != null && x.key == key); }
        private static string StoragePath(string slot, string identity)
        {
            // Invalid file-name characters in either part become '_', so a '/' in the slot yields
            // "a_b" rather than a subfolder.
            foreach (var c in System.IO.Path.GetInvalidFileNameChars()) { slot = slot.Replace(c, '_'); identity = identity.Replace(c, '_'); }
            return System.IO.Path.Combine(CozyRoomRuntime.CzState.CzMall_cd_root(), "SpecialPositions", slot + "_" + identity + ".json");
        }
        private static void RefreshIdentity()
        {
            string slot, identity;
            if (!Identify(out slot, out identity)) return;
            // Switching slots drops staged poses, so one slot's moves never merge into another.
            if (stagedSlot != slot) { staged.Clear(); stagedSlot = slot; }
            // A durable identity needs a non-empty, unblocked id and an existing slot file in
            // persistentDataPath; otherwise the layout is session-only.
            bool vanilla = !string.IsNullOrEmpty(identity) && identity != blockedIdentity
                        && System.IO.File.Exists(System.IO.Path.Combine(Application.persistentDataPath, slot));
            string key = slot + "::" + (vanilla ? identity : "SESSION");
            // Tick calls this every second, so an unchanged key returns before any file work.
            if (key == loadedKey) return;
            loadedKey = key;
            filePath = null;
            // The layout is cleared before loading, so a failed read leaves an empty layout with
            // filePath still set.
            layout = new Layout { slot = slot, identity = vanilla ? identity : null, positions = new List<Position>() };
            dirty = false;
            // Roots are reset so Tick applies the newly loaded poses to objects that already
            // exist.
            foreach (var r in roots.Values) r.applied = false; // apply staged/saved placements as roots appear
            // In session mode filePath stays null, so Apply moves nothing and Save writes nothing.
            if (!vanilla) { log?.LogWarning("[SaveFix2484] New session positions staged pending vanilla save identity: " + key); return; }
            filePath = StoragePath(slot, identity);
            try
            {
                var vanillaLayout = ReadVanillaES3(slot, identity);
                Layout jsonLayout = null;
                if (System.IO.File.Exists(filePath))
                {
                    var jl = JsonUtility.FromJson<Layout>(System.IO.File.ReadAllText(filePath));
                    if (jl != null && jl.slot == slot && jl.identity == identity && jl.positions != null) jsonLayout = jl;
                }
                // JSON wins ties: JSON revision 5 against ES3 revision 5 picks JSON, and ES3
                // revision 6 picks ES3.
                if (jsonLayout != null && (vanillaLayout == null || jsonLayout.revision >= vanillaLayout.revision)) layout = jsonLayout;
                else if (vanillaLayout != null) layout = vanillaLayout;
                // Staged poses replace loaded ones with the same key, and each merge marks the
                // layout dirty.
                foreach (var item in staged.Values)
                {
                    var existing = Find(item.key); if (existing != null) layout.positions.Remove(existing);
                    layout.positions.Add(new Position { key = item.key, localPosition = item.localPosition, localRotation = item.localRotation });
                    dirty = true;
                }
                staged.Clear();
                if (dirty) Save();
                log?.LogWarning("[SpecialFix2486] RESTORE slot=" + slot + " identity=" + identity + " source=" +
                    (jsonLayout != null && (vanillaLayout == null || jsonLayout.revision >= vanillaLayout.revision) ? "JSON" : vanillaLayout != null ? "ES3" : "NONE") +
                    " count=" + layout.positions.Count + " revision=" + layout.revision);
            }
            catch (Exception ex) { log?.LogWarning("[SaveFix2484] Could not load special positions: " + ex); }
        }
        internal static void Register(GameObject obj, string key)
        {
            if (obj == null || !Host()) return;
            // A new key or a different object for the key gets a fresh root with applied false;
            // the same object keeps its state.
            Root root; if (!roots.TryGetValue(key, out root) || root.obj != obj) { roots[key] = new Root { obj = obj, key = key, applied = false }; }
            RefreshIdentity(); Apply(roots[key]);
        }
        private static void Apply(Root r)
        {
            if (r.applied || r.obj == null) return;
            // With no file path the root is marked done without moving; a later load key resets it
            // for Tick to retry.
            if (string.IsNullOrEmpty(filePath)) { r.applied = true; return; }
            var p = Find(r.key); var ship = Ship();
            bool corePose = false;
            try {
                // If CozyComputerManager reports its own saved placement for this key, that
                // placement takes priority and the bridge pose is skipped.
                var mi = FindType("CozyRoom.CozyComputerManager")?.GetMethod("HasSavedBuiltInPlacement", Flags);
                if (mi != null) corePose = (bool)mi.Invoke(null, new object[] { r.key });
            } catch (Exception ex) { log?.LogWarning("[Pose2487] Core pose lookup failed: " + ex.Message); }
            if (corePose)
            {
                log?.LogWarning("[Pose2487] Core slot pose owns " + r.key + "; bridge pose will not override it.");
                r.applied = true; // avoid repeatedly restoring a stale bridge position during this save load.
                return;
            }
            if (p != null && ship != null) {
                // Ship-local to world: a ship at (10,0,0) with no rotation and a stored local
                // (1,0,2) gives (11,0,2).
                var pos = ship.TransformPoint(p.localPosition); var rot = ship.rotation * p.localRotation;
                r.obj.transform.SetPositionAndRotation(pos, rot);
                log?.LogWarning("[SaveFix2485] Restored confirmed B placement " + r.key + " at " + pos);
            }
            r.applied = true;
        }
        internal static void MarkMoved(GameObject obj, string key)
        {
            if (obj == null || !Host()) return;
            // applied is set again after RefreshIdentity because a key change resets every root,
            // and Tick would then snap the moved object back to its old pose.
            roots[key] = new Root { obj = obj, key = key, applied = true }; RefreshIdentity(); roots[key].applied = true;
            Capture(obj, key);
            // In session mode the captured pose is copied to staged so it survives until the save
            // gets an identity.
            if (string.IsNullOrEmpty(filePath)) { var pos = Find(key); if (pos != null) staged[key] = new Position { key = key, localPosition = pos.localPosition, localRotation = pos.localRotation }; }
            if (string.IsNullOrEmpty(filePath)) log?.LogWarning("[SpecialFix2486] STAGED " + key + " without durable vanilla save identity; will commit when the save gets its GUID.");
            else log?.LogWarning("[SpecialFix2486] CONFIRMED " + key + " to " + filePath);
            Save();
        }
        private static void Capture(GameObject obj, string key)
        {
            var ship = Ship(); if (obj == null || ship == null) return;
            var pos = Find(key); if (pos == null) { pos = new Position { key = key }; layout.positions.Add(pos); }
            var local = ship.InverseTransformPoint(obj.transform.position);
            var rot = Quaternion.Inverse(ship.rotation) * obj.transform.rotation;
            // Changes under 0.002 units or 0.15 degrees leave the layout clean, so Save then
            // returns without writing.
            if (Vector3.Distance(local, pos.localPosition) > 0.002f || Quaternion.Angle(rot, pos.localRotation) > 0.15f)
            { pos.localPosition = local; pos.localRotation = rot; dirty = true; }
        }
        private static void Save()
        {
            // Nothing is written unless CzState reports the vanilla save as open.
            if (!CozyRoomRuntime.CzState.czVanillaSaveOpen) return;
            if (!dirty || string.IsNullOrEmpty(filePath) || !Host()) return;
            long oldRevision = layout.revision;
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filePath));
                // The revision is bumped before writing so the file carries it; the catch restores
                // the old value on any failure.
                layout.revision = oldRevision + 1;
                string temp = filePath + ".tmp";
                System.IO.File.WriteAllText(temp, JsonUtility.ToJson(layout, true));
                // The previous committed file is kept as .bak before the temp copy replaces it.
                if (System.IO.File.Exists(filePath)) System.IO.File.Copy(filePath, filePath + ".bak", true);
                System.IO.File.Copy(temp, filePath, true); System.IO.File.Delete(temp);
                var verify = JsonUtility.FromJson<Layout>(System.IO.File.ReadAllText(filePath));
                // The written file is read back and must match slot, identity, revision and
                // position count, or the save counts as failed.
                if (verify == null || verify.slot != layout.slot || verify.identity != layout.identity || verify.revision != layout.revision || verify.positions == null || verify.positions.Count != layout.positions.Count)
                    throw new System.IO.IOException("Committed special positions failed JSON read-back verification.");
                dirty = false;
                // ES3 is mirrored only after the JSON is verified, and a failed mirror is just
                // logged with dirty already cleared.
                WriteVanillaES3();
                log?.LogWarning("[SpecialFix2486] SAVED verified special layout revision=" + layout.revision + " count=" + layout.positions.Count + " path=" + filePath);
            }
            catch (Exception ex) { layout.revision = oldRevision; log?.LogError("[SaveFix2484] Save failed: " + ex); }
        }
        private static System.Reflection.MethodInfo Es3(string name, bool generic, int args)
        {
            var t = FindType("ES3"); if (t == null) return null;
            foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                var p = m.GetParameters();
                // Matches on name, generic-ness, parameter count, and string first and last
                // parameters, such as KeyExists(key, filePath) or Save<T>(key, value, filePath).
                if (m.Name == name && m.IsGenericMethodDefinition == generic && p.Length == args && p[0].ParameterType == typeof(string) && p[args - 1].ParameterType == typeof(string)) return m;
            }
            return null;
        }
        private static Layout ReadVanillaES3(string slot, string identity)
        {
            try
            {
                var exists = Es3("KeyExists", false, 2); var load = Es3("Load", true, 2);
                // The slot name is passed as the ES3 file path, so the key is read from the slot's
                // own save file.
                if (exists == null || load == null || !(bool)exists.Invoke(null, new object[] { VanillaSpecialKey, slot })) return null;
                var raw = load.MakeGenericMethod(typeof(string)).Invoke(null, new object[] { VanillaSpecialKey, slot }) as string;
                var value = JsonUtility.FromJson<Layout>(raw);
                // ES3 data written for another slot or identity is ignored.
                return value != null && value.slot == slot && value.identity == identity ? value : null;
            }
            catch (Exception ex) { log?.LogWarning("[SaveFix2484] Special ES3 read failed: " + ex.Message); return null; }
        }
        private static void WriteVanillaES3()
        {
            // Mirrors only when the layout has an identity and the slot file exists, so session
            // layouts never reach ES3.
            if (layout == null || string.IsNullOrEmpty(layout.identity)
                || !System.IO.File.Exists(System.IO.Path.Combine(Application.persistentDataPath, layout.slot))) return;
            try { Es3("Save", true, 3)?.MakeGenericMethod(typeof(string)).Invoke(null, new object[] { VanillaSpecialKey, JsonUtility.ToJson(layout), layout.slot }); }
            catch (Exception ex) { log?.LogWarning("[SaveFix2484] Special ES3 write failed: " + ex.Message); }
        }
        internal static void Tick()
        {
            // Throttled to one refresh per second of unscaled time, so pausing or time scaling
            // does not stop it.
            if (!Host() || Time.unscaledTime < nextRefresh) return; nextRefresh = Time.unscaledTime + 1f;
            RefreshIdentity(); foreach (var r in roots.Values) if (r.obj != null) Apply(r);
        }
        /// <summary>
        /// Forces an identity check and a save; Save still does nothing when the layout is clean.
        /// </summary>
        internal static void Flush()
        {
            if (!Host()) return;
            RefreshIdentity();
            Save();
        }
        internal static void ResetForNewGame()
        {
            string oldIdentity = layout.identity;
            // Blocking the old identity keeps the next game from reusing its files even if the
            // slot file still exists.
            if (!string.IsNullOrEmpty(oldIdentity)) blockedIdentity = oldIdentity;
            // Clearing loadedKey makes the next RefreshIdentity rebuild state from scratch.
            filePath = null; loadedKey = ""; layout = new Layout(); dirty = false; roots.Clear(); staged.Clear(); stagedSlot = null;
            log?.LogWarning("[SaveFix2484] Vanilla reset: staged and durable special positions isolated from the old company.");
        }
    }
}
