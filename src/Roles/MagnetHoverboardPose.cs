/*
 * Stands a rider's avatar on the deck by overriding three bone pivots each frame and can put them
 * back later. Apply finds or creates one Stance per avatar visual, and the Stance captures each
 * pivot's local pose as its rest pose when it is built. Each frame the Stance eases the avatar
 * onto the deck, offsets the hips, then plants both legs toward fixed deck points while leaning
 * them toward the already-posed hip. Restore writes the captured rest poses back and forgets the
 * Stance.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SynoRio.Roles;

// Poses a rider's avatar standing on the hoverboard deck through local limb
// overrides, and restores those bones afterwards.
internal static class MagnetHoverboardPose
{
    /// <summary>
    /// Weak keys let a destroyed visual and its Stance be collected without an explicit Restore.
    /// </summary>
    private static readonly ConditionalWeakTable<PlayerAvatarVisuals, Stance> Stances = new();

    internal static void Apply(PlayerAvatarVisuals visual, Transform deck, float turn, float speed)
    {
        // Menu avatars are left untouched.
        if (visual.isMenuAvatar) return;
        // The first call builds the Stance, so the bones' local pose at that moment becomes the
        // rest pose later restored.
        Stances.GetValue(visual, CreateStance).Apply(deck, turn, speed);
    }

    internal static void Restore(PlayerAvatarVisuals visual)
    {
        if (visual != null && Stances.TryGetValue(visual, out Stance stance))
        {
            stance.Restore();
            // Dropping the entry means a later Apply starts a new Stance with blend at zero and a
            // freshly captured rest pose.
            Stances.Remove(visual);
        }
    }

    private static Stance CreateStance(PlayerAvatarVisuals visual)
    {
        return new Stance(visual);
    }

    private sealed class Stance
    {
        private readonly PlayerAvatarVisuals visual;
        private readonly Pivot left;
        private readonly Pivot right;
        private readonly Pivot hips;
        private float blend;

        internal Stance(PlayerAvatarVisuals visual)
        {
            this.visual = visual;
            Transform[] joints = visual.GetComponentsInChildren<Transform>(true);
            // The pivot is the parent of the named joint; if no joint matches, the Pivot holds a
            // null bone and all its methods do nothing.
            left = new Pivot(System.Array.Find(joints,
                joint => joint.name == "ANIM LEG L BOT")?.parent);
            right = new Pivot(System.Array.Find(joints,
                joint => joint.name == "ANIM LEG R BOT")?.parent);
            hips = new Pivot(System.Array.Find(joints,
                joint => joint.name == "ANIM BODY BOT")?.parent);
        }

        internal void Apply(Transform deck, float turn, float speed)
        {
            // Blend rises 6 per second and SmoothStep eases it, so after 0.1 s blend is 0.6 and
            // amount is about 0.65.
            blend = Mathf.MoveTowards(blend, 1f, Time.deltaTime * 6f);
            float amount = Mathf.SmoothStep(0f, 1f, blend);
            Quaternion deckRotation = deck.rotation * Quaternion.Euler(0f, 68f, 0f);
            Vector3 deckPosition = deck.TransformPoint(Vector3.up * 0.105f);
            visual.transform.SetPositionAndRotation(
                Vector3.Lerp(visual.transform.position, deckPosition, amount),
                Quaternion.Slerp(visual.transform.rotation, deckRotation, amount));

            // Ride is 0 at rest and 1 at TopSpeed or faster; at speed 5.25 it is 0.5, giving a
            // crouch of 0.0725 plus turn lean and a 0.008 bob.
            float ride = Mathf.Clamp01(speed /
                MagnetHoverboardMotion.TopSpeed);
            float descent = 0.045f + 0.055f * ride +
                0.036f * Mathf.Abs(turn) +
                Mathf.Sin(Time.time * 6.5f) * 0.008f;
            Vector3 hipOffset = new(
                0.03f * turn, -descent, 0.061f + 0.047f * ride);
            hips.Offset(hipOffset,
                Quaternion.Euler(8f + 5f * ride, 8f * turn, -8f * turn), amount);

            Vector3 leftFoot = deck.TransformPoint(new Vector3(-0.065f, 0.105f, 0.28f));
            Vector3 rightFoot = deck.TransformPoint(new Vector3(0.065f, 0.105f, -0.35f));
            // The hips are offset first because Plant reads the hip's posed world position.
            left.Plant(leftFoot, deck, deckRotation, hips.Bone, -12f, amount);
            right.Plant(rightFoot, deck, deckRotation, hips.Bone, 15f, amount);
        }

        internal void Restore()
        {
            left.Restore();
            right.Restore();
            hips.Restore();
        }
    }

    private readonly struct Pivot
    {
        internal readonly Transform Bone;
        private readonly Vector3 restPoint;
        private readonly Quaternion restRotation;

        internal Pivot(Transform bone)
        {
            Bone = bone;
            restPoint = bone != null ? bone.localPosition : Vector3.zero;
            restRotation = bone != null ? bone.localRotation : Quaternion.identity;
        }

        internal void Offset(Vector3 shift, Quaternion rotation, float weight)
        {
            if (Bone == null) return;
            // Offsets are measured from the rest pose, not stacked across frames, so weight 0
            // gives the rest pose exactly.
            Bone.localPosition = restPoint + shift * weight;
            Bone.localRotation = restRotation * Quaternion.Slerp(
                Quaternion.identity, rotation, weight);
        }

        internal void Plant(
            Vector3 foot, Transform deck, Quaternion stance, Transform hip,
            float toes, float weight)
        {
            if (Bone == null || Bone.parent == null) return;
            Quaternion pose = stance * Quaternion.Euler(0f, toes, 0f);
            if (hip != null)
            {
                // Tilt the leg part way from the deck's up axis toward the line
                // from the planted foot to the already-posed hip.
                Vector3 down = hip.position - foot;
                Quaternion drape = Quaternion.FromToRotation(deck.up, down.normalized);
                // The leg only turns 58 percent of the way toward the hip line.
                pose = Quaternion.Slerp(Quaternion.identity, drape, 0.58f) * pose;
            }
            Bone.localRotation = Quaternion.Slerp(
                restRotation, Quaternion.Inverse(Bone.parent.rotation) * pose, weight);
            // The foot is moved into the parent's local space so full weight puts the pivot on the
            // deck point.
            Bone.localPosition = Vector3.Lerp(restPoint, Bone.parent.InverseTransformPoint(foot), weight);
        }

        internal void Restore()
        {
            if (Bone == null) return;
            Bone.localPosition = restPoint;
            Bone.localRotation = restRotation;
        }
    }
}
