/*
 * Adds a role label beside each player row in the lobby menu by postfixing
 * MenuPlayerListed.Update. Each row gets one label, created on first use and held in a
 * ConditionalWeakTable keyed by the row. Outside the lobby menu the label is hidden. Otherwise its
 * text is the local selected role or the role another player published through LobbyRoleNetwork.
 * Its font, colour and position follow the row's name text every frame.
 */
namespace SynoRio;

using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[HarmonyPatch(typeof(MenuPlayerListed), "Update")]
internal static class LobbyPlayerRoleLabels
{
    /// <summary>
    /// Reads a private field by reflection. If the field does not exist this stays null, and the
    /// lookup below falls back to the avatar's owner.
    /// </summary>
    private static readonly FieldInfo PlayerField = AccessTools.Field(typeof(MenuPlayerListed), "playerPhoton");
    /// <summary>
    /// The weak table lets a row be collected without this dictionary keeping it alive.
    /// </summary>
    private static readonly ConditionalWeakTable<MenuPlayerListed, TextMeshProUGUI> Labels = new();

    [HarmonyPostfix]
    private static void UpdateRole(MenuPlayerListed __instance)
    {
        TextMeshProUGUI source = __instance.playerName;
        bool enabled = source != null && __instance.GetComponentInParent<MenuPageLobby>() != null && SemiFunc.RunIsLobbyMenu();
        if (!enabled)
        {
            if (Labels.TryGetValue(__instance, out TextMeshProUGUI disabled) && disabled != null)
            {
                disabled.enabled = false;
            }
            return;
        }

        MenuPageLobby lobbyPage = __instance.GetComponentInParent<MenuPageLobby>();
        // The factory runs only the first time a row is seen; later frames reuse the same label.
        TextMeshProUGUI label = Labels.GetValue(__instance, _ => CreateLabel(source, __instance.transform));
        if (label == null)
        {
            return;
        }

        // Prefers the reflected Photon player and falls back to the owner of the row avatar's
        // PhotonView.
        Player player = PlayerField?.GetValue(__instance) as Player ?? __instance.playerAvatar?.photonView?.Owner;
        bool local = __instance.isLocal || player?.IsLocal == true || (__instance.playerAvatar != null && __instance.playerAvatar.isLocal);
        string choice = null;
        if (local)
        {
            choice = SynoRioPlugin.Settings.SelectedRoleChoice;
        }
        else if (LobbyRoleNetwork.TryGetRole(player, out string received))
        {
            choice = received;
        }

        // A missing or unrecognised choice shows a dash rather than a raw value.
        string display = string.IsNullOrEmpty(choice) || Array.IndexOf(ConfigTranslations.RoleIds, choice) < 0
            ? "—" : SynoRioPlugin.Settings.RoleDisplayName(choice);
        if (label.text != display)
        {
            label.text = display;
        }
        // The font is copied only when it differs. The Cyrillic fallback is re-applied after each
        // font swap, so Russian role names keep rendering.
        if (label.font != source.font)
        {
            label.font = source.font;
            label.fontSharedMaterial = source.fontSharedMaterial;
            ModLocalization.EnsureCyrillicFallback(label);
        }
        label.color = source.color;
        label.alignment = TextAlignmentOptions.Left;
        label.enabled = source.enabled;
        label.fontSizeMax = 12f;
        label.fontSizeMin = 8f;
        label.fontSize = label.fontSizeMax;
        // Empty name text has zero-height bounds, so the rect centre is used instead.
        Vector3 nameCenter = source.textBounds.size.y > 0f ? source.textBounds.center : source.rectTransform.rect.center;
        // Converts the name's centre into lobby-page space to get the row's height. The label is
        // then placed at a fixed x of 360 in that space and converted back into the row's local
        // space.
        float rowY = lobbyPage.transform.InverseTransformPoint(
            source.rectTransform.TransformPoint(nameCenter)).y;
        Vector3 labelPoint = lobbyPage.transform.TransformPoint(new Vector3(360f, rowY, 0f));
        label.rectTransform.localPosition = __instance.transform.InverseTransformPoint(labelPoint);
        label.rectTransform.sizeDelta = new Vector2(95f, 28f);
    }

    /// <summary>
    /// Builds the label under the row, anchored and pivoted at its left middle. It copies the
    /// name's font and style, shrinks text to fit on one line and ignores raycasts.
    /// </summary>
    private static TextMeshProUGUI CreateLabel(TextMeshProUGUI source, Transform row)
    {
        GameObject gameObject = new(
            "SyvoLor Lobby Player Role",
            typeof(RectTransform));
        gameObject.layer = source.gameObject.layer;
        TextMeshProUGUI label = gameObject.AddComponent<TextMeshProUGUI>();
        RectTransform transform = label.rectTransform;
        transform.SetParent(row, false);
        transform.anchorMin = transform.anchorMax = new Vector2(0f, 0.5f);
        transform.pivot = new Vector2(0f, 0.5f);
        label.font = source.font;
        label.fontSharedMaterial = source.fontSharedMaterial;
        label.fontStyle = source.fontStyle;
        label.alignment = TextAlignmentOptions.Left;
        label.enableAutoSizing = true;
        label.enableWordWrapping = false;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.richText = false;
        label.raycastTarget = false;
        ModLocalization.EnsureCyrillicFallback(label);
        return label;
    }
}
