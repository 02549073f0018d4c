// The host program's part of the game and the mod loader: builds the game scene, loads the plug-ins, plays the player.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CozyRoom.Example
{
    /// <summary>
    /// One game session on the stand-ins: the network manager listening as host, the plug-ins loaded by the Chainloader
    /// from CozyRoom.dll beside this program, the ship scene with its terminal and local player, and player actions.
    /// </summary>
    public sealed class GameHost
    {
        public const string SceneName = "SampleSceneRelay";

        public string DataDir { get; private set; }
        public List<BaseUnityPlugin> Plugins { get; private set; }
        public NetworkManager Network { get; private set; }
        public GameNetworkManager GameNetwork { get; private set; }
        public StartOfRound Round { get; private set; }
        public Terminal Terminal { get; private set; }
        public PlayerControllerB Player { get; private set; }
        /// <summary>Every console line written since the host started (the plug-in's log among them).</summary>
        public IReadOnlyList<string> Log => console.Lines;

        private LineRecorder console;

        /// <summary>Sets the data folder, starts the network host, loads the plug-ins, builds the scene and runs a few frames.
        /// With a port: hosts on 127.0.0.1:port, or joins that host as a guest when <paramref name="join"/> is set.</summary>
        public static GameHost Start(string dataDir, int port = 0, bool join = false)
        {
            // The folder is made absolute once, so every path built from it below stays the same
            // even if the current directory changes later.
            var host = new GameHost { DataDir = Path.GetFullPath(dataDir) };
            // Console output is captured before the plug-ins load, so lines written while they
            // start are kept in Log too.
            host.console = new LineRecorder(Console.Out);
            Console.SetOut(host.console);
            Directory.CreateDirectory(host.DataDir);
            // The loader folders must be set before LoadPlugins, because each plug-in's
            // constructor builds its config file path from Paths.ConfigPath at that moment; set
            // afterwards, the config would land under the current directory instead.
            Application.persistentDataPath = host.DataDir;
            Paths.BepInExRootPath = Path.Combine(host.DataDir, "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");

            // What the game has before plug-ins load (its main menu): the network manager and the session manager.
            host.Network = Persistent("NetworkManager").AddComponent<NetworkManager>();
            // Both objects outlive scene loads, so they exist before and after the ship scene is
            // built.
            host.GameNetwork = Persistent("GameNetworkManager").AddComponent<GameNetworkManager>();
            // The "save" action reports this name back after saving.
            host.GameNetwork.currentSaveFileName = "LCSaveFile1";

            // AppContext.BaseDirectory is the folder this program runs from, so both DLLs are
            // expected beside it.
            string dir = AppContext.BaseDirectory;
            // LethalLib is listed first, but start order comes from each plug-in's dependencies
            // and GUID order, not from this argument order.
            host.Plugins = Chainloader.LoadPlugins(Path.Combine(dir, "LethalLib.dll"), Path.Combine(dir, "CozyRoom.dll"));
            // All is also true on an empty list, so the message appears both when nothing loaded
            // and when only LethalLib did.
            if (host.Plugins.All(p => p.Info.Metadata.GUID == "evaisa.lethallib"))
                Console.WriteLine("[host] No CozyRoom plug-in was loaded from " + Path.Combine(dir, "CozyRoom.dll"));

            // A guest started alongside its host retries until the host listens (up to a minute).
            for (var clock = System.Diagnostics.Stopwatch.StartNew(); join; System.Threading.Thread.Sleep(250))
                try { host.Network.StartClient(port); break; }
                catch (System.Net.Sockets.SocketException) when (clock.Elapsed.TotalSeconds < 60) { }
            // A guest never reaches StartHost: its loop above either breaks after StartClient
            // succeeds or lets the SocketException escape once 60 seconds have passed; without
            // join the loop body never runs, and port 0 starts the host on its default address.
            if (!join && port > 0) host.Network.StartHost(port);
            else if (!join) host.Network.StartHost();
            // This has to follow StartHost or StartClient, because BuildScene reads
            // Network.IsServer to choose the local slot and registers prefabs with Network; any
            // port gives two players on both sides.
            host.BuildScene(port > 0);
            // The event is raised only after the scene objects exist, so handlers that look for
            // them by name can find them.
            SceneManager.RaiseSceneLoaded(SceneName);
            StubEngine.RunFrames(5);
            return host;
        }

        /// <summary>
        /// Kept across scene loads, like the objects the game already has at its main menu.
        /// </summary>
        private static GameObject Persistent(string name)
        {
            var go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go;
        }

        /// <summary>
        /// Builds the ship hierarchy (Environment/HangarShip with room bounds and spawn points),
        /// the round object, players, terminal, UI and managers. Round must exist before
        /// BuildPlayer, which hands it to each player as playersManager.
        /// </summary>
        private void BuildScene(bool twoPlayers)
        {
            var environment = new GameObject("Environment");
            var ship = new GameObject("HangarShip");
            ship.transform.SetParent(environment.transform, false);
            var props = new GameObject("PropsContainer");
            var roomBounds = new GameObject("ShipInnerRoomBounds");
            roomBounds.transform.SetParent(ship.transform, false);
            var bounds = roomBounds.AddComponent<BoxCollider>();
            bounds.isTrigger = true;
            // With center (0, 2.5, -6) and size (12, 5, 14), the trigger spans x -6..6, y 0..5 and
            // z -13..1 in ship space, so the spawns at z -5 and the terminal at (2, 1, -10) lie
            // inside it.
            bounds.center = new Vector3(0f, 2.5f, -6f);
            bounds.size = new Vector3(12f, 5f, 14f);
            var spawns = new Transform[4];
            for (int i = 0; i < spawns.Length; i++)
            {
                spawns[i] = new GameObject("PlayerSpawnPosition" + i).transform;
                spawns[i].SetParent(ship.transform, false);
                // One metre apart along x: slots 0 to 3 sit at x -1.5, -0.5, 0.5 and 1.5.
                spawns[i].localPosition = new Vector3(-1.5f + i, 0.3f, -5f);
            }

            var systems = new GameObject("Systems");
            var roundObject = new GameObject("StartOfRound");
            roundObject.transform.SetParent(systems.transform, false);
            Round = roundObject.AddComponent<StartOfRound>();
            Round.elevatorTransform = ship.transform;
            Round.propsContainer = props.transform;
            Round.playerSpawnPositions = spawns;
            Round.shipInnerRoomBounds = bounds;
            // The template is registered as a network prefab, so either side can spawn copies of
            // it.
            var teleporter = Template("Teleporter");
            // 4410 samples at 44100 Hz make a 0.1 s mono clip.
            teleporter.AddComponent<ShipTeleporter>().teleporterBeamUpSFX = AudioClip.Create("TeleporterBeamUp", 4410, 1, 44100, false);
            // Like every ship furniture, it is placeable in build mode and sounds when put down.
            teleporter.AddComponent<PlaceableShipObject>().placeObjectSFX = AudioClip.Create("PlaceShipObject", 4410, 1, 44100, false);
            // The terminal prompt below orders shipUnlockableID 0, so this entry's index in the
            // list has to be 0.
            Round.unlockablesList.unlockables.Add(new UnlockableItem
            {
                unlockableName = "Teleporter", unlockableType = 1, prefabObject = teleporter, spawnPrefab = true,
                IsPlaceable = true, canBeStored = true, alwaysInStock = true,
            });
            // Hold finds items here by itemName, ignoring case; the axle is scrap worth 60 and
            // needs both hands.
            Round.allItemsList.itemsList.Add(ItemDefinition("Large axle", scrap: true, twoHanded: true));
            Round.allItemsList.itemsList.Add(ItemDefinition("Flashlight", scrap: false, twoHanded: false));

            // Over the network: the host plays slot 0, the guest (the first client, id 1) slot 1; both sides have both players.
            Round.allPlayerScripts = new PlayerControllerB[twoPlayers ? 2 : 1];
            // The host plays slot 0 and the guest slot 1; a session without a port is started as
            // host, so it uses slot 0 in a one-player array.
            int mine = Network.IsServer ? 0 : 1;
            for (int i = 0; i < Round.allPlayerScripts.Length; i++)
            {
                // Only the slot that matches mine is built as the local player, with the tagged
                // camera.
                PlayerControllerB p = Round.allPlayerScripts[i] = BuildPlayer(spawns[i].position, i == mine);
                // Client ids equal slot indexes, which matches the guest being client 1.
                p.actualClientId = p.playerClientId = (ulong)i;
                // ClientPlayerList maps each client id to its slot in allPlayerScripts.
                Round.ClientPlayerList[(ulong)i] = i;
            }
            Player = Round.allPlayerScripts[mine];
            // Both fields point to the same controller, and every Run action acts through it.
            GameNetwork.localPlayerController = Player;

            var terminalObject = new GameObject("TerminalScript");
            terminalObject.transform.SetParent(ship.transform, false);
            terminalObject.transform.localPosition = new Vector3(2f, 1f, -10f);
            Terminal = terminalObject.AddComponent<Terminal>();
            // 1000 credits cover the 375 teleporter, and the terminal action reports the balance
            // afterwards.
            Terminal.groupCredits = 1000;
            // The game's own ship upgrade on sale: "buy teleporter" prompts for unlockable 0 at its price.
            var teleporterWord = ScriptableObject.CreateInstance<TerminalKeyword>();
            teleporterWord.word = "teleporter";
            var teleporterPrompt = ScriptableObject.CreateInstance<TerminalNode>();
            teleporterPrompt.displayText = "You have requested to order a teleporter. Total cost of item: $375.\n\nPlease CONFIRM or DENY.\n\n";
            teleporterPrompt.clearPreviousText = true;
            teleporterPrompt.shipUnlockableID = 0;
            teleporterPrompt.itemCost = 375;
            // First throws unless the Terminal component already holds a "buy" keyword when it is
            // added.
            TerminalKeyword buy = Terminal.terminalNodes.allKeywords.First(k => k.word == "buy");
            // Arrays cannot grow, so a longer copy replaces the noun list, pairing "buy" +
            // "teleporter" with the prompt.
            buy.compatibleNouns = buy.compatibleNouns.Append(new CompatibleNoun { noun = teleporterWord, result = teleporterPrompt }).ToArray();
            // The noun is also added to the keyword list, so the parser knows "teleporter" as a
            // word.
            Terminal.terminalNodes.allKeywords = Terminal.terminalNodes.allKeywords.Append(teleporterWord).ToArray();

            var ui = new GameObject("UI");
            var hud = new GameObject("HUD");
            hud.transform.SetParent(ui.transform, false);
            hud.AddComponent<HUDManager>();
            // The Tip text sits under HUD.
            new GameObject("Tip").AddComponent<TextMeshProUGUI>().transform.SetParent(hud.transform, false);
            ui.AddComponent<QuickMenuManager>();
            systems.AddComponent<ShipBuildModeManager>();
            systems.AddComponent<RoundManager>();
            systems.AddComponent<IngamePlayerSettings>();
        }

        /// <summary>
        /// Builds one player body with its camera at eye height 1.6 m, a visor under the camera for
        /// the arms, and a model for the body renderer and animator.
        /// </summary>
        private PlayerControllerB BuildPlayer(Vector3 position, bool local)
        {
            var body = new GameObject(local ? "Player" : "RemotePlayer");
            body.transform.position = position;
            var controller = body.AddComponent<CharacterController>();
            var camera = new GameObject("MainCamera");
            // Only the local camera gets the MainCamera tag, so Camera.main resolves to that
            // player's view.
            if (local) camera.tag = "MainCamera";
            camera.transform.SetParent(body.transform, false);
            camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            var visor = new GameObject("LocalVisor").transform;
            visor.SetParent(camera.transform, false);
            var model = new GameObject("ScavengerModel");
            model.transform.SetParent(body.transform, false);
            var player = body.AddComponent<PlayerControllerB>();
            player.thisController = controller;
            player.gameplayCamera = camera.AddComponent<Camera>();
            player.localVisor = visor;
            player.thisPlayerModel = model.AddComponent<SkinnedMeshRenderer>();
            player.thisPlayerModelArms = visor.gameObject.AddComponent<SkinnedMeshRenderer>();
            player.playerBodyAnimator = model.AddComponent<Animator>();
            player.movementAudio = body.AddComponent<AudioSource>();
            player.statusEffectAudio = camera.AddComponent<AudioSource>();
            player.beamOutParticle = model.AddComponent<AudioSource>();
            player.nightVisionRadar = camera.AddComponent<Light>();
            player.playersManager = Round;
            // Players start inside the ship; Hold copies isInHangarShipRoom onto what they pick
            // up.
            player.isInElevator = player.isInHangarShipRoom = true;
            return player;
        }

        // A hidden, inactive prefab kept across scenes.
        private GameObject Template(string name)
        {
            // The template stays hidden, inactive and unsaved, so its own components never run;
            // Hold activates the copies.
            GameObject go = Persistent(name);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.SetActive(false);
            // The NetworkObject goes on before AddNetworkPrefab, since Netcode registers only
            // objects that carry one.
            go.AddComponent<NetworkObject>();
            Network.AddNetworkPrefab(go);
            return go;
        }

        /// <summary>
        /// Each item gets its own template named after it, with a small box collider and a
        /// GrabbableObject that points back to the definition.
        /// </summary>
        private Item ItemDefinition(string name, bool scrap, bool twoHanded)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = item.itemName = name;
            item.twoHanded = twoHanded;
            item.verticalOffset = 0.1f;
            item.spawnPrefab = Template(name);
            var box = item.spawnPrefab.AddComponent<BoxCollider>();
            box.size = new Vector3(0.4f, 0.3f, 0.4f);
            var grabbable = item.spawnPrefab.AddComponent<GrabbableObject>();
            grabbable.itemProperties = item;
            // Scrap is worth 60; anything else is worth 0.
            grabbable.scrapValue = scrap ? 60 : 0;
            return item;
        }

        public void Frames(int n) => StubEngine.RunFrames(n);

        /// <summary>Runs one player action (see Program.Usage) and returns what it shows.</summary>
        public string Run(string action)
        {
            // The verb is the first word in lowercase and arg is the trimmed rest; for "  Terminal
            // buy teleporter " the verb is "terminal" and arg is "buy teleporter".
            string line = action.Trim();
            int space = line.IndexOf(' ');
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string arg = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "frames":
                    // Parsing uses the invariant culture, so "2.5" reads the same on every system;
                    // a bad number throws, and the caller reports that.
                    Frames(int.Parse(arg, CultureInfo.InvariantCulture));
                    return "ran " + arg + " frames";
                case "wait":
                    return Wait(arg);
                case "key":
                    StubInput.Press(arg);
                    // One frame after each input, so the frame's updates see the press.
                    StubEngine.RunFrame();
                    return "pressed " + arg;
                case "click":
                    StubInput.Click(arg);
                    StubEngine.RunFrame();
                    return "clicked " + arg;
                case "slide":
                    StubInput.Slide(float.Parse(arg, CultureInfo.InvariantCulture));
                    StubEngine.RunFrame();
                    return "slid to " + arg;
                case "scroll":
                    // Wheel notches of 120 units; positive notches turn the wheel toward the player (down the list).
                    float notches = float.Parse(arg, CultureInfo.InvariantCulture);
                    // For example, "scroll 2" sets the wheel to y = -240.
                    StubInput.Scroll = new Vector2(0f, -120f * notches);
                    StubEngine.RunFrame();
                    return "scrolled " + arg;
                case "buttons":
                    return "buttons: " + string.Join(" | ", StubInput.LastButtons);
                case "interact":
                    return Interact(arg);
                case "look":
                    return Look(arg);
                case "terminal":
                    // The answer is taken before the frame, while the credits are read after it.
                    string shown = Terminal.SubmitText(arg);
                    StubEngine.RunFrame();
                    return "terminal:\n" + shown.TrimEnd() + "\ncredits: " + Terminal.groupCredits;
                case "hold":
                    return Hold(arg);
                case "goto":
                    float[] xyz = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    // Fewer than three numbers throws, and the caller reports it as a failed
                    // action.
                    Player.TeleportPlayer(new Vector3(xyz[0], xyz[1], xyz[2]), false, 0f, false, true);
                    StubEngine.RunFrame();
                    return "player at " + Player.transform.position;
                case "face":
                    float[] py = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    // Yaw turns the body and pitch tilts only the camera; "face 30 90" turns to
                    // yaw 90 with the view tipped 30 degrees down.
                    Player.transform.rotation = Quaternion.Euler(0f, py[1], 0f);
                    Player.gameplayCamera.transform.localRotation = Quaternion.Euler(py[0], 0f, 0f);
                    StubEngine.RunFrame();
                    return "facing pitch " + py[0] + " yaw " + py[1];
                case "save":
                    GameNetwork.SaveGame();
                    StubEngine.RunFrame();
                    return "saved " + GameNetwork.currentSaveFileName;
                case "leave":
                    // The ship's lever: the ship leaves and the round ends.
                    Round.ShipLeave();
                    // Three frames give the departure time to run on.
                    StubEngine.RunFrames(3);
                    return "the ship left";
                case "fired":
                    // The game's part when the crew misses its quota: saved values and the ship start over.
                    GameNetwork.ResetSavedGameValues();
                    Round.ResetShip();
                    StubEngine.RunFrame();
                    return "fired; credits " + Terminal.groupCredits;
                case "quit":
                    // Program stops reading after "quit", so Quit runs once.
                    Quit();
                    return "quit";
                default:
                    return "unknown action: " + line;
            }
        }

        // Runs frames for up to the given real seconds (the other side of a network game keeps playing meanwhile);
        // with a text after the seconds, stops as soon as a log line (not an action or its answer) contains it or an active object has that name.
        private string Wait(string arg)
        {
            // Splits into at most two parts; "wait 5 Teleporter ready" gives 5 seconds and the
            // text "Teleporter ready".
            string[] parts = arg.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            double seconds = double.Parse(parts[0], CultureInfo.InvariantCulture);
            string until = parts.Length > 1 ? parts[1] : null;
            // seen marks how far the log has been checked, so each line is tested once across
            // iterations.
            int seen = 0;
            // The normal frame step is saved here, and the finally block restores it on every
            // exit, early returns included.
            float step = StubEngine.FrameStep;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                for (double last = 0, now; (now = clock.Elapsed.TotalSeconds) < seconds; last = now)
                {
                    // Game time follows the real clock here (at most a quarter second per frame).
                    StubEngine.FrameStep = Mathf.Clamp((float)(now - last), step, 0.25f);
                    StubEngine.RunFrame();
                    // A short sleep keeps the loop from spinning a core between frames.
                    System.Threading.Thread.Sleep(5);
                    if (until == null) continue;
                    // GameObject.Find returns active objects only, so an object counts once it is
                    // shown.
                    if (GameObject.Find(until) != null) return "found " + until + " after " + now.ToString("0.0", CultureInfo.InvariantCulture) + " s";
                    // LineRecorder appends under this same lock, which keeps the count and
                    // contents steady while they are read.
                    lock (console.Lines)
                        for (; seen < console.Lines.Count; seen++)
                            if (console.Lines[seen].Contains(until) && !console.Lines[seen].StartsWith("> ") && !console.Lines[seen].StartsWith("[host] ")) return "saw \"" + until + "\" after " + now.ToString("0.0", CultureInfo.InvariantCulture) + " s";
                }
            }
            finally { StubEngine.FrameStep = step; }
            // The reported time is the requested time, not the time actually measured.
            return until == null ? "waited " + parts[0] + " s" : "did not see \"" + until + "\" in " + parts[0] + " s";
        }

        private string Interact(string name)
        {
            // A trigger is searched on the object and its children first, then on its parents.
            GameObject target = GameObject.Find(name);
            InteractTrigger trigger = target == null ? null : target.GetComponentInChildren<InteractTrigger>() ?? target.GetComponentInParent<InteractTrigger>();
            if (trigger == null)
            {
                // Lists up to 40 distinct names of active triggers, to help pick a valid name.
                string known = string.Join(", ", UnityEngine.Object.FindObjectsOfType<InteractTrigger>().Where(t => t.isActiveAndEnabled).Select(t => t.gameObject.name).Distinct().Take(40));
                return "no interact trigger on an active object named " + name + "; triggers: " + known;
            }
            // The interaction is credited to the local player's transform.
            trigger.Interact(Player.transform);
            StubEngine.RunFrame();
            return "interacted with " + trigger.gameObject.name;
        }

        // What the player sees of an object: where it is, its hover tip, and the tip on screen.
        private string Look(string name)
        {
            GameObject target = GameObject.Find(name);
            if (target == null) return "nothing named " + name;
            // GetComponentInParent also checks the object itself, while the collider is read from
            // the object alone.
            InteractTrigger trigger = target.GetComponentInParent<InteractTrigger>();
            Collider collider = target.GetComponent<Collider>();
            return name + " at " + target.transform.position + " rotation " + target.transform.eulerAngles
                + (collider == null ? "" : collider.enabled ? ", solid" : ", collider off")
                + (trigger == null ? "" : "; tip: " + trigger.hoverTip + (trigger.interactable ? "" : " (disabled)"))
                + "; screen: " + string.Join(" | ", StubInput.LastLabels);
        }

        private string Hold(string itemName)
        {
            // The name lookup ignores case, so "large AXLE" finds "Large axle".
            Item item = Round.allItemsList.itemsList.FirstOrDefault(i => string.Equals(i.itemName, itemName, StringComparison.OrdinalIgnoreCase));
            if (item == null) return "no item named " + itemName + "; items: " + string.Join(", ", Round.allItemsList.itemsList.Select(i => i.itemName));
            // Whatever is held is dropped first, so the grab starts with empty hands.
            if (Player.currentlyHeldObjectServer != null) Player.DiscardHeldObject();
            // The copy is placed at the player and parented to the ship.
            GameObject go = UnityEngine.Object.Instantiate(item.spawnPrefab, Player.transform.position, Quaternion.identity, Round.elevatorTransform);
            // Copies inherit the template's hidden, inactive state, so both are undone before
            // spawning.
            go.hideFlags = HideFlags.None;
            go.SetActive(true);
            // Spawn(false) spawns the object without tying its life to the scene.
            go.GetComponent<NetworkObject>().Spawn(false);
            GrabbableObject grabbable = go.GetComponent<GrabbableObject>();
            grabbable.isInShipRoom = grabbable.isInElevator = Player.isInHangarShipRoom;
            // The answer follows GrabObject's result rather than assuming the grab worked.
            bool held = Player.GrabObject(grabbable);
            StubEngine.RunFrame();
            return held ? "holding " + item.itemName : "could not grab " + item.itemName;
        }

        /// <summary>Ends the session: every behaviour gets OnApplicationQuit.</summary>
        public void Quit() => StubEngine.Quit();

        // Passes console output through and keeps each finished line.
        private sealed class LineRecorder : TextWriter
        {
            /// <summary>
            /// Everything is still written to the wrapped writer, so the output stays visible on
            /// screen.
            /// </summary>
            private readonly TextWriter inner;
            /// <summary>
            /// Holds the text of the line in progress until a newline arrives.
            /// </summary>
            private readonly StringBuilder current = new StringBuilder();
            /// <summary>
            /// Only finished lines are stored here, so Wait sees a line only after its newline is
            /// written.
            /// </summary>
            public readonly List<string> Lines = new List<string>();

            public LineRecorder(TextWriter inner) { this.inner = inner; }

            public override Encoding Encoding => inner.Encoding;

            /// <summary>
            /// A single char goes through Write(string), so every path splits lines in the same
            /// place.
            /// </summary>
            public override void Write(char value) => Write(value.ToString());

            public override void Write(string value)
            {
                if (value == null) return;
                inner.Write(value);
                lock (Lines)
                    foreach (char c in value)
                    {
                        // A trailing '\r' is removed, so "done\r\n" is stored as "done".
                        if (c == '\n') { Lines.Add(current.ToString().TrimEnd('\r')); current.Clear(); }
                        else current.Append(c);
                    }
            }

            /// <summary>
            /// Buffered writes are routed through the same line splitting.
            /// </summary>
            public override void Write(char[] buffer, int index, int count) => Write(new string(buffer, index, count));

            public override void Flush() => inner.Flush();
        }
    }
}
