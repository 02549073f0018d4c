/*
 * Checks what survives quitting and restarting by running the example process several times on one
 * data folder. Each test makes a fresh folder and plays a script. It then reads the vanilla save
 * (the file named Slot at the folder root, parsed as JSON), the CozyRoom files under
 * BepInEx/config/CozyRoom and the next run's log. Several tests damage, delete or hand-write files
 * between runs to drive the recovery and reset paths.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace CozyRoom.Tests
{
    /// <summary>Saving and loading as a player meets it: play, save, quit, start again on the same data folder.</summary>
    public class SavingTests
    {
        /// <summary>
        /// Vanilla save file name and the slot key used in CozyRoom file names.
        /// </summary>
        const string Slot = "LCSaveFile1";
        const string TableName = "CozyNative_cozy_shop_round_table";

        /// <summary>
        /// Ends by opening the computer, so BuyTable's clicks and the wallpaper clicks run inside
        /// the shop.
        /// </summary>
        static readonly string[] BuyComputer = { "frames 30", "terminal computer", "terminal confirm", "frames 60", "interact Computer_E_Interact" };
        static readonly string[] BuyTable = { "click 테이블", "frames 2", "click 둥근 상판의 테이블", "click 구매하기", "frames 5" };
        static readonly string[] OpenShop = { "frames 60", "interact Computer_E_Interact" };
        /// <summary>
        /// Ends with quit, so it must be the last part passed to Run.
        /// </summary>
        static readonly string[] LookAtTable = { "frames 60", "look " + TableName, "quit" };

        static string Root(string data) => Path.Combine(data, "BepInEx", "config", "CozyRoom");
        /// <summary>
        /// Throws if the slot file is missing or is not a JSON object.
        /// </summary>
        static JsonObject Es3(string data) => JsonNode.Parse(File.ReadAllText(Path.Combine(data, Slot))).AsObject();
        /// <summary>
        /// Joins the action arrays in order into one script and splits the log on '\n' only.
        /// </summary>
        static string[] Run(string data, params string[][] parts) => ExampleProcess.Run(data, parts.SelectMany(p => p).ToArray()).Split('\n');
        /// <summary>
        /// Single requires exactly one look at the table; the text before the first ';' is its
        /// pose.
        /// </summary>
        static string TablePose(string[] log) => log.Single(l => l.StartsWith("[host] " + TableName + " at")).Split(';')[0];

        [Fact]
        public void GameSaveKeepsTheRoomStyleForTheNextStart()
        {
            string data = ExampleProcess.NewDataDir();
            // Saves twice, 120 frames apart, which leaves both the save and its .bak.
            Run(data, BuyComputer, new[] { "click 벽지", "frames 2", "click 크림 린넨", "frames 2", "click 거실에 적용", "save", "frames 120", "save", "quit" });
            Assert.True(File.Exists(Path.Combine(Root(data), "Saves", Slot + ".json")));
            Assert.True(File.Exists(Path.Combine(Root(data), "Saves", Slot + ".json.bak")));
            JsonObject es3 = Es3(data);
            string id = (string)es3["BelbeZa_CozyRoom_SaveIdentity_v224"];
            // The CozyRoom slot state is a JSON string inside the vanilla save; its vanillaSaveId
            // must equal the save's identity key.
            Assert.Contains("\"vanillaSaveId\": \"" + id + "\"", (string)es3["BelbeZa_CozyRoom_SlotState_v241"]);

            string[] second = Run(data, OpenShop, new[] { "click 벽지", "frames 2", "buttons", "quit" });
            // The second start reports loading the slot by the vanilla identity and shows the
            // wallpaper as applied.
            Assert.Contains(second, l => l.Contains("[CozySave] Loaded slot " + Slot + " (vanilla ID active)"));
            Assert.Contains(second, l => l.StartsWith("[host] buttons:") && l.Contains("크림 린넨 적용 중"));
        }

        [Fact]
        public void PurchaseCheckpointKeepsBoughtFurnitureAtItsPose()
        {
            string data = ExampleProcess.NewDataDir();
            // A new company with no save yet: the table is bought, the player waits a little and quits without saving.
            string[] first = Run(data, BuyComputer, BuyTable, new[] { "frames 150", "look " + TableName, "quit" });
            Assert.Contains(first, l => l.Contains("[SaveFix2498] Furniture purchase checkpoint requested for " + Slot));
            string id = (string)Es3(data)["BelbeZa_CozyRoom_SaveIdentity_v224"];
            // Ledger files are named <slot>_<identity>.json; a .recovery copy must sit beside it.
            string ledger = Path.Combine(Root(data), "Purchases", Slot + "_" + id + ".json");
            Assert.True(File.Exists(ledger) && File.Exists(ledger + ".recovery"));
            Assert.True(File.Exists(Path.Combine(data, "CozyRoomNativeFurnitureBackup", Slot + "_" + id + ".json")));
            // The vanilla save also carries the furniture under a key whose value starts with this
            // prefix.
            Assert.StartsWith("COZY_NATIVE_FURNITURE_BIN_118:", (string)Es3(data)["BelbeZa_NativeBridge_Furniture_0319"]);

            string[] second = Run(data, LookAtTable);
            // The restart must place the table at exactly the pose of the first run.
            Assert.Equal(TablePose(first), TablePose(second));
        }

        [Fact]
        public void LostLedgerCopiesAreRecoveredFromTheRichestSurvivingOne()
        {
            string data = ExampleProcess.NewDataDir();
            Run(data, BuyComputer, BuyTable, new[] { "save", "frames 120", "save", "quit" });
            JsonObject es3 = Es3(data);
            string id = (string)es3["BelbeZa_CozyRoom_SaveIdentity_v224"];
            // The company file loses the ledger key and the JSON ledger is gone; the journal and shadow copy remain.
            es3.Remove("BelbeZa_NativeBridge_Furniture_0319");
            File.WriteAllText(Path.Combine(data, Slot), es3.ToJsonString());
            // The pattern matches every .json and .json.* file; only the .recovery copies are
            // kept.
            foreach (string f in Directory.GetFiles(Path.Combine(Root(data), "Purchases"), "*.json*").Where(f => !f.Contains(".recovery")))
                File.Delete(f);

            string[] second = Run(data, new[] { "frames 60", "look " + TableName, "save", "quit" });
            Assert.Contains(second, l => l.Contains("[SaveFix2498] RECOVERED furniture from prior same-company ledger copy"));
            Assert.Contains(second, l => l.StartsWith("[host] " + TableName + " at"));
            // A save after recovery writes the ledger key back into the vanilla save.
            Assert.StartsWith("COZY_NATIVE_FURNITURE_BIN_118:", (string)Es3(data)["BelbeZa_NativeBridge_Furniture_0319"]);
        }

        [Fact]
        public void CertifiedResetRepairDropsInheritedRecordsAndKeepsSaving()
        {
            string data = ExampleProcess.NewDataDir();
            Run(data, BuyComputer, BuyTable, new[] { "save", "frames 120", "save", "quit" });
            string id = (string)Es3(data)["BelbeZa_CozyRoom_SaveIdentity_v224"], old = "00000000000000000000000000000001";
            string purchases = Path.Combine(Root(data), "Purchases"), ledger = Path.Combine(purchases, Slot + "_" + id + ".json");
            // 22 records inherited from an old company stand in this company's ledger; a start writes them into every copy.
            JsonObject current = JsonNode.Parse(File.ReadAllText(ledger)).AsObject();
            // Clones the table's record 22 times with ids inherited1 to inherited22. Copies go
            // into a separate array for the old company's ledger.
            JsonArray furniture = current["furniture"].AsArray(), inherited = new JsonArray();
            string[] ids = Enumerable.Range(1, 22).Select(i => "inherited" + i).ToArray();
            foreach (string rid in ids) { JsonNode row = furniture[0].DeepClone(); row["id"] = rid; furniture.Add(row); inherited.Add(row.DeepClone()); }
            File.WriteAllText(ledger, current.ToJsonString());
            // One start and save spreads the edited ledger: 1 table plus 22 inherited rows gives
            // 23.
            Run(data, new[] { "frames 60", "save", "frames 120", "quit" });
            Assert.Equal(23, JsonNode.Parse(File.ReadAllText(ledger))["furniture"].AsArray().Count);

            // A support repair proves them the old company's: the repair drops them and the journal of 23 takes the smaller ledger.
            File.WriteAllText(Path.Combine(purchases, Slot + "_" + old + ".json"), new JsonObject { ["slot"] = Slot, ["identity"] = old, ["furniture"] = inherited }.ToJsonString());
            string backup = Path.Combine(data, "repair-backup");
            Directory.CreateDirectory(backup);
            // The repair file names the backup folder, which gets a vanilla.bak placeholder.
            File.WriteAllText(Path.Combine(backup, "vanilla.bak"), "{}");
            // The repair request, named ResetRepair138_<slot>_<identity>.json, lists the 22 ids to
            // remove for this company.
            File.WriteAllText(Path.Combine(purchases, "ResetRepair138_" + Slot + "_" + id + ".json"), new JsonObject { ["slot"] = Slot, ["identity"] = id,
                ["oldIdentity"] = old, ["backupPath"] = backup, ["removeIds"] = new JsonArray(ids.Select(i => (JsonNode)i).ToArray()) }.ToJsonString());
            string[] repaired = Run(data, new[] { "frames 60", "save", "frames 120", "quit" });
            // 22 removed and 1 kept, and saving still works after the repair.
            Assert.Contains(repaired, l => l.Contains("[ResetRepair138] Validated reset; dropped 22 inherited furniture records, retained 1"));
            Assert.DoesNotContain(repaired, l => l.Contains("Save failed"));
            Assert.Single(JsonNode.Parse(File.ReadAllText(ledger))["furniture"].AsArray());
        }

        [Fact]
        public void FiredCompanyStartsOverWithANewIdentity()
        {
            string data = ExampleProcess.NewDataDir();
            // Saves with the table bought, then is fired while holding an axle, then saves again.
            string[] first = Run(data, BuyComputer, BuyTable, new[] { "save", "frames 120", "hold Large axle", "fired", "frames 60", "look Large axle(Clone)", "save", "quit" });
            Assert.Contains(first, l => l.Contains("[VanillaLifecycle0326] Rotated CozyRoom save GUID after firing"));
            // The player is alive on the ship, not in the hideout: the firing's full despawn takes his scrap too.
            Assert.Contains("[host] nothing named Large axle(Clone)", first);
            string retired = File.ReadAllText(Path.Combine(Root(data), "Saves", "RetiredCompanyIDs_" + Slot + ".txt")).Trim();
            // The retired identity is 32 lowercase hex digits and differs from the new one in the
            // save.
            Assert.Matches("^[0-9a-f]{32}$", retired);
            Assert.NotEqual(retired, (string)Es3(data)["BelbeZa_CozyRoom_SaveIdentity_v224"]);
            // The furniture key is gone, and exactly one pre-firing vanilla backup was kept.
            Assert.False(Es3(data).ContainsKey("BelbeZa_NativeBridge_Furniture_0319"));
            Assert.Single(Directory.GetFiles(Path.Combine(Root(data), "Saves", "VanillaBackups"), Slot + "_before_firing_*.bak"));

            // On restart the table and the computer are both gone, and the computer can be ordered
            // again.
            string[] second = Run(data, new[] { "frames 60", "look " + TableName, "look Computer_E_Interact", "terminal computer", "quit" });
            Assert.Contains("[host] nothing named " + TableName, second);
            Assert.Contains("[host] nothing named Computer_E_Interact", second);
            Assert.Contains(second, l => l.Contains("You have requested to order CozyRoom Shopping Computer"));
        }

        [Fact]
        public void DeletedGameSaveStartsAnEmptyRoomAndKeepsTheOldLayoutAside()
        {
            string data = ExampleProcess.NewDataDir();
            Run(data, BuyComputer, new[] { "click 벽지", "frames 2", "click 크림 린넨", "frames 2", "click 거실에 적용", "save", "quit" });
            // Deleting the vanilla save while keeping the CozyRoom files makes the next start
            // treat the decor as stale.
            File.Delete(Path.Combine(data, Slot));

            string[] second = Run(data, new[] { "frames 60", "save", "quit" });
            Assert.Contains(second, l => l.Contains("[CozySave] No vanilla save for " + Slot + "; resetting stale decor"));
            // The old layout, holding the first run's warm_cream style, is moved to
            // PreviousLayouts; the current slot file no longer has it.
            Assert.Contains("warm_cream", File.ReadAllText(Directory.GetFiles(Path.Combine(Root(data), "Saves", "PreviousLayouts"), Slot + "_*.json").Single()));
            Assert.DoesNotContain("warm_cream", File.ReadAllText(Path.Combine(Root(data), "Saves", Slot + ".json")));
        }

        [Fact]
        public void LooseItemInTheRoomComesBackToItsRoomPosition()
        {
            string data = ExampleProcess.NewDataDir();
            // Through the bought entrance door with an axle, put it down in the foyer, back to the ship, save.
            string[] first = Run(data, new[] { "frames 30", "save", "frames 100", "terminal house", "terminal confirm", "frames 10",
                "goto -1.5 0.3 -2.5", "interact CozyDoorE_CozyHingedDoor_현관문", "hold Large axle", "goto -1.5 0.3 -4.75", "frames 10",
                "hold Flashlight", "frames 10", "look Large axle(Clone)", "interact ReturnTrigger", "frames 30", "save", "quit" });
            // The save records one room item, matched to one vanilla item index.
            Assert.Contains(first, l => l.Contains("[VanillaItems2491] SAVE VERIFIED items=1 matchedVanillaIndexes=1"));

            string[] second = Run(data, new[] { "frames 120", "look Large axle(Clone)", "quit" });
            // The restart reads that one record before vanilla loads its items.
            Assert.Contains(second, l => l.Contains("[VanillaItems2491] Before vanilla load; room index records=1"));
            // Text before the first ';' is the axle's pose; both runs must match.
            string Pose(string[] log) => log.Single(l => l.StartsWith("[host] Large axle(Clone) at")).Split(';')[0];
            Assert.Equal(Pose(first), Pose(second));
        }

        [Fact]
        public void LegacyPinkDeskRecordPlacesTheDesk()
        {
            // A layout from an earlier version of the room: the old study desk moved to room position (1, 0, 2).
            string data = ExampleProcess.NewDataDir();
            // A hand-written identity shared by the vanilla save and the CozyRoom layout so the
            // two match.
            string id = "0123456789abcdef0123456789abcdef";
            Directory.CreateDirectory(Path.Combine(Root(data), "Saves"));
            // A minimal vanilla save: credits and the identity key only.
            File.WriteAllText(Path.Combine(data, Slot), new JsonObject { ["GroupCredits"] = 1000, ["BelbeZa_CozyRoom_SaveIdentity_v224"] = id }.ToJsonString());
            // A schema 226 layout with one builtInFurniture record moving the desk to room
            // position (1, 0, 2) with identity rotation.
            File.WriteAllText(Path.Combine(Root(data), "Saves", Slot + ".json"), "{\"slot\":\"" + Slot + "\",\"vanillaSaveId\":\"" + id
                + "\",\"schemaVersion\":226,\"pinkDeskInitialStorageApplied\":true,\"builtInFurniture\":[{\"instanceId\":\"room/Cute_Desk_Setup_PolyDavid[0]/\","
                + "\"space\":\"room\",\"position\":{\"x\":1,\"y\":0,\"z\":2},\"rotation\":{\"x\":0,\"y\":0,\"z\":0,\"w\":1}}]}");

            string[] log = Run(data, new[] { "frames 60", "look CozyRoom_Apartment", "look Cute_Desk_Setup_PolyDavid", "quit" });
            string room = log.Single(l => l.StartsWith("[host] CozyRoom_Apartment at"));
            // The room root is at (2000, 120, 2000), so the desk lands at (2000+1, 120+0, 2000+2)
            // = (2001, 120, 2002).
            Assert.Contains("at (2000.00, 120.00, 2000.00)", room);
            Assert.Contains(log, l => l.StartsWith("[host] Cute_Desk_Setup_PolyDavid at (2001.00, 120.00, 2002.00)"));
        }
    }
}
