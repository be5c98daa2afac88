/*
 * Decides which grabbable item a player's pull can target, and which items count as usable,
 * storable or compressible for the magnet role. Select first takes the item hit by a straight aim
 * ray, then scans an overlap sphere for the visible candidate nearest the aim direction, using
 * CanStartPull, the caller's filter and Visible. The eligibility checks build on each other:
 * TryProbeStored gathers component facts through Probe and hands them to MagnetLootRules, IsUsable
 * adds physics state, CanMaintainPull adds grab state, and CanStartPull adds cart and
 * extraction-zone tests. The last methods place hover slots above the player from its yaw and the
 * item's hull.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SynoRio.Roles;

/// <summary>Magnetist targeting, item size, and storage queries.</summary>
internal static class MagnetTargeting
{
    /// <summary>
    /// Minimum cosine between the aim direction and the direction to an item, about a 19 degree
    /// half-angle; Select and InPullCone both use it.
    /// </summary>
    private const float PullConeCos = 0.945f;
    private const int CandidateLimit = 128;
    /// <summary>
    /// A shared static buffer, so the sphere query allocates nothing per call; colliders beyond the
    /// 128 slots are not seen.
    /// </summary>
    private static readonly Collider[] CandidateColliders = new Collider[CandidateLimit];
    /// <summary>
    /// Reflected private fields resolve to null when absent, and the readers below then fall back
    /// to -1 or false.
    /// </summary>
    private static readonly FieldInfo GrabRevisionField = AccessTools.Field(typeof(PhysGrabber), "grabRevision");
    private static readonly FieldInfo HealthPackUsedField = AccessTools.Field(typeof(ItemHealthPack), "used");
    /// <summary>
    /// Types resolved by name; when one is missing, the mine-cart or breakable-floor test simply
    /// reports false.
    /// </summary>
    private static readonly Type MineCartType = AccessTools.TypeByName("MineCart");
    private static readonly Type BreakableFloorType = AccessTools.TypeByName("BreakableFloor");
    private static readonly FieldInfo BreakableFloorItemsField = BreakableFloorType == null ? null : AccessTools.Field(BreakableFloorType, "physGrabObjects");

    internal const float SlotSideOffset = .7f;
    internal static float Range => RoleTuning.MagnetPullRange.Value;
    /// <summary>
    /// Returns -1 when the field was not found or does not hold an int.
    /// </summary>
    internal static int GrabRevision(PhysGrabber grabber) => GrabRevisionField?.GetValue(grabber) is int value ? value : -1;

    /// <summary>Picks the aimed item, falling back to the best visible item in the aim cone.</summary>
    internal static PhysGrabObject Select(PhysGrabber grabber, Func<PhysGrabObject, bool> accept)
    {
        PlayerAvatar player = grabber.playerAvatar;
        PlayerLocalCamera camera = player?.localCamera;
        if (camera == null)
        {
            return null;
        }

        Transform origin = camera.GetOverrideTransform();
        float limit = Range;
        // A direct hit wins outright, even when the cone scan would have found an item closer to
        // the aim line.
        if (Physics.Raycast(origin.position, origin.forward, out RaycastHit hit, limit, grabber.mask, QueryTriggerInteraction.Ignore))
        {
            PhysGrabObject target = hit.collider.GetComponentInParent<PhysGrabObject>();
            if (target != null && CanStartPull(target) && accept(target))
            {
                return target;
            }
        }

        // Unlike the aim ray, triggers are included here; Visible later measures only enabled
        // non-trigger colliders.
        int count = Physics.OverlapSphereNonAlloc(
            origin.position,
            limit,
            CandidateColliders,
            grabber.mask,
            QueryTriggerInteraction.Collide);
        // Guard so the loop can never index past the shared buffer.
        if (count > CandidateColliders.Length)
        {
            count = CandidateColliders.Length;
        }

        PhysGrabObject best = null;
        // Starting at the cone threshold means only items inside the pull cone can become best.
        float bestCosine = PullConeCos;
        float bestDistance = float.PositiveInfinity;
        // An item with several colliders shows up several times, so each item is evaluated once.
        List<PhysGrabObject> checked_ = new(16);
        for (int i = 0; i < count; i++)
        {
            Collider collider = CandidateColliders[i];
            if (collider == null)
            {
                continue;
            }

            PhysGrabObject target = collider.GetComponentInParent<PhysGrabObject>();
            if (target == null || checked_.Contains(target))
            {
                continue;
            }

            checked_.Add(target);
            if (!CanStartPull(target) || !accept(target) || !Visible(target, grabber, origin.position, out float distance, out Vector3 point))
            {
                continue;
            }

            Vector3 delta = point - origin.position;
            float length = delta.magnitude;
            // A point at the eye has no direction, and dividing by a near-zero length would give a
            // meaningless cosine.
            if (length <= .01f)
            {
                continue;
            }

            float cone = Vector3.Dot(delta / length, origin.forward);
            // Cosines within 0.0001 of the best count as ties, which the nearer item wins.
            // Example: best 0.98 at 3 m, candidate 0.98005 at 2 m is accepted; candidate 0.99 is
            // accepted at any distance.
            if (cone < bestCosine - .0001f || cone <= bestCosine + .0001f && distance >= bestDistance)
            {
                continue;
            }

            best = target;
            bestCosine = cone;
            bestDistance = distance;
        }

        return best;
    }
    /// <summary>Determines an item's size from its component data.</summary>
    internal static MagnetItemSize Size(PhysGrabObject item)
    {
        MagnetItemFacts facts = Probe(item);
        return MagnetLootRules.Size(in facts);
    }

    internal static bool IsCosmetic(PhysGrabObject item) => item.GetComponent<CosmeticWorldObject>() != null;
    /// <summary>
    /// A hoverboard needs a non-cosmetic, pullable, Large item that is not in a cart.
    /// </summary>
    internal static bool CanForgeHoverboard(PhysGrabObject item) =>
        item != null && !IsCosmetic(item) && CanMaintainPull(item) && Size(item) == MagnetItemSize.Large && !item.impactDetector.inCart;

    /// <summary>
    /// Health pack, attributes and equippable are looked up on the item first and then on its
    /// parents, while ValuableObject and NotValuableObject are read only from the item itself.
    /// Missing components leave the volume fields at their defaults.
    /// </summary>
    private static MagnetItemFacts Probe(PhysGrabObject item)
    {
        ItemHealthPack pack = item.GetComponent<ItemHealthPack>();
        if (pack == null)
        {
            pack = item.GetComponentInParent<ItemHealthPack>();
        }
        ItemAttributes attributes = item.GetComponent<ItemAttributes>();
        if (attributes == null)
        {
            attributes = item.GetComponentInParent<ItemAttributes>();
        }
        ItemEquippable equippable = item.GetComponent<ItemEquippable>();
        if (equippable == null)
        {
            equippable = item.GetComponentInParent<ItemEquippable>();
        }
        Item itemData = attributes != null ? attributes.item : null;
        ValuableObject valuable = item.GetComponent<ValuableObject>();
        NotValuableObject junk = item.GetComponent<NotValuableObject>();
        return new MagnetItemFacts
        {
            HasDeathHead = HasDeathHeadComponent(item),
            LiveDeathHead = LiveDeathHead(item) != null,
            Cosmetic = IsCosmetic(item),
            BrokenHinge = BrokenHinge(item),
            HealthPackPresent = pack != null,
            HealthPackUsed = pack != null && HealthPackWasUsed(pack),
            HasItemAttributes = attributes != null,
            AttributesHealthPack = itemData != null && itemData.itemVolume == SemiFunc.itemVolume.healthPack,
            JunkHasHealth = junk != null && junk.hasHealth,
            HasItemEquippable = equippable != null,
            Valuable = item.isValuable || valuable != null,
            NonValuable = item.isNonValuable || junk != null,
            Volume = valuable != null ? valuable.volumeType : default,
            HasItem = itemData != null,
            ItemVolume = itemData != null ? itemData.itemVolume : default
        };
    }

    /// <summary>
    /// Reports false when the private field is missing or not a bool.
    /// </summary>
    private static bool HealthPackWasUsed(ItemHealthPack pack) =>
        HealthPackUsedField?.GetValue(pack) is bool used && used;

    internal static bool AttachedHinge(PhysGrabObject item) =>
        item.hinge != null && !item.hinge.dead && !item.hinge.broken;
    /// <summary>
    /// Without a hinge object, the impact detector's broken-hinge flag decides instead.
    /// </summary>
    internal static bool BrokenHinge(PhysGrabObject item)
    {
        return item.hinge != null
            ? item.hinge.broken || item.hinge.dead
            : item.impactDetector != null && item.impactDetector.isBrokenHinge;
    }
    internal static PlayerDeathHead DeathHeadComponent(PhysGrabObject item)
    {
        if (item == null)
        {
            return null;
        }

        // The head must own this exact PhysGrabObject; a separate grabbable under a head returns
        // null, whereas HasDeathHeadComponent accepts any head among the parents.
        PlayerDeathHead head = item.GetComponentInParent<PlayerDeathHead>();
        return head != null && head.physGrabObject == item ? head : null;
    }

    internal static bool HasDeathHeadComponent(PhysGrabObject item) =>
        item != null && item.GetComponentInParent<PlayerDeathHead>() != null;

    internal static PlayerDeathHead LiveDeathHead(PhysGrabObject item)
    {
        PlayerDeathHead head = DeathHeadComponent(item);
        // A live head is active, triggered and belongs to a dead avatar whose recorded head is
        // either this one or unset.
        if (head == null || !head.isActiveAndEnabled || !head.triggered)
        {
            return null;
        }

        PlayerAvatar avatar = head.playerAvatar;
        if (avatar == null || !avatar.deadSet)
        {
            return null;
        }

        return avatar.playerDeathHead == null || avatar.playerDeathHead == head ? head : null;
    }
    internal static bool IsMagnetExcluded(PhysGrabObject item)
    {
        if (item == null)
        {
            return true;
        }

        bool isMineCart = MineCartType != null && item.GetComponent(MineCartType) != null;
        return MagnetLootRules.IsMagnetExcluded(isMineCart, OwnedByBreakableFloor(item));
    }

    /// <summary>
    /// Walks from the item up through every ancestor. A floor whose item list holds this item
    /// claims it; a floor whose list lacks it does not end the search. When the list cannot be
    /// read, any floor ancestor counts as owning the item.
    /// </summary>
    private static bool OwnedByBreakableFloor(PhysGrabObject item)
    {
        if (BreakableFloorType == null)
        {
            return false;
        }

        for (Transform parent = item.transform; parent != null; parent = parent.parent)
        {
            Component floor = parent.GetComponent(BreakableFloorType);
            if (floor == null)
            {
                continue;
            }

            if (BreakableFloorItemsField?.GetValue(floor) is IList items)
            {
                foreach (object owned in items)
                {
                    if (ReferenceEquals(owned, item))
                    {
                        return true;
                    }
                }
            }
            else
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsStoredUsableBase(PhysGrabObject item)
    {
        // Shared gate for every stored, usable or pullable query: excluded, inactive, dead, enemy,
        // player, cart, bodiless or already stowed items fail.
        if (item == null ||
            IsMagnetExcluded(item) ||
            !item.isActiveAndEnabled ||
            item.dead ||
            item.isEnemy ||
            item.isPlayer ||
            item.isCart ||
            item.rb == null ||
            item.GetComponent<StowedCargo>()?.Stored == true)
        {
            return false;
        }

        // Death heads qualify only while live; any other item needs an impact detector that is not
        // destroy-disabled.
        return DeathHeadComponent(item) != null
            ? LiveDeathHead(item) != null
            : item.impactDetector != null && !item.impactDetector.destroyDisable;
    }

    internal static bool TryProbeStored(PhysGrabObject item, out MagnetItemFacts facts)
    {
        facts = default;
        if (!IsStoredUsableBase(item))
        {
            return false;
        }

        // Facts are filled whenever the base gate passes, so callers get them even when the item
        // is rejected as shop gear.
        facts = Probe(item);
        return !MagnetLootRules.IsShopGear(in facts);
    }

    internal static bool IsStoredUsable(PhysGrabObject item) => TryProbeStored(item, out _);
    internal static bool IsUsable(PhysGrabObject item)
    {
        // The spawned, non-kinematic and gravity requirements apply only on the master client or
        // in singleplayer; elsewhere they are skipped.
        return TryProbeStored(item, out MagnetItemFacts facts) &&
               (item.isValuable || item.isNonValuable || facts.LiveDeathHead || facts.Cosmetic) &&
               !item.frozen &&
               !AttachedHinge(item) &&
               (!SemiFunc.IsMasterClientOrSingleplayer() ||
                item.spawned && !item.rb.isKinematic && item.rb.useGravity);
    }

    internal static bool TryClassifyCompressible(PhysGrabObject item, out bool autoJunk)
    {
        // Every false return leaves autoJunk false.
        autoJunk = false;
        // The order matters: death heads are rejected first, so by the time impactDetector.inCart
        // is read, TryProbeStored has required a non-null impact detector.
        if (HasDeathHeadComponent(item) ||
            !TryProbeStored(item, out MagnetItemFacts facts) ||
            item.frozen ||
            item.grabDisableTimer > 0f ||
            AttachedHinge(item) ||
            item.impactDetector.inCart ||
            item.playerGrabbing.Count > 0 ||
            item.grabbedLocal)
        {
            return false;
        }

        if (!MagnetLootRules.CanCompress(in facts))
        {
            return false;
        }

        autoJunk = MagnetLootRules.IsAutoJunk(in facts);
        return true;
    }
    /// <summary>
    /// The condition for keeping a pull going: usable, held by nobody, with no grab cooldown left.
    /// </summary>
    internal static bool CanMaintainPull(PhysGrabObject item) =>
        IsUsable(item) && item.playerGrabbing.Count == 0 && !item.grabbedLocal && item.grabDisableTimer <= 0f;

    internal static bool CanStartPull(PhysGrabObject item)
    {
        // Starting a pull is stricter than keeping one: items in a cart, on the haul list,
        // touching extraction or cart triggers, or sitting on a cart are refused.
        if (!CanMaintainPull(item) || item.impactDetector.inCart)
        {
            return false;
        }

        RoundDirector round = RoundDirector.instance;
        if (round != null && round.dollarHaulList.Contains(item.gameObject))
        {
            return false;
        }

        // Each enabled solid collider's world bounds box is checked against triggers on all
        // layers; any trigger under an extraction room volume or tagged Cart blocks the pull.
        foreach (Transform child in item.colliders)
        {
            if (child == null || !child.TryGetComponent<Collider>(out Collider collider) ||
                !collider.enabled || collider.isTrigger)
            {
                continue;
            }

            Bounds bounds = collider.bounds;
            foreach (Collider overlap in Physics.OverlapBox(
                bounds.center,
                bounds.extents,
                Quaternion.identity,
                Physics.AllLayers,
                QueryTriggerInteraction.Collide))
            {
                if (!overlap.isTrigger)
                {
                    continue;
                }

                bool extraction = overlap.GetComponentInParent<RoomVolume>()?.Extraction == true;
                if (extraction || overlap.CompareTag("Cart"))
                {
                    return false;
                }
            }

            // These catch what the trigger overlap misses: a cart surface just below the item, and
            // extraction zones whose volume is inactive.
            if (RestingOnCart(bounds, item.rb) || AtInactiveExtractionPoint(bounds, round))
            {
                return false;
            }
        }

        return true;
    }

    private static bool RestingOnCart(Bounds bounds, Rigidbody itemBody)
    {
        // The ray starts 0.12 above the bounds' bottom and travels 0.24, so it reaches 0.12 below
        // the item.
        Vector3 origin = bounds.center;
        origin.y = bounds.min.y + .12f;
        const float clearance = .12f;

        // Only the nearest hit that is not the item itself decides.
        float nearest = float.PositiveInfinity;
        bool upward = false;
        // RaycastAll returns hits in no guaranteed order, so the nearest one is tracked by hand.
        foreach (RaycastHit hit in Physics.RaycastAll(
            origin,
            Vector3.down,
            clearance * 2f,
            Physics.AllLayers,
            QueryTriggerInteraction.Ignore))
        {
            Rigidbody hitBody = hit.collider.attachedRigidbody;
            if (ReferenceEquals(hitBody, itemBody) || hit.distance >= nearest)
            {
                continue;
            }

            nearest = hit.distance;
            // True only when the nearest foreign surface belongs to a rigidbody carrying
            // PhysGrabCart and its normal has an upward component above 0.2.
            upward = hitBody != null && hit.normal.y > .2f &&
                     hitBody.GetComponent<PhysGrabCart>() != null;
        }

        return upward;
    }

    private static bool AtInactiveExtractionPoint(Bounds bounds, RoundDirector round)
    {
        if (round == null)
        {
            return false;
        }

        // Only extraction points whose room volume is inactive are tested here; active volumes are
        // found by the trigger overlap in CanStartPull.
        foreach (GameObject root in round.extractionPointList)
        {
            if (root == null || !root.TryGetComponent(out ExtractionPoint point) ||
                point.roomVolume == null || point.roomVolume.activeInHierarchy)
            {
                continue;
            }

            // Inactive child colliders are included because the whole volume is disabled.
            foreach (BoxCollider zone in point.roomVolume.GetComponentsInChildren<BoxCollider>(true))
            {
                if (OverlapsInactiveBox(bounds, zone))
                {
                    return true;
                }
            }
        }

        return false;
    }

    // A disabled collider cannot be part of a physics query, so the box is tested in its local space
    // against its half size plus the item's projected local extents on all axes.
    private static bool OverlapsInactiveBox(Bounds bounds, BoxCollider zone)
    {
        Transform t = zone.transform;
        // Offset of the item's centre from the zone's centre, in the zone's local space, where the
        // box is axis-aligned.
        Vector3 local = t.InverseTransformPoint(bounds.center) - zone.center;
        // Each world extent is carried into local space and its absolute values summed, giving the
        // item's half size along the box axes. Example: an unscaled box turned 45 degrees with
        // item extents 1, 0, 1 gives about 1.41 on its x and z axes.
        Vector3 halfItem =
            Abs(t.InverseTransformVector(Vector3.right * bounds.extents.x)) +
            Abs(t.InverseTransformVector(Vector3.up * bounds.extents.y)) +
            Abs(t.InverseTransformVector(Vector3.forward * bounds.extents.z));
        // The test uses only the box's own axes, so near a rotated corner it can report an overlap
        // that the shapes do not actually have.
        Vector3 halfZone = zone.size * .5f + halfItem;
        return Mathf.Abs(local.x) <= halfZone.x &&
               Mathf.Abs(local.y) <= halfZone.y &&
               Mathf.Abs(local.z) <= halfZone.z;
    }

    private static Vector3 Abs(Vector3 value) =>
        new(Mathf.Abs(value.x), Mathf.Abs(value.y), Mathf.Abs(value.z));

    /// <summary>
    /// True only while this grabber is the item's single active holder.
    /// </summary>
    internal static bool HeldBy(PhysGrabObject item, PhysGrabber grabber) =>
        IsUsable(item) &&
        grabber.grabbed &&
        ReferenceEquals(grabber.grabbedPhysGrabObject, item) &&
        grabber.grabState != PhysGrabber.GrabState.Inactive &&
        item.playerGrabbing.Count == 1 &&
        ReferenceEquals(item.playerGrabbing[0], grabber);

    internal static bool Visible(PhysGrabObject item, PhysGrabber grabber, Vector3 eye, out float distance) =>
        Visible(item, grabber, eye, out distance, out _);

    /// <summary>
    /// For each solid collider, the closest point to the eye is tried first, and the bounds centre
    /// if that point is blocked and distinct; the nearest visible point wins. With nothing visible,
    /// distance stays infinite and point stays at the eye, so the result is false.
    /// </summary>
    internal static bool Visible(
        PhysGrabObject item,
        PhysGrabber grabber,
        Vector3 eye,
        out float distance,
        out Vector3 point)
    {
        distance = float.PositiveInfinity;
        point = eye;
        foreach (Transform child in item.colliders)
        {
            if (child == null || !child.TryGetComponent<Collider>(out Collider collider) ||
                !collider.enabled || collider.isTrigger)
            {
                continue;
            }

            Vector3 candidate = collider.ClosestPoint(eye);
            Vector3 center = collider.bounds.center;
            if (TryVisiblePoint(item, grabber, eye, candidate, out float nearest))
            {
                if (nearest < distance)
                {
                    distance = nearest;
                    point = candidate;
                }
            }
            else if ((center - candidate).sqrMagnitude > .0001f &&
                     TryVisiblePoint(item, grabber, eye, center, out float centerDistance) &&
                     centerDistance < distance)
            {
                distance = centerDistance;
                point = center;
            }
        }

        return distance <= Range;
    }

    // A specific point must be visible, not merely a direction with an unrelated occluder beyond.
    private static bool TryVisiblePoint(
        PhysGrabObject item, PhysGrabber grabber, Vector3 eye, Vector3 candidate, out float length)
    {
        // The ray runs 0.04 past the point so it can strike the item's own surface; a clear path,
        // or a first hit on the item's own rigidbody, counts as visible. The 0.03 range slack is
        // cut again by Visible, so with range 10 a point at 10.02 passes here but fails there.
        Vector3 delta = candidate - eye;
        length = delta.magnitude;
        if (length > Range + .03f)
        {
            return false;
        }

        return length <= .01f ||
               !Physics.Raycast(
                   eye,
                   delta / length,
                   out RaycastHit occlusion,
                   length + .04f,
                   grabber.mask,
                   QueryTriggerInteraction.Ignore) ||
               ReferenceEquals(occlusion.collider.attachedRigidbody, item.rb);
    }

    /// <summary>
    /// The same cone test as Select, without its tie tolerance; a point at the aim origin always
    /// counts as inside.
    /// </summary>
    internal static bool InPullCone(
        PhysGrabObject item, PhysGrabber grabber, Transform aim, out float distance)
    {
        if (!Visible(item, grabber, aim.position, out distance, out Vector3 point))
        {
            return false;
        }

        Vector3 delta = point - aim.position;
        float length = delta.magnitude;
        return length <= .01f || Vector3.Dot(delta / length, aim.forward) >= PullConeCos;
    }

    /// <summary>
    /// Yaw is in degrees from +z toward +x, so a forward of (1,0,0) gives 90. When forward is
    /// nearly vertical (length under 0.02), it is rebuilt from right crossed with up: (1,0,0)
    /// becomes (0,0,1).
    /// </summary>
    internal static bool TryPlayerYaw(PlayerAvatar player, out float yaw)
    {
        Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
        if (forward.sqrMagnitude < .0004f)
        {
            Vector3 right = Vector3.ProjectOnPlane(player.transform.right, Vector3.up);
            if (right.sqrMagnitude < .0004f)
            {
                yaw = 0f;
                return false;
            }

            forward = Vector3.Cross(right, Vector3.up);
        }

        yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        return true;
    }

    /// <summary>
    /// The horizontal right vector for a yaw: 0 gives (1,0,0) and 90 gives (0,0,-1), which matches
    /// TryPlayerYaw's convention.
    /// </summary>
    internal static Vector3 ArcRight(float yaw)
    {
        float radians = yaw * Mathf.Deg2Rad;
        return new Vector3(Mathf.Cos(radians), 0f, -Mathf.Sin(radians));
    }

    /// <summary>
    /// Falls back to the player's root transform when there is no vision target.
    /// </summary>
    internal static Transform SlotAnchor(PlayerAvatar player) =>
        player.PlayerVisionTarget == null ? player.transform : player.PlayerVisionTarget.VisionTransform;

    // The slot is placed above the game's vision anchor.
    internal static Vector3 TopSlotBase(PlayerAvatar player, float clearance)
    {
        Transform anchor = SlotAnchor(player);
        // The lift is never below 0.55, plus any crouch adjustment from MagnetMath.
        float lift = Mathf.Max(.55f, clearance) + MagnetMath.TopSlotCrouchLift(player.isCrouching);
        return anchor.position + Vector3.up * lift;
    }

    // The clearance grows with the item's hull height when the hull is known.
    internal static Vector3 TopSlotPoint(
        PlayerAvatar player, MagnetSlotKind slot, PhysGrabObject item, float arcYaw)
    {
        float clearance = .55f;
        if (MagnetPullPath.TryHull(item, out Bounds hull, out _))
        {
            // Taller items sit higher: a hull half-height of 0.6 gives a clearance of 0.8.
            clearance = Mathf.Max(clearance, hull.extents.y + .2f);
        }

        // Right and Left slots shift 0.7 along the arc's right vector in opposite directions; any
        // other slot kind stays centred.
        return TopSlotBase(player, clearance) +
               ArcRight(arcYaw) * (slot == MagnetSlotKind.Right ? SlotSideOffset :
                                   slot == MagnetSlotKind.Left ? -SlotSideOffset : 0f);
    }

    /// <summary>
    /// Rejects vectors with any NaN or infinite component.
    /// </summary>
    internal static bool IsFinite(Vector3 value) =>
        !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
        !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
        !float.IsNaN(value.z) && !float.IsInfinity(value.z);
}
