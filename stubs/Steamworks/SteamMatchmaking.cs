// Stand-in for Steam (Steamworks.NET), written for this project: only the members the scripts call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public static class SteamMatchmaking
    {
        static readonly Dictionary<string, string> _filters = new Dictionary<string, string>();
        static int _maxResults = 50;
        static List<CSteamID> _lastList = new List<CSteamID>();
        static ulong _created;

        public static SteamAPICall_t CreateLobby(ELobbyType type, int maxMembers)
        {
            var call = SteamAPI.NewCall();
            // The process id keeps lobby ids apart between running processes.
            int pid = Environment.ProcessId;
            var lobby = new Lobby { Id = 109775240000000000UL + ((ulong)pid << 20) + ++_created, Type = type, Max = maxMembers, Owner = LobbyStore.Me, OwnerPid = pid };
            lobby.Members[lobby.Owner] = LobbyStore.MyName;
            LobbyStore.Write(lobby);
            SteamAPI.Post(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = lobby.Id }, call);
            SteamAPI.Post(new LobbyEnter_t { m_ulSteamIDLobby = lobby.Id });
            return call;
        }

        // A lobby that is gone or full is not entered, and then no LobbyEnter_t comes.
        public static SteamAPICall_t JoinLobby(CSteamID lobby)
        {
            var call = SteamAPI.NewCall();
            var (me, name) = (LobbyStore.Me, LobbyStore.MyName);
            bool entered = LobbyStore.Update(lobby.m_SteamID, l =>
            {
                if (!l.Members.ContainsKey(me) && l.Members.Count >= l.Max) return false;
                l.Members[me] = name;
                return true;
            });
            // Steam answers a failed join with a LobbyEnter_t whose response code gives the
            // reason. This stub posts nothing in that case, so the call result set on this call
            // never fires.
            if (entered) SteamAPI.Post(new LobbyEnter_t { m_ulSteamIDLobby = lobby.m_SteamID }, call);
            return call;
        }

        // The owner leaving ends the lobby.
        public static void LeaveLobby(CSteamID lobby)
        {
            var me = LobbyStore.Me;
            LobbyStore.Update(lobby.m_SteamID, l => l.Members.Remove(me));
        }

        // Type and data may be set by the owner only, as on Steam.
        public static bool SetLobbyType(CSteamID lobby, ELobbyType type) => ChangeOwned(lobby, l => l.Type = type);

        public static bool SetLobbyData(CSteamID lobby, string key, string value) => ChangeOwned(lobby, l => l.Data[key] = value);

        public static string GetLobbyData(CSteamID lobby, string key) => LobbyStore.Load(lobby.m_SteamID)?.Data.GetValueOrDefault(key) ?? "";

        public static int GetLobbyMemberLimit(CSteamID lobby) => LobbyStore.Load(lobby.m_SteamID)?.Max ?? 0;

        public static int GetNumLobbyMembers(CSteamID lobby) => LobbyStore.Load(lobby.m_SteamID)?.Members.Count ?? 0;

        public static CSteamID GetLobbyOwner(CSteamID lobby) => new CSteamID(LobbyStore.Load(lobby.m_SteamID)?.Owner ?? 0);

        // Filters apply to the next RequestLobbyList only.
        public static void AddRequestLobbyListStringFilter(string key, string value, ELobbyComparison comparison) => _filters[key] = value;

        public static void AddRequestLobbyListResultCountFilter(int maxResults) => _maxResults = maxResults;

        // Lists the public lobbies as they are now; GetLobbyByIndex reads the list once it is delivered.
        public static SteamAPICall_t RequestLobbyList()
        {
            var found = new List<CSteamID>();
            foreach (var lobby in LobbyStore.All())
            {
                bool match = lobby.Type == ELobbyType.k_ELobbyTypePublic && found.Count < _maxResults;
                // The comparison argument is not kept, so every filter is an equality test on the
                // lobby data. Steam applies the comparison that was asked for.
                foreach (var filter in _filters) match &= lobby.Data.GetValueOrDefault(filter.Key) == filter.Value;
                if (match) found.Add(new CSteamID(lobby.Id));
            }
            ClearRequest();
            var call = SteamAPI.NewCall();
            SteamAPI.Post(new LobbyMatchList_t { m_nLobbiesMatching = (uint)found.Count }, call, () => _lastList = found);
            return call;
        }

        public static CSteamID GetLobbyByIndex(int index) => index >= 0 && index < _lastList.Count ? _lastList[index] : CSteamID.Nil;

        internal static void ClearRequest(bool lastList = false)
        {
            _filters.Clear();
            _maxResults = 50;
            if (lastList) _lastList = new List<CSteamID>();
        }

        static bool ChangeOwned(CSteamID lobby, Action<Lobby> change)
        {
            var me = LobbyStore.Me;
            return LobbyStore.Update(lobby.m_SteamID, l =>
            {
                if (l.Owner == me) change(l);
                return l.Owner == me;
            });
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID(LobbyStore.Me);
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => LobbyStore.MyName;

        // Steam knows the users it has met; here, the members of live lobbies.
        public static string GetFriendPersonaName(CSteamID user) => user.m_SteamID == LobbyStore.Me ? LobbyStore.MyName
            : LobbyStore.All().Select(l => l.Members.GetValueOrDefault(user.m_SteamID)).FirstOrDefault(name => name != null) ?? "";
    }
}
