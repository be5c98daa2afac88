/*
 * Builds two procedural Unity hoverboard models and a pixel-art icon for them. Both builders turn
 * 2D outlines into 3D loops and prisms, and add them as flat-shaded triangles to one Surface per
 * material. Each Surface then becomes a child GameObject with its own mesh and renderer. The
 * glowing parts are handed back through an out parameter. The icon rasterizes the same Outline
 * that the detailed deck is made from, using a point-in-polygon test.
 */
using UnityEngine;

namespace SynoRio.Roles
{
    internal static class MagnetHoverboardModel
    {
        internal const float DeckLengthScale = 0.9f;
        /// <summary>
        /// The builders here read only the z of this value: both place the control grip 0.62
        /// forward along the board.
        /// </summary>
        internal static readonly Vector3 GripPosition = new Vector3(0f, 0.154f, 0.62f);

        /// <summary>
        /// Half-outline pairs, mirrored in x, running from the nose at y 1.04 towards +x and round
        /// to the tail notch at y -.92. The Circle and Octagon loops go round in this same
        /// direction, so Face and Band give them matching windings.
        /// </summary>
        private static readonly Vector2[] Outline = {
            new Vector2(0f, 1.04f), new Vector2(.153f, .99f), new Vector2(.245f, .82f),
            new Vector2(.316f, .5f), new Vector2(.285f, .07f), new Vector2(.287f, -.22f),
            new Vector2(.345f, -.68f), new Vector2(.306f, -.87f), new Vector2(.17f, -1.02f),
            new Vector2(0f, -.92f), new Vector2(-.17f, -1.02f), new Vector2(-.306f, -.87f),
            new Vector2(-.345f, -.68f), new Vector2(-.287f, -.22f), new Vector2(-.285f, .07f),
            new Vector2(-.316f, .5f), new Vector2(-.245f, .82f), new Vector2(-.153f, .99f)
        };

        // Silhouette of the brushed steel board: cropped nose, angular sides
        // and a compact stern.
        private static readonly Vector2[] SteelOutline = {
            new Vector2(-0.108f, 1f), new Vector2(0.108f, 1f),
            new Vector2(0.234f, 0.86f), new Vector2(0.311f, 0.57f),
            new Vector2(0.273f, 0.04f), new Vector2(0.334f, -0.65f),
            new Vector2(0.277f, -0.860f), new Vector2(0.138f, -0.974f),
            new Vector2(-0.138f, -0.974f), new Vector2(-0.277f, -0.860f),
            new Vector2(-0.334f, -0.65f), new Vector2(-0.273f, 0.04f),
            new Vector2(-0.311f, 0.57f), new Vector2(-0.234f, 0.86f)
        };

        /// <summary>
        /// These z values equal the 0.59 and -0.65 that both builders pass as literals for their
        /// engines, so keep them in step.
        /// </summary>
        internal static readonly Vector3 ForwardEngine = new Vector3(0f, -0.108f, 0.59f);
        internal static readonly Vector3 RearEngine = new Vector3(0f, -0.108f, -0.65f);
        // Nose and stern tips are pulled in by a bounded amount.
        private const float TrimStart = 0.65f;
        /// <summary>
        /// FrontTip and RearTip equal the y of SteelOutline's nose (1) and tail (.974) points. This
        /// lets the trim reach the full TipTrim exactly at those points.
        /// </summary>
        private const float FrontTip = 1f;
        private const float RearTip = 0.974f;
        private const float TipTrim = 0.098700024f;
        /// <summary>
        /// Top of the foot-grip bars and of the control rim, so grip details sit flush on it.
        /// </summary>
        internal const float DeckHeight = 0.105f;

        /// <summary>
        /// Builds the steel variant under a new root and returns that root. The out array holds the
        /// two repulsor lights and the control ring, which all share one emissive material
        /// instance.
        /// </summary>
        internal static Transform BuildIndustrial(Transform parent, out Renderer[] illumination)
        {
            var root = Section(parent, "Brushed steel board", Vector3.zero);
            var shader = Shader.Find("Standard");
            var steel = Material(shader, new Color(0.59f, 0.600f, 0.62f), .46f, .56f);
            var graphite = Material(shader, new Color(0.195f, 0.200f, 0.21f), .39f, .46f);
            var black = Material(shader, new Color(0.095f, 0.098f, 0.105f), .04f, .24f);
            var brass = Material(shader, new Color(0.61f, 0.640f, 0.65f), .24f, .48f);
            // Only this material glows, so only renderers built with it end up in illumination.
            brass.EnableKeyword("_EMISSION");
            brass.SetColor("_EmissionColor", new Color(.25f, .29f, .30f));

            var hull = Section(root, "Deck shell", Vector3.zero);
            var deck = new Surface();
            // The loops from bottom to top are at heights -.058, -.013 and .05. The bottom face
            // points down and the two bands form a bevelled edge that widens to full scale and
            // narrows again. The graphite inlay closes the top, so the hull is a closed shell.
            var upperBeveled = SteelLoop(.91f, -.058f);
            var flightBeveled = SteelLoop(1f, -.013f);
            var lowerBeveled = SteelLoop(.92f, .05f);
            deck.Face(upperBeveled, false);
            deck.Band(upperBeveled, flightBeveled);
            deck.Band(flightBeveled, lowerBeveled);
            deck.Render(hull, "Satin steel bevel", steel);
            var inlay = new Surface();
            inlay.Face(lowerBeveled, true);
            inlay.Render(hull, "Graphite inlay", graphite);

            var forwardLamp = SteelEngine(root, 0.59f, steel, graphite, brass);
            var rearLamp = SteelEngine(root, -0.65f, steel, graphite, brass);
            // The pads start at .05, the flat top of the deck, at the same z values the detailed
            // chassis uses for its pads.
            SteelPad(root, 0.28f, steel, black);
            SteelPad(root, -0.35f, steel, black);

            // The handle section is already moved to the grip z, so AddControlGrip gets z 0 here.
            var handle = Section(root, "Control handle", Vector3.forward * GripPosition.z);
            var handleRim = new Surface(); var handleHousing = new Surface();
            var handleRing = new Surface();
            // handleRim is passed as both rim and button, so the button and its bars are rendered
            // in steel with the rim.
            AddControlGrip(handleRim, handleHousing, handleRing, handleRim, 0f);
            handleRim.Render(handle, "Steel control button", steel);
            handleHousing.Render(handle, "Gunmetal button housing", graphite);
            var gripLight = handleRing.Render(handle, "Control ring", brass);

            illumination = new[] { forwardLamp, rearLamp, gripLight };
            return root;
        }

        /// <summary>
        /// The parts are built at the local origin and positioned by the section's z, which only
        /// chooses the name otherwise. The parts are a sloped steel rim, a downward-facing ring, a
        /// recessed disc with six angled fins hanging below it, and a downward-facing light ring
        /// whose renderer is returned.
        /// </summary>
        private static Renderer SteelEngine(Transform parent, float z, Material steel,
            Material dark, Material lamp)
        {
            var front = z > 0f;
            var root = Section(parent, front ? "Forward repulsor" : "Rear repulsor",
                new Vector3(0f, 0f, z));
            var rim = new Surface();
            var outer = AtHeight(Circle(0f, 0f, .194f, 18), -.063f);
            var inner = AtHeight(Circle(0f, 0f, .165f, 18), -.104f);
            rim.Band(inner, outer);
            Ring(rim, 0f, 0f, .12f, .166f, -.105f, 18, false);
            rim.Render(root, "Repulsor rim", steel);

            var fins = new Surface();
            Plate(fins, Circle(0f, 0f, .128f, 18), -.103f, -.056f);
            for (int i = 0; i < 6; i++) {
                float yaw = i * 60f;
                // For i = 1, rotating (.012, 0, .067) by 60° gives about (.064, .023), so the fins
                // circle the centre at a radius of about .068.
                var direction = Quaternion.Euler(0f, yaw, 0f) * new Vector3(.012f, 0f, .067f);
                Bar(fins, new Vector3(direction.x, -.109f, direction.z), .018f, .046f, yaw + 20f);
            }
            fins.Render(root, "Recessed turbine", dark);
            var light = new Surface();
            Ring(light, 0f, 0f, .122f, .139f, -.108f, 18, false);
            var anchor = light.Render(root, "Repulsor light", lamp);
            return anchor;
        }

        private static void SteelPad(Transform parent, float z, Material steel, Material tread)
        {
            var root = Section(parent, z > 0f ? "Front foot pad" : "Rear foot pad", new Vector3(0f, 0f, z));
            var pad = new Surface(); var grip = new Surface();
            // The octagon values are half-extents. The trim runs .05 to .078, and the grip above
            // it runs up to DeckHeight - .007, where the tread bars begin.
            Plate(pad, Octagon(Vector3.zero, .219f, .146f, .030f, 12f), .05f, .078f);
            pad.Render(root, "Foot pad trim", steel);
            Plate(grip, Octagon(Vector3.zero, .204f, .129f, .026f, 12f), .078f, DeckHeight - .007f);
            for (int i = -2; i <= 2; i++) {
                // Each bar is 7 thick below its top, so with its top at DeckHeight it starts
                // exactly on the grip's top face.
                Bar(grip, new Vector3(0f, DeckHeight, i * .037f), .332f, .012f, 12f);
            }
            grip.Render(root, "Foot grip", tread);
        }

        /// <summary>
        /// Each SteelOutline point gets a scaled copy at the given height. Swell lifts the rim up
        /// to .065, from zero at a scaled |y| of .56 to full at .99. Trim shortens the tip from 0
        /// at |y| .65 to TipTrim at the tip.
        /// </summary>
        private static Vector3[] SteelLoop(float scale, float height)
        {
            var loop = new Vector3[SteelOutline.Length];
            for (int i = 0; i < loop.Length; i++) {
                var source = SteelOutline[i];
                // The rim rises towards both ends of the board.
                float swell = .065f * Mathf.SmoothStep(0f, 1f,
                    Mathf.InverseLerp(.56f, .99f, Mathf.Abs(source.y * scale)));
                // Trim is measured on the unscaled y, so every layer loses the same share of its
                // length near the ends.
                float limit = source.y > 0f ? FrontTip : RearTip;
                float trim = TipTrim * Mathf.InverseLerp(
                    TrimStart, limit, Mathf.Abs(source.y));
                // For the nose point (0.108, 1) at scale 1 and height -.013, swell is .065 and
                // trim is .0987. The point lands at y .052 and z .901.
                loop[i] = new Vector3(source.x * scale,
                    height + swell,
                    (source.y - Mathf.Sign(source.y) * trim) * scale);
            }
            return loop;
        }

        /// <summary>
        /// Passing false to SetParent keeps the values as local ones, so offset is relative to the
        /// parent.
        /// </summary>
        private static Transform Section(Transform parent, string name, Vector3 offset)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = offset;
            return t;
        }

        // Builds a complete chassis from reusable extruded bands and plate caps.
        internal static Transform BuildDetailed(Transform parent, out Renderer illumination)
        {
            // Geometry goes into all five surfaces first, and each is rendered once at the end.
            // Render builds its mesh from the lists as they stand then.
            var root = new GameObject("Alloy chassis").transform;
            root.SetParent(parent, false);
            var titanium = new Surface(); var gunmetal = new Surface();
            var treads = new Surface(); var copper = new Surface();
            var induction = new Surface();

            // Four layers rise from the narrow underside (.78) through the hem and the full-width
            // rail to the top (.9). Gunmetal caps the bottom and top, and titanium forms the
            // sides.
            var under = DeckLoop(.78f, -.05f); var hem = DeckLoop(.96f, -.041f);
            var rail = DeckLoop(1f, .013f); var upper = DeckLoop(.9f, .057f);
            gunmetal.Face(under, false); gunmetal.Band(under, hem);
            titanium.Band(hem, rail); titanium.Band(rail, upper);
            gunmetal.Face(upper, true);
            // In the flat middle the hem-to-rail wall is at about scale .976 at height -.019. This
            // thin strip at .985 to .994 therefore stands slightly proud of it as a light line.
            induction.Band(DeckLoop(.985f, -.019f), DeckLoop(.994f, -.008f));

            foreach (int side in new[] { -1, 1 }) {
                // The array is created anew on each pass, because the mirroring below changes it
                // in place.
                Vector2[] filletLocal = {
                    new Vector2(.22f, -.29f), new Vector2(.3f, -.36f), new Vector2(.39f, -.61f),
                    new Vector2(.39f, -.76f), new Vector2(.25f, -.91f), new Vector2(.2f, -.74f)
                };
                // Negating x alone would flip the winding, so the order is reversed as well. This
                // keeps the faces of the left fillet pointing outwards.
                if (side < 0) {
                    for (int i = 0; i < filletLocal.Length; i++) filletLocal[i].x = -filletLocal[i].x;
                    System.Array.Reverse(filletLocal);
                }
                Plate(titanium, filletLocal, -.064f, .021f);
                Bar(copper, new Vector3(side * .331f, .026f, -.63f), .025f, .16f, side * -17f);
                Bar(induction, new Vector3(side * .274f, .063f, .39f), .014f, .27f, side * 3f);
                // The four slats sit at z -.48, -.375, -.27 and -.165, angled 24° away from the
                // centre on each side.
                for (int row = 0; row < 4; row++) {
                    float z = -.48f + row * .105f;
                    Bar(titanium, new Vector3(side * .255f, .059f, z), .022f, .052f, side * 24f);
                }
            }

            foreach (float padZ in new[] { -.35f, .28f }) {
                var center = new Vector3(0f, 0f, padZ);
                // The layers rise from .057, the deck top, to .081 and then .099. The tread bars
                // reach up to DeckHeight.
                Plate(titanium, Octagon(center, .243f, .166f, .039f, 14f), .057f, .081f);
                Plate(treads, Octagon(center, .225f, .148f, .031f, 14f), .081f, .099f);
                for (int i = -2; i <= 2; i++) {
                    Bar(treads, new Vector3(0f, DeckHeight, padZ + i * .043f), .365f, .009f, 14f);
                }
                foreach (int side in new[] { -1, 1 }) {
                    // Side 1 gives x .208 at padZ - .07 and side -1 gives x -.208 at padZ + .07,
                    // so the two small discs sit on diagonally opposite corners.
                    Plate(titanium, Circle(side * .208f, padZ - side * .07f, .017f, 8),
                        DeckHeight - .005f, DeckHeight + .002f);
                }
            }

            foreach (float z in new[] { -.65f, .59f }) {
                // Each engine is an outer disc, a downward titanium ring, a downward induction
                // ring and an inner disc with eight copper fins hanging below it. The fins sit at
                // a radius of about .078, 45° apart.
                Plate(gunmetal, Circle(0f, z, .215f, 16), -.089f, -.048f);
                Ring(titanium, 0f, z, .138f, .199f, -.098f, 20, false);
                Ring(induction, 0f, z, .113f, .151f, z < 0 ? -.104f : -.102f, 20, false);
                Plate(gunmetal, Circle(0f, z, .114f, 16), -.106f, -.08f);
                for (int i = 0; i < 8; i++) {
                    float yaw = i * 45f;
                    var direction = Quaternion.Euler(0f, yaw, 0f) *
                        new Vector3(.015f, 0f, .077f);
                    Bar(copper, new Vector3(direction.x, -.109f, z + direction.z), .019f, .052f, yaw + 30f);
                }
            }
            // The root is not moved here, so the grip gets its z directly. Its ring goes to
            // induction and its button goes to treads.
            AddControlGrip(titanium, gunmetal, induction, treads, GripPosition.z);
            Ring(induction, 0f, .884f, .018f, .039f, DeckHeight - .006f, 8, true);

            var shader = Shader.Find("Standard");
            titanium.Render(root, "Satin titanium",
                Material(shader, new Color(.54f, .65f, .71f), .62f, .68f));
            gunmetal.Render(root, "Gunmetal",
                Material(shader, new Color(.082f, .130f, .167f), .50f, .46f));
            treads.Render(root, "Traction pads",
                Material(shader, new Color(.073f, .100f, .114f), .03f, .20f));
            copper.Render(root, "Anodized copper",
                Material(shader, new Color(.68f, .300f, .102f), .45f, .55f));
            var lightMaterial = Material(shader, new Color(.120f, .720f, .74f), .12f, .63f);
            lightMaterial.EnableKeyword("_EMISSION");
            lightMaterial.SetColor("_EmissionColor", new Color(.06f, .37f, .38f));
            // Every induction part is one renderer: the deck strip, the side bars, the engine
            // rings, the grip ring and the small ring near the nose.
            illumination = induction.Render(root, "Induction lights", lightMaterial);
            return root;
        }

        /// <summary>
        /// Builds a stack at z. The rim runs .066 to DeckHeight and the housing from just below it
        /// up to .144. An up-facing ring sits at .145, and the octagonal button runs .143 to .159
        /// with three bars on top. The bars go into rim, not button.
        /// </summary>
        private static void AddControlGrip(Surface rim, Surface housing, Surface ring,
            Surface button, float z)
        {
            Plate(rim, Circle(0f, z, .144f, 12), .066f, DeckHeight);
            Plate(housing, Circle(0f, z, .121f, 12), DeckHeight - .002f, .144f);
            Ring(ring, 0f, z, .077f, DeckHeight, .145f, 16, true);
            Plate(button, Octagon(new Vector3(0f, 0f, z), .056f, .049f, .012f, 0f), .143f, .159f);
            for (int i = -1; i <= 1; i++)
                Bar(rim, new Vector3(i * .024f, .16f, z), .006f, .055f, 0f);
        }


        // Pixel-art board silhouette for the item icon.
        internal static Sprite CreateIcon()
        {
            // This is 72×72 with no mipmaps. The board spans about 28 pixels per outline unit.
            var texture = new Texture2D(72, 72, TextureFormat.RGBA32, false)
                { name = "SyvoLor hoverboard icon" };
            // Pixels are never written outside the outline and keep the default all-zero Color32,
            // which makes them transparent.
            var pixels = new Color32[72 * 72];
            for (int y = 0; y < 72; y++) for (int x = 0; x < 72; x++) {
                // The outline is drawn rotated by 45 degrees.
                float px = (x + .5f - 36f) / 28f, pz = (y + .5f - 36f) / 28f;
                float c = .7071f, s = .7071f;
                // This rotation turns the pixel diagonal into the board's length: px = pz = 1
                // gives u = (0, 1.414). The nose therefore points to the upper right.
                var u = new Vector2((px - pz) * c, (px + pz) * s);
                if (!InOutline(u)) continue;
                Color32 color = new Color32(165, 192, 204, 255);
                // The outline is tested with the point stretched by 1.18 across and 1.1 along,
                // which selects a shrunken inner area. This leaves a light rim around a dark core.
                // Later tests override earlier colours.
                if (InOutline(new Vector2(u.x * 1.18f, u.y * 1.1f))) color = new Color32(35, 58, 71, 255);
                // The bands at y -.35 and .28 match the pad positions of the 3D models.
                if (Mathf.Abs(u.x) < .16f &&
                    Mathf.Min(Mathf.Abs(u.y + .35f), Mathf.Abs(u.y - .28f)) < .13f)
                    color = new Color32(91, 126, 142, 255);
                // The disc at y .62, the grip z, has a radius of about .11.
                if ((u - new Vector2(0f, .62f)).sqrMagnitude < .012f)
                    color = new Color32(92, 255, 230, 255);
                pixels[y * 72 + x] = color;
            }
            // Apply with true frees the CPU copy, so the pixels cannot be read back from the
            // texture afterwards.
            texture.SetPixels32(pixels); texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0, 0, 72, 72), new Vector2(.5f, .5f));
        }

        /// <summary>
        /// Even-odd ray test towards +x: each outline edge crossed to the right of the point
        /// toggles inside.
        /// </summary>
        private static bool InOutline(Vector2 point)
        {
            bool inside = false;
            for (int a = 0, b = Outline.Length - 1; a < Outline.Length; b = a++) {
                var outer = Outline[a]; var inner = Outline[b];
                // The strict straddle test skips horizontal edges, so the division never has a
                // zero denominator. It also counts a vertex lying on the ray only once.
                if ((outer.y > point.y) != (inner.y > point.y) &&
                    point.x < (inner.x - outer.x) * (point.y - outer.y) / (inner.y - outer.y) + outer.x)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// _Metallic and _Glossiness are Standard shader properties. Each call makes a new
        /// material.
        /// </summary>
        private static Material Material(Shader shader, Color color, float metallic, float gloss)
        {
            var material = new Material(shader) { color = color };
            material.SetFloat("_Metallic", metallic);
            material.SetFloat("_Glossiness", gloss);
            return material;
        }

        // Scaling the outline creates recessed and proud layers with the same
        // proportions.
        private static Vector3[] DeckLoop(float scale, float height)
        {
            var loop = new Vector3[Outline.Length];
            for (int i = 0; i < loop.Length; i++) {
                // The bow uses the scaled y, so smaller layers curl less. For the nose point at
                // scale .78, y is .811 and the bow is about .047, against .08 at scale 1.
                // TrimStart is reused as the tail's start.
                var source = Outline[i] * scale;
                // Nose and tail curl upwards from the flat middle.
                float bow = .080f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.52f, 1.04f, source.y)) +
                    .065f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(TrimStart, 1.02f, -source.y));
                loop[i] = new Vector3(source.x, height + bow, source.y);
            }
            return loop;
        }

        /// <summary>
        /// Starts at +z and moves towards +x. A segments value of 0 gives an empty array.
        /// </summary>
        private static Vector2[] Circle(float x, float z, float radius, int segments)
        {
            var result = new Vector2[segments];
            for (int i = 0; i < segments; i++) {
                float angle = i * Mathf.PI * 2f / segments;
                result[i] = new Vector2(x + Mathf.Sin(angle) * radius, z + Mathf.Cos(angle) * radius);
            }
            return result;
        }

        /// <summary>
        /// A rectangle with half-extents width and length and chamfered corners, turned by yaw
        /// about y and moved to center. center.y is ignored.
        /// </summary>
        private static Vector2[] Octagon(Vector3 center, float width, float length,
            float bevel, float yaw)
        {
            var local = new[] {
                new Vector2(-width + bevel, length), new Vector2(width - bevel, length),
                new Vector2(width, length - bevel), new Vector2(width, -length + bevel),
                new Vector2(width - bevel, -length), new Vector2(-width + bevel, -length),
                new Vector2(-width, -length + bevel), new Vector2(-width, length - bevel)
            };
            var rotation = Quaternion.Euler(0f, yaw, 0f);
            for (int i = 0; i < local.Length; i++) {
                var point = center + rotation * new Vector3(local[i].x, 0f, local[i].y);
                local[i] = new Vector2(point.x, point.z);
            }
            return local;
        }

        /// <summary>
        /// The 2D y becomes the 3D z.
        /// </summary>
        private static Vector3[] AtHeight(Vector2[] points, float height)
        {
            var result = new Vector3[points.Length];
            for (int i = 0; i < points.Length; i++) result[i] = new Vector3(points[i].x, height, points[i].y);
            return result;
        }

        /// <summary>
        /// A closed prism: the bottom faces down, the sides face out and the top faces up.
        /// </summary>
        private static void Plate(Surface surface, Vector2[] points, float bottom, float top)
        {
            var lower = AtHeight(points, bottom); var upper = AtHeight(points, top);
            surface.Face(lower, false); surface.Band(lower, upper); surface.Face(upper, true);
        }

        /// <summary>
        /// A flat annulus. With up false, inner-to-outer order makes it face down, and up swaps the
        /// order so it faces up.
        /// </summary>
        private static void Ring(Surface surface, float x, float z, float inner,
            float outer, float height, int edges, bool up)
        {
            var lower = AtHeight(Circle(x, z, inner, edges), height);
            var upper = AtHeight(Circle(x, z, outer, edges), height);
            if (up) surface.Band(upper, lower); else surface.Band(lower, upper);
        }

        // Each member keeps its own angle.
        private static void Bar(Surface surface, Vector3 top, float width, float length, float yaw)
        {
            // The bar is a prism 7 thick with its top at top.y. For width .018 and length .046,
            // the half-extents are .009 and .023 and the bevel is about .0038.
            float bevel = Mathf.Min(width, length) * .21f;
            Plate(surface, Octagon(top, width * .5f, length * .5f, bevel, yaw),
                top.y - .007f, top.y);
        }

        /// <summary>
        /// Collects a triangle list in which each triangle owns its three vertices and one face
        /// normal. This gives flat shading, and the three lists stay index-aligned.
        /// </summary>
        private sealed class Surface
        {
            private readonly System.Collections.Generic.List<Vector3> vertices =
                new System.Collections.Generic.List<Vector3>();
            private readonly System.Collections.Generic.List<Vector3> normals =
                new System.Collections.Generic.List<Vector3>();
            private readonly System.Collections.Generic.List<int> indices =
                new System.Collections.Generic.List<int>();

            /// <summary>
            /// Fans from the vertex average, so the loop must be star-shaped around that point. An
            /// empty loop adds nothing.
            /// </summary>
            internal void Face(Vector3[] loop, bool up)
            {
                var c = Vector3.zero;
                foreach (var p in loop) c += p;
                c /= loop.Length;
                for (int i = 0; i < loop.Length; i++) {
                    int next = (i + 1) % loop.Length;
                    if (up) Triangle(c, loop[i], loop[next]);
                    else Triangle(c, loop[next], loop[i]);
                }
            }

            /// <summary>
            /// upper must be at least as long as lower, since it is read by lower's indices. The
            /// band closes by wrapping the last point back to the first.
            /// </summary>
            internal void Band(Vector3[] lower, Vector3[] upper)
            {
                for (int i = 0; i < lower.Length; i++) {
                    int next = (i + 1) % lower.Length;
                    Triangle(lower[i], lower[next], upper[next]);
                    Triangle(lower[i], upper[next], upper[i]);
                }
            }

            /// <summary>
            /// A degenerate triangle gets a zero normal, because normalizing a zero vector yields
            /// zero.
            /// </summary>
            private void Triangle(Vector3 a, Vector3 b, Vector3 c)
            {
                var normal = Vector3.Cross(b - a, c - a).normalized;
                indices.Add(vertices.Count); indices.Add(vertices.Count + 1);
                indices.Add(vertices.Count + 2);
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                normals.Add(normal); normals.Add(normal); normals.Add(normal);
            }

            /// <summary>
            /// Each call makes a new GameObject and mesh from the current lists and gives the
            /// renderer the shared material without copying it.
            /// </summary>
            internal Renderer Render(Transform parent, string name, Material material)
            {
                var part = new GameObject(name); part.transform.SetParent(parent, false);
                var mesh = new Mesh { name = name };
                mesh.SetVertices(vertices); mesh.SetNormals(normals);
                mesh.SetTriangles(indices, 0);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = part.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                return renderer;
            }
        }
    }
}
