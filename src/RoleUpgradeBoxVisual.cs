/*
 * Turns an upgrade prefab into a textured box with two lamps and front and back labels that show
 * the upgrade's localized name and role. Build runs once per prefab: it needs a child "Mesh" with
 * a MeshFilter and MeshRenderer, swaps in a generated cuboid and two materials, adds the lights,
 * then attaches this component holding the label references. At runtime Start fills the labels,
 * and OnEnable/OnDisable keep Refresh subscribed to language changes only while enabled. SetLabels
 * scales each label so its text fits a fixed box on the face.
 */
using MenuLib;
using MenuLib.MonoBehaviors;
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;

namespace SynoRio;

public sealed class RoleUpgradeBoxVisual : MonoBehaviour
{
    /// <summary>
    /// Full size of the generated cuboid in the body's local units; CreateCuboid halves each value
    /// to place corners around the origin.
    /// </summary>
    const float Width = 0.17634217f;
    const float Height = 0.26743123f;
    const float Depth = 0.070177124f;
    /// <summary>
    /// Each array holds the front label at index 0 and the back label at index 1; being serialized,
    /// the references and id survive when the prefab is instantiated.
    /// </summary>
    [SerializeField] TextMeshPro[] titleLabels = Array.Empty<TextMeshPro>();
    [SerializeField] TextMeshPro[] roleLabels = Array.Empty<TextMeshPro>();
    [SerializeField] string upgradeId = string.Empty;

    internal static void Build(GameObject prefab, string upgradeId)
    {
        // Fails fast with InvalidOperationException when the template lacks this child or either
        // component, before anything is changed.
        var body = prefab.transform.Find("Mesh");
        if (body == null ||
            !body.TryGetComponent(out MeshFilter meshFilter) ||
            !body.TryGetComponent(out MeshRenderer renderer))
            throw new InvalidOperationException("The upgrade template is missing its Mesh renderer.");

        // An unknown upgradeId throws inside BuildCustomBox, so no lights, component or labels are
        // added in that case.
        BuildCustomBox(body, meshFilter, renderer, upgradeId);
        // Two lamps sit at ±0.11 along local z, one per large face; the front one is brighter and
        // reaches further.
        AddBoxLight(prefab.transform, 0.11f, 1f, 0.72f);
        AddBoxLight(prefab.transform, -0.11f, 0.8f, 0.55f);

        // Read after BuildCustomBox has replaced the mesh, so these are the cuboid's bounds:
        // centred near the origin with extents of half Width, Height and Depth.
        var bounds = meshFilter.sharedMesh.bounds;
        var visual = prefab.AddComponent<RoleUpgradeBoxVisual>();
        visual.upgradeId = upgradeId;
        visual.titleLabels = new[]
        {
            CreateLabel(body, bounds, false, false),
            CreateLabel(body, bounds, true, false)
        };
        visual.roleLabels = new[]
        {
            CreateLabel(body, bounds, false, true),
            CreateLabel(body, bounds, true, true)
        };
    }

    static void BuildCustomBox(Transform body, MeshFilter meshFilter, MeshRenderer renderer,
        string upgradeId)
    {
        // Maps each known upgrade id to an embedded PNG and a side tint; any other id throws
        // ArgumentException.
        var (resourceName, edgeTint) = upgradeId switch
        {
            "SyvoLorVampirismAura" => ("SyvoLor.Assets.VampirismAura.png",
                new Color(0.24f, 0.028f, 0.028f)),
            "SyvoLorTankArmor" => ("SyvoLor.Assets.TankArmor.png",
                new Color(0.36f, 0.22f, 0.07f)),
            "SyvoLorLoadedDice" => ("SyvoLor.Assets.LoadedDice.png",
                new Color(0.14f, 0.06f, 0.20f)),
            "SyvoLorRunnerDodge" => ("SyvoLor.Assets.Dodge.png",
                new Color(0.24f, 0.30f, 0.07f)),
            "SyvoLorStrongmanLoader" => ("SyvoLor.Assets.Loader.png",
                new Color(0.28f, 0.19f, 0.09f)),
            "ManaRegeneration" => ("SyvoLor.Assets.ManaRegeneration.png",
                new Color(0.20f, 0.13f, 0.27f)),
            "ScoutCooldownReduction" => ("SyvoLor.Assets.ScoutCooldown.png",
                new Color(0.11f, 0.25f, 0.18f)),
            "SyvoLorAthleteRush" => ("SyvoLor.Assets.Rush.png",
                new Color(0.50f, 0.17f, 0.10f)),
            "SyvoLorEngineerRepair" => ("SyvoLor.Assets.Repair.png",
                new Color(0.10f, 0.38f, 0.33f)),
            "SyvoLorEngineerCharging" => ("SyvoLor.Assets.InductionCharging.png",
                new Color(0.18f, 0.15f, 0.34f)),
            "SyvoLorMagnetPower" => ("SyvoLor.Assets.MagnetPower.png",
                new Color(0.30f, 0.09f, 0.08f)),
            "SyvoLorMagnetEfficiency" => ("SyvoLor.Assets.MagnetEfficiency.png",
                new Color(0.06f, 0.24f, 0.27f)),
            _ => throw new ArgumentException("Unrecognized upgrade box.", nameof(upgradeId))
        };

        var texture = LoadTexture(resourceName, upgradeId);
        // The face material keeps a white tint so the texture shows unaltered; the edge material
        // gets the tint and a null texture, leaving plain colour.
        var faceMaterial = CreateMaterial(renderer.sharedMaterial, Color.white, texture,
            upgradeId + " Face");
        var edgeMaterial = CreateMaterial(renderer.sharedMaterial, edgeTint, null,
            upgradeId + " Edge");

        // Resetting the position centres the new cuboid on the prefab's origin, which the label
        // placement relies on.
        body.localPosition = Vector3.zero;
        meshFilter.sharedMesh = CreateCuboid();
        // Material order matches the submesh indices from CreateCuboid: 0 for the two textured
        // faces, 1 for the four sides.
        renderer.sharedMaterials = new[] { faceMaterial, edgeMaterial };
    }

    static Texture2D LoadTexture(string resource, string upgradeId)
    {
        // GetManifestResourceStream returns null for an unknown name, which is turned into an
        // exception here.
        using var stream = typeof(RoleUpgradeBoxVisual).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("Missing embedded texture " + resource + ".");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);

        // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded image,
        // and markNonReadable drops the CPU-side copy after upload.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
        {
            name = upgradeId,
            filterMode = FilterMode.Trilinear,
            wrapMode = TextureWrapMode.Clamp,
            anisoLevel = 2
        };
        if (!ImageConversion.LoadImage(texture, memory.ToArray(), markNonReadable: true))
            throw new InvalidDataException("Could not decode " + resource + ".");
        return texture;
    }

    static Material CreateMaterial(Material template, Color tint, Texture2D? texture, string name)
    {
        // Copying the template keeps its shader and settings; only the colour and main texture are
        // overridden below.
        var material = new Material(template) { name = name };
        // Colour and texture are written under each property name the shader actually has, so
        // built-in and render-pipeline shaders both pick them up.
        foreach (var property in new[] { "_Color", "_BaseColor" })
        {
            if (material.HasProperty(property)) material.SetColor(property, tint);
        }
        foreach (var property in new[] { "_MainTex", "_BaseMap", "_BaseColorMap" })
        {
            if (material.HasProperty(property))
            {
                material.SetTexture(property, texture);
                // Scale one and offset zero map the whole image once across the 0..1 UVs of each
                // face.
                material.SetTextureScale(property, Vector2.one);
                material.SetTextureOffset(property, Vector2.zero);
            }
        }
        return material;
    }

    static void AddBoxLight(Transform box, float offset, float intensity, float range)
    {
        var lampObject = new GameObject("Upgrade Box Lamp");
        // worldPositionStays false makes the offset local to the box.
        lampObject.transform.SetParent(box, false);
        lampObject.transform.localPosition = new Vector3(0f, 0f, offset);
        var lamp = lampObject.AddComponent<Light>();
        lamp.type = LightType.Point;
        lamp.color = new Color(1f, 0.91f, 0.72f);
        lamp.intensity = intensity;
        lamp.range = range;
        lamp.shadows = LightShadows.None;
    }

    static Mesh CreateCuboid()
    {
        const float halfWidth = Width * 0.5f;
        const float halfHeight = Height * 0.5f;
        const float halfDepth = Depth * 0.5f;

        // Six faces with four separate corners each give 24 vertices, so every face has its own
        // UVs and RecalculateNormals yields flat normals.
        var vertices = new List<Vector3>(24);
        var uvs = new List<Vector2>(24);
        void Face(Vector3 bottomLeft, Vector3 bottomRight, Vector3 topRight, Vector3 topLeft,
            List<int> triangles)
        {
            int start = vertices.Count;
            vertices.Add(bottomLeft);
            vertices.Add(bottomRight);
            vertices.Add(topRight);
            vertices.Add(topLeft);
            uvs.Add(new Vector2(0f, 0f));
            uvs.Add(new Vector2(1f, 0f));
            uvs.Add(new Vector2(1f, 1f));
            uvs.Add(new Vector2(0f, 1f));
            // Corners are passed as seen from outside, so these two triangles are clockwise from
            // outside, which Unity renders as front-facing.
            triangles.Add(start);
            triangles.Add(start + 2);
            triangles.Add(start + 1);
            triangles.Add(start);
            triangles.Add(start + 3);
            triangles.Add(start + 2);
        }

        // front gets the two large faces (12 indices) and edges the four sides (24 indices); the
        // back face lists its corners mirrored in x so the texture does not read reversed from
        // behind.
        var front = new List<int>(12);
        var edges = new List<int>(24);
        Face(new Vector3(-halfWidth, -halfHeight, -halfDepth),
            new Vector3(halfWidth, -halfHeight, -halfDepth),
            new Vector3(halfWidth, halfHeight, -halfDepth),
            new Vector3(-halfWidth, halfHeight, -halfDepth), front);
        Face(new Vector3(halfWidth, -halfHeight, halfDepth),
            new Vector3(-halfWidth, -halfHeight, halfDepth),
            new Vector3(-halfWidth, halfHeight, halfDepth),
            new Vector3(halfWidth, halfHeight, halfDepth), front);
        Face(new Vector3(-halfWidth, -halfHeight, halfDepth),
            new Vector3(-halfWidth, -halfHeight, -halfDepth),
            new Vector3(-halfWidth, halfHeight, -halfDepth),
            new Vector3(-halfWidth, halfHeight, halfDepth), edges);
        Face(new Vector3(halfWidth, -halfHeight, -halfDepth),
            new Vector3(halfWidth, -halfHeight, halfDepth),
            new Vector3(halfWidth, halfHeight, halfDepth),
            new Vector3(halfWidth, halfHeight, -halfDepth), edges);
        Face(new Vector3(-halfWidth, halfHeight, -halfDepth),
            new Vector3(halfWidth, halfHeight, -halfDepth),
            new Vector3(halfWidth, halfHeight, halfDepth),
            new Vector3(-halfWidth, halfHeight, halfDepth), edges);
        Face(new Vector3(-halfWidth, -halfHeight, halfDepth),
            new Vector3(halfWidth, -halfHeight, halfDepth),
            new Vector3(halfWidth, -halfHeight, -halfDepth),
            new Vector3(-halfWidth, -halfHeight, -halfDepth), edges);

        // subMeshCount must be 2 before SetTriangles can write submesh 1.
        var mesh = new Mesh { name = "Role Upgrade Cuboid", subMeshCount = 2 };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(front, 0);
        mesh.SetTriangles(edges, 1);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    static TextMeshPro CreateLabel(Transform body, Bounds bounds, bool back, bool role)
    {
        var gameObject = new GameObject(role ? "Upgrade Role" : "Upgrade Title");
        var tr = gameObject.transform;
        tr.SetParent(body, false);
        // Role labels go near the top corner on the viewer's left: inset 0.010 from the side, with
        // x negated on the front because the back label is turned 180°. With these dimensions x ≈
        // ∓0.078 and y ≈ 0.114; titles stay centred at y = -0.105.
        float localX = role ? (bounds.extents.x - 0.010f) * (back ? 1f : -1f) : 0f;
        float localY = role ? bounds.extents.y - 0.0195f : -0.105f;
        // The extra 0.0006 beyond the face (z ≈ ±0.0357 here) keeps the text just in front of the
        // surface instead of coinciding with it.
        float localZ = (bounds.extents.z + 0.0006f) * (back ? 1f : -1f);
        tr.localPosition = bounds.center + new Vector3(localX, localY, localZ);
        // The back label is turned to face outward from the +z side.
        tr.localRotation = back ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;

        var text = gameObject.AddComponent<TextMeshPro>();
        text.fontSize = 24f;
        text.fontStyle = FontStyles.Bold;
        text.alignment = role
            ? TextAlignmentOptions.Left
            : TextAlignmentOptions.Center;
        // A left-middle pivot makes left-aligned role text extend rightward from its anchor point.
        if (role) text.rectTransform.pivot = new Vector2(0f, 0.5f);
        text.enableWordWrapping = false;
        text.color = new Color(0.94f, 0.86f, 0.73f);
        // Text stays empty until Refresh runs from Start.
        text.text = string.Empty;
        return text;
    }

    void OnEnable()
    {
        // Unsubscribing in OnDisable stops a disabled or destroyed box from still receiving
        // language changes.
        ModLocalization.LanguageChanged += Refresh;
    }

    void Start()
    {
        Refresh();
    }

    void OnDisable()
    {
        ModLocalization.LanguageChanged -= Refresh;
    }

    void Refresh()
    {
        // Uppercasing uses ModLocalization.NumberCulture, so casing follows that culture.
        string title = UpgradePresentation.Name(upgradeId)
            .ToUpper(ModLocalization.NumberCulture);
        string role = UpgradePresentation.RoleName(upgradeId)
            .ToUpper(ModLocalization.NumberCulture);
        // The mark tag puts a highlight behind the text; titles fit a 0.146 by 0.028 box, roles
        // 0.061 by 0.018.
        SetLabels(titleLabels, "<mark=#15130FE6>" + title + "</mark>", 0.146f, 0.028f);
        SetLabels(roleLabels, "<mark=#15130FE6>" + role + "</mark>", 0.061f, 0.018f);
    }

    static void SetLabels(TextMeshPro[] labels, string text, float width, float height)
    {
        foreach (var label in labels)
        {
            if (label == null) continue;
            // The font is applied before measuring so the preferred size reflects the font
            // actually used.
            ModLocalization.ApplyFont(label);
            label.text = text;
            Vector2 preferred = label.GetPreferredValues(text);
            // One extra unit each way keeps the measured text from wrapping or clipping in its
            // rect.
            label.rectTransform.sizeDelta = preferred + Vector2.one;
            // Taking the smaller ratio fits both dimensions and keeps proportions; Max(1, …)
            // avoids division by zero on empty text. Example: preferred 200×40 in a 0.146×0.028
            // box gives min(0.00073, 0.0007) = 0.0007, so height limits.
            float scale = Mathf.Min(width / Mathf.Max(1f, preferred.x),
                height / Mathf.Max(1f, preferred.y));
            label.transform.localScale = Vector3.one * scale;
        }
    }
}
