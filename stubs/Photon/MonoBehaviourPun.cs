// Stand-in for Photon PUN: the base behaviours that reach their PhotonView and receive the room's callbacks.
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public partial class MonoBehaviourPun
    {
        private PhotonView pvCache;

        public PhotonView photonView
        {
            get
            {
                // The view on this object or the nearest parent, as PUN looks it up.
                for (Transform node = transform; pvCache == null && node != null; node = node.parent)
                {
                    pvCache = node.GetComponent<PhotonView>();
                }
                return pvCache;
            }
        }
    }

    // Registered as a callback target while enabled; events reach those that implement IOnEventCallback.
    public partial class MonoBehaviourPunCallbacks
    {
        public virtual void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);
        }

        public virtual void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
    }
}
