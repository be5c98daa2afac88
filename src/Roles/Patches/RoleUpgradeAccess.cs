/*
 * Harmony prefixes on ItemToggle stop a role-upgrade item from being switched on for a player that
 * GetRestriction rejects; returning false skips the original toggle. Switching off always passes.
 * For role items, the RPC path is handled only by the master client or in singleplayer. There it
 * also checks that the sender owns the recipient avatar and that the upgrade can still be
 * consumed, then tells the other clients through the recipient's relay.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SynoRio.Roles.Patches;

[HarmonyPatch]
internal static class RoleUpgradeAccess
{
    internal enum Restriction
    {
        None,
        LevelOnly,
        WrongRole,
        Unavailable,
        MaxLevel,
        Disabled
    }

    /// <summary>
    /// Priority 800 is above Harmony's default of 400, so this runs before default-priority
    /// prefixes. In multiplayer the recipient comes from the Photon ID argument; in singleplayer it
    /// is the local PlayerAvatar.instance.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(800), HarmonyPatch(typeof(ItemToggle), nameof(ItemToggle.ToggleItem))]
    private static bool CheckRecipient(ItemToggle __instance, bool __0, int __1) => !__0 || CanUse(__instance, SemiFunc.IsMultiplayer() ? SemiFunc.PlayerAvatarGetFromPhotonID(__1) : PlayerAvatar.instance);

    [HarmonyPrefix, HarmonyPatch(typeof(ItemToggle), nameof(ItemToggle.ToggleItemRPC))]
    private static bool CheckRemoteRecipient(ItemToggle __instance, bool __0, int __1, PhotonMessageInfo __2)
    {
        if (!__0) return true;
        var roleId = SynoRioPlugin.GetRoleUpgradeId(__instance.GetComponent<ItemAttributes>()?.item);
        // Non-role items fall back to the same check as the local toggle. Role items return false
        // on clients, so only the master client or singleplayer applies them.
        if (roleId == null) return CheckRecipient(__instance, __0, __1);
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return false;
        var recipient = SemiFunc.PlayerAvatarGetFromPhotonID(__1);
        if (recipient == null || !FromRecipientOwner(__2, recipient) || !CanConsumeRoleUpgrade(__instance, recipient)) return false;
        var photonView = __instance.GetComponent<PhotonView>();
        var relay = recipient.GetComponent<RoleGameplayRelay>();
        // Relayed only when both the item's and the relay's PhotonViews exist with positive view
        // IDs; otherwise the toggle still proceeds without the broadcast.
        if (photonView != null && photonView.ViewID > 0 && relay != null && relay.photonView != null && relay.photonView.ViewID > 0) relay.photonView.RPC(nameof(RoleGameplayRelay.DortedorGamblerUpgradeUseRPC), RpcTarget.Others, photonView.ViewID, 1);
        return true;
    }

    /// <summary>
    /// A missing sender (for example a locally raised call) or a missing owner counts as not
    /// matching.
    /// </summary>
    private static bool FromRecipientOwner(PhotonMessageInfo info, PlayerAvatar recipient)
    {
        var sender = info.Sender;
        var owner = recipient.photonView?.Owner;
        return sender != null && owner != null && sender.ActorNumber == owner.ActorNumber;
    }

    private static bool CanConsumeRoleUpgrade(ItemToggle toggle, PlayerAvatar recipient)
    {
        if (!CanUse(toggle, recipient)) return false;
        var upgrade = toggle.GetComponent<ItemUpgrade>();
        var attributes = toggle.GetComponent<ItemAttributes>();
        var item = attributes?.item;
        // Rejects any non-player upgrade, an upgrade already done, a toggle already on or
        // disabled, or an item without a name, so one item cannot be consumed twice.
        if (upgrade == null || !upgrade.isPlayerUpgrade || upgrade.upgradeDone || toggle.toggleState || toggle.disabled || !toggle.enabled || item?.name == null) return false;
        // && binds tighter than ||, so outside the shop this is true. In the shop the item needs a
        // purchase count above zero.
        return !SemiFunc.RunIsShop() || StatsManager.instance != null && StatsManager.instance.itemsPurchased.TryGetValue(item.name, out var purchased) && purchased > 0;
    }

    internal static bool CanUse(ItemToggle toggle, PlayerAvatar player) => GetRestriction(toggle.GetComponent<ItemAttributes>(), player) == Restriction.None;

    /// <summary>
    /// The checks run in order and the first hit wins. Disabled is checked before MaxLevel, so a
    /// player at level 3 of maximum 3 gets MaxLevel even when the role matches. When the
    /// own-role-only lobby setting is off, only the enable and level checks apply.
    /// </summary>
    internal static Restriction GetRestriction(ItemAttributes? attributes, PlayerAvatar? player)
    {
        var roleId = SynoRioPlugin.GetRoleUpgradeId(attributes?.item);
        if (roleId == null) return Restriction.None;
        if (player == null) return Restriction.Unavailable;
        if (!RoleUpgradeSettings.Enabled(roleId)) return Restriction.Disabled;
        if (RoleUpgradeSettings.Level(player, roleId) >= RoleUpgradeSettings.Maximum(roleId)) return Restriction.MaxLevel;
        if (!LobbySettings.Read<bool>(SynoRioPlugin.Settings.OnlyOwnRoleUpgrades)) return Restriction.None;
        if (!RoleGameplayRelay.InPlay) return Restriction.LevelOnly;
        var role = UpgradePresentation.Role(roleId);
        if (RoleGameplayRelay.ForRole(player, role) != null) return Restriction.None;
        // WrongRole is reported only for a living local player whose known role differs; remote,
        // dead or roleless players get Unavailable.
        return RoleGameplayRelay.Alive(player) && player.isLocal && Sender.manager.LocalRole != RoleId.None && Sender.manager.LocalRole != role ? Restriction.WrongRole : Restriction.Unavailable;
    }
}
