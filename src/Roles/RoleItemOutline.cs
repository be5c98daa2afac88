/*
 * Draws colored rings around selected objects for the main camera: gambled valuables with a win or
 * loss outcome, Magnet items, the hoverboard, a delivery preview and revealed cosmetic world
 * objects. On each pre-cull of the main camera, Prepare sorts the renderers of those objects into
 * batches by color and into buckets by distance. It then records two command buffers attached to
 * that camera. Each buffer paints the renderers into a temporary texture several times, shifted in
 * sixteen directions at growing radii, erases the unshifted silhouettes so only a ring remains,
 * and blits the result over the camera target. Cosmetic rings ignore depth and show through walls,
 * while the other rings respect the camera's depth buffer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SynoRio.Roles;

/// <summary>
/// Draws silhouettes around objects that the client already knows. Gambled valuables
/// come from gameplay state; other role items come from the local Scout/Magnet presentations.
/// </summary>
internal sealed class RoleItemOutline : MonoBehaviour
{
    /// <summary>
    /// Camera event for the item buffer; Detach removes each buffer with the same event it was
    /// added with, so these constants must stay paired with AddCommandBuffer.
    /// </summary>
    private const CameraEvent DrawEvent = CameraEvent.AfterForwardAlpha;
    private const CameraEvent CosmeticDrawEvent = CameraEvent.AfterForwardAlpha;
    /// <summary>
    /// Number of distance buckets per batch; the bucket index also serves as the thickness index
    /// that sets ring radius in RecordOutline.
    /// </summary>
    private const int ThicknessCount = 5;
    /// <summary>
    /// Shader property ID of the temporary render target that rings are drawn into before
    /// compositing.
    /// </summary>
    private static readonly int OutlineTarget = Shader.PropertyToID("_SyvoLorItemOutline");
    /// <summary>
    /// Alpha per band, from the outermost and faintest (index 0) to the innermost; bands are drawn
    /// in this order with a replacing blend, so each narrower, stronger ring overwrites the wider
    /// one under it.
    /// </summary>
    private static readonly float[] BandOpacities = { .14f, .38f, .95f };
    /// <summary>
    /// Sixteen unit vectors along which the silhouette is shifted to form a ring.
    /// </summary>
    private static readonly Vector2[] Directions = BuildDirections();

    /// <summary>
    /// Gameplay batches, recorded into commands with depth testing against the scene.
    /// </summary>
    private OutlineBatch[] batches;

    /// <summary>
    /// Cosmetic batches, recorded into cosmeticCommands and drawn through walls.
    /// </summary>
    private OutlineBatch[] cosmeticBatches;
    /// <summary>
    /// Prefab whose rarity colors were last copied, so the palette is copied again only when the
    /// prefab changes.
    /// </summary>
    private GameObject cosmeticPalettePrefab;

    /// <summary>
    /// Frustum planes of the current view, recomputed every Prepare and used to drop renderers
    /// outside the view.
    /// </summary>
    private readonly Plane[] frustum = new Plane[6];
    /// <summary>
    /// Scratch list reused by GetComponentsInChildren and cleared after every item.
    /// </summary>
    private readonly List<Renderer> renderers = new();
    /// <summary>
    /// Pixel offsets already drawn at the current radius, so directions that round to the same
    /// offset draw only once.
    /// </summary>
    private readonly HashSet<Vector2Int> offsets = new();
    /// <summary>
    /// Camera that currently carries the command buffers, or null when nothing is attached.
    /// </summary>
    private Camera camera;
    private CommandBuffer commands;
    private CommandBuffer cosmeticCommands;
    private Material erase;
    private Material composite;

    private readonly OutlineBatch win =
        new(new Color32(61, 255, 72, 255));
    private readonly OutlineBatch loss =
        new(new Color32(255, 61, 61, 255));
    private readonly OutlineBatch magnet =
        new(Color.white);
    private readonly OutlineBatch magnetCart =
        new(new Color32(105, 231, 255, 255));
    private readonly OutlineBatch commonCosmetic = new(new Color32(0, 255, 2, 255));
    private readonly OutlineBatch uncommonCosmetic = new(new Color32(0, 195, 255, 255));
    private readonly OutlineBatch rareCosmetic = new(new Color32(255, 110, 244, 255));
    private readonly OutlineBatch ultraRareCosmetic = new(new Color32(255, 199, 0, 255));
    private readonly OutlineBatch otherCosmetic = new(Color.white); // Unknown enum growth stays loud locally.

    private void Awake()
    {
        // The batch arrays are built before the shader check, so ClearParts and OnDestroy can
        // iterate them even when setup stops early.
        batches = new[] { loss, win, magnet, magnetCart };
        cosmeticBatches = new[]
        {
            commonCosmetic,    uncommonCosmetic, rareCosmetic,
            ultraRareCosmetic, otherCosmetic
        };
        var lit = Shader.Find("Hidden/Internal-Colored");
        var sprite = Shader.Find("Sprites/Default");
        // If either shader is missing, setup stops with commands still null, which makes Prepare
        // return at once and leaves the band materials null.
        if (lit == null || !lit.isSupported || sprite == null || !sprite.isSupported)
        {
            SynoRioPlugin.Logger.LogWarning("Role item outline shaders are unavailable.");
            return;
        }

        InitializeBands(loss, lit, CompareFunction.LessEqual);
        InitializeBands(win, lit, CompareFunction.LessEqual);
        // Magnet rings use half opacity and cosmetic rings a quarter, scaling the alpha of every
        // band.
        InitializeBands(magnet, lit, CompareFunction.LessEqual, .5f);
        InitializeBands(magnetCart, lit, CompareFunction.LessEqual);
        foreach (var batch in cosmeticBatches)
            InitializeBands(batch, lit, CompareFunction.Always, .25f);

        // The erase material writes transparent black with depth testing off, cutting each
        // object's own silhouette out of the rings.
        erase = CreateMaskMaterial(lit, Color.clear, CompareFunction.Always);
        // Material that blits the finished ring texture over the camera target through the sprite
        // shader.
        composite = new Material(sprite) { hideFlags = HideFlags.HideAndDontSave };
        commands = new CommandBuffer { name = "SyvoLor Item Outline" };
        cosmeticCommands = new CommandBuffer { name = "SyvoLor Scout Cosmetic Outline" };
    }

    /// <summary>
    /// Creates one material per band in the batch color, with alpha set to BandOpacities[band]
    /// times opacity; for example, the magnet batch (opacity .5) gets alphas of .07, .19 and .475.
    /// </summary>
    private static void InitializeBands(OutlineBatch batch, Shader shader,
        CompareFunction depthTest, float opacity = 1f)
    {
        for (var band = 0; band < batch.Bands.Length; band++)
        {
            var color = batch.Color;
            color.a = BandOpacities[band] * opacity;
            batch.Bands[band] = CreateMaskMaterial(shader, color, depthTest);
        }
    }

    /// <summary>
    /// Copies the rarity colors from the cosmetic UI element prefab into the four rarity batches.
    /// The prefab is cached before its component is checked, so a prefab that lacks the element is
    /// not checked again every frame. Unknown rarities keep their white batch.
    /// </summary>
    private void RefreshCosmeticPalette()
    {
        var instance = CosmeticWorldObjectUI.instance;
        var prefab = instance != null ? instance.elementPrefab : null;
        if (prefab == null || prefab == cosmeticPalettePrefab) return;
        cosmeticPalettePrefab = prefab;
        if (!prefab.TryGetComponent(out CosmeticWorldObjectUIElement element)) return;
        SetBandColor(commonCosmetic, element.colorCommon);
        SetBandColor(uncommonCosmetic, element.colorUncommon);
        SetBandColor(rareCosmetic, element.colorRare);
        SetBandColor(ultraRareCosmetic, element.colorUltraRare);
    }

    /// <summary>
    /// Recolors existing band materials while keeping the quarter opacity that InitializeBands gave
    /// cosmetic bands. The materials exist whenever this runs, because Prepare returns early while
    /// commands is null.
    /// </summary>
    private static void SetBandColor(OutlineBatch batch, Color color)
    {
        for (var band = 0; band < batch.Bands.Length; band++)
        {
            color.a = BandOpacities[band] * .25f;
            batch.Bands[band].SetColor("_Color", color);
        }
    }

    /// <summary>
    /// Maps a rarity to its batch; any rarity outside the four listed goes to otherCosmetic.
    /// </summary>
    private OutlineBatch GetCosmeticBatch(SemiFunc.Rarity rarity) => rarity switch
    {
        SemiFunc.Rarity.Common => commonCosmetic,
        SemiFunc.Rarity.Uncommon => uncommonCosmetic,
        SemiFunc.Rarity.Rare => rareCosmetic,
        SemiFunc.Rarity.UltraRare => ultraRareCosmetic,
        _ => otherCosmetic
    };

    /// <summary>
    /// The One/Zero blend replaces the destination pixel, so overlapping draws keep the last color
    /// instead of piling up. Depth writes are off, and culling is off so back faces also fill the
    /// silhouette.
    /// </summary>
    private static Material CreateMaskMaterial(Shader shader, Color color,
        CompareFunction depthTest)
    {
        var material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        material.SetColor("_Color", color);
        material.SetInt("_SrcBlend", (int)BlendMode.One);
        material.SetInt("_DstBlend", (int)BlendMode.Zero);
        material.SetInt("_ZTest", (int)depthTest);
        material.SetInt("_ZWrite", 0);
        material.SetInt("_Cull", (int)CullMode.Off);
        return material;
    }

    /// <summary>
    /// Prepare then runs before culling for every camera; OnDisable removes the handler.
    /// </summary>
    private void OnEnable() => Camera.onPreCull += Prepare;

    /// <summary>
    /// Rebuilds the outline work for the main camera every frame. Any other camera returns early
    /// and detaches the buffers if they were on that camera.
    /// </summary>
    private void Prepare(Camera view)
    {
        if (commands is null || view != Camera.main)
        {
            if (camera == view) Detach();
            return;
        }

        var cosmetics = ScoutCosmeticScan.Current;
        var inPlay = RoleGameplayRelay.InPlay;
        var avatar = PlayerAvatar.instance;
        // Magnet items, the hoverboard and the delivery preview are outlined only during play, and
        // only for a living local avatar whose local role is Magnet.
        var magnetPresentation = inPlay && avatar != null && avatar.isLocal
            && Sender.manager.LocalRole == RoleId.Magnet
            && RoleGameplayRelay.Alive(avatar)
            ? avatar.GetComponent<RoleGameplayRelay>() : null;
        var collected = magnetPresentation?.MagnetOutlineItems;
        // An empty list is treated as no list, so it does not count as something to draw.
        if (collected is { Count: 0 }) collected = null;
        var deliveryPreview = magnetPresentation?.MagnetDeliveryPreview;
        MagnetHoverboard hoverboard = magnetPresentation != null
            ? MagnetHoverboard.LocalRide
            : null;
        // Gameplay items count only during play; cosmetic reveals are checked separately.
        bool hasNonScoutItem =
            inPlay && (GambledValuable.ActiveItems.Count > 0
                || collected is not null || deliveryPreview != null
                || hoverboard != null);
        // Nothing to draw: drop the buffers and the parts left from the last frame.
        if (!hasNonScoutItem && cosmetics?.HasReveals != true)
        {
            Detach();
            ClearParts();
            return;
        }

        // Parts are rebuilt from scratch every frame, so objects that vanish or leave the view
        // lose their ring.
        ClearParts();
        GeometryUtility.CalculateFrustumPlanes(view, frustum);
        if (hasNonScoutItem) CollectGameplayItemParts(view);

        if (collected is not null)
            foreach (var item in collected)
                if (item != null && !item.dead)
                    CollectItemParts(view, item, magnet);
        if (hoverboard != null)
            CollectItemParts(view, hoverboard.Chassis, magnet);
        if (deliveryPreview != null)
        {
            // A box preview is outlined through the vehicle it belongs to when one is found, and
            // otherwise through the box itself.
            var source = deliveryPreview is ItemValuableBox box
                ? (Component)box.GetComponentInParent<ItemVehicle>() ?? box
                : deliveryPreview;
            CollectItemParts(view, source, magnetCart);
        }
        // The palette refresh runs before cosmetics are collected, so the cosmetic batches follow
        // the current UI prefab colors.
        if (cosmetics?.HasReveals == true && RoundDirector.instance != null)
        {
            RefreshCosmeticPalette();
            foreach (var cosmeticItem in RoundDirector.instance.cosmeticWorldObjects)
                if (cosmetics.IsRevealed(cosmeticItem))
                    CollectItemParts(view, cosmeticItem,
                        GetCosmeticBatch(cosmeticItem.rarity), throughWalls: true);
        }

        var width = view.scaledPixelWidth;
        var height = view.scaledPixelHeight;
        // Every renderer may have been filtered out (off-screen, hidden or without a mesh), so the
        // batches are checked again before anything is recorded.
        var haveItems = Array.Exists(batches, batch => batch.HasParts);
        var haveCosmetics = Array.Exists(cosmeticBatches, batch => batch.HasParts);
        if ((!haveItems && !haveCosmetics) || width <= 0 || height <= 0)
        {
            Detach();
            return;
        }

        // The buffers move only when the main camera changes, so they are not re-added every
        // frame.
        if (camera != view)
        {
            Detach();
            camera = view;
            camera.AddCommandBuffer(DrawEvent, commands);
            camera.AddCommandBuffer(CosmeticDrawEvent, cosmeticCommands);
        }

        // Both buffers are recorded again every frame from the fresh part lists.
        commands.Clear();
        cosmeticCommands.Clear();
        if (haveItems) RecordOutline(commands, view, width, height, batches,
            throughWalls: false);
        if (haveCosmetics) RecordOutline(cosmeticCommands, view, width, height,
            cosmeticBatches, throughWalls: true);
    }

    /// <summary>
    /// Sends each active gambled valuable with a win outcome to the win batch and each with a loss
    /// outcome to the loss batch; other outcomes, and valuables without a living PhysGrabObject,
    /// get no ring.
    /// </summary>
    private void CollectGameplayItemParts(Camera view)
    {
        foreach (var valuable in GambledValuable.ActiveItems)
        {
            var item = valuable.GetComponent<PhysGrabObject>();
            if (item == null || item.dead) continue;
            var outcome = valuable.Outcome;
            if (outcome == GamblerValueOutcome.Win)
                CollectItemParts(view, valuable, win);
            else if (outcome == GamblerValueOutcome.Loss)
                CollectItemParts(view, valuable, loss);
        }
    }

    /// <summary>
    /// Adds each drawable renderer under the item to one of the batch's five buckets, chosen by
    /// distance so that nearer items get wider rings.
    /// </summary>
    private void CollectItemParts(Camera view, Component item, OutlineBatch batch,
        bool throughWalls = false)
    {
        var distance = Vector3.Distance(view.transform.position, item.transform.position);
        // Scale is 1 within 4 units and 4/distance beyond that, and orthographic views always use
        // the nearest bucket. At 2 units the scale clamps to 1, giving level 4. At 10 units the
        // scale is .4, which rounds to 2, giving level 1. At 20 units the scale is .2, which
        // rounds to 1, giving level 0.
        var scale = view.orthographic
            ? 1f : Mathf.Clamp01(4f / Mathf.Max(1f, distance));
        var level = Mathf.Clamp(Mathf.RoundToInt(scale * 5f), 1, 5) - 1;
        var parts = batch.Parts[level];
        item.GetComponentsInChildren(false, renderers);
        foreach (var renderer in renderers)
        {
            // Renderers that only cast shadows or lie outside the frustum are never drawn.
            if (renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly
                || !GeometryUtility.TestPlanesAABB(frustum, renderer.bounds))
                continue;
            // Disabled renderers, renderers forced off and renderers on a layer the camera hides
            // are skipped. Through-wall mesh renderers are the exception: DrawParts draws them
            // from mesh and transform, whatever the renderer's state.
            if (!(throughWalls && renderer is not SkinnedMeshRenderer)
                && (!renderer.enabled || renderer.forceRenderingOff
                    || (view.cullingMask & (1 << renderer.gameObject.layer)) == 0))
                continue;
            // Only skinned renderers, and mesh renderers that have a mesh filter, yield a mesh;
            // any other renderer type is skipped.
            var mesh = (renderer as SkinnedMeshRenderer)?.sharedMesh
                ?? (renderer is MeshRenderer
                    ? renderer.GetComponent<MeshFilter>()?.sharedMesh : null);
            if (mesh != null && mesh.subMeshCount > 0)
                parts.Add((renderer, mesh));
        }
        renderers.Clear();
    }

    /// <summary>
    /// Records one ring pass: draw shifted silhouettes into a cleared temporary texture, cut out
    /// the unshifted silhouettes, then blend the texture onto the camera target.
    /// </summary>
    private void RecordOutline(CommandBuffer buffer, Camera view,
        int width, int height, OutlineBatch[] visibleBatches, bool throughWalls)
    {
        var destination = view.targetTexture;
        var renderTarget = BuiltinRenderTextureType.CameraTarget;
        // The texture matches the view size and has no depth of its own; its antialiasing follows
        // the view's target texture, or 1 when rendering to the screen.
        buffer.GetTemporaryRT(OutlineTarget, width, height, 0, FilterMode.Bilinear,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default,
            destination != null ? destination.antiAliasing : 1);
        // Through-wall rings bind no depth buffer. The other rings reuse the camera's active
        // depth, so their LessEqual test hides parts behind walls.
        if (throughWalls)
            buffer.SetRenderTarget(OutlineTarget);
        else
            buffer.SetRenderTarget(OutlineTarget, BuiltinRenderTextureType.CurrentActive);
        // Only color is cleared, leaving the borrowed camera depth intact.
        buffer.ClearRenderTarget(false, true, Color.clear);

        // Ring radius grows for outer bands and near items and follows the view's share of the screen.
        var screenScale = (float)height / Mathf.Max(1, Screen.height);
        for (var band = 0; band < BandOpacities.Length; band++)
        {
            for (var thickness = 0; thickness < ThicknessCount; thickness++)
            {
                // The thickness index equals the distance bucket, so nearer buckets get larger
                // radii.
                var distanceScale = (thickness + 1f) / ThicknessCount;
                var outerBand = BandOpacities.Length - 1 - band;
                var minimum = throughWalls ? 2f + .5f * outerBand : 1f;
                // Example for a view of full screen height (screenScale 1): in the nearest bucket
                // (thickness 4) the outer band is 4 + 2 * 1.25 = 6.5 pixels and the inner band is
                // 4. In the farthest bucket (thickness 0) the inner band is .8, raised to the
                // minimum of 1, or 2 through walls.
                var radius = Mathf.Max(minimum,
                    (4f + outerBand * 1.25f) * screenScale * distanceScale);
                DrawExpanded(buffer, width, height, radius, band, thickness,
                    visibleBatches, throughWalls);
            }
        }

        // Exact original silhouettes
        buffer.SetViewport(new Rect(0, 0, width, height));
        // The erase material is drawn unshifted over every bucket, clearing the inside of the
        // rings so only the outline band is left.
        foreach (var batch in visibleBatches)
            foreach (var bucket in batch.Parts)
                DrawParts(buffer, bucket, erase, throughWalls);
        // The temporary texture is released in the same buffer right after the blit.
        buffer.Blit(OutlineTarget, renderTarget, composite, 0);
        buffer.ReleaseTemporaryRT(OutlineTarget);
    }

    /// <summary>
    /// Draws one band at one radius for one bucket across every batch. It moves the viewport origin
    /// to each rounded offset, so the whole drawing shifts by that many pixels.
    /// </summary>
    private void DrawExpanded(CommandBuffer buffer, int width, int height,
        float radius, int band, int thickness, OutlineBatch[] visibleBatches,
        bool throughWalls)
    {
        // Skips the radius when no batch has parts in this bucket.
        if (!Array.Exists(visibleBatches, batch => batch.Parts[thickness].Count > 0))
            return;
        offsets.Clear();
        foreach (var direction in Directions)
        {
            var offset = new Vector2Int(
                Mathf.RoundToInt(direction.x * radius),
                Mathf.RoundToInt(direction.y * radius));
            // At small radii several directions round to the same pixel. At radius 1, for example,
            // the 22.5 degree direction (.92, .38) rounds to (1, 0), the same as the 0 degree
            // offset, so it is drawn only once.
            if (!offsets.Add(offset)) continue;
            buffer.SetViewport(new Rect(offset.x, offset.y, width, height));
            foreach (var batch in visibleBatches)
                DrawParts(buffer, batch.Parts[thickness], batch.Bands[band], throughWalls);
        }
    }

    /// <summary>
    /// Draws every submesh of each part with the given material, using shader pass 0.
    /// </summary>
    private static void DrawParts(CommandBuffer buffer,
        List<(Renderer renderer, Mesh mesh)> parts, Material material,
        bool throughWalls)
    {
        foreach (var (renderer, mesh) in parts)
        {
            // Through walls, mesh renderers are drawn from their mesh and world matrix, so the
            // draw does not depend on the renderer being enabled or on the camera's layer mask;
            // skinned renderers always go through DrawRenderer.
            if (throughWalls && renderer is MeshRenderer)
            {
                var matrix = renderer.transform.localToWorldMatrix;
                for (var subMesh = 0; subMesh < mesh.subMeshCount; subMesh++)
                    buffer.DrawMesh(mesh, matrix, material, subMesh, 0);
            }
            else
            {
                for (var subMesh = 0; subMesh < mesh.subMeshCount; subMesh++)
                    buffer.DrawRenderer(renderer, material, subMesh, 0);
            }
        }
    }

    /// <summary>
    /// Returns 16 unit vectors spaced 22.5 degrees apart, starting at (1, 0) and turning
    /// counter-clockwise.
    /// </summary>
    private static Vector2[] BuildDirections()
    {
        var result = new Vector2[16];
        for (var index = 0; index < result.Length; index++)
        {
            var angle = index * (Mathf.PI * 2f / result.Length);
            result[index] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }
        return result;
    }

    /// <summary>
    /// Empties every bucket of every batch; the materials and colors stay.
    /// </summary>
    private void ClearParts()
    {
        foreach (var batch in batches) batch.Clear();
        foreach (var batch in cosmeticBatches) batch.Clear();
    }

    /// <summary>
    /// Removes both buffers from the attached camera and forgets that camera; the buffers' recorded
    /// commands are cleared as well.
    /// </summary>
    private void Detach()
    {
        if (camera != null && commands is not null)
        {
            camera.RemoveCommandBuffer(DrawEvent, commands);
            camera.RemoveCommandBuffer(CosmeticDrawEvent, cosmeticCommands);
        }
        camera = null;
        commands?.Clear();
        cosmeticCommands?.Clear();
    }

    /// <summary>
    /// Unsubscribing first means no later Prepare can attach the buffers again after they are
    /// removed.
    /// </summary>
    private void OnDisable()
    {
        Camera.onPreCull -= Prepare;
        Detach();
        ClearParts();
    }

    /// <summary>
    /// Releases the buffers and destroys the materials this component created; the null checks
    /// cover materials that were never created because Awake stopped early.
    /// </summary>
    private void OnDestroy()
    {
        commands?.Release();
        cosmeticCommands?.Release();
        foreach (var batch in batches)
            foreach (var band in batch.Bands)
                if (band is not null) Destroy(band);
        foreach (var batch in cosmeticBatches)
            foreach (var band in batch.Bands)
                if (band is not null) Destroy(band);
        if (erase is not null) Destroy(erase);
        if (composite is not null) Destroy(composite);
    }

    /// <summary>
    /// One ring color, holding one material per band and one renderer list per distance bucket; the
    /// lists are refilled every frame.
    /// </summary>
    private sealed class OutlineBatch
    {
        internal readonly Color Color;
        internal readonly Material[] Bands = new Material[BandOpacities.Length];
        internal readonly List<(Renderer renderer, Mesh mesh)>[] Parts =
            new List<(Renderer, Mesh)>[ThicknessCount];

        internal OutlineBatch(Color color)
        {
            Color = color;
            for (var layer = 0; layer < Parts.Length; layer++)
                Parts[layer] = new List<(Renderer, Mesh)>();
        }

        /// <summary>
        /// True when any bucket holds at least one part.
        /// </summary>
        internal bool HasParts => Array.Exists(Parts, bucket => bucket.Count > 0);

        internal void Clear()
        {
            foreach (var bucket in Parts) bucket.Clear();
        }
    }
}
