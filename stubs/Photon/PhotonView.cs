// Stand-in for Photon PUN: network views, their ids and RPC dispatch to this client's [PunRPC] methods.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public partial class PhotonView
    {
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private static int lastViewId;
        private int viewId;

        public List<Component> ObservedComponents;
        public ObservableSearch observableSearch;
        public ViewSynchronization Synchronization;

        public int ViewID
        {
            get => viewId;
            set
            {
                if (IsRegistered)
                {
                    views.Remove(viewId);
                }
                viewId = value;
                if (value != 0)
                {
                    views[value] = this;
                }
            }
        }

        // The actor number of the player the view belongs to; 0 for a room object.
        private int ownerActorNr;

        public bool IsRoomView { get; internal set; }
        public object[] InstantiationData { get; internal set; }
        // The player of the room the view belongs to; none for a room object or a player who has left,
        // whose views the master client controls.
        public Player Owner => ownerActorNr == PhotonNetwork.LocalPlayer.ActorNumber ? PhotonNetwork.LocalPlayer
            : PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players.TryGetValue(ownerActorNr, out Player owner) ? owner : null;
        public bool IsMine => !PhotonNetwork.InRoom || (Owner != null ? Owner.IsLocal : PhotonNetwork.IsMasterClient);

        private bool IsRegistered => viewId != 0 && views.TryGetValue(viewId, out PhotonView view) && ReferenceEquals(view, this);

        public static PhotonView Find(int viewID)
        {
            return views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;
        }

        public void TransferOwnership(Player newOwner)
        {
            ownerActorNr = newOwner != null ? newOwner.ActorNumber : 0;
        }

        // A room object made by InstantiateRoomObject.
        internal void MakeRoomView(object[] data)
        {
            ViewID = AllocateViewID();
            IsRoomView = true;
            ownerActorNr = 0;
            InstantiationData = data;
        }

        // This client's views stay its own when its actor number changes as it joins or leaves a room.
        internal static void MoveOwnership(int fromActor, int toActor)
        {
            foreach (PhotonView view in views.Values.Where(view => view != null && view.ownerActorNr == fromActor))
            {
                view.ownerActorNr = toActor;
            }
        }

        internal static int AllocateViewID()
        {
            do
            {
                lastViewId++;
            }
            while (Find(lastViewId) != null);
            return lastViewId;
        }

        // A new view, or a copy still holding its original's id, gets an id of its own; this client
        // made it, so it is this client's.
        private void Awake()
        {
            if (!IsRegistered)
            {
                ViewID = AllocateViewID();
                ownerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;
            }
        }

        private void OnDestroy()
        {
            if (IsRegistered)
            {
                views.Remove(viewId);
            }
        }

        // RPC methods are looked up on every call, so there is no cache to refresh.
        public void RefreshRpcMonoBehaviourCache()
        {
        }

        // The call runs here at once when it reaches this client; what reaches other players is kept in PhotonNetwork.Sent.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool reachesLocal = target != RpcTarget.Others && target != RpcTarget.OthersBuffered
                && (target != RpcTarget.MasterClient || PhotonNetwork.IsMasterClient);
            if (!InRoomFor(methodName))
            {
                return;
            }
            SendToOthers(methodName, parameters, PhotonNetwork.OtherActors(target != RpcTarget.MasterClient, true));
            if (reachesLocal)
            {
                ExecuteRpc(methodName, parameters, PhotonNetwork.LocalPlayer);
            }
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (!InRoomFor(methodName) || targetPlayer == null)
            {
                return;
            }
            SendToOthers(methodName, parameters, PhotonNetwork.OtherActors(false, false, new[] { targetPlayer.ActorNumber }));
            if (targetPlayer.IsLocal)
            {
                ExecuteRpc(methodName, parameters, PhotonNetwork.LocalPlayer);
            }
        }

        // Host side: an RPC another player of the room sent to this view.
        public void ReceiveRpc(Player sender, string methodName, params object[] parameters)
        {
            ExecuteRpc(methodName, parameters, sender);
        }

        private void SendToOthers(string methodName, object[] parameters, int[] actors)
        {
            PhotonNetwork.Send(new SentMessage { ViewID = ViewID, MethodName = methodName, Parameters = parameters, TargetActors = actors });
        }

        private bool InRoomFor(string methodName)
        {
            if (!PhotonNetwork.InRoom)
            {
                Debug.LogWarning($"RPC \"{methodName}\" on view {ViewID} was not sent: not in a room.");
            }
            return PhotonNetwork.InRoom;
        }

        // Runs the matching [PunRPC] method of each behaviour on this object at once; a trailing
        // PhotonMessageInfo parameter gets the sender.
        private void ExecuteRpc(string methodName, object[] parameters, Player sender)
        {
            parameters = parameters ?? new object[0];
            var info = new PhotonMessageInfo(sender, PhotonNetwork.ServerTimestamp, this);
            bool found = false;
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                MethodInfo method = FindRpcMethod(behaviour.GetType(), methodName, parameters, out bool takesInfo);
                if (method == null)
                {
                    continue;
                }
                found = true;
                object[] arguments = takesInfo ? parameters.Append(info).ToArray() : parameters;
                try
                {
                    method.Invoke(behaviour, arguments);
                }
                catch (TargetInvocationException error)
                {
                    ExceptionDispatchInfo.Capture(error.InnerException).Throw();
                }
            }
            if (!found)
            {
                string types = string.Join(", ", parameters.Select(parameter => parameter?.GetType().Name ?? "null"));
                Debug.LogError($"PhotonView {ViewID} on \"{gameObject.name}\" has no [PunRPC] method \"{methodName}\" that takes ({types}).");
            }
        }

        private static MethodInfo FindRpcMethod(Type type, string methodName, object[] parameters, out bool takesInfo)
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.Name != methodName || !method.IsDefined(typeof(PunRPC), true))
                {
                    continue;
                }
                ParameterInfo[] declared = method.GetParameters();
                takesInfo = declared.Length == parameters.Length + 1
                    && declared[parameters.Length].ParameterType == typeof(PhotonMessageInfo);
                if ((declared.Length == parameters.Length || takesInfo) && Fits(declared, parameters))
                {
                    return method;
                }
            }
            takesInfo = false;
            return null;
        }

        private static bool Fits(ParameterInfo[] declared, object[] parameters)
        {
            for (int index = 0; index < parameters.Length; index++)
            {
                Type type = declared[index].ParameterType;
                bool fits = parameters[index] == null
                    ? !type.IsValueType || Nullable.GetUnderlyingType(type) != null
                    : type.IsInstanceOfType(parameters[index]);
                if (!fits)
                {
                    return false;
                }
            }
            return true;
        }
    }

    public partial struct PhotonMessageInfo
    {
        private readonly int timeInt;

        // The view is taken as PUN's constructor takes it; no caller reads it back.
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            timeInt = timestamp;
        }

        public Player Sender { get; }
        public double SentServerTime => timeInt / 1000.0;
        public int SentServerTimestamp => timeInt;
    }
}
