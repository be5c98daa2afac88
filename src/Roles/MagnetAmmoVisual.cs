/*
 * Draws up to three steel-ball spheres above an avatar for each relay, one for each slot index 0
 * to 2, from a snapshot of slot entries. Balls are created lazily when a slot holds one and
 * recreated when its kind changes. A Seen flag acts as mark-and-sweep, so a ball missing from the
 * latest snapshot is destroyed. Place sets each ball's position from the avatar's top slot base,
 * the arc yaw, a sway and a grow-in scale. Clear removes a relay's whole set, and Render calls it
 * when nothing should be shown.
 */
namespace SynoRio.Roles;

using System.Collections.Generic;
using UnityEngine;

internal static class MagnetAmmoVisual
{
    /// <summary>
    /// Radii are halved by ModelScale: a small ball is 0.0525 and a large ball is 0.0925. The unit
    /// sphere primitive is scaled by twice the radius.
    /// </summary>
    private const float SpawnSeconds = 0.18f, ModelScale = 0.5f, SmallRadius = 0.105f * ModelScale, LargeRadius = 0.185f * ModelScale;
    private static readonly Color SteelColor = new(0.62f, 0.65f, 0.69f, 1f);
    /// <summary>
    /// One entry per relay lives here until Clear removes it.
    /// </summary>
    private static readonly Dictionary<RoleGameplayRelay, BallSet> Visuals = [];

    internal static void Render(RoleGameplayRelay relay, PlayerAvatar avatar, IReadOnlyList<MagnetSlotEntry> snapshot, float arcYaw, bool visible)
    {
        if (!visible || avatar == null) { Clear(relay); return; }
        BallSet set = null;
        foreach (MagnetSlotEntry entry in snapshot)
        {
            if (!entry.IsBall) continue;
            // The slot enum value is used directly as the array index, and anything outside 0 to 2
            // is ignored.
            int index = (int)entry.Slot;
            if (index < 0 || index >= 3) continue;
            // The set is fetched only for the first valid ball, so a snapshot without balls never
            // adds an entry.
            set ??= Get(relay);
            BallObject ball = set.Slots[index];
            // A change of kind replaces the object, which resets its radius and its spawn timer.
            // Two entries for the same slot are both placed, and the later one's pose remains.
            if (ball == null || ball.Kind != entry.Ball) { ball?.Destroy(); ball = BallObject.Create(entry.Ball); set.Slots[index] = ball; }
            ball.Place(avatar, entry, arcYaw); ball.Seen = true;
        }
        // A snapshot with no valid ball entries removes the relay's whole set.
        if (set == null) { Clear(relay); return; }
        // Sweep pass: balls not marked in this call are destroyed, and marked ones are reset for
        // the next call.
        for (int i = 0; i < 3; i++) { BallObject ball = set.Slots[i]; if (ball == null) continue; if (!ball.Seen) { ball.Destroy(); set.Slots[i] = null; } else ball.Seen = false; }
    }

    internal static void Clear(RoleGameplayRelay relay)
    {
        if (!Visuals.TryGetValue(relay, out BallSet set)) return;
        set.Destroy();
        Visuals.Remove(relay);
    }

    private static BallSet Get(RoleGameplayRelay relay)
    {
        if (!Visuals.TryGetValue(relay, out BallSet set))
        {
            set = new BallSet();
            Visuals[relay] = set;
        }
        return set;
    }

    /// <summary>
    /// Only Large gets the large radius; every other kind uses the small one.
    /// </summary>
    private static float Radius(MagnetBallKind kind) => kind == MagnetBallKind.Large ? LargeRadius : SmallRadius;

    private sealed class BallSet
    {
        internal readonly BallObject[] Slots = new BallObject[3];
        internal void Destroy() { for (int i = 0; i < Slots.Length; i++) { Slots[i]?.Destroy(); Slots[i] = null; } }
    }

    private sealed class BallObject
    {
        private readonly GameObject root;
        private readonly Material material;
        /// <summary>
        /// The creation time drives the sway, spin and grow-in age in Place.
        /// </summary>
        private readonly float spawnedAt;
        internal MagnetBallKind Kind { get; }
        internal bool Seen { get; set; }
        private BallObject(MagnetBallKind kind)
        {
            Kind = kind;
            spawnedAt = Time.time;
            root = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            root.name = "SyvoLor Magnet Steel Ball";
            Collider collider = root.GetComponent<Collider>();
            // The collider is removed immediately so the purely visual ball never takes part in
            // physics.
            if (collider != null) { collider.enabled = false; Object.DestroyImmediate(collider); }
            Material ballMaterial = null;
            Renderer renderer = root.GetComponent<Renderer>();
            if (renderer != null)
            {
                // Reading renderer.material creates a per-object material instance, so it is kept
                // and destroyed together with the ball.
                ballMaterial = renderer.material;
                ballMaterial.color = SteelColor;
                if (ballMaterial.HasProperty("_Metallic")) ballMaterial.SetFloat("_Metallic", 0.95f);
                if (ballMaterial.HasProperty("_Glossiness")) ballMaterial.SetFloat("_Glossiness", 0.82f);
            }
            material = ballMaterial;
            root.transform.localScale = Vector3.one * Radius(kind) * 2f;
        }
        internal static BallObject Create(MagnetBallKind kind) => new(kind);
        internal void Place(PlayerAvatar avatar, MagnetSlotEntry entry, float arcYaw)
        {
            Vector3 right = MagnetTargeting.ArcRight(arcYaw);
            Vector3 depth = Vector3.Cross(right, Vector3.up);
            // Left sits at -0.7 along the arc's right axis, Right at 0.7, and any other slot at 0.
            float x = entry.Slot == MagnetSlotKind.Left ? -0.7f : (entry.Slot == MagnetSlotKind.Right ? 0.7f : 0f);
            Vector3 basePosition = MagnetTargeting.TopSlotBase(avatar, 0f) + right * x;
            float age = Time.time - spawnedAt;
            float phase = MagnetMath.SlotPhase(entry.Order, (int)entry.Slot);
            float hover = MagnetMath.SlotSwayAmplitude(entry.Size);
            // The sway is multiplied by this value, which MagnetMath computes from the ball's age
            // and 0.9.
            float progress = MagnetMath.Progress(age, 0.9f);
            Vector3 sway = right * MagnetMath.SlotSwayLateral(age, phase, hover) +
                Vector3.up * MagnetMath.SlotSwayHeight(age, phase, MagnetMath.SlotSwayLift(entry.Size)) +
                depth * MagnetMath.SlotSwayDepth(age, phase, hover * 0.55f);
            // Mathf.Lerp clamps its t, so the scale stays between 1.35 and 1 as the ball settles.
            float spawnScale = Mathf.Lerp(1.35f, 1f, MagnetMath.Progress(age, SpawnSeconds));
            float spin = MagnetMath.SpinDegreesPerSecond(entry.Order) * MagnetMath.SpinDirection(entry.Order) * age;
            // The spin turns about world up on top of a fixed tilt of 18° on X and 32° on Z.
            root.transform.SetPositionAndRotation(basePosition + sway * progress, Quaternion.AngleAxis(spin, Vector3.up) * Quaternion.Euler(18f, 0f, 32f));
            // This scale replaces the one set in the constructor on every Place.
            root.transform.localScale = Vector3.one * Radius(Kind) * 2f * spawnScale;
        }
        internal void Destroy()
        {
            if (root != null) Object.Destroy(root);
            if (material != null) Object.Destroy(material);
        }
    }
}
