// Stand-in for MenuLib: the controls a popup page holds, each running the callback it was built with.
using System;
using TMPro;
using UnityEngine;

namespace MenuLib.MonoBehaviors
{
    public partial class REPOElement
    {
        public RectTransform rectTransform;
    }

    public partial class REPOButton
    {
        public TextMeshProUGUI labelTMP;
        public MenuButton menuButton;
        public Vector2 overrideButtonSize;
        internal Action onClick;

        // Host side: a click on the button.
        public void Press() => onClick?.Invoke();
    }

    public partial class REPOLabel
    {
        public TextMeshProUGUI labelTMP;
    }

    public partial class REPOToggle
    {
        public TextMeshProUGUI labelTMP;
        public TextMeshProUGUI leftButtonTMP;
        public TextMeshProUGUI rightButtonTMP;
        internal Action<bool> onToggle;

        // The left button stands for true, the right one for false; the chosen one is lit.
        public void SetState(bool state, bool invokeCallback)
        {
            leftButtonTMP.color = state ? Color.white : Color.gray;
            rightButtonTMP.color = state ? Color.gray : Color.white;
            if (invokeCallback) onToggle?.Invoke(state);
        }
    }

    public partial class REPOSlider
    {
        public TextMeshProUGUI labelTMP;
        public TextMeshProUGUI descriptionTMP;
        // When set, the slider picks one of these by index instead of a number.
        public string[] stringOptions = Array.Empty<string>();
        internal TextMeshProUGUI valueTMP;
        internal TextMeshProUGUI maskedValueTMP;
        internal Action<float> onValueChanged;
        internal float min;
        internal float max;
        internal int precision;
        private float value;

        public void SetValue(float value, bool invokeCallback)
        {
            bool options = stringOptions.Length > 0;
            float clamped = Mathf.Clamp(value, options ? 0f : min, options ? stringOptions.Length - 1 : max);
            this.value = (float)Math.Round(clamped, options ? 0 : precision);
            UpdateBarText();
            if (invokeCallback) onValueChanged?.Invoke(this.value);
        }

        private void UpdateBarText()
        {
            string text = stringOptions.Length > 0
                ? stringOptions[Math.Min((int)value, stringOptions.Length - 1)]
                : value.ToString("F" + precision);
            valueTMP.text = text;
            maskedValueTMP.text = text;
        }
    }

    public partial class REPOInputField
    {
        public TextMeshProUGUI labelTMP;
        public MenuTextInput inputStringSystem;
        internal Action<string> onValueChanged;

        // Host side: text typed into the field and submitted.
        public void Submit(string text)
        {
            inputStringSystem.SetValue(text, false);
            onValueChanged?.Invoke(text);
        }
    }
}
