using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace SynoRio.Roles.Patches;

/// <summary>
/// Which role upgrades the shop stocks. A role upgrade is left out when role upgrades are off or
/// that upgrade is disabled, and, with OnlyTeamRoleUpgradesInShop, when its role is not in the
/// team's pool. Regular upgrades and items always stay. Rerolls use the same rules
/// (UpgradeStandPatch).
/// </summary>
[HarmonyPatch(typeof(ShopManager))]
internal static class ShopManagerPatch
{
    [HarmonyPatch("GetAllItemsFromStatsManager")]
    [HarmonyPostfix]
    private static void FilterStock(List<Item> ___potentialItems, List<Item> ___potentialItemUpgrades)
    {
        Filter(___potentialItems);
        Filter(___potentialItemUpgrades);
    }

    /// <summary>
    /// The list is filtered in place, so the shop keeps its own list object.
    /// </summary>
    private static void Filter(List<Item> items)
    {
        var kept = UpgradeStandPatch.FilterRerollItems(items).ToList();
        items.Clear();
        items.AddRange(kept);
    }

    internal static bool IsDisabledUpgrade(Item item)
    {
        string id = SynoRioPlugin.GetRoleUpgradeId(item);
        return id != null && (!LobbySettings.Read<bool>(SynoRioPlugin.Settings.EnableRoleUpgrades!)
            || !RoleUpgradeSettings.Enabled(id));
    }

    internal static bool OutsideTeam(Item item, HashSet<RoleId> roles)
    {
        string id = SynoRioPlugin.GetRoleUpgradeId(item);
        return id != null && !roles.Contains(UpgradePresentation.Role(id));
    }
}
