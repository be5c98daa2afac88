/*
 * Carries out gambler roll results in the game world on the host or in single player: it doubles
 * the extraction quota now or defers the doubling, spawns a protected money bag, or spawns a
 * random cosmetic prize. Spawned objects carry a tag in their Photon instantiation data, and Start
 * patches on every client read the tag back to add marker components and bag protection. Prefix
 * and postfix patches on ExtractRPC count extracted prize cosmetics per round, and a transpiler
 * raises the cosmetic extraction limit by that count. A prefix on HaulGoalSet applies any deferred
 * quota multiplier. Separate helpers reroute sprint speed, charge health for rerolls and heal the
 * team.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace SynoRio.Roles.Patches;

[HarmonyPatch]
static class GamblerWorld
{
    /// <summary>
    /// Counts prize cosmetics extracted, keyed weakly by RoundDirector, so a new director starts at
    /// zero without clearing anything.
    /// </summary>
    private static readonly ConditionalWeakTable<RoundDirector, PrizeTracker> PrizeCounters = new();
    private static readonly Action<ExtractionPoint, int> SetExtractionQuota =
        AccessTools.MethodDelegate<Action<ExtractionPoint, int>>(
            AccessTools.Method(typeof(ExtractionPoint), "HaulGoalSet"));
    private static readonly AccessTools.FieldRef<ExtractionPoint, bool> ExtractionTubeHit =
        AccessTools.FieldRefAccess<ExtractionPoint, bool>("tubeHit");
    /// <summary>
    /// Holds a quota multiplier that waits for the next HaulGoalSet on the current extraction point
    /// when DoubleQuota cannot apply it at once.
    /// </summary>
    private static readonly ConditionalWeakTable<RoundDirector, PendingQuota> PendingQuotas = new();
    private static readonly AccessTools.FieldRef<SurplusValuable, float> SurplusProtectionTime =
        AccessTools.FieldRefAccess<SurplusValuable, float>("indestructibleTimer");
    private static readonly AccessTools.FieldRef<PlayerHealth, float> InvincibleTimer =
        AccessTools.FieldRefAccess<PlayerHealth, float>("invincibleTimer");
    /// <summary>
    /// Multiplier starts at 1 and doubles once per deferred roll, so two deferred rolls give 4.
    /// </summary>
    private sealed class PendingQuota { internal int Multiplier = 1; }
    private sealed class PrizeTracker { internal int Extracted; }
    private const string MoneyBagTag = "SyvoLor.GamblerMoneyBag";
    private const string CosmeticPrizeTag = "SyvoLor.GamblerCosmeticPrize";

    /// <summary>
    /// A roll is allowed only in the main game state, once the level is generated and the round has
    /// a positive haul goal and at least one extraction point.
    /// </summary>
    internal static bool CanRoll
        => LevelGenerator.Instance != null
           && LevelGenerator.Instance.Generated
           && RoundDirector.instance != null
           && RoundDirector.instance.haulGoal > 0
           && RoundDirector.instance.extractionPoints > 0
           && GameDirector.instance != null
           && GameDirector.instance.currentState == GameDirector.gameState.Main;
    /// <summary>
    /// Bag value is twice the active point's goal, or twice the round goal split evenly over
    /// points. For example, an active goal of 3000 gives 6000, and with no active point, 9000 over
    /// 3 points gives 6000. With no round or zero points it is 0.
    /// </summary>
    internal static int MoneyBagValue
    {
        get
        {
            RoundDirector round = RoundDirector.instance;
            if (round == null) return 0;
            ExtractionPoint current = round.extractionPointCurrent;
            int amount = round.extractionPointActive
                         && current != null
                         && current.haulGoal > 0
                ? current.haulGoal
                : round.extractionPoints > 0
                    ? round.haulGoal / round.extractionPoints
                    : 0;
            return Twice(amount);
        }
    }

    /// <summary>
    /// Doubles in long and clamps, so 1,500,000,000 becomes int.MaxValue instead of wrapping
    /// negative.
    /// </summary>
    private static int Twice(int amount) => (int)Math.Min(amount * 2L, int.MaxValue);

    /// <summary>
    /// Finds the pattern ldarg.0, ldfld SprintSpeed, ldarg.0, ldfld SprintSpeedLerp, call
    /// Mathf.Lerp. It replaces only the SprintSpeed load with a call to SprintSpeedFor, which takes
    /// the PlayerController already on the stack. Code with no match, or with the helper not found,
    /// comes back unchanged.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> ScaleRoleSprintLerp(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        var roleSprintSpeed = AccessTools.Method(typeof(RoleGameplayRelay), nameof(RoleGameplayRelay.SprintSpeedFor));
        if (roleSprintSpeed == null) return code;
        for (int i = 0; i < code.Count; i++)
        {
            CodeInstruction instruction = code[i];
            if (instruction.opcode != OpCodes.Ldfld) continue;
            // The i < 1 and i + 3 bounds checks come before any neighbour index, so the pattern
            // test never reads outside the list.
            if (instruction.operand is not FieldInfo sprintSpeed
                || sprintSpeed.DeclaringType != typeof(PlayerController)
                || sprintSpeed.Name != nameof(PlayerController.SprintSpeed)
                || i < 1
                || i + 3 >= code.Count
                || code[i - 1].opcode != OpCodes.Ldarg_0
                || code[i + 1].opcode != OpCodes.Ldarg_0
                || code[i + 2].opcode != OpCodes.Ldfld
                || code[i + 2].operand is not FieldInfo sprintLerp
                || sprintLerp.DeclaringType != typeof(PlayerController)
                || sprintLerp.Name != nameof(PlayerController.SprintSpeedLerp)
                || code[i + 3].opcode != OpCodes.Call
                || code[i + 3].operand is not MethodInfo lerp
                || lerp.DeclaringType != typeof(Mathf)
                || lerp.Name != nameof(Mathf.Lerp))
                continue;

            // Labels and exception blocks move to the new call so branches into this spot still
            // land on it.
            code[i] = new CodeInstruction(OpCodes.Call, roleSprintSpeed)
                .MoveLabelsFrom(instruction)
                .MoveBlocksFrom(instruction);
        }
        return code;
    }

    /// <summary>
    /// After each ValuableDirector.instance.CosmeticWorldObjectLevelLoopsClampedGet() call, it
    /// pushes the cosmetic and calls AdjustCosmeticExtractionLimit, which replaces the limit left
    /// on the stack.
    /// </summary>
    [HarmonyPatch(typeof(CosmeticWorldObject), nameof(CosmeticWorldObject.ExtractRPC))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> AdjustCosmeticExtractionLimitCall(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        var helper = AccessTools.Method(typeof(GamblerWorld), nameof(AdjustCosmeticExtractionLimit));
        if (helper == null) return code;
        for (int i = 0; i < code.Count; i++)
        {
            CodeInstruction instruction = code[i];
            if ((instruction.opcode != OpCodes.Callvirt && instruction.opcode != OpCodes.Call)
                || instruction.operand is not MethodInfo method
                || method.DeclaringType != typeof(ValuableDirector)
                || method.Name != nameof(ValuableDirector.CosmeticWorldObjectLevelLoopsClampedGet)
                || i < 1
                || code[i - 1].opcode != OpCodes.Ldsfld
                || code[i - 1].operand is not FieldInfo instance
                || instance.DeclaringType != typeof(ValuableDirector)
                || instance.Name != nameof(ValuableDirector.instance))
                continue;

            code.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
            code.Insert(i + 2, new CodeInstruction(OpCodes.Call, helper));
            // Skips the two inserted instructions so they are not scanned again.
            i += 2;
        }
        return code;
    }

    /// <summary>
    /// Prize cosmetics get no limit. Other cosmetics get the limit plus the prizes already
    /// extracted this round, so prizes take no normal slots. For example, a limit of 3 with 2
    /// prizes extracted gives 5, clamped through long.
    /// </summary>
    internal static int AdjustCosmeticExtractionLimit(int limit, CosmeticWorldObject self)
    {
        if (self != null && IsPrizeCosmetic(self))
            return int.MaxValue;
        RoundDirector round = RoundDirector.instance;
        if (round == null) return limit;
        int extracted = PrizeTrackerFor(round).Extracted;
        return (int)Math.Min(limit + (long)extracted, int.MaxValue);
    }

    /// <summary>
    /// Runs only on the host or in single player; reward is used only for MoneyBag, and other
    /// results do nothing here.
    /// </summary>
    internal static void ApplyWorldRoll(PlayerAvatar player, GamblerRoll result, int reward)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (result == GamblerRoll.DoubleQuota)
            DoubleQuota(RoundDirector.instance);
        else if (result == GamblerRoll.MoneyBag)
            SpawnMoneyBag(player, reward);
        else if (result == GamblerRoll.Cosmetic)
            SpawnCosmetic(player);
    }

    /// <summary>
    /// Doubles the goal now when the point is in the state range from ValuableCheckOld to
    /// ManualCompleteSetup, in OverchargeWait, or Complete before the tube was hit. The range test
    /// depends on the declaration order of ExtractionPoint.State.
    /// </summary>
    private static void DoubleQuota(RoundDirector round)
    {
        var current = round.extractionPointCurrent;
        bool pointReady = round.extractionPointActive
                          && current != null
                          && current.haulGoal > 0;
        bool applyNow = pointReady
                        && ((current.currentState >= ExtractionPoint.State.ValuableCheckOld
                                && current.currentState <= ExtractionPoint.State.ManualCompleteSetup)
                            || current.currentState == ExtractionPoint.State.OverchargeWait
                            || (current.currentState == ExtractionPoint.State.Complete
                                && !ExtractionTubeHit(current)));
        if (applyNow)
        {
            SetExtractionQuota(current, Twice(current.haulGoal));
            return;
        }

        // Deferred doubling stacks: 1 becomes 2, then 4 on a second roll, until ApplyPendingQuota
        // uses it.
        var pending = PendingQuotas.GetValue(round, static _ => new PendingQuota());
        pending.Multiplier = Twice(pending.Multiplier);
    }

    /// <summary>
    /// Multiplies the goal passed to HaulGoalSet, but only for the current point on the host. For
    /// example, 2000 with a multiplier of 4 becomes 8000. The entry is removed first so it applies
    /// once.
    /// </summary>
    [HarmonyPatch(typeof(ExtractionPoint), "HaulGoalSet")]
    [HarmonyPrefix]
    private static void ApplyPendingQuota(ExtractionPoint __instance, ref int __0)
    {
        RoundDirector round = RoundDirector.instance;
        if (round == null
            || round.extractionPointCurrent != __instance
            || !SemiFunc.IsMasterClientOrSingleplayer()
            || !PendingQuotas.TryGetValue(round, out var pending)) return;
        PendingQuotas.Remove(round);
        __0 = (int)Math.Min(__0 * (long)pending.Multiplier, int.MaxValue);
    }

    /// <summary>
    /// Flattens the aim direction onto the ground plane and falls back to the body's forward when
    /// looking almost straight up or down. It places the point 1.5 units ahead at 0.6 height, or
    /// 0.25 short of an obstruction with a minimum of 0.1, so a hit at 1.0 gives 0.75.
    /// </summary>
    private static Vector3 InFrontOf(PlayerAvatar player)
    {
        Transform aim = player.PlayerVisionTarget != null
            ? player.PlayerVisionTarget.VisionTransform
            : player.transform;
        Vector3 forward = Vector3.ProjectOnPlane(aim.forward, Vector3.up);
        if (forward.sqrMagnitude < 0.001f) forward = player.transform.forward;
        forward.Normalize();

        Vector3 origin = player.transform.position + Vector3.up * 0.6f;
        float distance = 1.5f;
        if (Physics.Raycast(origin, forward, out RaycastHit hit, distance,
            SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
        {
            distance = Mathf.Max(0.1f, hit.distance - 0.25f);
        }
        return origin + forward * distance;
    }

    private static void SpawnMoneyBag(PlayerAvatar player, int reward)
    {
        GameObject template = AssetManager.instance.surplusValuableSmall;
        if (template == null || reward <= 0) return;
        Vector3 position = InFrontOf(player);

        // Reward and tag travel as instantiation data so InitializeNetworkMoneyBag protects the
        // bag on every client; single player protects it directly.
        if (SemiFunc.IsMultiplayer())
        {
            PhotonNetwork.InstantiateRoomObject(
                "Valuables/" + template.name, position, Quaternion.identity, 0,
                new object[] { MoneyBagTag, reward });
        }
        else
        {
            GameObject bag = UnityEngine.Object.Instantiate(template, position, Quaternion.identity);
            if (bag.GetComponent<ValuableObject>() is { } local)
                ProtectMoneyBag(local, reward);
        }
    }

    private static void SpawnCosmetic(PlayerAvatar player)
    {
        var director = ValuableDirector.instance;
        if (player == null || director == null) return;
        ValuableDirector.CosmeticWorldObjectSetup chosen = null;
        int available = 0;
        // Reservoir sampling over valid setups: the n-th valid one replaces the choice with
        // probability 1/n, so each valid setup ends up equally likely without building a list.
        foreach (var setup in director.cosmeticWorldObjectSetups)
        {
            if (setup?.prefab == null || !setup.prefab.IsValid()) continue;
            var asset = setup.prefab.Prefab;
            if (asset == null || asset.GetComponent<CosmeticWorldObject>() == null) continue;
            available++;
            if (UnityEngine.Random.Range(0, available) == 0) chosen = setup;
        }
        if (chosen == null)
        {
            SynoRioPlugin.Logger.LogWarning("Gambler cosmetic roll found no available vanilla cosmetic world prefab.");
            return;
        }

        Vector3 flatForward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
        if (flatForward.sqrMagnitude < 0.001f) flatForward = Vector3.forward;
        Quaternion rotation = Quaternion.LookRotation(flatForward.normalized);
        Vector3 position = InFrontOf(player);
        // In multiplayer the tag in instantiation data lets MarkNetworkPrizeCosmetic mark the copy
        // on other clients.
        GameObject spawned = SemiFunc.IsMultiplayer()
            ? PhotonNetwork.InstantiateRoomObject(chosen.prefab.ResourcePath, position, rotation, 0,
                new object[] { CosmeticPrizeTag })
            : UnityEngine.Object.Instantiate(chosen.prefab.Prefab, position, rotation);
        if (spawned == null)
        {
            SynoRioPlugin.Logger.LogWarning(
                $"Gambler cosmetic spawn failed for '{chosen.prefab.ResourcePath}' ({chosen.rarity}).");
            return;
        }
        // Marks the local copy at once, before any extraction can happen.
        EnsurePrizeMarker(spawned);
        if (spawned.GetComponent<CosmeticWorldObject>() == null)
        {
            SynoRioPlugin.Logger.LogWarning(
                $"Gambler cosmetic prefab '{chosen.prefab.ResourcePath}' has no CosmeticWorldObject component.");
        }
    }

    /// <summary>
    /// Only the local, living player can pay. The cost is 10% of max health rounded up, at least 1,
    /// so max 100 costs 10 and max 5 costs 1.
    /// </summary>
    internal static bool PayRerollHealth(PlayerAvatar player)
    {
        if (player == null || player != PlayerAvatar.instance || player.deadSet || player.isDisabled) return false;
        PlayerHealth health = player.playerHealth;
        if (health == null || health.health <= 0 || health.godMode) return false;

        int cost = Math.Max(1, Mathf.CeilToInt(health.maxHealth * .1f));
        int beforeHealth = health.health;
        float invincibleTimer = InvincibleTimer(health);
        // Clears the invincibility timer so Hurt is not absorbed, and restores it in finally even
        // if Hurt throws.
        InvincibleTimer(health) = 0f;
        try { health.Hurt(cost, false, -1, false); }
        finally { InvincibleTimer(health) = invincibleTimer; }
        // Counts as paid only if health actually fell and the player survived; a hit that was
        // ignored or fatal returns false.
        return health.health < beforeHealth && health.health > 0
               && !player.deadSet && !player.isDisabled;
    }

    /// <summary>
    /// Host only; each living player with positive health is healed by their full max health.
    /// </summary>
    internal static void HealTeam()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        foreach (var player in SemiFunc.PlayerGetAll())
        {
            if (player == null || player.deadSet || player.isDisabled) continue;
            PlayerHealth health = player.playerHealth;
            if (health == null || health.health <= 0 || health.maxHealth <= 0) continue;
            health.HealOther(health.maxHealth, true);
        }
    }

    private static void EnsurePrizeMarker(GameObject cosmetic)
    {
        if (cosmetic != null && cosmetic.GetComponent<GamblerPrizeCosmetic>() == null)
            cosmetic.AddComponent<GamblerPrizeCosmetic>();
    }

    /// <summary>
    /// A cosmetic is a prize if it has the marker, or if its instantiation data is exactly one
    /// string equal to the prize tag.
    /// </summary>
    private static bool IsPrizeCosmetic(CosmeticWorldObject cosmetic)
    {
        if (cosmetic == null) return false;
        if (cosmetic.GetComponent<GamblerPrizeCosmetic>() != null) return true;
        var data = cosmetic.GetComponent<PhotonView>()?.InstantiationData;
        return data is { Length: 1 } && data[0] is string tag && tag == CosmeticPrizeTag;
    }

    [HarmonyPatch(typeof(CosmeticWorldObject), "Start")]
    [HarmonyPostfix]
    private static void MarkNetworkPrizeCosmetic(CosmeticWorldObject __instance)
    {
        if (IsPrizeCosmetic(__instance)) EnsurePrizeMarker(__instance.gameObject);
    }

    [HarmonyPatch(typeof(CosmeticWorldObject), nameof(CosmeticWorldObject.ExtractRPC))]
    [HarmonyPrefix]
    private static void BeforeCosmeticExtraction(CosmeticWorldObject __instance, out int __state)
    {
        // Records the extracted list size for prize cosmetics only; -1 tells the postfix to skip.
        __state = IsPrizeCosmetic(__instance)
                  && RoundDirector.instance != null
            ? RoundDirector.instance.cosmeticWorldObjectsExtracted.Count
            : -1;
    }

    [HarmonyPatch(typeof(CosmeticWorldObject), nameof(CosmeticWorldObject.ExtractRPC))]
    [HarmonyPostfix]
    private static void AfterCosmeticExtraction(CosmeticWorldObject __instance, int __state)
    {
        // Counts a prize only when the extracted list grew, so a call that extracted nothing adds
        // no slot.
        if (__state < 0) return;
        RoundDirector round = RoundDirector.instance;
        if (round != null && round.cosmeticWorldObjectsExtracted.Count > __state)
            PrizeTrackerFor(round).Extracted++;
    }

    private static PrizeTracker PrizeTrackerFor(RoundDirector round)
        => PrizeCounters.GetValue(round, static _ => new PrizeTracker());

    /// <summary>
    /// As a Start prefix, it sets the value override and protection before Start runs. Data must
    /// hold exactly the bag tag and a positive int reward.
    /// </summary>
    [HarmonyPatch(typeof(ValuableObject), "Start")]
    [HarmonyPrefix]
    private static void InitializeNetworkMoneyBag(ValuableObject __instance)
    {
        if (__instance.GetComponent<PhotonView>()?.InstantiationData is not
            { Length: 2 } data) return;
        if (data[0] is not string tag || tag != MoneyBagTag || data[1] is not int reward
            || reward <= 0) return;
        ProtectMoneyBag(__instance, reward);
    }

    /// <summary>
    /// Sets the bag's value, adds the marker that IsIndestructibleBag looks for, turns on every
    /// indestructible flag of the impact detector, and zeroes the surplus timer.
    /// </summary>
    private static void ProtectMoneyBag(ValuableObject bag, int reward)
    {
        bag.dollarValueOverride = reward;
        bag.gameObject.AddComponent<GamblerMoneyBag>();
        if (bag.GetComponent<PhysGrabObjectImpactDetector>() is { } impact)
        {
            impact.isIndestructible = true;
            impact.destroyDisable = true;
            impact.destroyDisableTeleport = true;
        }
        if (bag.GetComponentInChildren<SurplusValuable>() is { } surplus)
            SurplusProtectionTime(surplus) = 0f;
    }

    internal static bool IsIndestructibleBag(PhysGrabObject item)
        => item != null && item.GetComponent<GamblerMoneyBag>() != null;
}

internal sealed class GamblerMoneyBag : MonoBehaviour { }

internal sealed class GamblerPrizeCosmetic : MonoBehaviour { }
