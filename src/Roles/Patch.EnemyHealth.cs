/*
 * Wraps EnemyHealth.DeathImpulseRPC on the host or in singleplayer. The prefix records whether the
 * enemy was alive and its position before the call. If that enemy is dead afterward, the postfix
 * awards every player's ReaperManager at that position.
 */
using HarmonyLib;
using UnityEngine;

namespace SynoRio.Roles;

[HarmonyPatch(typeof(EnemyHealth), nameof(EnemyHealth.DeathImpulseRPC))]
internal static class EnemyHealthPatch
{
    internal struct DeathState
    {
        public bool WasAlive;
        public Vector3 Position;
    }

    [HarmonyPrefix]
    public static void Prefix(EnemyHealth __instance, out DeathState __state)
    {
        __state = default;
        // Already dead enemies and those for which ReaperGnome.IsSummoned is true leave WasAlive
        // false, so they give no award.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || __instance == null ||
            __instance.dead || ReaperGnome.IsSummoned(__instance)) return;

        __state = new DeathState
        {
            WasAlive = true,
            Position = __instance.transform.position
        };
    }

    [HarmonyPostfix]
    public static void Postfix(EnemyHealth __instance, ref DeathState __state)
    {
        // Only an alive-to-dead change during this call counts.
        if (!__state.WasAlive || !__instance.dead || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        foreach (var player in SemiFunc.PlayerGetAll())
            if (player != null)
                player.GetComponent<ReaperManager>()?.AwardFromHost(__state.Position);
    }
}
