using UnityEngine;

namespace SynoRio.Roles;

// Collision-aware drive helpers for the ridden hoverboard. They keep the
// board's hull and its rider out of walls and above supported ground.
internal static class MagnetHoverboardMotion
{
    internal const float RestHeight = 0.115f;
    internal const float HoverHeight = 0.515f;
    /// <summary>
    /// These work out to 0.265 and 2.115.
    /// </summary>
    internal const float MinHoverHeight = HoverHeight - 0.25f;
    internal const float MaxHoverHeight = HoverHeight + 1.6f;
    internal const float LandingSpeed = 1.45f;
    internal const float TopSpeed = 10.5f;
    internal const float BoostMultiplier = 1.5f;
    internal const float PassengerRadius = 0.27f;
    internal static readonly int Obstacles = LayerMask.GetMask(
        "Default", "StaticGrabObject", "PhysGrabObject", "PhysGrabObjectCart",
        "PhysGrabObjectHinge", "Player", "PlayerOnlyCollision", "Enemy");

    private static readonly int Ground = LayerMask.GetMask("Default", "StaticGrabObject");
    /// <summary>
    /// These static buffers are shared by every query in this class, and each call overwrites them.
    /// Read results only before the next physics query.
    /// </summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[64];
    /// <summary>
    /// This is kept separate from Hits because HighestRideGround calls FindSurface inside its loop,
    /// and FindSurface refills Hits. Sharing one buffer would overwrite the box-cast results
    /// mid-iteration.
    /// </summary>
    private static readonly RaycastHit[] GroundHits = new RaycastHit[64];
    private static readonly Collider[] Overlaps = new Collider[48];
    /// <summary>
    /// The full hull is 0.61 wide, 0.186 tall and about 1.69 long.
    /// </summary>
    private static readonly Vector3 BoardHalfSize = new(0.305f, 0.093f, 0.84599996f);
    private static readonly Vector3 GroundProbeHalfSize = new(
        BoardHalfSize.x, 0.01f, BoardHalfSize.z);

    internal static bool CanForgeAt(Vector3 point, Quaternion rotation, Rigidbody source)
    {
        // The ground probe starts 0.12 above the point. The point must sit at least RestHeight
        // above that ground and fit there. The board must also be able to sink straight down to
        // its resting height.
        return TryGround(
            point + Vector3.up * 0.12f, 4f, source, out RaycastHit ground) &&
            point.y >= ground.point.y + RestHeight &&
            Fits(point, rotation, source, null) &&
            ClearSweep(point,
            new Vector3(point.x, ground.point.y + RestHeight, point.z),
            rotation, source, null);
    }

    internal static bool TryGround(
        Vector3 origin, float range, Rigidbody ignore, out RaycastHit ground)
    {
        // The ceiling is the origin, so only surfaces below the start count. A pit trigger at or
        // above the floor fails.
        return FindSurface(origin, range, origin.y, ignore,
            out ground, out _) == Surface.Floor;
    }

    internal static bool AboveDeathPit(Rigidbody board)
    {
        Vector3 probe = board.position + Vector3.up * 0.18f;
        return FindSurface(probe, 24f, probe.y, board,
            out _, out _) == Surface.DeathPit;
    }

    private enum Surface { Missing, Floor, DeathPit }

    private static Surface FindSurface(
        Vector3 origin, float range, float ceiling, Rigidbody ignore,
        out RaycastHit ground, out float pitTop)
    {
        ground = default;
        pitTop = float.NegativeInfinity;
        int count = Physics.RaycastNonAlloc(
            origin, Vector3.down, Hits, range, ~0, QueryTriggerInteraction.Collide);
        // RaycastNonAlloc results are unordered, so a full buffer may have dropped the nearest
        // floor or a pit trigger. In that case no floor is reported rather than a guess.
        if (count == Hits.Length) return Surface.Missing;

        float nearest = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = Hits[i];
            Collider collider = hit.collider;
            if (Ignore(collider, ignore, null)) continue;

            if (collider.isTrigger)
            {
                // Neutral scenery triggers are deliberately ignored, but the
                // configured death-pit trigger must block a forge at its rim.
                if (collider.TryGetComponent(out HurtCollider hurt) && hurt.deathPit &&
                    hurt.isActiveAndEnabled)
                    pitTop = Mathf.Max(pitTop, hit.point.y);
                continue;
            }

            // A normal.y of at least 0.7 limits floors to slopes of about 45 degrees or less.
            if ((Ground & (1 << collider.gameObject.layer)) == 0 ||
                hit.distance >= nearest || hit.point.y > ceiling ||
                hit.normal.y < 0.7f) continue;
            nearest = hit.distance;
            ground = hit;
        }

        // A pit trigger wins when there is no floor or when the pit top is at or above the nearest
        // floor.
        if (!float.IsNegativeInfinity(pitTop) &&
            (ground.collider == null || pitTop >= ground.point.y))
            return Surface.DeathPit;
        return ground.collider == null ? Surface.Missing : Surface.Floor;
    }

    // The step-up window permits a ramp to begin lifting the board before it
    // reaches the ramp's top.
    private const float StepUp = 0.31f;
    private const float StepOffDrop = 0.4f;
    private const float RiseSpeed = 2.8f;
    private const float DescentSpeed = 3.8f;
    private const float TerrainProbeDepth = 24f;
    private const float DropExtension = 0.2f;
    private const float PassengerBottom = 0.415f;
    private const float PassengerTop = 1.55f;
    private const float ContactGap = 0.025f;
    private const float WallBounceRatio = 0.24f;
    private const float MinWallImpact = 1.35f;
    private const float MaxWallRebound = 2.6f;

    /* Returns the final platform point and writes its remaining horizontal speed.
       Capsule probes use the rider's torso instead of treating the body as board steel. */
    internal static Vector3 DriveStep(
        Rigidbody board, PlayerAvatar rider, float height, float step,
        Vector3 desiredVelocity, float accelerationStep,
        ref Quaternion heading, ref Vector3 velocity, ref float groundHeight,
        out bool nearSolidGround)
    {
        Vector3 from = board.position;
        // Physical contact (including a friend pushing the upright board) beats
        // the local drive yaw.
        if (!Fits(from, heading, board, rider)) heading = board.rotation;

        Vector3 previousVelocity = velocity;
        velocity = Vector3.MoveTowards(velocity, desiredVelocity, accelerationStep);
        // Advancing and raising the platform are separate decisions.
        if (!TryAdvance(from, velocity * step, groundHeight, step,
            heading, board, rider,
            out Vector3 horizontal, out RaycastHit contact, out float remaining))
        {
            Vector3 normal = Vector3.ProjectOnPlane(contact.normal, Vector3.up);
            Vector3 outward = normal.normalized;
            // A positive value means the board is moving into the contact. A flat floor or ceiling
            // contact has no horizontal normal, so outward and inward are both zero. Such a
            // contact falls through to the full stop below.
            float inward = -Vector3.Dot(velocity, outward);
            // Only an essentially vertical contact is a wall.
            if (Mathf.Abs(contact.normal.y) < 0.6f && inward > 0f)
            {
                bool physicalWall = contact.collider != null &&
                    (Ground & (1 << contact.collider.gameObject.layer)) != 0;
                // Remove only the velocity going into the obstruction. The
                // preserved tangent keeps glancing contact on a wall or friend's
                // board instead of throwing the whole drive to a standstill.
                float rebound = physicalWall && inward >= MinWallImpact
                    ? Mathf.Min(inward * WallBounceRatio, MaxWallRebound) : 0f;
                // Adding back inward cancels exactly the into-wall component and leaves the
                // tangent.
                Vector3 deflected = velocity + outward * inward;
                // If a steering input still points into the wall, pivot promptly
                // back along it instead of smoothing through several low rebound
                // frames. Neutral slides keep the ordinary acceleration curve.
                if (physicalWall && accelerationStep > 0f &&
                    Vector3.Dot(desiredVelocity, outward) < 0f)
                {
                    // This starts from the speed before this frame's acceleration, so steering
                    // into the wall does not spend the step pushing into it.
                    deflected = Vector3.MoveTowards(
                        Vector3.ProjectOnPlane(previousVelocity, outward),
                        Vector3.ProjectOnPlane(desiredVelocity, outward),
                        accelerationStep);
                }
                velocity = deflected + outward * rebound;
                // The leftover frame time is used to slide along the wall. If this second move is
                // also blocked, the board stays wherever that call leaves it.
                TryAdvance(horizontal, velocity * remaining, groundHeight, remaining,
                    heading, board, rider, out horizontal, out _, out _);
            }
            else velocity = Vector3.zero;
        }

        float stepOffCeiling = RideGroundCeiling(horizontal, groundHeight);
        Vector3 probe = RideProbeOrigin(horizontal, stepOffCeiling);
        Surface surface = FindSurface(probe, TerrainProbeDepth, stepOffCeiling, board,
            out RaycastHit liftGround, out float liftPit);
        float liftSurface = surface == Surface.Floor
            ? liftGround.point.y : float.NegativeInfinity;
        float highest = HighestRideGround(probe, stepOffCeiling, heading, board, liftSurface);
        // On floor, the ride height follows the ground down as well as up. Over a gap or pit it
        // never drops, so the board keeps its last height.
        if (surface == Surface.Floor) groundHeight = highest;
        else groundHeight = Mathf.Max(groundHeight, highest);
        float target = groundHeight + height;
        // With no floor below, the board is never pulled lower than it already is.
        if (surface != Surface.Floor)
            target = Mathf.Max(target, horizontal.y);
        horizontal = AdjustHeight(horizontal, target, step, heading, board, rider);
        // This is true only over a real floor no more than 2.515 m below the board.
        nearSolidGround = surface == Surface.Floor && horizontal.y - liftSurface <= 2.515f;
        return horizontal;
    }

    private static float RideGroundCeiling(Vector3 point, float groundHeight)
    {
        // The result is the higher of the step-up window above the last ground and the board's
        // underside plus ContactGap. For example, ground 1.0 and board at 1.515 give max(1.31,
        // 1.447) = 1.447.
        return Mathf.Max(groundHeight + StepUp,
            point.y - BoardHalfSize.y + ContactGap);
    }

    private static Vector3 RideProbeOrigin(Vector3 point, float ceiling)
    {
        // The ordinary attached probe starts above the board.
        return new Vector3(point.x, Mathf.Max(point.y + 0.18f, ceiling + 0.03f), point.z);
    }

    private static float HighestRideGround(
        Vector3 origin, float ceiling, Quaternion heading, Rigidbody board, float highest)
    {
        // Evaluate each ground the board's hull touches at its own supporting point.
        Vector3 probe = new Vector3(origin.x, ceiling + GroundProbeHalfSize.y + ContactGap, origin.z);
        int count = Physics.BoxCastNonAlloc(probe, GroundProbeHalfSize, Vector3.down,
            GroundHits, heading, TerrainProbeDepth, Ground, QueryTriggerInteraction.Ignore);
        if (count == GroundHits.Length) return highest;

        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = GroundHits[i];
            if (hit.distance <= 0f || hit.normal.y < 0.7f || hit.point.y > ceiling ||
                // The board's own hull is not support.
                hit.point.y <= highest || Ignore(hit.collider, board, null)) continue;

            Vector3 supportProbe = new Vector3(hit.point.x, origin.y, hit.point.z);
            // The returned value is the pit top, or negative infinity when there is no pit. A hit
            // is rejected only when a pit trigger reaches its height.
            FindSurface(supportProbe, TerrainProbeDepth, ceiling, board, out _, out float support);
            // Only reject support when that exact column is its own pit.
            if (support < hit.point.y) highest = hit.point.y;
        }
        return highest;
    }

    private static bool HasRouteUnder(Vector3 point, float groundHeight, Rigidbody board)
    {
        float ceiling = RideGroundCeiling(point, groundHeight);
        Surface surface = FindSurface(
            RideProbeOrigin(point, ceiling), TerrainProbeDepth, ceiling, board,
            out _, out float support);
        // Over a death pit, the route is kept only while the underside clears the pit trigger top
        // by ContactGap.
        return surface == Surface.Floor ||
            (surface == Surface.DeathPit && point.y - BoardHalfSize.y > support + ContactGap);
    }

    private static bool TryAdvance(
        Vector3 from, Vector3 motion, float groundHeight, float step,
        Quaternion heading, Rigidbody board, PlayerAvatar rider,
        out Vector3 next, out RaycastHit contact, out float remaining)
    {
        next = from;
        contact = default;
        remaining = step;
        float distance = motion.magnitude;
        // A motion under 1 mm counts as success without moving.
        if (distance <= 0.001f) return true;

        Vector3 requested = from + motion;
        if (DriveObstructed(from, motion / distance, distance,
            heading, board, rider, out contact))
        {
            // Stop at the first hard hull/passenger contact, but retain the frame
            // time for a later route. The collider-skin margin is never allowed to
            // carry the board into a surface at high speed.
            float fraction = Mathf.Clamp01((contact.distance - ContactGap) / distance);
            Vector3 safe = from + motion * fraction;
            if (fraction > 0f && Fits(safe, heading, board, rider) &&
                PassengerFits(safe, board, rider) &&
                HasRouteUnder(safe, groundHeight, board))
            {
                next = safe;
                remaining = step * (1f - fraction);
            }
            // This reports failure even after a partial move, so the caller still gets the
            // contact. A refusal with no cast hit below leaves contact at its default, and the
            // caller then stops the board.
            return false;
        }

        // Reject a route that swings onto an unsupported low side.
        if (!HasRouteUnder(requested, groundHeight, board) ||
            !Fits(requested, heading, board, rider) ||
            !PassengerFits(requested, board, rider)) return false;

        next = requested;
        remaining = 0f;
        return true;
    }

    private static Vector3 AdjustHeight(
        Vector3 from, float target, float step, Quaternion heading,
        Rigidbody board, PlayerAvatar rider)
    {
        // The board rises at 2.8 m/s and sinks at 3.8 m/s. At a 0.02 s step that is 0.056 up or
        // 0.076 down.
        float y = Mathf.MoveTowards(from.y, target, (target >= from.y
            ? RiseSpeed : DescentSpeed) * step);
        float distance = Mathf.Abs(y - from.y);
        if (distance <= 0.001f) return from;

        Vector3 direction = y > from.y ? Vector3.up : Vector3.down;
        if (DriveObstructed(from, direction, distance,
            heading, board, rider, out RaycastHit hit))
            distance = Mathf.Max(0f, hit.distance - ContactGap);
        Vector3 next = from + direction * distance;

        // If the raised or lowered spot does not fit, the height stays unchanged for this step.
        return Fits(next, heading, board, rider) &&
            PassengerFits(next, board, rider) ? next : from;
    }

    // Extend the drop point forward only where the board fits and the sweep is
    // clear; a wall or other obstacle must not create a new landing point.
    internal static Vector3 ExtendDrop(
        Vector3 point, Vector3 forward, Rigidbody board, PlayerAvatar player)
    {
        forward = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
        // A forward that is straight up or down flattens to zero and leaves the point unchanged.
        if (forward == Vector3.zero) return point;

        Vector3 destination = point + forward * DropExtension;
        Quaternion rotation = Quaternion.LookRotation(forward);
        return Fits(destination, rotation, board, player) &&
            ClearSweep(point, destination, rotation, board, player)
            ? destination : point;
    }

    private static bool DriveObstructed(
        Vector3 from, Vector3 direction, float distance,
        Quaternion heading, Rigidbody board, PlayerAvatar rider, out RaycastHit nearest)
    {
        nearest = default;
        // Cast until the first real contact.
        int count = Physics.BoxCastNonAlloc(
            from, BoardHalfSize, direction, Hits, heading, distance,
            Obstacles, QueryTriggerInteraction.Ignore);
        // A full buffer may have omitted the nearest board-edge contact.
        if (count == Hits.Length) return true;

        FindIncomingHit(count, direction, board, rider, ref nearest);

        // Keep a passenger's separate torso capsule out of obstacles too.
        count = Physics.CapsuleCastNonAlloc(
            from + Vector3.up * PassengerBottom,
            from + Vector3.up * PassengerTop,
            PassengerRadius, direction, Hits, distance,
            Obstacles, QueryTriggerInteraction.Ignore);
        // Reset nearest so that a box hit gathered before the overflow is not used as the stop
        // point.
        if (count == Hits.Length) { nearest = default; return true; }
        FindIncomingHit(count, direction, board, rider, ref nearest);

        return nearest.collider != null;
    }

    private static void FindIncomingHit(
        int count, Vector3 direction, Rigidbody board,
        PlayerAvatar rider, ref RaycastHit nearest)
    {
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = Hits[i];
            // Exact contact with a surface it is already moving away from is not
            // an obstacle. The small tolerance also skips grazing contacts.
            if (Vector3.Dot(direction, hit.normal) >= -0.012f ||
                Ignore(hit.collider, board, rider)) continue;
            if (nearest.collider == null || hit.distance < nearest.distance) nearest = hit;
        }
    }

    internal static bool Fits(Vector3 point, Quaternion heading, Rigidbody board, PlayerAvatar rider)
    {
        int count = Physics.OverlapBoxNonAlloc(point, BoardHalfSize, Overlaps, heading,
            Obstacles, QueryTriggerInteraction.Ignore);
        return NoOverlap(count, board, rider);
    }

    internal static bool ClearSweep(Vector3 from, Vector3 to, Quaternion heading,
        Rigidbody board, PlayerAvatar rider)
    {
        Vector3 motion = to - from;
        float distance = motion.magnitude;
        if (distance <= 0.001f) return true;
        // Unlike DriveObstructed, any non-ignored hit blocks, whatever its normal.
        int count = Physics.BoxCastNonAlloc(from, BoardHalfSize, motion / distance, Hits,
            heading, distance, Obstacles, QueryTriggerInteraction.Ignore);
        return NoSweepHit(count, board, rider);
    }

    // Cast the rider's torso capsule through the same movement and check that
    // it fits at the end.
    internal static bool PassengerClear(Vector3 from, Vector3 to, Rigidbody board, PlayerAvatar rider)
    {
        Vector3 motion = to - from;
        float distance = motion.magnitude;
        if (distance > 0.001f)
        {
            Vector3 direction = motion / distance;
            int count = Physics.CapsuleCastNonAlloc(
                from + Vector3.up * PassengerBottom,
                from + Vector3.up * PassengerTop,
                PassengerRadius, direction, Hits, distance,
                Obstacles, QueryTriggerInteraction.Ignore);
            if (!NoSweepHit(count, board, rider)) return false;
        }
        return PassengerFits(to, board, rider);
    }

    private static bool PassengerFits(Vector3 to, Rigidbody board, PlayerAvatar rider)
    {
        int count = Physics.OverlapCapsuleNonAlloc(
            to + Vector3.up * PassengerBottom, to + Vector3.up * PassengerTop,
            PassengerRadius, Overlaps, Obstacles, QueryTriggerInteraction.Ignore);
        return NoOverlap(count, board, rider);
    }

    // Try each side of the board, then each end, for a clear spot with ground
    // below; only actual clearance may recover the rider.
    internal static bool TryDismount(
        Vector3 boardPosition, Quaternion rotation, Rigidbody board,
        PlayerAvatar rider, out Vector3 foot)
    {
        // The order is right, then left, then front, then back, and the first clear spot wins. The
        // sides are 0.73 out and the ends 1.18 out.
        Vector3 lateral = rotation * Vector3.right * 0.73f;
        if (TryStepOff(boardPosition, boardPosition + lateral, board, rider, out foot) ||
            TryStepOff(boardPosition, boardPosition - lateral, board, rider, out foot))
            return true;

        Vector3 end = rotation * Vector3.forward * 1.18f;
        return TryStepOff(boardPosition, boardPosition + end, board, rider, out foot) ||
            TryStepOff(boardPosition, boardPosition - end, board, rider, out foot);
    }

    // Permit the ordinary neighbouring standing floor, but cap the fall so a rim
    // contains something close enough for the player to move/jump away from.
    private static bool TryStepOff(
        Vector3 from, Vector3 to, Rigidbody board, PlayerAvatar rider, out Vector3 foot)
    {
        foot = default;
        if (!PassengerClear(from, to, board, rider) ||
            !TryGround(to + Vector3.up * 0.3f,
                2.815f, board, out RaycastHit ground))
            return false;
        // The foot is placed 0.08 above the floor.
        foot = ground.point + Vector3.up * 0.08f;
        return true;
    }

    private static bool NoOverlap(int count, Rigidbody board, PlayerAvatar rider)
    {
        // A full buffer may hide a blocking collider, so it counts as not fitting.
        if (count == Overlaps.Length) return false;
        for (int i = 0; i < count; i++)
            if (!Ignore(Overlaps[i], board, rider)) return false;
        return true;
    }

    private static bool NoSweepHit(int count, Rigidbody board, PlayerAvatar rider)
    {
        if (count == Hits.Length) return false;
        for (int i = 0; i < count; i++)
            if (!Ignore(Hits[i].collider, board, rider)) return false;
        return true;
    }

    private static bool Ignore(Collider collider, Rigidbody board, PlayerAvatar rider)
    {
        // A null collider and the board's own colliders are always ignored. Ignoring the rider's
        // hierarchy, the rider's held object and the local controller body also requires a rider.
        if (collider == null || (board != null && collider.attachedRigidbody == board))
            return true;
        if (rider == null) return false;
        if (collider.transform.IsChildOf(rider.transform)) return true;
        PhysGrabber grabber = rider.physGrabber;
        Rigidbody held = grabber != null && grabber.grabbed &&
            grabber.grabbedPhysGrabObject != null
                ? grabber.grabbedPhysGrabObject.rb : null;
        if (held != null && collider.attachedRigidbody == held) return true;
        // The local player controller's body is ignored only when the rider is the local player.
        return rider.isLocal && PlayerController.instance != null &&
            collider.attachedRigidbody == PlayerController.instance.rb;
    }
}
