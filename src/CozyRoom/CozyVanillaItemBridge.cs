/*
 * Moves every loose item that is inside the apartment room to a grid of staging points in the ship
 * just before the game saves ship items, so the game's own save records them. After that save, it
 * matches each staged item to its entry in the saved ID and position arrays, stores the item's
 * room pose in a checksummed text layout, and always returns the items to where they were. That
 * layout is written both under an ES3 key in the save slot and to a separate file. On load, it
 * logs the order in which items spawn. Later, repeated Tick passes move the matching spawned items
 * back to their saved room poses.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace CozyRoom
{
    [HarmonyPatch]
    internal static class CozyVanillaItemBridge
    {
        /// <summary>
        /// Key stores the checksummed text layout, LegacyKey stores an older JSON layout that is
        /// only read as a last resort, and IdentityKey stores a random per-save token that every
        /// text layout must carry in its header.
        /// </summary>
        private const string Key = "BelbeZa_CozyRoom_VanillaItemIndexLayout_2491";
        private const string LegacyKey = "BelbeZa_CozyRoom_VanillaItemIndexLayout_2488";
        private const string IdentityKey = "BelbeZa_CozyRoom_SaveIdentity_v224";
        /// <summary>
        /// Header tag of the packed layout; Unpack rejects any text whose first field differs.
        /// </summary>
        private const string LayoutVersion = "CR2491";
        private const BindingFlags Flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// One saved room item: its room-relative pose, the staging point it used in ship space,
        /// and which entry of the game's saved arrays it was matched to.
        /// </summary>
        [Serializable]
        private sealed class ItemLocation
        {
            /// <summary>
            /// Index into the game's saved ship item arrays, or -1 when no array entry was close
            /// enough to the staging point at save time.
            /// </summary>
            public int vanillaIndex;
            /// <summary>
            /// Position of the item's definition in StartOfRound.allItemsList.itemsList, not a
            /// network or instance ID.
            /// </summary>
            public int itemId;
            public Vector3 roomPosition;
            public Quaternion roomRotation;
            /// <summary>
            /// Staging point in the ship's local space; real slots always have y ≥ 1.45, so a zero
            /// vector marks a record that has none.
            /// </summary>
            public Vector3 stagedShipLocal;

            public ItemLocation() { }
        }

        [Serializable]
        private sealed class Layout
        {
            /// <summary>
            /// UTC DateTime ticks at save; ReadLayout keeps the copy with the largest value.
            /// </summary>
            public long savedAtTicks;
            public List<ItemLocation> items = new List<ItemLocation>();

            public Layout() { }
        }

        /// <summary>
        /// Save-time record for one staged item: its pre-staging transform, fall and physics state,
        /// the flags to restore afterwards, plus its room-local pose and chosen staging point.
        /// </summary>
        private sealed class Captured
        {
            public GrabbableObject item;
            public int itemId;
            public Vector3 originalPosition;
            public Quaternion originalRotation;
            public Vector3 originalStartFalling;
            public Vector3 originalTargetFloor;
            public float originalFallTime;
            public Vector3 roomLocalPosition;
            public Quaternion roomLocalRotation;
            public Vector3 stagingLocal;
            public Vector3 stagingWorld;
            public Rigidbody body;
            public Transform originalParent;
            public Vector3 originalLocalPosition;
            public Vector3 originalVelocity;
            public Vector3 originalAngularVelocity;
            public bool originalIsInShipRoom;
            public bool originalIsInElevator;
            public bool originalScrapPersisted;
        }

        /// <summary>
        /// Layout read at load and applied by Tick, and the slot it was read from; Tick does
        /// nothing if the current slot no longer matches.
        /// </summary>
        private static Layout toRestore;
        private static string restoredSlot;
        /// <summary>
        /// True only while the item sits in the captured list, that is between the save prefix
        /// moving it and RestoreStagedItems putting it back.
        /// </summary>
        internal static bool IsTemporarilyStaged(GrabbableObject item)
        {
            return captured.Exists(c => c.item == item);
        }
        /// <summary>
        /// Items currently moved to staging; filled by the save prefix, read by the save postfix,
        /// cleared by RestoreStagedItems.
        /// </summary>
        private static readonly List<Captured> captured = new List<Captured>();
        /// <summary>
        /// Spawn counter used during the game's item load; each spawned grabbable gets the next
        /// number.
        /// </summary>
        private static int loadIndex;
        /// <summary>
        /// Set only while the game's load runs and a non-empty layout exists, so the Spawn hook
        /// ignores spawns at any other time.
        /// </summary>
        private static bool insideVanillaLoad;
        private static int initialSpawnCount;
        /// <summary>
        /// pendingApply keeps Tick working until every record is placed or the retry limit is hit;
        /// autoRoomBuildAttempted limits the automatic room build to one try per load.
        /// </summary>
        private static bool pendingApply;
        private static bool autoRoomBuildAttempted;
        /// <summary>
        /// Captured by the save prefix so the postfix skips its work when the room, ship transform
        /// or item list were missing at staging time.
        /// </summary>
        private static bool roomWasReadyAtSave;
        private static int lastAppliedCount;

        /// <summary>
        /// One grabbable spawned during the game's load, tagged with its spawn order.
        /// </summary>
        private sealed class PendingLoad
        {
            public int index;
            public GrabbableObject item;
        }
        /// <summary>
        /// loaded collects spawns during the load; applying is the snapshot that Tick searches,
        /// taken when the load returns.
        /// </summary>
        private static readonly List<PendingLoad> loaded = new List<PendingLoad>();
        private static readonly List<PendingLoad> applying = new List<PendingLoad>();

        /// <summary>
        /// Clears load-side state at the start of each game load; captured and the save-time flag
        /// are left alone, so a save in progress is not affected.
        /// </summary>
        private static void Reset()
        {
            loaded.Clear();
            applying.Clear();
            toRestore = null;
            restoredSlot = null;
            pendingApply = false;
            autoRoomBuildAttempted = false;
            insideVanillaLoad = false;
            loadIndex = 0;
            retryCount = 0;
            lastAppliedCount = 0;
            initialSpawnCount = 0;
        }
        private static int retryCount;
        private static float nextRetry;

        private static string Slot { get { return CozyComputerManager.VanillaSlotName; } }
        /// <summary>
        /// Reflection-based ES3 access and item moves happen only on a listening server.
        /// </summary>
        private static bool Host
        {
            get
            {
                return NetworkManager.Singleton != null
                    && NetworkManager.Singleton.IsListening
                    && NetworkManager.Singleton.IsServer;
            }
        }

        /// <summary>
        /// Finds the ES3 type by name in any loaded assembly and returns null if none has it.
        /// </summary>
        private static Type ES3Type()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType("ES3", false);
                if (type != null) return type;
            }
            return null;
        }

        /// <summary>
        /// Picks the first static ES3 method with this name, generic form and parameter count whose
        /// first and last parameters are strings. Load&lt;T&gt;(key, file) and KeyExists(key, file)
        /// use 2 and Save&lt;T&gt;(key, value, file) uses 3. Every call scans the assemblies again.
        /// </summary>
        private static MethodInfo Method(string name, bool generic, int count)
        {
            Type type = ES3Type();
            if (type == null) return null;
            return type.GetMethods(Flags).FirstOrDefault(
                m => m.Name == name
                    && m.IsGenericMethodDefinition == generic
                    && m.GetParameters().Length == count
                    && m.GetParameters()[0].ParameterType == typeof(string)
                    && m.GetParameters()[count - 1].ParameterType == typeof(string));
        }

        /// <summary>
        /// Invoke wraps any ES3 exception in a TargetInvocationException; callers catch Exception,
        /// so that is handled.
        /// </summary>
        private static T Load<T>(string name, string slot)
        {
            MethodInfo load = Method("Load", true, 2);
            if (load == null) throw new MissingMethodException("ES3.Load<T>");
            return (T)load.MakeGenericMethod(typeof(T)).Invoke(null, new object[] { name, slot });
        }

        /// <summary>
        /// Returns false instead of throwing when ES3 or KeyExists cannot be found.
        /// </summary>
        private static bool Exists(string name, string slot)
        {
            MethodInfo exists = Method("KeyExists", false, 2);
            return exists != null && (bool)exists.Invoke(null, new object[] { name, slot });
        }

        private static void Save<T>(string name, T data, string slot)
        {
            MethodInfo save = Method("Save", true, 3);
            if (save == null) throw new MissingMethodException("ES3.Save<T>");
            save.MakeGenericMethod(typeof(T)).Invoke(null, new object[] { name, data, slot });
        }

        /// <summary>
        /// Returns the identity token already stored in the slot. If there is none, and only when
        /// registerIfMissing is set and the slot file exists, it first copies the slot file to a
        /// timestamped backup, then writes a new 32-hex-digit GUID and reads it back. A failed
        /// readback throws instead of returning an unconfirmed token.
        /// </summary>
        private static string Identity(string slot, bool registerIfMissing)
        {
            if (string.IsNullOrWhiteSpace(slot)) return null;
            if (Exists(IdentityKey, slot))
            {
                string id = Load<string>(IdentityKey, slot);
                if (!string.IsNullOrWhiteSpace(id)) return id;
            }
            string source = Path.Combine(Application.persistentDataPath, slot);
            // Load calls this with registerIfMissing false, so reading a layout never creates an
            // identity or a backup.
            if (!registerIfMissing || !File.Exists(source)) return null;
            string dir = Path.Combine(CozyRoomRuntime.CzState.CzMall_cd_root(), "Saves", "VanillaBackups");
            Directory.CreateDirectory(dir);
            string backup = Path.Combine(dir,
                slot + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff") + "_itembridge.bak");
            // overwrite false makes File.Copy throw if a backup of that name already exists, and
            // the token is then not written.
            File.Copy(source, backup, false);
            string identity = Guid.NewGuid().ToString("N");
            Save(IdentityKey, identity, slot);
            string verified = Load<string>(IdentityKey, slot);
            if (verified != identity)
                throw new InvalidDataException("Vanilla save identity did not survive ES3 readback");
            return verified;
        }

        /// <summary>
        /// Replaces characters that are invalid in file names with '_' so any slot name maps to one
        /// .dat file under the mod's save folder.
        /// </summary>
        private static string SafePath(string slot)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                slot = slot.Replace(c, '_');
            return Path.Combine(CozyRoomRuntime.CzState.CzMall_cd_root(), "Saves",
                "RoomItemPositions2491", slot + ".dat");
        }

        /// <summary>
        /// The "R" round-trip format with the invariant culture lets P parse the exact same float
        /// back on any system locale.
        /// </summary>
        private static string F(float f)
        {
            return f.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }
        private static float P(string s)
        {
            return float.Parse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uppercase hex SHA-256 of the UTF-8 bytes with the dashes removed, 64 characters.
        /// </summary>
        private static string Hash(string data)
        {
            using (System.Security.Cryptography.SHA256 sha =
                System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(data)))
                    .Replace("-", "");
        }

        /// <summary>
        /// Writes a header line "CR2491|identity|ticks|count", then one line of 12 '|' fields per
        /// item, then "SHA256|hash". The hash covers every preceding line, including each trailing
        /// newline. For 2 items the text has 4 lines.
        /// </summary>
        private static string Pack(Layout layout, string identity)
        {
            var sb = new StringBuilder();
            sb.Append(LayoutVersion).Append('|').Append(identity).Append('|')
                .Append(layout.savedAtTicks.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append('|').Append(layout.items.Count
                .ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            foreach (ItemLocation it in layout.items)
                sb.Append(it.vanillaIndex).Append('|').Append(it.itemId).Append('|')
                  .Append(F(it.roomPosition.x)).Append('|').Append(F(it.roomPosition.y)).Append('|')
                  .Append(F(it.roomPosition.z)).Append('|').Append(F(it.roomRotation.x)).Append('|')
                  .Append(F(it.roomRotation.y)).Append('|').Append(F(it.roomRotation.z)).Append('|')
                  .Append(F(it.roomRotation.w)).Append('|').Append(F(it.stagedShipLocal.x)).Append('|')
                  .Append(F(it.stagedShipLocal.y)).Append('|')
                  .Append(F(it.stagedShipLocal.z)).Append('\n');
            string body = sb.ToString();
            return body + "SHA256|" + Hash(body) + "\n";
        }

        /// <summary>
        /// Returns null on any mismatch rather than a partial layout. It checks the header tag and
        /// identity, a count from 0 to 1000, exactly count+2 lines, the hash and 12 numeric fields
        /// per item.
        /// </summary>
        private static Layout Unpack(string encoded, string identity)
        {
            if (string.IsNullOrWhiteSpace(encoded) || string.IsNullOrWhiteSpace(identity)) return null;
            // Carriage returns are dropped and trailing newlines trimmed, so CRLF or extra blank
            // endings still split into the same lines Pack wrote.
            string[] lines = encoded.Replace("\r", "").TrimEnd('\n').Split('\n');
            if (lines.Length < 2) return null;
            string[] header = lines[0].Split('|');
            if (header.Length != 4 || header[0] != LayoutVersion || header[1] != identity) return null;
            long ticks;
            int count;
            if (!long.TryParse(header[2], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out ticks)
                || !int.TryParse(header[3], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out count)
                || count < 0 || count > 1000
                || lines.Length != count + 2)
                return null;
            string[] integrity = lines[lines.Length - 1].Split('|');
            if (integrity.Length != 2 || integrity[0] != "SHA256") return null;
            var body = new StringBuilder();
            // Rebuilds the hashed text exactly as Pack produced it, one '\n' after each line
            // before the hash line.
            for (int i = 0; i < lines.Length - 1; i++)
                body.Append(lines[i]).Append('\n');
            // The comparison ignores case, so lowercase hex is accepted too.
            if (!string.Equals(Hash(body.ToString()), integrity[1],
                    StringComparison.OrdinalIgnoreCase))
                return null;
            var result = new Layout { savedAtTicks = ticks };
            try
            {
                for (int n = 1; n <= count; n++)
                {
                    string[] p = lines[n].Split('|');
                    if (p.Length != 12) return null;
                    result.items.Add(new ItemLocation
                    {
                        vanillaIndex = int.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture),
                        itemId = int.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture),
                        roomPosition = new Vector3(P(p[2]), P(p[3]), P(p[4])),
                        roomRotation = new Quaternion(P(p[5]), P(p[6]), P(p[7]), P(p[8])),
                        stagedShipLocal = new Vector3(P(p[9]), P(p[10]), P(p[11])),
                    });
                }
            }
            catch { return null; }
            return result;
        }

        /// <summary>
        /// Writes to a .tmp file and checks that it unpacks to the expected count before touching
        /// the real file. It then swaps the .tmp in, keeping the old file as .bak, and checks the
        /// final file the same way. Any exception is logged and returns false.
        /// </summary>
        private static bool SaveSidecar(string slot, string encoded, string identity, int count)
        {
            string path = SafePath(slot);
            string temp = path + ".tmp";
            string backup = path + ".bak";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(temp, encoded, new UTF8Encoding(false));
                Layout tempVerified = Unpack(File.ReadAllText(temp, Encoding.UTF8), identity);
                if (tempVerified == null || tempVerified.items.Count != count)
                    throw new InvalidDataException("Sidecar temporary-file verification failed");
                if (File.Exists(path))
                {
                    // If File.Replace fails, the fallback copies the old file to .bak and copies
                    // the temp file over it, which gives the same result without one atomic swap.
                    try { File.Replace(temp, path, backup, true); }
                    catch
                    {
                        File.Copy(path, backup, true);
                        File.Copy(temp, path, true);
                        File.Delete(temp);
                    }
                }
                else File.Move(temp, path);
                Layout verified = Unpack(File.ReadAllText(path, Encoding.UTF8), identity);
                if (verified == null || verified.items.Count != count)
                    throw new InvalidDataException("Sidecar final-file verification failed");
                return true;
            }
            catch (Exception exc)
            {
                CozyRoomPlugin.Log?.LogError("[VanillaItems2491] Atomic fallback layout write failed: " + exc);
                return false;
            }
        }

        /// <summary>
        /// Checks the ES3 key, the sidecar file and its .bak, and keeps whichever valid copy has
        /// the newest savedAtTicks. A tie keeps the earlier source, so ES3 beats the sidecar. Each
        /// source fails on its own with a warning.
        /// </summary>
        private static Layout ReadLayout(string slot, string identity)
        {
            Layout best = null;
            try
            {
                if (Exists(Key, slot))
                {
                    Layout record = Unpack(Load<string>(Key, slot), identity);
                    if (record != null) best = record;
                }
            }
            catch (Exception exc) { CozyRoomPlugin.Log?.LogWarning("[VanillaItems2491] ES3 layout read failed: " + exc.Message); }
            foreach (string candidate in new[] { SafePath(slot), SafePath(slot) + ".bak" })
            {
                try
                {
                    if (!File.Exists(candidate)) continue;
                    Layout sidecar = Unpack(File.ReadAllText(candidate, Encoding.UTF8), identity);
                    if (sidecar != null && (best == null || sidecar.savedAtTicks > best.savedAtTicks))
                    {
                        best = sidecar;
                    }
                }
                catch (Exception exc) { CozyRoomPlugin.Log?.LogWarning("[VanillaItems2491] Backup layout read failed: " + exc.Message); }
            }
            // The legacy JSON record is only tried when no checksummed copy validated. It is not
            // checked against the identity and is used only if it has at least one item.
            if (best == null)
            {
                try
                {
                    if (Exists(LegacyKey, slot))
                    {
                        Layout legacy = JsonUtility.FromJson<Layout>(Load<string>(LegacyKey, slot));
                        if (legacy?.items != null && legacy.items.Count > 0) best = legacy;
                    }
                }
                catch (Exception exc) { CozyRoomPlugin.Log?.LogWarning("[VanillaItems2491] Legacy record read failed: " + exc.Message); }
            }
            return best;
        }

        /// <summary>
        /// Accepts only active items not held or pocketed whose position, in room-local space,
        /// falls inside the box x and z in [-38, 38], y in [-4, 13]. For example, room-local (10,
        /// 2, -40) is rejected because z &lt; -38.
        /// </summary>
        private static bool PocketItem(GameObject room, GrabbableObject item)
        {
            if (room == null || item == null || item.itemProperties == null) return false;
            if (!item.gameObject.activeInHierarchy || item.isHeld || item.isPocketed) return false;
            Vector3 local = room.transform.InverseTransformPoint(item.transform.position);
            return local.x >= -38f && local.x <= 38f && local.z >= -38f && local.z <= 38f
                && local.y >= -4f && local.y <= 13f;
        }

        /// <summary>
        /// Item IDs in this bridge are positions in this list. It is null while StartOfRound or its
        /// list is not ready.
        /// </summary>
        private static List<Item> Definitions()
        {
            return StartOfRound.Instance?.allItemsList?.itemsList;
        }

        /// <summary>
        /// Runs before the game's ship item save, at Harmony priority 800, ahead of lower-priority
        /// prefixes.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(800), HarmonyPatch(typeof(GameNetworkManager), "SaveItemsInShip")]
        private static void BeforeVanillaShipSave()
        {
            // Any items still staged are put back first, so their saved originals are the real
            // positions and slot numbering starts again at 0.
            RestoreStagedItems();
            roomWasReadyAtSave = Host && CozyRoomPlugin.ActiveRoomInstance != null
                && StartOfRound.Instance?.elevatorTransform != null && Definitions() != null;
            if (!roomWasReadyAtSave) return;
            GameObject room = CozyRoomPlugin.ActiveRoomInstance;
            Transform ship = StartOfRound.Instance.elevatorTransform;
            List<Item> definitions = Definitions();
            foreach (GrabbableObject item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                // Items the definition list does not contain are skipped, because their ID could
                // not be matched to the game's saved ID array.
                if (!PocketItem(room, item)) continue;
                int id = definitions.IndexOf(item.itemProperties);
                if (id < 0) continue;
                var record = new Captured
                {
                    item = item,
                    itemId = id,
                    originalPosition = item.transform.position,
                    originalRotation = item.transform.rotation,
                    originalParent = item.transform.parent,
                    originalLocalPosition = item.transform.localPosition,
                    originalStartFalling = item.startFallingPosition,
                    originalTargetFloor = item.targetFloorPosition,
                    originalFallTime = item.fallTime,
                    originalIsInShipRoom = item.isInShipRoom,
                    originalIsInElevator = item.isInElevator,
                    originalScrapPersisted = item.scrapPersistedThroughRounds,
                    roomLocalPosition = room.transform.InverseTransformPoint(item.transform.position),
                    roomLocalRotation = Quaternion.Inverse(room.transform.rotation) * item.transform.rotation,
                    stagingLocal = StagingLocation(captured.Count),
                };
                record.body = item.GetComponent<Rigidbody>();
                if (record.body != null)
                {
                    record.originalVelocity = record.body.velocity;
                    record.originalAngularVelocity = record.body.angularVelocity;
                }
                // Staging point in world space for this save; the postfix compares the saved
                // positions against both this and stagingLocal.
                record.stagingWorld = ship.TransformPoint(record.stagingLocal);
                captured.Add(record);

                // These flags and the ship position make the item look like ship loot to the
                // game's save, and the save stores it with its staging coordinate.
                item.isInShipRoom = true;
                item.isInElevator = true;
                item.scrapPersistedThroughRounds = true;
                item.transform.position = record.stagingWorld;
                // startFallingPosition and targetFloorPosition are treated as parent-local here,
                // so the world staging point is converted into the parent's space when there is
                // one.
                Vector3 ignored = item.transform.parent != null
                    ? item.transform.parent.InverseTransformPoint(record.stagingWorld)
                    : record.stagingWorld;
                item.startFallingPosition = ignored;
                item.targetFloorPosition = ignored;
                // Prevent isSpawned/grounded frames from replacing staging position.
                item.fallTime = 1.1f;
            }
        }

        /// <summary>
        /// Runs after the game's save has written its arrays and before the finalizer restores
        /// items, so captured still holds every staged record here.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(GameNetworkManager), "SaveItemsInShip")]
        private static void AfterVanillaShipSave()
        {
            if (!Host || !roomWasReadyAtSave || string.IsNullOrEmpty(Slot)) return;
            if (captured.Count == 0) return;
            try
            {
                string slot = Slot;
                // If the game did not write its arrays, nothing is saved and the earlier layout
                // stays in place.
                if (!Exists("shipGrabbableItemIDs", slot) || !Exists("shipGrabbableItemPos", slot))
                {
                    CozyRoomPlugin.Log?.LogWarning("[VanillaItems2491] Vanilla ship item arrays not written; previous annotations preserved.");
                    return;
                }
                int[] ids = Load<int[]>("shipGrabbableItemIDs", slot);
                Vector3[] positions = Load<Vector3[]>("shipGrabbableItemPos", slot);
                if (ids == null || positions == null || ids.Length != positions.Length)
                    throw new InvalidDataException("Vanilla saved item ID/position arrays disagree");
                var layout = new Layout();
                var matchedIndexes = new HashSet<int>();
                var ship = StartOfRound.Instance.elevatorTransform;
                foreach (Captured record in captured)
                {
                    // For each record, looks for the nearest unclaimed array entry with the same
                    // item ID within 2.5 units. The saved position is compared as a world point,
                    // as a ship-local point, and after ship.TransformPoint, so it matches in
                    // whichever space it was stored. matchedIndexes stops two records from
                    // claiming the same entry.
                    int saved = -1; float best = 2.5f;
                    for (int i = 0; i < ids.Length; i++)
                    {
                        if (matchedIndexes.Contains(i) || ids[i] != record.itemId) continue;
                        float d = Mathf.Min(Vector3.Distance(positions[i], record.stagingWorld), Vector3.Distance(positions[i], record.stagingLocal));
                        d = Mathf.Min(d, Vector3.Distance(ship.TransformPoint(positions[i]), record.stagingWorld));
                        if (d < best) { best = d; saved = i; }
                    }
                    if (saved >= 0) matchedIndexes.Add(saved);
                    // Unmatched records are kept with vanillaIndex -1, so on load they can still
                    // be placed by staging distance or by the unique-type fallback.
                    layout.items.Add(new ItemLocation
                    {
                        vanillaIndex = saved,
                        itemId = record.itemId,
                        roomPosition = record.roomLocalPosition,
                        roomRotation = record.roomLocalRotation,
                        stagedShipLocal = record.stagingLocal,
                    });
                    if (saved < 0)
                        CozyRoomPlugin.Log?.LogWarning("[VanillaItems2491] Ship array omitted staging coordinate for item=" + record.itemId + "; preserving its room pose for guarded type-count fallback.");
                }
                if (layout.items.Count == 0)
                {
                    CozyRoomPlugin.Log?.LogWarning("[VanillaItems2491] Vanilla omitted staged items; old layout preserved (0/" + captured.Count + ").");
                    return;
                }
                // May register a new identity, and back up the slot file, on the first save.
                string identity = Identity(slot, true);
                if (string.IsNullOrEmpty(identity))
                    throw new InvalidDataException("Vanilla company identity unavailable; refusing slot-only item layout");
                // A new timestamp on each save lets ReadLayout pick this copy over older ES3 or
                // sidecar copies.
                layout.savedAtTicks = DateTime.UtcNow.Ticks;
                string encoded = Pack(layout, identity);
                bool es3Verified = false;
                try
                {
                    // The ES3 write counts only if reading it back returns the same string. A
                    // failure here is logged and the sidecar write still runs.
                    Save(Key, encoded, slot);
                    string rb = Load<string>(Key, slot);
                    es3Verified = string.Equals(rb, encoded, StringComparison.Ordinal);
                    if (!es3Verified)
                        CozyRoomPlugin.Log?.LogWarning("[VanillaItems2491] ES3 item layout readback differs; expectedChars=" + encoded.Length + " actualChars=" + (rb?.Length ?? -1));
                }
                catch (Exception exc)
                {
                    CozyRoomPlugin.Log?.LogWarning("[VanillaItems2491] ES3 item layout write failed; " + exc.Message);
                }
                bool sidecarVerified = SaveSidecar(slot, encoded, identity, layout.items.Count);
                // The save succeeds if either store checks out; it throws, and is logged below,
                // only when both fail.
                if (!es3Verified && !sidecarVerified)
                    throw new InvalidDataException("Neither vanilla ES3 annotation nor independent checked layout could be verified");
                CozyRoomPlugin.Log?.LogInfo("[VanillaItems2491] SAVE VERIFIED items="
                    + layout.items.Count + " matchedVanillaIndexes=" + matchedIndexes.Count
                    + " shipItems=" + ids.Length + " ES3=" + es3Verified
                    + " backup=" + sidecarVerified + " slot=" + slot);
            }
            catch (Exception exc) { CozyRoomPlugin.Log?.LogError("[VanillaItems2491] Save failed: " + exc); }
        }

        /// <summary>
        /// A finalizer runs whether or not the game's save threw. It puts staged items back and
        /// passes the original exception, or null, on unchanged.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(GameNetworkManager), "SaveItemsInShip")]
        private static Exception AlwaysRestoreAfterVanillaSave(Exception __exception)
        {
            RestoreStagedItems();
            return __exception;
        }

        /// <summary>
        /// Returns every captured item to its pre-staging transform, fall state, flags and
        /// velocities, then empties the list. A failure on one item is logged and does not stop the
        /// others.
        /// </summary>
        private static void RestoreStagedItems()
        {
            if (captured.Count == 0) return;
            foreach (Captured record in captured)
            {
                try
                {
                    if (record.item == null) continue;
                    record.item.transform.SetPositionAndRotation(record.originalPosition, record.originalRotation);
                    // Local position is applied after the world pose, so the item ends at its
                    // original offset from its current parent.
                    record.item.transform.localPosition = record.originalLocalPosition;
                    record.item.startFallingPosition = record.originalStartFalling;
                    record.item.targetFloorPosition = record.originalTargetFloor;
                    record.item.fallTime = record.originalFallTime;
                    record.item.isInShipRoom = record.originalIsInShipRoom;
                    record.item.isInElevator = record.originalIsInElevator;
                    record.item.scrapPersistedThroughRounds = record.originalScrapPersisted;
                    if (record.body != null)
                    {
                        record.body.velocity = record.originalVelocity;
                        record.body.angularVelocity = record.originalAngularVelocity;
                    }
                }
                catch (Exception exc) { CozyRoomPlugin.Log?.LogWarning("[VanillaItems2491] Restore staged item transform: " + exc.Message); }
            }
            captured.Clear();
        }

        /// <summary>
        /// Runs before the game spawns saved ship items. It reads the layout for the current slot
        /// so the Spawn hook can log spawn order.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(StartOfRound), "LoadShipGrabbableItems")]
        private static void BeforeVanillaLoad()
        {
            Reset();
            if (!Host || string.IsNullOrEmpty(Slot)) return;
            try
            {
                initialSpawnCount = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Length;
                // Without a stored identity no layout is read, so a layout made for a different
                // save in the same slot name is never applied.
                string identity = Identity(Slot, false);
                if (!string.IsNullOrEmpty(identity))
                {
                    toRestore = ReadLayout(Slot, identity);
                    restoredSlot = Slot;
                    // Spawn logging is switched on only when there is at least one record to
                    // place.
                    insideVanillaLoad = toRestore?.items != null && toRestore.items.Count > 0;
                }
                else CozyRoomPlugin.Log?.LogWarning("[VanillaItems2491] No vanilla company identity at load; refusing old slot-only item positions.");
                CozyRoomPlugin.Log?.LogInfo("[VanillaItems2491] Before vanilla load; room index records=" + (toRestore?.items?.Count ?? 0));
            }
            catch (Exception exc) { CozyRoomPlugin.Log?.LogError("[VanillaItems2491] Read records failed: " + exc); }
        }

        /// <summary>
        /// During the game's load, tags each spawned grabbable with its spawn order. Non-item
        /// network objects do not use up a number.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(NetworkObject), "Spawn", new[] { typeof(bool) })]
        private static void VanillaNetworkSpawn(NetworkObject __instance)
        {
            if (!insideVanillaLoad || __instance == null || !Host) return;
            GrabbableObject item = __instance.GetComponent<GrabbableObject>();
            if (item == null) return;
            loaded.Add(new PendingLoad { index = loadIndex++, item = item });
        }

        /// <summary>
        /// Takes a snapshot of the logged spawns and schedules the first Tick pass 0.30 seconds
        /// later, giving spawned items time to settle.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(StartOfRound), "LoadShipGrabbableItems")]
        private static void AfterVanillaLoad()
        {
            insideVanillaLoad = false;
            if (!Host || toRestore?.items == null || toRestore.items.Count == 0) return;
            applying.Clear();
            applying.AddRange(loaded);
            pendingApply = true;
            nextRetry = Time.unscaledTime + 0.30f;
        }

        /// <summary>
        /// World distance from the item to where its staging point is now, using the ship's current
        /// transform.
        /// </summary>
        private static float StagedDistance(GrabbableObject item, ItemLocation record, Transform ship)
        {
            Vector3 stagedWorld = ship.TransformPoint(record.stagedShipLocal);
            return Vector3.Distance(item.transform.position, stagedWorld);
        }

        /// <summary>
        /// Places loaded items back in the room. Each pass runs at most once per second until all
        /// records are placed or the retry limit is reached. Every pass redoes the matching from
        /// scratch and moves each matched item again.
        /// </summary>
        internal static void Tick()
        {
            if (!pendingApply || !Host || Time.unscaledTime < nextRetry) return;
            // The next attempt is set before any early return, so waiting for the room or the slot
            // also goes at one try per second.
            nextRetry = Time.unscaledTime + 1.0f;
            GameObject room = CozyRoomPlugin.ActiveRoomInstance;
            if (StartOfRound.Instance == null || string.IsNullOrEmpty(Slot) || restoredSlot != Slot)
                return;
            // If the room does not exist yet, one automatic build is tried. If that fails, passes
            // keep returning early until a room appears some other way.
            if (room == null && !autoRoomBuildAttempted
                && toRestore != null && toRestore.items != null && toRestore.items.Count > 0
                && StartOfRound.Instance.elevatorTransform != null)
            {
                autoRoomBuildAttempted = true;
                try
                {
                    CozyRoomManager.EnsureHideoutSpawned();
                    room = CozyRoomPlugin.ActiveRoomInstance;
                }
                catch (Exception exc)
                {
                    CozyRoomPlugin.Log?.LogWarning("[RoomItems108] Deferred apartment build failed; retry after player entry: " + exc.Message);
                }
            }
            if (room == null) return;
            List<Item> definitions = Definitions();
            Transform ship = StartOfRound.Instance.elevatorTransform;
            if (definitions == null || ship == null) return;
            GrabbableObject[] live = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
            var used = new HashSet<GrabbableObject>();
            int done = 0;
            foreach (ItemLocation record in toRestore.items)
            {
                // Records whose item ID falls outside the current definition list are skipped and
                // never count as done.
                if (record == null || record.itemId < 0 || record.itemId >= definitions.Count) continue;
                GrabbableObject target = null;
                // First choice: the item spawned with the same load index as the array entry
                // matched at save time, provided its definition matches and it is free.
                PendingLoad lower = applying.Find(x => x.index == record.vanillaIndex);
                if (lower?.item != null && !used.Contains(lower.item)
                    && lower.item.itemProperties == definitions[record.itemId]
                    && !lower.item.isHeld && !lower.item.isPocketed)
                    target = lower.item;

                // Second choice: the nearest free item of the same type within 1.65 units of the
                // record's staging point. It is skipped for records without a staging point.
                if (target == null && record.stagedShipLocal != Vector3.zero)
                {
                    float best = 1.65f;
                    foreach (GrabbableObject item in live)
                    {
                        if (item == null || used.Contains(item) || item.itemProperties != definitions[record.itemId]
                            || item.isHeld || item.isPocketed) continue;
                        float distance = StagedDistance(item, record, ship);
                        if (distance < best) { best = distance; target = item; }
                    }
                }

                // Guarded fallback: if the current scene has exactly one object of this itemId
                // that nothing else claimed, it can only be the object this host just loaded.
                if (target == null)
                {
                    // saved counts the records of this type in the layout, and candidates counts
                    // the live, spawned, free-standing items of this type.
                    int saved = 0;
                    foreach (ItemLocation other in toRestore.items)
                        if (other != null && other.itemId == record.itemId) saved++;
                    var candidates = new List<GrabbableObject>();
                    foreach (GrabbableObject item in live)
                    {
                        if (item == null || item.itemProperties != definitions[record.itemId]
                            || item.isHeld || item.isPocketed || !item.gameObject.activeInHierarchy) continue;
                        var netObject = item.GetComponent<NetworkObject>();
                        if (netObject == null || !netObject.IsSpawned) continue;
                        candidates.Add(item);
                    }
                    // Assigns only when both counts are exactly 1 and that single candidate is not
                    // already claimed this pass.
                    if (saved == 1 && candidates.Count == 1 && !used.Contains(candidates[0]))
                        target = candidates[0];
                }
                if (target == null) continue;
                used.Add(target);
                // Rebuilds the world pose from the room's current transform, so the items follow
                // the room wherever it was built this session.
                Vector3 roomWorld = room.transform.TransformPoint(record.roomPosition);
                target.transform.SetPositionAndRotation(roomWorld, room.transform.rotation * record.roomRotation);
                // Clearing the ship flags marks the item as out of the ship, while
                // scrapPersistedThroughRounds stays true.
                target.isInShipRoom = false;
                target.isInElevator = false;
                target.scrapPersistedThroughRounds = true;
                // The fall targets are set to the new pose in parent space, and fallTime is at or
                // past its end, so the item stays where it is put instead of falling back to an
                // old target.
                Vector3 ignoredPosition = target.transform.parent != null
                    ? target.transform.parent.InverseTransformPoint(target.transform.position)
                    : target.transform.position;
                target.startFallingPosition = ignoredPosition;
                target.targetFloorPosition = ignoredPosition;
                target.fallTime = 1.10f;
                Rigidbody body = target.GetComponent<Rigidbody>();
                if (body != null) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                done++;
            }
            if (done != lastAppliedCount)
            {
                lastAppliedCount = done;
            }
            // Stops when every record is placed, or on the 61st pass that got past the early
            // returns. Passes that returned early do not count toward the limit.
            if (done == toRestore.items.Count || ++retryCount > 60)
            {
                if (done != toRestore.items.Count)
                    CozyRoomPlugin.Log?.LogWarning("[VanillaItems2491] "
                        + "Unmatched vanilla items left in ship; "
                        + "type-count mismatch or missing spawn index, "
                        + "no duplicates created. Check full BepInEx log.");
                pendingApply = false;
            }
        }

        /// <summary>
        /// Grid of 10 slots along x with 0.27 spacing, 10 rows along z with 0.23 spacing, and 3
        /// layers along y with 0.18 spacing, repeating every 300 numbers. For example, number 123
        /// gives x = -1.35 + 3·0.27 = -0.54, z = -5.30 + 2·0.23 = -4.84, and y = 1.45 + 1·0.18 =
        /// 1.63.
        /// </summary>
        private static Vector3 StagingLocation(int number)
        {
            return new Vector3(
                -1.35f + (number % 10) * 0.27f,
                1.45f + ((number / 100) % 3) * 0.18f,
                -5.30f + ((number / 10) % 10) * 0.23f);
        }
    }
}
