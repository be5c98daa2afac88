/*
 * Builds a twelve-sided die mesh once and on demand, with per-face shading baked into vertex
 * colours and ink numerals, plus materials and rotations for showing a roll. CreateMesh derives
 * the twelve face normals, finds the twenty corners where three neighbouring normals meet, and
 * passes each face's ordered corners to DieGeometry, which stacks inset rings, a centre fan and
 * numeral strokes into one mesh. Building the mesh also records each face's frame in faceFrames,
 * which SettledRotation inverts to turn a chosen face toward the forward axis of a given facing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SynoRio.Roles.Patches;

/// <summary>Builds and orients a numbered twelve-sided die.</summary>
internal static class GamblerDieVisual
{
    internal const float OutlineScale = 1.08f;
    private const float Radius = 0.44f;
    /// <summary>
    /// Height of the gold and ivory rings and the centre above the face plane; the dark rim stays
    /// at zero and the bronze ring at 0.010.
    /// </summary>
    private const float FaceHeight = 0.014f;
    private const string ShaderName = "Hidden/Internal-Colored";
    private static readonly Color DarkRim = new(0.26f, 0.13f, 0.21f);
    private static readonly Color Bronze = new(0.72f, 0.45f, 0.25f);
    private static readonly Color Gold = new(1f, 0.78f, 0.45f);
    private static readonly Color Ivory = new(1f, 0.93f, 0.77f);
    private static readonly Color Ink = new(0.14f, 0.063f, 0.16f);
    /// <summary>
    /// Normalised once so the dot product in AddFace stays within -1..1; it only bakes brightness
    /// into vertex colours.
    /// </summary>
    private static readonly Vector3 LightDirection = new Vector3(-0.6f, 0.8f, 0.4f).normalized;

    // One bit for each segment: top, upper-right, lower-right, bottom,
    // lower-left, upper-left, and middle.
    private static readonly byte[] Digits = { 63, 6, 91, 79, 102, 109, 125, 7, 127, 111 };

    // Each seven-segment stroke runs from A to B.
    private static readonly (Vector2 A, Vector2 B)[] Strokes =
    {
        (new Vector2(-.40f, .88f), new Vector2(.40f, .88f)),
        (new Vector2(.48f, .75f), new Vector2(.48f, .12f)),
        (new Vector2(.48f, -.12f), new Vector2(.48f, -.75f)),
        (new Vector2(-.40f, -.88f), new Vector2(.40f, -.88f)),
        (new Vector2(-.48f, -.12f), new Vector2(-.48f, -.75f)),
        (new Vector2(-.48f, .75f), new Vector2(-.48f, .12f)),
        (new Vector2(-.40f, 0f), new Vector2(.40f, 0f)),
    };

    /// <summary>
    /// The Mesh property rebuilds this when Unity reports it destroyed, because the null check uses
    /// Unity's object equality.
    /// </summary>
    private static Mesh mesh;
    /// <summary>
    /// Filled only by CreateMesh, so Mesh must be read before Rotation or SettledRotation; until
    /// then these hold the struct default, not face frames.
    /// </summary>
    private static readonly Quaternion[] faceFrames = new Quaternion[12];

    internal static Mesh Mesh => mesh != null ? mesh : mesh = CreateMesh();

    /// <summary>
    /// Returns null when the shader is missing or unsupported, so callers must handle that. Opaque
    /// mode writes depth in the Geometry queue; transparent mode blends by source alpha, skips
    /// depth writes and draws in the Transparent queue.
    /// </summary>
    internal static Material CreateMaterial(bool transparent)
    {
        var shader = Shader.Find(ShaderName);
        if (shader == null || !shader.isSupported) return null;

        var material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
        material.SetInt("_SrcBlend", (int)(transparent
            ? UnityEngine.Rendering.BlendMode.SrcAlpha
            : UnityEngine.Rendering.BlendMode.One));
        material.SetInt("_DstBlend", (int)(transparent
            ? UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha
            : UnityEngine.Rendering.BlendMode.Zero));
        material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
        material.SetInt("_ZWrite", transparent ? 0 : 1);
        material.renderQueue = transparent ? (int)UnityEngine.Rendering.RenderQueue.Transparent
            : (int)UnityEngine.Rendering.RenderQueue.Geometry;
        return material;
    }

    /// <summary>
    /// Culling front faces leaves only the inner side visible, which shows as a rim when the mesh
    /// is drawn enlarged; one queue step lower makes it render before the die.
    /// </summary>
    internal static Material CreateOutline(Material die)
    {
        var outline = new Material(die) { hideFlags = HideFlags.HideAndDontSave };
        outline.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Front);
        outline.renderQueue = die.renderQueue - 1;
        outline.color = OutlineColor(1f);
        return outline;
    }

    internal static Color OutlineColor(float alpha) =>
        new(0.08f, 0.04f, 0.1f, alpha);

    /// <summary>
    /// Progress is clamped, and SmoothStep keeps the blend at zero up to 0.62 and eases it to one
    /// at 1: for 0.81, t = 0.19 / 0.38 = 0.5, so the slerp sits halfway between spin and settled
    /// pose. Face is 1-based; only 1 to 12 index faceFrames.
    /// </summary>
    internal static Quaternion Rotation(int face, Quaternion facing, float progress,
        bool revealed)
    {
        var settled = SettledRotation(face, facing);
        if (revealed) return settled;
        progress = Mathf.Clamp01(progress);
        var settle = Mathf.SmoothStep(0f, 1f, (progress - .62f) / (1f - .62f));
        return Quaternion.Slerp(SpinRotation(facing, progress), settled, settle);
    }

    /// <summary>
    /// Read right to left: the inverse frame turns the face's normal onto local +Z and its up onto
    /// +Y, the Euler adds a fixed 8° and 12° tilt, and facing places it in the world.
    /// </summary>
    internal static Quaternion SettledRotation(int face, Quaternion facing) =>
        facing * Quaternion.Euler(8f, 12f, 0f) * Quaternion.Inverse(faceFrames[face - 1]);

    /// <summary>
    /// Each angle grows linearly with turns; at 1 the die has turned 1120°, 928° and 665° about X,
    /// Y and Z.
    /// </summary>
    internal static Quaternion SpinRotation(Quaternion facing, float turns) =>
        facing * Quaternion.Euler(35f + turns * 1120f, 24f + turns * 928f,
            turns * 665f);

    private static Mesh CreateMesh()
    {
        var directions = FaceAxes();
        var corners = new List<Vector3>(20);
        // Each unordered triple is tried once; only pairwise-adjacent triples meet at a corner,
        // found along their normalised sum. Twenty pass, matching the list capacity.
        for (var first = 0; first < directions.Length - 2; first++)
        for (var second = first + 1; second < directions.Length - 1; second++)
        for (var third = second + 1; third < directions.Length; third++)
        {
            if (!Adjacent(directions[first], directions[second]) ||
                !Adjacent(directions[second], directions[third]) ||
                !Adjacent(directions[third], directions[first])) continue;
            corners.Add((directions[first] + directions[second] + directions[third]).normalized * Radius);
        }

        var geometry = new DieGeometry();
        for (var index = 0; index < directions.Length; index++)
        {
            var normal = directions[index].normalized;
            // A face's five corners lie about 0.79 of Radius along its normal, far above any other
            // corner, so this cut picks exactly those five.
            var faceCorners = corners.FindAll(corner => Vector3.Dot(corner, normal) > .77f * Radius);
            var center = Vector3.zero;
            foreach (var corner in faceCorners) center += corner;
            center /= faceCorners.Count;
            // Sorting by angle in the face's own right/up plane puts the corners in order round
            // the face, so AddFace can join ring vertex i to i + 1.
            var up = (faceCorners[0] - center).normalized;
            var right = Vector3.Cross(up, normal).normalized;
            faceCorners.Sort((a, b) => Angle(a - center, right, up).CompareTo(
                Angle(b - center, right, up)));
            // The same up orients the numeral, so a settled face shows its number upright.
            faceFrames[index] = Quaternion.LookRotation(normal, up);
            geometry.AddFace(faceCorners, center, normal, right, up, index + 1);
        }

        return geometry.ToMesh();
    }

    /// <summary>
    /// These are icosahedron vertices with edge length 2, which are the face normals of the die.
    /// </summary>
    private static Vector3[] FaceAxes()
    {
        var axes = new Vector3[12];
        const float gold = 1.618034f;
        axes[0] = new(0f, 1f, gold);
        axes[1] = new(0f, 1f, -gold);
        axes[2] = new(1f, gold, 0f);
        axes[3] = new(1f, -gold, 0f);
        axes[4] = new(gold, 0f, 1f);
        axes[5] = new(gold, 0f, -1f);
        // Faces 7-12 mirror faces 1-6 in reverse order, so the faces at
        // index and 11 - index lie opposite each other.
        for (var index = 0; index < axes.Length / 2; index++)
            axes[axes.Length - 1 - index] = -axes[index];
        return axes;
    }

    /// <summary>
    /// For (0,1,φ) and (0,-1,φ) the difference is (0,2,0), squared length 4, so they are
    /// neighbours; non-neighbours lie farther apart.
    /// </summary>
    private static bool Adjacent(Vector3 a, Vector3 b) =>
        Mathf.Abs((a - b).sqrMagnitude - 4f) < .001f;

    private static float Angle(Vector3 point, Vector3 right, Vector3 up) =>
        Mathf.Atan2(Vector3.Dot(point, up), Vector3.Dot(point, right));

    /// <summary>Builds the die's bevels, rim, aperture, and numerals.</summary>
    private sealed class DieGeometry
    {
        /// <summary>
        /// Vertex appends to vertices and colors together, so one returned index addresses both.
        /// </summary>
        private readonly List<Vector3> vertices = new();
        private readonly List<Color32> colors = new();
        private readonly List<int> triangles = new();

        internal void AddFace(List<Vector3> corners, Vector3 center, Vector3 normal,
            Vector3 right, Vector3 up, int number)
        {
            // Shade runs 0.8 to 1: a face pointing straight at the light gives 0.48 + 1, clamped
            // to 1, so shade 1; a dot of -0.48 or less gives 0.8.
            var shade = .8f + .2f * Mathf.Clamp01(.48f +
                Vector3.Dot(normal, LightDirection));
            var ivory = Shade(Ivory, shade);
            var base0 = AddRing(corners, center, normal, 1f, 0f, Shade(DarkRim, shade));
            var base1 = AddRing(corners, center, normal, .94f, .010f, Shade(Bronze, shade));
            var gold = AddRing(corners, center, normal, .84f, FaceHeight, Shade(Gold, shade));
            var aperture = AddRing(corners, center, normal, .76f, FaceHeight, ivory);
            var glow = Vertex(center + normal * FaceHeight,
                Shade(Ivory, Mathf.Min(1f, shade + .08f)));
            for (var index = 0; index < corners.Count; index++)
            {
                // Wraps the last corner to the first to close each band; with five corners, 4
                // pairs with 0.
                var next = (index + 1) % corners.Count;
                Quad(base0 + index, base0 + next, base1 + next, base1 + index);
                Quad(base1 + index, base1 + next, gold + next, gold + index);
                Quad(gold + index, gold + next, aperture + next, aperture + index);
                Triangle(glow, aperture + index, aperture + next);
            }

            // Lifted 0.0018 above the ivory so the ink lies in front of that surface rather than
            // at its depth.
            var digitCenter = center + normal * (FaceHeight + .0018f) + up * .015f;
            // Seen from outside, looking along -normal, the viewer's right is Cross(up, -normal),
            // the negation of right.
            var digitRight = -right;
            // Faces only reach 12, so the tens digit is always 1; for 12 a smaller 1 sits 0.044
            // left of centre and a 2 as far right.
            if (number >= 10)
            {
                AddDigit(1, digitCenter - digitRight * .044f, digitRight, up, .076f);
                AddDigit(number % 10, digitCenter + digitRight * .044f, digitRight, up, .076f);
                return;
            }

            AddDigit(number, digitCenter, digitRight, up, .091f);
            // An underline tells a six from a nine.
            if (number == 6 || number == 9)
                AddStroke(digitCenter - up * .112f, digitRight, up,
                    new Vector2(-.024f, 0f), new Vector2(.024f, 0f), .004f);
        }

        private int AddRing(List<Vector3> corners, Vector3 center, Vector3 normal,
            float inset, float height, Color color)
        {
            // Corner i of the ring lands at start + i; inset 1 is the corner itself, smaller
            // values pull toward the centre.
            var start = vertices.Count;
            foreach (var corner in corners)
                Vertex(Vector3.LerpUnclamped(center, corner, inset) + normal * height, color);
            return start;
        }

        private static Color Shade(Color color, float light) =>
            new(color.r * light, color.g * light, color.b * light, 1f);

        private void AddDigit(int digit, Vector3 center, Vector3 right,
            Vector3 up, float size)
        {
            // Every digit but 1 draws the Strokes whose bit is set in its Digits entry, bit i
            // selecting Strokes[i].
            if (digit == 1)
            {
                // A serifed numeral with a flag and a foot.
                AddStroke(center, right, up, new Vector2(-.21f, .55f) * size,
                    new Vector2(.09f, .85f) * size, size * .10f);
                AddStroke(center, right, up, new Vector2(.09f, .83f) * size,
                    new Vector2(.09f, -.86f) * size, size * .10f);
                AddStroke(center, right, up, new Vector2(-.30f, -.86f) * size,
                    new Vector2(.37f, -.86f) * size, size * .090f);
                return;
            }

            for (var segment = 0; segment < Strokes.Length; segment++)
            {
                if ((Digits[digit] & (1 << segment)) == 0) continue;
                AddStroke(center, right, up, Strokes[segment].A * size,
                    Strokes[segment].B * size, size * .115f);
            }
        }

        private void AddStroke(Vector3 center, Vector3 right, Vector3 up,
            Vector2 a, Vector2 b, float halfWidth)
        {
            // Six points go in order round the segment, with the ends pushed out by 0.7 of the
            // half-width into tips; four triangles fanned from the first point fill the outline.
            var along = (b - a).normalized * halfWidth * .7f;
            var across = new Vector2(-along.y, along.x).normalized * halfWidth;
            var start = vertices.Count;
            foreach (var offset in new[] { a - along, a - across, b - across,
                b + along, b + across, a + across })
                Vertex(center + right * offset.x + up * offset.y, Ink);
            for (var index = 1; index < 5; index++)
                Triangle(start, start + index + 1, start + index);
        }

        private int Vertex(Vector3 point, Color color)
        {
            var index = vertices.Count;
            vertices.Add(point);
            colors.Add(color);
            return index;
        }

        private void Quad(int a, int b, int c, int d)
        {
            // The corners must go round the quad in order, as it is split along the a–c diagonal.
            Triangle(a, b, c);
            Triangle(a, c, d);
        }

        private void Triangle(int a, int b, int c)
        {
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
        }

        internal Mesh ToMesh()
        {
            // The mesh sets no normals or UVs; vertex colours carry all shading.
            var result = new Mesh { name = "SyvoLor D12", hideFlags = HideFlags.HideAndDontSave };
            result.SetVertices(vertices);
            result.SetColors(colors);
            result.SetTriangles(triangles, 0);
            return result;
        }
    }
}
