/*
 * Harmony patches that change item-info and stats UI text for role-upgrade items. A held item gets
 * a warning line for its restriction, and an item being looked at shows its name and description.
 * During a level, its info label is shown as well. In the stats screen, role upgrades are colored,
 * temporary strength is merged into the listed upgrades, and a line-height tag is put before the
 * text. Install must be called with the Harmony instance for any of this to apply.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace SynoRio.Roles.Patches;

internal static class RoleUpgradeTextPatch
{
    /// <summary>
    /// Put before non-empty stats text, both before the layout is measured and after Fetch
    /// finishes.
    /// </summary>
    private const string StatsLineHeight = "<line-height=100%>";
    private const string RoleUpgradeColor = "#69DFFF";

    internal static void Install(Harmony harmony)
    {
        // Prefers the three-parameter overload, falls back to the two-parameter one, and skips the
        // item text patch if neither exists.
        var information = AccessTools.Method(typeof(ItemInfoUI), nameof(ItemInfoUI.ItemInfoText), [typeof(ItemAttributes), typeof(string), typeof(bool)])
            ?? AccessTools.Method(typeof(ItemInfoUI), nameof(ItemInfoUI.ItemInfoText), [typeof(ItemAttributes), typeof(string)]);
        if (information != null)
            harmony.Patch(information, prefix: new HarmonyMethod(typeof(RoleUpgradeTextPatch), nameof(ItemTextPrefix)));
        harmony.Patch(AccessTools.Method(typeof(ItemAttributes), nameof(ItemAttributes.ShowInfo)), postfix: new HarmonyMethod(typeof(RoleUpgradeTextPatch), nameof(ShowOnLevel)));
        // Only the parameterless Fetch is patched; if it is not found, the stats screen keeps its
        // vanilla text.
        var statsFetch = AccessTools.Method(typeof(StatsUI), nameof(StatsUI.Fetch), Type.EmptyTypes);
        if (statsFetch != null)
            harmony.Patch(statsFetch,
                prefix: new HarmonyMethod(typeof(RoleUpgradeTextPatch), nameof(StatsTextPrefix)),
                postfix: new HarmonyMethod(typeof(RoleUpgradeTextPatch), nameof(StatsTextPostfix)),
                transpiler: new HarmonyMethod(typeof(RoleUpgradeTextPatch), nameof(StatsLayout)));
    }

    /// <summary>
    /// Rewrites the text argument before the original displays it. The Cyrillic fallback is applied
    /// even when the text is empty or there is no grabber.
    /// </summary>
    private static void ItemTextPrefix(ItemInfoUI __instance, ItemAttributes __0, ref string __1)
    {
        if (__0 == null || !SynoRioPlugin.IsRoleUpgradeItem(__0.item)) return;
        if (ModLocalization.IsRussian) ModLocalization.EnsureCyrillicFallback(__instance.GetComponent<TextMeshProUGUI>());
        var grabber = PhysGrabber.instance;
        if (string.IsNullOrEmpty(__1) || grabber == null) return;
        // Only the item currently held by the local grabber gets a warning. Restriction.None and
        // Unavailable map to null, so no line is added for them.
        if (grabber.grabbed && grabber.grabbedPhysGrabObject != null && grabber.grabbedPhysGrabObject == __0.GetComponent<PhysGrabObject>())
        {
            var warning = RoleUpgradeAccess.GetRestriction(__0, PlayerAvatar.instance) switch
            {
                RoleUpgradeAccess.Restriction.LevelOnly => ModLocalization.Text("Can only be used on a level", "Можно использовать только на уровне"),
                RoleUpgradeAccess.Restriction.WrongRole => ModLocalization.Text("This upgrade is for another role", "Этот апгрейд для другой роли"),
                RoleUpgradeAccess.Restriction.MaxLevel => ModLocalization.Text("Maximum level reached", "Достигнут максимальный уровень"),
                RoleUpgradeAccess.Restriction.Disabled => ModLocalization.Text("Upgrade is disabled", "Улучшение отключено"),
                _ => null
            };
            if (warning != null) __1 = __1 + "\n<size=75%>" + warning + "</size>";
        }
        else if (!grabber.grabbed && grabber.currentlyLookingAtItemAttributes == __0)
            __1 = __0.item.itemName + "\n<size=75%>" + __0.item.description + "</size>";
    }

    /// <summary>
    /// Postfix on ShowInfo: during play it sends the item name to the info UI for role items,
    /// unless debug settings hide item labels.
    /// </summary>
    private static void ShowOnLevel(ItemAttributes __instance)
    {
        if (RoleGameplayRelay.InPlay && ItemInfoUI.instance != null && (DebugCommandHandler.instance == null || !DebugCommandHandler.instance.hideItemLabels) && SynoRioPlugin.IsRoleUpgradeItem(__instance.item))
            SemiFunc.UIItemInfoText(__instance, __instance.item.itemName);
    }

    private static void StatsTextPrefix(StatsUI __instance)
    {
        if (ModLocalization.IsRussian) ModLocalization.EnsureCyrillicFallback(__instance.GetComponent<TextMeshProUGUI>());
    }

    /// <summary>
    /// Harmony injects the private textNumbers field through the triple-underscore name.
    /// </summary>
    private static void StatsTextPostfix(TextMeshProUGUI ___textNumbers) => ApplyStatsLineHeight(___textNumbers);

    /// <summary>
    /// Rewrites StatsUI.Fetch. FetchPlayerUpgrades becomes VisibleUpgrades, the textInfo getter
    /// becomes RefreshTextInfo, and each display-name lookup is followed by ColorStatsName. Each
    /// replacement is a static method whose parameters match the original call's stack layout.
    /// </summary>
    private static IEnumerable<CodeInstruction> StatsLayout(IEnumerable<CodeInstruction> instructions)
    {
        var fetch = AccessTools.Method(typeof(StatsManager), nameof(StatsManager.FetchPlayerUpgrades));
        var visible = AccessTools.Method(typeof(RoleUpgradeTextPatch), nameof(VisibleUpgrades));
        var textInfo = AccessTools.PropertyGetter(typeof(TMP_Text), nameof(TMP_Text.textInfo));
        var refreshedTextInfo = AccessTools.Method(typeof(RoleUpgradeTextPatch), nameof(RefreshTextInfo));
        var displayName = AccessTools.Method(typeof(StatsUI), nameof(StatsUI.GetUpgradeDisplayName), [typeof(string)]);
        var colorName = AccessTools.Method(typeof(RoleUpgradeTextPatch), nameof(ColorStatsName));
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(fetch))
            {
                // The instance receiver already on the stack becomes the first argument of the
                // static replacement; Call is needed because the replacement is static.
                instruction.opcode = OpCodes.Call;
                instruction.operand = visible;
            }
            else if (instruction.Calls(textInfo))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = refreshedTextInfo;
            }
            else if (displayName != null && instruction.Calls(displayName))
            {
                // Keep the display name for the caller while the color is chosen from its stat key.
                instruction.opcode = OpCodes.Dup;
                instruction.operand = null;
                yield return instruction;
                yield return new CodeInstruction(OpCodes.Call, displayName);
                yield return new CodeInstruction(OpCodes.Call, colorName);
                continue;
            }
            yield return instruction;
        }
    }

    /// <summary>
    /// The stat key decides the color, while the text shown stays the display name.
    /// </summary>
    private static string ColorStatsName(string statKey, string name) => SynoRioPlugin.IsRoleUpgradeStat(statKey) ? "<color=" + RoleUpgradeColor + ">" + name + "</color>" : name;

    private static Dictionary<string, int> VisibleUpgrades(StatsManager stats, string steamId)
    {
        // Copies the dictionary, so the added temporary strength is never written into the
        // StatsManager's own data.
        var visible = new Dictionary<string, int>(stats.FetchPlayerUpgrades(steamId));
        RoleStatsDisplay.AddTemporaryStrength(SemiFunc.PlayerAvatarGetFromSteamID(steamId), visible);
        return visible;
    }

    /// <summary>
    /// Forces a reparse, even on an inactive object, so the textInfo read by Fetch matches the text
    /// after the line-height tag is added.
    /// </summary>
    private static TMP_TextInfo RefreshTextInfo(TMP_Text text)
    {
        ApplyStatsLineHeight(text);
        text.ForceMeshUpdate(ignoreActiveState: true, forceTextReparsing: true);
        return text.textInfo;
    }

    private static void ApplyStatsLineHeight(TMP_Text text)
    {
        // Null or empty text is left unchanged.
        if (!string.IsNullOrEmpty(text.text)) text.text = StatsLineHeight + text.text;
    }
}
