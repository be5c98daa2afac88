// Stand-in for Photon PUN: online rooms this client shares with other players. The host plays the
// server and the other clients: players join and leave, what this client sends them is kept, and
// what they send is handed in (stand-in-only API).
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace Photon.Pun
{
    // A message this client sent to other players: an RPC on a view, or an event.
    public sealed class SentMessage
    {
        public int ViewID;
        public string MethodName;
        public object[] Parameters;
        public byte EventCode;
        public object Content;
        public int[] TargetActors;
    }

    public static partial class PhotonNetwork
    {
        private static readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();

        // Host side: what this client sent to the other players of its rooms, oldest first.
        public static readonly List<SentMessage> Sent = new List<SentMessage>();

        // Joins the named online room, made if it does not exist; its first player is the master client.
        public static bool JoinOrCreateRoom(string roomName)
        {
            if (InRoom)
            {
                return false;
            }
            if (!rooms.TryGetValue(roomName, out Room room))
            {
                room = new Room { Name = roomName };
                rooms.Add(roomName, room);
            }
            SetLocalActor(room.AddPlayer(LocalPlayer));
            CurrentRoom = room;
            foreach (MonoBehaviourPunCallbacks target in CallbackTargets())
            {
                target.OnJoinedRoom();
            }
            return true;
        }

        // The server keeps a room while players are in it and passes the master client on.
        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (!InRoom || offlineMode)
            {
                return false;
            }
            Room room = CurrentRoom;
            CurrentRoom = null;
            room.RemovePlayer(LocalPlayer);
            if (room.Players.Count == 0)
            {
                rooms.Remove(room.Name);
            }
            SetLocalActor(-1);
            foreach (MonoBehaviourPunCallbacks target in CallbackTargets())
            {
                target.OnLeftRoom();
            }
            return true;
        }

        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (!InRoom || !IsMasterClient || masterClientPlayer == null || !CurrentRoom.Players.ContainsKey(masterClientPlayer.ActorNumber))
            {
                return false;
            }
            CurrentRoom.SwitchMaster(masterClientPlayer.ActorNumber);
            return true;
        }

        // Host side: an event another player of the room raised reaches this client.
        public static void ReceiveEvent(Player sender, byte eventCode, object eventContent)
        {
            var photonEvent = new EventData { Code = eventCode, CustomData = eventContent, Sender = sender.ActorNumber };
            foreach (MonoBehaviourPunCallbacks target in CallbackTargets())
            {
                if (target is IOnEventCallback listener)
                {
                    listener.OnEvent(photonEvent);
                }
            }
        }

        // The other players a message reaches: all of them, the master client, or the listed actors.
        internal static int[] OtherActors(bool all, bool master, int[] actors = null)
        {
            if (!InRoom)
            {
                return new int[0];
            }
            return CurrentRoom.Players.Keys.Where(actor => actor != LocalPlayer.ActorNumber
                && (all || master && actor == CurrentRoom.MasterClientId || actors != null && actors.Contains(actor))).ToArray();
        }

        internal static void Send(SentMessage message)
        {
            if (message.TargetActors.Length > 0)
            {
                Sent.Add(message);
            }
        }
    }
}

namespace Photon.Realtime
{
    public partial class Room
    {
        public string Name { get; internal set; }
        private int lastActorNumber;

        internal int AddPlayer(Player player)
        {
            int actor = ++lastActorNumber;
            Players.Add(actor, player);
            if (Players.Count == 1)
            {
                MasterClientId = actor;
            }
            return actor;
        }

        // A player leaves; if it was the master client, the player who joined first takes over.
        // Host side: another player's client leaves this room.
        public void RemovePlayer(Player player)
        {
            Players.Remove(player.ActorNumber);
            if (player.ActorNumber == MasterClientId && Players.Count > 0)
            {
                SwitchMaster(Players.Keys.Min());
            }
        }

        internal void SwitchMaster(int actor)
        {
            MasterClientId = actor;
            if (PhotonNetwork.CurrentRoom != this)
            {
                return;
            }
            foreach (MonoBehaviourPunCallbacks target in PhotonNetwork.CallbackTargets())
            {
                target.OnMasterClientSwitched(Players[actor]);
            }
        }

        // Host side: another player's client joins this room.
        public Player AddRemotePlayer()
        {
            var player = new Player();
            player.ActorNumber = AddPlayer(player);
            if (PhotonNetwork.CurrentRoom == this)
            {
                foreach (MonoBehaviourPunCallbacks target in PhotonNetwork.CallbackTargets())
                {
                    target.OnPlayerEnteredRoom(player);
                }
            }
            return player;
        }
    }
}
