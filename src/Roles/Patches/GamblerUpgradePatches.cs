using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Events;

namespace SynoRio.Roles.Patches;

/// <summary>Routes a gambler's player upgrades through the host and repeats the
/// upgrade event by the rolled number of levels.</summary>
[HarmonyPatch]
internal static class GamblerUpgradePatches
{
    /// <summary>
    /// Set only while Consume runs, so InvokeUpgradeEvent can tell which upgrade carries
    /// host-rolled levels.
    /// </summary>
    [ThreadStatic] private static ItemUpgrade rolledUpgrade;
    [ThreadStatic] private static int rolledLevels;

    // In multiplayer the gambler's own player upgrade is sent to the host, which
    // rolls the levels instead of applying the upgrade locally.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemToggle), nameof(ItemToggle.ToggleItem))]
    private static bool RouteUpgradeToHost(ItemToggle __instance, bool __0, int __1)
    {
        PlayerAvatar local = PlayerAvatar.instance;
        // __0 is the toggle state and __1 the toggling player's view ID. Only the local gambler
        // turning an item on in a room is rerouted.
        if (!__0 || !SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom || !RoleGameplayRelay.InPlay ||
            local == null || __1 != local.photonView.ViewID ||
            Sender.manager.LocalRole != RoleId.Gambler) return true;
        ItemUpgrade upgrade = __instance.GetComponent<ItemUpgrade>();
        RoleGameplayRelay relay = local.GetComponent<RoleGameplayRelay>();
        if (upgrade == null || !upgrade.isPlayerUpgrade || relay == null) return true;
        relay.RequestGamblerUpgrade(__instance);
        // Skips the original ToggleItem; the host resolves it and returns the levels.
        return false;
    }

    /// <summary>Runs a server-resolved upgrade, substituting the rolled levels for
    /// the PlayerUpgrade events.</summary>
    internal static void Consume(ItemUpgrade upgrade, ItemToggle toggle, int playerId, int levels)
    {
        // Earlier values are restored in finally, so nested or throwing calls leave no stale roll
        // behind.
        ItemUpgrade previousUpgrade = rolledUpgrade;
        int previousLevels = rolledLevels;
        rolledUpgrade = upgrade;
        rolledLevels = levels;
        try { toggle.ToggleItemLogic(true, playerId); }
        finally { rolledUpgrade = previousUpgrade; rolledLevels = previousLevels; }
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(ItemUpgrade), nameof(ItemUpgrade.PlayerUpgrade))]
    private static IEnumerable<CodeInstruction> ReplaceUpgradeEvent(IEnumerable<CodeInstruction> instructions)
    {
        var invoke = AccessTools.Method(typeof(UnityEvent), nameof(UnityEvent.Invoke));
        var apply = AccessTools.Method(typeof(GamblerUpgradePatches), nameof(InvokeUpgradeEvent));
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(invoke))
            {
                // The event is already on the stack; pushing this ItemUpgrade matches
                // InvokeUpgradeEvent's two parameters. Labels and exception blocks move too, so
                // branches still land on the replacement.
                yield return new CodeInstruction(OpCodes.Ldarg_0)
                    .MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                yield return new CodeInstruction(OpCodes.Call, apply);
                continue;
            }
            yield return instruction;
        }
    }

    private static void InvokeUpgradeEvent(UnityEvent upgradeEvent, ItemUpgrade upgrade)
    {
        // In multiplayer the owner is the player who toggled the item; in
        // singleplayer it is the local player.
        ItemToggle toggle = upgrade.GetComponent<ItemToggle>();
        PlayerAvatar owner = SemiFunc.IsMultiplayer() && toggle != null
            ? SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID)
            : PlayerAvatar.instance;
        // Only the upgrade handed to Consume uses rolled levels. In singleplayer a gambler rolls
        // here, and in multiplayer every other case grants 1.
        int levels = 1;
        if (rolledUpgrade == upgrade)
            levels = rolledLevels;
        else if (!SemiFunc.IsMultiplayer() &&
            RoleGameplayRelay.ForRole(owner, RoleId.Gambler) != null)
            levels = RoleTuning.RollUpgradeLevels(UnityEngine.Random.value,
                RoleGameplayRelay.GamblerLuck(owner));
        // A roll of zero runs no upgrade event.
        if (levels == 0) return;
        // For a Regular on the host, note the upgrade total before the events run so
        // the cue plays only when a level really landed. REPOLib upgrades are skipped.
        bool regularFloors = SemiFunc.IsMasterClientOrSingleplayer() && owner != null &&
            (RoleGameplayRelay.ForRole(owner, RoleId.Regular) != null ||
                RoleGameplayRelay.HasShopRole(owner, RoleId.Regular)) &&
            upgrade.GetComponent<REPOLibItemUpgrade>() == null;
        long rolledTotal = regularFloors ? PlayerUpgradeTotal(owner.steamID) : 0;
        RoleGameplayRelay relay = owner != null ? owner.GetComponent<RoleGameplayRelay>() : null;
        // Offsets are lifted while the events rebuild stats and reapplied in finally, even if an
        // event throws.
        bool suspended = relay?.SuspendGamblerStats() == true;
        try { for (int i = 0; i < levels; i++) upgradeEvent.Invoke(); }
        finally { if (suspended) relay.RefreshGamblerStats(); }
        // Cue the onlooker client only when a level really landed.
        if (regularFloors && PlayerUpgradeTotal(owner.steamID) > rolledTotal)
            RoleGameplayRelay.PlayCueOnHost(owner, RoleCue.Upgrade);
    }

    /// <summary>Sum of a player's levels across all player upgrades.</summary>
    private static long PlayerUpgradeTotal(string steamId)
    {
        StatsManager stats = StatsManager.instance;
        if (stats == null || string.IsNullOrEmpty(steamId)) return 0;
        // long keeps the sum over many upgrade tables from overflowing int.
        long total = 0;
        foreach (KeyValuePair<string, Dictionary<string, int>> byName in
            stats.dictionaryOfDictionaries)
        {
            // Only stat tables whose keys start with "playerUpgrade" count toward the total.
            if (!byName.Key.StartsWith("playerUpgrade", StringComparison.Ordinal)) continue;
            if (byName.Value.TryGetValue(steamId, out int level)) total += level;
        }
        return total;
    }
}
