/*
 * Exercises the player-hosted lobby flow end to end: hosting from the main menu, the lobby data
 * the host keeps current, browsing and filtering lobbies, joining a host run in a child process,
 * and the hosting UI's session-name and failure rules. Each test starts from World's fresh
 * MainMenu and its own lobby folder, and recovers lobby ids from the file names in that folder.
 * Other Steam users are simulated by switching the identity environment variables around one call.
 * Steps that wait on Steam or sockets use RunUntil; steps that only need the game to react use a
 * fixed frame count.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Riptide.Demos.Steam.PlayerHosted;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    public class LobbyTests : World
    {
        const ELobbyType Public = ELobbyType.k_ELobbyTypePublic;
        /// <summary>
        /// The version the host publishes as "ver"; the browser hides lobbies whose "ver" differs,
        /// such as "0.9" below.
        /// </summary>
        static readonly string V = Application.version;
        /// <summary>
        /// Static because the scene callback registered in the constructor only reaches static
        /// state; it is zeroed for each new test instance.
        /// </summary>
        static int _bridges;
        /// <summary>
        /// Set by the OnLobbyJoined listener that JoinChildHost attaches.
        /// </summary>
        bool _joined;

        public LobbyTests()
        {
            _bridges = 0;
            // Each Bridge load adds one, so HostFromMenu expects 2 after hosting twice and the
            // failure test expects 0, then 1.
            EngineHost.RegisterScene("Bridge", () => _bridges++);
        }

        /// <summary>
        /// Ids are the numeric file names in LobbyDir, sorted ascending; Lobby and LobbyDataUpkeep
        /// take Last() as the lobby just created.
        /// </summary>
        ulong[] Ids() => Directory.GetFiles(LobbyDir, "*.json").Select(f => ulong.Parse(Path.GetFileNameWithoutExtension(f))).OrderBy(i => i).ToArray();

        static string Data(CSteamID lobby, string key) => SteamMatchmaking.GetLobbyData(lobby, key);

        /// <summary>
        /// Searches inactive children too; First throws if no child has that name.
        /// </summary>
        static GameObject Child(Component c, string name) =>
            c.GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;

        static string Text(Component c, string name) => Child(c, name).GetComponent<TMP_Text>().text;

        // Acts as another Steam user; the results Steam posts for that user's own process are dropped.
        static void As(string user, Action act)
        {
            Environment.SetEnvironmentVariable("STEAM_USER_ID", user);
            // The persona is "P" plus the id's last digit, so user ...005 appears as "P5" in the
            // lobby list.
            Environment.SetEnvironmentVariable("STEAM_PERSONA_NAME", "P" + user[^1]);
            act();
            Environment.SetEnvironmentVariable("STEAM_USER_ID", null);
            Environment.SetEnvironmentVariable("STEAM_PERSONA_NAME", "Tester");
            // Runs after the default identity is restored, which ends the simulated user's Steam
            // session.
            SteamAPI.Shutdown();
        }

        void Lobby(string user, ELobbyType type, params string[] kv) => As(user, () =>
        {
            SteamMatchmaking.CreateLobby(type, 4);
            var id = new CSteamID(Ids().Last());
            // Writes pairs from kv in order, so kv must hold an even number of items.
            for (int i = 0; i < kv.Length; i += 2) SteamMatchmaking.SetLobbyData(id, kv[i], kv[i + 1]);
        });

        static SteamLobbyBrowser.LobbyInfo[] Listed()
        {
            var browser = new GameObject("Browser").AddComponent<SteamLobbyBrowser>();
            // A new browser queries on its own; two frames let the result arrive before
            // LastResults is copied.
            Frames(2);
            return browser.LastResults.ToArray();
        }

        void JoinChildHost()
        {
            StartChildHost("Child");
            // The listener goes on before joining so the join event is not missed; ??= creates the
            // event when none is set.
            var onJoined = Object.FindFirstObjectByType<OnLobbyJoined>();
            (onJoined.onJoined ??= new UnityEvent()).AddListener(() => _joined = true);
            JoinFromList();
            // Allows 20 s because the child process still has to start and host.
            RunUntil(() => Scene == "WaitingRoom" && ClientPlayer.list.Count == 2, 20f);
        }

        [Fact]
        public void HostFromMenu()
        {
            // Outer spaces are trimmed from the published name. Host() leaves FriendsOnly
            // untouched, so this lobby is friends-only and Listed() is empty.
            Host("  Room  ");
            var lobby = new CSteamID(Ids().Single());
            Assert.True(NetworkManager.Singleton.Server.IsRunning);
            Assert.Equal(("Room", V, "1", "4", "1"), (Data(lobby, "name"), Data(lobby, "ver"), Data(lobby, "active"), Data(lobby, "max"), Data(lobby, "cur")));
            Assert.Empty(Listed());

            EngineHost.Reset();
            EngineHost.LoadScene("MainMenu");
            Input("type", "SessionName Open");
            // Clicking FriendsOnly turns it off, so this lobby is public and the only listed one.
            Input("click", "FriendsOnly");
            Input("click", "Create");
            RunUntil(() => Scene == "WaitingRoom" && ClientPlayer.list.Count == 1 && ServerPlayer.List.Count == 1);
            Assert.Equal("Open", Listed().Single().name);
            Assert.Equal(2, _bridges);

            // Disabled, LoadWaitingRoomOnLobbyEnter leaves the host in the Bridge.
            EngineHost.Reset();
            EngineHost.LoadScene("MainMenu");
            Object.FindFirstObjectByType<LoadWaitingRoomOnLobbyEnter>().enabled = false;
            Input("click", "Create");
            // Waits for the connection, then five frames show that no scene change follows it.
            RunUntil(() => NetworkManager.Singleton.Client.IsConnected);
            Frames(5);
            Assert.Equal("Bridge", Scene);
        }

        [Fact]
        public void LobbyDataUpkeep()
        {
            Host();
            var lobby = new CSteamID(Ids().Single());
            As("76561190000000002", () => SteamMatchmaking.JoinLobby(lobby));
            // "cur" reaches 2 once the second user's join is seen.
            RunUntil(() => Data(lobby, "cur") == "2");

            HostSessionService.Instance.StopAnnouncing();
            // After StopAnnouncing, "active" reads "0" and "cur" is no longer updated: a third
            // join over 300 frames leaves it at "2".
            Assert.Equal("0", Data(lobby, "active"));
            As("76561190000000003", () => SteamMatchmaking.JoinLobby(lobby));
            Frames(300);
            Assert.Equal("2", Data(lobby, "cur"));

            EngineHost.Reset();
            new GameObject("Steam").AddComponent<SteamManager>();
            // An announcer with no hosting UI fills defaults itself: the persona "Tester" as name,
            // and the requested capacity 3 as "max".
            new GameObject("Announcer").AddComponent<SteamLobbyAnnouncer>();
            SteamMatchmaking.CreateLobby(Public, 3);
            Frames(2);
            var created = new CSteamID(Ids().Last());
            Assert.Equal(("Tester", V, "1", "3", "1"), (Data(created, "name"), Data(created, "ver"), Data(created, "active"), Data(created, "max"), Data(created, "cur")));
        }

        [Fact]
        public void BrowseLobbies()
        {
            Lobby("76561190000000002", Public, "name", "Same", "ver", V, "cur", "1", "max", "4");
            Lobby("76561190000000003", ELobbyType.k_ELobbyTypeFriendsOnly, "name", "Friends", "ver", V);
            Lobby("76561190000000004", Public, "name", "Old", "ver", "0.9");
            Lobby("76561190000000005", Public, "ver", V);
            string[] Rows() => Find("Lobbies").GetComponentsInChildren<LobbyRowUI>().Select(r => Text(r, "Name") + " " + Text(r, "Players")).ToArray();

            Input("click", "Refresh");
            Frames(2);
            // The friends-only and the "0.9" lobbies are hidden; the lobby without a name shows
            // its owner's persona, and missing counts show as "?/?".
            Assert.Equal(new[] { "Same 1/4", "P5 ?/?" }, Rows());
            Lobby("76561190000000006", Public, "name", "Late", "ver", V, "cur", "2", "max", "2");
            Input("click", "Refresh");
            Frames(2);
            Assert.Equal(new[] { "Same 1/4", "P5 ?/?", "Late 2/2" }, Rows());

            // A browser that was never enabled still answers RefreshNow.
            var idle = new GameObject("Idle");
            idle.SetActive(false);
            var browser = idle.AddComponent<SteamLobbyBrowser>();
            browser.RefreshNow();
            Frames(2);
            // The three rows shown above: Same, P5 and Late.
            Assert.Equal(3, browser.LastResults.Count);
        }

        [Fact]
        public void JoinFromSecondProcess()
        {
            JoinChildHost();
            Assert.True(_joined);
            // Two coins and the pickup: the coin at the host's spawn point is the host player's at once.
            RunUntil(() => Count("[CLI] NetObj") == 3 && Find("PickUp") != null);
            // A joiner's StartLevel is refused: it stays with the host's scene and players.
            Input("click", "StartLevel");
            Frames(3);
            // The scene, player count and networked object count all stay as they were before the
            // click.
            Assert.Equal(("WaitingRoom", 2, 3), (Scene, ClientPlayer.list.Count, Count("[CLI] NetObj")));
        }

        [Fact]
        public void HudOnlyOnOwnPlayer()
        {
            JoinChildHost();
            Frames(2);
            // ClientPlayer.list is keyed by client id, so this is the local player.
            var mine = ClientPlayer.list[NetworkManager.Singleton.Client.Id];
            var host = ClientPlayer.list.Values.Single(p => p != mine);
            Assert.Equal(("Tester", "ChildHost"), (mine.Username, host.Username));
            Assert.True(Child(mine, "HUD").activeSelf);
            Assert.False(Child(host, "HUD").activeSelf);
        }

        [Fact]
        public void SessionNameRules()
        {
            var ui = Object.FindFirstObjectByType<HostSessionUI>();
            var input = Child(ui, "SessionName").GetComponent<TMP_InputField>();
            var create = Child(ui, "Create").GetComponent<Button>();
            // With an empty field the placeholder shows the persona name.
            Assert.Equal("Tester", Text(ui, "Placeholder"));

            // Clears a private flag so that an empty name is refused rather than replaced by the
            // persona.
            typeof(HostSessionUI).GetField("allowEmptyUsesPersona", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(ui, false);
            Input("click", "Create");
            Assert.Equal("Please enter a session name.", Text(ui, "Error"));
            Input("type", "SessionName  ");
            // A name of spaces only leaves Create disabled.
            Assert.False(create.interactable);

            Input("type", "SessionName " + new string('a', 40));
            // 40 characters are clipped to the 32 allowed, and the counter reads 32/32.
            Assert.Equal((new string('a', 32), "32/32"), (input.text, Text(ui, "Counter")));

            Input("type", "SessionName  Line\r\nBreak ");
            // Submitting the field hosts just as Create does.
            input.onSubmit.Invoke(input.text);
            // Waits for the name itself, because the lobby file can appear before its data is
            // written.
            RunUntil(() => Ids().Length == 1 && Data(new CSteamID(Ids()[0]), "name") != "");
            Assert.Equal("LineBreak", Data(new CSteamID(Ids()[0]), "name"));
        }

        [Fact]
        public void HostingFailsWithoutSteamOrLobbyManager()
        {
            var ui = Object.FindFirstObjectByType<HostSessionUI>();
            int failed = 0;
            HostSessionService.Instance.OnCreateFailed += () => failed++;
            // Without SteamManager, Create fails once: the game stays on MainMenu, no lobby file
            // is written and the Bridge is not loaded.
            Object.Destroy(Find("SteamManager"));
            Frames();
            Input("click", "Create");
            Frames(3);
            Assert.Equal((1, "MainMenu", 0, 0), (failed, Scene, Ids().Length, _bridges));

            new GameObject("Steam").AddComponent<SteamManager>();
            // Without LobbyManager, the UI is ready again straight after the click, the Bridge
            // loads once and the failure is counted a frame later; a further click then fails at
            // once.
            Object.Destroy(LobbyManager.Singleton);
            Frames();
            Input("click", "Create");
            Assert.False(Child(ui, "Busy").activeSelf);
            Assert.True(Child(ui, "Create").GetComponent<Button>().interactable);
            Frames();
            Assert.Equal((2, "MainMenu", 1), (failed, Scene, _bridges));
            Frames();
            Input("click", "Create");
            Assert.Equal(3, failed);
        }
    }
}
