// Stand-in for Photon PUN (not the real one): one process, one local client, the room held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's Hashtable: a missing key reads as null, and it enumerates DictionaryEntry.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }

        public new IEnumerator<DictionaryEntry> GetEnumerator()
        {
            foreach (KeyValuePair<object, object> pair in (Dictionary<object, object>)this)
                yield return new DictionaryEntry(pair.Key, pair.Value);
        }

        /// <summary>Merges the changes in: a null value removes its key.</summary>
        internal void Merge(Hashtable changes)
        {
            foreach (DictionaryEntry entry in changes)
            {
                if (entry.Value == null) Remove(entry.Key);
                else this[entry.Key] = entry.Value;
            }
        }
    }
}

namespace Photon.Realtime
{
    using Photon.Pun;

    public enum DisconnectCause { None, DisconnectByClientLogic }

    public class WebFlags
    {
    }

    public class Player
    {
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool IsMasterClient => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;

        internal Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            // Merges at once and ignores expectedProperties, and no player-properties callback
            // runs, unlike PUN, which calls OnPlayerPropertiesUpdate.
            InternalCacheProperties(propertiesToSet);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InternalCacheProperties(Hashtable properties)
        {
            CustomProperties.Merge(properties);
        }

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class Room
    {
        public int MasterClientId { get; internal set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public Hashtable CustomProperties { get; } = new Hashtable();
        internal Room(int masterClientId)
        {
            MasterClientId = masterClientId;
        }

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            // Also ignores expectedProperties. The change applies locally at once, while its
            // callback waits for the next frame.
            CustomProperties.Merge(propertiesToSet);
            PhotonNetwork.Queued.Add(propertiesToSet);
            return true;
        }

        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (findMaster && id == 0) id = MasterClientId;
            return Players.TryGetValue(id, out Player p) ? p : null;
        }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }

        /// <summary>Settable by the host: the actor that owns this view (0 = the room).</summary>
        public int OwnerActorNr { get; set; }

        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);

        public bool IsMine => OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // Reaches only this client. Others targets drop the call and MasterClient runs it only
            // on the master. Every other target, the ViaServer ones included, runs at once rather
            // than after a server round trip as in PUN.
            bool toMe = target switch
            {
                RpcTarget.Others or RpcTarget.OthersBuffered => false,
                RpcTarget.MasterClient => PhotonNetwork.IsMasterClient,
                _ => true,
            };
            if (toMe) Invoke(methodName, parameters);
        }

        /// <summary>Runs the [PunRPC] methods of that name on this view's GameObject, as the receiving client would.</summary>
        private void Invoke(string methodName, object[] parameters)
        {
            foreach (MonoBehaviour mb in gameObject.GetComponents<MonoBehaviour>())
            {
                for (Type t = mb.GetType(); t != null; t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // A name or argument count that matches no method is skipped without a
                        // message, whereas PUN logs an error.
                        if (m.Name != methodName || !m.IsDefined(typeof(PunRPC))) continue;
                        object[] args = parameters ?? Array.Empty<object>();
                        if (m.GetParameters().Length != args.Length) continue;
                        try
                        {
                            m.Invoke(mb, args);
                        }
                        catch (TargetInvocationException e)
                        {
                            UnityEngine.Debug.LogError(e.InnerException);
                        }
                    }
                }
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }

    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; private set; } = new Player(-1, "");

        public static Room CurrentRoom { get; private set; }

        public static bool InRoom => CurrentRoom != null;

        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;

        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);

        /// <summary>Room-property changes not yet dispatched; delivered at the next frame, as PUN's event loop does.</summary>
        internal static readonly List<Hashtable> Queued = new List<Hashtable>();

        public static Player[] PlayerList => CurrentRoom == null ? Array.Empty<Player>() : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();

        /// <summary>The callbacks run while the room is still current, so that they can clean up its properties.</summary>
        public static void LeaveRoom()
        {
            if (!InRoom) return;
            Callbacks(cb => cb.OnLeftRoom());
            CurrentRoom = null;
            Queued.Clear();
        }

        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (!InRoom || masterClientPlayer == null) return false;
            // Switches at once and calls the callbacks, with no server round trip as in PUN.
            CurrentRoom.MasterClientId = masterClientPlayer.ActorNumber;
            Callbacks(cb => cb.OnMasterClientSwitched(masterClientPlayer));
            return true;
        }

        // ----- Host side: what the network would deliver to this client -----

        /// <summary>The local player joins as this actor, creating the room (and so being its master) when there is none.</summary>
        public static void HostJoin(int actorNumber, string nickName)
        {
            CurrentRoom ??= new Room(actorNumber);
            LocalPlayer.ActorNumber = actorNumber;
            LocalPlayer.NickName = nickName;
            CurrentRoom.Players[actorNumber] = LocalPlayer;
            Callbacks(cb => cb.OnJoinedRoom());
        }

        /// <summary>A remote player joins, creating the room (as its master) when there is none; a modded one carries SP_Modded.</summary>
        public static Player HostAddPlayer(int actorNumber, string nickName, bool modded)
        {
            CurrentRoom ??= new Room(actorNumber);
            var player = new Player(actorNumber, nickName);
            if (modded) player.CustomProperties["SP_Modded"] = true;
            CurrentRoom.Players[actorNumber] = player;
            Callbacks(cb => cb.OnPlayerEnteredRoom(player));
            return player;
        }

        /// <summary>A property change arriving from the network, for a player or (target null) the room.</summary>
        public static void HostReceiveProperties(Player target, Hashtable properties)
        {
            if (target == null)
            {
                CurrentRoom.CustomProperties.Merge(properties);
                Callbacks(cb => cb.OnRoomPropertiesUpdate(properties));
                return;
            }
            target.InternalCacheProperties(properties);
        }

        public static void HostReset()
        {
            CurrentRoom = null;
            Queued.Clear();
            LocalPlayer = new Player(-1, "");
        }

        /// <summary>Called by the engine's frame before Update: hands the queued changes to the callbacks.</summary>
        internal static void DispatchQueued()
        {
            Hashtable[] changes = Queued.ToArray();
            Queued.Clear();
            foreach (Hashtable change in changes)
                Callbacks(cb => cb.OnRoomPropertiesUpdate(change));
        }

        internal static void Callbacks(Action<MonoBehaviourPunCallbacks> call)
        {
            foreach (var target in UnityEngine.Object.FindObjectsOfType<MonoBehaviourPunCallbacks>())
            {
                if (!target.enabled) continue;
                try
                {
                    call(target);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError(e);
                }
            }
        }
    }
}
