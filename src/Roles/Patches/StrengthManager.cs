/*
 * Sets a player avatar's grab strength, found by Steam ID, when the RPC arrives.
 */
using REPOLib.Commands;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SynoRio.Roles.Patches;

public class StrengthManager : MonoBehaviour
{
    internal PhotonView photonView;
    private void Start()
    {
        this.photonView = GetComponent<PhotonView>();
    }
    [PunRPC]
    internal void setStrengthRPC(string steamID, float newStrength, PhotonMessageInfo info = default)
    {
        var target = SemiFunc.PlayerAvatarGetFromSteamID(steamID);
        // In multiplayer, only the owner of the target avatar may change its strength; offline,
        // the ownership check is skipped because info is left at default.
        if (target != null && (!SemiFunc.IsMultiplayer() || target.photonView.Owner == info.Sender)) RegularUpgradePatches.SetGrabStrength(target, newStrength);
    }
}
