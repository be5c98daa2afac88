/*
 * Runs after REPOLib's StatsManager patches. Before Start it makes sure the role upgrade
 * dictionaries and two extra per-key count dictionaries exist. After RunStartStats it clears shop
 * roles and reattaches the registered upgrade dictionaries.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Commands;
using UnityEngine;

namespace SynoRio.Roles.Patches;

/// <summary>Registers role upgrade dictionaries after REPOLib.</summary>
[HarmonyPatch(typeof(StatsManager))]
[HarmonyAfter("REPOLib")]
internal static class StatsManagerPatch
{
    [HarmonyPrefix]
    [HarmonyPatch(nameof(StatsManager.Start))]
    private static void StatsPrefix(StatsManager __instance)
    {
        SynoRioPlugin.EnsureRoleUpgradeDictionaries(__instance);
        // TryAdd keeps an existing dictionary and its counts, so running Start again wipes
        // nothing.
        __instance.dictionaryOfDictionaries.TryAdd("syvoLorReaperSouls", new Dictionary<string, int>());
        __instance.dictionaryOfDictionaries.TryAdd("syvoLorGamblerExtraLives", new Dictionary<string, int>());
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(StatsManager.RunStartStats))]
    private static void RunStartStatsPostfix()
    {
        RoleGameplayRelay.ClearShopRoles();
        SynoRioPlugin.AttachRegisteredUpgradeDictionaries();
    }
}
