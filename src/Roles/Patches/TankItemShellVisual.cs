/*
 * Draws a layered, translucent glow shell with moving stripe bands around every mesh under an item
 * while the item is marked protected. SetProtected and the enable callbacks build or release one
 * ShellPart per mesh renderer, and CollectGeometry also fixes a stripe plane from the item-space
 * bounds of the visible renderers. Each LateUpdate issues immediate Graphics.DrawMesh calls for
 * the main camera. Static meshes are drawn through copies pushed outward along their normals, and
 * skinned or unusable meshes through uniformly scaled poses. TankShellStripes supplies the shared
 * stripe material, animates its texture once per frame and writes stripe UVs into the generated
 * meshes, which the ShellParts own until release.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace SynoRio.Roles.Patches
{
    /// <summary>
    /// Item space for the stripes is this object's local space, so the bands stay attached to the
    /// item as it moves.
    /// </summary>
    internal sealed class TankItemShellVisual : MonoBehaviour
    {
        /// <summary>
        /// Holds one entry per mesh renderer under the item, disabled ones included. An empty list
        /// means geometry has not been collected yet.
        /// </summary>
        private readonly List<ShellPart> parts = new();
        /// <summary>
        /// These are shared by every instance and created once by PrepareMaterials. Nothing here
        /// destroys them.
        /// </summary>
        private static Material shellTint;
        private static Material shellRim;
        private static Material shellFeather;
        /// <summary>
        /// The xyz part is the band axis, already scaled to bands per unit, and w is an offset, so
        /// dot(axis, itemPoint) + w gives the stripe U coordinate.
        /// </summary>
        private Vector4 stripeProjection;
        private bool protectedItem;

        /// <summary>
        /// Turning protection off destroys the generated meshes at once. Turning it on collects
        /// geometry only while the component is active and nothing is collected yet, and otherwise
        /// OnEnable collects it later.
        /// </summary>
        internal void SetProtected(bool active)
        {
            protectedItem = active;
            if (!active)
            {
                ReleaseGeometry();
                return;
            }

            if (isActiveAndEnabled && parts.Count == 0)
                CollectGeometry();
        }

        /// <summary>
        /// Only skinned renderers and mesh renderers that have a MeshFilter are kept. Every such
        /// renderer gets a part so it can be drawn once it is shown, but only enabled, active ones
        /// widen the bounds. With none of those, bounds stays default, with zero size at the
        /// origin.
        /// </summary>
        private void CollectGeometry()
        {
            Bounds bounds = default;
            bool found = false;
            Matrix4x4 toItem = transform.worldToLocalMatrix;
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer is not SkinnedMeshRenderer && !(renderer is MeshRenderer && renderer.GetComponent<MeshFilter>()))
                    continue;

                parts.Add(new ShellPart(renderer));
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;

                // Combining item-from-world with world-from-renderer maps each renderer's
                // mesh-local bounds straight into item space.
                AddBounds(renderer.localBounds, toItem * renderer.transform.localToWorldMatrix, ref bounds, ref found);
            }
            stripeProjection = TankShellStripes.Projection(bounds);
        }

        /// <summary>
        /// Runs after animation, so the skinned bake sees the current pose. Draw calls are queued
        /// for this frame only, so they must be reissued every frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!protectedItem)
                return;
            // Without a supported shader nothing is drawn at all.
            if (!PrepareMaterials())
                return;

            Camera camera = Camera.main;
            if (camera == null)
                return;

            // This may be null, in which case the shell is still drawn but without bands.
            Material stripes = TankShellStripes.GetMaterial();
            Matrix4x4 toItem = transform.worldToLocalMatrix;
            for (int i = 0; i < parts.Count; i++)
            {
                ShellPart part = parts[i];
                Renderer renderer = part.Source;
                // Follows the source renderer's visibility, so hidden or shadow-only renderers get
                // no shell.
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                    renderer.forceRenderingOff || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                {
                    continue;
                }

                Matrix4x4 pose = renderer.transform.localToWorldMatrix;
                // Sets the offset from the world half-diagonal. For example, a magnitude of 1
                // gives 0.0352, 0.1 gives 0.00352 clamped up to 0.0165, and 5 gives 0.176 clamped
                // down to 0.0605.
                float clearance = Mathf.Clamp(renderer.bounds.extents.magnitude * 0.0352f, 0.0165f, 0.0605f);

                if (renderer is SkinnedMeshRenderer skinned)
                {
                    if (skinned.sharedMesh == null)
                        continue;

                    // Re-bakes the current skinned pose into the part's reusable mesh every frame.
                    skinned.BakeMesh(part.Baked, false);
                    int animationLayer = renderer.gameObject.layer;
                    // Skinned meshes always take the scaled path. The returned tint pose is the
                    // one the stripes must match.
                    Matrix4x4 animationPose = DrawScaled(part.Baked, pose, clearance, animationLayer, camera);
                    if (stripes != null)
                    {
                        // Baked vertices change every frame, so the stripe UVs are reprojected
                        // each time without a pose check.
                        TankShellStripes.Project(part.Baked, toItem * animationPose, stripeProjection);
                        Draw(part.Baked, animationPose, stripes, animationLayer, camera);
                    }
                    continue;
                }

                // The filter component may have been destroyed since collection.
                Mesh source = part.Filter != null ? part.Filter.sharedMesh : null;
                if (source == null)
                    continue;

                // Derived meshes are rebuilt only when the filter's mesh differs from the one they
                // came from. SourceMesh starts null, so the first visible frame always builds
                // them.
                if (source != part.SourceMesh)
                {
                    Object.Destroy(part.Surface);
                    Object.Destroy(part.Rim);
                    Object.Destroy(part.FallbackSurface);
                    part.SourceMesh = source;
                    (part.Surface, part.Rim) = ExpandSurface(source, pose, clearance);
                    // The fallback copy exists only when expansion returned nothing, which happens
                    // for unreadable meshes, meshes without normals or matching normal arrays, or
                    // a near-singular pose.
                    part.FallbackSurface = part.Surface == null ? TankShellStripes.CopyGeometry(source) : null;
                    if (part.FallbackSurface != null)
                    {
                        Vector3[] projectedVertices = part.FallbackSurface.vertices;
                        // After softening, the bounds are reset to the source's so the scaled draw
                        // pivots on the same center as the original mesh.
                        SoftenCorners(projectedVertices, part.FallbackSurface);
                        part.FallbackSurface.vertices = projectedVertices;
                        part.FallbackSurface.bounds = source.bounds;
                    }
                    // New geometry has no stripe UVs yet, so this forces a reprojection below.
                    part.StripesProjected = false;
                }

                int layer = renderer.gameObject.layer;
                Matrix4x4 renderedPose = pose;
                // The surface and rim are already offset. The feather reuses the rim geometry,
                // scaled a little further about its center; for example, clearance 0.04 and radius
                // 0.5 give a scale of 1 + 0.0192.
                if (part.Surface != null && part.Rim != null)
                {
                    float radius = WorldRadius(part.Rim.bounds, pose);
                    float rimScale = clearance * 0.24f / radius;
                    Draw(part.Rim, ScaleAround(pose, part.Rim.bounds.center, 1f + rimScale), shellFeather, layer, camera);
                    Draw(part.Rim, pose, shellRim, layer, camera);
                    Draw(part.Surface, pose, shellTint, layer, camera);
                }
                else
                {
                    // renderedPose becomes the scaled tint pose, so the stripes coincide with the
                    // tinted layer.
                    renderedPose = DrawScaled(part.FallbackSurface ?? source, pose, clearance, layer, camera);
                }

                Mesh stripedGeometry = part.Surface ?? part.FallbackSurface;
                if (stripes != null && stripedGeometry != null)
                {
                    Matrix4x4 stripePose = toItem * renderedPose;
                    // Reprojects only when the mesh's item-space pose moves by more than 0.0001 in
                    // any element. A part that is rigid with the item keeps the same pose while
                    // the item moves, so its UVs are reused.
                    if (!part.StripesProjected || !SamePose(part.LastStripePose, stripePose))
                    {
                        TankShellStripes.Project(stripedGeometry, stripePose, stripeProjection);
                        part.LastStripePose = stripePose;
                        part.StripesProjected = true;
                    }
                    Draw(stripedGeometry, renderedPose, stripes, layer, camera);
                }
            }
        }

        /// <summary>
        /// Transforms an axis-aligned box by summing the absolute contributions of each rotated
        /// half-axis. For example, half-extents (1,0,0) rotated 45° about z give (0.707,0.707,0).
        /// The first call sets the bounds and later calls grow them.
        /// </summary>
        private static void AddBounds(Bounds source, Matrix4x4 toItem, ref Bounds bounds, ref bool found)
        {
            Vector3 center = toItem.MultiplyPoint3x4(source.center);
            Vector3 right = toItem.MultiplyVector(Vector3.right * source.extents.x);
            Vector3 up = toItem.MultiplyVector(Vector3.up * source.extents.y);
            Vector3 forward = toItem.MultiplyVector(Vector3.forward * source.extents.z);
            Vector3 extents = new(
                Mathf.Abs(right.x) + Mathf.Abs(up.x) + Mathf.Abs(forward.x),
                Mathf.Abs(right.y) + Mathf.Abs(up.y) + Mathf.Abs(forward.y),
                Mathf.Abs(right.z) + Mathf.Abs(up.z) + Mathf.Abs(forward.z));
            if (found)
            {
                bounds.Encapsulate(center - extents);
                bounds.Encapsulate(center + extents);
                return;
            }

            bounds = new Bounds(center, extents * 2f);
            found = true;
        }

        /// <summary>
        /// Compares all 16 matrix elements with an absolute tolerance of 0.0001.
        /// </summary>
        private static bool SamePose(Matrix4x4 left, Matrix4x4 right)
        {
            for (int i = 0; i < 16; i++)
            {
                if (Mathf.Abs(left[i] - right[i]) > 0.0001f)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns offset copies for the surface and the rim, or a pair of nulls when the mesh
        /// cannot be read on the CPU, has no normals or the pose cannot be inverted reliably.
        /// Offsets are measured in world units: clearance for the surface and 1.65 × clearance for
        /// the rim.
        /// </summary>
        private static (Mesh Surface, Mesh Rim) ExpandSurface(Mesh source, Matrix4x4 pose, float clearance)
        {
            if (!source.isReadable || !source.HasVertexAttribute(VertexAttribute.Normal) ||
                Mathf.Abs(pose.determinant) < 0.000001f)
            {
                return (null, null);
            }

            Vector3[] vertices = source.vertices;
            Vector3[] normals = source.normals;
            if (vertices.Length == 0 || vertices.Length != normals.Length)
                return (null, null);

            // Smooth shells have duplicate vertices across seams. Accumulate
            // normals by position so corners remain watertight.
            Dictionary<Vector3, Vector3> shellNormals = new(vertices.Length);
            for (int i = 0; i < vertices.Length; i++)
            {
                // On a position's first visit, TryGetValue leaves accumulated at zero. Keys must
                // match exactly, so only bitwise-equal positions share a normal.
                shellNormals.TryGetValue(vertices[i], out Vector3 accumulated);
                shellNormals[vertices[i]] = accumulated + normals[i];
            }

            Vector3[] surface = new Vector3[vertices.Length];
            Vector3[] rim = new Vector3[vertices.Length];
            Color32[] colors = new Color32[vertices.Length];
            Color32 packed = new(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue);
            Vector3[] softened = (Vector3[])vertices.Clone();
            SoftenCorners(softened, source);
            Matrix4x4 toLocal = pose.inverse;
            Matrix4x4 adjugate = toLocal.transpose;
            Vector3 fallbackCenter = source.bounds.center;
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 adjacentNormals = shellNormals[vertices[i]];
                // When the normals at a position cancel out, the vertex is pushed away from the
                // mesh bounds center instead.
                if (adjacentNormals.sqrMagnitude < 0.000001f)
                    adjacentNormals = vertices[i] - fallbackCenter;

                // Normals under a nonuniform pose are transformed with the
                // inverse transpose; the world offset is then taken back to local space.
                Vector3 outwardLocal = adjugate.MultiplyVector(adjacentNormals).normalized;
                Vector3 outwardWorld = toLocal.MultiplyVector(outwardLocal * clearance);
                // The offsets start from the softened positions, not the raw ones, which keeps the
                // offset faces joined at corners.
                surface[i] = softened[i] + outwardWorld;
                // The rim factor of 1.65 matches the rim scale used in DrawScaled.
                rim[i] = softened[i] + outwardWorld * 1.65f;
                // Every vertex gets opaque white.
                colors[i] = packed;
            }
            return (CopySurface(source, surface, colors, "Tank Shell Surface"),
                CopySurface(source, rim, colors, "Tank Shell Rim"));
        }

        /// <summary>
        /// Works in place: each distinct position moves 1% toward the average of its triangle
        /// neighbours, and a neighbour is counted again for every triangle that shares it. For
        /// example, (1,1,1) with a neighbour average of (0.5,0.5,1) moves to (0.995,0.995,1).
        /// Vertices used by no triangle are left unchanged.
        /// </summary>
        private static void SoftenCorners(Vector3[] vertices, Mesh mesh)
        {
            // A shared cube corner has three conflicting outward normals.
            // Relax each vertex slightly toward its neighbours so the
            // expanded faces stay joined.
            Dictionary<Vector3, (Vector3 Sum, int Count)> neighbors = new(vertices.Length);
            void AddNeighbors(Vector3 vertex, Vector3 first, Vector3 second)
            {
                neighbors.TryGetValue(vertex, out var accumulated);
                neighbors[vertex] = (accumulated.Sum + first + second, accumulated.Count + 2);
            }
            List<int> triangles = new();
            for (int subMesh = 0; subMesh < mesh.subMeshCount; subMesh++)
            {
                // Non-triangle submeshes are skipped here and in Draw alike.
                if (mesh.GetTopology(subMesh) != MeshTopology.Triangles)
                    continue;
                mesh.GetTriangles(triangles, subMesh);
                // The i + 2 bound ignores an incomplete trailing index group.
                for (int i = 0; i + 2 < triangles.Count; i += 3)
                {
                    Vector3 first = vertices[triangles[i]];
                    Vector3 second = vertices[triangles[i + 1]];
                    Vector3 third = vertices[triangles[i + 2]];
                    AddNeighbors(first, second, third);
                    AddNeighbors(second, first, third);
                    AddNeighbors(third, first, second);
                }
            }

            for (int i = 0; i < vertices.Length; i++)
            {
                if (!neighbors.TryGetValue(vertices[i], out var adjacent))
                    continue;
                vertices[i] = Vector3.LerpUnclamped(vertices[i], adjacent.Sum / adjacent.Count, 0.01f);
            }
        }

        /// <summary>
        /// Instantiating the source keeps its submeshes and other attributes, and only positions
        /// and colors are replaced. Bounds are recomputed because the vertices moved. The caller
        /// owns the result and destroys it.
        /// </summary>
        private static Mesh CopySurface(Mesh source, Vector3[] vertices, Color32[] colors, string name)
        {
            Mesh surface = Object.Instantiate(source);
            surface.name = name;
            surface.hideFlags = HideFlags.HideAndDontSave;
            surface.vertices = vertices;
            surface.colors32 = colors;
            surface.RecalculateBounds();
            return surface;
        }

        /// <summary>
        /// Scales uniformly about the mesh bounds center so the largest world half-axis grows by
        /// clearance. For example, radius 0.5 and clearance 0.04 give 0.08, so the feather uses
        /// 1.1512, the rim 1.132 and the tint 1.08.
        /// </summary>
        private static Matrix4x4 DrawScaled(Mesh mesh, Matrix4x4 pose, float clearance, int layer, Camera camera)
        {
            Bounds bounds = mesh.bounds;
            float clearanceScale = clearance / WorldRadius(bounds, pose);
            Matrix4x4 surfacePose = ScaleAround(pose, bounds.center, 1f + clearanceScale);
            // Give the shell a soft falloff rather than a hard edge:
            // a broad soft halo, a sharper rim, then the tinted surface.
            Draw(mesh, ScaleAround(pose, bounds.center, 1f + clearanceScale * 1.89f), shellFeather, layer, camera);
            Draw(mesh, ScaleAround(pose, bounds.center, 1f + clearanceScale * 1.65f), shellRim, layer, camera);
            Draw(mesh, surfacePose, shellTint, layer, camera);
            return surfacePose;
        }

        /// <summary>
        /// Returns the longest world-space half-axis of the bounds, floored at 0.06 so tiny meshes
        /// do not get huge scale factors or a zero divisor.
        /// </summary>
        private static float WorldRadius(Bounds bounds, Matrix4x4 pose)
        {
            float x = pose.MultiplyVector(Vector3.right * bounds.extents.x).magnitude;
            float y = pose.MultiplyVector(Vector3.up * bounds.extents.y).magnitude;
            float z = pose.MultiplyVector(Vector3.forward * bounds.extents.z).magnitude;
            return Mathf.Max(0.06f, Mathf.Max(x, Mathf.Max(y, z)));
        }

        /// <summary>
        /// Maps p to scale·p + center·(1 − scale) in mesh space, so the center point stays fixed
        /// while everything else scales around it.
        /// </summary>
        private static Matrix4x4 ScaleAround(Matrix4x4 pose, Vector3 center, float scale)
        {
            return pose * Matrix4x4.TRS(center * (1f - scale), Quaternion.identity, Vector3.one * scale);
        }

        /// <summary>
        /// Issues one draw per triangle submesh, for the given camera only, without shadows or
        /// light probes.
        /// </summary>
        private static void Draw(Mesh mesh, Matrix4x4 pose, Material material, int layer, Camera camera)
        {
            for (int subMesh = 0; subMesh < mesh.subMeshCount; subMesh++)
            {
                if (mesh.GetTopology(subMesh) != MeshTopology.Triangles)
                    continue;
                Graphics.DrawMesh(mesh, pose, material, layer, camera, subMesh, null,
                    ShadowCastingMode.Off, false, null, LightProbeUsage.Off, null);
            }
        }

        /// <summary>
        /// shellTint is created last, so its presence means all three materials exist.
        /// </summary>
        private static bool PrepareMaterials()
        {
            if (shellTint != null)
                return true;

            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null || !shader.isSupported)
                return false;

            // Painted in order: broad halo, rim, then the tinted surface.
            shellFeather = MakeMaterial(shader, new Color(0.06f, 0.86f, 3.6f, 0.06f),
                CullMode.Front, BlendMode.One, 3);
            shellRim = MakeMaterial(shader, new Color(0.06f, 0.86f, 3.6f, 0.50f),
                CullMode.Front, BlendMode.One, 4);
            shellTint = MakeMaterial(shader, new Color(0.07f, 0.62f, 2.9f, 0.30f),
                CullMode.Back, BlendMode.OneMinusSrcAlpha, 5);
            return true;
        }

        /// <summary>
        /// With ZWrite off the shell layers do not hide each other, while the LessEqual depth test
        /// still lets opaque scene geometry hide them. The source factor is always SrcAlpha.
        /// </summary>
        private static Material MakeMaterial(Shader shader, Color color, CullMode culling, BlendMode blend, int queueOffset)
        {
            Material material = new(shader)
            {
                hideFlags = HideFlags.HideAndDontSave,
                color = color
            };
            material.SetInt("_Cull", (int)culling);
            material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)blend);
            material.SetInt("_ZTest", (int)CompareFunction.LessEqual);
            material.SetInt("_ZWrite", 0);
            material.renderQueue = 3000 + queueOffset;
            return material;
        }

        /// <summary>
        /// Destroys only the meshes generated for each part. SourceMesh belongs to the filter and
        /// is left alone, as are the shared materials.
        /// </summary>
        private void ReleaseGeometry()
        {
            for (int i = 0; i < parts.Count; i++)
            {
                Object.Destroy(parts[i].Surface);
                Object.Destroy(parts[i].Rim);
                Object.Destroy(parts[i].Baked);
                Object.Destroy(parts[i].FallbackSurface);
            }
            parts.Clear();
        }

        /// <summary>
        /// Rebuilds the parts after a disable if protection is still on.
        /// </summary>
        private void OnEnable()
        {
            if (protectedItem && parts.Count == 0)
                CollectGeometry();
        }

        /// <summary>
        /// protectedItem stays set, so enabling the component again restores the shell.
        /// </summary>
        private void OnDisable()
        {
            ReleaseGeometry();
        }

        /// <summary>
        /// Caches the generated meshes for one renderer. Skinned parts use Baked, and static parts
        /// use Filter and the derived meshes.
        /// </summary>
        private sealed class ShellPart
        {
            internal readonly Renderer Source;
            internal readonly MeshFilter Filter;
            internal readonly Mesh Baked;
            internal Mesh SourceMesh;
            internal Mesh Surface;
            internal Mesh Rim;
            internal Mesh FallbackSurface;
            /// <summary>
            /// Holds the item-space pose used for the last stripe projection, which is compared
            /// against the new pose each frame.
            /// </summary>
            internal Matrix4x4 LastStripePose;
            internal bool StripesProjected;

            internal ShellPart(Renderer source)
            {
                Source = source;
                if (source is SkinnedMeshRenderer)
                {
                    Baked = new Mesh { name = "Tank Shell Animated Surface", hideFlags = HideFlags.HideAndDontSave };
                    // The baked mesh is rewritten every frame.
                    Baked.MarkDynamic();
                }
                else
                {
                    Filter = source.GetComponent<MeshFilter>();
                }
            }
        }
    }

    /// <summary>
    /// Every TankItemShellVisual shares this one stripe material and texture.
    /// </summary>
    internal static class TankShellStripes
    {
        /// <summary>
        /// The texture is 128 × 1, and the Repeat wrap mode tiles it along U.
        /// </summary>
        private const int TextureWidth = 128;
        // Number of bands across the item's longest span.
        private const float BandsPerLength = 3.8f;
        /// <summary>
        /// The band shifts 0.62 of a period per second, so one cycle takes about 1.61 seconds.
        /// </summary>
        private const float BandsPerSecond = 0.62f;
        /// <summary>
        /// These buffers are reused across calls and instances to avoid allocations each frame.
        /// </summary>
        private static readonly Color32[] Pixels = new Color32[TextureWidth];
        private static readonly List<Vector3> Vertices = new();
        private static readonly List<Vector2> Coordinates = new();
        private static Texture2D texture;
        private static Material material;
        /// <summary>
        /// Limits texture updates to one per frame, however many items request the material.
        /// </summary>
        private static int updatedFrame = -1;

        internal static Material GetMaterial()
        {
            if (material == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null || !shader.isSupported)
                    return null;
                texture = new Texture2D(TextureWidth, 1, TextureFormat.RGBA32, false)
                {
                    name = "Tank Shell Moving Stripes",
                    hideFlags = HideFlags.HideAndDontSave,
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Bilinear
                };
                material = new Material(shader)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                    mainTexture = texture,
                    color = new Color(0.42f, 1.05f, 2.5f, 0.9f),
                    renderQueue = 3006
                };
            }

            if (updatedFrame == Time.frameCount)
                return material;
            updatedFrame = Time.frameCount;

            // A phase in [0,1) gives the band's position along the texture.
            float phase = Mathf.Repeat(Time.time * BandsPerSecond, 1f);
            for (int x = 0; x < Pixels.Length; x++)
            {
                // Gives the wrapped distance, in [0,0.5], from the pixel center to the phase. For
                // example, x = 0 at phase 0 gives 0.5/128 ≈ 0.0039.
                float distance = Mathf.Abs(Mathf.Repeat((x + 0.5f) / TextureWidth - phase + 0.5f, 1f) - 0.5f);
                // A crisp bright band with a softer halo around it.
                float primary = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.010f, 0.028f, distance));
                float halo = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.026f, 0.063f, distance));
                Pixels[x] = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue,
                    (byte)Mathf.RoundToInt(190f * primary + 28f * halo));
            }
            texture.SetPixels32(Pixels);
            texture.Apply(false, false);
            return material;
        }

        /// <summary>
        /// Picks the tilted axis for the largest dimension, with ties going to x and then z. It
        /// scales the axis so that 3.8 bands span the box projected onto it, with U = 0 at the
        /// bounds center. For example, size (2,1,1) gives along = 2.49 and a scale of about 1.526.
        /// </summary>
        internal static Vector4 Projection(Bounds bounds)
        {
            // Align bands with the longest local axis.
            Vector3 size = bounds.size;
            Vector3 axis;
            if (size.x >= size.y && size.x >= size.z)
                axis = new Vector3(1f, -0.37f, 0.12f);
            else if (size.z >= size.y)
                axis = new Vector3(0.12f, -0.37f, 1f);
            else
                axis = new Vector3(0.37f, 1f, 0.12f);

            float along = Mathf.Abs(axis.x) * size.x + Mathf.Abs(axis.y) * size.y + Mathf.Abs(axis.z) * size.z;
            axis *= BandsPerLength / Mathf.Max(0.1f, along);
            return new Vector4(axis.x, axis.y, axis.z, -Vector3.Dot(axis, bounds.center));
        }

        /// <summary>
        /// Overwrites UV channel 0: U comes from the plane, and V is fixed at 0.5 because the
        /// texture is one row high.
        /// </summary>
        internal static void Project(Mesh mesh, Matrix4x4 toItem, Vector4 plane)
        {
            mesh.GetVertices(Vertices);
            Coordinates.Clear();
            Vector3 axis = new(plane.x, plane.y, plane.z);
            foreach (Vector3 vertex in Vertices)
                Coordinates.Add(new Vector2(Vector3.Dot(axis, toItem.MultiplyPoint3x4(vertex)) + plane.w, 0.5f));
            mesh.SetUVs(0, Coordinates);
        }

        /// <summary>
        /// Exceptions are logged at debug level and return null, in which case the caller draws the
        /// source mesh scaled and without stripes.
        /// </summary>
        internal static Mesh CopyGeometry(Mesh source)
        {
            try
            {
                Mesh surface = source.isReadable ? Object.Instantiate(source) : CopyUploadedGeometry(source);
                if (surface == null)
                    return null;
                surface.name = "Tank Shell Fallback Surface";
                surface.hideFlags = HideFlags.HideAndDontSave;
                Color32[] colors = new Color32[surface.vertexCount];
                System.Array.Fill(colors, new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue));
                surface.colors32 = colors;
                return surface;
            }
            catch (System.Exception exception)
            {
                SynoRioPlugin.Logger.LogDebug($"Could not project Tank shell stripes onto '{source.name}': {exception.Message}");
                return null;
            }
        }

        /// <summary>
        /// Rebuilds only positions and triangle indices from GPU buffers. Positions need at least
        /// three Float32 or Float16 components.
        /// </summary>
        private static Mesh CopyUploadedGeometry(Mesh source)
        {
            if (source.vertexCount == 0 || !source.HasVertexAttribute(VertexAttribute.Position) ||
                source.GetVertexAttributeDimension(VertexAttribute.Position) < 3)
            {
                return null;
            }

            VertexAttributeFormat format = source.GetVertexAttributeFormat(VertexAttribute.Position);
            if (format != VertexAttributeFormat.Float32 && format != VertexAttributeFormat.Float16)
                return null;

            // The vertex buffer is disposed in the finally block, and the index buffer by its
            // using declaration.
            GraphicsBuffer vertexBuffer = source.GetVertexBuffer(source.GetVertexAttributeStream(VertexAttribute.Position));
            try
            {
                using GraphicsBuffer indexBuffer = source.GetIndexBuffer();
                // A checked multiplication throws on overflow, and CopyGeometry catches the
                // exception.
                byte[] vertexData = new byte[checked(vertexBuffer.count * vertexBuffer.stride)];
                byte[] indexData = new byte[checked(indexBuffer.count * indexBuffer.stride)];
                vertexBuffer.GetData(vertexData);
                indexBuffer.GetData(indexData);

                Vector3[] vertices = new Vector3[source.vertexCount];
                int positionOffset = source.GetVertexAttributeOffset(VertexAttribute.Position);
                int componentSize = format == VertexAttributeFormat.Float32 ? 4 : 2;
                for (int i = 0; i < vertices.Length; i++)
                {
                    // Position components lie consecutively, starting at the attribute's offset
                    // within each vertex.
                    int offset = i * vertexBuffer.stride + positionOffset;
                    vertices[i] = new Vector3(
                        ReadCoordinate(vertexData, offset, format),
                        ReadCoordinate(vertexData, offset + componentSize, format),
                        ReadCoordinate(vertexData, offset + componentSize * 2, format));
                }

                bool wideIndexes = source.indexFormat == IndexFormat.UInt32;
                int indexSize = wideIndexes ? 4 : 2;
                List<int> triangles = new();
                for (int subMesh = 0; subMesh < source.subMeshCount; subMesh++)
                {
                    UnityEngine.Rendering.SubMeshDescriptor descriptor = source.GetSubMesh(subMesh);
                    if (descriptor.topology != MeshTopology.Triangles)
                        continue;
                    for (int i = descriptor.indexStart; i < descriptor.indexStart + descriptor.indexCount; i++)
                    {
                        int offset = i * indexSize;
                        int triangle = wideIndexes
                            ? System.BitConverter.ToInt32(indexData, offset)
                            : System.BitConverter.ToUInt16(indexData, offset);
                        // Adding baseVertex makes each index address the whole vertex array. All
                        // submeshes merge into the copy's submesh 0.
                        triangles.Add(triangle + descriptor.baseVertex);
                    }
                }
                if (triangles.Count == 0)
                    return null;

                // Use 32-bit indices when the copy has more vertices than
                // 16-bit indices can address.
                IndexFormat indexFormat = vertices.Length > ushort.MaxValue ? IndexFormat.UInt32 : source.indexFormat;
                Mesh surface = new() { indexFormat = indexFormat, vertices = vertices };
                surface.SetTriangles(triangles, 0);
                return surface;
            }
            finally
            {
                vertexBuffer.Dispose();
            }
        }

        /// <summary>
        /// Half-precision values are read as 16-bit patterns and widened with HalfToFloat.
        /// </summary>
        private static float ReadCoordinate(byte[] data, int offset, VertexAttributeFormat format)
        {
            return format == VertexAttributeFormat.Float32
                ? System.BitConverter.ToSingle(data, offset)
                : Mathf.HalfToFloat(System.BitConverter.ToUInt16(data, offset));
        }
    }
}
