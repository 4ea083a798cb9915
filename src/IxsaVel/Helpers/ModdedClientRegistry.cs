/*
 * Tells whether a room member carries a true SP_Modded player property; no room, an unknown actor,
 * a missing key or a non-bool value all yield false.
 */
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
                return val is bool modded && modded;
            }
            return false;
        }
    }
}
