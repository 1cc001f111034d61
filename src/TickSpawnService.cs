/*
 * Spawns a networked tick object through Photon and attaches it to a chosen character, then
 * watches each request until the attachment appears locally, the target becomes invalid, or four
 * seconds pass. Request performs the spawn and queues a Pending record; Poll, called every frame
 * by the plugin, settles each record. Player-facing messages go through the notice callback and
 * diagnostic lines through log. Spawned objects are destroyed only while still owned locally and
 * in the room they were created in.
 */
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace TickSpawner
{
    internal sealed partial class TickSpawnService
    {
        private static readonly MethodInfo NativeLeg = typeof(Character).GetMethod("GetBodypartRig", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private readonly System.Action<string> notice;
        private readonly System.Action<string> log;
        private readonly List<Pending> pending = new List<Pending>();
        internal TickSpawnService(System.Action<string> notice, System.Action<string> log)
        {
            this.notice = notice;
            this.log = log;
        }
        /// <summary>
        /// Prefers the owner's nickname, falling back to the owner's actor number.
        /// </summary>
        internal static string Name(Character target)
        {
            if (target == null || target.photonView == null) return "未知玩家";
            string name = target.photonView.Owner == null ? null : target.photonView.Owner.NickName;
            return string.IsNullOrEmpty(name) ? "玩家 " + target.photonView.OwnerActorNr : name;
        }
        /// <summary>
        /// Counts attached-bug entries whose character is the target, skipping entries with a
        /// destroyed key.
        /// </summary>
        internal static int Count(Character target)
        {
            int result = 0;
            foreach (KeyValuePair<Bugfix, Character> pair in Bugfix.AllAttachedBugs)
                if (pair.Key != null && pair.Value == target) result++;
            return result;
        }
        internal bool Request(Character target)
        {
            // Refuses while any tick is attached to any character at all.
            if (Bugfix.AllAttachedBugs.Count > 0) { notice("已经有一只蜱虫了，无法继续添加新的"); return false; }
            if (!Eligible(target)) { notice("目标已离开、死亡或尚未加载，未生成蜱虫"); return false; }
            // The room is captured before spawning so later checks can detect a room change during
            // the call.
            GameObject spawned = null; object expectedRoom = PhotonNetwork.CurrentRoom;
            try
            {
                int targetView = target.photonView.ViewID;
                spawned = PhotonNetwork.Instantiate("BugfixOnYou", Vector3.zero, Quaternion.identity);
                Bugfix bug = spawned == null ? null : spawned.GetComponent<Bugfix>();
                PhotonView view = spawned == null ? null : spawned.GetComponent<PhotonView>();
                // The spawned object must be locally owned and sync its Bugfix component; if not,
                // the throw reaches the catch, which destroys it.
                if (bug == null || view == null || !view.IsMine || view.Synchronization == ViewSynchronization.Off || view.ObservedComponents == null || !view.ObservedComponents.Contains(bug))
                    throw new System.InvalidOperationException("原生蜱虫或Photon同步组件未就绪");
                // Re-checks after spawning that the room, the target's eligibility and its view ID
                // are all unchanged.
                if (!ReferenceEquals(expectedRoom, PhotonNetwork.CurrentRoom) || !Eligible(target) || target.photonView.ViewID != targetView)
                    throw new System.InvalidOperationException("生成期间目标已失效");
                bug.AttachBug(targetView);
                // The record lives for 4 unscaled seconds before Poll times it out.
                pending.Add(new Pending { Room = PhotonNetwork.CurrentRoom, Target = target, ViewId = targetView, Bug = bug, Object = spawned, Expires = Time.unscaledTime + 4f, Name = Name(target) });
                log("spawn_requested target_actor=" + target.photonView.OwnerActorNr + " target_view=" + targetView + " tick_view=" + view.ViewID + " is_host=" + PhotonNetwork.IsMasterClient + " observed_bugfix=true");
                notice("正在给 " + Name(target) + " 生成蜱虫…");
                return true;
            }
            catch (System.Exception exception)
            {
                DestroyOwned(spawned, expectedRoom);
                log("spawn_failed: " + exception);
                notice("蜱虫生成失败：" + exception.Message);
                return false;
            }
        }
        internal void Poll()
        {
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                Pending item = pending[i];
                // After leaving that room the record is dropped without a destroy, since
                // DestroyOwned would do nothing there.
                if (!PhotonNetwork.InRoom || !ReferenceEquals(item.Room, PhotonNetwork.CurrentRoom)) pending.RemoveAt(i);
                else if (item.Bug == null || !Eligible(item.Target) || item.Target.photonView.ViewID != item.ViewId)
                {
                    DestroyOwned(item.Object, item.Room); pending.RemoveAt(i); notice("目标失效，已取消这次蜱虫生成");
                }
                else if (Bugfix.AllAttachedBugs.TryGetValue(item.Bug, out Character attached) && attached == item.Target)
                {
                    pending.RemoveAt(i);
                    log("local_attachment_verified target_view=" + item.ViewId + "; remote receipt is not measured");
                    notice("已给 " + item.Name + " 生成蜱虫（当前 " + Count(item.Target) + " 只）");
                }
                else if (Time.unscaledTime >= item.Expires)
                {
                    DestroyOwned(item.Object, item.Room); pending.RemoveAt(i);
                    log("attachment_timeout target_view=" + item.ViewId); notice("附着超时，已移除本次未成功的蜱虫");
                }
            }
        }
        /// <summary>
        /// Acts only in the original room and only on a view this client owns.
        /// </summary>
        private static void DestroyOwned(GameObject spawned, object expectedRoom)
        {
            if (spawned == null || !PhotonNetwork.InRoom || !ReferenceEquals(expectedRoom, PhotonNetwork.CurrentRoom)) return;
            PhotonView view = spawned.GetComponent<PhotonView>();
            if (view != null && view.IsMine) PhotonNetwork.Destroy(spawned);
        }
        private sealed class Pending { internal object Room; internal Character Target; internal int ViewId; internal Bugfix Bug; internal GameObject Object; internal float Expires; internal string Name; }
    }
}
