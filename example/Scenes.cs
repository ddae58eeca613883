// The program's start plays Unity's part: this file builds in code the scenes and prefabs that
// Unity would load from its scene and prefab files (data only; missing art is a blank placeholder).
using System;
using System.Reflection;
using Riptide.Demos.Steam.PlayerHosted;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public static class Scenes
    {
        /// <summary>
        /// Each id must match an entry in the registry built below for a lookup to find its
        /// prefabs.
        /// </summary>
        public const ushort CrateId = 100, CoinId = 500, PickupId = 600;

        /// <summary>
        /// Built once by Register and reused by every scene build, so each load of a room refers to
        /// the same prefabs, registry and materials.
        /// </summary>
        static NetworkSpawnRegistry _registry;
        static GameObject _serverPlayer, _clientPlayer;
        static Material _validMat, _invalidMat;

        /// <summary>
        /// Prefabs come first because the scene builders read the fields they fill; WaitingRoom and
        /// Level1 get the same layout, and Bridge is empty.
        /// </summary>
        public static void Register()
        {
            BuildPrefabs();
            EngineHost.RegisterScene("MainMenu", BuildMainMenu);
            EngineHost.RegisterScene("Bridge", () => { });
            EngineHost.RegisterScene("WaitingRoom", BuildRoom);
            EngineHost.RegisterScene("Level1", BuildRoom);
        }

        // ---------- Prefabs and registry ----------
        static void BuildPrefabs()
        {
            _validMat = new Material("PreviewValid");
            _invalidMat = new Material("PreviewInvalid");

            var crate = EngineHost.CreatePrefab("Crate");
            // A centre of 0.5 with height 1 makes the box span y 0 to 1, resting on the pivot;
            // Placeable reads this collider to size its overlap box.
            var crateBox = Add<BoxCollider>(crate, ("center", new Vector3(0f, 0.5f, 0f)), ("size", new Vector3(1f, 1f, 1f)));
            var visuals = Child(crate, "Visuals");
            Add<Renderer>(visuals, ("sharedMaterials", new[] { new Material("Crate") }));
            Add<Placeable>(crate, ("boundsCollider", crateBox), ("visualsRoot", visuals.transform));

            // The coin comes in two copies: the server copy carries the collider and the trigger
            // and award components, the client copy only a renderer.
            var coinServer = EngineHost.CreatePrefab("CoinServer");
            Add<BoxCollider>(coinServer);
            Add<NetworkSpawnLink>(coinServer);
            Add<AwardCoinsOnServerTrigger>(coinServer);
            Add<ServerTriggerRelay>(coinServer);
            var coinClient = EngineHost.CreatePrefab("Coin");
            Add<Renderer>(coinClient, ("sharedMaterials", new[] { new Material("Coin") }));

            var pickupServer = EngineHost.CreatePrefab("PickupServer");
            Add<BoxCollider>(pickupServer);
            Add<NetworkSpawnLink>(pickupServer);
            Add<PickupInteractable>(pickupServer);
            var pickupClient = EngineHost.CreatePrefab("Pickup");
            var link = Add<ClientNetObjectLink>(pickupClient);
            // Interaction starts from the client copy's button, while PickupInteractable runs on
            // the server copy.
            Add<Button>(Child(pickupClient, "PickUp")).onClick.AddListener(link.RequestInteract);

            _serverPlayer = EngineHost.CreatePrefab("ServerPlayer");
            // The Player tag and the 1 by 2 by 1 collider go on the server copy only; the client
            // prefab has neither.
            _serverPlayer.tag = "Player";
            Add<ServerPlayer>(_serverPlayer);
            Add<ServerPlayerCoins>(_serverPlayer);
            Add<ServerPlayerInventory>(_serverPlayer);
            Add<BoxCollider>(_serverPlayer, ("size", new Vector3(1f, 2f, 1f)));

            _clientPlayer = EngineHost.CreatePrefab("ClientPlayer");
            Add<ClientPlayer>(_clientPlayer);
            Add<EnableOnlyForLocalClient>(Child(_clientPlayer, "HUD"));

            // Created in code rather than loaded as an asset; CrateId uses one prefab for both
            // sides, the other ids a separate client and server prefab.
            _registry = ScriptableObject.CreateInstance<NetworkSpawnRegistry>();
            _registry.entries.Add(new NetworkSpawnRegistry.Entry { prefabId = CrateId, clientPrefab = crate, serverPrefab = crate });
            _registry.entries.Add(new NetworkSpawnRegistry.Entry { prefabId = CoinId, clientPrefab = coinClient, serverPrefab = coinServer });
            _registry.entries.Add(new NetworkSpawnRegistry.Entry { prefabId = PickupId, clientPrefab = pickupClient, serverPrefab = pickupServer });
        }

        // ---------- Scenes ----------
        static void BuildMainMenu()
        {
            // Objects are made inactive, given their components and fields, then activated, so
            // that, as with Unity's loader, every serialized field is set before Awake and
            // OnEnable run.
            Activate(Add<SteamManager>(Inactive("SteamManager")));

            var net = Inactive("NetworkManager");
            Add<NetworkManager>(net, ("serverPlayerPrefab", _serverPlayer), ("clientPlayerPrefab", _clientPlayer));
            Add<LobbyManager>(net);
            Add<NetworkSpawnServer>(net, ("registry", _registry));
            Add<NetworkSpawnClient>(net, ("registry", _registry));
            Add<ServerCoinsService>(net);
            Add<ServerInteractSystem>(net);
            Add<ServerPlacementSystemSimple>(net);
            // Activated only once all of its components and fields are in place.
            net.SetActive(true);

            Activate(Add<ClientSceneCoordinator>(Inactive("ClientSceneCoordinator")));
            Activate(Add<ServerSceneCoordinator>(Inactive("ServerSceneCoordinator")));
            Activate(Add<GameSessionManager>(Inactive("GameSessionManager")));
            // LoadWaitingRoomOnLobbyEnter brings host and joiner to the waiting room, so the service does not load it again.
            Activate(Add<HostSessionService>(Inactive("HostSessionService"), ("goToWaitingRoomOnLobbyEnter", false)));
            Activate(Add<LoadWaitingRoomOnLobbyEnter>(Inactive("LoadWaitingRoomOnLobbyEnter"), ("onlyIfInBridge", false)));

            var host = Inactive("HostPanel");
            var input = Add<TMP_InputField>(Child(host, "SessionName"));
            // The placeholder text is a child of the input field object.
            input.placeholder = Add<TMP_Text>(Child(input.gameObject, "Placeholder"));
            var busy = Child(host, "Busy");
            Add<HostSessionUI>(host,
                ("sessionNameInput", input),
                ("friendsOnlyToggle", Add<Toggle>(Child(host, "FriendsOnly"), ("isOn", true))),
                ("createButton", Add<Button>(Child(host, "Create"))),
                ("busyOverlay", busy),
                ("errorText", Add<TMP_Text>(Child(host, "Error"))),
                ("charCounter", Add<TMP_Text>(Child(host, "Counter"))));
            // The panel is activated only after HostSessionUI has all its references.
            host.SetActive(true);

            var browserPanel = Inactive("BrowserPanel");
            var lobbies = Child(browserPanel, "Lobbies");
            var row = Child(browserPanel, "LobbyRow");
            // The row is a template: kept inactive, it shows nothing itself and reaches the list
            // UI as rowPrefab.
            row.SetActive(false);
            Add<LobbyRowUI>(row,
                ("nameText", Add<TMP_Text>(Child(row, "Name"))),
                ("playersText", Add<TMP_Text>(Child(row, "Players"))),
                ("joinButton", Add<Button>(Child(row, "Join"))));
            var browser = Add<SteamLobbyBrowser>(browserPanel);
            Add<SteamLobbyListUI>(browserPanel, ("browser", browser), ("contentRoot", lobbies.transform),
                ("rowPrefab", row.GetComponent<LobbyRowUI>()), ("refreshButton", Add<Button>(Child(browserPanel, "Refresh"))));
            browserPanel.SetActive(true);

            // Receives both menu panels to switch off once a lobby is joined.
            Activate(Add<OnLobbyJoined>(Inactive("OnLobbyJoined"), ("deactivateOnJoin", new[] { host, browserPanel })));
        }

        static void BuildRoom()
        {
            // A centre y of -0.5 and a height of 1 put the ground's top face at y 0, where the
            // crate box's bottom rests.
            var ground = Inactive("Ground", new Vector3(0f, -0.5f, 0f));
            Add<BoxCollider>(ground, ("size", new Vector3(40f, 1f, 40f)));
            ground.SetActive(true);

            // The camera sits 5 up and 3 back and is pitched 60 degrees down, so its view meets
            // the ground near the origin.
            var cam = Inactive("Main Camera", new Vector3(0f, 5f, -3f));
            cam.transform.rotation = Quaternion.Euler(60f, 0f, 0f);
            var camera = Add<Camera>(cam);
            cam.SetActive(true);

            var points = Inactive("SpawnPoints");
            // Positions are set in world space; the parent sits at the origin, so local and world
            // positions match.
            Child(points, "Point1").transform.position = new Vector3(-3f, 1f, 0f);
            Child(points, "Point2").transform.position = new Vector3(3f, 1f, 0f);
            Activate(Add<ServerSpawnPoints>(points));

            // The placement system takes this scene's camera and the shared registry and preview
            // materials.
            var placement = Add<PlacementSystemOnline>(Inactive("Placement"), ("playerCamera", camera), ("registry", _registry),
                ("previewValidMat", _validMat), ("previewInvalidMat", _invalidMat));
            Activate(placement);
            Activate(Add<RequestSpawnSnapshotOnJoin>(Inactive("RequestSpawnSnapshotOnJoin")));

            // One coin comes from a spawner; two more coins and a pickup are plain scene objects
            // given a prefabId, all using the ids registered above.
            Activate(Add<SpawnOnServerWhenReady>(Inactive("CoinSpawner", new Vector3(2f, 0.5f, -2f)), ("prefabId", CoinId)));
            Activate(Add<ConvertSceneObjectToNetSpawn>(Inactive("Coin", new Vector3(-3f, 0.5f, 0f)), ("prefabId", CoinId)));
            Activate(Add<ConvertSceneObjectToNetSpawn>(Inactive("Coin", new Vector3(-1f, 0.5f, 2f)), ("prefabId", CoinId)));
            Activate(Add<ConvertSceneObjectToNetSpawn>(Inactive("Pickup", new Vector3(0f, 0.5f, 3f)), ("prefabId", PickupId)));

            var canvas = Inactive("Canvas");
            // The Place button starts placement of the crate id; the closure keeps the placement
            // component from this build.
            Add<Button>(Child(canvas, "Place")).onClick.AddListener(() => placement.BeginPlacement(CrateId));
            Add<Button>(Child(canvas, "StartLevel")).onClick.AddListener(() => ServerSceneCoordinator.I.StartLevel("Level1"));
            canvas.SetActive(true);
        }

        // ---------- Building helpers (what Unity's loader does) ----------
        static GameObject Inactive(string name, Vector3 position = default)
        {
            // Every scene root starts inactive; the position defaults to the origin.
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = position;
            return go;
        }

        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            // A child stays active itself but counts as inactive while its parent is, so
            // activating the root wakes the whole tree.
            go.transform.SetParent(parent.transform);
            return go;
        }

        static void Activate(Component c) => c.gameObject.SetActive(true);

        // Adds a component and sets its serialized fields, public or private.
        static T Add<T>(GameObject go, params (string field, object value)[] fields) where T : Component
        {
            var c = go.AddComponent<T>();
            foreach (var (field, value) in fields)
            {
                // Walks up the base types because GetField with NonPublic finds no private field
                // declared in a base class; at each level a field is tried before a writable
                // public property.
                for (var t = typeof(T); t != null; t = t.BaseType)
                {
                    var f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // The first match ends the search, so a member of the derived type wins; a
                    // name that matches nothing is skipped silently, and a value of the wrong type
                    // throws from SetValue.
                    if (f != null) { f.SetValue(c, value); break; }
                    var p = t.GetProperty(field, BindingFlags.Instance | BindingFlags.Public);
                    if (p != null && p.CanWrite) { p.SetValue(c, value); break; }
                }
            }
            return c;
        }
    }
}
