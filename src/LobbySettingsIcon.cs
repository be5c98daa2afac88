/*
 * Puts a gear image centred on a menu button, loading the embedded settings PNG once into a cached
 * texture that later calls reuse.
 */
using System.IO;
using System.Reflection;
using MenuLib.MonoBehaviors;
using UnityEngine;
using UnityEngine.UI;

namespace SynoRio;

internal static class LobbySettingsIcon
{
    private static Texture2D texture;

    internal static void Add(REPOButton button)
    {
        if (texture == null)
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SyvoLor.Assets.Settings.png");
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            // LoadImage replaces the 2x2 size with the PNG's own size, and passing true drops the
            // readable CPU copy after upload.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "SyvoLor Settings Icon" };
            texture.LoadImage(buffer.ToArray(), true);
        }
        var root = new GameObject("SyvoLor Settings Gear", typeof(RectTransform))
        {
            layer = button.gameObject.layer
        };
        var image = root.AddComponent<RawImage>();
        image.rectTransform.SetParent(button.rectTransform, false);
        image.rectTransform.anchorMin = image.rectTransform.anchorMax
            = image.rectTransform.pivot = new Vector2(.5f, .5f);
        image.rectTransform.anchoredPosition = Vector2.zero;
        image.rectTransform.sizeDelta = new Vector2(18f, 18f);
        image.texture = texture;
        // The gear ignores clicks so they reach the button, and as the target graphic it shows the
        // button's state tint.
        image.raycastTarget = false;
        button.GetComponent<Button>().targetGraphic = image;
    }
}
