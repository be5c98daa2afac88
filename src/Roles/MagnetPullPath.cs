/*
 * Plans where a held physics object should be steered next, using box casts and overlap tests with
 * a slightly shrunk, world-aligned box built from the object's enabled non-trigger colliders.
 * TryWaypoint is the per-step entry point. It first lifts the object off its support, then holds
 * it in place if its current velocity would carry it into something. Otherwise it heads straight
 * for a goal in front of the camera, or follows a detour taken either from a trail of earlier free
 * goals or from offsets around the blocking collider. The delivery, basket, ground and slot entry
 * points reuse the same Fits and ClearSegment queries. Route, trail and takeoff state persists on
 * the instance between calls until Reset, and a query that fills a shared hit buffer is always
 * treated as blocked.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SynoRio.Roles
{
    /// <summary>
    /// Each instance carries route and takeoff progress across calls timed with Time.fixedTime, so
    /// one instance tracks one pull at a time.
    /// </summary>
    internal sealed class MagnetPullPath
    {
        /// <summary>
        /// Largest offset FindDetour accepts along a side direction; a side that needs more is
        /// skipped.
        /// </summary>
        private const float DetourLimit = 8f;
        /// <summary>
        /// Extra gap kept beyond the combined half-widths of the blocker and the hull when
        /// detouring.
        /// </summary>
        private const float DetourClearance = 0.65f;
        /// <summary>
        /// Used twice: as the lower clamp of the forward distance in front of the camera, and as
        /// the sideways offset of delivery candidates.
        /// </summary>
        private const float DeliverySide = 0.9f;
        private const float DeliveryLower = 0.45f;
        private const float BasketClearance = 0.12f;
        /// <summary>
        /// Also reused as the gap in TryGroundPoint and, compared against a squared distance, as a
        /// 0.2 minimum hop in TryTrailRoute.
        /// </summary>
        private const float BasketLandingGap = 0.04f;
        private const float BasketApproachLift = 0.35f;
        /// <summary>
        /// With BasketApproachLift the highest height tried is 4 × 0.35 = 1.4 above the first.
        /// </summary>
        private const int BasketApproachAttempts = 5;
        private const float TakeoffMinimumHeight = 0.12f;
        private const float TakeoffSupportLift = 0.32f;
        private const float TakeoffCeilingClearance = 0.12f;
        private const float TakeoffArrival = 0.07f;
        private const float TakeoffProgress = 0.025f;
        private const float TakeoffStallSeconds = 0.35f;
        private const float SlotLiftOutset = 0.12f;
        private const float SlotLiftMinimum = 0.03f;
        /// <summary>
        /// Once full, the oldest point is dropped for each new one.
        /// </summary>
        private const int TrailLimit = 28;

        /// <summary>
        /// A cast that returns exactly 32 hits may have lost some, so every caller treats a full
        /// buffer as a failure.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[32];
        private readonly Collider[] overlaps = new Collider[32];
        private readonly List<Vector3> trail = new List<Vector3>(TrailLimit);
        /// <summary>
        /// Detour points: nextWaypoint 0 means no detour, 1 means head to entry, and 2 means head
        /// to exit.
        /// </summary>
        private Vector3 entry;
        private Vector3 exit;
        /// <summary>
        /// Goal the current detour was planned for; a goal that has moved 0.5 or more away discards
        /// the detour.
        /// </summary>
        private Vector3 plannedGoal;
        private int nextWaypoint;
        /// <summary>
        /// Takeoff is evaluated only on the first call after Reset, and takeoffHeight stays null
        /// once the climb ends or is refused.
        /// </summary>
        private bool takeoffChecked;
        private float? takeoffHeight;
        private float takeoffProgressY;
        private float takeoffProgressTime;
        /// <summary>
        /// Earliest Time.fixedTime at which TryRoute may search again, limiting searches to one per
        /// 0.12 s.
        /// </summary>
        private float nextSearch;

        /// <summary>
        /// entry, exit and plannedGoal are left as they are because nextWaypoint 0 makes them
        /// unused.
        /// </summary>
        internal void Reset()
        {
            nextWaypoint = 0;
            takeoffChecked = false;
            takeoffHeight = null;
            nextSearch = 0f;
            trail.Clear();
        }

        /// <summary>
        /// Without a requested goal, the goal becomes the point in front of the camera.
        /// </summary>
        internal bool TryWaypoint(
            PhysGrabObject target,
            Transform camera,
            float reach,
            out Vector3 waypoint)
        {
            return TryWaypoint(target, camera, reach, null, out waypoint);
        }

        /// <summary>
        /// Returns false only when the object has no usable collider or its bounds are farther from
        /// the camera than MagnetTargeting.Range. In every other case it returns true, using the
        /// current center to mean hold still.
        /// </summary>
        internal bool TryWaypoint(
            PhysGrabObject target,
            Transform camera,
            float reach,
            Vector3? requestedGoal,
            out Vector3 waypoint)
        {
            waypoint = default;
            Rigidbody body = target.rb;
            // Bounds.SqrDistance is zero when the camera is inside the bounds, so that case always
            // passes.
            if (!TryHull(target, out Bounds bounds, out int layer) ||
                bounds.SqrDistance(camera.position) >
                    MagnetTargeting.Range * MagnetTargeting.Range)
            {
                return false;
            }

            Vector3 start = bounds.center;
            Hull hull = new Hull(body, bounds, layer);
            // Horizontal facing. When the camera looks straight up or down, the horizontal
            // direction from camera to object is used, then world forward.
            Vector3 forward = Vector3.ProjectOnPlane(camera.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.ProjectOnPlane(start - camera.position, Vector3.up);
            }
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();
            // Example: reach 2 gives 0.7, clamped up to 0.9; reach 5 gives 1.75, clamped down to
            // 1.5. The hull's half-width along forward is then added, so extents of 0.2 facing
            // along z give 1.1 when reach is 2.
            float distance = Mathf.Clamp(reach * 0.35f, DeliverySide, 1.5f) +
                             Radius(hull.Extents, forward);
            Vector3 goal = requestedGoal ?? camera.position + forward * distance;
            // A goal that fits is remembered. One that does not, such as a goal inside a wall,
            // falls back to the last remembered goal if that still fits.
            bool goalFits = Fits(goal, hull);
            if (goalFits)
            {
                RecordTrail(goal);
            }
            else if (trail.Count > 0 && Fits(trail[trail.Count - 1], hull))
            {
                goal = trail[trail.Count - 1];
                goalFits = true;
            }

            // aimHeight equals start.y, so the planned lift starts at 0. Takeoff therefore happens
            // only when TryTakeoffWaypoint detects a support below and raises the lift to
            // TakeoffSupportLift.
            if (TryTakeoffWaypoint(body, start, start.y, out waypoint))
            {
                return true;
            }

            Vector3 velocity = body.velocity;
            float speed = velocity.magnitude;
            if (speed > 0.25f)
            {
                // Rough stopping distance: 0.1, plus one physics step of travel, plus v²/29. At
                // speed 2 with a 0.02 s step: 0.1 + 0.04 + 0.138 ≈ 0.28.
                float stopping = 0.1f + speed * Time.fixedDeltaTime + speed * speed / 29f;
                // If the box would hit something within that distance, the object is held at its
                // current center so it brakes instead of being pushed on.
                if (!ClearSegment(start, start + velocity / speed * stopping, hull, out _))
                {
                    waypoint = start;
                    return true;
                }
            }
            // A route is only searched when the goal itself fits.
            if (goalFits && TryRoute(start, goal, forward, hull, out waypoint))
            {
                return true;
            }

            waypoint = start;
            return true;
        }

        /// <summary>
        /// Keeps the x and z of center and raises y to the planned takeoff height while the climb
        /// is active. The climb ends when the object comes within TakeoffArrival of that height, or
        /// when it fails to rise 0.025 within 0.35 s. After that takeoffHeight is cleared, and
        /// every later call returns false until Reset.
        /// </summary>
        internal bool TryTakeoffWaypoint(
            Rigidbody body,
            Vector3 center,
            float aimHeight,
            out Vector3 waypoint)
        {
            waypoint = center;
            if (!takeoffChecked)
            {
                takeoffChecked = true;
                float lift = aimHeight - center.y;
                // An upward-facing surface (normal.y > 0.3) within 0.12 below the body counts as a
                // support, and raises the lift to 0.32.
                if (lift < TakeoffSupportLift &&
                    body.SweepTest(Vector3.down, out RaycastHit below,
                                   TakeoffMinimumHeight, QueryTriggerInteraction.Ignore) &&
                    below.normal.y > 0.3f)
                {
                    lift = TakeoffSupportLift;
                }
                if (lift < TakeoffMinimumHeight)
                {
                    return false;
                }

                // Each downward-facing surface overhead caps the lift so the top stays 0.12 below
                // it; zero-distance hits are skipped. Example: a lift of 0.32 under a ceiling 0.3
                // away becomes 0.18, while a ceiling 0.2 away leaves 0.08, which is refused below.
                foreach (RaycastHit above in body.SweepTestAll(Vector3.up, lift + TakeoffCeilingClearance, QueryTriggerInteraction.Ignore))
                {
                    if (above.distance > 0f && above.normal.y < -0.05f)
                    {
                        lift = Mathf.Min(lift, above.distance - TakeoffCeilingClearance);
                    }
                }
                if (lift < TakeoffMinimumHeight)
                {
                    return false;
                }
                takeoffHeight = center.y + lift;
                takeoffProgressY = center.y;
                takeoffProgressTime = Time.fixedTime;
            }
            if (takeoffHeight is not float height)
            {
                return false;
            }
            // Progress resets the stall timer only after a rise of at least 0.025 since the last
            // recorded height.
            if (center.y >= takeoffProgressY + TakeoffProgress)
            {
                takeoffProgressY = center.y;
                takeoffProgressTime = Time.fixedTime;
            }
            if (center.y >= height - TakeoffArrival ||
                Time.fixedTime - takeoffProgressTime > TakeoffStallSeconds)
            {
                takeoffHeight = null;
                return false;
            }
            waypoint.y = height;
            return true;
        }

        /// <summary>
        /// Tests whether the object's hull fits at center. The optional player and colliders do not
        /// count as obstacles.
        /// </summary>
        internal bool FitsAt(
            PhysGrabObject target,
            Vector3 center,
            PlayerAvatar ignoredPlayer = null,
            IReadOnlyList<Collider> ignoredColliders = null)
        {
            return TryHull(target, out Bounds bounds, out int layer) &&
                   Fits(center, new Hull(target.rb, bounds, layer), ignoredPlayer, ignoredColliders);
        }

        /// <summary>
        /// Tests whether the object's hull can sweep from one center to another, with the same
        /// ignore options as FitsAt.
        /// </summary>
        internal bool ClearPath(
            PhysGrabObject target,
            Vector3 fromCenter,
            Vector3 toCenter,
            PlayerAvatar ignoredPlayer = null,
            IReadOnlyList<Collider> ignoredColliders = null)
        {
            return TryHull(target, out Bounds bounds, out int layer) &&
                   ClearSegment(fromCenter, toCenter,
                                new Hull(target.rb, bounds, layer), out _,
                                ignoredPlayer, ignoredColliders);
        }

        /// <summary>
        /// Falls back to the rigidbody's world center of mass when no usable collider exists.
        /// </summary>
        internal static Vector3 Center(PhysGrabObject target)
        {
            return TryHull(target, out Bounds bounds, out _)
                ? bounds.center : target.rb.worldCenterOfMass;
        }

        /// <summary>
        /// Largest half-size of the hull, or 0.3 when no usable collider exists.
        /// </summary>
        internal static float MaxExtent(PhysGrabObject target)
        {
            return TryHull(target, out Bounds bounds, out _)
                ? Mathf.Max(
                    bounds.extents.x,
                    Mathf.Max(bounds.extents.y, bounds.extents.z))
                : 0.3f;
        }

        /// <summary>
        /// point is set even when the result is false; the result says only whether the hull fits
        /// there.
        /// </summary>
        internal bool TryFrontPoint(
            PhysGrabObject target,
            Transform camera,
            float reach,
            float side,
            out Vector3 point)
        {
            point = default;
            if (!TryHull(target, out Bounds bounds, out int layer))
            {
                return false;
            }
            Hull hull = new Hull(target.rb, bounds, layer);
            Vector3 player = PlayerPoint(camera, reach, hull, out Vector3 right);
            point = player + right * side;
            return Fits(point, hull);
        }

        /// <summary>
        /// Unlike TryWaypoint, a vertical camera falls back to the camera's right projected flat
        /// rather than the direction to the object. right = up × forward, which is (1, 0, 0) for
        /// forward (0, 0, 1).
        /// </summary>
        private static Vector3 PlayerPoint(
            Transform camera,
            float reach,
            Hull hull,
            out Vector3 right)
        {
            Vector3 forward = Vector3.ProjectOnPlane(camera.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.ProjectOnPlane(camera.right, Vector3.up);
            }
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();
            float distance = Mathf.Clamp(reach * 0.35f, DeliverySide, 1.5f) +
                             Radius(hull.Extents, forward);
            right = Vector3.Cross(Vector3.up, forward);
            if (right.sqrMagnitude < 0.01f)
            {
                right = Vector3.right;
            }
            right.Normalize();
            return camera.position + forward * distance;
        }

        /// <summary>
        /// Candidates are tried in order: center, right, left, then the same three lowered by 0.45,
        /// with the two center spots skipped unless allowCenter. The first that fits wins. On
        /// failure point holds the last candidate tried.
        /// </summary>
        internal bool TryPlayerDeliveryPoint(
            PhysGrabObject target,
            Transform camera,
            float reach,
            bool allowCenter,
            out Vector3 point)
        {
            point = default;
            if (!TryHull(target, out Bounds bounds, out int layer))
            {
                return false;
            }
            Hull hull = new Hull(target.rb, bounds, layer);
            Vector3 player = PlayerPoint(camera, reach, hull, out Vector3 right);
            Vector3 side = right * DeliverySide;
            Vector3 lower = player - Vector3.up * DeliveryLower;
            if ((allowCenter && TryFit(player, hull, out point)) ||
                TryFit(player + side, hull, out point) ||
                TryFit(player - side, hull, out point) ||
                (allowCenter && TryFit(lower, hull, out point)) ||
                TryFit(lower + side, hull, out point) ||
                TryFit(lower - side, hull, out point))
            {
                return true;
            }
            return false;
        }

        private bool TryFit(Vector3 candidate, Hull hull, out Vector3 point)
        {
            point = candidate;
            return Fits(point, hull);
        }

        /// <summary>
        /// Starts at the basket's top plus the object's half-height plus 0.12, then rises in steps
        /// of 0.35. Example: basket top 1.0 and half-height 0.2 try 1.32, 1.67, 2.02, 2.37 and
        /// 2.72.
        /// </summary>
        internal bool TryCartApproach(
            PhysGrabObject target,
            BoxCollider basket,
            out Vector3 above)
        {
            above = default;
            if (!TryHull(target, out Bounds bounds, out int layer))
            {
                return false;
            }
            Bounds basketBounds = basket.bounds;
            above = basketBounds.center;
            above.y = basketBounds.max.y + bounds.extents.y + BasketClearance;
            Hull hull = new Hull(target.rb, bounds, layer);
            for (int attempt = 0; attempt < BasketApproachAttempts; attempt++)
            {
                if (Fits(above, hull))
                {
                    return true;
                }
                above.y += BasketApproachLift;
            }
            return false;
        }

        /// <summary>
        /// First requires the object's half-width along the basket's local x and z axes, plus the
        /// 0.04 gap, to fit within the basket's scaled half-size. It then drops a box down from
        /// above and stops a gap short of the first upward-facing blocking hit.
        /// </summary>
        internal bool TryCartLanding(
            PhysGrabObject target,
            BoxCollider basket,
            Vector3 above,
            out Vector3 landing)
        {
            landing = default;
            if (!TryHull(target, out Bounds bounds, out int layer))
            {
                return false;
            }
            Transform basketTransform = basket.transform;
            // The BoxCollider size is local, so it is scaled by lossyScale; Abs below handles
            // negative scales.
            Vector3 extents = Vector3.Scale(basket.size * 0.5f, basketTransform.lossyScale);
            if (Radius(bounds.extents, basketTransform.right) + BasketLandingGap >
                    Mathf.Abs(extents.x) ||
                Radius(bounds.extents, basketTransform.forward) + BasketLandingGap >
                    Mathf.Abs(extents.z))
            {
                return false;
            }
            Hull hull = new Hull(target.rb, bounds, layer);
            // Drop that would put the object's bottom at the basket bounds' floor. Example:
            // above.y 1.32, floor 0.5 and half-height 0.2 give 0.62.
            float maxLanding = above.y - basket.bounds.min.y - bounds.extents.y;
            int count = Physics.BoxCastNonAlloc(
                above,
                hull.Extents,
                Vector3.down,
                hits,
                Quaternion.identity,
                maxLanding,
                ~0,
                QueryTriggerInteraction.Ignore);
            if (count == hits.Length)
            {
                return false;
            }
            float stop = maxLanding;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.normal.y > 0.05f && Blocks(hit.collider, hull))
                {
                    stop = Mathf.Min(stop, hit.distance - BasketLandingGap);
                }
            }
            landing = above - Vector3.up * stop;
            // A descent shorter than 0.16 is refused, and so is a landing spot where the hull no
            // longer fits.
            return stop >= 0.16f &&
                   Fits(landing, hull);
        }

        /// <summary>
        /// Casts the hull up to 4 units down and returns the spot a gap above the nearest
        /// upward-facing blocking surface. Max(0) keeps an immediate hit at the original point, and
        /// no hit returns false.
        /// </summary>
        internal bool TryGroundPoint(
            PhysGrabObject target,
            Vector3 point,
            out Vector3 landing)
        {
            landing = default;
            if (!TryHull(target, out Bounds bounds, out int layer))
            {
                return false;
            }
            Hull hull = new Hull(target.rb, bounds, layer);
            int count = Physics.BoxCastNonAlloc(
                point,
                hull.Extents,
                Vector3.down,
                hits,
                Quaternion.identity,
                4f,
                ~0,
                QueryTriggerInteraction.Ignore);
            if (count == hits.Length)
            {
                return false;
            }
            float stop = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                if (hits[i].normal.y > 0.05f && Blocks(hits[i].collider, hull))
                {
                    stop = Mathf.Min(stop, Mathf.Max(0f, hits[i].distance - BasketLandingGap));
                }
            }
            if (float.IsPositiveInfinity(stop))
            {
                return false;
            }
            landing = point - Vector3.up * stop;
            return true;
        }

        /// <summary>
        /// Requires a camera, a finite slot point, a usable hull and a slot that fits. It goes
        /// straight to the slot when that sweep is clear, otherwise to an intermediate point from
        /// TrySlotLift.
        /// </summary>
        internal bool TrySlotWaypoint(
            PhysGrabObject target,
            Transform camera,
            float reach,
            Vector3 slotPoint,
            out Vector3 waypoint)
        {
            waypoint = default;
            if (camera == null || !MagnetTargeting.IsFinite(slotPoint) ||
                !TryHull(target, out Bounds bounds, out int layer))
            {
                return false;
            }
            Hull hull = new Hull(target.rb, bounds, layer);
            if (!Fits(slotPoint, hull))
            {
                return false;
            }
            Vector3 start = bounds.center;
            if (ClearSegment(start, slotPoint, hull, out _))
            {
                waypoint = slotPoint;
                return true;
            }
            if (!TrySlotLift(target, start, slotPoint, camera, reach, hull, out Vector3 lift))
            {
                return false;
            }
            waypoint = lift;
            return true;
        }

        /// <summary>
        /// Candidates sit at the slot's height: above the object, then above the point in front of
        /// the player, then further out beyond that point by the hull's half-width plus 0.12. The
        /// second and third need the player point itself to fit.
        /// </summary>
        private bool TrySlotLift(
            PhysGrabObject target,
            Vector3 start,
            Vector3 slotPoint,
            Transform camera,
            float reach,
            Hull hull,
            out Vector3 lift)
        {
            lift = default;
            if (TryLiftPoint(start, new Vector3(start.x, slotPoint.y, start.z), slotPoint, hull, out lift))
            {
                return true;
            }
            if (!TryFrontPoint(target, camera, reach, 0f, out Vector3 player))
            {
                return false;
            }
            if (TryLiftPoint(start, new Vector3(player.x, slotPoint.y, player.z), slotPoint, hull, out lift))
            {
                return true;
            }
            Vector3 forward = Vector3.ProjectOnPlane(camera.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.ProjectOnPlane(camera.right, Vector3.up);
            }
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();
            Vector3 outward = player +
                forward * (Radius(hull.Extents, forward) + SlotLiftOutset);
            return TryLiftPoint(
                start,
                new Vector3(outward.x, slotPoint.y, outward.z),
                slotPoint,
                hull,
                out lift);
        }

        /// <summary>
        /// A candidate counts only if it is at least 0.03 from start, fits, and has clear sweeps
        /// from start and on to the slot.
        /// </summary>
        private bool TryLiftPoint(
            Vector3 start,
            Vector3 candidate,
            Vector3 slotPoint,
            Hull hull,
            out Vector3 lift)
        {
            lift = default;
            Vector3 difference = candidate - start;
            if (difference.sqrMagnitude < SlotLiftMinimum * SlotLiftMinimum ||
                !Fits(candidate, hull) ||
                !ClearSegment(start, candidate, hull, out _) ||
                !ClearSegment(candidate, slotPoint, hull, out _))
            {
                return false;
            }
            lift = candidate;
            return true;
        }

        /// <summary>
        /// Goals within about 0.52 (√0.27) of the last recorded one are skipped, keeping the trail
        /// sparse.
        /// </summary>
        private void RecordTrail(Vector3 goal)
        {
            if (trail.Count > 0 &&
                (trail[trail.Count - 1] - goal).sqrMagnitude < 0.27f)
            {
                return;
            }
            if (trail.Count == TrailLimit)
            {
                trail.RemoveAt(0);
            }
            trail.Add(goal);
        }

        /// <summary>
        /// Order: go direct when clear, keep following an existing detour, and then, at most every
        /// 0.12 s, search the trail and finally offsets around the blocker. A false result makes
        /// TryWaypoint hold the object still.
        /// </summary>
        private bool TryRoute(
            Vector3 start,
            Vector3 goal,
            Vector3 forward,
            Hull hull,
            out Vector3 waypoint)
        {
            waypoint = default;
            if (ClearSegment(start, goal, hull, out Collider blocker))
            {
                nextWaypoint = 0;
                waypoint = goal;
                return true;
            }

            if (nextWaypoint != 0 &&
                (plannedGoal - goal).sqrMagnitude < 0.25f)
            {
                // The detour moves on from entry to exit once the object is within 0.15 of entry
                // and slower than 0.6.
                if (nextWaypoint == 1 &&
                    (entry - start).sqrMagnitude < 0.0225f &&
                    hull.Body.velocity.sqrMagnitude < 0.36f)
                {
                    nextWaypoint = 2;
                }
                waypoint = nextWaypoint == 1 ? entry : exit;
                // The current detour point is kept only if it is more than 0.1 away, fits and can
                // be reached; otherwise a new search follows.
                if ((waypoint - start).sqrMagnitude > 0.01f &&
                    Fits(waypoint, hull) &&
                    ClearSegment(start, waypoint, hull, out _))
                {
                    return true;
                }
            }
            nextWaypoint = 0;
            if (Time.fixedTime < nextSearch)
            {
                return false;
            }
            nextSearch = Time.fixedTime + 0.12f;
            if (TryTrailRoute(start, goal, hull, out waypoint))
            {
                // A trail route has a single point, so entry and exit are the same and step 2
                // targets it too.
                entry = exit = waypoint;
                plannedGoal = goal;
                nextWaypoint = 1;
                return true;
            }

            // blocker is null when the direct sweep failed only because the hit buffer filled,
            // leaving no box to detour around.
            if (blocker == null)
            {
                return false;
            }

            // Vector3.normalized yields zero for a zero vector, so when the goal is straight above
            // or below, the perpendicular is taken from forward instead.
            Vector3 side = Vector3.ProjectOnPlane(goal - start, Vector3.up).normalized;
            Vector3 horizontal = Vector3.Cross(
                Vector3.up,
                side.sqrMagnitude > 0f ? side : forward);
            Bounds blockerBounds = blocker.bounds;
            float best = float.PositiveInfinity;
            FindDetour(start, goal, hull, blockerBounds, Vector3.up, ref best);
            FindDetour(start, goal, hull, blockerBounds, horizontal, ref best);
            FindDetour(start, goal, hull, blockerBounds, -horizontal, ref best);
            FindDetour(start, goal, hull, blockerBounds, Vector3.right, ref best);
            FindDetour(start, goal, hull, blockerBounds, Vector3.left, ref best);
            FindDetour(start, goal, hull, blockerBounds, Vector3.forward, ref best);
            FindDetour(start, goal, hull, blockerBounds, Vector3.back, ref best);
            if (float.IsPositiveInfinity(best))
            {
                return false;
            }
            plannedGoal = goal;
            nextWaypoint = 1;
            waypoint = entry;
            return true;
        }

        /// <summary>
        /// Walks the trail from newest to oldest, building a chain back from the goal. Each
        /// accepted point must fit and sweep clear to the chain's current head. The first one that
        /// start can reach directly, at least 0.2 away, becomes the waypoint; only that first hop
        /// is returned.
        /// </summary>
        private bool TryTrailRoute(
            Vector3 start,
            Vector3 goal,
            Hull hull,
            out Vector3 waypoint)
        {
            waypoint = default;
            Vector3 current = goal;
            for (int index = trail.Count - 1; index >= 0; index--)
            {
                Vector3 candidate = trail[index];
                if (!Fits(candidate, hull) ||
                    !ClearSegment(candidate, current, hull, out _))
                {
                    continue;
                }
                current = candidate;
                if ((candidate - start).sqrMagnitude >= BasketLandingGap &&
                    ClearSegment(start, candidate, hull, out _))
                {
                    waypoint = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shifts both start and goal along side until each sits clearance beyond the blocker's
        /// center. Example: side up, blocker center y 1.0 with half-height 0.5, hull half-height
        /// 0.2 and start y 0.8 give clearance 1.35 and offset 1.55, so entry is at y 2.35. The
        /// route is kept only if it is cheaper than best and all three legs are clear.
        /// </summary>
        private void FindDetour(
            Vector3 start,
            Vector3 goal,
            Hull hull,
            Bounds blocker,
            Vector3 side,
            ref float best)
        {
            float clearance = Radius(blocker.extents, side) +
                              Radius(hull.Extents, side) + DetourClearance;
            float startOffset = Mathf.Max(0, Vector3.Dot(blocker.center - start, side) + clearance);
            float goalOffset = Mathf.Max(0, Vector3.Dot(blocker.center - goal, side) + clearance);
            if (startOffset > DetourLimit || goalOffset > DetourLimit)
            {
                return;
            }
            Vector3 firstEntry = start + side * startOffset;
            Vector3 firstExit = goal + side * goalOffset;
            float cost = startOffset + Vector3.Distance(firstEntry, firstExit) + goalOffset;
            if (cost >= best ||
                !Fits(firstEntry, hull) || !Fits(firstExit, hull) ||
                !ClearSegment(start, firstEntry, hull, out _) ||
                !ClearSegment(firstEntry, firstExit, hull, out _) ||
                !ClearSegment(firstExit, goal, hull, out _))
            {
                return;
            }
            best = cost;
            entry = firstEntry;
            exit = firstExit;
        }

        /// <summary>
        /// Moves shorter than 0.015 count as clear. A hit blocks only when Blocks accepts it and
        /// its normal faces against the motion (dot ≤ -0.06), so surfaces merely grazed sideways
        /// are ignored. blocker is the nearest such collider.
        /// </summary>
        private bool ClearSegment(
            Vector3 from,
            Vector3 to,
            Hull hull,
            out Collider blocker,
            PlayerAvatar ignoredPlayer = null,
            IReadOnlyList<Collider> ignoredColliders = null)
        {
            blocker = null;
            Vector3 direction = to - from;
            float distance = direction.magnitude;
            if (distance < 0.015f)
            {
                return true;
            }
            direction /= distance;
            int count = Physics.BoxCastNonAlloc(
                from,
                hull.Extents,
                direction,
                hits,
                Quaternion.identity,
                distance,
                ~0,
                QueryTriggerInteraction.Ignore);
            float closest = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.distance < closest && Blocks(hit.collider, hull, ignoredPlayer, ignoredColliders) &&
                    Vector3.Dot(hit.normal, direction) <= -0.06f)
                {
                    blocker = hit.collider;
                    closest = hit.distance;
                }
            }
            return count < hits.Length && blocker == null;
        }

        /// <summary>
        /// Fails on a full overlap buffer or on the first overlapping collider that Blocks accepts.
        /// </summary>
        private bool Fits(
            Vector3 center,
            Hull hull,
            PlayerAvatar ignoredPlayer = null,
            IReadOnlyList<Collider> ignoredColliders = null)
        {
            int count = Physics.OverlapBoxNonAlloc(
                center,
                hull.Extents,
                overlaps,
                Quaternion.identity,
                ~0,
                QueryTriggerInteraction.Ignore);
            if (count == overlaps.Length)
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                if (Blocks(overlaps[i], hull, ignoredPlayer, ignoredColliders))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Ignores colliders on the moving body, the ignored player's hierarchy, listed colliders,
        /// and any layer that the physics layer matrix sets not to collide with the hull's layer.
        /// </summary>
        private static bool Blocks(
            Collider collider,
            Hull hull,
            PlayerAvatar ignoredPlayer = null,
            IReadOnlyList<Collider> ignoredColliders = null)
        {
            return collider != null &&
                   collider.attachedRigidbody != hull.Body &&
                   (ignoredPlayer == null ||
                    collider.GetComponentInParent<PlayerAvatar>() != ignoredPlayer) &&
                   !ContainsCollider(ignoredColliders, collider) &&
                   !Physics.GetIgnoreLayerCollision(hull.Layer, collider.gameObject.layer);
        }

        private static bool ContainsCollider(
            IReadOnlyList<Collider> colliders,
            Collider target)
        {
            if (colliders == null)
            {
                return false;
            }
            for (int index = 0; index < colliders.Count; index++)
            {
                if (colliders[index] == target)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Half-width of an axis-aligned box along axis. Example: axis (0.6, 0, 0.8) with extents
        /// (0.5, 0.2, 0.3) gives 0.3 + 0.24 = 0.54.
        /// </summary>
        private static float Radius(Vector3 extents, Vector3 axis)
        {
            return Mathf.Abs(axis.x) * extents.x +
                   Mathf.Abs(axis.y) * extents.y +
                   Mathf.Abs(axis.z) * extents.z;
        }

        /// <summary>
        /// Unites the world bounds of enabled non-trigger colliders found on target.colliders. The
        /// layer comes from the first such collider, otherwise from the target's own object.
        /// </summary>
        internal static bool TryHull(
            PhysGrabObject target,
            out Bounds bounds,
            out int layer)
        {
            bool found = false;
            bounds = default;
            layer = target.gameObject.layer;
            foreach (Transform child in target.colliders)
            {
                if (child == null ||
                    !child.TryGetComponent(out Collider collider) ||
                    !collider.enabled || collider.isTrigger)
                {
                    continue;
                }
                if (found)
                {
                    bounds.Encapsulate(collider.bounds);
                }
                else
                {
                    bounds = collider.bounds;
                    layer = collider.gameObject.layer;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Extents shrink by 0.025 per axis with a floor of 0.02: 0.3 becomes 0.275, and 0.03
        /// becomes 0.02. As a result an object resting on a surface does not overlap it.
        /// </summary>
        private readonly struct Hull
        {
            internal readonly Rigidbody Body;
            internal readonly int Layer;
            internal readonly Vector3 Extents;

            internal Hull(Rigidbody body, Bounds bounds, int layer)
            {
                Body = body;
                Layer = layer;
                Extents = Vector3.Max(
                    Vector3.one * 0.02f,
                    bounds.extents - Vector3.one * 0.025f);
            }
        }
    }
    /// <summary>
    /// Immutable record of slot, size, view id, order and ball kind; IsBall is true for any kind
    /// other than None.
    /// </summary>
    internal readonly struct MagnetSlotEntry
    {
        internal readonly MagnetSlotKind Slot;
        internal readonly MagnetItemSize Size;
        internal readonly int ViewId;
        internal readonly int Order;
        internal readonly MagnetBallKind Ball;
        internal bool IsBall => Ball != MagnetBallKind.None;

        internal MagnetSlotEntry(
            MagnetSlotKind slot,
            MagnetItemSize size,
            int viewId,
            int order,
            MagnetBallKind ball = MagnetBallKind.None)
        {
            Slot = slot;
            Size = size;
            ViewId = viewId;
            Order = order;
            Ball = ball;
        }
    }
}
