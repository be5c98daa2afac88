/*
 * Draws an on-screen panel for a die roll during IMGUI repaint, stacking panels downward by panel
 * index. Each panel gets a shadow, background, top border and accent stripe, then either a 3D die
 * rendered off-screen into a per-panel RenderTexture or a text fallback, plus a title and, once
 * revealed, an outcome description. The die is rendered through one shared hidden camera and
 * command buffer, created on the first RenderDie call. Each panel's preview texture is reused once
 * the die has settled on the same face. Release destroys the shared objects and nulls them so that
 * the next Draw rebuilds them.
 */
namespace SynoRio.Roles.Patches;

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

internal static class GamblerRollHud
{
    /// <summary>
    /// Seconds after reveal over which the spinning die is blended into its final pose. After this
    /// time, RenderDie may return the cached texture instead of rendering again.
    /// </summary>
    private const float SettleDuration = 0.18f;
    /// <summary>
    /// Seconds during which a revealed 1 or 12 shows a glow that fades and grows.
    /// </summary>
    private const float ExtremeGlowDuration = 0.65f;
    private static readonly Color Panel = new(0.07f, 0.045f, 0.1f, 1f);
    private static readonly Color PanelBorder = new(1f, 1f, 1f, 0.12f);
    /// <summary>
    /// One preview per panel index, added on demand in RenderDie and kept until Release. Entry n
    /// always belongs to panelIndex n.
    /// </summary>
    private static readonly List<DiePreview> Previews = new();

    /// <summary>
    /// Must be called from OnGUI. elapsed counts from the start of the roll and sinceReveal from
    /// the reveal. reward is only read by Explain, and its meaning depends on result.
    /// </summary>
    internal static void Draw(
        int face,
        GamblerRoll result,
        int reward,
        float elapsed,
        float sinceReveal,
        bool revealed,
        string? playerName,
        int panelIndex)
    {
        // OnGUI also runs for layout and input events. Skipping those keeps the off-screen camera
        // from rendering several times per frame.
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }

        // Scales the panel against a 900 px tall screen. For example, 1080 px gives 1.2, and 600
        // px gives 0.667, which is clamped up to 0.75.
        float scale = Mathf.Clamp(Screen.height / 900f, 0.75f, 1.6f);
        // Caps the width so at least 16 px of margin stays on each side.
        float width = Mathf.Min(460f * scale, Screen.width - 32f);
        // Each further panel index sits 102·scale lower, which is the 94·scale panel height plus
        // an 8·scale gap. At 1080 px, index 1 starts at y = 140.4 + 122.4 = 262.8.
        Rect panel = new((Screen.width - width) * 0.5f, Screen.height * 0.13f + (panelIndex * 102f * scale), width, 94f * scale);
        Rect die = new(panel.x + (8f * scale), panel.y + (7f * scale), 80f * scale, 80f * scale);
        // The accent is purple while rolling. After reveal, GamblerDice.IsPositive picks green or
        // red.
        Color accent =
            !revealed ? new Color(0.8f, 0.66f, 0.98f) :
            GamblerDice.IsPositive(face) ? new Color(0.81f, 1f, 0.66f) : new Color(1f, 0.66f, 0.58f);
        // Fill and the glow overwrite GUI.color, so the caller's tint is saved here and restored
        // at the end.
        Color previousColor = GUI.color;

        // The shadow is offset 3·scale down and drawn first, so the panel covers all of it except
        // a strip at the bottom.
        Fill(new Rect(panel.x, panel.y + (3f * scale), panel.width, panel.height), new Color(0f, 0f, 0f, 0.28f));
        Fill(panel, Panel);
        Fill(new Rect(panel.x, panel.y, panel.width, 1f), PanelBorder);
        // Left accent stripe, 2 px wide and inset 12·scale from the top and bottom.
        Fill(new Rect(panel.x, panel.y + (12f * scale), 2f, panel.height - (24f * scale)), accent);
        // The glow is drawn before the die, so the die texture covers its centre.
        if (revealed
            && (face is 1 or 12)
            && sinceReveal < ExtremeGlowDuration)
        {
            DrawExtremeGlow(die, face, sinceReveal / ExtremeGlowDuration);
        }

        // Resets the tint so the die texture is not coloured by the last Fill.
        GUI.color = Color.white;
        RenderTexture? spin = RenderDie(
            face,
            elapsed,
            sinceReveal,
            revealed,
            panelIndex);
        // RenderDie returns null when the die material can't be created. In that case the face
        // number, or "D12" before reveal, is drawn as text.
        if (spin != null)
        {
            GUI.DrawTexture(die, spin);
        }
        else
        {
            // The style is created once and cached. Its font, size and colour are reassigned on
            // every call because scale and accent change between calls.
            _dieFallback ??= new GUIStyle
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold
            };
            _dieFallback.font = ModLocalization.GuiFont;
            _dieFallback.fontSize = Mathf.RoundToInt(24f * scale);
            _dieFallback.normal.textColor = accent;
            GUI.Label(
                die,
                revealed ? face.ToString() : "D12",
                _dieFallback);
        }

        _title ??= new GUIStyle { fontStyle = FontStyle.Bold, clipping = TextClipping.Clip };
        _description ??= new GUIStyle { wordWrap = true };
        _title.font = _description.font = ModLocalization.GuiFont;
        _title.fontSize = Mathf.RoundToInt(23f * scale);
        _description.fontSize = Mathf.RoundToInt(16f * scale);
        _title.normal.textColor = accent;
        _description.normal.textColor = Color.white;
        float textX = die.xMax + (6f * scale);
        float textWidth = panel.xMax - textX - (12f * scale);
        string title = revealed
            ? ModLocalization.Text($"Rolled {face}", $"Выпало {face}")
            : ModLocalization.Text("Rolling the die…", "Бросок кубика…");
        // The player name, when present, follows the title after a middle dot.
        if (!string.IsNullOrEmpty(playerName))
        {
            title += " · " + playerName;
        }

        GUI.Label(
            new Rect(textX, panel.y + (12f * scale), textWidth, 32f * scale),
            title,
            _title);
        if (revealed)
        {
            GUI.Label(
                new Rect(textX, panel.y + (43f * scale), textWidth, 47f * scale),
                Explain(result, reward),
                _description);
        }

        GUI.color = previousColor;
    }

    /// <summary>
    /// Maps an outcome to localized text. reward is used only for Death, where it is cast to
    /// GamblerDeathOutcome, and MoneyBag, where it is formatted with group separators through "N0".
    /// Any other value gives an empty string.
    /// </summary>
    private static string Explain(GamblerRoll result, int reward)
    {
        return result switch
        {
            GamblerRoll.Death => ModLocalization.Text(
                GamblerDeathOutcomeText.English((GamblerDeathOutcome)reward),
                GamblerDeathOutcomeText.Russian((GamblerDeathOutcome)reward)),
            GamblerRoll.DoubleQuota => ModLocalization.Text(
                "Active or next extraction quota ×2.",
                "Квота активной или следующей сдачи ×2."),
            GamblerRoll.ShatterNegative => ModLocalization.Text(
                "Negative C rolls shatter unprotected value until level end.",
                "Негативные броски C разбивают незащищённую ценность до конца уровня."),
            GamblerRoll.HalfStats => ModLocalization.Text(
                "All purchased upgrade bonuses ×0.5 until level end.",
                "Все бонусы купленных улучшений ×0,5 до конца уровня."),
            GamblerRoll.DoubleCooldown => ModLocalization.Text(
                "C cooldown ×2 until level end.",
                "КД способности C ×2 до конца уровня."),
            GamblerRoll.Reroll => ModLocalization.Text(
                "−10% max HP. Reroll if survived.",
                "−10% от макс. здоровья. Переброс при выживании."),
            GamblerRoll.TeamSpeed => ModLocalization.Text(
                "All players: +25% sprint until level end.",
                "Всем игрокам: +25% спринта до конца уровня."),
            GamblerRoll.FullHeal => ModLocalization.Text("Restore full HP to all living players.", "Полное HP всем живым игрокам."),
            GamblerRoll.ExtraLife => ModLocalization.Text(
                "+1 extra life. Revive in the truck at full health.",
                "+1 доп. жизнь. Возрождение в машине с полным здоровьем."),
            GamblerRoll.DoubleStats => ModLocalization.Text(
                "All purchased upgrade bonuses ×2 until level end.",
                "Все бонусы купленных улучшений ×2 до конца уровня."),
            GamblerRoll.MoneyBag => ModLocalization.Text(
                $"Indestructible money bag worth ${reward.ToString("N0", ModLocalization.NumberCulture)}.",
                $"Неразрушаемый мешок на ${reward.ToString("N0", ModLocalization.NumberCulture)}."),
            GamblerRoll.Cosmetic => ModLocalization.Text(
                "Random cosmetic item in front.",
                "Случайный косметический предмет перед вами."),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Tints the built-in white texture. GUI.color is left set to this colour, so callers reset it
    /// before drawing anything untinted.
    /// </summary>
    private static void Fill(Rect rect, Color color)
    {
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
    }

    /// <summary>
    /// Soft radial sprite, built on the first glow and shared by all panels until Release.
    /// </summary>
    private static Texture2D? extremeGlow;

    /// <summary>
    /// progress runs from 0 to 1 over ExtremeGlowDuration.
    /// </summary>
    private static void DrawExtremeGlow(
        Rect die,
        int face,
        float progress)
    {
        if (extremeGlow == null)
        {
            extremeGlow = new Texture2D(48, 48, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            Color32[] pixels = new Color32[48 * 48];
            for (int y = 0; y < 48; y++)
            {
                for (int x = 0; x < 48; x++)
                {
                    // Offset of the pixel centre from the texture centre, normalized so the edge
                    // of the inscribed circle is 1. Alpha is (1 − r²)²: 255 at the centre, about
                    // 143 at half radius (0.75² = 0.5625), and 0 at the circle edge and in the
                    // corners.
                    Vector2 position = new(
                        x + 0.5f - 24f,
                        y + 0.5f - 24f);
                    position /= 24f;
                    float distance = Mathf.Clamp01(1f - position.sqrMagnitude);
                    pixels[(y * 48) + x] = new Color32(
                        byte.MaxValue,
                        byte.MaxValue,
                        byte.MaxValue,
                        (byte)(byte.MaxValue * distance * distance));
                }
            }

            extremeGlow.SetPixels32(pixels);
            // Uploads without mipmaps and makes the texture non-readable, so its pixels can't be
            // changed afterwards.
            extremeGlow.Apply(false, true);
        }

        // Red for a 1, green for a 12.
        Color color = face == 1
            ? new Color(1f, 0.22f, 0.24f)
            : new Color(0.45f, 1f, 0.27f);
        // Alpha eases from 0.7 to 0 while the sprite grows from 0.85 to 1.18 times the die width,
        // staying centred on the die.
        color.a = 0.7f * (1f - Mathf.SmoothStep(0f, 1f, progress));
        GUI.color = color;
        float size = die.width
            * Mathf.Lerp(0.85f, 1.18f, progress);
        GUI.DrawTexture(
            new Rect(
                die.center.x - (size * 0.5f),
                die.center.y - (size * 0.5f),
                size,
                size),
            extremeGlow);
    }

    /// <summary>
    /// Render target for one panel, plus the face whose settled image it currently holds.
    /// SettledFace is set to 0 while the die is still moving.
    /// </summary>
    private sealed class DiePreview
    {
        internal readonly RenderTexture Texture;
        internal int SettledFace;

        public DiePreview()
        {
            // 192×192 with a 24-bit depth buffer and 2× MSAA.
            Texture = new RenderTexture(192, 192, 24, RenderTextureFormat.ARGB32)
            {
                name = "SyvoLor D12 HUD",
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                antiAliasing = 2
            };
        }
    }

    /// <summary>
    /// Returns the panel's texture after rendering the die at the pose for the given times. Returns
    /// null when the die material can't be created.
    /// </summary>
    private static RenderTexture? RenderDie(int face, float elapsed, float sinceReveal, bool revealed, int panelIndex)
    {
        // All shared setup depends on the camera. If the material fails, the camera stays null, so
        // creation is tried again on the next draw.
        if (previewCamera == null)
        {
            previewMaterial = GamblerDieVisual.CreateMaterial(false);
            if (previewMaterial == null)
            {
                return null;
            }

            previewOutline = GamblerDieVisual.CreateOutline(previewMaterial);
            GameObject cameraObject = new("SyvoLor D12 Preview")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            Object.DontDestroyOnLoad(cameraObject);
            previewCamera = cameraObject.AddComponent<Camera>();
            // Disabled so it renders only on the explicit Render call. A culling mask of 0 draws
            // no scene objects, only the command buffer. The camera at z = −2 with clip planes
            // 0.1–5 contains the origin.
            previewCamera.enabled = false;
            previewCamera.cullingMask = 0;
            previewCamera.clearFlags = CameraClearFlags.SolidColor;
            previewCamera.backgroundColor = Color.clear;
            previewCamera.orthographic = true;
            previewCamera.orthographicSize = 0.54f;
            previewCamera.nearClipPlane = 0.1f;
            previewCamera.farClipPlane = 5f;
            previewCamera.transform.position = Vector3.back * 2f;
            previewCamera.renderingPath = RenderingPath.Forward;
            previewCamera.allowHDR = false;
            previewCommands = new CommandBuffer
            {
                name = "SyvoLor roll preview"
            };
            // The buffer runs after the forward opaque pass, so its meshes land in whatever target
            // is set during Render.
            previewCamera.AddCommandBuffer(CameraEvent.AfterForwardOpaque, previewCommands);
        }

        while (Previews.Count <= panelIndex)
        {
            Previews.Add(new DiePreview());
        }

        DiePreview preview = Previews[panelIndex];
        bool settled = revealed && sinceReveal >= SettleDuration;
        // Cache hit: the die has settled on the same face and the texture still exists, so
        // rendering is skipped.
        if (settled && preview.SettledFace == face && preview.Texture.IsCreated())
        {
            return preview.Texture;
        }

        Mesh mesh = GamblerDieVisual.Mesh;
        // Spin time in units of 0.75 s. After reveal, elapsed − sinceReveal freezes it at the
        // reveal moment. For example, elapsed 2.0 with sinceReveal 0.5 gives 1.5/0.75 = 2.
        float motion = Mathf.Max(0f, elapsed - (revealed ? sinceReveal : 0f)) / 0.75f;
        Quaternion base0 = Quaternion.Euler(0f, 180f, 0f);
        Quaternion rotation = GamblerDieVisual.SpinRotation(base0, motion);
        // amount eases from 0 to 1 over SettleDuration, sliding the frozen spin pose into the
        // face's settled pose.
        float amount = revealed ? Mathf.SmoothStep(0f, 1f, sinceReveal / SettleDuration) : 0f;
        if (revealed)
        {
            rotation = Quaternion.Slerp(
                rotation,
                GamblerDieVisual.SettledRotation(face, base0),
                amount);
        }

        // The hop follows sin(π·motion) over the first motion unit and is 0 from then on. For
        // example, motion 0.5 gives 0.07 before settling damps it.
        float bounce = 0.07f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(motion)) * (1f - amount);
        // The buffer is shared by all panels, so it is refilled on every render. The outline is
        // drawn at 1.08 scale first, then the die at 1 on top.
        previewCommands!.Clear();
        previewCommands.DrawMesh(mesh, Matrix4x4.TRS(Vector3.up * bounce, rotation, Vector3.one * 1.08f), previewOutline);
        previewCommands.DrawMesh(mesh, Matrix4x4.TRS(Vector3.up * bounce, rotation, Vector3.one), previewMaterial);
        // The target is set only for this Render and cleared afterwards, so the shared camera
        // never keeps a panel's texture.
        previewCamera!.targetTexture = preview.Texture;
        previewCamera.Render();
        previewCamera.targetTexture = null;
        // Storing the face lets later frames hit the cache. Storing 0 forces the next call to
        // render again.
        preview.SettledFace = settled ? face : 0;
        return preview.Texture;
    }

    /// <summary>
    /// After this, every shared field is null and Previews is empty, so the next RenderDie
    /// recreates everything.
    /// </summary>
    internal static void Release()
    {
        if (previewCamera != null)
        {
            // Command buffers are detached before the camera is destroyed and the buffer is
            // released.
            previewCamera.RemoveAllCommandBuffers();
            Object.Destroy(previewCamera.gameObject);
        }
        previewCommands?.Release();
        if (previewMaterial != null)
        {
            Object.Destroy(previewMaterial);
        }

        if (previewOutline != null)
        {
            Object.Destroy(previewOutline);
        }

        if (extremeGlow != null)
        {
            Object.Destroy(extremeGlow);
        }

        foreach (DiePreview preview in Previews)
        {
            Object.Destroy(preview.Texture);
        }

        Previews.Clear();
        previewCamera = null;
        previewCommands = null;
        previewMaterial = null;
        previewOutline = null;
        extremeGlow = null;
    }

    private static Camera? previewCamera;
    private static Material? previewMaterial;
    private static Material? previewOutline;
    private static CommandBuffer? previewCommands;
    private static GUIStyle? _title;
    private static GUIStyle? _description;
    private static GUIStyle? _dieFallback;
}
