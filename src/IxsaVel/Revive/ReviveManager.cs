using System.Collections.Generic;
using IxsaVel.Groups;
using Photon.Pun;
using UnityEngine;

namespace IxsaVel.Revive
{
    /// <summary>
    /// F-hold revive on the local client: holding the revive key near a dead group mate's skeleton
    /// for ReviveHoldSeconds asks the master to revive that player.
    /// </summary>
    public static class ReviveManager
    {
        // Not readonly: NetworkGroupSync replaces both by reflection when leaving a room.
        private static Dictionary<int, float> _crouchTimers = new Dictionary<int, float>();
        private static HashSet<int> _reviveInProgress = new HashSet<int>();

        public static void Tick(float deltaTime)
        {
            Character me = Character.localCharacter;
            if (me == null || me.data.dead || !Input.GetKey(ReviveConfig.ReviveKey)
                || ReviveNetwork.InstanceView == null)
            {
                _crouchTimers.Clear();
                _reviveInProgress.Clear();
                return;
            }

            int myActor = me.photonView.OwnerActorNr;
            string myGroup = GroupManager.GetGroupOfPlayer(myActor);

            // A copy, because a granted revive unregisters the skeleton while this loop runs.
            foreach (var kvp in new List<KeyValuePair<int, GameObject>>(SkeletonTracker.AllSkeletons))
            {
                int target = kvp.Key;
                if (!IsRevivableMate(me, myGroup, target, kvp.Value))
                {
                    _crouchTimers.Remove(target);
                    _reviveInProgress.Remove(target);
                    continue;
                }

                _crouchTimers.TryGetValue(target, out float held);
                held += deltaTime;
                _crouchTimers[target] = held;

                if (held >= ReviveConfig.ReviveHoldSeconds && _reviveInProgress.Add(target))
                {
                    Plugin.Log.LogInfo($"[IxsaVel] Revive requested: {myActor} -> {target}");
                    ReviveNetwork.InstanceView.RPC("RPC_IxsaVel_RequestRevive", RpcTarget.MasterClient, myActor, target);
                }
            }
        }

        private static bool IsRevivableMate(Character me, string myGroup, int target, GameObject skeleton)
        {
            if (skeleton == null || myGroup == "Ungrouped" || GroupManager.GetGroupOfPlayer(target) != myGroup)
                return false;

            if (!PlayerHandler.TryGetCharacter(target, out Character mate) || mate == null || !mate.data.dead)
                return false;

            Vector3 offset = SkeletonTracker.GetSkeletonPosition(skeleton) - me.Center;
            return offset.sqrMagnitude <= ReviveConfig.ReviveRadiusSqr;
        }
    }
}
