/*
 * Drives the networked demo end to end under xUnit. Most tests start a session with Host, run
 * frames until a condition holds, and then check the objects named "[SRV] NetObj ..." and "[CLI]
 * NetObj ..." on the server and client sides. A second bare Riptide client can join as a spy. Its
 * static handlers record the despawn ids and game-state snapshots it receives into static fields,
 * and the constructor clears these because xUnit builds a new instance for each test. Until pumps
 * the spy before every check. Settle waits out 300 ms of wall time before a test asserts that
 * something did not happen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Riptide;
using Riptide.Demos.Steam.PlayerHosted;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    public class GameplayTests : World
    {
        static readonly List<uint> Gone = new();
        static string _state;
        Client _spy;

        public GameplayTests() { Gone.Clear(); _state = null; }

        // A bare client on the wire (handler group 7): records the despawns and game states it receives.
        [MessageHandler((ushort)ObjServerToClientId.DespawnObject, 7)]
        static void OnGone(Message m) => Gone.Add(m.GetUInt());

        /// <summary>
        /// Reads the money int, then a count and that many id/health pairs, and renders them as
        /// "money|id=health,..." with the pairs sorted ordinally so the text does not depend on
        /// send order: money 25 with player 1 at 40 and player 2 at 100 gives "25|1=40,2=100".
        /// Ordinal order would put "10=..." before "2=...".
        /// </summary>
        [MessageHandler((ushort)SceneServerToClientId.GameStateSnapshot, 7)]
        static void OnState(Message m) =>
            _state = m.GetInt() + "|" + string.Join(",",
                Enumerable.Range(0, m.GetInt()).Select(_ => m.GetUShort() + "=" + m.GetInt()).OrderBy(p => p, StringComparer.Ordinal));

        /// <summary>
        /// Connects the spy and waits for the connection; the tests that need the spy as a second
        /// player pass a name, which is sent as the Name message.
        /// </summary>
        void Spy(string name = null)
        {
            _spy = new Client();
            _spy.Connect("localhost:7777", 7);
            Until(() => _spy.IsConnected);
            if (name != null) Send(Msg(PlayerClientToServerId.Name).AddString(name));
        }

        /// <summary>
        /// Hands RunUntil a check that pumps the spy first, so its handlers have seen any arrived
        /// messages before the condition is read.
        /// </summary>
        void Until(Func<bool> condition) => RunUntil(() => { _spy?.Update(); return condition(); });

        /// <summary>
        /// Keeps pumping for about 300 ms of real time, so that a late extra message, pickup or
        /// player has had the chance to appear before a test asserts its absence.
        /// </summary>
        void Settle()
        {
            var clock = Stopwatch.StartNew();
            Until(() => clock.ElapsedMilliseconds > 300);
        }

        void Send(Message m) => _spy.Send(m);

        static Message Msg(Enum id) => Message.Create(MessageSendMode.Reliable, id);

        /// <summary>
        /// A line matches only if it ends with the full id, so id 1 does not count the lines for
        /// 14, because "message id 14" does not end with "message id 1".
        /// </summary>
        static int Lines(StringWriter log, int id) => log.ToString().Split('\n').Count(l => l.EndsWith("message id " + id));

        static NetworkSpawnServer Net => NetworkSpawnServer.Instance;

        /// <summary>
        /// Builds a plain collider object at a position; callers add tags, trigger flags or links
        /// afterwards.
        /// </summary>
        static GameObject Box(string name, Vector3 at, Vector3 size)
        {
            var g = new GameObject(name);
            g.AddComponent<BoxCollider>().size = size;
            g.transform.position = at;
            return g;
        }

        [Fact]
        public void SpawnsAndDespawnsAreMirroredOnClients()
        {
            Host();
            Until(() => Count("[CLI] NetObj") == 3);
            // Substring(13) drops the 13-character prefix "[SRV] NetObj " or "[CLI] NetObj ", so
            // "[CLI] NetObj 4 (id 600)" becomes "4 (id 600)". Id 2 is already missing at this
            // point; PlayerOnCoinGetsItAndEveryoneIsTold checks that it is the coin player 1 has
            // taken.
            foreach (var side in new[] { "[SRV]", "[CLI]" })
                Assert.Equal(new[] { "1 (id 500)", "3 (id 500)", "4 (id 600)" },
                    EngineHost.Roots.Where(g => g.name.StartsWith(side + " NetObj")).Select(g => g.name.Substring(13)).OrderBy(n => n));
            Settle();
            // Spawn returns the new id, and the test waits for the client copy under that id
            // before despawning it, so the despawn is checked against an object the client really
            // holds.
            uint id = Net.Spawn(100, new Vector3(5f, 0f, 5f), Quaternion.identity);
            Until(() => Find($"[CLI] NetObj {id} (id 100)") != null);
            Net.Despawn(id);
            Until(() => Find($"[CLI] NetObj {id} (id 100)") == null);
            Net.DespawnAll();
            Until(() => Count("[CLI] NetObj") + Count("[SRV] NetObj") == 0);
        }

        [Fact]
        public void LateClientGetsEveryLiveObject()
        {
            Host();
            Until(() => Count("[CLI] NetObj") == 3);
            Settle();
            // Ids keep counting, so this spawn gets 5 rather than the freed 2; object 3 is then
            // removed while the client is still connected.
            Net.Spawn(100, new Vector3(5f, 0f, 5f), Quaternion.identity);
            Net.Despawn(3);
            var client = NetworkManager.Singleton.Client;
            client.Disconnect();
            // The client clears its own copies after disconnecting; Frames() runs a frame so the
            // queued Destroy calls take effect before the reconnect.
            foreach (var g in EngineHost.Roots.Where(g => g.name.StartsWith("[CLI] NetObj"))) Object.Destroy(g);
            Frames();
            client.Connect("localhost:7777");
            // Only live objects come back: 3 was despawned and 2 collected, so the rejoining
            // client must rebuild exactly 1, 4 and 5.
            Until(() => Count("[CLI] NetObj") == 3);
            Assert.All(new[] { "1 (id 500)", "4 (id 600)", "5 (id 100)" }, n => Assert.NotNull(Find("[CLI] NetObj " + n)));
        }

        [Fact]
        public void PlayerOnCoinGetsItAndEveryoneIsTold()
        {
            var log = new StringWriter();
            var console = Console.Out;
            // Console output is captured so log lines can be counted by message id; the finally
            // block restores the real console even when Until fails, so later tests still print.
            Console.SetOut(log);
            try
            {
                Host();
                Until(() => Lines(log, 14) == 2 && Lines(log, 13) >= 2);
            }
            finally { Console.SetOut(console); }
            Assert.Equal(1, ServerPlayer.List[1].GetComponent<ServerPlayerCoins>().Current);
            Assert.Null(Find("[SRV] NetObj 2 (id 500)"));
            Assert.Null(Find("[CLI] NetObj 2 (id 500)"));
        }

        [Fact]
        public void TriggersDespawnOnlyForTheRequiredTag()
        {
            Host();
            uint[] ids = { 1, 3 };
            for (int i = 0; i < 2; i++)
            {
                // Trap 0 at x 10 is a despawn trigger linked to net object 1, and trap 1 at x 12
                // is a coin linked to object 3, so their removal shows up as those server and
                // client objects vanish.
                var trap = Box("Trap", new Vector3(10f + 2f * i, 5f, 10f), Vector3.one);
                trap.AddComponent<NetworkSpawnLink>().Init(ids[i], 500);
                if (i == 0) { trap.AddComponent<DespawnOnServerTrigger>(); trap.AddComponent<ServerTriggerRelay>(); }
                else trap.AddComponent<CoinServerBehaviour>();
            }
            // The 4-wide body at x 11 spans x 9 to 13 and overlaps both 1-wide traps (9.5 to 10.5
            // and 11.5 to 12.5). While it is Untagged nothing goes, so three server objects
            // remain.
            var body = Box("Body", new Vector3(11f, 5f, 10f), new Vector3(4f, 1f, 1f));
            Frames(2);
            Assert.Equal(3, Count("[SRV] NetObj"));
            // Once tagged Player, the body is moved out and back so that the triggers see a fresh
            // entry, now made by a Player.
            body.tag = "Player";
            body.transform.position = new Vector3(11f, 20f, 10f);
            Frames();
            body.transform.position = new Vector3(11f, 5f, 10f);
            // Both 1 and 3 go, leaving only object 4 on each side.
            Until(() => Count("[CLI] NetObj") == 1);
            Assert.Equal(1, Count("[SRV] NetObj"));
        }

        [Fact]
        public void CrateIsGhostedTurnedAndPlacedEverywhere()
        {
            Host();
            var ps = Object.FindFirstObjectByType<PlacementSystemOnline>();
            // Reads the private preview materials by reflection, to compare them with what the
            // ghost's first renderer shows.
            Material Mat(string f) => (Material)ps.GetType().GetField(f, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ps);
            Input("click", "Place");
            Frames(30);
            var ghost = Find("Crate (Preview)");
            var look = ghost.GetComponentsInChildren<Renderer>()[0];
            Assert.Same(Mat("previewValidMat"), look.sharedMaterials[0]);
            // Aimed at the sky the ray misses the ground: the ghost is invalid and is not placed.
            var cam = Camera.main.transform;
            var aim = cam.rotation;
            cam.rotation = Quaternion.Euler(-60f, 0f, 0f);
            Frames();
            Input("key", "Mouse0");
            Assert.Same(Mat("previewInvalidMat"), look.sharedMaterials[0]);
            Assert.NotNull(Find("Crate (Preview)"));
            cam.rotation = aim;
            Frames(30);
            // The blocker spans x 0.4 to 1.0 and y 0 to 1 and is placed to overlap the ghost,
            // which turns it invalid; it is destroyed before the turns so the final placement is
            // valid.
            var blocker = Box("Blocker", new Vector3(0.7f, 0.5f, 0f), new Vector3(0.6f, 1f, 1f));
            Frames();
            Assert.Same(Mat("previewInvalidMat"), look.sharedMaterials[0]);
            Object.Destroy(blocker);
            // Z takes the yaw to 270, and two C presses then move it 180 more, to 90. The 60
            // frames give each turn time to finish before the angle is read to one decimal.
            Input("key", "Z");
            Frames(60);
            Assert.Equal(270f, ghost.transform.eulerAngles.y, 1);
            Input("key", "C");
            Input("key", "C");
            Frames(60);
            Assert.Equal(90f, ghost.transform.eulerAngles.y, 1);
            // The pose is saved before the click. The placed copies on both sides must match it,
            // position by its two-decimal text and yaw to one decimal, and they take id 5 after 1,
            // 3 and 4.
            var pose = (ghost.transform.position, ghost.transform.rotation);
            Input("key", "Mouse0");
            Until(() => Find("[CLI] NetObj 5 (id 100)") != null);
            foreach (var g in new[] { Find("[SRV] NetObj 5 (id 100)"), Find("[CLI] NetObj 5 (id 100)") })
            {
                Assert.Equal(pose.position.ToString(), g.transform.position.ToString());
                Assert.Equal(pose.rotation.eulerAngles.y, g.transform.eulerAngles.y, 1);
            }
            Assert.Null(Find("Crate (Preview)"));

            // A BeginPlacement for prefab 100 sent from the server opens the ghost without a local
            // click; Escape must cancel it and give the renderer back its own "Crate" material.
            NetworkManager.Singleton.Server.SendToAll(Msg(SceneClientToClientId.BeginPlacement).AddUShort(100));
            Until(() => Find("Crate (Preview)") != null);
            look = Find("Crate (Preview)").GetComponentsInChildren<Renderer>()[0];
            Input("key", "Escape");
            Assert.Equal("Crate", look.sharedMaterials[0].name);
            Assert.Null(Find("Crate (Preview)"));
        }

        [Fact]
        public void ServerRefusesFarOrOverlappingPlacement()
        {
            Host();
            var rules = Object.FindFirstObjectByType<ServerPlacementSystemSimple>();
            // Both checks are switched on for this test only. If either of the first two requests
            // had passed, it would show up as an extra object, so four server objects with id 5 at
            // (0, 0, -1) mean only the last was accepted. Player 1 stands at (-3, 1, 0), which the
            // second request overlaps, and (20, 0, 0) is far from it.
            rules.checkMaxDistanceFromPlayer = rules.checkBlockingOverlap = true;
            foreach (var at in new[] { new Vector3(20f, 0f, 0f), new Vector3(-3f, 0f, 0f), new Vector3(0f, 0f, -1f) })
                NetworkManager.Singleton.Client.Send(
                    Msg(PlaceClientToServerId.TryPlace).AddUShort(100).AddVector3(at).AddQuaternion(Quaternion.identity));
            Until(() => Find("[CLI] NetObj 5 (id 100)") != null);
            Assert.Equal("(0.00, 0.00, -1.00)", Find("[SRV] NetObj 5 (id 100)").transform.position.ToString());
            Assert.Equal(4, Count("[SRV] NetObj"));
        }

        [Fact]
        public void LevelChangeMovesEveryoneAndRespawnsAfterAllAcks()
        {
            Host();
            Spy("Spy");
            Until(() => ClientPlayer.list.Count == 2);
            string loaded = null;
            var cli = ClientSceneCoordinator.I;
            // A fresh event replaces the coordinator's own, so the test can hear which scene the
            // client finished loading.
            cli.onSceneLoadedClientSide = new UnityEvent<string>();
            cli.onSceneLoadedClientSide.AddListener(s => loaded = s);
            Input("click", "StartLevel");
            Until(() => loaded == "Level1" && ServerSceneCoordinator.I.CurrentScene == "Level1");
            Assert.Equal("Level1", Scene);
            // The spy is sent a despawn for each live object, 1, 3 and 4, and none for 2.
            Assert.Equal(new uint[] { 1, 3, 4 }, Gone.OrderBy(i => i));
            // An ack that names the old scene does not count: respawns wait for every ack, so
            // after Settle the player list is still empty.
            Send(Msg(SceneClientToServerId.SceneReady).AddString("WaitingRoom"));
            Settle();
            Assert.Empty(ServerPlayer.List);
            Send(Msg(SceneClientToServerId.SceneReady).AddString("Level1"));
            // After the right ack, both players stand on the two spawn points, 3 to each side of
            // the origin at height 1, and the snapshot shows money 0 with health 100 for ids 1 and
            // 2.
            Until(() => ServerPlayer.List.Count == 2 && _state != null);
            Assert.Equal(new[] { "(-3.00, 1.00, 0.00)", "(3.00, 1.00, 0.00)" },
                ServerPlayer.List.Values.Select(p => p.transform.position.ToString()).OrderBy(p => p, StringComparer.Ordinal));
            Assert.Equal("0|1=100,2=100", _state);

            // An ack that arrives while the host still loads counts.
            ServerSceneCoordinator.I.StartLevel("WaitingRoom");
            Send(Msg(SceneClientToServerId.SceneReady).AddString("WaitingRoom"));
            // Sleeping without running frames leaves the host's load unfinished while the spy's
            // ack is already sent.
            Thread.Sleep(200);
            Until(() => ServerPlayer.List.Count == 2 && ServerSceneCoordinator.I.CurrentScene == "WaitingRoom");
        }

        [Fact]
        public void GameStateKeepsHealthAndAnswersRequests()
        {
            Host();
            Spy();
            var game = GameSessionManager.I;
            // Health set before EnsurePlayer survives it: player 1 stays at 40 while player 2 gets
            // 100, and id 9, never seen before, also reads 100.
            game.SetHealth(1, 40);
            game.EnsurePlayer(1);
            game.EnsurePlayer(2);
            game.AddMoney(25);
            Assert.Equal(100, game.GetHealth(9));
            Send(Msg(SceneClientToServerId.RequestGameState));
            Until(() => _state != null);
            Assert.Equal("25|1=40,2=100", _state);
        }

        [Fact]
        public void PickupGoesToInventoryOncePerCooldown()
        {
            Host();
            // Object 4 from the start is also prefab 600, so there are now two such objects, and
            // the test waits until two PickUp buttons exist.
            Net.Spawn(600, new Vector3(5f, 0.5f, 5f), Quaternion.identity);
            var inventory = ServerPlayer.List[1].GetComponent<ServerPlayerInventory>();
            Until(() => Object.FindObjectsOfType<Button>().Count(b => b.name == "PickUp") == 2);
            // Both buttons are clicked in the same step, and the cooldown lets only one through:
            // the count stays 1 after Settle, and one pickup and one button remain.
            foreach (var b in Object.FindObjectsOfType<Button>().Where(b => b.name == "PickUp")) b.onClick.Invoke();
            Until(() => inventory.GetCount(600) > 0);
            Settle();
            Assert.Equal(1, inventory.GetCount(600));
            Assert.Single(Object.FindObjectsOfType<PickupInteractable>());
            Assert.Single(Object.FindObjectsOfType<Button>(), b => b.name == "PickUp");
        }

        [Fact]
        public void SpawnPointsTakeTurnsAndDodgeBlockers()
        {
            Host();
            // A 0.2-wide blocker sits on the second spawn point at (3, 1, 0). The host's player
            // still gets the first point at (-3, 1, 0), and the spy's player lands 0.75 from the
            // blocked point at the same height.
            Box("Blocker", new Vector3(3f, 1f, 0f), Vector3.one * 0.2f);
            Spy("Spy");
            Until(() => ServerPlayer.List.Count == 2);
            Assert.Equal("(-3.00, 1.00, 0.00)", ServerPlayer.List[1].transform.position.ToString());
            var p = ServerPlayer.List[2].transform.position;
            Assert.Equal(0.75f, Vector3.Distance(p, new Vector3(3f, 1f, 0f)), 3);
            Assert.Equal(1f, p.y, 3);
        }

        [Fact]
        public void InteractableReportsEnterAndExit()
        {
            // Runs without Host, so only the trigger and its events are exercised.
            var seen = new List<string>();
            var area = Box("Area", new Vector3(50f, 50f, 50f), Vector3.one);
            area.GetComponent<BoxCollider>().isTrigger = true;
            var si = area.AddComponent<SpawnedInteractable>();
            si.OnEntered = new UnityEvent<Collider>();
            si.OnExited = new UnityEvent<Collider>();
            si.OnEntered.AddListener(c => seen.Add("in " + c.name));
            si.OnExited.AddListener(c => seen.Add("out " + c.name));
            // At z 50.5 the 1-wide body overlaps the 1-wide trigger at z 50, so the next frame
            // reports an entry; moving the body to x 60 gives the exit.
            var body = Box("Body", new Vector3(50f, 50f, 50.5f), Vector3.one);
            Frames();
            body.transform.position = new Vector3(60f, 50f, 50f);
            Frames();
            Assert.Equal(new[] { "in Body", "out Body" }, seen);
        }

        [Fact]
        public void RepeatedDespawnSendsNothingAndShortStockConsumesNothing()
        {
            Host();
            Spy();
            // The second Despawn(1) must send nothing. After waiting for 3, Gone must hold exactly
            // 1 and then 3, with no repeat of 1.
            Net.Despawn(1);
            Net.Despawn(1);
            Net.Despawn(3);
            Until(() => Gone.Contains(3));
            Assert.Equal(new uint[] { 1, 3 }, Gone);
            var inventory = ServerPlayer.List[1].GetComponent<ServerPlayerInventory>();
            // With one item in stock, asking for two fails and takes nothing, so the count stays
            // 1.
            inventory.Add(600);
            Assert.False(inventory.TryConsume(600, 2));
            Assert.Equal(1, inventory.GetCount(600));
        }
    }
}
