/*
 * Loads furniture prefabs from asset bundles in an "Assets" folder beside the plugin, indexes
 * every GameObject by lowercase name, and spawns copies by catalog ID. Initialize runs once and
 * loads three shared bundles before a fixed list of item bundles. IndexBundleAssets fills one
 * static dictionary, which FindPrefab reads by exact name and then by partial name.
 * SpawnFurniturePrefab calls Initialize itself and maps the ID to candidate prefab names by
 * keyword. When none of those names resolve, it falls back to the game's own unlockable furniture
 * prefabs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace CozyRoom
{
    public static class MisideAssetLoader
    {
        /// <summary>
        /// Set at the start of Initialize, before any loading, so a missing folder or failed bundle
        /// is never retried on later calls.
        /// </summary>
        private static bool isInitialized = false;
        /// <summary>
        /// Maps a lowercase prefab name to the first prefab indexed under that name; it is the only
        /// state FindPrefab and SpawnFurniturePrefab read.
        /// </summary>
        private static readonly Dictionary<string, GameObject> loadedPrefabsByName = new Dictionary<string, GameObject>();

        public static void Initialize()
        {
            if (isInitialized) return;
            isInitialized = true;

            // The folder is resolved in up to three steps: the assembly's own file location, then
            // the plugin info's location, then a "CozyRoom" subfolder of the plugin path. Each
            // step runs only if the previous one left the value empty.
            string pluginFolder = null;
            try
            {
                // Assembly.Location can be empty, for example for an assembly loaded from bytes,
                // and an exception here is swallowed; both cases fall through to the next step.
                string loc = typeof(CozyRoomPlugin).Assembly.Location;
                if (!string.IsNullOrEmpty(loc))
                {
                    pluginFolder = Path.GetDirectoryName(loc);
                }
            }
            catch { }

            if (string.IsNullOrEmpty(pluginFolder))
            {
                if (CozyRoomPlugin.Instance != null && CozyRoomPlugin.Instance.Info != null)
                {
                    pluginFolder = Path.GetDirectoryName(CozyRoomPlugin.Instance.Info.Location);
                }
            }

            if (string.IsNullOrEmpty(pluginFolder))
            {
                pluginFolder = Path.Combine(BepInEx.Paths.PluginPath, "CozyRoom");
            }

            string assetsDir = Path.Combine(pluginFolder, "Assets");
            // Without the folder nothing is indexed, and because isInitialized is already true,
            // every later FindPrefab returns null.
            if (!Directory.Exists(assetsDir))
            {
                CozyRoomPlugin.Log?.LogWarning($"[CozyRoom] Assets folder not found at {assetsDir}");
                return;
            }

            // 1. Load shared assets first
            string[] sharedFiles = new string[] { "__sharedglobalassets", "__sharedfurnitureassets", "__shareditemassets" };
            // Shared bundles go first so that, with first-wins indexing, a prefab name they hold
            // keeps the shared copy over any same-named prefab in an item bundle. Their load
            // failures are swallowed without a log, unlike the item bundles below.
            foreach (string sharedFile in sharedFiles)
            {
                string sharedPath = Path.Combine(assetsDir, sharedFile);
                if (File.Exists(sharedPath))
                {
                    try
                    {
                        AssetBundle bundle = AssetBundle.LoadFromFile(sharedPath);
                        if (bundle != null)
                        {
                            IndexBundleAssets(bundle);
                        }
                    }
                    catch { }
                }
            }

            // 2. Load all main item bundles
            string[] itemBundles = new string[]
            {
                "_bedfurnitureassets",
                "_bedroomwardrobeassets",
                "_diningtableassets",
                "_bedroomminitableassets",
                "_flowertableassets",
                "_cornersofaassets",
                "_couchassets",
                "_couchsingleassets",
                "_bedroomlampassets",
                "_bookchairassets",
                "_bluefridgeassets",
                "_cubeshelvesfurnitureassets",
                "_livingroombookscafffurnitureassets",
                "cozypillowsassets",
                "tableflowerassets",
                "digitalclockassets",
                "glitchchairassets",
                "roomfanassets"
            };

            foreach (string bundleName in itemBundles)
            {
                string bundlePath = Path.Combine(assetsDir, bundleName);
                // Missing bundle files are skipped silently; only exceptions thrown during loading
                // are logged.
                if (File.Exists(bundlePath))
                {
                    try
                    {
                        AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
                        if (bundle != null)
                        {
                            IndexBundleAssets(bundle);
                        }
                    }
                    catch (Exception ex)
                    {
                        CozyRoomPlugin.Log?.LogError($"[CozyRoom] Error loading bundle {bundleName}: {ex}");
                    }
                }
            }

            // The count is of distinct lowercase names, not of bundles or assets.
            CozyRoomPlugin.Log?.LogInfo($"🌸 [CozyRoom] Finished indexing {loadedPrefabsByName.Count} genuine 3D furniture models!");
        }

        /// <summary>
        /// Loads every asset in the bundle and keeps only GameObjects. If LoadAllAssets throws, the
        /// bundle contributes nothing. Prefabs named "Bed" and "bed" share the key "bed", and the
        /// earlier one wins.
        /// </summary>
        private static void IndexBundleAssets(AssetBundle bundle)
        {
            if (bundle == null) return;
            try
            {
                UnityEngine.Object[] allAssets = bundle.LoadAllAssets();
                foreach (var o in allAssets)
                {
                    if (o is GameObject prefab)
                    {
                        string key = prefab.name.ToLower();
                        if (!loadedPrefabsByName.ContainsKey(key))
                        {
                            loadedPrefabsByName[key] = prefab;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries the exact lowercase key first. Otherwise it returns the first indexed key that
        /// contains the lowercase argument, in dictionary enumeration order, or null. Example:
        /// "couch" with no prefab named exactly "couch" returns "couchsingle" if that is the first
        /// key containing it. nameKey must be non-null.
        /// </summary>
        public static GameObject FindPrefab(string nameKey)
        {
            string lowerKey = nameKey.ToLower();
            if (loadedPrefabsByName.TryGetValue(lowerKey, out GameObject prefab))
            {
                return prefab;
            }
            
            // Partial match
            foreach (var kvp in loadedPrefabsByName)
            {
                if (kvp.Key.Contains(lowerKey))
                {
                    return kvp.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Maps our catalog ID to an authentic MiSide asset and instantiates it.
        /// Falls back to an identical authentic Lethal Company game prefab if needed.
        /// </summary>
        public static GameObject SpawnFurniturePrefab(string itemId)
        {
            // Repeated calls are cheap: after the first, Initialize returns at its first check.
            Initialize();
            // Branches are tested in order and the first keyword hit decides, so an ID matching
            // several keywords takes the earliest branch. For example, "book_chair" contains
            // "book" and takes the shelf branch, and "bedside_table" takes the bed branch. Each ??
            // chain tries names in turn, and each name may itself match partially.
            string id = itemId.ToLower();

            GameObject srcPrefab = null;
            if (id.Contains("bed"))
            {
                srcPrefab = FindPrefab("bluebed") ?? FindPrefab("pinkbed") ?? FindPrefab("playerbed") ?? FindPrefab("bed");
            }
            else if (id.Contains("desk") || id.Contains("dining") || id.Contains("island"))
            {
                srcPrefab = FindPrefab("diningtable") ?? FindPrefab("kitchen table");
            }
            else if (id.Contains("wardrobe") || id.Contains("closet"))
            {
                srcPrefab = FindPrefab("bedroomwardrobe");
            }
            else if (id.Contains("book") || id.Contains("shelf"))
            {
                srcPrefab = FindPrefab("bookshelf") ?? FindPrefab("cubicwallshelving1");
            }
            else if (id.Contains("fridge"))
            {
                srcPrefab = FindPrefab("fridge");
            }
            else if (id.Contains("chair"))
            {
                srcPrefab = FindPrefab("bookchair1") ?? FindPrefab("bookchair") ?? FindPrefab("glitchchairitem") ?? FindPrefab("couchsingle");
            }
            else if (id.Contains("vanity") || id.Contains("living_table") || id.Contains("table"))
            {
                srcPrefab = FindPrefab("minitable1") ?? FindPrefab("flowertable1") ?? FindPrefab("minitable2");
            }
            else if (id.Contains("sofa") || id.Contains("couch"))
            {
                srcPrefab = FindPrefab("cornersofa") ?? FindPrefab("couch") ?? FindPrefab("sofa");
            }
            else if (id.Contains("lamp") || id.Contains("light"))
            {
                srcPrefab = FindPrefab("cozylamp1") ?? FindPrefab("cozylamp2");
            }
            else if (id.Contains("fan"))
            {
                srcPrefab = FindPrefab("roomfanitem") ?? FindPrefab("roomfan");
            }
            else if (id.Contains("clock"))
            {
                srcPrefab = FindPrefab("digitalclockitem");
            }

            // A found prefab is cloned and renamed with the given ID; the fallback clones below
            // keep Unity's default clone name.
            if (srcPrefab != null)
            {
                GameObject instance = UnityEngine.Object.Instantiate(srcPrefab);
                instance.name = "MiSide_" + itemId;
                return instance;
            }

            // Fallback to Lethal Company's genuine 3D furniture prefabs
            if (StartOfRound.Instance != null && StartOfRound.Instance.unlockablesList != null)
            {
                // Only bed, desk or table, and wardrobe, closet or storage IDs can match here. The
                // first unlockable in list order whose lowercase name holds a matching word is
                // cloned. Other IDs, or a missing unlockables list, return null.
                foreach (var unlock in StartOfRound.Instance.unlockablesList.unlockables)
                {
                    if (unlock != null && unlock.prefabObject != null)
                    {
                        string name = unlock.unlockableName.ToLower();
                        // The checks are not exclusive: an ID such as "bed_table" returns
                        // whichever bed, bunk or table unlockable appears first in the list.
                        if (id.Contains("bed"))
                        {
                            if (name.Contains("bed") || name.Contains("bunk")) return UnityEngine.Object.Instantiate(unlock.prefabObject);
                        }
                        if (id.Contains("desk") || id.Contains("table"))
                        {
                            if (name.Contains("table")) return UnityEngine.Object.Instantiate(unlock.prefabObject);
                        }
                        if (id.Contains("wardrobe") || id.Contains("closet") || id.Contains("storage"))
                        {
                            if (name.Contains("cupboard") || name.Contains("cabinet")) return UnityEngine.Object.Instantiate(unlock.prefabObject);
                        }
                    }
                }
            }

            return null;
        }
    }
}
