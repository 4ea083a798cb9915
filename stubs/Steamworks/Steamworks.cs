// Stand-in for Steamworks (not the real one): the app id, and the lobby with its owner, set by the host.
namespace Steamworks
{
    public struct AppId_t
    {
        public uint m_AppId;

        public AppId_t(uint value) { m_AppId = value; }

        public override string ToString() => m_AppId.ToString();
    }

    public struct CSteamID
    {
        public static readonly CSteamID Nil = new CSteamID(0);

        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }

        public bool IsValid() => m_SteamID != 0;

        public override string ToString() => m_SteamID.ToString();
    }

    public static class SteamUtils
    {
        /// <summary>Valve's public test app id.</summary>
        public static AppId_t GetAppID() => new AppId_t(480);
    }

    public static class SteamMatchmaking
    {
        private static CSteamID _owner = CSteamID.Nil;

        /// <summary>The lobby the Steam client is in; Nil when none.</summary>
        public static CSteamID CurrentLobby { get; private set; } = CSteamID.Nil;

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => steamIDLobby.m_SteamID == CurrentLobby.m_SteamID && steamIDLobby.IsValid() ? _owner : CSteamID.Nil;

        /// <summary>Host side: the Steam client enters this lobby, owned by that user.</summary>
        public static void HostEnterLobby(ulong lobby, ulong owner)
        {
            CurrentLobby = new CSteamID(lobby);
            _owner = new CSteamID(owner);
        }
    }
}
