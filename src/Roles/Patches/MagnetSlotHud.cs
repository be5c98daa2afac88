/*
 * Draws a Magnet slot HUD beside the aim reticle for a living local Magnet player. Install adds a
 * postfix to Aim.LateUpdate and ensures MagnetSlotHudDriver exists. Each postfix records the time,
 * checks visibility, rebuilds the view when the reticle's RectTransform changes, and renders the
 * relay's slot snapshot and charge state. HideIfStale hides the view once Aim stops updating, and
 * Clear drops the reference when given the current view.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SynoRio.Roles.Patches
{
    internal static class MagnetSlotHud
    {
        internal const string RootName = "SyvoLor Magnet Slot HUD";
        /// <summary>
        /// HideIfStale hides the view after more than a quarter second of unscaled time without an
        /// Aim update.
        /// </summary>
        private const float StaleSeconds = .25f;
        /// <summary>
        /// Read by reflection; when a field is missing, the state check or the menu check is
        /// skipped.
        /// </summary>
        private static FieldInfo? currentStateField;
        private static FieldInfo? menuPageField;
        private static MagnetSlotHudView? view;
        private static float lastAimUpdate;
        /// <summary>
        /// Only the first HUD exception is logged; later failures just hide the view.
        /// </summary>
        private static bool errorLogged;

        internal static void Install(Harmony harmony)
        {
            MethodInfo? aim = AccessTools.Method(typeof(Aim), nameof(Aim.LateUpdate));
            if (aim == null)
            {
                SynoRioPlugin.Logger.LogWarning("Magnet slot HUD is unavailable: Aim.LateUpdate was not found.");
                return;
            }
            currentStateField = AccessTools.Field(typeof(Aim), "currentState");
            menuPageField = AccessTools.Field(typeof(MenuManager), "currentMenuPage");
            harmony.Patch(aim, postfix: new HarmonyMethod(typeof(MagnetSlotHud), nameof(AfterAimLateUpdate)));
            MagnetSlotHudDriver.Ensure();
        }

        [HarmonyPostfix]
        private static void AfterAimLateUpdate(Aim __instance)
        {
            // Stamped before any check, so HideIfStale reacts only when Aim itself stops updating,
            // not when the HUD is merely hidden.
            lastAimUpdate = Time.unscaledTime;
            try
            {
                if (!TryGetVisibleAim(__instance, out Image image, out RoleGameplayRelay relay))
                {
                    view?.SetVisible(false);
                    return;
                }
                RectTransform anchor = image.rectTransform;
                // A view bound to a different reticle is destroyed and rebuilt. If creation fails,
                // nothing renders this frame and the next update retries.
                if (view == null || !view.Matches(anchor))
                {
                    if (view != null)
                    {
                        UnityEngine.Object.Destroy(view.gameObject);
                    }
                    view = MagnetSlotHudView.Create(anchor);
                    if (view == null)
                    {
                        return;
                    }
                }
                view.SetVisible(true);
                view.Render(anchor, relay.MagnetSlotSnapshot, relay.MagnetCharging, relay.MagnetChargeProgress);
            }
            catch (Exception exception)
            {
                if (!errorLogged)
                {
                    errorLogged = true;
                    SynoRioPlugin.Logger.LogError($"Magnet slot HUD failed: {exception}");
                }
                view?.SetVisible(false);
            }
        }

        internal static void HideIfStale()
        {
            if (view == null)
            {
                return;
            }
            Aim? aim = Aim.instance;
            if (aim == null || !aim.isActiveAndEnabled ||
                Time.unscaledTime - lastAimUpdate > StaleSeconds)
            {
                view.SetVisible(false);
            }
        }

        internal static void Clear(MagnetSlotHudView target)
        {
            if (view == target)
            {
                view = null;
            }
        }

        /// <summary>
        /// Fails when the reticle is disabled, inactive, has no canvas or has alpha at or below
        /// .02, or when Aim is in Battle or LocalMapToggle state. It also fails when the local
        /// player isn't alive in play, the map or a menu is open, or the local role isn't Magnet.
        /// Callers must not use the outs when it returns false.
        /// </summary>
        private static bool TryGetVisibleAim(Aim aim, out Image image, out RoleGameplayRelay relay)
        {
            image = null!;
            relay = null!;
            if (aim == null || !aim.isActiveAndEnabled)
            {
                return false;
            }
            image = aim.GetComponent<Image>();
            if (image == null || !image.enabled || !image.gameObject.activeInHierarchy ||
                image.canvas == null || image.color.a <= .02f)
            {
                return false;
            }
            if (currentStateField?.GetValue(aim) is Aim.State state &&
                (state == Aim.State.Battle || state == Aim.State.LocalMapToggle))
            {
                return false;
            }
            PlayerAvatar? local = PlayerAvatar.instance;
            if (local == null || !local.isLocal || !RoleGameplayRelay.InPlay ||
                !RoleGameplayRelay.Alive(local) || MapOpen() || MenuOpen())
            {
                return false;
            }
            if (Sender.manager == null || Sender.manager.LocalRole != RoleId.Magnet)
            {
                return false;
            }
            relay = local.GetComponent<RoleGameplayRelay>();
            return relay != null;
        }

        private static bool MapOpen() =>
            Input.GetKey(KeyCode.Tab) ||
            (InputManager.instance != null && SemiFunc.InputHold(InputKey.Map)) ||
            Map.Instance != null && Map.Instance.Active;

        /// <summary>
        /// Any non-null current menu page counts as a menu being open.
        /// </summary>
        private static bool MenuOpen()
        {
            if (MenuManager.instance != null && menuPageField?.GetValue(MenuManager.instance) is MenuPage page &&
                page != null)
            {
                return true;
            }
            return false;
        }
    }
}
