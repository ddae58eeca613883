// Stand-in for Steam (Steamworks.NET), written for this project: only the members the scripts call.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Steamworks
{
    // One lobby, as kept in its file. The owner is always a member.
    internal sealed class Lobby
    {
        public ulong Id, Owner;
        public int OwnerPid, Max;
        public ELobbyType Type;
        public Dictionary<ulong, string> Members = new Dictionary<ulong, string>();
        public Dictionary<string, string> Data = new Dictionary<string, string>();
    }

    // Settings, and the folder through which the processes of this machine share their lobbies.
    internal static class LobbyStore
    {
        static readonly JsonSerializerOptions _json = new JsonSerializerOptions { IncludeFields = true };

        public static ulong Me => ulong.TryParse(Setting("STEAM_USER_ID"), out var id) ? id : 76561190000000000UL + (ulong)Environment.ProcessId;
        public static string MyName => Setting("STEAM_PERSONA_NAME") ?? Environment.UserName;

        static string Setting(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;

        static string Dir => Directory.CreateDirectory(Setting("STEAM_LOBBY_DIR") ?? Path.Combine(Path.GetTempPath(), "steam-lobbies")).FullName;

        static string PathOf(ulong id) => Path.Combine(Dir, id + ".json");

        // Null when the lobby is gone: no file, or its owner's process has ended.
        public static Lobby Load(ulong id) => Read(PathOf(id));

        public static List<Lobby> All() => Directory.GetFiles(Dir, "*.json").Select(Read).Where(l => l != null).OrderBy(l => l.Id).ToList();

        // Changes a lobby under the folder lock, so that no process's change is lost. False if the
        // lobby is gone or change refused; a lobby its owner has left is deleted.
        public static bool Update(ulong id, Func<Lobby, bool> change)
        {
            using var held = Lock();
            var lobby = Load(id);
            if (lobby == null || !change(lobby)) return false;
            if (lobby.Members.ContainsKey(lobby.Owner)) Write(lobby);
            else File.Delete(PathOf(id));
            return true;
        }

        // Written whole to a temporary file first, so that a reader never sees half a file.
        public static void Write(Lobby lobby)
        {
            var temp = PathOf(lobby.Id) + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(lobby, _json));
            File.Move(temp, PathOf(lobby.Id), true);
        }

        static Lobby Read(string path)
        {
            try
            {
                var lobby = JsonSerializer.Deserialize<Lobby>(File.ReadAllText(path), _json);
                if (IsRunning(lobby.OwnerPid)) return lobby;
                File.Delete(path);
            }
            catch (Exception e) when (e is IOException || e is JsonException) { }
            return null;
        }

        static bool IsRunning(int pid)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                return !process.HasExited;
            }
            catch (SystemException) { return false; }
        }

        // The lock is a file that only one opener at a time may hold; waits up to about 5 s for it.
        static FileStream Lock()
        {
            for (int i = 0; ; i++)
            {
                try { return new FileStream(Path.Combine(Dir, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (i < 1000) { Thread.Sleep(5); }
            }
        }
    }
}
