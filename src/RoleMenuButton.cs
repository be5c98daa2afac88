/*
 * Creates a MenuLib button at a fixed size whose stock label is hidden and replaced by a new
 * auto-sizing TextMeshPro label. The button gets a color-tint transition using the menu button's
 * own normal, hover and click colors. When the parent is inside a lobby page, a background copied
 * from the lobby's largest dark image is placed behind the label so the button matches that page.
 */
using MenuLib; using MenuLib.MonoBehaviors;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SynoRio
{
    internal static class RoleMenuButton
    {
        internal static REPOButton Create(string text, Action click, Transform parent, Vector2 position, Vector2 size, float fontSize = 18f)
        {
            REPOButton button = MenuAPI.CreateREPOButton(text, click, parent, position);
            // Size is applied both as the override and as sizeDelta, with a centered pivot so
            // position is the button's center.
            button.overrideButtonSize = size;
            button.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            button.rectTransform.sizeDelta = size;
            AddLobbyBackground(button, parent);
            TextMeshProUGUI original = button.labelTMP;
            // The stock label is always disabled. Its object is deactivated only when it is a
            // separate child, so the button object itself stays active.
            original.enabled = false;
            if (original.gameObject != button.gameObject)
            {
                original.gameObject.SetActive(false);
            }
            GameObject labelObject = new GameObject("SyvoLor Button Label", typeof(RectTransform));
            labelObject.layer = button.gameObject.layer;
            TextMeshProUGUI label = labelObject.AddComponent<TextMeshProUGUI>();
            // The new label stretches over the whole button, copies font and style from the stock
            // label, and auto-sizes between 10 and fontSize without wrapping.
            label.rectTransform.SetParent(button.rectTransform, false);
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = label.rectTransform.offsetMax = Vector2.zero;
            label.font = original.font;
            label.fontStyle = original.fontStyle;
            label.color = Color.white;
            label.text = text;
            label.alignment = TextAlignmentOptions.Center;
            label.enableAutoSizing = true;
            label.fontSize = label.fontSizeMax = fontSize;
            label.fontSizeMin = 10f;
            label.enableWordWrapping = false;
            label.raycastTarget = false;
            ModLocalization.ApplyFont(label);
            // Replacing labelTMP makes later writes through it, such as the localized "Back" label
            // bound in RoleInfoWindow, reach the visible label.
            button.labelTMP = label;

            Button control = button.GetComponent<Button>();
            control.transition = Selectable.Transition.ColorTint;
            ColorBlock colors = control.colors;
            colors.normalColor = button.menuButton.colorNormal;
            colors.highlightedColor = colors.selectedColor = button.menuButton.colorHover;
            colors.pressedColor = button.menuButton.colorClick;
            control.colors = colors;
            // The label is the tint target, so hover and click colors tint the text. Highlighted
            // and selected share the hover color.
            control.targetGraphic = label;
            return button;
        }

        private static void AddLobbyBackground(REPOButton button, Transform parent)
        {
            // Without a lobby page above the parent, no background is added.
            MenuPageLobby lobby = parent.GetComponentInParent<MenuPageLobby>();
            if (lobby == null)
            {
                return;
            }
            // Candidates, including inactive ones, are images not inside a Button, with alpha
            // above 0.05, r+g+b below 0.6 and at least 180 by 100 px. The one with the largest
            // area wins.
            Image source = lobby.GetComponentsInChildren<Image>(true).Where(image =>
                image.GetComponentInParent<Button>() == null &&
                image.color.a > 0.05f &&
                image.color.r + image.color.g + image.color.b < 0.6f &&
                image.rectTransform.rect.width >= 180f && image.rectTransform.rect.height >= 100f)
                .OrderByDescending(image => image.rectTransform.rect.width * image.rectTransform.rect.height).FirstOrDefault();

            GameObject backgroundObject = new GameObject("SyvoLor Lobby Button Background", typeof(RectTransform));
            backgroundObject.layer = button.gameObject.layer;
            Image background = backgroundObject.AddComponent<Image>();
            RectTransform rect = background.rectTransform;
            rect.SetParent(button.rectTransform, false);
            // First sibling so the background draws behind the label.
            rect.SetAsFirstSibling();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            // With no candidate, the background is plain half-transparent black.
            background.color = source != null ? source.color : new Color(0f, 0f, 0f, 0.5f);
            if (source != null)
            {
                background.sprite = source.sprite;
                background.type = source.type;
                background.material = source.material;
                background.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            }
            background.raycastTarget = false;
        }
    }
}
