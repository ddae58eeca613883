// Stand-in for Steam (Steamworks.NET), written for this project: only the members the scripts call.
namespace Steamworks
{
    public struct CSteamID
    {
        public static readonly CSteamID Nil = new CSteamID();
        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }

        /// <summary>
        /// Any nonzero id counts as valid here, unlike Steamworks.NET, which also checks the id's
        /// universe and account type.
        /// </summary>
        public bool IsValid() => m_SteamID != 0;
        public override bool Equals(object obj) => obj is CSteamID other && other.m_SteamID == m_SteamID;
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
    }

    public struct SteamAPICall_t { public ulong m_SteamAPICall; }

    public enum EResult { k_EResultOK = 1, k_EResultFail = 2 }

    public enum ELobbyType { k_ELobbyTypePrivate = 0, k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2 }

    public enum ELobbyComparison { k_ELobbyComparisonEqual = 0 }

    public struct LobbyCreated_t { public EResult m_eResult; public ulong m_ulSteamIDLobby; }

    public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; }

    public struct LobbyMatchList_t { public uint m_nLobbiesMatching; }
}
