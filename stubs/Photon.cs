// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime). Several clients live in this one process:
// each holds its own copy of every networked object, and one ViewID names the same object on every
// client. The current client (LocalPlayer) is the one whose frame or RPC is running. An RPC is queued
// and delivered at the end of the frame, in the order sent, to the target clients' copies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    using Photon.Pun;

    public class Player
    {
        public string NickName { get; internal set; }
        public bool IsMasterClient => PhotonNetwork.MasterClient == this;

        public override string ToString() => NickName;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonView photonView;
    }

    public static class PhotonNetwork
    {
        private static readonly Queue<(int viewID, string method, Player target, Player sender, object[] args)> queue = new();

        public static Player[] PlayerList { get; private set; } = Array.Empty<Player>();
        public static Player MasterClient => PlayerList.FirstOrDefault();
        public static Player LocalPlayer { get; private set; }
        public static bool IsMasterClient => LocalPlayer != null && LocalPlayer.IsMasterClient;

        /// <summary>Opens a room with one client per name; the first is the master client and current.</summary>
        public static Player[] StartSession(params string[] nickNames)
        {
            queue.Clear();
            PlayerList = nickNames.Select(n => new Player { NickName = n }).ToArray();
            LocalPlayer = MasterClient;
            return PlayerList;
        }

        /// <summary>Runs code as the given client, as if in that client's process.</summary>
        public static void RunAs(Player client, Action action)
        {
            Player previous = LocalPlayer;
            LocalPlayer = client;
            try
            {
                action();
            }
            finally
            {
                LocalPlayer = previous;
            }
        }

        internal static void Send(PhotonView view, string method, IEnumerable<Player> targets, object[] args)
        {
            foreach (Player target in targets)
                queue.Enqueue((view.ViewID, method, target, LocalPlayer, args));
        }

        internal static void DeliverQueued()
        {
            while (queue.TryDequeue(out var message))
            {
                PhotonView copy = PhotonView.views.FirstOrDefault(v => v.ViewID == message.viewID && v.gameObject.client == message.target);
                if (copy != null)
                    RunAs(message.target, () => copy.Receive(message.method, message.sender, message.args));
            }
        }
    }

    public class PhotonView : MonoBehaviour
    {
        internal static readonly List<PhotonView> views = new();

        public int ViewID;
        public Player Owner;

        public bool IsMine => Owner == PhotonNetwork.LocalPlayer;

        /// <summary>The current client's copy of the view.</summary>
        public static PhotonView Find(int viewID) =>
            views.FirstOrDefault(v => v.ViewID == viewID && v.gameObject.client == PhotonNetwork.LocalPlayer);

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            IEnumerable<Player> targets = target switch
            {
                RpcTarget.All => PhotonNetwork.PlayerList,
                RpcTarget.Others => PhotonNetwork.PlayerList.Where(p => p != PhotonNetwork.LocalPlayer),
                _ => new[] { PhotonNetwork.MasterClient }
            };
            PhotonNetwork.Send(this, methodName, targets, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters) =>
            PhotonNetwork.Send(this, methodName, new[] { targetPlayer }, parameters);

        private void Awake() => views.Add(this);

        private void OnDestroy() => views.Remove(this);

        /// <summary>Runs every [PunRPC] method of that name on this object's behaviours.</summary>
        internal void Receive(string method, Player sender, object[] args)
        {
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                foreach (MethodInfo rpc in behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (rpc.Name != method || !rpc.IsDefined(typeof(PunRPC))) continue;
                    ParameterInfo[] parameters = rpc.GetParameters();
                    bool takesInfo = parameters.Length > 0 && parameters[^1].ParameterType == typeof(PhotonMessageInfo);
                    rpc.Invoke(behaviour, takesInfo ? args.Append(new PhotonMessageInfo { Sender = sender, photonView = this }).ToArray() : args);
                }
            }
        }
    }

    /// <summary>A value each client holds for itself, read and written as the current client.</summary>
    internal class PerClient<T>
    {
        private readonly Dictionary<Player, T> values = new();

        public T Current
        {
            get => PhotonNetwork.LocalPlayer != null && values.TryGetValue(PhotonNetwork.LocalPlayer, out T value) ? value : default;
            set => values[PhotonNetwork.LocalPlayer] = value;
        }
    }
}
