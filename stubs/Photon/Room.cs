// Stand-in for Photon.Realtime: the players, the room and the event options.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public partial class Player
    {
        public int ActorNumber { get; internal set; } = -1;
        // No player is ever away.
        public bool IsInactive => false;
        public bool IsLocal => this == PhotonNetwork.LocalPlayer;
        public bool IsMasterClient => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            Hashtable changed = CustomProperties.Merge(propertiesToSet);
            if (PhotonNetwork.InRoom)
            {
                foreach (MonoBehaviourPunCallbacks target in PhotonNetwork.CallbackTargets())
                {
                    target.OnPlayerPropertiesUpdate(this, changed);
                }
            }
            return true;
        }
    }

    public partial class Room
    {
        internal int MasterClientId;
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            // PUN also reports room property changes through OnRoomPropertiesUpdate, but this stub
            // calls no callback.
            CustomProperties.Merge(propertiesToSet);
            return true;
        }
    }

    public partial class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }
}
