// Stand-in for REPOLib's patches of the game: registered items and upgrades join StatsManager, and players start their upgrades.
using System.Collections.Generic;
using HarmonyLib;
using REPOLib.Modules;

namespace REPOLib
{
    internal static class Hooks
    {
        private static bool installed;

        internal static void Install()
        {
            if (installed) return;
            installed = true;
            var harmony = new Harmony("REPOLib");
            var statsStart = AccessTools.Method(typeof(StatsManager), "Start");
            if (statsStart != null) harmony.Patch(statsStart, prefix: new HarmonyMethod(typeof(Hooks), nameof(StatsManagerStart)));
            var playerStart = AccessTools.Method(typeof(PlayerAvatar), "Start");
            if (playerStart != null) harmony.Patch(playerStart, postfix: new HarmonyMethod(typeof(Hooks), nameof(PlayerAvatarStart)));
        }

        private static void StatsManagerStart(StatsManager __instance)
        {
            Items.AddTo(__instance);
            foreach (var upgrade in Upgrades.All)
            {
                if (!__instance.dictionaryOfDictionaries.ContainsKey(upgrade.StatKey))
                    __instance.dictionaryOfDictionaries[upgrade.StatKey] = new Dictionary<string, int>();
            }
        }

        private static void PlayerAvatarStart(PlayerAvatar __instance)
        {
            foreach (var upgrade in Upgrades.All) upgrade.Start(__instance);
        }
    }
}
