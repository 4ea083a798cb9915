using System.Collections.Generic;
using IxsaVel.Groups;
using Photon.Pun;
using UnityEngine;

namespace IxsaVel.Revive
{
    /// <summary>
    /// Master only: makes sure every group has its revive token entry.
    /// </summary>
    public class ReviveHostRuntime : MonoBehaviour
    {
        public static ReviveHostRuntime Instance;

        // Groups whose token entry has already been ensured.
        private readonly HashSet<string> _groupCache = new HashSet<string>();

        private void Awake()
        {
            Instance = this;
        }

        private void Update()
        {
            if (!PhotonNetwork.IsMasterClient)
                return;

            _groupCache.RemoveWhere(group => !GroupManager.Groups.ContainsKey(group));
            foreach (string group in GroupManager.Groups.Keys)
            {
                if (_groupCache.Add(group))
                    ReviveTokenManager.EnsureGroupTokenExists(group);
            }
        }

        public void ClearGroupCache()
        {
            _groupCache.Clear();
        }
    }
}
