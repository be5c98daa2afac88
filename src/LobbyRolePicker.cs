/*
 * Builds a compact role selector from MenuLib buttons and labels, placed either in the lobby or on
 * a late-join popup page. The outer class only positions and parents the widget. PickerView keeps
 * a draft role: the arrow buttons cycle it through the available choices, and Confirm hands it to
 * the config. The info window and the late-join page share Escape handling, and the frame on which
 * the info window took Escape is recorded so the popup does not also treat that press as accepting
 * the saved role. The display refreshes on language change, after each action, and once a second.
 */
using System;
using System.Linq;
using MenuLib;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SynoRio;

internal sealed class LobbyRolePicker(SynoRioConfig config)
{
    /// <summary>
    /// Anchors the widget 150 units left of and 120 units below the parent's top-right corner. A
    /// parent without a RectTransform falls back to fixed corner values, which gives a local
    /// position of (570, 285).
    /// </summary>
    internal void Build(Transform parent)
    {
        var rect = parent as RectTransform;
        var x = rect != null ? rect.rect.xMax : 720f;
        var y = rect != null ? rect.rect.yMax : 405f;
        Build(parent, new Vector3(x - 150f, y - 120f, 0f));
    }

    /// <summary>
    /// The picker gets both callbacks, so Confirm and Escape both end the page through
    /// useChosenRole.
    /// </summary>
    internal REPOPopupPage CreateLateJoinPage(Action useChosenRole, Func<bool> canChoose)
    {
        var page = MenuAPI.CreateREPOPopupPage(
            ModLocalization.Text("Choose your role", "Выберите роль"),
            REPOPopupPage.PresetSide.Left,
            false,
            true);
        ModLocalization.BindLabel(page.headerTMP, "Choose your role", "Выберите роль");
        var picker = Build(page.transform, new Vector3(-18f, 0f, 0f), useChosenRole, canChoose);
        // Escape accepts the saved choice only when all three hold: this popup is the current
        // page, the same press did not just close the info window, and canChoose allows it.
        page.onEscapePressed = delegate
        {
            if (MenuManager.instance.currentMenuPage != page.menuPage
                || picker.ReturnedFromInfoThisFrame || !canChoose())
            {
                return false;
            }
            useChosenRole();
            return true;
        };
        page.OpenPage(false);
        return page;
    }

    /// <summary>
    /// Closes the info window first so it is not left open, then closes the popup only if it is
    /// still current and not already closing. A repeated call therefore does nothing, and without a
    /// MenuManager there is nothing to close.
    /// </summary>
    internal static void CloseLateJoinPage(REPOPopupPage page)
    {
        if (MenuManager.instance == null)
        {
            return;
        }
        page.GetComponentInChildren<PickerView>(true)?.CloseDescription();
        if (MenuManager.instance.currentMenuPage == page.menuPage
            && page.menuPage.currentPageState != MenuPage.PageState.Closing)
        {
            page.ClosePage(false);
        }
    }

    private PickerView Build(
        Transform parent,
        Vector3 position,
        Action onConfirmed = null,
        Func<bool> canChoose = null)
    {
        // The root takes the parent's layer, and its 235 by 75 size holds the arrow row with the
        // Confirm row below it.
        var root = new GameObject("SyvoLor Lobby Role Picker", typeof(RectTransform))
        {
            layer = parent.gameObject.layer
        };
        var rect = root.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.localPosition = position;
        rect.sizeDelta = new Vector2(235f, 75f);
        var view = root.AddComponent<PickerView>();
        view.Initialize(config, onConfirmed, canChoose);
        return view;
    }

    /// <summary>
    /// The draft is the role on show, and it becomes the player's choice only when Confirm
    /// succeeds. A null onConfirmed means lobby mode with a settings button; a non-null one means
    /// late-join mode with an Escape hint.
    /// </summary>
    private sealed class PickerView : MonoBehaviour
    {
        private SynoRioConfig config;
        private RoleInfoWindow descriptionPage;
        private REPOLabel roleLabel;
        private string draft = string.Empty;
        private float nextRefresh;
        /// <summary>
        /// A value of -1 means no Escape from the info window has been recorded. Because it is
        /// compared with Time.frameCount, the flag holds only during that one frame.
        /// </summary>
        private int lastInfoEscapeFrame = -1;
        private Action onConfirmed;
        private Func<bool> canChoose;

        internal bool ReturnedFromInfoThisFrame => lastInfoEscapeFrame == Time.frameCount;

        /// <summary>
        /// Lays out a row at y 0 with the left arrow at -86, the role label in the centre, the
        /// right arrow at +86 and Info at 122. A second row at y -40 holds Confirm, plus either the
        /// settings gear or, lower at -73, the Escape hint. The draft starts from the saved choice.
        /// </summary>
        internal void Initialize(SynoRioConfig settings, Action onConfirmed, Func<bool> canChoose)
        {
            config = settings;
            draft = config.SelectedRoleChoice;
            this.onConfirmed = onConfirmed;
            this.canChoose = canChoose;
            ArrowButton(false, Previous, new Vector2(-86f, 0f));
            roleLabel = MenuAPI.CreateREPOLabel(string.Empty, transform, Vector2.zero);
            roleLabel.rectTransform.sizeDelta = new Vector2(140f, 30f);
            roleLabel.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            roleLabel.labelTMP.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            roleLabel.labelTMP.rectTransform.sizeDelta = new Vector2(140f, 30f);
            roleLabel.labelTMP.alignment = TextAlignmentOptions.Center;
            // Auto-sizing between 10 and 24 lets long role names fit the 140-wide label.
            roleLabel.labelTMP.enableAutoSizing = true;
            roleLabel.labelTMP.fontSizeMax = 24f;
            roleLabel.labelTMP.fontSizeMin = 10f;
            ModLocalization.ApplyFont(roleLabel.labelTMP);
            ArrowButton(true, Next, new Vector2(86f, 0f));

            var info = Button("Info", OpenDescription, new Vector2(122f, 0f), size: new Vector2(44f, 30f), fontSize: 12f);
            ModLocalization.BindLabel(info.labelTMP, "Info", "Инфо");

            var confirm = Button("Confirm", Confirm, new Vector2(0f, -40f), size: new Vector2(200f, 30f));
            ModLocalization.BindLabel(confirm.labelTMP, "Confirm", "Подтвердить");
            if (onConfirmed == null)
            {
                var settingsButton = Button(string.Empty, config.OpenMenu, new Vector2(122f, -40f), size: new Vector2(44f, 30f));
                settingsButton.gameObject.name = "SyvoLor Lobby Settings";
                LobbySettingsIcon.Add(settingsButton);
            }
            else
            {
                var hint = MenuAPI.CreateREPOLabel(string.Empty, transform, new Vector2(0f, -73f));
                hint.rectTransform.sizeDelta = new Vector2(230f, 22f);
                hint.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                hint.labelTMP.alignment = TextAlignmentOptions.Center;
                hint.labelTMP.fontSize = 12f;
                ModLocalization.BindLabel(
                    hint.labelTMP,
                    "Esc to use your saved choice",
                    "Esc — использовать сохранённый выбор");
            }
            // OnDestroy removes this subscription. The direct Refresh call fills the label
            // straight away.
            ModLocalization.LanguageChanged += Refresh;
            Refresh();
        }

        private REPOButton Button(
            string text,
            Action click,
            Vector2 position,
            Vector2 size,
            float fontSize = 18f)
        {
            return RoleMenuButton.Create(text, click, transform, position, size, fontSize);
        }

        private void ArrowButton(bool right, Action click, Vector2 position)
        {
            var button = Button(
                string.Empty,
                click,
                position,
                new Vector2(28f, 30f),
                18f);
            button.gameObject.name = right ? "SyvoLor Next Role" : "SyvoLor Previous Role";
            // Borrows the game's own arrow texture from any loaded RawImage. If none is loaded
            // yet, text arrows are used instead.
            var source = Resources.FindObjectsOfTypeAll<RawImage>().FirstOrDefault(image =>
                image.texture != null && image.texture.name == "icon arrow");
            if (source == null)
            {
                SynoRioPlugin.Logger.LogWarning("Native 'icon arrow' is unavailable; using a directional arrow fallback.");
                button.labelTMP.text = right ? "→" : "←";
                return;
            }
            var arrow = new GameObject("Native Arrow", typeof(RectTransform))
            {
                layer = button.gameObject.layer
            };
            var image = arrow.AddComponent<RawImage>();
            var rect = image.rectTransform;
            rect.SetParent(button.rectTransform, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(16f, 16f);
            // The right button keeps the texture's orientation, and the left button turns it 180
            // degrees.
            rect.localRotation = Quaternion.Euler(0f, 0f, right ? 0f : 180f);
            image.texture = source.texture;
            image.uvRect = source.uvRect;
            image.color = button.labelTMP.color;
            // Clicks pass through the image to the button, and making it the target graphic lets
            // the button's state tint act on the arrow.
            image.raycastTarget = false;
            button.GetComponent<Button>().targetGraphic = image;
        }

        private void Previous() => Move(-1);

        private void Next() => Move(1);

        /// <summary>
        /// Steps through the available choices with wraparound. With three options and the draft at
        /// index 0, offset -1 gives (0 - 1 + 3) % 3 = 2, the last option. A draft not in the list
        /// counts as index 0, so Next lands on options[1]. No options leaves the draft unchanged.
        /// </summary>
        private void Move(int offset)
        {
            var options = config.GetAvailableRoleChoices();
            if (options.Length == 0)
            {
                return;
            }
            var index = Array.IndexOf(options, draft);
            if (index < 0)
            {
                index = 0;
            }
            draft = options[(index + offset + options.Length) % options.Length];
            Refresh();
        }

        /// <summary>
        /// A null canChoose allows confirming, because null?.Invoke() is not equal to false. After
        /// a successful confirm the draft is reloaded from the saved selection, so the label shows
        /// what the config stored. Refresh runs even on failure, so the draft is put back to a
        /// valid choice.
        /// </summary>
        private void Confirm()
        {
            if (canChoose?.Invoke() == false)
            {
                return;
            }
            if (config.ConfirmRoleChoice(draft))
            {
                draft = config.SelectedRoleChoice;
                onConfirmed?.Invoke();
            }
            Refresh();
        }

        /// <summary>
        /// Creates the info window on first use and reuses it afterwards. Its Escape handler only
        /// records the frame, which lets the late-join popup ignore that same press.
        /// </summary>
        private void OpenDescription()
        {
            if (descriptionPage == null)
            {
                descriptionPage = RoleInfoWindow.Create();
                var page = descriptionPage;
                page.Page.onEscapePressed = delegate
                {
                    if (MenuManager.instance.currentMenuPage != page.Page.menuPage)
                    {
                        return false;
                    }
                    lastInfoEscapeFrame = Time.frameCount;
                    return true;
                };
            }
            RefreshDescription();
            descriptionPage.Open();
        }

        internal void CloseDescription()
        {
            if (descriptionPage != null
                && MenuManager.instance.currentMenuPage == descriptionPage.Page.menuPage)
            {
                descriptionPage.Close();
            }
        }

        /// <summary>
        /// Keeps the draft valid when the available roles change. A draft that is no longer offered
        /// becomes the saved selection if that is offered, or else the first option; with no
        /// options the draft stays as it is.
        /// </summary>
        private void Refresh()
        {
            if (config == null)
            {
                return;
            }
            var options = config.GetAvailableRoleChoices();
            if (Array.IndexOf(options, draft) < 0 && options.Length > 0)
            {
                draft = Array.IndexOf(options, config.SelectedRoleChoice) >= 0
                    ? config.SelectedRoleChoice
                    : options[0];
            }
            if (roleLabel != null)
            {
                roleLabel.labelTMP.text = config.RoleDisplayName(draft);
            }
            RefreshDescription();
        }

        private void RefreshDescription()
        {
            if (descriptionPage == null)
            {
                return;
            }
            // The index comes from the full role list, not the available list, and is -1 when the
            // draft is not in it.
            var roleIndex = Array.IndexOf(LobbyRoleChoice.Names, draft);
            descriptionPage.SetContent(roleIndex, config.RoleDisplayName(draft), config.RoleDescription(draft));
        }

        /// <summary>
        /// Polls once per second of unscaled time, so it still runs while game time is paused and
        /// picks up changes to the available roles.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < nextRefresh)
            {
                return;
            }
            nextRefresh = Time.unscaledTime + 1f;
            Refresh();
        }

        /// <summary>
        /// Unsubscribes so that later language changes do not refresh a destroyed view, and
        /// disposes the info window this view created.
        /// </summary>
        private void OnDestroy()
        {
            ModLocalization.LanguageChanged -= Refresh;
            if (descriptionPage != null)
            {
                descriptionPage.Dispose();
            }
        }
    }
}
