using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;

namespace IxsaVel.Revive
{
    /// <summary>
    /// Bootstraps Revive system networking + runtime.
    /// - Hosts this object locally (no PhotonView)
    /// - ReviveNetwork owns the only synced PhotonView for revive
    /// - Masterclient runtime owns expiry/token automation
    /// </summary>
    public class ReviveBootstrap : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// Every client assigns this fixed ViewID locally instead of instantiating over the
        /// network, so all clients agree on the view that carries revive RPCs. It must not clash
        /// with any other view id in the room.
        /// </summary>
        private const int STATIC_REVIVE_VIEW_ID = 2147000000;

        private static ReviveBootstrap _instance;

        // --------------------------------------------------
        // AWAKE
        // --------------------------------------------------
        private void Awake()
        {
            // Only the first instance survives. Later copies destroy themselves.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        // --------------------------------------------------
        // ROOM LIFECYCLE
        // --------------------------------------------------
        public override void OnJoinedRoom()
        {
            if (!PhotonNetwork.InRoom)
                return;

            // Spawn static ReviveNetwork if it does not exist
            if (ReviveNetwork.InstanceView == null)
            {
                GameObject netGO = new GameObject("IxsaVel_ReviveNetwork");

                var view = netGO.AddComponent<PhotonView>();
                view.ViewID = STATIC_REVIVE_VIEW_ID;

                netGO.AddComponent<ReviveNetwork>();

                DontDestroyOnLoad(netGO);
            }

            // Spawn host runtime (masterclient only, no PhotonView)
            if (PhotonNetwork.IsMasterClient &&
                ReviveHostRuntime.Instance == null)
            {
                // Created by the client that is master when it joins the room, or when it
                // becomes master later (OnMasterClientSwitched).
                GameObject runtimeGO =
                    new GameObject("IxsaVel_ReviveHostRuntime");

                runtimeGO.AddComponent<ReviveHostRuntime>();

                DontDestroyOnLoad(runtimeGO);
            }
        }

        public override void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
        {
            OnJoinedRoom();
        }

        public override void OnLeftRoom()
        {
            if (ReviveNetwork.InstanceView != null)
            {
                GameObject netGO =
                    ReviveNetwork.InstanceView.gameObject;

                Destroy(netGO);
                // Destroy takes effect at frame end, so the reference is cleared now. Otherwise a
                // quick rejoin would still see it and skip spawning a new network object.
                ReviveNetwork.InstanceView = null;
            }

            if (ReviveHostRuntime.Instance != null)
            {
                Destroy(ReviveHostRuntime.Instance.gameObject);
            }
        }
    }
}
