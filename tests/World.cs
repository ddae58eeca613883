/*
 * Base class for the tests. Each instance gets its own lobby folder through STEAM_LOBBY_DIR and
 * the default Tester identity, resets the engine, registers the example's scenes once per process
 * and opens MainMenu. Dispose resets the engine, kills any child host and deletes the folder.
 * Helpers drive the game through the same text commands a player's input uses, step frames of 1/60
 * s, and wait on conditions against a real-time limit. Parallel runs are off because tests share
 * environment variables, static engine state and singletons.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Riptide.Demos.Steam.PlayerHosted;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Shared test world: the example's scenes on the engine stand-in, driven by frames and input.
    public abstract class World : IDisposable
    {
        /// <summary>
        /// Static so scene registration happens once per test process, not once per test.
        /// </summary>
        static bool _registered;
        /// <summary>
        /// A unique folder per test, so no test sees another test's lobbies.
        /// </summary>
        protected readonly string LobbyDir = Path.Combine(Path.GetTempPath(), "lobbies-" + Guid.NewGuid().ToString("N"));
        Process _child;

        protected World()
        {
            Environment.SetEnvironmentVariable("STEAM_LOBBY_DIR", LobbyDir);
            Environment.SetEnvironmentVariable("STEAM_USER_ID", null);
            Environment.SetEnvironmentVariable("STEAM_PERSONA_NAME", "Tester");
            EngineHost.Reset();
            if (!_registered) { Example.Scenes.Register(); _registered = true; }
            EngineHost.LoadScene("MainMenu");
        }

        public void Dispose()
        {
            EngineHost.Reset();
            if (_child != null && !_child.HasExited) { _child.Kill(); _child.WaitForExit(); }
            // Delete errors are ignored, so cleanup never fails a test.
            try { Directory.Delete(LobbyDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        protected static void Frames(int n = 1)
        {
            // Advances by a fixed 1/60 s step without waiting, so little real time passes.
            for (int i = 0; i < n; i++) EngineHost.Frame(1f / 60f);
        }

        // Runs frames (in real time, for the sockets) until the condition holds.
        protected static void RunUntil(Func<bool> condition, float seconds = 10f)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "condition not reached in time");
                EngineHost.Frame(1f / 60f);
                // The short sleep gives sockets and the child process real time to progress
                // between frames.
                Thread.Sleep(2);
            }
        }

        /// <summary>
        /// Takes the same "command arg" form that StartChildHost writes to the child's input.
        /// </summary>
        protected static void Input(string command, string arg = "") => Example.Program.Run(command, arg);

        protected static string Scene => SceneManager.GetActiveScene().name;

        protected static GameObject Find(string name) =>
            UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == name);

        protected static int Count(string prefix) =>
            EngineHost.Roots.Count(g => g.name.StartsWith(prefix));

        // Hosts from the menu as a player would, and waits for the host's own player.
        protected static void Host(string name = "Room", bool friendsOnly = true)
        {
            Input("type", "SessionName " + name);
            if (!friendsOnly) Input("click", "FriendsOnly");
            Input("click", "Create");
            // Waits for both the client-side and server-side records of the host's own player.
            RunUntil(() => Scene == "WaitingRoom" && ClientPlayer.list.Count == 1 && ServerPlayer.List.Count == 1);
        }

        // Starts example/ as host in a child process, with its own Steam identity and this test's lobby folder.
        protected void StartChildHost(string session, params string[] more)
        {
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            info.Environment["STEAM_LOBBY_DIR"] = LobbyDir;
            info.Environment["STEAM_USER_ID"] = "76561190000000777";
            info.Environment["STEAM_PERSONA_NAME"] = "ChildHost";
            _child = Process.Start(info);
            // Output is read and dropped so that a full pipe cannot stall the child.
            _child.OutputDataReceived += (_, _) => { };
            _child.BeginOutputReadLine();
            // Clicking FriendsOnly makes the child's lobby public, so it can be listed; extra
            // commands run after Create.
            foreach (var line in new[] { "type SessionName " + session, "click FriendsOnly", "click Create" }.Concat(more))
                _child.StandardInput.WriteLine(line);
            _child.StandardInput.Flush();
        }

        // Joins the first listed lobby through the browser's rows, as a player would.
        protected static void JoinFromList()
        {
            // Refreshes repeatedly because the child's lobby may not exist yet; a Join button
            // appears only once a row is listed.
            RunUntil(() =>
            {
                Input("click", "Refresh");
                Frames(3);
                return Find("Join") != null;
            }, 20f);
            Input("click", "Join");
        }
    }
}
