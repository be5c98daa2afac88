/*
 * Sets a player avatar's maximum and current health from a Photon RPC, found by Steam ID.
 */
using Photon.Pun;
using UnityEngine;

namespace SynoRio.Roles.Patches
{
    public class HealthManager : MonoBehaviour
    {
        internal PhotonView photonView;
        private void Start()
        {
            // Cached once here, so it stays null until Start has run.
            photonView = GetComponent<PhotonView>();
        }

        [PunRPC]
        internal void setHealthRPC(string steamID, int maxHealth, int health, PhotonMessageInfo info = default)
        {
            PlayerAvatar target = SemiFunc.PlayerAvatarGetFromSteamID(steamID);
            // In multiplayer, values sent by anyone other than the avatar's owner are ignored. An
            // unknown Steam ID changes nothing.
            if (target != null && (!SemiFunc.IsMultiplayer() || target.photonView.Owner == info.Sender))
            {
                target.playerHealth.maxHealth = maxHealth;
                target.playerHealth.health = health;
            }
        }

    }
}
