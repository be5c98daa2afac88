using TMPro;
using UnityEngine;

namespace SynoRio.Roles.Patches
{
    /// <summary>
    /// The Mage's mana shown beside the stamina UI. The ability HUD moves the Mage's lines down
    /// while the bar object is active.
    /// </summary>
    internal static class ManaHelper
    {
        internal static readonly Color ManaColor = new Color(0.45f, 0.7f, 1f, 1f);

        /// <summary>
        /// The mana bar object, built under the stamina text on first use. It goes with the
        /// stamina UI when that is destroyed, and is built again.
        /// </summary>
        internal static GameObject? val2;
        private static TextMeshProUGUI? label;

        internal static string Text(int mana, int maximum) =>
            ModLocalization.Text("Mana", "Мана") + " " + mana + " / " + maximum;

        internal static void Show(bool shown, int mana, int maximum)
        {
            if (!shown)
            {
                if (val2 != null) val2.SetActive(false);
                return;
            }
            if (val2 == null || label == null) Create();
            if (val2 == null || label == null) return;
            val2.SetActive(true);
            string text = Text(mana, maximum);
            // Assigning text makes TextMeshPro rebuild its mesh, so it is set only on change.
            if (label.text != text) label.text = text;
        }

        private static void Create()
        {
            EnergyUI energy = Object.FindObjectOfType<EnergyUI>();
            if (energy == null || energy.Text == null) return;
            TextMeshProUGUI source = energy.Text;
            var go = new GameObject("SyvoLor Mana", typeof(RectTransform));
            go.layer = source.gameObject.layer;
            label = go.AddComponent<TextMeshProUGUI>();
            RectTransform rect = label.rectTransform;
            // A child of the stamina text, so it slides and scales with the stamina UI. Its
            // top-left corner sits just under the text's bottom-left corner.
            rect.SetParent(source.rectTransform, false);
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(0f, -2f);
            rect.sizeDelta = new Vector2(Mathf.Max(220f, source.rectTransform.rect.width * 2f), 33f);
            label.font = source.font;
            label.fontSharedMaterial = source.fontSharedMaterial;
            label.fontSize = source.fontSize * 0.5f;
            label.color = ManaColor;
            label.alignment = TextAlignmentOptions.Left;
            label.enableWordWrapping = false;
            label.raycastTarget = false;
            ModLocalization.EnsureCyrillicFallback(label);
            val2 = go;
        }
    }
}
