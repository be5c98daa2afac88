/*
 * Builds a brief copy of the mesh parts of an orb item's area effect at a given position. The
 * parts are tinted through property blocks and the copy is scaled so its largest dimension matches
 * a clamped diameter. A component then shrinks it to nothing over 0.26 seconds of unscaled time
 * and destroys it, or destroys it at once if the active scene changes. Colours come from the
 * item's colour preset in the stats dictionary, with fixed cold blues as the fallback. Errors are
 * logged and any partly built root is destroyed.
 */
namespace SynoRio.Roles;

using UnityEngine;
using UnityEngine.SceneManagement;

internal static class MagnetCompressionVisual
{
    private const string PrefabPath = "Items/Removed Items/Item Orb Magnet", ItemKey = "Item Orb Magnet";
    private const float Duration = 0.26f;
    /// <summary>
    /// Child names looked up under AreaEffect; any that are missing or have no mesh or material are
    /// skipped.
    /// </summary>
    private static readonly string[] Parts = { "effect", "outline_inside", "outline" };
    private static readonly Color ColdBody = new(0.25f, 0.55f, 1f, 0.10f), ColdEdge = new(0.55f, 0.85f, 1f, 0.50f);

    internal static void Spawn(Vector3 position, float diameter)
    {
        GameObject root = null;
        try
        {
            GameObject prefab = Resources.Load<GameObject>(PrefabPath);
            Transform area = prefab != null ? prefab.transform.Find("sphere effect/AreaEffect") : null;
            // A missing prefab or child path returns before anything is created.
            if (area == null) return;
            GetColors(out Color body, out Color edge);
            root = new GameObject("SyvoLor Magnet Compression Field");
            root.transform.position = position;
            root.transform.rotation = Quaternion.identity;
            float maxSize = 0f;
            foreach (string part in Parts)
            {
                Transform source = area.Find(part);
                if (source == null) continue;
                MeshFilter sourceFilter = source.GetComponent<MeshFilter>();
                MeshRenderer sourceRenderer = source.GetComponent<MeshRenderer>();
                Mesh mesh = sourceFilter != null ? sourceFilter.sharedMesh : null;
                if (mesh == null || sourceRenderer == null || sourceRenderer.sharedMaterial == null) continue;
                // The source's local transform is copied so every part keeps its layout relative
                // to the new root.
                GameObject part2 = new(part); part2.transform.SetParent(root.transform, false);
                part2.transform.localPosition = source.localPosition; part2.transform.localRotation = source.localRotation; part2.transform.localScale = source.localScale;
                part2.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = part2.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = sourceRenderer.sharedMaterial;
                // A property block tints only this renderer and leaves the shared material of the
                // prefab unchanged.
                MaterialPropertyBlock block = new(); block.SetColor("_Color", body); block.SetColor("_EdgeColor", edge); renderer.SetPropertyBlock(block);
                // Tracks the largest scaled bounds dimension across all parts. For example, a mesh
                // 2 units across with a 0.5 scale contributes 1.
                Vector3 size = Vector3.Scale(mesh.bounds.size, source.localScale); maxSize = Mathf.Max(maxSize, Mathf.Max(size.x, Mathf.Max(size.y, size.z)));
            }
            // With no usable part there is nothing to size, so the empty root is removed.
            if (maxSize <= 0.001f) { Object.Destroy(root); return; }
            // A non-finite diameter falls back to 0.45; any other value is clamped to 0.12 to
            // 1.25. For example, 2 becomes 1.25, and with maxSize 2.5 the root scale is 0.5.
            float target = float.IsNaN(diameter) || float.IsInfinity(diameter) ? 0.45f : Mathf.Clamp(diameter, 0.12f, 1.25f);
            // The component is added after scaling, so its Awake captures the final scale as the
            // starting size.
            root.transform.localScale = Vector3.one * target / maxSize; root.AddComponent<CompressionVfx>();
        }
        catch (System.Exception exception) { if (root != null) Object.Destroy(root); try { SynoRioPlugin.Logger.LogWarning($"Magnet compression visual skipped: {exception.Message}"); } catch { Debug.LogWarning($"Magnet compression visual skipped: {exception.Message}"); } }
    }

    private static void GetColors(out Color body, out Color edge)
    {
        ColorPresets preset = null;
        // A failed lookup is logged and the default colours are used instead.
        try { if (StatsManager.instance != null && StatsManager.instance.itemDictionary.TryGetValue(ItemKey, out Item item) && item != null) preset = item.colorPreset; }
        catch (System.Exception exception) { Debug.LogWarning($"Magnet compression preset lookup skipped: {exception.Message}"); }
        if (preset == null) { body = ColdBody; edge = ColdEdge; return; }
        Color main = preset.GetColorMain(), light = preset.GetColorLight();
        // The alphas are fixed at 0.10 and 0.50 whatever the preset, the same values as the
        // defaults.
        body = new Color(main.r, main.g, main.b, 0.10f); edge = new Color(light.r, light.g, light.b, 0.50f);
    }

    private sealed class CompressionVfx : MonoBehaviour
    {
        private Scene scene;
        private Vector3 initialScale;
        private float elapsed;
        private void Awake() { scene = SceneManager.GetActiveScene(); initialScale = transform.localScale; }
        private void Update()
        {
            if (SceneManager.GetActiveScene() != scene) { Destroy(gameObject); return; }
            // Unscaled time lets the effect finish even when the time scale is zero.
            elapsed += Time.unscaledDeltaTime;
            float progress = Mathf.Clamp01(elapsed / Duration), inverse = 1f - progress;
            // The scale falls off quadratically: at half the duration it is 0.25 of the starting
            // size.
            transform.localScale = initialScale * (inverse * inverse);
            if (progress >= 1f) Destroy(gameObject);
        }
    }
}
