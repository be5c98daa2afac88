// Stand-in for Photon PUN: the network entry point; an offline room with this client as its only player.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static partial class PhotonNetwork
    {
        // Prefabs that mods register for InstantiateRoomObject by id; ids not found here are asked of Resources.
        public static readonly Dictionary<string, GameObject> PrefabPool = new Dictionary<string, GameObject>();

        private static readonly List<MonoBehaviourPunCallbacks> callbackTargets = new List<MonoBehaviourPunCallbacks>();
        private static bool offlineMode;

        public static Player LocalPlayer { get; } = new Player();
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => LocalPlayer.IsMasterClient;
        public static Player MasterClient =>
            CurrentRoom != null && CurrentRoom.Players.TryGetValue(CurrentRoom.MasterClientId, out Player master) ? master : null;

        /// <summary>
        /// Unlike PUN, whose Time follows the server clock shared by all clients, this is Unity's
        /// local Time.time, and ServerTimestamp is only that value in milliseconds.
        /// </summary>
        public static double Time => UnityEngine.Time.time;
        public static int ServerTimestamp => (int)(Time * 1000.0);

        // Setting it creates and joins the offline room (the local player is actor 1 and master client);
        // clearing it leaves the room.
        public static bool OfflineMode
        {
            get => offlineMode;
            set
            {
                if (value == offlineMode)
                {
                    return;
                }
                offlineMode = value;
                if (value)
                {
                    // In PUN, turning offline mode on only reports OnConnectedToMaster and a room
                    // must still be created, while here the room is joined at once and
                    // OnJoinedRoom is called.
                    SetLocalActor(1);
                    CurrentRoom = new Room { MasterClientId = 1 };
                    CurrentRoom.Players.Add(1, LocalPlayer);
                    foreach (MonoBehaviourPunCallbacks target in CallbackTargets())
                    {
                        target.OnJoinedRoom();
                    }
                }
                else
                {
                    CurrentRoom = null;
                    SetLocalActor(-1);
                    foreach (MonoBehaviourPunCallbacks target in CallbackTargets())
                    {
                        target.OnLeftRoom();
                    }
                }
            }
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!InRoom)
            {
                Debug.LogError($"InstantiateRoomObject(\"{prefabName}\") needs a room.");
                return null;
            }
            if (!PrefabPool.TryGetValue(prefabName, out GameObject prefab))
            {
                prefab = Resources.Load<GameObject>(prefabName);
            }
            if (prefab == null)
            {
                Debug.LogError($"InstantiateRoomObject: no prefab \"{prefabName}\" is registered or in Resources.");
                return null;
            }
            // The copy is made inactive so that its views hold their id and data before Awake runs.
            bool wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            prefab.SetActive(wasActive);
            foreach (PhotonView view in instance.GetComponentsInChildren<PhotonView>(true))
            {
                view.MakeRoomView(data);
            }
            instance.SetActive(true);
            return instance;
        }

        public static void Destroy(GameObject targetGo)
        {
            // This is a plain Unity Destroy, whereas PUN's Destroy also removes the networked
            // object on the other clients.
            UnityEngine.Object.Destroy(targetGo);
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                Debug.LogWarning($"RaiseEvent({eventCode}) was not sent: not in a room.");
                return false;
            }
            RaiseEventOptions options = raiseEventOptions ?? new RaiseEventOptions();
            Send(new SentMessage
            {
                EventCode = eventCode,
                Content = eventContent,
                TargetActors = OtherActors(options.TargetActors == null && options.Receivers != ReceiverGroup.MasterClient,
                    options.TargetActors == null && options.Receivers == ReceiverGroup.MasterClient, options.TargetActors),
            });
            bool reachesLocal = options.TargetActors != null
                ? Array.IndexOf(options.TargetActors, LocalPlayer.ActorNumber) >= 0
                : options.Receivers == ReceiverGroup.All || options.Receivers == ReceiverGroup.MasterClient && IsMasterClient;
            if (reachesLocal)
            {
                var photonEvent = new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber };
                // PUN hands an event meant for this client back later, to every registered
                // IOnEventCallback, but here it runs at once inside RaiseEvent and reaches only
                // callback targets that implement that interface.
                foreach (MonoBehaviourPunCallbacks target in CallbackTargets())
                {
                    if (target is IOnEventCallback listener)
                    {
                        listener.OnEvent(photonEvent);
                    }
                }
            }
            return true;
        }

        // This client's actor number in its room (-1 out of one); the views it made go with it.
        private static void SetLocalActor(int actor)
        {
            PhotonView.MoveOwnership(LocalPlayer.ActorNumber, actor);
            LocalPlayer.ActorNumber = actor;
        }

        internal static void AddCallbackTarget(MonoBehaviourPunCallbacks target)
        {
            if (!callbackTargets.Contains(target))
            {
                callbackTargets.Add(target);
            }
        }

        internal static void RemoveCallbackTarget(MonoBehaviourPunCallbacks target)
        {
            callbackTargets.Remove(target);
        }

        // A copy, so that a callback may enable or disable targets.
        internal static MonoBehaviourPunCallbacks[] CallbackTargets()
        {
            return callbackTargets.ToArray();
        }
    }
}
