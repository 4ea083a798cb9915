/*
 * Handles a revive request on the master client. The target must be dead and in the requester's
 * group, and it must have a tracked skeleton within the revive radius of the requester. The group
 * must also be able to spend a token. Only when every check passes is the token spent, the target
 * revived on all clients and its skeleton removed everywhere.
 */
using IxsaVel.Groups;
using Photon.Pun;
using UnityEngine;

namespace IxsaVel.Revive
{
    /// <summary>
    /// Carries the revive RPCs on the fixed view that ReviveBootstrap creates.
    /// </summary>
    public class ReviveNetwork : MonoBehaviourPun
    {
        /// <summary>
        /// Set by Awake from this component's view, so a later instance's Awake replaces it. The
        /// master uses it to broadcast the skeleton removal.
        /// </summary>
        public static PhotonView InstanceView;

        private void Awake()
        {
            InstanceView = photonView;
        }

        /// <summary>
        /// Master only: revives the target at its skeleton when it is dead, in the requester's group,
        /// within range of the requester, and the group can spend a token.
        /// </summary>
        [PunRPC]
        private void RPC_IxsaVel_RequestRevive(int requesterActor, int targetActor)
        {
            // Other clients ignore the request, so only the master validates it and spends tokens.
            if (!PhotonNetwork.IsMasterClient)
                return;

            if (!PlayerHandler.TryGetCharacter(targetActor, out Character target) || target == null || !target.data.dead)
                return;

            string group = GroupManager.GetGroupOfPlayer(requesterActor);
            if (GroupManager.GetGroupOfPlayer(targetActor) != group)
                return;

            if (!SkeletonTracker.TryGetSkeleton(targetActor, out GameObject skeleton) || skeleton == null)
                return;

            Vector3 skeletonPos = SkeletonTracker.GetSkeletonPosition(skeleton);
            // Squared distances are compared, so no square root is needed. A requester with no
            // character also refuses the revive.
            if (!PlayerHandler.TryGetCharacter(requesterActor, out Character requester) || requester == null
                || (requester.Center - skeletonPos).sqrMagnitude > ReviveConfig.ReviveRadiusSqr)
                return;

            if (!ReviveTokenManager.TrySpendToken(group))
            {
                Plugin.Log.LogInfo($"[IxsaVel] Revive refused: group {group} has no token");
                return;
            }

            Plugin.Log.LogInfo($"[IxsaVel] Reviving actor {targetActor} (requested by {requesterActor})");

            // The token is already spent at this point. The target reappears one unit above its
            // skeleton on all clients.
            target.photonView.RPC(
                "RPCA_ReviveAtPosition",
                RpcTarget.All,
                skeletonPos + Vector3.up,
                true,
                (int)MapHandler.CurrentSegmentNumber
            );

            InstanceView.RPC("RPC_IxsaVel_DestroySkeleton", RpcTarget.All, targetActor);
        }

        [PunRPC]
        private void RPC_IxsaVel_DestroySkeleton(int actor)
        {
            if (SkeletonTracker.TryGetSkeleton(actor, out GameObject skeleton) && skeleton != null)
                Destroy(skeleton);

            // Runs even when the skeleton object is already gone, so the tracker entry is always
            // dropped.
            SkeletonTracker.UnregisterSkeleton(actor);
        }
    }
}
