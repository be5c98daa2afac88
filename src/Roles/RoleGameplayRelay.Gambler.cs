/*
 * Computes the Gambler role's roll modifiers and sends a manual roll from the local player to the
 * host. The modifiers apply only in play and only while the relay's remembered scene is the active
 * one; otherwise they fall back to neutral values. A host rolls at once. A client sends its
 * sentRevision to the master client, which rolls only if that matches the role revision it last
 * accepted. StartGamblerRoll rolls the die, counts manual rolls, begins a reveal 0.75 seconds
 * ahead on the shared clock and broadcasts it.
 */
using SynoRio.Roles.Patches;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SynoRio.Roles;

internal sealed partial class RoleGameplayRelay
{
    /// <summary>
    /// Online, Photon's shared clock keeps reveal times aligned across clients; offline, local game
    /// time is used.
    /// </summary>
    internal static double GamblerTime => Networked ? PhotonNetwork.Time : Time.time;
    internal bool GamblerDoubleStatsActive=>GamblerUpgradeBonusMultiplier>=2;
    /// <summary>
    /// HalfStats gives 0.5 and DoubleStats gives 2; any other roll, or being out of play or in
    /// another scene, gives 1.
    /// </summary>
    internal float GamblerUpgradeBonusMultiplier=>
        InPlay&&scene==SceneManager.GetActiveScene()?gamblerStatRoll==GamblerRoll.HalfStats?0.5f:
        gamblerStatRoll==GamblerRoll.DoubleStats?2f:1f:1f;
    internal bool GamblerShatterNegativeActive=>InPlay&&scene==SceneManager.GetActiveScene()&&gamblerShatterNegative;
    internal bool GamblerDoubleValueCooldownActive=>InPlay&&scene==SceneManager.GetActiveScene()&&gamblerDoubleValueCooldown;
    internal static bool IsGamblerDoubleStatsActive(PlayerAvatar? player)
        =>(player!=null?player.GetComponent<RoleGameplayRelay>():null) is {} relay&&relay!=null&&relay.GamblerDoubleStatsActive;

    private bool CanRequestGambler()=>avatar==PlayerAvatar.instance&&avatar.isLocal&&Alive(avatar)&&
        HasAssignedRole(avatar,RoleId.Gambler);

    internal void RequestGamblerRoll()
    {
        if(!CanRequestGambler()||!CanRollAgain)return;
        if(Host){RollGamblerOnHost();return;}
        if(Networked&&photonView.IsMine&&photonView.ViewID>0)
            photonView.RPC(nameof(DortedorGamblerRollRequestRPC),RpcTarget.MasterClient,sentRevision);
    }

    [PunRPC]
    public void DortedorGamblerRollRequestRPC(int revision,PhotonMessageInfo info)
    {
        if(!Host||!IsOwner(info))return;
        EnsureScene();
        // A revision mismatch means the request predates the role state the host holds, so no roll
        // happens.
        if(revision==receivedRevision)RollGamblerOnHost();
    }

    internal bool GamblerRollsExhausted=>gamblerRolls>=RoleTuning.GamblerRollLimit.IntValue;
    /// <summary>
    /// A new roll needs rolls left, no pending restart or reroll, and either no roll yet or the
    /// last one resolved.
    /// </summary>
    private bool CanRollAgain=>!GamblerRollsExhausted&&gamblerRestartAt==0&&!gamblerRerollPending&&gamblerRerollAt==0&&
        (gamblerRoll==GamblerRoll.None||gamblerResolved);
    internal bool CanUseGamblerRoll=>
        CanRequestGambler()&&CanRollAgain&&SynoRio.Roles.Patches.GamblerWorld.CanRoll;
    internal bool GamblerRollActive=>gamblerRoll!=GamblerRoll.None&&!gamblerResolved;
    private int RollGamblerDie()=>GamblerDice.Roll(Random.value,
        RoleUpgradeSettings.Level(avatar,"SyvoLorLoadedDice"),GamblerUpgradeBonusMultiplier);

    private void RollGamblerOnHost()
    {
        if(gamblerRerollPending||gamblerRerollAt>0)return;
        StartGamblerRoll(true);
    }

    private bool StartGamblerRoll(bool manual)
    {
        // Only the relay that ForRole confirms as this player's Gambler may roll.
        if(ForRole(avatar,RoleId.Gambler)!=this||!SynoRio.Roles.Patches.GamblerWorld.CanRoll)return false;
        if(manual&&!CanRollAgain)return false;
        int outcome=RollGamblerDie();
        int showId=gamblerShowId+1;
        // Only manual rolls count toward GamblerRollLimit; the show id advances by one for every
        // roll.
        if(manual)gamblerRolls++;
        BeginGamblerRoll(showId,outcome,GamblerTime+0.75,0,true);
        SendGamblerRoll(null);
        return true;
    }
}
