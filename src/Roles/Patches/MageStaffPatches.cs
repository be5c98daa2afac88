/*
 * Lets Mage-role players fire three staff items from mana when battery charge is short. Install
 * patches each staff's CastSpell with a prefix and a transpiler, and also patches ConsumeAmmo,
 * IsBroken and ItemToggle.ToggleItemRPC. On the host, BeforeCast intercepts ordinary casts from a
 * Mage and hands them to that player's RoleGameplayRelay. ExecuteWithMana and ExecuteWithBattery
 * re-invoke CastSpell with manaCast or batteryCast set to the staff. BeforeCast lets those calls
 * through, and ConsumeAmmo and the rewritten battery reads use the same fields to decide whether
 * charge is drawn.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace SynoRio.Roles.Patches
{
    internal static class MageStaffPatches
    {
        /// <summary>
        /// Holds each staff type that patched fully, mapped to its CastSpell(bool). Its keys also
        /// define which components FindStaff recognises.
        /// </summary>
        private static readonly Dictionary<Type, MethodInfo> CastMethods = [];
        /// <summary>
        /// The staff being cast through ExecuteWithMana, or null. It is set only for the duration
        /// of that call.
        /// </summary>
        private static Component? manaCast;
        /// <summary>
        /// The staff being cast through ExecuteWithBattery, or null. It is set only for the
        /// duration of that call.
        /// </summary>
        private static Component? batteryCast;

        internal static void Install(Harmony harmony)
        {
            foreach (Type type in new[] { typeof(ItemStaffTorque), typeof(ItemStaffZeroGravity), typeof(ItemStaffVoid) })
            {
                MethodInfo? cast = AccessTools.Method(type, "CastSpell", [typeof(bool)]);
                MethodInfo? consume = AccessTools.Method(type, "ConsumeAmmo", Type.EmptyTypes);
                MethodInfo? empty = AccessTools.Method(type, "IsBroken", Type.EmptyTypes);
                // If any of the three methods is missing, the whole type is skipped, so a staff is
                // either fully patched or left untouched.
                if (cast == null || consume == null || empty == null)
                {
                    SynoRioPlugin.Logger.LogWarning($"Could not enable Mage mana for {type.Name}.");
                    continue;
                }

                CastMethods.Add(type, cast);
                harmony.Patch(cast,
                    prefix: Patch(nameof(BeforeCast)),
                    transpiler: Patch(nameof(BypassBatteryForManaCast)));
                harmony.Patch(consume, prefix: Patch(nameof(ConsumeAmmo)));
                harmony.Patch(empty, postfix: Patch(nameof(CheckEmptyStaff)));
            }

            MethodInfo? toggle = AccessTools.Method(
                typeof(ItemToggle),
                "ToggleItemRPC");
            if (toggle != null)
            {
                harmony.Patch(toggle, prefix: Patch(nameof(ValidateMageToggle)));
            }
        }

        private static HarmonyMethod Patch(string name) => new(typeof(MageStaffPatches), name);

        /// <summary>
        /// Returns the first patched staff component on the object, checked in dictionary key
        /// order, or null when none is present.
        /// </summary>
        internal static Component? FindStaff(PhysGrabObject target)
        {
            foreach (Type type in CastMethods.Keys)
            {
                Component? component = target.GetComponent(type);
                if (component != null)
                {
                    return component;
                }
            }

            return null;
        }

        /// <summary>
        /// Prefix on ItemToggle.ToggleItemRPC, where __1 is the toggling player's Photon view ID
        /// and __2 the message info. When a Mage toggles a staff during play, the toggle runs only
        /// if MasterAndOwnerOnlyRPC accepts the sender for the caster's view; every other case runs
        /// the original.
        /// </summary>
        private static bool ValidateMageToggle(ItemToggle __instance, int __1, PhotonMessageInfo __2)
        {
            if (__1 <= 0 || !RoleGameplayRelay.InPlay)
            {
                return true;
            }

            PlayerAvatar caster = SemiFunc.PlayerAvatarGetFromPhotonID(__1);
            if (RoleGameplayRelay.ForRole(caster, RoleId.Mage) == null)
            {
                return true;
            }

            PhysGrabObject? target = __instance.GetComponent<PhysGrabObject>();
            return target == null || FindStaff(target) == null || SemiFunc.MasterAndOwnerOnlyRPC(__2, caster.photonView);
        }

        /// <summary>
        /// Picks the casting player: in multiplayer, the player recorded on the item toggle;
        /// otherwise, the first grabber. Returns that player's Mage relay only while they are still
        /// among the grabbers and hold the Mage role, and null when nobody grabs the staff.
        /// </summary>
        internal static RoleGameplayRelay? FindMageCaster(Component staff)
        {
            PhysGrabObject target = staff.GetComponent<PhysGrabObject>();
            if (target == null || target.playerGrabbing.Count == 0)
            {
                return null;
            }

            ItemToggle? toggle = staff.GetComponent<ItemToggle>();
            PlayerAvatar? caster = SemiFunc.IsMultiplayer() && toggle != null && toggle.playerTogglePhotonID > 0
                ? SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID)
                : target.playerGrabbing[0]?.playerAvatar;
            return caster != null && target.playerGrabbing.Contains(caster.physGrabber)
                ? RoleGameplayRelay.ForRole(caster, RoleId.Mage)
                : null;
        }

        /// <summary>
        /// Prefix on CastSpell, where __0 is the launch flag. Casts already running inside
        /// ExecuteWithMana or ExecuteWithBattery run normally, as do casts on clients and casts
        /// with no Mage holder.
        /// </summary>
        private static bool BeforeCast(Component __instance, bool __0)
        {
            if (manaCast == __instance ||
                batteryCast == __instance ||
                !SemiFunc.IsMasterClientOrSingleplayer() ||
                FindMageCaster(__instance) is not { } caster)
            {
                return true;
            }

            PhysGrabObject target = __instance.GetComponent<PhysGrabObject>();
            // A cast is authorised only when the staff is outside a cart, but either way returning
            // false skips the original cast.
            if (target.impactDetector != null && !target.impactDetector.inCart)
            {
                caster.AuthorizeStaffCast(__instance, __0);
            }

            return false;
        }

        /// <summary>
        /// Runs CastSpell with manaCast set, so BeforeCast lets it through, ConsumeAmmo takes no
        /// battery and BatteryForCast reports enough charge. The previous value is restored in
        /// finally so nested calls unwind correctly. If the cast throws, the error is logged and
        /// the method returns false.
        /// </summary>
        internal static bool ExecuteWithMana(Component staff, bool launch)
        {
            Component? saved = manaCast;
            try
            {
                manaCast = staff;
                CastMethods[staff.GetType()].Invoke(staff, [launch]);
                return true;
            }
            catch (Exception exception)
            {
                SynoRioPlugin.Logger.LogError($"Mage staff cast failed: {exception}");
                return false;
            }
            finally
            {
                manaCast = saved;
            }
        }

        internal static bool ExecuteWithBattery(Component staff, bool launch)
        {
            ItemBattery? battery = staff.GetComponent<ItemBattery>();
            PhysGrabObject? target = staff.GetComponent<PhysGrabObject>();
            // Refuses the cast when there is no battery, fewer than MageStaffChargeCost bars
            // remain, or the staff has no impact detector or sits in a cart.
            if (battery == null || battery.batteryLifeInt < RoleUpgradeSettings.MageStaffChargeCost ||
                target == null || target.impactDetector == null || target.impactDetector.inCart)
            {
                return false;
            }

            Component? saved = batteryCast;
            try
            {
                // With batteryCast set, BeforeCast won't intercept this call again, and
                // ConsumeAmmo then removes the charge.
                batteryCast = staff;
                CastMethods[staff.GetType()].Invoke(staff, [launch]);
                return true;
            }
            catch (Exception exception)
            {
                SynoRioPlugin.Logger.LogError($"Staff battery cast failed: {exception}");
                return false;
            }
            finally
            {
                batteryCast = saved;
            }
        }

        /// <summary>
        /// Replaces ConsumeAmmo entirely. Outside a mana cast it removes MageStaffChargeCost bars
        /// from the battery; during a mana cast nothing is taken.
        /// </summary>
        private static bool ConsumeAmmo(Component __instance)
        {
            if (manaCast != __instance)
            {
                __instance.GetComponent<ItemBattery>()?.RemoveFullBar(RoleUpgradeSettings.MageStaffChargeCost);
            }
            return false;
        }

        /// <summary>
        /// Postfix on IsBroken. Marks the staff empty when its battery is below
        /// MageStaffChargeCost, then clears that result when a grabber, or the local player holding
        /// it, can pay with mana. Objects without a PhysGrabObject keep the original result.
        /// </summary>
        private static void CheckEmptyStaff(Component __instance, ref bool __result)
        {
            PhysGrabObject? target = __instance.GetComponent<PhysGrabObject>();
            if (target == null)
            {
                return;
            }

            ItemBattery? battery = __instance.GetComponent<ItemBattery>();
            if (battery != null)
            {
                __result = battery.batteryLifeInt < RoleUpgradeSettings.MageStaffChargeCost;
            }
            // Without a battery component, the original result is what the mana check below can
            // clear.
            if (!__result)
            {
                return;
            }

            // A mage may spend stored mana in place of absent battery charge.
            foreach (PhysGrabber? grabber in target.playerGrabbing)
            {
                if (grabber != null && CanUseMageMana(grabber.playerAvatar))
                {
                    __result = false;
                    return;
                }
            }
            // The local player also counts when their own grabber holds this object, even if
            // playerGrabbing doesn't list them.
            PlayerAvatar? local = PlayerAvatar.instance;
            if (local != null && local.physGrabber != null &&
                local.physGrabber.grabbedPhysGrabObject == target && CanUseMageMana(local))
            {
                __result = false;
            }
        }

        /// <summary>
        /// Any Mage-role player qualifies. For the local player, the GUI's available mana must also
        /// reach MageStaffManaCost when the GUI exists and marks them as a mage. Remote players are
        /// only role-checked.
        /// </summary>
        private static bool CanUseMageMana(PlayerAvatar player) =>
            RoleGameplayRelay.ForRole(player, RoleId.Mage) != null &&
            (player != PlayerAvatar.instance || SynoRioPlugin.GUIinstance == null ||
             !guiManager.isMage || guiManager.aviableMana >= RoleUpgradeSettings.MageStaffManaCost);

        /// <summary>
        /// Stands in for every batteryLifeInt read inside CastSpell, so the cast sees 1 for enough
        /// charge or 0 for empty. It returns 1 during a mana cast on this staff, and 1 on clients
        /// when a Mage holds a short staff. Otherwise it returns 1 only when the battery holds at
        /// least MageStaffChargeCost bars; for example, with a cost of 2, a battery at 1 reads 0.
        /// </summary>
        private static int BatteryForCast(ItemBattery battery)
        {
            if (manaCast != null && manaCast.gameObject == battery.gameObject)
            {
                return 1;
            }
            if (!SemiFunc.IsMasterClientOrSingleplayer() &&
                battery.batteryLifeInt < RoleUpgradeSettings.MageStaffChargeCost)
            {
                PhysGrabObject? target = battery.GetComponent<PhysGrabObject>();
                Component? staff = target != null ? FindStaff(target) : null;
                if (staff != null && FindMageCaster(staff) != null)
                {
                    return 1;
                }
            }
            return battery.batteryLifeInt >= RoleUpgradeSettings.MageStaffChargeCost ? 1 : 0;
        }

        /// <summary>
        /// Turns each ldfld ItemBattery.batteryLifeInt into a call to BatteryForCast. The static
        /// method consumes the ItemBattery already on the stack and pushes an int, so the stack
        /// shape is unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> BypassBatteryForManaCast(
            IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo batteryLife = AccessTools.Field(typeof(ItemBattery), nameof(ItemBattery.batteryLifeInt));
            MethodInfo effectiveCharge = AccessTools.Method(typeof(MageStaffPatches), nameof(BatteryForCast));
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, batteryLife))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = effectiveCharge;
                }
                yield return instruction;
            }
        }
    }
}
