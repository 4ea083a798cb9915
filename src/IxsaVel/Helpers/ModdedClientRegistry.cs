using Photon.Pun;


namespace IxsaVel.Helpers
{
    public static class ModdedClientRegistry
    {
        public static bool IsModded(int actor)
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room == null) return false;

            var player = room.GetPlayer(actor);
            if (player == null || player.CustomProperties == null)
                return false;

            if (player.CustomProperties.TryGetValue("SP_Modded", out object val))
            {
                int raw = val is bool b ? (b ? 1 : 0) : 0;
                bool canRead = (raw & 1) != 0;
                return canRead;
            }
            return false;
        }
    }
}
