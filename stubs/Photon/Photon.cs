// Stand-in for Photon PUN: an offline room in which this client is the master unless a test says otherwise.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
    public sealed class Player
    {
        public Player(int actorNumber, string nickName, bool isMasterClient)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            IsMasterClient = isMasterClient;
        }

        public int ActorNumber { get; }
        public string NickName { get; }
        public bool IsMasterClient { get; }
        public bool IsLocal => ActorNumber == 1;
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonView photonView;
        public double SentServerTime;
    }

    public static class PhotonNetwork
    {
        /// <summary>Settable so a test can run this client as a non-master member of a room.</summary>
        public static bool IsMasterClient { get; set; } = true;
        public static bool InRoom { get; set; }
        public static bool OfflineMode { get; set; } = true;
        public static bool IsConnected => InRoom;
        public static Player LocalPlayer => new Player(1, "Local", IsMasterClient);
        public static Player MasterClient => IsMasterClient ? LocalPlayer : new Player(2, "Host", true);
        public static double Time => UnityEngine.Time.time;
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private static int _nextId = 1;

        /// <summary>Every RPC this client sent (view, method, target, parameters), as the network would carry it.</summary>
        public static readonly List<(PhotonView View, string Method, RpcTarget Target, object[] Parameters)> Sent = new();
        private int _viewId;

        public int ViewID
        {
            get
            {
                // Reading ViewID here hands out the next free number, unlike PUN, where it stays 0
                // until an ID is set or allocated.
                if (_viewId == 0) ViewID = _nextId++;
                return _viewId;
            }
            set
            {
                Views.Remove(_viewId);
                _viewId = value;
                Views[value] = this;
            }
        }

        /// <summary>
        /// IsMine follows only the master-client flag here, while PUN decides it from the view's
        /// owner.
        /// </summary>
        public bool IsMine => PhotonNetwork.IsMasterClient;

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out var view) && view != null ? view : null;

        /// <summary>
        /// Calls the [PunRPC] methods named methodName on this object's components when the target
        /// includes this client; the message comes from the master client.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Sent.Add((this, methodName, target, parameters));
            bool reachesSelf = target != RpcTarget.Others && target != RpcTarget.OthersBuffered
                && (target != RpcTarget.MasterClient || PhotonNetwork.IsMasterClient);
            // The stub runs the RPC locally with the master client as sender, so a non-master
            // client sees "Host" as sender; PUN's local call gives PhotonNetwork.LocalPlayer as
            // sender.
            if (reachesSelf) Receive(methodName, PhotonNetwork.MasterClient, parameters);
        }

        /// <summary>Delivers an RPC to this client as if sender had sent it.</summary>
        public void Receive(string methodName, Player sender, params object[] parameters)
        {
            parameters ??= Array.Empty<object>();
            var info = new PhotonMessageInfo { Sender = sender, photonView = this, SentServerTime = PhotonNetwork.Time };
            bool found = false;
            foreach (var component in GetComponents<MonoBehaviour>())
            {
                for (var type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (method.Name != methodName || !method.IsDefined(typeof(PunRPC))) continue;
                        var declared = method.GetParameters();
                        object[] args = declared.Length == parameters.Length + 1 && declared[declared.Length - 1].ParameterType == typeof(PhotonMessageInfo)
                            ? parameters.Concat(new object[] { info }).ToArray()
                            : parameters;
                        if (declared.Length != args.Length) continue;
                        method.Invoke(component, args);
                        found = true;
                    }
                }
            }
            if (!found) Console.WriteLine($"[Error  :     Photon] RPC method '{methodName}' not found on '{gameObject.name}'");
        }
    }
}
