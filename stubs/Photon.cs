/*
 * Stand-in for Photon PUN 2 and its Realtime layer: one in-process room and no server. Players join and
 * leave it, views get IDs owned by a player, prefabs come from PrefabPool, and RPCs wait in a queue that
 * EngineLoop delivers each frame while IsMessageQueueRunning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public override string ToString() => NickName;
    }
    public class Room
    {
        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        int nextActor;
        public Room(string name) { Name = name; }
        public Player GetPlayer(int actorNumber) => Players.TryGetValue(actorNumber, out var player) ? player : null;
        // The host's side: another client joins or leaves this room.
        public Player AddPlayer(Player player) { player.ActorNumber = ++nextActor; Players[player.ActorNumber] = player; return player; }
        public void RemovePlayer(Player player)
        {
            Players.Remove(player.ActorNumber);
            // A leaving player's networked objects go with them.
            foreach (var view in Pun.PhotonNetwork.Views().Where(v => v.OwnerActorNr == player.ActorNumber)) UnityEngine.Object.Destroy(view.gameObject);
        }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;
    public enum ViewSynchronization { Off, ReliableDeltaCompressed, Unreliable, UnreliableOnChange }
    public enum RpcTarget { AllViaServer }
    public interface IPunPrefabPool { GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation); void Destroy(GameObject gameObject); }
    /// <summary>Prefabs by name; each entry builds a fresh object.</summary>
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, Func<GameObject>> ResourceCache = new Dictionary<string, Func<GameObject>>();
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation) => ResourceCache.TryGetValue(prefabId, out var make) ? make() : null;
        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }
    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        // As in PUN, the creator's actor number is the view ID divided by the actor range.
        public int OwnerActorNr => ViewID / PhotonNetwork.MAX_VIEW_IDS;
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);
        public bool IsMine => PhotonNetwork.LocalPlayer != null && OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
        public ViewSynchronization Synchronization;
        public List<Component> ObservedComponents;
        /// <summary>
        /// Unlike PUN, the target method needs no [PunRPC] attribute: Deliver calls a method of
        /// that name on every component of the view's object.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters) => PhotonNetwork.queue.Add((ViewID, methodName, parameters));
        public static PhotonView Find(int viewID) => PhotonNetwork.Views().FirstOrDefault(v => v.ViewID == viewID);
    }
    public class MonoBehaviourPun : MonoBehaviour { public PhotonView photonView => GetComponent<PhotonView>(); }

    public static class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;
        internal static readonly List<(int view, string method, object[] args)> queue = new List<(int, string, object[])>();
        static readonly Dictionary<int, int> lastViewId = new Dictionary<int, int>();
        public static Player LocalPlayer { get; } = new Player();
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        // The player with the lowest actor number is the master client.
        public static bool IsMasterClient => InRoom && CurrentRoom.Players.Keys.Min() == LocalPlayer.ActorNumber;
        public static bool IsMessageQueueRunning { get; set; } = true;
        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();
        internal static IEnumerable<PhotonView> Views() => UnityEngine.Object.Live.OfType<PhotonView>().ToList();

        public static bool JoinRoom(string roomName)
        {
            if (InRoom) return false;
            // Joining is immediate and needs no connection, whereas PUN's JoinRoom only sends the
            // request and the room is entered later by callback.
            CurrentRoom = new Room(roomName); lastViewId.Clear(); CurrentRoom.AddPlayer(LocalPlayer);
            return true;
        }
        /// <summary>Leaving drops the queued messages and destroys every networked object locally.</summary>
        public static bool LeaveRoom()
        {
            if (!InRoom) return false;
            foreach (var view in Views()) UnityEngine.Object.Destroy(view.gameObject);
            CurrentRoom = null; queue.Clear();
            return true;
        }
        public static int AllocateViewID(int ownerId)
        {
            lastViewId.TryGetValue(ownerId, out int last); lastViewId[ownerId] = ++last;
            // There is no range check here. For owner 1, the 1000th call gives 1*1000+1000 = 2000,
            // whose OwnerActorNr is 2, while PUN throws once an actor's IDs run out.
            return ownerId * MAX_VIEW_IDS + last;
        }
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation)
        {
            // PUN logs an error and returns null here instead of throwing.
            if (!InRoom) throw new InvalidOperationException("Instantiate outside a room");
            var spawned = PrefabPool.Instantiate(prefabName, position, rotation);
            var view = spawned == null ? null : spawned.GetComponent<PhotonView>();
            if (view != null) view.ViewID = AllocateViewID(LocalPlayer.ActorNumber);
            return spawned;
        }
        public static void Destroy(GameObject targetGo)
        {
            var view = targetGo == null ? null : targetGo.GetComponent<PhotonView>();
            // PUN also lets the master client destroy others' objects, and it logs an error
            // instead of throwing.
            if (view == null || !view.IsMine) throw new InvalidOperationException("Destroy of an object this client does not own");
            PrefabPool.Destroy(targetGo);
        }
        /// <summary>Calls each queued RPC on the components of its view's object, while the queue runs.</summary>
        internal static void Deliver()
        {
            if (!IsMessageQueueRunning) return;
            var messages = queue.ToList(); queue.Clear();
            foreach (var (viewId, method, args) in messages)
            {
                var view = PhotonView.Find(viewId);
                if (view == null) continue;
                foreach (var component in view.gameObject.components.ToList())
                    component.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(component, args);
            }
        }
        internal static void Reset()
        {
            CurrentRoom = null; queue.Clear(); lastViewId.Clear(); IsMessageQueueRunning = true; PrefabPool = new DefaultPool(); LocalPlayer.ActorNumber = 0;
        }
    }
}
