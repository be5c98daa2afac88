/*
 * Scales the effects of purchased upgrades by a configured percentage for players holding the
 * Regular role, and substitutes Athlete values for the tumble-launch and climb upgrades. Install
 * applies the attribute patches and then the hand-wired ones. The PlayerAvatar.Update postfix
 * keeps a per-avatar AppliedBonuses record in step with the stats each frame, adding only the
 * difference between the wanted bonus and what it added before; Clear takes all of it back. The
 * transpilers either swap a field read for a static getter that scales the level, or pass a float
 * constant through a scaling method right after it is loaded.
 */
using HarmonyLib;
using Photon.Pun;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SynoRio.Roles.Patches;

[HarmonyPatch]
internal static class RegularUpgradePatches
{
    /// <summary>
    /// RegularUpgradeBonus is a percentage, so 25 gives Bonus 0.25 and Multiplier 1.25.
    /// </summary>
    private static float Bonus => RoleTuning.RegularUpgradeBonus.Value / 100f;
    private static float Multiplier => 1f + Bonus;

    internal static void Install(Harmony harmony)
    {
        harmony.PatchAll(typeof(RegularUpgradePatches));
        // The wings logic is patched by hand with the same transpiler in both Update and
        // FixedUpdate, so every read of upgradeTumbleWings in either method goes through Wings.
        HarmonyMethod boostedWings = new HarmonyMethod(typeof(RegularUpgradePatches), nameof(BoostWings));
        harmony.Patch(AccessTools.Method(typeof(ItemUpgradePlayerTumbleWingsLogic), nameof(ItemUpgradePlayerTumbleWingsLogic.Update)),
            transpiler: boostedWings);
        harmony.Patch(AccessTools.Method(typeof(ItemUpgradePlayerTumbleWingsLogic), "FixedUpdate"),
            transpiler: boostedWings);
        MethodInfo climbStrength = AccessTools.Method(typeof(PhysGrabber), nameof(PhysGrabber.ClimbStrengthGet));
        // The postfix is attached only when ClimbStrengthGet resolves, so Install still completes
        // when that method cannot be found.
        if (climbStrength != null)
        {
            harmony.Patch(climbStrength,
                postfix: new HarmonyMethod(typeof(RegularUpgradePatches), nameof(BoostClimbStrength)));
        }
    }

    /// <summary>
    /// Runs after every avatar's Update, remote ones included. An avatar that is not an assigned
    /// Regular, or a frame with no StatsManager or no steamID, has its earlier bonuses removed.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.Update))]
    private static void Refresh(PlayerAvatar __instance)
    {
        StatsManager stats = StatsManager.instance;
        if (stats == null || string.IsNullOrEmpty(__instance.steamID) ||
            !RoleGameplayRelay.HasAssignedRole(__instance, RoleId.Regular))
        {
            Clear(__instance);
            return;
        }

        // GetValue creates the record the first time an avatar is seen and reuses it afterwards,
        // so later refreshes apply only differences.
        Applied.GetValue(__instance, static _ => new AppliedBonuses()).Refresh(__instance, stats);
    }

    internal static void Clear(PlayerAvatar player)
    {
        if (player == null || !Applied.TryGetValue(player, out AppliedBonuses applied))
        {
            return;
        }
        // Refreshing with null stats makes every Level read 0, so each Apply subtracts exactly
        // what was added. Removing the entry afterwards means a later Refresh starts from zero
        // again.
        applied.Refresh(player, null);
        Applied.Remove(player);
    }

    /// <summary>
    /// Sets grab strength from an outside base value while keeping the stored strength bonus and
    /// the relay's gambler bonus on top, so an overwrite elsewhere does not drop them. An avatar
    /// with no record adds 0.
    /// </summary>
    internal static void SetGrabStrength(PlayerAvatar player, float strength)
    {
        float native = Applied.TryGetValue(player, out AppliedBonuses applied) ? applied.Strength : 0f;
        float gambler = player.GetComponent<RoleGameplayRelay>()?.GamblerStrengthBonus ?? 0f;
        player.physGrabber.grabStrength = strength + native + gambler;
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.CrouchRestUpgrade))]
    private static IEnumerable<CodeInstruction> BoostCrouchRest(IEnumerable<CodeInstruction> instructions)
    {
        return ReplaceUpgradeRead(instructions, nameof(PlayerAvatar.upgradeCrouchRest), nameof(CrouchRest));
    }

    private static IEnumerable<CodeInstruction> BoostWings(IEnumerable<CodeInstruction> instructions)
    {
        return ReplaceUpgradeRead(instructions, nameof(PlayerAvatar.upgradeTumbleWings), nameof(Wings));
    }

    private static IEnumerable<CodeInstruction> ReplaceUpgradeRead(IEnumerable<CodeInstruction> instructions,
        string fieldName, string methodName)
    {
        FieldInfo field = AccessTools.Field(typeof(PlayerAvatar), fieldName);
        MethodInfo getter = AccessTools.Method(typeof(RegularUpgradePatches), methodName);
        foreach (CodeInstruction instruction in instructions)
        {
            // The getter is static and takes a PlayerAvatar, so the instance reference that ldfld
            // would have consumed becomes the call's argument and the stack stays balanced.
            if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, field))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = getter;
            }
            yield return instruction;
        }
    }

    /// <summary>
    /// With Bonus 0.25, a level of 4 reads as 5 for a Regular and stays 4 for anyone else.
    /// </summary>
    private static float CrouchRest(PlayerAvatar player) => Scale(player.upgradeCrouchRest, player);
    private static float Wings(PlayerAvatar player) => Scale(player.upgradeTumbleWings, player);

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleSet))]
    private static IEnumerable<CodeInstruction> BoostTumbleLaunch(IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo field = AccessTools.Field(typeof(PlayerTumble), nameof(PlayerTumble.tumbleLaunch));
        MethodInfo getter = AccessTools.Method(typeof(RegularUpgradePatches), nameof(TumbleLaunch));
        MethodInfo playerGetter = AccessTools.Method(typeof(RegularUpgradePatches), nameof(TumbleLaunchUnlock));
        List<CodeInstruction> list = new List<CodeInstruction>(instructions);
        for (int i = 0; i < list.Count; i++)
        {
            CodeInstruction instruction = list[i];
            if (instruction.opcode != OpCodes.Ldfld || !Equals(instruction.operand, field))
            {
                continue;
            }
            // tumbleLaunch is an int. Where a read is immediately converted to float, the call
            // returns the scaled float and conv.r4 becomes a nop, so fractional scaled levels
            // survive. Every other read keeps its int type through TumbleLaunchUnlock.
            instruction.opcode = OpCodes.Call;
            if (i + 1 < list.Count && list[i + 1].opcode == OpCodes.Conv_R4)
            {
                instruction.operand = getter;
                list[i + 1].opcode = OpCodes.Nop;
                continue;
            }
            instruction.operand = playerGetter;
        }
        return list;
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleSetRPC))]
    private static IEnumerable<CodeInstruction> EnableTumbleLaunchEffects(IEnumerable<CodeInstruction> instructions)
    {
        // The RPC handler gets the same rewrite, so the level it applies is computed the same way
        // as in TumbleSet.
        return BoostTumbleLaunch(instructions);
    }

    private static int TumbleLaunchUnlock(PlayerTumble tumble)
    {
        // Athletes read as level 2 wherever the code uses the level as an int, and everyone else
        // gets the native level unchanged.
        if (!RoleGameplayRelay.HasAssignedRole(tumble.playerAvatar, RoleId.Athlete))
        {
            return tumble.tumbleLaunch;
        }
        return 2;
    }

    private static float TumbleLaunch(PlayerTumble tumble)
    {
        if (!RoleGameplayRelay.HasAssignedRole(tumble.playerAvatar, RoleId.Athlete))
        {
            return Scale(tumble.tumbleLaunch, tumble.playerAvatar);
        }
        return RoleMechanics.AthleteTumbleLevel(tumble.tumbleLaunch);
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(SpectateCamera), "HeadEnergyLogic")]
    private static IEnumerable<CodeInstruction> BoostDeathHeadBattery(IEnumerable<CodeInstruction> instructions)
    {
        // Each ldc.r4 5 in HeadEnergyLogic is passed through DeathHeadBattery, which scales it
        // according to the role of PlayerAvatar.instance.
        return ScaleConstant(instructions, 5f, nameof(DeathHeadBattery), false);
    }

    private static float DeathHeadBattery(float durationPerLevel) => Scale(durationPerLevel, PlayerAvatar.instance);

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(PhysGrabber), "RayCheck")]
    private static IEnumerable<CodeInstruction> UnlockClimb(IEnumerable<CodeInstruction> instructions)
    {
        return ReplaceUpgradeRead(instructions, nameof(PlayerAvatar.upgradeTumbleClimb),
            nameof(TumbleClimb));
    }

    private static float TumbleClimb(PlayerAvatar player)
    {
        // Only Athletes get a substituted level here; Regulars are not scaled in RayCheck.
        if (!RoleGameplayRelay.HasAssignedRole(player, RoleId.Athlete))
        {
            return player.upgradeTumbleClimb;
        }
        return RoleMechanics.AthleteTumbleLevel(player.upgradeTumbleClimb);
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(PhysGrabber), "GrabStateClimb")]
    private static IEnumerable<CodeInstruction> BoostClimbStamina(IEnumerable<CodeInstruction> instructions)
    {
        // UnlockClimb runs first, so GrabStateClimb also sees the Athlete climb level. Then the
        // matching constant is followed by ldarg_0 and a call, which hands ClimbStamina both the
        // loaded value and the PhysGrabber.
        return ScaleConstant(UnlockClimb(instructions), 0.8738524f, nameof(ClimbStamina), true);
    }

    private static float ClimbStamina(float costMultiplier, PhysGrabber grabber)
    {
        PlayerAvatar player = grabber.playerAvatar;
        // The Athlete check comes first, so an avatar holding both roles gets the Athlete cost.
        if (RoleGameplayRelay.HasAssignedRole(player, RoleId.Athlete))
        {
            return RoleMechanics.AthleteClimbCostPerStep(costMultiplier, player.upgradeTumbleClimb);
        }
        if (!RoleGameplayRelay.HasAssignedRole(player, RoleId.Regular))
        {
            return costMultiplier;
        }
        // For a Regular, the gap below 1 grows by the multiplier. With costMultiplier 0.8 and
        // Bonus 0.5, the result is 0.8 - 0.2 * 0.5 = 0.7, which equals 1 - 0.2 * 1.5.
        return costMultiplier - (1f - costMultiplier) * Bonus;
    }

    private static void BoostClimbStrength(PhysGrabber __instance, ref float __result)
    {
        PlayerAvatar player = __instance.playerAvatar;
        if (player == null)
        {
            return;
        }
        if (RoleGameplayRelay.HasAssignedRole(player, RoleId.Athlete))
        {
            __result = RoleMechanics.AthleteClimbStrength(player.upgradeTumbleClimb);
            return;
        }
        // Regulars are scaled only when they own at least one climb level, so strength without the
        // upgrade stays native. Scale itself leaves non-Regulars alone.
        if (player.upgradeTumbleClimb > 0f)
        {
            __result = Scale(__result, player);
        }
    }

    private static float Scale(float value, PlayerAvatar player)
    {
        if (!RoleGameplayRelay.HasAssignedRole(player, RoleId.Regular))
        {
            return value;
        }
        return value * Multiplier;
    }

    private static IEnumerable<CodeInstruction> ScaleConstant(IEnumerable<CodeInstruction> instructions,
        float value, string method, bool loadInstance)
    {
        MethodInfo scale = AccessTools.Method(typeof(RegularUpgradePatches), method);
        foreach (CodeInstruction instruction in instructions)
        {
            yield return instruction;
            // The call is emitted after the constant is yielded, so the constant is already on the
            // stack as the first argument. With loadInstance, argument 0 is pushed as a second
            // argument. Only exact float equality matches.
            if (instruction.opcode == OpCodes.Ldc_R4 &&
                instruction.operand is float constant && constant == value)
            {
                if (loadInstance)
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                }
                yield return new CodeInstruction(OpCodes.Call, scale);
            }
        }
    }

    /// <summary>
    /// Weak keys let an entry disappear with its avatar, so destroyed avatars need no explicit
    /// cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<PlayerAvatar, AppliedBonuses> Applied = new ConditionalWeakTable<PlayerAvatar, AppliedBonuses>();

    private sealed class AppliedBonuses
    {
        /// <summary>
        /// Each field holds the amount this record has currently added to the matching native stat,
        /// which is what Apply subtracts before adding the new amount.
        /// </summary>
        private float sprintSpeed, stamina, strength, range, throwStrength;
        private int extraJumps, healthBonus;
        private bool healthInitialized;
        internal float Strength => strength;

        internal void Refresh(PlayerAvatar player, StatsManager stats)
        {
            string id = player.steamID;

            PhysGrabber grabber = player.physGrabber;
            if (grabber != null)
            {
                // Grabber stats are adjusted on every avatar, remote ones included. For example,
                // strength level 5 with Bonus 0.5 adds 5 * 0.2 * 0.5 = 0.5.
                Apply(ref grabber.grabStrength, ref strength,
                    Level(stats?.playerUpgradeStrength, id) * 0.2f * Bonus);
                Apply(ref grabber.grabRange, ref range, Level(stats?.playerUpgradeRange, id) * Bonus);
                Apply(ref grabber.throwStrength, ref throwStrength,
                    Level(stats?.playerUpgradeThrow, id) * 0.3f * Bonus);
            }
            // Movement, stamina, jumps and health are touched only for the local avatar.
            if (!player.isLocal)
            {
                return;
            }

            PlayerController controller = PlayerController.instance;
            if (controller != null && controller.playerAvatarScript == player &&
                controller.playerOriginalSprintSpeed > 0f)
            {
                float desiredSprint = Level(stats?.playerUpgradeSpeed, id) * Bonus;
                // This runs before Apply updates sprintSpeed, so the stored original sprint speed
                // moves by the same difference as SprintSpeed.
                controller.playerOriginalSprintSpeed += desiredSprint - sprintSpeed;
                Apply(ref controller.SprintSpeed, ref sprintSpeed, desiredSprint);

                float desiredStamina = Level(stats?.playerUpgradeStamina, id) * 10f * Bonus;
                // This block runs only when the target changes. The energy fraction is taken
                // before EnergyStart moves, so 30 of 60 becomes 35 of 70 after a 10-point
                // increase.
                if (stamina != desiredStamina)
                {
                    float ratio = controller.EnergyStart > 0f
                        ? Mathf.Clamp01(controller.EnergyCurrent / controller.EnergyStart) : 0f;
                    Apply(ref controller.EnergyStart, ref stamina, desiredStamina);
                    controller.EnergyCurrent = controller.EnergyStart * ratio;
                }

                // Extra jumps are floored, so level 3 with Bonus 0.5 gives 1. JumpExtra is moved
                // by the difference, so other contributions to it remain.
                int desiredJumps = Mathf.FloorToInt(Level(stats?.playerUpgradeExtraJump, id) * Bonus);
                controller.JumpExtra += desiredJumps - extraJumps;
                extraJumps = desiredJumps;
            }

            // The health bonus rounds to whole points: level 2 with Bonus 0.25 gives 2 * 20 * 0.25
            // = 10.
            RefreshHealth(player, Mathf.RoundToInt(
                Level(stats?.playerUpgradeHealth, id) * 20f * Bonus));
        }

        private void RefreshHealth(PlayerAvatar player, int desired)
        {
            PlayerHealth health = player.playerHealth;
            // Until healthSet is true, nothing is stored, so the whole bonus is applied on a later
            // frame.
            if (health == null || !health.healthSet)
            {
                return;
            }
            int delta = desired - healthBonus;
            bool initialized = healthInitialized;
            // The flag is set even when delta is 0, so only the very first call with health set
            // counts as the initial application.
            healthInitialized = true;
            if (delta == 0)
            {
                return;
            }
            healthBonus = desired;
            bool wasFull = health.health == health.maxHealth;
            health.maxHealth += delta;
            if (health.health > 0)
            {
                // On the first application, health rises only if the player was full: 100/100
                // becomes 120/120, but 80/100 becomes 80/120. Later increases always add the
                // delta. Decreases lower the max, and Min clamps health to it. Health at 0 or
                // below is left as is.
                int grant = delta > 0 && (initialized || wasFull) ? delta : 0;
                health.health = Mathf.Min(health.health + grant, health.maxHealth);
            }
            // The new value is stored in StatsManager and, when this client owns the view in a
            // room, sent to the other clients.
            if (StatsManager.instance != null && RunManager.instance != null)
            {
                StatsManager.instance.SetPlayerHealth(player.steamID, health.health, false);
            }
            if (PhotonNetwork.InRoom && player.photonView != null && player.photonView.IsMine &&
                player.photonView.ViewID > 0)
            {
                player.photonView.RPC(nameof(PlayerAvatar.UpdateHealthRPC), RpcTarget.Others,
                    health.health, health.maxHealth, false, false);
            }
        }

        private static int Level(Dictionary<string, int> levels, string id)
        {
            // A missing dictionary or id gives 0, and negative levels count as 0, which is what
            // lets Clear remove bonuses by passing null stats.
            return levels != null && levels.TryGetValue(id, out int value) ? Mathf.Max(0, value) : 0;
        }

        private static void Apply(ref float value, ref float applied, float desired)
        {
            // Adding desired minus applied moves the stat only by the change: applied 0.5 and
            // desired 0.8 adds 0.3, and repeating the same desired value adds nothing.
            value += desired - applied;
            applied = desired;
        }
    }
}
