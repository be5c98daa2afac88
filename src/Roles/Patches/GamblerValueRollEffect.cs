/*
 * Shows a rolled die and its result above a valuable for a fixed time, driven by the shared
 * RoleGameplayRelay.GamblerTime clock. Play creates a standalone GameObject carrying this
 * component and records the item, its renderers, the active scene, the face and the start time.
 * Each LateUpdate works out the age from that clock. It removes the effect once the time is up or
 * the item, scene or play state is gone. It builds the die and label only the first time the
 * camera or local player is near enough. The die spins for SpinSeconds, then the result label is
 * revealed, held for HoldSeconds and faded out over FadeSeconds.
 */
using System;
using System.Globalization;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SynoRio.Roles.Patches;

internal sealed class GamblerValueRollEffect : MonoBehaviour
{
    internal const float SpinSeconds = 1.75f;
    private const float HoldSeconds = 1.75f;
    private const float FadeSeconds = 0.35f;
    /// <summary>
    /// Equals SpinSeconds + HoldSeconds + FadeSeconds (1.75 + 1.75 + 0.35), so the effect is
    /// destroyed just as the fade reaches zero opacity.
    /// </summary>
    private const float Duration = 3.85f;
    /// <summary>
    /// Compared squared (225) in IsNearby against both the camera and the local player.
    /// </summary>
    private const float VisibilityDistance = 15f;

    private PhysGrabObject? item;
    private Renderer[] itemRenderers = Array.Empty<Renderer>();
    /// <summary>
    /// Captured in Play so that a scene change destroys the effect in LateUpdate.
    /// </summary>
    private Scene scene;
    private int face;
    /// <summary>
    /// Time on the GamblerTime clock; while that clock is still behind it, age is negative and the
    /// visual stays hidden.
    /// </summary>
    private double startedAt;
    private GameObject? visual;
    private Transform? die;
    private Material? dieMaterial;
    private Material? outlineMaterial;
    private GameObject? label;
    private TextMeshPro? tmpLabel;
    private TextMesh? legacyLabel;
    /// <summary>
    /// Static so each fallback warning is logged at most once across all effects.
    /// </summary>
    private static bool warnedAboutDie;
    private static bool warnedAboutLabel;

    internal static void StartParticles(PhysGrabObject item, int face)
    {
        GamblerValueParticles.Create(item, face);
    }

    internal static void Shatter(PhysGrabObject item)
    {
        // Breaks the item at its center using its current dollar value, so the item is expected to
        // carry a ValuableObject.
        item.impactDetector.BreakHeavy(
            item.centerPoint,
            true,
            item.GetComponent<ValuableObject>().dollarValueCurrent);
    }

    internal static void Play(PhysGrabObject item, int face, double startedAt)
    {
        // Skips items that are already gone and rolls older than Duration, e.g. a roll whose
        // startedAt lies 4 seconds back never appears.
        if (item == null || item.dead || !item.gameObject.activeInHierarchy ||
            RoleGameplayRelay.GamblerTime - startedAt >= Duration)
        {
            return;
        }

        // The effect is not parented to the item; LateUpdate copies the item's top position onto
        // it every frame.
        GamblerValueRollEffect effect = new GameObject("SyvoLor Valuable Roll")
            .AddComponent<GamblerValueRollEffect>();
        effect.item = item;
        // Inactive renderers are included here; ItemTop filters them each frame, so renderers
        // enabled later still count.
        effect.itemRenderers = item.GetComponentsInChildren<Renderer>(true);
        effect.scene = SceneManager.GetActiveScene();
        effect.face = face;
        effect.startedAt = startedAt;
    }

    private void LateUpdate()
    {
        float age = (float)(RoleGameplayRelay.GamblerTime - startedAt);
        if (age >= Duration || item == null || item.dead ||
            !item.gameObject.activeInHierarchy || !RoleGameplayRelay.InPlay ||
            scene != SceneManager.GetActiveScene())
        {
            Destroy(gameObject);
            return;
        }

        Camera? camera = Camera.main;
        // Out of range also while age is negative or there is no main camera.
        bool inRange = age >= 0f && camera != null && IsNearby(camera.transform.position);
        if (inRange && visual == null)
        {
            // Built lazily once; afterwards it is only toggled active or inactive.
            CreateVisual();
        }

        if (visual != null && visual.activeSelf != inRange)
        {
            visual.SetActive(inRange);
        }

        if (camera == null || !inRange)
        {
            return;
        }

        transform.position = ItemTop();
        // An orthographic camera gets the reverse of its forward axis; a perspective camera gets
        // the direction from the effect to the camera.
        Vector3 away = camera.orthographic
            ? -camera.transform.forward
            : camera.transform.position - transform.position;
        // Guards against a near-zero look direction when the effect sits at the camera position.
        if (away.sqrMagnitude < 0.0001f)
        {
            away = -camera.transform.forward;
        }
        Quaternion lookRotation = Quaternion.LookRotation(away, camera.transform.up);

        bool revealed = age >= SpinSeconds;
        // Mathf.SmoothStep clamps, so opacity is 1 until age 3.5, then at 3.675 (t = 0.5) it is
        // 0.5, and it reaches 0 at 3.85.
        float opacity = 1f - Mathf.SmoothStep(
            0f,
            1f,
            (age - SpinSeconds - HoldSeconds) / FadeSeconds);
        if (die != null && dieMaterial != null)
        {
            die.rotation = GamblerDieVisual.Rotation(
                face,
                lookRotation,
                age / SpinSeconds,
                revealed);
            // The hop follows half a sine over the spin: 0.3 higher at age 0.875, and back to 0 at
            // 1.75 when the face is revealed.
            float secondaryBounce = revealed
                ? 0f
                : 0.3f * Mathf.Sin(Mathf.PI * age / SpinSeconds);
            die.localPosition = Vector3.up * (0.58f + secondaryBounce);
            dieMaterial.color = new Color(1f, 1f, 1f, opacity);
            if (outlineMaterial != null)
            {
                outlineMaterial.color = GamblerDieVisual.OutlineColor(opacity);
            }
        }

        if (label == null)
        {
            return;
        }

        // The label appears only once the spin ends.
        if (label.activeSelf != revealed)
        {
            label.SetActive(revealed);
        }

        if (!revealed)
        {
            return;
        }

        // Turned 180 degrees about Y relative to the die's rotation so the text reads toward the
        // camera.
        label.transform.rotation = lookRotation * Quaternion.Euler(0f, 180f, 0f);
        // Green for positive faces and red otherwise, both using the fade opacity.
        Color color = GamblerDice.IsPositive(face)
            ? new Color(0.30f, 1f, 0.43f, opacity)
            : new Color(1f, 0.26f, 0.28f, opacity);
        if (tmpLabel != null)
        {
            tmpLabel.color = color;
        }

        if (legacyLabel != null)
        {
            legacyLabel.color = color;
        }
    }

    private bool IsNearby(Vector3 cameraPosition)
    {
        // LateUpdate has already checked that item is non-null before this runs.
        Vector3 position = item!.transform.position;
        const float EffectDistanceSquared = VisibilityDistance * VisibilityDistance;
        if ((cameraPosition - position).sqrMagnitude <= EffectDistanceSquared)
        {
            return true;
        }

        // Also counts as near when the local player is close, even if the camera is farther away.
        PlayerAvatar localPlayer = PlayerAvatar.instance;
        return localPlayer != null &&
            (localPlayer.transform.position - position).sqrMagnitude <= EffectDistanceSquared;
    }

    /// <summary>
    /// Merges the bounds of enabled, active mesh, skinned and sprite renderers and returns the
    /// top-center point. With none, it falls back to 0.25 above the item's pivot.
    /// </summary>
    private Vector3 ItemTop()
    {
        Bounds bounds = default;
        bool hasBounds = false;
        foreach (Renderer renderer in itemRenderers)
        {
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                renderer is not (MeshRenderer or SkinnedMeshRenderer or SpriteRenderer))
            {
                continue;
            }

            if (hasBounds)
            {
                bounds.Encapsulate(renderer.bounds);
            }
            else
            {
                bounds = renderer.bounds;
                hasBounds = true;
            }
        }

        if (!hasBounds)
        {
            return item!.transform.position + Vector3.up * 0.25f;
        }

        return new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
    }

    /// <summary>
    /// Builds the die only when GamblerDieVisual.CreateMaterial returns a material; otherwise it
    /// warns once and shows only the label.
    /// </summary>
    private void CreateVisual()
    {
        visual = new GameObject("Valuable Die Visual");
        visual.transform.SetParent(transform, false);

        dieMaterial = GamblerDieVisual.CreateMaterial(true);
        if (dieMaterial != null)
        {
            die = new GameObject("D12").transform;
            die.SetParent(visual.transform, false);
            die.localScale = Vector3.one * 0.5f;
            Mesh mesh = GamblerDieVisual.Mesh;
            die.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            die.gameObject.AddComponent<MeshRenderer>().sharedMaterial = dieMaterial;

            outlineMaterial = GamblerDieVisual.CreateOutline(dieMaterial);
            GameObject outline = new("D12 Outline");
            outline.transform.SetParent(die, false);
            // A copy of the same mesh, 8% larger, parented to the die so it spins along and forms
            // the outline.
            outline.transform.localScale = Vector3.one * 1.08f;
            outline.AddComponent<MeshFilter>().sharedMesh = mesh;
            outline.AddComponent<MeshRenderer>().sharedMaterial = outlineMaterial;
        }
        else if (!warnedAboutDie)
        {
            warnedAboutDie = true;
            SynoRioPlugin.Logger.LogWarning(
                "Gambler valuable die shader is unavailable. Showing a world-space result instead.");
        }

        // Formatted with invariant culture, e.g. a multiplier of 1.5 becomes "×1.50" whatever the
        // locale.
        string multiplier = "×" + GamblerDice.ValueMultiplier(face).ToString("0.00", CultureInfo.InvariantCulture);
        CreateLabel($"{face}  {multiplier}");
    }

    private void CreateLabel(string message)
    {
        label = new GameObject("Valuable Roll Result");
        label.transform.SetParent(visual!.transform, false);
        // The label sits lower when a die is present and higher when it stands alone.
        label.transform.localPosition = Vector3.up * (die != null ? 0.19f : 0.48f);

        try
        {
            TMP_FontAsset? font = TMP_Settings.defaultFontAsset;
            // TextMeshPro is used only if the default font has the '×' glyph; otherwise control
            // falls through to the legacy TextMesh path.
            if (font != null && font.HasCharacter('×', false, false))
            {
                tmpLabel = label.AddComponent<TextMeshPro>();
                tmpLabel.font = font;
                tmpLabel.fontSize = 2.2f;
                tmpLabel.fontStyle = FontStyles.Bold;
                tmpLabel.alignment = TextAlignmentOptions.Center;
                tmpLabel.enableWordWrapping = false;
                tmpLabel.rectTransform.sizeDelta = new Vector2(2f, 0.45f);
                tmpLabel.text = message;
                // Hidden until LateUpdate reveals it; the return skips the fallback.
                label.SetActive(false);
                return;
            }
        }
        catch (Exception exception)
        {
            // If setup threw after the component was added, it is disabled so it doesn't render
            // alongside the fallback text.
            if (tmpLabel != null)
            {
                tmpLabel.enabled = false;
            }
            WarnAboutLabel(exception.Message);
        }

        // After an exception this call is ignored, because only the first warning is logged.
        WarnAboutLabel("The default TextMeshPro font is unavailable.");
        GameObject textObject = new("Valuable Roll Text");
        textObject.transform.SetParent(label.transform, false);
        // If the built-in font is missing, the label object stays empty.
        Font? builtInFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        if (builtInFont != null)
        {
            legacyLabel = textObject.AddComponent<TextMesh>();
            legacyLabel.font = builtInFont;
            // TextMesh renders through a MeshRenderer, which needs the font's material to draw
            // glyphs.
            legacyLabel.GetComponent<MeshRenderer>().sharedMaterial = builtInFont.material;
            legacyLabel.fontSize = 72;
            legacyLabel.characterSize = 0.033f;
            legacyLabel.fontStyle = FontStyle.Bold;
            legacyLabel.anchor = TextAnchor.MiddleCenter;
            legacyLabel.text = message;
        }

        label.SetActive(false);
    }

    private static void WarnAboutLabel(string reason)
    {
        if (warnedAboutLabel)
        {
            return;
        }

        warnedAboutLabel = true;
        SynoRioPlugin.Logger.LogWarning(
            "Using a fallback font for Gambler's world-space roll. " + reason);
    }

    /// <summary>
    /// Destroys the die and outline materials this effect holds; the shared mesh from
    /// GamblerDieVisual is left alone.
    /// </summary>
    private void OnDestroy()
    {
        if (dieMaterial != null)
        {
            Destroy(dieMaterial);
        }

        if (outlineMaterial != null)
        {
            Destroy(outlineMaterial);
        }
    }
}
