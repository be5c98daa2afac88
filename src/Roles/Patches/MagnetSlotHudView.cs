/*
 * Draws a small three-slot indicator just below an aim element: a centre slot and two side slots,
 * each able to show an empty ring, a small cube or small ball, and a radial charge ring, or a
 * single enlarged centre item. Create builds the hierarchy under the aim's parent with
 * procedurally drawn sprites. Render takes a snapshot on each call and moves every image a step
 * toward its target alpha. SetVisible and Update fade the whole group in and out and deactivate it
 * once hidden. The sprites are built on the first slot and shared by every view.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SynoRio.Roles.Patches
{
    internal sealed class MagnetSlotHudView : MonoBehaviour
    {
        /// <summary>
        /// Pixel sizes are computed once and never drop below 1: 14 × 0.8 = 11.2 rounds to 11 for
        /// RingSize, 12 × 0.8 rounds to 10, 24 × 0.8 to 19, and the large ball uses its own 0.5
        /// factor, 30 × 0.5 = 15.
        /// </summary>
        private static readonly int RingSize = Scale(14, HudScale);
        private static readonly int SmallCubeSize = Scale(12, HudScale);
        private static readonly int MediumCubeSize = Scale(24, HudScale);
        private static readonly int SmallBallSize = Scale(14, HudScale);
        private static readonly int LargeBallSize = Scale(30, LargeBallScale);
        private static readonly int ChargeRingExtra = Scale(8, HudScale);
        /// <summary>
        /// Slot offsets are in the root's local space, relative to its centre; the centre slot sits
        /// slightly lower than the two side slots.
        /// </summary>
        private static readonly Vector2 CenterSlot = new Vector2(0, -4);
        private static readonly Vector2 LeftSlot = new Vector2(-18, 2);
        private static readonly Vector2 RightSlot = new Vector2(18, 2);
        /// <summary>
        /// These are base tints; Apply multiplies each alpha by the slot's current fade value, and
        /// the grey-shaded sprites take their hue from these colours.
        /// </summary>
        private static readonly Color RingColor = new Color(0.60f, 0.90f, 1.00f, 0.30f);
        private static readonly Color CubeColor = new Color(0.45f, 0.86f, 1.00f, 0.96f);
        private static readonly Color BallColor = new Color(1.00f, 1.00f, 1.00f, 0.97f);
        private static readonly Color ChargeColor = new Color(1.00f, 0.78f, 0.30f, 0.95f);
        /// <summary>
        /// Polygon vertices are in the 64 × 64 sprite space with y upward. CubeTop and CubeLeft
        /// reuse outline points plus the shared inner point (32, 33), so the faces meet there.
        /// CubeSample treats the rest of the outline as the third face.
        /// </summary>
        private static readonly Vector2[] CubeOutline = { new Vector2(32, 59), new Vector2(58, 46), new Vector2(58, 21), new Vector2(32, 7), new Vector2(6, 21), new Vector2(6, 46) };
        private static readonly Vector2[] CubeTop = { CubeOutline[0], CubeOutline[1], new Vector2(32, 33), CubeOutline[5] };
        private static readonly Vector2[] CubeLeft = { CubeOutline[5], new Vector2(32, 33), CubeOutline[3], CubeOutline[4] };

        private static int Scale(int value, float factor)
            => Mathf.Max(1, Mathf.RoundToInt(value * factor));
        /// <summary>
        /// Drop puts the HUD 20 units below the aim. The fade constants are the seconds a full
        /// 0-to-1 change takes in unscaled time, so fades still run when the time scale is zero.
        /// </summary>
        private const float Drop = 20f;
        private const float LargeBallScale = 0.5f;
        private const float LargeBallDrop = 3f;
        private const float HudScale = 0.8f;
        private const float SlotFadeSeconds = 0.12f;
        private const float VisibleFadeSeconds = 0.14f;
        private const int SpriteSize = 64;
        /// <summary>
        /// These are shared by every view and slot, built on the first CreateSlot call and flagged
        /// HideAndDontSave.
        /// </summary>
        private static Sprite ringSprite;
        private static Sprite cubeSprite;
        private static Sprite ballSprite;
        private RectTransform aimRect;
        private RectTransform root;
        private CanvasGroup group;
        private SlotVisual[] slots;
        /// <summary>
        /// This is the target for the group fade; Update moves the CanvasGroup alpha toward it
        /// instead of switching at once.
        /// </summary>
        private bool targetVisible;

        /// <summary>
        /// Returns null when the aim has no parent, because the HUD is placed as its sibling.
        /// Anchors and pivot are copied from the aim so that Render can offset from
        /// aim.anchoredPosition in the same coordinate space.
        /// </summary>
        internal static MagnetSlotHudView Create(RectTransform aimRect)
        {
            Transform parent = aimRect.parent;
            if (parent == null)
            {
                return null;
            }

            GameObject body = new("SyvoLor Magnet Slot HUD", typeof(RectTransform), typeof(CanvasGroup));
            body.layer = aimRect.gameObject.layer;
            // Ignoring layout stops a layout group on the shared parent from moving or resizing
            // the HUD.
            body.AddComponent<LayoutElement>().ignoreLayout = true;
            RectTransform root = (RectTransform)body.transform;
            root.SetParent(parent, false);
            root.anchorMin = aimRect.anchorMin;
            root.anchorMax = aimRect.anchorMax;
            root.pivot = aimRect.pivot;
            // 56 × 32 scaled by 0.8 gives 44.8 × 25.6 units, which covers the side slots at ±18.
            root.sizeDelta = new Vector2(56f, 32f) * HudScale;
            root.localRotation = Quaternion.identity;
            root.localScale = Vector3.one;

            CanvasGroup group = body.GetComponent<CanvasGroup>();
            // The group starts fully transparent and never takes input or blocks raycasts, so it
            // only appears after SetVisible(true).
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;

            MagnetSlotHudView view = body.AddComponent<MagnetSlotHudView>();
            view.aimRect = aimRect;
            view.root = root;
            view.group = group;
            // Slot order is fixed as 0 centre, 1 left and 2 right, and Render relies on this when
            // it compares chargeSlot with 0, 1 and 2.
            view.slots = new[]
            {
                CreateSlot(root, CenterSlot, "Center"),
                CreateSlot(root, LeftSlot, "Left"),
                CreateSlot(root, RightSlot, "Right")
            };
            return view;
        }

        /// <summary>
        /// Returns false once the root is destroyed, since Unity's comparison treats a destroyed
        /// object as null. It is also false when the view was built for another aim.
        /// </summary>
        internal bool Matches(RectTransform aim)
            => aimRect == aim && root != null;

        /// <summary>
        /// Showing must reactivate the object first, because Update, which runs the fade, does not
        /// run while it is inactive. Hiding only sets the target and leaves deactivation to Update.
        /// </summary>
        internal void SetVisible(bool visible)
        {
            if (visible)
            {
                targetVisible = true;
                if (!gameObject.activeSelf)
                {
                    gameObject.SetActive(true);
                }
            }
            else
            {
                targetVisible = false;
            }
        }

        /// <summary>
        /// Re-anchors below the aim on each call and resets rotation and scale, then folds the
        /// snapshot into per-slot flags. The charge goes to the ball entry with the smallest Order
        /// whose slot index is 0 to 2; balls at Left with Order 3 and Right with Order 1 put it on
        /// slot 2.
        /// </summary>
        internal void Render(RectTransform aim, IReadOnlyList<MagnetSlotEntry> snapshot, bool charging, float chargeProgress)
        {
            root.anchoredPosition = aim.anchoredPosition + new Vector2(0f, -Drop);
            root.localRotation = Quaternion.identity;
            root.localScale = Vector3.one;
            bool center = false, left = false, right = false;
            bool centerBall = false, leftBall = false, rightBall = false;
            bool largeBall = false;
            bool mediumCube = false;
            int chargeSlot = -1;
            int chargeOrder = int.MaxValue;
            foreach (MagnetSlotEntry entry in snapshot)
            {
                int index = (int)entry.Slot;
                if (entry.IsBall && index >= 0 && index < slots.Length && entry.Order < chargeOrder)
                {
                    chargeOrder = entry.Order;
                    chargeSlot = index;
                }
                switch (entry.Slot)
                {
                    case MagnetSlotKind.Center:
                        // Large balls and medium cubes are only recognised in the centre slot; if
                        // several centre entries appear, the last one sets these flags.
                        if (entry.IsBall) { centerBall = true; largeBall = entry.Ball == MagnetBallKind.Large; }
                        else { center = true; mediumCube = entry.Size == MagnetItemSize.Medium; }
                        break;
                    case MagnetSlotKind.Left:
                        if (entry.IsBall) leftBall = true;
                        else left = true;
                        break;
                    case MagnetSlotKind.Right:
                        if (entry.IsBall) rightBall = true;
                        else right = true;
                        break;
                }
            }

            // The fill is zero when not charging, so RenderSlot fades the charge ring out;
            // otherwise the progress is clamped to 0..1.
            float chargeFill = charging ? Mathf.Clamp01(chargeProgress) : 0f;
            // At 60 frames per second, 0.0167 / 0.12 ≈ 0.14 per frame, so a slot image fades fully
            // in about seven frames.
            float step = Time.unscaledDeltaTime / SlotFadeSeconds;
            // A large ball or medium cube takes over the whole HUD: the centre shows it alone and
            // every ring fades out. The large ball is checked first, so it wins over a medium
            // cube.
            if (largeBall)
            {
                RenderSlot(slots[0], false, SlotFill.BallLarge, step, chargeSlot == 0 ? chargeFill : 0f);
                RenderSlot(slots[1], false, SlotFill.None, step, 0f);
                RenderSlot(slots[2], false, SlotFill.None, step, 0f);
                return;
            }
            if (mediumCube)
            {
                RenderSlot(slots[0], false, SlotFill.CubeMedium, step, 0f);
                RenderSlot(slots[1], false, SlotFill.None, step, 0f);
                RenderSlot(slots[2], false, SlotFill.None, step, 0f);
                return;
            }
            // In the normal layout a slot shows its ring only while empty, and a ball wins over a
            // cube in the same slot. Only the slot equal to chargeSlot receives the charge fill.
            RenderSlot(slots[0], !center && !centerBall, centerBall ? SlotFill.BallSmall : center ? SlotFill.CubeSmall : SlotFill.None, step, chargeSlot == 0 ? chargeFill : 0f);
            RenderSlot(slots[1], !left && !leftBall, leftBall ? SlotFill.BallSmall : left ? SlotFill.CubeSmall : SlotFill.None, step, chargeSlot == 1 ? chargeFill : 0f);
            RenderSlot(slots[2], !right && !rightBall, rightBall ? SlotFill.BallSmall : right ? SlotFill.CubeSmall : SlotFill.None, step, chargeSlot == 2 ? chargeFill : 0f);
        }

        /// <summary>
        /// Holds what one slot should show; RenderSlot maps each value to visible images and a
        /// pixel size.
        /// </summary>
        private enum SlotFill
        {
            None,
            CubeSmall,
            CubeMedium,
            BallSmall,
            BallLarge,
        }

        /// <summary>
        /// Holds the images and fade state of one slot; the alpha fields persist between frames, so
        /// each RenderSlot call moves them by a step instead of setting them.
        /// </summary>
        private sealed class SlotVisual
        {
            internal readonly Image Ring;
            internal readonly Image Cube;
            internal readonly Image Ball;
            internal readonly Image Charge;
            internal readonly RectTransform CubeRect;
            internal readonly RectTransform BallRect;
            internal readonly RectTransform ChargeRect;
            internal float RingAlpha;
            internal float CubeAlpha;
            internal float BallAlpha;
            internal float ChargeAlpha;
            internal float ChargeFill;
            /// <summary>
            /// These cache the last applied dimensions so that RenderSlot writes sizeDelta only
            /// when they change.
            /// </summary>
            internal int Size = SmallCubeSize;
            internal int ChargeSize = RingSize;

            internal SlotVisual(Image ring, Image cube, Image ball, Image charge, RectTransform cubeRect, RectTransform ballRect, RectTransform chargeRect)
            {
                Ring = ring;
                Cube = cube;
                Ball = ball;
                Charge = charge;
                CubeRect = cubeRect;
                BallRect = ballRect;
                ChargeRect = chargeRect;
                // Rings start at full alpha, as an empty slot wants, while cube, ball and charge
                // start at zero.
                RingAlpha = 1f;
            }
        }

        private void Update()
        {
            // Fades the whole group over 0.14 seconds of unscaled time. Once hidden and within
            // 0.001 of zero alpha, the object deactivates, which also stops this Update until
            // SetVisible(true).
            float step = Time.unscaledDeltaTime / VisibleFadeSeconds;
            group.alpha = Mathf.MoveTowards(group.alpha, targetVisible ? 1f : 0f, step);
            if (!targetVisible && group.alpha <= 0.001f && gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            MagnetSlotHud.Clear(this);
        }

        /// <summary>
        /// Steps each alpha toward its target, stores the charge, then sizes and positions the
        /// images for the fill kind. Cube and ball share one size, and the charge ring adds
        /// ChargeRingExtra to it: a large ball gives 15 + 6 = 21 units, and the ball is lowered by
        /// 3.
        /// </summary>
        private static void RenderSlot(SlotVisual slot, bool ringVisible, SlotFill fill, float step, float charge)
        {
            slot.RingAlpha = Mathf.MoveTowards(slot.RingAlpha, ringVisible ? 1f : 0f, step);
            bool cubeVisible = fill is SlotFill.CubeSmall or SlotFill.CubeMedium;
            bool ballVisible = fill is SlotFill.BallSmall or SlotFill.BallLarge;
            slot.CubeAlpha = Mathf.MoveTowards(slot.CubeAlpha, cubeVisible ? 1f : 0f, step);
            slot.BallAlpha = Mathf.MoveTowards(slot.BallAlpha, ballVisible ? 1f : 0f, step);
            // The charge ring fades in for any fill above 0.001, while fillAmount takes the new
            // value at once.
            slot.ChargeAlpha = Mathf.MoveTowards(slot.ChargeAlpha, charge > 0.001f ? 1f : 0f, step);
            slot.ChargeFill = charge;
            // None falls back to SmallCubeSize, so an empty slot keeps small-cube dimensions while
            // its images fade out.
            int size = fill switch
            {
                SlotFill.CubeMedium => MediumCubeSize,
                SlotFill.BallLarge => LargeBallSize,
                SlotFill.BallSmall => SmallBallSize,
                _ => SmallCubeSize,
            };
            if (slot.Size != size)
            {
                slot.Size = size;
                slot.CubeRect.sizeDelta = new Vector2(size, size);
                slot.BallRect.sizeDelta = new Vector2(size, size);
            }
            Vector2 ballPosition = fill == SlotFill.BallLarge ? new Vector2(0f, -LargeBallDrop) : Vector2.zero;
            // Each comparison skips the RectTransform write when nothing has changed.
            if (slot.BallRect.anchoredPosition != ballPosition)
            {
                slot.BallRect.anchoredPosition = ballPosition;
            }
            int chargeSize = size + ChargeRingExtra;
            if (slot.ChargeSize != chargeSize)
            {
                slot.ChargeSize = chargeSize;
                slot.ChargeRect.sizeDelta = new Vector2(chargeSize, chargeSize);
            }
            slot.Charge.fillAmount = slot.ChargeFill;
            Apply(slot.Ring, RingColor, slot.RingAlpha);
            Apply(slot.Cube, CubeColor, slot.CubeAlpha);
            Apply(slot.Ball, BallColor, slot.BallAlpha);
            Apply(slot.Charge, ChargeColor, slot.ChargeAlpha);
        }

        /// <summary>
        /// Disables images at alpha 0.002 or below so they are not drawn, and writes enabled only
        /// when it changes. A visible image gets the base colour with its alpha multiplied, so
        /// RingColor's 0.30 at half fade becomes 0.15.
        /// </summary>
        private static void Apply(Image image, Color baseColor, float alpha)
        {
            bool visible = alpha > 0.002f;
            if (image.enabled != visible)
            {
                image.enabled = visible;
            }
            if (!visible)
            {
                return;
            }
            Color color = baseColor;
            color.a *= alpha;
            image.color = color;
        }

        /// <summary>
        /// Builds one slot container at the given offset, holding four centred, overlapping images.
        /// </summary>
        private static SlotVisual CreateSlot(Transform parent, Vector2 position, string name)
        {
            GameObject body = new(name, typeof(RectTransform));
            body.layer = parent.gameObject.layer;
            RectTransform root = (RectTransform)body.transform;
            root.SetParent(parent, false);
            root.anchorMin = new Vector2(0.5f, 0.5f);
            root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.anchoredPosition = position;
            root.sizeDelta = new Vector2(RingSize, RingSize);

            // Each ??= builds its sprite only once; the ring sprite must be assigned here before
            // the charge image reuses it.
            Image ring = CreateImage(root, "Ring", ringSprite ??= BuildRingSprite(), RingSize);
            Image cube = CreateImage(root, "Cube", cubeSprite ??= BuildCubeSprite(), SmallCubeSize);
            Image ball = CreateImage(root, "Ball", ballSprite ??= BuildBallSprite(), SmallBallSize);
            Image charge = CreateImage(root, "Charge", ringSprite, RingSize + ChargeRingExtra);
            // The charge image reuses the ring sprite as a radial fill that grows clockwise from
            // the top, so a fillAmount of 0.25 shows a quarter arc.
            charge.type = Image.Type.Filled;
            charge.fillMethod = Image.FillMethod.Radial360;
            charge.fillOrigin = (int)Image.Origin360.Top;
            charge.fillClockwise = true;
            return new SlotVisual(ring, cube, ball, charge, (RectTransform)cube.transform, (RectTransform)ball.transform, (RectTransform)charge.transform);
        }

        /// <summary>
        /// Images start disabled, clear and outside raycasts, so nothing shows or catches input
        /// until Apply enables them; preserveAspect keeps the square sprites from stretching.
        /// </summary>
        private static Image CreateImage(RectTransform parent, string name, Sprite sprite, int size)
        {
            GameObject body = new(name, typeof(RectTransform), typeof(Image));
            body.layer = parent.gameObject.layer;
            RectTransform transform = (RectTransform)body.transform;
            transform.SetParent(parent, false);
            transform.anchorMin = new Vector2(0.5f, 0.5f);
            transform.anchorMax = new Vector2(0.5f, 0.5f);
            transform.pivot = new Vector2(0.5f, 0.5f);
            transform.anchoredPosition = Vector2.zero;
            transform.sizeDelta = new Vector2(size, size);
            Image image = body.GetComponent<Image>();
            image.sprite = sprite;
            image.color = Color.clear;
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.enabled = false;
            return image;
        }

        private static Sprite BuildRingSprite()
        {
            Texture2D texture = BuildTexture("SyvoLor Magnet Ring", RingSample);
            return CreateSprite(texture);
        }

        private static Sprite BuildCubeSprite()
        {
            Texture2D texture = BuildTexture("SyvoLor Magnet Cube", CubeSample);
            return CreateSprite(texture);
        }

        private static Sprite BuildBallSprite()
        {
            Texture2D texture = BuildTexture("SyvoLor Magnet Steel Ball", BallSample);
            return CreateSprite(texture);
        }

        /// <summary>
        /// Uses the whole 64 × 64 texture with a centred pivot at 100 pixels per unit.
        /// </summary>
        private static Sprite CreateSprite(Texture2D texture)
        {
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, SpriteSize, SpriteSize), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = texture.name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        /// <summary>
        /// Each pixel averages a 4 × 4 grid of samples at offsets 0.125, 0.375, 0.625 and 0.875.
        /// Colours are summed weighted by alpha, then divided by coverage, so edge pixels keep
        /// their colour instead of darkening: 8 white and 8 clear samples give red 8 / 16 / 0.5 = 1
        /// and alpha ToByte(0.5) = 128.
        /// </summary>
        private static Texture2D BuildTexture(string name, Func<float, float, Color> sample)
        {
            Texture2D texture = new(SpriteSize, SpriteSize, TextureFormat.RGBA32, false)
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            Color32[] pixels = new Color32[SpriteSize * SpriteSize];
            const int samples = 4;
            const float step = 1f / samples;
            const float sampleCount = samples * samples;
            for (int y = 0; y < SpriteSize; y++)
            {
                for (int x = 0; x < SpriteSize; x++)
                {
                    float red = 0f, green = 0f, blue = 0f, alpha = 0f;
                    for (int sy = 0; sy < samples; sy++)
                    {
                        for (int sx = 0; sx < samples; sx++)
                        {
                            Color sampled = sample(x + (sx + 0.5f) * step, y + (sy + 0.5f) * step);
                            red += sampled.r * sampled.a;
                            green += sampled.g * sampled.a;
                            blue += sampled.b * sampled.a;
                            alpha += sampled.a;
                        }
                    }
                    float coverage = alpha / sampleCount;
                    // Rows are stored from y = 0 upward, as Texture2D's bottom-left origin
                    // expects, so sample y increases upward; pixels with no coverage become
                    // transparent black.
                    pixels[(y * SpriteSize) + x] = coverage > 0.0001f
                        ? new Color32(ToByte(red / sampleCount / coverage), ToByte(green / sampleCount / coverage), ToByte(blue / sampleCount / coverage), ToByte(coverage))
                        : new Color32(0, 0, 0, 0);
                }
            }
            texture.SetPixels32(pixels);
            // Uploads without updating mipmaps and marks the texture no longer readable, which
            // releases its CPU-side copy.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// The radius is normalised by 32, half the sprite width. From outside in, the bands are:
        /// clear beyond 0.98, a translucent dark rim from 0.76, a white band from 0.56, and a clear
        /// hole. In pixels the white band spans about 17.9 to 24.3 from the centre.
        /// </summary>
        private static Color RingSample(float x, float y)
        {
            float radius = Vector2.Distance(new Vector2(x, y), new Vector2(32f, 32f)) / 32f;
            if (radius >= 0.98f) return Color.clear;
            if (radius >= 0.76f) return new Color(0f, 0f, 0f, 0.78f);
            if (radius >= 0.56f) return new Color(1f, 1f, 1f, 1f);
            return Color.clear;
        }

        /// <summary>
        /// Points outside the polygon are clear, and points within 4.5 units of an outline edge
        /// form a dark border. The remaining faces are grey at 1, 0.84 and 0.68, so CubeColor's
        /// tint shows as three tones.
        /// </summary>
        private static Color CubeSample(float x, float y)
        {
            Vector2 point = new(x, y);
            if (!Inside(CubeOutline, point)) return Color.clear;
            if (DistanceToOutline(point) <= 4.5f) return new Color(0.02f, 0.03f, 0.05f, 0.82f);
            float top = Inside(CubeTop, point) ? 1f : Inside(CubeLeft, point) ? 0.84f : 0.68f;
            return new Color(top, top, top, 1f);
        }

        /// <summary>
        /// A dark rim runs from radius 0.88 to 0.98. Inside it, brightness goes from 0.30 to 0.70
        /// by closeness to (24, 41) and dims over the last 0.30 of radius. It is pulled toward 0.98
        /// within 8 units of (25, 42). At (32, 32) the body term is about 0.91, the edge term 1 and
        /// the highlight 0, so light ≈ 0.66.
        /// </summary>
        private static Color BallSample(float x, float y)
        {
            Vector2 point = new(x, y);
            float radius = Vector2.Distance(point, new Vector2(32f, 32f)) / 32f;
            if (radius >= 0.98f) return Color.clear;
            if (radius >= 0.88f) return new Color(0.10f, 0.12f, 0.14f, 0.96f);
            float nx = (x - 24f) / 39.68f;
            float ny = (y - 41f) / 39.68f;
            float body = Mathf.Clamp01(1f - (nx * nx + ny * ny));
            float edge = Mathf.Clamp01((0.88f - radius) / 0.30f);
            float light = Mathf.Lerp(0.30f, 0.70f, body) * (0.6f + 0.4f * edge);
            float highlight = Mathf.Clamp01(1f - Vector2.Distance(point, new Vector2(25f, 42f)) / 8f);
            light = Mathf.Lerp(light, 0.98f, highlight * 0.75f);
            return new Color(light * 0.96f, light * 0.98f, light, 0.97f);
        }

        /// <summary>
        /// An even-odd ray test: it toggles for each edge crossed by a horizontal ray running right
        /// from the point. An edge counts only if its ends lie on opposite sides of point.y. That
        /// condition excludes horizontal edges, so the division never divides by zero.
        /// </summary>
        private static bool Inside(Vector2[] polygon, Vector2 point)
        {
            bool inside = false;
            for (int index = 0, previous = polygon.Length - 1; index < polygon.Length; previous = index++)
            {
                if ((polygon[index].y > point.y) != (polygon[previous].y > point.y)
                    && point.x < (polygon[previous].x - polygon[index].x) * (point.y - polygon[index].y) / (polygon[previous].y - polygon[index].y) + polygon[index].x)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Takes the minimum distance to the six outline edges, each from the previous vertex to
        /// the current one, wrapping from the last vertex back to the first.
        /// </summary>
        private static float DistanceToOutline(Vector2 point)
        {
            float result = float.MaxValue;
            for (int index = 0, previous = CubeOutline.Length - 1; index < CubeOutline.Length; previous = index++)
            {
                result = Mathf.Min(result, DistanceToSegment(point, CubeOutline[previous], CubeOutline[index]));
            }
            return result;
        }

        /// <summary>
        /// Projects the point onto the segment and clamps the parameter to 0..1, so points past an
        /// end measure to that end; a near-zero-length segment measures to its start.
        /// </summary>
        private static float DistanceToSegment(Vector2 point, Vector2 start, Vector2 end)
        {
            Vector2 segment = end - start;
            float length = segment.sqrMagnitude;
            if (length <= 0.0001f) return Vector2.Distance(point, start);
            float t = Mathf.Clamp01(Vector2.Dot(point - start, segment) / length);
            return Vector2.Distance(point, start + segment * t);
        }

        /// <summary>
        /// Maps 0..1 to 0..255, rounding and clamping values outside that range.
        /// </summary>
        private static byte ToByte(float value)
            => (byte)Mathf.Clamp(Mathf.RoundToInt(value * 255f), 0, 255);
    }
}
