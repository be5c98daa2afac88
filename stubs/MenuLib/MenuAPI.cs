// Stand-in for MenuLib: the builders of popup pages and their controls, and the hooks into the game's menus.
using System;
using System.Collections.Generic;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MenuLib
{
    public static partial class MenuAPI
    {
        private static readonly List<Action<Transform>> settingsMenuBuilders = new List<Action<Transform>>();
        private static readonly List<Action<Transform>> lobbyMenuBuilders = new List<Action<Transform>>();

        // The builders run every time the game's settings or lobby menu is built.
        public static void AddElementToSettingsMenu(Action<Transform> builder) => settingsMenuBuilders.Add(builder);

        public static void AddElementToLobbyMenu(Action<Transform> builder) => lobbyMenuBuilders.Add(builder);

        // Host side: builds the game's settings menu page and runs the registered builders on it.
        public static RectTransform OpenSettingsMenu() => BuildGameMenu("Menu Page Settings", settingsMenuBuilders, false);

        // Host side: builds the game's lobby menu page and runs the registered builders on it.
        public static RectTransform OpenLobbyMenu() => BuildGameMenu("Menu Page Lobby", lobbyMenuBuilders, true);

        private static RectTransform BuildGameMenu(string name, List<Action<Transform>> builders, bool lobby)
        {
            var menuObject = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)menuObject.transform;
            rect.sizeDelta = new Vector2(1440f, 810f);
            menuObject.AddComponent<MenuPage>();
            if (lobby) menuObject.AddComponent<MenuPageLobby>();
            foreach (var builder in builders.ToArray()) builder(rect);
            return rect;
        }

        /// <summary>
        /// The pageDimmerVisibility argument is ignored in this stub, which builds no dimmer behind
        /// the page; in MenuLib it sets whether the page's background dimmer is shown.
        /// </summary>
        public static REPOPopupPage CreateREPOPopupPage(string headerText, REPOPopupPage.PresetSide presetSide,
            bool shouldCachePage = true, bool pageDimmerVisibility = false, float spacing = 0f)
        {
            var pageObject = new GameObject("Menu Page " + headerText, typeof(RectTransform));
            // A page stays inactive until it is opened.
            pageObject.SetActive(false);
            var page = pageObject.AddComponent<REPOPopupPage>();
            page.rectTransform = (RectTransform)pageObject.transform;
            page.rectTransform.sizeDelta = new Vector2(360f, 420f);
            page.rectTransform.anchoredPosition = new Vector2(presetSide == REPOPopupPage.PresetSide.Left ? -200f : 200f, 0f);
            page.menuPage = pageObject.AddComponent<MenuPage>();
            page.cachePage = shouldCachePage;
            page.headerTMP = CreateText("Header", page.rectTransform, headerText, 32f);

            page.maskRectTransform = CreateRect("Mask", page.rectTransform);
            page.maskRectTransform.sizeDelta = new Vector2(300f, 340f);
            var content = CreateRect("Scroll View", page.maskRectTransform);
            content.sizeDelta = new Vector2(300f, 0f);
            page.scrollView = content.gameObject.AddComponent<REPOScrollView>();
            page.scrollView.spacing = spacing;
            return page;
        }

        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition)
        {
            var button = CreateElement<REPOButton>("Button - " + text, parent, localPosition);
            button.gameObject.AddComponent<Button>();
            button.menuButton = button.gameObject.AddComponent<MenuButton>();
            button.labelTMP = CreateText("Label", button.rectTransform, text, 22f);
            button.onClick = onClick;
            return button;
        }

        public static REPOLabel CreateREPOLabel(string text, Transform parent, Vector2 localPosition = default)
        {
            var label = CreateElement<REPOLabel>("Label - " + text, parent, localPosition);
            label.labelTMP = CreateText("Label", label.rectTransform, text, 24f);
            return label;
        }

        public static REPOToggle CreateREPOToggle(string text, Action<bool> onToggle, Transform parent, Vector2 localPosition,
            string leftButtonText, string rightButtonText, bool defaultValue)
        {
            var toggle = CreateElement<REPOToggle>("Toggle - " + text, parent, localPosition);
            toggle.labelTMP = CreateText("Label", toggle.rectTransform, text, 20f);
            toggle.leftButtonTMP = CreateText("Text", CreateRect("RawImage (1) Left", toggle.rectTransform), leftButtonText, 20f);
            toggle.rightButtonTMP = CreateText("Text", CreateRect("RawImage (1) Right", toggle.rectTransform), rightButtonText, 20f);
            toggle.SetState(defaultValue, false);
            toggle.onToggle = onToggle;
            return toggle;
        }

        public static REPOSlider CreateREPOSlider(string text, string description, Action<int> onValueChanged, Transform parent,
            Vector2 localPosition, int min, int max, int defaultValue)
        {
            var slider = CreateSlider(text, description, parent, localPosition, min, max, 0);
            slider.SetValue(defaultValue, false);
            slider.onValueChanged = value => onValueChanged?.Invoke((int)Math.Round(value));
            return slider;
        }

        public static REPOSlider CreateREPOSlider(string text, string description, Action<float> onValueChanged, Transform parent,
            Vector2 localPosition, float min, float max, int precision, float defaultValue)
        {
            var slider = CreateSlider(text, description, parent, localPosition, min, max, precision);
            slider.SetValue(defaultValue, false);
            slider.onValueChanged = onValueChanged;
            return slider;
        }

        // An options slider reports the chosen option's text.
        public static REPOSlider CreateREPOSlider(string text, string description, Action<string> onOptionChanged, Transform parent,
            string[] stringOptions, string defaultOption)
        {
            var slider = CreateOptionsSlider(text, description, parent, stringOptions, defaultOption);
            slider.onValueChanged = value => onOptionChanged?.Invoke(slider.stringOptions[(int)value]);
            return slider;
        }

        // An options slider reports the chosen option's index.
        public static REPOSlider CreateREPOSlider(string text, string description, Action<int> onOptionChanged, Transform parent,
            string[] stringOptions, string defaultOption)
        {
            var slider = CreateOptionsSlider(text, description, parent, stringOptions, defaultOption);
            slider.onValueChanged = value => onOptionChanged?.Invoke((int)value);
            return slider;
        }

        public static REPOInputField CreateREPOInputField(string text, Action<string> onValueChanged, Transform parent,
            Vector2 localPosition, bool onlyNotifyOnSubmit, string placeholder, string defaultValue)
        {
            var input = CreateElement<REPOInputField>("Input Field - " + text, parent, localPosition);
            input.labelTMP = CreateText("Label", input.rectTransform, text, 20f);
            input.inputStringSystem = CreateRect("Input", input.rectTransform).gameObject.AddComponent<MenuTextInput>();
            input.inputStringSystem.SetValue(defaultValue, false);
            input.onValueChanged = onValueChanged;
            return input;
        }

        private static REPOSlider CreateOptionsSlider(string text, string description, Transform parent, string[] stringOptions,
            string defaultOption)
        {
            var slider = CreateSlider(text, description, parent, default, 0f, stringOptions.Length - 1, 0);
            slider.stringOptions = stringOptions;
            slider.SetValue(Math.Max(0, Array.IndexOf(stringOptions, defaultOption)), false);
            return slider;
        }

        private static REPOSlider CreateSlider(string text, string description, Transform parent, Vector2 localPosition,
            float min, float max, int precision)
        {
            var slider = CreateElement<REPOSlider>("Slider - " + text, parent, localPosition);
            slider.labelTMP = CreateText("Label", slider.rectTransform, text, 20f);
            slider.descriptionTMP = CreateText("Description", slider.rectTransform, description, 12f);
            var bar = CreateRect("Bar", slider.rectTransform);
            slider.valueTMP = CreateText("Value", bar, string.Empty, 18f);
            slider.maskedValueTMP = CreateText("Value", CreateRect("Bar Mask", bar), string.Empty, 18f);
            slider.min = min;
            slider.max = max;
            slider.precision = precision;
            return slider;
        }

        private static T CreateElement<T>(string name, Transform parent, Vector2 localPosition) where T : REPOElement
        {
            var rect = CreateRect(name, parent);
            rect.localPosition = localPosition;
            var element = rect.gameObject.AddComponent<T>();
            element.rectTransform = rect;
            return element;
        }

        private static RectTransform CreateRect(string name, Transform parent)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            return rect;
        }

        private static TextMeshProUGUI CreateText(string name, Transform parent, string text, float fontSize)
        {
            var label = CreateRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = fontSize;
            return label;
        }
    }
}
