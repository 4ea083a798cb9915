using Steamworks;

namespace IxsaVel.Helpers
{
    public static class SteamJoinLink
    {
        /// <summary>
        /// steam://joinlobby/&lt;appid&gt;/&lt;lobby&gt;/&lt;owner&gt; of the current Steam lobby; "" when
        /// there is none.
        /// </summary>
        public static string GetJoinURI()
        {
            CSteamID lobby = SteamMatchmaking.CurrentLobby;
            if (!lobby.IsValid())
                return "";

            CSteamID owner = SteamMatchmaking.GetLobbyOwner(lobby);
            return $"steam://joinlobby/{SteamUtils.GetAppID().m_AppId}/{lobby.m_SteamID}/{owner.m_SteamID}";
        }
    }
}
