/*
 * Harmony patches on a ShopKeeper's item discount flow for a gambler role. Three transpilers
 * replace the first read of the discount-attempts field with EffectiveAttempts, which caps the
 * value at 2 while the team has a shop gambler. Another transpiler routes every Random.Range(int,
 * int) call in the verdict method through VerdictRoll, which on the host returns 0 for a gambler
 * who still has an unused guarantee and otherwise makes a luck-adjusted roll. A prefix and postfix
 * around discount application compare item value before and after; a drop consumes the guarantee
 * and plays a cue. GamblerShopState records which Steam IDs have used their guarantee, and the
 * host syncs it to clients.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SynoRio.Roles.Patches;

[HarmonyPatch]
internal static class GamblerShopDiscount
{
    /// <summary>
    /// Private ShopKeeper fields, read by name through reflection.
    /// </summary>
    private static readonly FieldInfo ReactPlayer = AccessTools.Field(typeof(ShopKeeper), "itemReactPlayer");
    private static readonly FieldInfo Attempts = AccessTools.Field(typeof(ShopKeeper), "itemDiscountAttempts");

    [HarmonyPatch(typeof(ShopKeeper), "Awake")]
    [HarmonyPostfix]
    private static void AttachState(ShopKeeper __instance)
    {
        if (__instance.GetComponent<GamblerShopState>() == null)
        {
            __instance.gameObject.AddComponent<GamblerShopState>();
        }

        __instance.GetComponent<PhotonView>()?.RefreshRpcMonoBehaviourCache();
    }

    private static GamblerShopState State(ShopKeeper keeper) =>
        keeper.GetComponent<GamblerShopState>()
        ?? keeper.gameObject.AddComponent<GamblerShopState>();

    /// <summary>
    /// True for a shop gambler who has not yet used the guarantee at this keeper.
    /// </summary>
    private static bool Available(ShopKeeper keeper, PlayerAvatar player) =>
        RoleGameplayRelay.IsShopGambler(player) && !State(keeper).Used(player.steamID);

    [HarmonyPatch(typeof(ShopKeeper), "ItemNoticeStart")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> NoticeAttempts(IEnumerable<CodeInstruction> instructions) =>
        GuaranteedAttempt(instructions);

    [HarmonyPatch(typeof(ShopKeeper), "ItemPresentationTargetValid")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> TargetAttempts(IEnumerable<CodeInstruction> instructions) =>
        GuaranteedAttempt(instructions);

    [HarmonyPatch(typeof(ShopKeeper), "TryStartItemDiscount")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> StartAttempts(IEnumerable<CodeInstruction> instructions) =>
        GuaranteedAttempt(instructions);

    /// <summary>
    /// ldfld pops the ShopKeeper and pushes an int. A static call taking a ShopKeeper has the same
    /// stack effect, so the swap keeps the stack balanced. Only the first read is replaced. Labels
    /// and exception blocks move to the call so that branches into that instruction still land.
    /// With no match, the method is unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> GuaranteedAttempt(IEnumerable<CodeInstruction> instructions)
    {
        bool replaced = false;
        MethodInfo effective = AccessTools.Method(typeof(GamblerShopDiscount), nameof(EffectiveAttempts));
        foreach (CodeInstruction instruction in instructions)
        {
            if (!replaced
                && instruction.opcode == OpCodes.Ldfld
                && Equals(instruction.operand, Attempts))
            {
                replaced = true;
                yield return new CodeInstruction(OpCodes.Call, effective)
                    .MoveLabelsFrom(instruction)
                    .MoveBlocksFrom(instruction);
            }
            else
            {
                yield return instruction;
            }
        }
    }

    private static int EffectiveAttempts(ShopKeeper keeper)
    {
        int value = (int)Attempts.GetValue(keeper)!;
        // For example, 5 attempts become 2, and 1 stays 1.
        return RoleGameplayRelay.TeamHasShopGambler ? System.Math.Min(2, value) : value;
    }

    [HarmonyPatch(typeof(ShopKeeper), "ItemVerdictPositiveGet")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> RollVerdict(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo random = AccessTools.Method(
            typeof(Random),
            nameof(Random.Range),
            new[] { typeof(int), typeof(int) });
        MethodInfo roll = AccessTools.Method(typeof(GamblerShopDiscount), nameof(VerdictRoll));
        foreach (CodeInstruction instruction in instructions)
        {
            // The min and max arguments are already on the stack. Pushing this (the ShopKeeper)
            // turns the call into VerdictRoll(min, max, keeper).
            if (instruction.Calls(random))
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0)
                    .MoveLabelsFrom(instruction)
                    .MoveBlocksFrom(instruction);
                yield return new CodeInstruction(OpCodes.Call, roll);
            }
            else
            {
                yield return instruction;
            }
        }
    }

    private static int VerdictRoll(int minimum, int maximum, ShopKeeper keeper)
    {
        PlayerAvatar player = (PlayerAvatar)ReactPlayer.GetValue(keeper)!;
        // Clients and non-gamblers keep the plain random roll.
        if (!SemiFunc.IsMasterClientOrSingleplayer()
            || !RoleGameplayRelay.IsShopGambler(player))
        {
            return Random.Range(minimum, maximum);
        }

        if (Available(keeper, player))
        {
            return 0;
        }

        // The base chance in percent is 100 / (maximum − minimum), so Range(0, 2) gives 50.
        // Gambler luck adjusts it before Dodges compares it against Random.value.
        float baseline = RoleMechanics.GoodChance(100f / (maximum - minimum), RoleGameplayRelay.GamblerLuck(player));
        return RoleMechanics.Dodges(baseline, Random.value) ? 0 : 1;
    }

    [HarmonyPatch(typeof(ShopKeeper), "ItemDiscountApply")]
    [HarmonyPrefix]
    private static void BeforeDiscount(PhysGrabObject ___itemReactObject, out int __state)
    {
        ItemAttributes attributes = ___itemReactObject != null
            ? ___itemReactObject.GetComponent<ItemAttributes>()
            : null;
        __state = attributes != null ? attributes.value : 0;
    }

    [HarmonyPatch(typeof(ShopKeeper), "ItemDiscountApply")]
    [HarmonyPostfix]
    private static void ConsumeGuarantee(
        ShopKeeper __instance,
        PhysGrabObject ___itemReactObject,
        PlayerAvatar ___itemReactPlayer,
        int __state)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()
            || !RoleGameplayRelay.IsShopGambler(___itemReactPlayer))
        {
            return;
        }

        ItemAttributes attributes = ___itemReactObject != null
            ? ___itemReactObject.GetComponent<ItemAttributes>()
            : null;
        if (attributes != null && __state > attributes.value)
        {
            if (Available(__instance, ___itemReactPlayer))
            {
                State(__instance).Consume(___itemReactPlayer.steamID);
            }
            RoleGameplayRelay.PlayCueOnHost(
                ___itemReactPlayer,
                RoleCue.GamblerCoin);
        }
    }
}

/// <summary>
/// Per-shop-keeper record of guarantee use. The host decides, broadcasts new entries, and answers
/// snapshot requests from clients that start later.
/// </summary>
internal sealed class GamblerShopState : MonoBehaviourPunCallbacks
{
    private readonly HashSet<string> used = new();

    internal bool Used(string steamId) => this.used.Contains(steamId);

    /// <summary>
    /// RPCs are sent only in a multiplayer room once the PhotonView has a registered ID.
    /// </summary>
    private bool Networked =>
        SemiFunc.IsMultiplayer()
        && PhotonNetwork.InRoom
        && this.photonView != null
        && this.photonView.ViewID > 0;

    /// <summary>
    /// A client asks the host for the current set as soon as it starts.
    /// </summary>
    private void Start()
    {
        this.photonView?.RefreshRpcMonoBehaviourCache();
        if (this.Networked && !SemiFunc.IsMasterClientOrSingleplayer())
        {
            this.photonView.RPC(
                nameof(this.DortedorGamblerShopSnapshotRequestRPC),
                RpcTarget.MasterClient);
        }
    }

    internal void Consume(string steamId)
    {
        // Only the host records a use. HashSet.Add returns false for an ID that is already stored,
        // so a duplicate is never broadcast.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !this.used.Add(steamId))
        {
            return;
        }

        if (this.Networked)
        {
            this.photonView.RPC(
                nameof(this.DortedorGamblerShopUsedRPC),
                RpcTarget.Others,
                new object[] { new[] { steamId } });
        }
    }

    [PunRPC]
    public void DortedorGamblerShopUsedRPC(string[] steamIds, PhotonMessageInfo info)
    {
        // Accepts only master-sent lists of at most 64 entries. Entries that are empty or longer
        // than 64 characters are skipped.
        if (!SemiFunc.MasterOnlyRPC(info)
            || steamIds == null
            || steamIds.Length > 64)
        {
            return;
        }

        foreach (string steamId in steamIds)
        {
            if (!string.IsNullOrEmpty(steamId) && steamId.Length <= 64)
            {
                this.used.Add(steamId);
            }
        }
    }

    [PunRPC]
    public void DortedorGamblerShopSnapshotRequestRPC(PhotonMessageInfo info)
    {
        // The host sends its full set only to the requester, through the same merge RPC used for
        // single updates.
        if (this.Networked
            && SemiFunc.IsMasterClientOrSingleplayer()
            && info.Sender != null)
        {
            string[] snapshot = new string[this.used.Count];
            this.used.CopyTo(snapshot);
            this.photonView.RPC(
                nameof(this.DortedorGamblerShopUsedRPC),
                info.Sender,
                new object[] { snapshot });
        }
    }
}
