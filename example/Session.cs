/*
 * Stands up the game's objects around the plug-in, runs one game on them and serves a player's
 * commands. Load does the loader's part once per process: data paths, a plug-in table holding the
 * two dependencies and the plug-in, and the plug-in's component. The constructor then builds the
 * enemy prefabs, the world and the four player slots, starts the network as host or client, claims
 * slots, adds the terminal and StartOfRound, and steps one frame. Execute turns each command line
 * into changes to those components and into frames stepped through EngineLoop. The world list
 * feeds Find and End, Items feeds Grab and Show, and EnemyTypes feeds Spawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using DunGen;
using GameNetcodeStuff;
using JujutsuCompany;
using LethalConfig;
using LethalConfig.ConfigItems;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// What BepInEx and the game do around the plug-in. Load is the loader's part, once per process:
    /// its folders, the mods it loaded and the plug-in's component. A Session is one game: four
    /// player slots, the ship, the facility below y = -80, a terminal and a level with enemies, as
    /// host, as a client joining a host on this machine, or alone. Execute runs a player's command.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// Keys under which Load adds metadata-only entries to the chainloader's plugin table, each
        /// with version 1.0.0, so lookups for these two mods find them.
        /// </summary>
        public const string InputUtilsGuid = "com.rune580.LethalCompanyInputUtils";
        public const string LethalConfigGuid = "ainavt.lc.lethalconfig";
        /// <summary>
        /// Length of one frame in seconds, about 0.0167. Every step here and in Program uses it, so
        /// 60 steps make one second of game time.
        /// </summary>
        public const float Frame = 1f / 60f;

        /// <summary>
        /// Set by the first Load; a later call returns at once, so paths are not reset and no
        /// second plug-in component is made.
        /// </summary>
        static bool loaded;

        public NetworkManager Network { get; private set; }
        public StartOfRound Round { get; private set; }
        public RoundManager Rounds { get; private set; }
        public Terminal Terminal { get; private set; }
        public PlayerControllerB[] Players { get; private set; }
        /// <summary>
        /// Read from the game's singleton on each use, so it names a player only after the
        /// constructor has set localPlayerController.
        /// </summary>
        public PlayerControllerB Local => GameNetworkManager.Instance.localPlayerController;
        /// <summary>
        /// False for a joining client; Spawn, Wave and PlaceItem refuse to run when it is false.
        /// </summary>
        public bool IsHost { get; }
        /// <summary>
        /// Filled by Enemy during BuildLevel and keyed by the name exactly as passed, such as
        /// "Baboon hawk". The default comparer is case-sensitive, so Spawn needs the same spelling.
        /// </summary>
        public Dictionary<string, EnemyType> EnemyTypes { get; } = new Dictionary<string, EnemyType>();
        /// <summary>The items placed in this game, loose or held.</summary>
        public List<GrabbableObject> Items { get; } = new List<GrabbableObject>();
        /// <summary>How far from a player's feet an item can be picked up.</summary>
        const float Reach = 3f;

        /// <summary>
        /// Every root object made through Keep. Find searches these and their children, and End
        /// destroys them.
        /// </summary>
        readonly List<GameObject> world = new List<GameObject>();
        /// <summary>
        /// The ship's animation-events component, which the orbit command calls.
        /// </summary>
        ElevatorAnimationEvents elevator;

        /// <summary>
        /// BepInEx's part: config and saves under dataDir, InputUtils and LethalConfig loaded, and
        /// the plug-in's component created (its Awake runs). The plug-in's DLL location is its
        /// Info.Location, so its Sounds folder is found beside it.
        /// </summary>
        public static void Load(string dataDir)
        {
            // The flag is set before any work, so even a Load that throws partway is not repeated.
            if (loaded) return;
            loaded = true;
            // Config goes under dataDir/config and saves under dataDir/saves, while the plugin
            // path is the folder of the assembly holding Plugin.
            Paths.ConfigPath = Path.Combine(dataDir, "config");
            Paths.PluginPath = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            Application.persistentDataPath = Path.Combine(dataDir, "saves");
            // Each dependency's GUID serves as both its GUID and its name.
            foreach (var guid in new[] { InputUtilsGuid, LethalConfigGuid })
                Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
            // The plug-in's own entry takes its metadata from its BepInPlugin attribute, and its
            // Location lets it find files beside its DLL.
            Chainloader.PluginInfos[Plugin.GUID] = new PluginInfo
            {
                Metadata = typeof(Plugin).GetCustomAttribute<BepInPlugin>(),
                Location = typeof(Plugin).Assembly.Location,
            };
            // The manager survives scene loads, and AddComponent runs the plug-in's Awake right
            // away, after the table above is filled.
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            manager.AddComponent<Plugin>();
        }

        /// <summary>
        /// A game on the port: hosted (join = false) or joined. The session starts in orbit;
        /// StartOfRound.Start and Terminal.Start run on the first frame.
        /// </summary>
        public Session(ushort port, bool join)
        {
            IsHost = !join;
            // Kept so that End destroys the NetworkManager object along with the rest of the
            // world.
            var nmObject = Keep(new GameObject("NetworkManager"));
            Network = nmObject.AddComponent<NetworkManager>();
            Network.Port = port;
            // BuildLevel must come first: it creates Rounds, whose spawn-point lists BuildWorld
            // fills, and it registers each enemy prefab with Network before the network starts.
            BuildLevel();
            BuildWorld();
            if (join)
            {
                // Set only by the connected callback. The loop below steps frames so the transport
                // can make progress.
                bool connected = false;
                Network.OnClientConnectedCallback += _ => connected = true;
                if (!Network.StartClient()) throw new InvalidOperationException("could not start a client");
                var wait = System.Diagnostics.Stopwatch.StartNew();
                // Waits up to 15 s of wall-clock time, sleeping 10 ms between frames, and stops
                // early once connected or once Network stops being a client. With no host
                // listening, the loop spends the full 15 s and then throws.
                while (!connected && Network.IsClient && wait.Elapsed.TotalSeconds < 15)
                {
                    EngineLoop.Step(Frame);
                    System.Threading.Thread.Sleep(10);
                }
                if (!connected) throw new InvalidOperationException("no host answered on port " + port);
            }
            else
            {
                // On the host, a client that joins or leaves takes or frees the slot whose index
                // equals its client id.
                Network.OnClientConnectedCallback += id => SetControlled(id, true);
                Network.OnClientDisconnectCallback += id => SetControlled(id, false);
                if (!Network.StartHost()) throw new InvalidOperationException("could not host on port " + port);
            }
            // The slot index is the local client id, and Players[me] below assumes it is under 4.
            int me = (int)Network.LocalClientId;
            // Slot 0 belongs to the host, whose client id in Netcode is 0, so both sides mark it.
            // On the host, me is also 0, and marking it twice is harmless.
            SetControlled(0, true);
            SetControlled((ulong)me, true);
            // Only the local player's eye camera is turned on; Player leaves every camera off.
            Players[me].gameplayCamera.enabled = true;
            GameNetworkManager.Instance.localPlayerController = Players[me];
            GameNetworkManager.Instance.isHostingGame = IsHost;

            // Found by name among the root objects; First throws if the ship is missing.
            var ship = world.First(g => g.name == "HangarShip");
            var terminalObject = Keep(new GameObject("Terminal"));
            terminalObject.transform.SetParent(ship.transform, false);
            // The terminal sits inside the ship at local offset (5, 0, 2).
            terminalObject.transform.localPosition = new Vector3(5f, 0f, 2f);
            Terminal = terminalObject.AddComponent<Terminal>();
            // Type reports this balance after every submitted sentence.
            Terminal.groupCredits = 3000;
            Terminal.screenText = terminalObject.AddComponent<TMP_InputField>();
            Terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            // Only "help" and "other" have nodes here; each node clears the screen before showing
            // its text.
            Terminal.terminalNodes.allKeywords = new[]
            {
                Keyword("help", ">MOONS\nTo see the list of moons the autopilot can route to.\n\n>STORE\nTo see the company store's selection of useful items.\n\n>OTHER\nTo see the list of other commands\n\n"),
                Keyword("other", "Other commands:\n\n>VIEW MONITOR\nTo toggle on AND off the main monitor's map cam\n\n>SCAN\nTo scan for the number of items left on the current planet.\n\n"),
            };
            // Created after the players and terminal exist, and its fields are filled before the
            // step on the last line runs its Start.
            Round = Keep(new GameObject("StartOfRound")).AddComponent<StartOfRound>();
            Round.allPlayerScripts = Players;
            Round.shipBounds = Find("ShipBounds").GetComponent<Collider>();
            Round.shipInnerRoomBounds = Find("ShipInnerRoom").GetComponent<Collider>();
            Round.elevatorTransform = ship.transform;
            Round.propsContainer = Find("Props").transform;
            // Maps each client id to its slot, here the identity: 0→0, 1→1, 2→2, 3→3.
            foreach (var p in Players) Round.ClientPlayerList[p.actualClientId] = (int)p.playerClientId;
            // This first step runs the Start of StartOfRound, Terminal and the other new
            // components.
            EngineLoop.Step(Frame);
        }

        GameObject Keep(GameObject g) { world.Add(g); return g; }
        /// <summary>
        /// Searches every descendant, inactive ones included, and returns the first name match;
        /// First throws if there is none.
        /// </summary>
        GameObject Find(string name) => world.SelectMany(g => g.GetComponentsInChildren<Transform>(true)).First(t => t.name == name).gameObject;

        static TerminalKeyword Keyword(string word, string text)
        {
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = text;
            // With clearPreviousText set, a keyword's text replaces the screen instead of adding
            // to it.
            node.clearPreviousText = true;
            var k = ScriptableObject.CreateInstance<TerminalKeyword>();
            k.word = word;
            k.specialKeywordResult = node;
            return k;
        }

        /// <summary>The game's side of a player joining or leaving: the client's slot is taken or freed.</summary>
        void SetControlled(ulong clientId, bool on)
        {
            // Client ids of 4 and above have no slot and are ignored.
            if (clientId >= (ulong)Players.Length) return;
            var p = Players[clientId];
            p.isPlayerControlled = on;
            // Joining and leaving both reset death and restore 100 health, so a slot is fresh when
            // it is reused.
            p.isPlayerDead = false;
            p.health = 100;
        }

        static GameObject Box(string name, Transform parent, Vector3 center, Vector3 size, string layer, bool trigger = false)
        {
            // The layer is looked up by name; an unknown name gives -1.
            var g = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            g.transform.SetParent(parent, false);
            g.transform.localPosition = center;
            var c = g.AddComponent<BoxCollider>();
            c.size = size;
            c.isTrigger = trigger;
            return g;
        }

        /// <summary>Ground, the ship, the facility and its entrances, the props, and the four players.</summary>
        void BuildWorld()
        {
            var env = Keep(new GameObject("Environment")).transform;
            // The ground is 1 m thick with its top at y = 0, and the ship floor spans y -0.1 to 0,
            // so both are walked on at height 0.
            Box("Ground", env, new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f), "Default");
            var ship = Keep(new GameObject("HangarShip"));
            Box("ShipFloor", ship.transform, new Vector3(0f, -0.05f, 0f), new Vector3(14f, 0.1f, 8f), "Room");
            // Two trigger volumes: the bounds span x -8..8, y -1..5 and z -5..5, and the inner
            // room spans x -6..6, y -0.5..4.5 and z -3..3. goto tests the inner room.
            Box("ShipBounds", ship.transform, new Vector3(0f, 2f, 0f), new Vector3(16f, 6f, 10f), "Ignore Raycast", true);
            Box("ShipInnerRoom", ship.transform, new Vector3(0f, 2f, 0f), new Vector3(12f, 5f, 6f), "Ignore Raycast", true);
            elevator = ship.AddComponent<ElevatorAnimationEvents>();
            Keep(new GameObject("Props"));

            // The facility: one room 4 m high, 100 m below the ground, with a wall in it.
            var facility = Keep(new GameObject("Facility")).transform;
            // The floor's top is at y = -100 and the ceiling's underside at y = -96, which makes a
            // 4 m room. The wall at z = 20 fills that height across 20 m.
            Box("Floor", facility, new Vector3(0f, -100.5f, 0f), new Vector3(120f, 1f, 120f), "Room");
            Box("Ceiling", facility, new Vector3(0f, -95.5f, 0f), new Vector3(120f, 1f, 120f), "Room");
            Box("Wall", facility, new Vector3(0f, -98f, 20f), new Vector3(20f, 4f, 0.5f), "Room");
            var tile = new GameObject("Tile");
            tile.transform.SetParent(facility, false);
            // The tile's bounds span y -103.5 to -95.5, which encloses the room.
            tile.AddComponent<Tile>().Bounds = new Bounds(new Vector3(0f, -99.5f, 0f), new Vector3(60f, 8f, 60f));
            var presets = new GameObject("AudioReverbPresets").AddComponent<AudioReverbPresets>();
            presets.transform.SetParent(env, false);
            // Two reverb triggers; the outside entrance uses preset 0 and the inside one preset 1.
            presets.audioPresets = new[] { presets.gameObject.AddComponent<AudioReverbTrigger>(), presets.gameObject.AddComponent<AudioReverbTrigger>() };
            // The outside door stands at (40, 0, 0) and the inside door at (0, -100, -25), on the
            // facility floor.
            Entrance(env, "MainEntrance", new Vector3(40f, 0f, 0f), true, 0);
            Entrance(facility, "EntranceInside", new Vector3(0f, -100f, -25f), false, 1);
            // Rounds already exists because BuildLevel ran first; the vent and the outside node
            // are the spawn points Wave uses.
            Rounds.insideSpawnPoints.Add(Point(facility, "Vent", new Vector3(10f, -100f, 10f)));
            Rounds.outsideSpawnPoints.Add(Point(env, "OutsideNode", new Vector3(60f, 0f, 60f)));

            var systems = Keep(new GameObject("Systems"));
            var gnm = systems.AddComponent<GameNetworkManager>();
            var hud = systems.AddComponent<HUDManager>();
            hud.chatText = new GameObject("ChatText").AddComponent<TextMeshProUGUI>();
            hud.chatText.transform.SetParent(systems.transform, false);
            hud.UIAudio = systems.AddComponent<AudioSource>();
            hud.holdingTwoHandedItem = Icon(systems.transform);
            hud.itemOnlySlotIcon = Icon(systems.transform);
            // One icon per item slot, four in all; Grab enables the icon of the slot it fills.
            hud.itemSlotIcons = Enumerable.Range(0, 4).Select(_ => Icon(systems.transform)).ToArray();
            var menu = systems.AddComponent<QuickMenuManager>();

            // Players are built last because each one needs the quick menu. Each call Keeps its
            // own root object, so End destroys it.
            Players = Enumerable.Range(0, 4).Select(i => Player(i, menu)).ToArray();
        }

        static UnityEngine.UI.Image Icon(Transform parent)
        {
            // A UI Image needs a RectTransform, so the object is created with one.
            var g = new GameObject("Icon", typeof(RectTransform));
            g.transform.SetParent(parent, false);
            return g.AddComponent<UnityEngine.UI.Image>();
        }

        static Transform Point(Transform parent, string name, Vector3 at)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            // Position is set after parenting and in world space, so `at` is a world point
            // whatever the parent.
            g.transform.position = at;
            return g.transform;
        }

        static void Entrance(Transform parent, string name, Vector3 at, bool toBuilding, int preset)
        {
            var e = Point(parent, name, at).gameObject.AddComponent<EntranceTeleport>();
            e.isEntranceToBuilding = toBuilding;
            e.audioReverbPreset = preset;
        }

        /// <summary>
        /// A player slot standing in the ship: body collider, eye camera (enabled only for the local
        /// player), a skinned model with a small skeleton, item holders and audio. Slot i is client i.
        /// </summary>
        PlayerControllerB Player(int i, QuickMenuManager menu)
        {
            // The Player layer and tag are set at creation, before any component is added.
            var g = Keep(new GameObject("Player" + i) { layer = LayerMask.NameToLayer("Player"), tag = "Player" });
            // Slots stand at x = -3, -1, 1 and 3 for i = 0 to 3, which is inside the ship's inner
            // room.
            g.transform.position = new Vector3(-3f + i * 2f, 0f, 0f);
            var cc = g.AddComponent<CharacterController>();
            // The capsule runs from the feet at y = 0 to 2 m: its center is 1 m up and its height
            // is 2 m.
            cc.center = new Vector3(0f, 1f, 0f);
            cc.radius = 0.4f;
            cc.height = 2f;
            var p = g.AddComponent<PlayerControllerB>();
            // Both the slot id and the client id equal the slot index, which is the mapping
            // SetControlled and the constructor rely on.
            p.playerClientId = p.actualClientId = (ulong)i;
            p.playerSteamId = 76561198000000000UL + (ulong)i;
            p.playerUsername = "Player" + i;
            p.quickMenuManager = menu;
            p.thisController = cc;

            var eye = new GameObject("PlayerEye");
            eye.transform.SetParent(g.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            p.gameplayCamera = eye.AddComponent<Camera>();
            // Every camera starts off; the constructor turns on only the local player's.
            p.gameplayCamera.enabled = false;
            // The point is 0.5 m ahead of the eye in world space, which is why it is computed
            // after the eye's position is set.
            p.localItemHolder = Point(eye.transform, "LocalItemHolder", eye.transform.position + g.transform.forward * 0.5f);
            var fpArms = new GameObject("ScavengerModelArmsOnly");
            fpArms.transform.SetParent(eye.transform, false);
            p.thisPlayerModelArms = fpArms.AddComponent<SkinnedMeshRenderer>();
            p.thisPlayerModelArms.rootBone = Point(fpArms.transform, "arms_armature", eye.transform.position);
            // These arms belong to a body whose feet are 1.65 m below and 0.35 m ahead of the eye,
            // so the hands fall in view. hand.L, for example, ends at (-0.4, -0.65, 0.55) from the
            // eye.
            p.thisPlayerModelArms.bones = Arms(p.thisPlayerModelArms.rootBone, eye.transform.position + new Vector3(0f, -1.65f, 0.35f)).ToArray();

            var model = new GameObject("ScavengerModel");
            model.transform.SetParent(g.transform, false);
            p.playerBodyAnimator = model.AddComponent<Animator>();
            // The rig is at 1 m, the spine at 1.2 m and the head at 1.6 m above the feet, each
            // parented to the one before.
            var rig = Point(model.transform, "metarig", g.transform.position + Vector3.up);
            var spine = Point(rig, "spine", g.transform.position + Vector3.up * 1.2f);
            var head = Point(spine, "spine.004", g.transform.position + Vector3.up * 1.6f);
            // Nine bones: rig, spine, head, then the left and the right upper arm, forearm and
            // hand.
            var bones = new[] { rig, spine, head }.Concat(Arms(spine, g.transform.position)).ToArray();
            // The last bone is hand.R, so the server-side item holder hangs from the right hand.
            var hand = bones[bones.Length - 1];
            p.playerGlobalHead = head;
            p.serverItemHolder = Point(hand, "ServerItemHolder", hand.position);
            // Three LOD renderers share the same bones and root with an empty mesh, and are
            // assigned in order to the model and its two lower levels.
            var lods = new[] { "LOD1", "LOD2", "LOD3" }.Select(n =>
            {
                var lod = new GameObject(n);
                lod.transform.SetParent(model.transform, false);
                var smr = lod.AddComponent<SkinnedMeshRenderer>();
                smr.bones = bones;
                smr.rootBone = rig;
                smr.sharedMesh = new Mesh { name = "Scavenger" };
                return smr;
            }).ToArray();
            p.thisPlayerModel = lods[0];
            p.thisPlayerModelLOD1 = lods[1];
            p.thisPlayerModelLOD2 = lods[2];
            var light = new GameObject("HelmetLight").AddComponent<Light>();
            light.transform.SetParent(eye.transform, false);
            // The helmet light starts off.
            light.enabled = false;
            p.helmetLight = light;
            p.movementAudio = g.AddComponent<AudioSource>();
            p.statusEffectAudio = g.AddComponent<AudioSource>();
            p.currentVoiceChatAudioSource = head.gameObject.AddComponent<AudioSource>();
            // Spawned with client i as its owner, so each player object belongs to the client of
            // the same slot.
            g.AddComponent<NetworkObject>().SpawnWithOwnership((ulong)i);
            return p;
        }

        /// <summary>
        /// Both arms as the game's model has them, upper_arm.S > forearm.S > hand.S for L then R,
        /// hanging from the shoulders of a body standing at feet; hand.R comes last.
        /// </summary>
        static IEnumerable<Transform> Arms(Transform parent, Vector3 feet)
        {
            // The left side is mirrored with sign -1 and the right with +1. Per side, the upper
            // arm sits 0.25 m out and 1.45 m up, the forearm 0.35 m out and 1.2 m up, and the hand
            // 0.4 m out and 1 m up.
            foreach (var (side, sign) in new[] { ("L", -1f), ("R", 1f) })
            {
                var upper = Point(parent, "upper_arm." + side, feet + new Vector3(0.25f * sign, 1.45f, 0f));
                var fore = Point(upper, "forearm." + side, feet + new Vector3(0.35f * sign, 1.2f, 0.05f));
                // Being an iterator, it creates transforms only when enumerated, and again on each
                // enumeration; both callers enumerate it once, through ToArray.
                yield return upper;
                yield return fore;
                yield return Point(fore, "hand." + side, feet + new Vector3(0.4f * sign, 1f, 0.2f));
            }
        }

        /// <summary>
        /// The moon's enemies under their in-game names: prefabs (inactive, registered for network
        /// spawning) with a body collider, an eye, a contact trigger and a navmesh agent.
        /// </summary>
        void BuildLevel()
        {
            var prefabs = Keep(new GameObject("Prefabs"));
            // The parent is inactive, so the enemy templates under it do not run their own logic.
            prefabs.SetActive(false);
            var managers = Keep(new GameObject("RoundManager"));
            Rounds = managers.AddComponent<RoundManager>();
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.PlanetName = "41 Experimentation";
            Rounds.currentLevel = level;
            // Each call passes the enemy name, HP, whether it can die and its power level.
            // Enemies, OutsideEnemies and DaytimeEnemies are the lists Wave's three calls draw
            // from.
            level.Enemies.Add(Enemy<CentipedeAI>(prefabs, "Centipede", 2, true, 1f));
            level.Enemies.Add(Enemy<SpringManAI>(prefabs, "Spring", 3, false, 3f));
            level.Enemies.Add(Enemy<BlobAI>(prefabs, "Blob", 3, false, 1f));
            level.Enemies.Add(Enemy<DressGirlAI>(prefabs, "Girl", 3, false, 2f));
            level.Enemies.Add(Enemy<MaskedPlayerEnemy>(prefabs, "Masked", 4, true, 1f));
            level.OutsideEnemies.Add(Enemy<MouthDogAI>(prefabs, "MouthDog", 12, true, 3f));
            level.OutsideEnemies.Add(Enemy<BaboonBirdAI>(prefabs, "Baboon hawk", 4, true, 0.5f));
            level.DaytimeEnemies.Add(Enemy<RedLocustBees>(prefabs, "Red Locust Bees", 3, false, 1f));
            level.DaytimeEnemies.Add(Enemy<DocileLocustBeesAI>(prefabs, "Docile Locust Bees", 3, false, 0f));
        }

        SpawnableEnemyWithRarity Enemy<T>(GameObject prefabs, string name, int hp, bool canDie, float power) where T : EnemyAI
        {
            var g = new GameObject(name) { layer = LayerMask.NameToLayer("Enemies") };
            g.transform.SetParent(prefabs.transform, false);
            // AddNetworkPrefab below needs a NetworkObject on the prefab.
            g.AddComponent<NetworkObject>();
            var body = g.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, 1f, 0f);
            // The body box is 1 × 2 × 1 m, standing from the feet up to 2 m.
            body.size = new Vector3(1f, 2f, 1f);
            var agent = g.AddComponent<NavMeshAgent>();
            agent.speed = 3.5f;
            var ai = g.AddComponent<T>();
            ai.enemyHP = hp;
            ai.agent = agent;
            ai.creatureAnimator = g.AddComponent<Animator>();
            // The eye is 1.5 m above the enemy's origin.
            ai.eye = Point(g.transform, "Eye", new Vector3(0f, 1.5f, 0f));
            var touch = new GameObject("Collision") { layer = LayerMask.NameToLayer("Enemies") };
            touch.transform.SetParent(g.transform, false);
            var trigger = touch.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.center = new Vector3(0f, 1f, 0f);
            // The contact trigger is 1.4 m across, wider than the 1 m body, and passes its
            // contacts to the AI through mainScript.
            trigger.size = new Vector3(1.4f, 2f, 1.4f);
            touch.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
            // A SpringManAI also takes the contact trigger as its main collider.
            if (ai is SpringManAI spring) spring.mainCollider = trigger;
            var type = ScriptableObject.CreateInstance<EnemyType>();
            // The asset name and the enemy name both equal the key used in EnemyTypes.
            type.name = type.enemyName = name;
            type.enemyPrefab = g;
            type.canDie = canDie;
            type.PowerLevel = power;
            ai.enemyType = type;
            Network.AddNetworkPrefab(g);
            EnemyTypes[name] = type;
            // Every enemy gets rarity 10, so within each list they are weighted equally.
            return new SpawnableEnemyWithRarity { enemyType = type, rarity = 10 };
        }

        // ------------------------------------------------------------------ the player's commands

        /// <summary>Runs one command line and returns what the player sees.</summary>
        public string Execute(string line)
        {
            // The command word comes first and everything after it goes into rest. Commands that
            // take arguments parse rest further.
            string[] a = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            // A blank line returns "", which Program does not print.
            if (a.Length == 0) return "";
            string rest = a.Length > 1 ? a[1] : "";
            // Command words are matched case-insensitively.
            switch (a[0].ToLowerInvariant())
            {
                case "land": Round.inShipPhase = false; return "landed";
                // The elevator's event runs before the flag is set back to the ship phase.
                case "orbit": elevator.ElevatorFullyRunning(); Round.inShipPhase = true; return "in orbit";
                case "type": return Type(rest);
                case "press": InputSystem.SetKey(Key(rest), true); return "";
                case "release": InputSystem.SetKey(Key(rest), false); return "";
                // The key is held for two frames and released, and one more frame is stepped so
                // the release is seen before the next command.
                case "tap":
                    InputSystem.SetKey(Key(rest), true);
                    Run(Frame * 2f);
                    InputSystem.SetKey(Key(rest), false);
                    Run(Frame);
                    return "";
                // Seconds are parsed in the invariant culture, so "0.5" works under any locale.
                case "wait": Run(float.Parse(rest, CultureInfo.InvariantCulture)); return "";
                case "goto":
                {
                    var to = Vec(rest);
                    Local.TeleportPlayer(to);
                    // The facility floor is at y = -100 and the ground at 0, so any point below
                    // -80 counts as inside.
                    Local.isInsideFactory = to.y < -80f;
                    // The inner room is tested 1 m above the point, so a point on the floor
                    // counts. goto 0 0 0 tests (0, 1, 0), which is in the ship; goto 10 0 0 tests
                    // x = 10, which is outside the x range -6..6.
                    Local.isInElevator = Local.isInHangarShipRoom = Round.shipInnerRoomBounds.bounds.Contains(to + Vector3.up);
                    return "at " + to;
                }
                case "look":
                {
                    var at = Vec(rest);
                    var flat = at - Local.transform.position;
                    flat.y = 0f;
                    // The body only yaws toward the target's horizontal offset. That turn is
                    // skipped when the target is within 1 mm horizontally, where LookRotation has
                    // no direction, and the camera pitches with LookAt.
                    if (flat.sqrMagnitude > 1e-6f) Local.transform.rotation = Quaternion.LookRotation(flat);
                    Local.gameplayCamera.transform.LookAt(at);
                    return "looking at " + at;
                }
                case "spawn": return Spawn(rest);
                case "wave": return Wave();
                case "item": return PlaceItem(rest);
                case "grab": return Grab();
                case "menu": return Menu();
                case "set": return SetMenuItem(rest);
                case "click": return ClickMenuItem(rest);
                case "hurt":
                {
                    string[] h = rest.Split(' ');
                    // The cause is matched case-insensitively and defaults to Unknown; the last
                    // argument to DamagePlayer is true only for Gravity.
                    var cause = h.Length > 1 ? (CauseOfDeath)Enum.Parse(typeof(CauseOfDeath), h[1], true) : CauseOfDeath.Unknown;
                    Local.DamagePlayer(int.Parse(h[0]), true, true, cause, 0, cause == CauseOfDeath.Gravity);
                    return "health " + Local.health + (Local.isPlayerDead ? ", dead" : "");
                }
                case "save": GameNetworkManager.Instance.SaveGameValues(); return "saved";
                case "fired": Round.ResetShip(); return "fired";
                case "show": return Show();
                case "quit": End(); return "session ended";
            }
            return "unknown command: " + a[0];
        }

        /// <summary>Steps frames of 1/60 s for the given game time.</summary>
        public void Run(float seconds) => EngineLoop.Run(seconds, Frame);

        /// <summary>
        /// For example, "space" becomes "&lt;Keyboard&gt;/space".
        /// </summary>
        static string Key(string name) => "<Keyboard>/" + name.Trim();

        static Vector3 Vec(string s)
        {
            // Numbers are parsed in the invariant culture; the first three become x, y and z, and
            // any extra ones are ignored.
            var f = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(f[0], f[1], f[2]);
        }

        /// <summary>Types a sentence at the terminal and submits it; returns the screen.</summary>
        public string Type(string text)
        {
            // The player is marked as in the terminal only while the sentence is submitted.
            Local.inTerminalMenu = true;
            Terminal.screenText.text += "\n\n" + text;
            // textAdded is the typed length, so typing "help" sets it to 4.
            Terminal.textAdded = text.Length;
            Terminal.OnSubmit();
            Local.inTerminalMenu = false;
            return Terminal.screenText.text.Trim() + "\n[credits: " + Terminal.groupCredits + "]";
        }

        /// <summary>Splits "NAME X Y Z" (the name may have spaces) into the name and the point.</summary>
        static string NameAt(string args, out Vector3 at)
        {
            string[] w = args.Trim().Split(' ');
            // The last three words are the point and the rest is the name. "Baboon hawk 1 0 2" has
            // five words, so cut is 2, giving the name "Baboon hawk" at (1, 0, 2).
            int cut = w.Length - 3;
            at = Vec(string.Join(" ", w.Skip(cut)));
            return string.Join(" ", w.Take(cut));
        }

        /// <summary>The host spawns the named enemy at the point.</summary>
        public string Spawn(string args)
        {
            string name = NameAt(args, out var at);
            if (!IsHost) return "only the host spawns enemies";
            // An unknown name answers with the list of valid names.
            if (!EnemyTypes.TryGetValue(name, out var type)) return "no enemy named " + name + " (" + string.Join(", ", EnemyTypes.Keys) + ")";
            // The spawn returns a network reference, and TryGet resolves it to the spawned
            // NetworkObject for its id.
            Rounds.SpawnEnemyGameObject(at, 0f, -1, type).TryGet(out var no);
            return "spawned " + name + " #" + no.NetworkObjectId;
        }

        /// <summary>The game's spawn wave on the host: an enemy out of a vent, then the night's and the day's outside.</summary>
        public string Wave()
        {
            if (!IsHost) return "only the host spawns enemies";
            // Entries added by the three calls follow this count, so Skip(before) lists only this
            // wave's spawns.
            int before = Rounds.SpawnedEnemies.Count;
            Rounds.SpawnInsideEnemiesFromVentsIfReady();
            Rounds.SpawnEnemiesOutside();
            Rounds.SpawnDaytimeEnemiesOutside();
            var spawned = Rounds.SpawnedEnemies.Skip(before).Select(e => $"{e.enemyType.enemyName} #{e.NetworkObjectId} at {e.transform.position}").ToList();
            return spawned.Count == 0 ? "nothing spawned" : "spawned " + string.Join(", ", spawned);
        }

        /// <summary>The host places a loose scrap item by name at the point, in the level's props, as the game spawns scrap.</summary>
        public string PlaceItem(string args)
        {
            string name = NameAt(args, out var at);
            if (!IsHost) return "only the host spawns items";
            var g = new GameObject(name);
            // The item is parented to the props container first, then placed at a world point.
            g.transform.SetParent(Round.propsContainer, false);
            g.transform.position = at;
            g.AddComponent<MeshRenderer>();
            var item = g.AddComponent<GrabbableObject>();
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            item.itemProperties.itemName = name;
            // The item is spawned over the network once all its components are in place, then
            // recorded in Items for Grab and Show.
            g.AddComponent<NetworkObject>().Spawn();
            Items.Add(item);
            return "placed " + name + " #" + item.NetworkObjectId;
        }

        /// <summary>
        /// The game's pickup: the local player takes the nearest loose item within reach into the
        /// selected slot, or the first free one, and holds it; an item held before is pocketed.
        /// </summary>
        public string Grab()
        {
            var me = Local;
            float Distance(GrabbableObject i) => Vector3.Distance(i.transform.position, me.transform.position);
            // Destroyed items and items already held or pocketed are skipped, and the nearest
            // remaining one is chosen.
            var item = Items.Where(i => i != null && !i.isHeld && !i.isPocketed).OrderBy(Distance).FirstOrDefault();
            if (item == null || Distance(item) > Reach) return "nothing within reach";
            // The current slot is used if it is empty, otherwise the first empty one. With slot 0
            // full and slots 1 to 3 empty, slot 1 is chosen; with every slot full, IndexOf gives
            // -1.
            int slot = me.ItemSlots[me.currentItemSlot] == null ? me.currentItemSlot : Array.IndexOf(me.ItemSlots, null);
            if (slot < 0) return "no free slot";
            if (me.currentlyHeldObjectServer != null) me.currentlyHeldObjectServer.isPocketed = true;
            me.ItemSlots[slot] = item;
            me.currentItemSlot = slot;
            me.currentlyHeldObjectServer = me.currentlyHeldObject = item;
            me.isHoldingObject = item.isHeld = true;
            me.twoHanded = item.itemProperties.twoHanded;
            // Weight above 1 adds to the load, capped at 10: 1.3 adds 0.3, and 0.5 adds nothing.
            me.carryWeight += Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f);
            item.playerHeldBy = me;
            item.parentObject = me.localItemHolder;
            HUDManager.Instance.itemSlotIcons[slot].enabled = true;
            return "holding " + item.itemProperties.itemName + " in slot " + (slot + 1);
        }

        /// <summary>LethalConfig's menu: its items numbered, each with section, name and value, or the button's text.</summary>
        public string Menu() => string.Join("\n", LethalConfigManager.Items.Select((item, n) => $"{n + 1}. " + (item is GenericButtonConfigItem b
            ? $"[{b.Section}] {b.Name}: <{b.ButtonText}>"
            : $"[{item.Entry.Definition.Section}] {item.Entry.Definition.Key} = {item.Entry.GetSerializedValue()}")));

        /// <summary>Sets menu item N from text as the menu does, through the entry's serialized value, so its range applies.</summary>
        public string SetMenuItem(string args)
        {
            string[] w = args.Trim().Split(new[] { ' ' }, 2);
            // N is 1-based. A button item has no entry, so that case is caught below.
            var entry = LethalConfigManager.Items[int.Parse(w[0]) - 1].Entry;
            if (entry == null) return "item " + w[0] + " is a button";
            entry.SetSerializedValue(w.Length > 1 ? w[1] : "");
            // The value is read back after setting, so the reply shows what the entry actually
            // holds.
            return entry.Definition.Key + " = " + entry.GetSerializedValue();
        }

        /// <summary>Presses menu item N, a button.</summary>
        public string ClickMenuItem(string n)
        {
            // N is 1-based, as in Menu; an item that is not a button is left untouched.
            if (!(LethalConfigManager.Items[int.Parse(n) - 1] is GenericButtonConfigItem button)) return "item " + n.Trim() + " is not a button";
            button.Press();
            return "pressed " + button.ButtonText;
        }

        /// <summary>The HUD's visible texts, the local player, and every enemy.</summary>
        public string Show()
        {
            var sb = new StringBuilder();
            // A HUD text is listed only if it is non-blank with alpha above 0.01, and its nearest
            // CanvasGroup, if any, also has alpha above 0.01; line breaks become " / ".
            if (Hud.Instance != null)
                foreach (var t in Hud.Instance.GetComponentsInChildren<TextMeshProUGUI>())
                    if (!string.IsNullOrWhiteSpace(t.text) && t.color.a > 0.01f && (t.GetComponentInParent<CanvasGroup>()?.alpha ?? 1f) > 0.01f)
                        sb.Append("hud: ").Append(t.text.Replace("\n", " / ")).Append('\n');
            var me = Local;
            sb.Append($"player {me.playerUsername}: health {me.health}, {(me.isPlayerDead ? "dead" : "alive")}, at {me.transform.position}{(me.isInsideFactory ? ", inside" : "")}\n");
            // Null entries are skipped, so destroyed enemies are not listed.
            foreach (var e in Rounds.SpawnedEnemies.Where(e => e != null))
                sb.Append($"enemy {e.enemyType.enemyName} #{e.NetworkObjectId}: hp {e.enemyHP}, {(e.isEnemyDead ? "dead" : "alive")}, at {e.transform.position}\n");
            foreach (var i in Items.Where(i => i != null))
                sb.Append($"item {i.itemProperties.itemName} #{i.NetworkObjectId}: at {i.transform.position}, {(i.playerHeldBy != null ? "held by " + i.playerHeldBy.playerUsername : "loose")}\n");
            return sb.ToString().TrimEnd();
        }

        /// <summary>The session ends: StartOfRound is destroyed, then the world, then the network.</summary>
        public void End()
        {
            // Round is cleared below, so a second End returns here without doing anything.
            if (Round == null) return;
            Object.Destroy(Round.gameObject);
            Round = null;
            // Destroy takes effect at the end of a frame. This step lets StartOfRound go while the
            // world still exists, and the last step completes the rest.
            EngineLoop.Step(Frame);
            foreach (var g in world) Object.Destroy(g);
            Network.Shutdown();
            // Held keys are released so none stays pressed after the session ends.
            InputSystem.ResetKeys();
            EngineLoop.Step(Frame);
        }
    }
}
