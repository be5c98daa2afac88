/*
 * Models a four-slot magnet store and the numbers for firing what it holds. MagnetSlots keeps
 * parallel per-slot arrays of view id, size, insertion order and ball kind: indices 0 to 2 form
 * the Top row and index 3 is Front. Items enter through TryAdd or TryAddAt, can be compressed in
 * place into balls with TryCompress, and leave oldest-first through TryTakeOldestBall or
 * TryTakeOldestTopToFront, whose entry TryReinsert can put back with its original order.
 * MagnetShotRules turns a ball kind and upgrade levels into stamina cost, direct damage and flight
 * timing. MagnetShotLedger records, for one shot, which targets took the direct hit, the explosion
 * or both.
 */
using System;
using System.Collections.Generic;

namespace SynoRio.Roles
{
/// <summary>
/// Pure Magnet storage model. Top has three slots; Front has one. A medium takes
/// the Top centre only while Top is wholly empty and then blocks Top, as does a
/// large ball held there.
/// </summary>
internal sealed class MagnetSlots
{
    internal const int TopCapacity = 3;
    internal const int SlotCount = 4;

    /// <summary>
    /// Parallel arrays indexed by slot. A view id of 0 means no item. A slot counts as occupied
    /// when it has either a nonzero view id or a ball, because a compressed ball keeps view id 0.
    /// </summary>
    private readonly int[] viewIds = new int[SlotCount];
    private readonly int[] sizes = new int[SlotCount];
    /// <summary>
    /// Insertion sequence numbers taken from nextOrder. A lower value means older, and TryOldestTop
    /// and TryOldestBall pick the minimum. Empty slots hold 0.
    /// </summary>
    private readonly int[] orders = new int[SlotCount];
    private readonly int[] balls = new int[SlotCount];
    /// <summary>
    /// Next order to hand out. It starts at 1 so that 0 can mark an empty slot. TryReinsert and
    /// Replace raise it so that new items sort after the ones already kept.
    /// </summary>
    private int nextOrder = 1;

    internal int Count
    {
        get
        {
            var count = 0;
            for (var index = 0; index < SlotCount; index++) if (Occupied(index)) count++;
            return count;
        }
    }
    /// <summary>
    /// Only slot 0 is checked. A medium item or a large ball there fills the whole Top row, which
    /// is why TopCount reports 3 and FirstFreeTop finds nothing. A medium item in Front does not
    /// block.
    /// </summary>
    internal bool TopBlocked => (viewIds[0] != 0 && sizes[0] == (int)MagnetItemSize.Medium)
        || balls[0] == (int)MagnetBallKind.Large;
    internal int TopCount => TopBlocked ? TopCapacity : CountTop();
    internal bool TopFull => TopBlocked || CountTop() >= TopCapacity;
    internal bool FrontOccupied => viewIds[3] != 0;
    /// <summary>
    /// This check ignores size: it is true whenever a Top slot or Front is free, even when only Top
    /// has room and the item is large. CanAccept gives the per-size answer.
    /// </summary>
    internal bool HasRoom => (!TopBlocked && FirstFreeTop() >= 0) || !FrontOccupied;

    /// <summary>
    /// Mirrors NextSlot. A medium item needs either an empty Top row or a free Front; a CountTop of
    /// 0 also rules out a ball. A large item can only go to Front.
    /// </summary>
    internal bool CanAccept(MagnetItemSize size)
    {
        switch (size)
        {
            case MagnetItemSize.Small:
                return FirstFreeTop() >= 0 || !FrontOccupied;
            case MagnetItemSize.Medium:
                return CountTop() == 0 || !FrontOccupied;
            case MagnetItemSize.Large:
                return !FrontOccupied;
            default:
                return false;
        }
    }

    /// <summary>
    /// Picks the destination that TryAdd will use. A small item fills the lowest free Top index
    /// first, so with slots 0 and 2 taken it gets slot 1, and it falls back to Front. None means
    /// there is no room for that size.
    /// </summary>
    internal MagnetSlotKind NextSlot(MagnetItemSize size)
    {
        switch (size)
        {
            case MagnetItemSize.Small:
                var top = FirstFreeTop();
                return top >= 0 ? (MagnetSlotKind)top : FreeFront();
            case MagnetItemSize.Medium:
                return CountTop() == 0 ? MagnetSlotKind.Center : FreeFront();
            case MagnetItemSize.Large:
                return FreeFront();
            default:
                return MagnetSlotKind.None;
        }
    }

    internal bool TryAdd(int viewId, MagnetItemSize size, out MagnetSlotKind slot)
    {
        slot = MagnetSlotKind.None;
        // Duplicates are rejected, so a view id appears in at most one slot, which RemoveView and
        // Contains rely on.
        if (viewId == 0 || Contains(viewId) || !CanAccept(size)) return false;
        var destination = NextSlot(size);
        // TryAddAt repeats the placement check through CanStoreAt, so a destination it refuses
        // leaves the store unchanged.
        if (!TryAddAt(viewId, size, destination)) return false;
        slot = destination;
        return true;
    }

    internal bool TryAddAt(int viewId, MagnetItemSize size, MagnetSlotKind destination)
    {
        if (viewId == 0 || Contains(viewId) || !CanStoreAt(size, destination)) return false;
        var index = (int)destination;
        viewIds[index] = viewId;
        sizes[index] = (int)size;
        // Each new item gets a fresh, higher order, which makes it the newest for the oldest-first
        // queries.
        orders[index] = nextOrder++;
        balls[index] = (int)MagnetBallKind.None;
        return true;
    }

    /// <summary>
    /// Front takes any of the three sizes. In Top, large items never fit and nothing fits while Top
    /// is blocked. A medium item fits only in Center when no Top slot is occupied, and a small item
    /// fits in any free Top slot.
    /// </summary>
    internal bool CanStoreAt(MagnetItemSize size, MagnetSlotKind destination)
    {
        var index = (int)destination;
        if (index < 0 || index >= SlotCount || Occupied(index)) return false;
        if (destination == MagnetSlotKind.Front)
        {
            return size == MagnetItemSize.Small || size == MagnetItemSize.Medium ||
                size == MagnetItemSize.Large;
        }
        if (size == MagnetItemSize.Large || TopBlocked) return false;
        if (size == MagnetItemSize.Medium) return destination == MagnetSlotKind.Center && CountTop() == 0;
        return size == MagnetItemSize.Small;
    }

    /// <summary>
    /// Finds items only. Balls carry view id 0 and a view id of 0 is rejected here, so balls are
    /// removed through RemoveSlot instead.
    /// </summary>
    internal bool RemoveView(int viewId, out MagnetSlotKind slot)
    {
        slot = MagnetSlotKind.None;
        if (viewId == 0) return false;
        for (var index = 0; index < SlotCount; index++)
        {
            if (viewIds[index] != viewId) continue;
            slot = (MagnetSlotKind)index;
            ClearIndex(index);
            return true;
        }
        return false;
    }

    internal bool RemoveSlot(MagnetSlotKind slot)
    {
        var index = (int)slot;
        if (index < 0 || index >= SlotCount || !Occupied(index)) return false;
        ClearIndex(index);
        return true;
    }

    internal bool Contains(int viewId)
    {
        if (viewId == 0) return false;
        for (var index = 0; index < SlotCount; index++)
            if (viewIds[index] == viewId) return true;
        return false;
    }

    internal bool TryOldestTop(out MagnetSlotEntry entry) => TryOldestTop(null, out entry);

    /// <summary>
    /// Scans Top only and skips balls, since they have view id 0. The optional filter sees each
    /// candidate before the age test. When orders are equal, the lower index wins because the
    /// comparison is strict. Entries are built with ball kind None.
    /// </summary>
    internal bool TryOldestTop(Func<MagnetSlotEntry, bool> accept, out MagnetSlotEntry entry)
    {
        entry = default;
        var found = false;
        for (var index = 0; index < TopCapacity; index++)
        {
            if (viewIds[index] == 0) continue;
            var candidate = new MagnetSlotEntry((MagnetSlotKind)index, (MagnetItemSize)sizes[index],
                viewIds[index], orders[index], MagnetBallKind.None);
            if (accept != null && !accept(candidate)) continue;
            if (!found || candidate.Order < entry.Order)
            {
                entry = candidate;
                found = true;
            }
        }
        return found;
    }

    internal bool TryOldestBall(out MagnetSlotEntry entry)
    {
        entry = default;
        var found = false;
        for (var index = 0; index < TopCapacity; index++)
        {
            if (balls[index] == (int)MagnetBallKind.None) continue;
            // A ball has no view id. Its size field holds the visual size written by TryCompress
            // or Replace, not the size of the item it came from.
            var candidate = new MagnetSlotEntry((MagnetSlotKind)index, (MagnetItemSize)sizes[index],
                0, orders[index], (MagnetBallKind)balls[index]);
            if (!found || candidate.Order < entry.Order)
            {
                entry = candidate;
                found = true;
            }
        }
        return found;
    }

    internal bool TryTakeOldestBall(out MagnetSlotEntry entry)
    {
        if (!TryOldestBall(out entry)) return false;
        // Taking a ball frees its slot, so removing a large ball from slot 0 also lifts
        // TopBlocked.
        return RemoveSlot(entry.Slot);
    }

    internal bool TryTakeOldestTopToFront(out MagnetSlotEntry entry)
    {
        entry = default;
        // Front must be free before anything is removed, so a failure leaves the store unchanged.
        // The item is only removed here. The returned entry keeps its order, so TryReinsert(entry,
        // Front) can store it without making it look newer.
        if (FrontOccupied || !TryOldestTop(out var candidate) || !RemoveSlot(candidate.Slot)) return false;
        entry = candidate;
        return true;
    }

    internal bool TryReinsert(MagnetSlotEntry entry, MagnetSlotKind destination)
    {
        // Rejects balls, entries without an order, ids already present and slots that CanStoreAt
        // refuses.
        if (entry.ViewId == 0 || entry.IsBall || entry.Order <= 0 || Contains(entry.ViewId) ||
            !CanStoreAt(entry.Size, destination)) return false;
        var index = (int)destination;
        viewIds[index] = entry.ViewId;
        sizes[index] = (int)entry.Size;
        orders[index] = entry.Order;
        balls[index] = (int)MagnetBallKind.None;
        // Keeps later orders above the reinserted one. Reinserting order 7 while nextOrder is 5
        // sets nextOrder to 8; reinserting order 2 leaves it at 5.
        if (entry.Order >= nextOrder) nextOrder = entry.Order + 1;
        return true;
    }

    internal bool TryCompress(MagnetSlotEntry source, out MagnetSlotEntry ball)
    {
        ball = default;
        var index = (int)source.Slot;
        // The entry must still match the slot's current view id and order, so a stale entry from
        // an earlier query fails.
        if (index < 0 || index >= TopCapacity || source.IsBall || source.ViewId == 0 ||
            viewIds[index] != source.ViewId || orders[index] != source.Order) return false;

        var size = (MagnetItemSize)sizes[index];
        if (size != MagnetItemSize.Small && size != MagnetItemSize.Medium) return false;
        var ballKind = BallFor(size);
        // A medium item becomes a large ball, which blocks Top, so this is allowed only at slot 0
        // and only when that item is the sole Top occupant. Large items were already rejected
        // above.
        if (ballKind == MagnetBallKind.Large && (index != 0 || CountTop() != 1)) return false;

        var order = orders[index];
        var visualSize = BallVisualSize(ballKind);
        // The slot keeps its order, so the ball's age counts from when the item was first added.
        // View id 0 together with a set ball is how a compressed slot reads as occupied.
        viewIds[index] = 0;
        sizes[index] = (int)visualSize;
        orders[index] = order;
        balls[index] = (int)ballKind;
        ball = new MagnetSlotEntry((MagnetSlotKind)index, visualSize, 0, order, ballKind);
        return true;
    }

    internal static MagnetBallKind BallFor(MagnetItemSize size)
    {
        // Any size other than Small maps to a large ball. TryCompress only passes Small or Medium.
        return size == MagnetItemSize.Small ? MagnetBallKind.Small : MagnetBallKind.Large;
    }

    internal static MagnetItemSize BallVisualSize(MagnetBallKind ball)
    {
        return ball == MagnetBallKind.Small ? MagnetItemSize.Small : MagnetItemSize.Large;
    }

    internal MagnetBallKind BallAt(MagnetSlotKind slot)
    {
        var index = (int)slot;
        return index < 0 || index >= SlotCount ? MagnetBallKind.None : (MagnetBallKind)balls[index];
    }

    internal MagnetSlotEntry? At(MagnetSlotKind slot)
    {
        var index = (int)slot;
        if (index < 0 || index >= SlotCount || !Occupied(index)) return null;
        return new MagnetSlotEntry((MagnetSlotKind)index, (MagnetItemSize)sizes[index],
            viewIds[index], orders[index], (MagnetBallKind)balls[index]);
    }

    internal int ViewIdAt(MagnetSlotKind slot)
    {
        var index = (int)slot;
        return index < 0 || index >= SlotCount ? 0 : viewIds[index];
    }

    internal IReadOnlyList<MagnetSlotEntry> Snapshot()
    {
        // Lists occupied slots, balls included, in index order, so Top comes before Front.
        var result = new List<MagnetSlotEntry>(Count);
        for (var index = 0; index < SlotCount; index++)
        {
            if (Occupied(index))
                result.Add(new MagnetSlotEntry((MagnetSlotKind)index, (MagnetItemSize)sizes[index],
                    viewIds[index], orders[index], (MagnetBallKind)balls[index]));
        }
        return result;
    }

    internal void Clear()
    {
        for (var index = 0; index < SlotCount; index++) ClearIndex(index);
        // Numbering restarts at 1 because no slot holds an order any more.
        nextOrder = 1;
    }

    internal bool Replace(int[] incomingViewIds, int[] incomingSizes, int[] incomingOrders)
    {
        return Replace(incomingViewIds, incomingSizes, incomingOrders, null);
    }

    internal bool Replace(int[] incomingViewIds, int[] incomingSizes, int[] incomingOrders,
        int[] incomingBalls)
    {
        // Validates the full incoming state before writing any of it, so a rejected call leaves
        // the store as it was. The overload without balls treats every slot as holding no ball.
        if (incomingViewIds == null || incomingSizes == null || incomingOrders == null ||
            incomingViewIds.Length != SlotCount || incomingSizes.Length != SlotCount ||
            incomingOrders.Length != SlotCount || (incomingBalls != null && incomingBalls.Length != SlotCount))
            return false;

        var seen = new HashSet<int>();
        var mediumSlot = -1;
        var largeSlot = -1;
        var maximumOrder = 0;
        for (var index = 0; index < SlotCount; index++)
        {
            var viewId = incomingViewIds[index];
            var size = incomingSizes[index];
            var order = incomingOrders[index];
            var ball = incomingBalls != null ? incomingBalls[index] : (int)MagnetBallKind.None;
            if (ball != (int)MagnetBallKind.None)
            {
                // A ball must have view id 0, a defined kind, a Top index and a positive order.
                // Its size must equal BallVisualSize, so a small ball must be stored with size
                // Small.
                if (viewId != 0 || !Enum.IsDefined(typeof(MagnetBallKind), ball) ||
                    index >= TopCapacity || order <= 0) return false;
                var ballKind = (MagnetBallKind)ball;
                if (size != (int)BallVisualSize(ballKind)) return false;
                if (ballKind == MagnetBallKind.Large)
                {
                    // Allows at most one large ball, and only at slot 0, which matches what
                    // TryCompress can produce.
                    if (index != 0 || largeSlot >= 0) return false;
                    largeSlot = index;
                }
                maximumOrder = Math.Max(maximumOrder, order);
                continue;
            }
            if (viewId == 0)
            {
                // An empty slot must look exactly as ClearIndex leaves it: size Small and order 0.
                if (size != (int)MagnetItemSize.Small || order != 0) return false;
                continue;
            }
            // Item ids must be positive and unique across slots, and sizes must be defined. Orders
            // must be positive but may repeat.
            if (viewId <= 0 || !Enum.IsDefined(typeof(MagnetItemSize), size) || order <= 0 ||
                !seen.Add(viewId)) return false;
            var itemSize = (MagnetItemSize)size;
            if (itemSize == MagnetItemSize.Medium)
            {
                // A medium item may sit in Top only at slot 0, and it is allowed in Front. Other
                // non-small sizes are accepted only in Front.
                if (index != 0 && index < TopCapacity) return false;
                if (index == 0) mediumSlot = index;
            }
            else if (index < TopCapacity && itemSize != MagnetItemSize.Small) return false;
            maximumOrder = Math.Max(maximumOrder, order);
        }
        // A medium item in Top blocks the row, so slots 1 and 2 must hold neither an item nor a
        // ball.
        if (mediumSlot >= 0 && (incomingViewIds[1] != 0 || incomingViewIds[2] != 0 ||
            (incomingBalls != null && (incomingBalls[1] != 0 || incomingBalls[2] != 0)))) return false;
        if (largeSlot >= 0)
        {
            for (var index = 0; index < TopCapacity; index++)
            {
                if (index == largeSlot) continue;
                var ball = incomingBalls != null ? incomingBalls[index] : 0;
                if (incomingViewIds[index] != 0 || ball != (int)MagnetBallKind.None) return false;
            }
        }

        for (var index = 0; index < SlotCount; index++)
        {
            viewIds[index] = incomingViewIds[index];
            sizes[index] = incomingSizes[index];
            orders[index] = incomingOrders[index];
            balls[index] = incomingBalls != null ? incomingBalls[index] : (int)MagnetBallKind.None;
        }
        // For orders 3, 0, 0 and 5 this sets nextOrder to 6, so the next TryAddAt produces the
        // newest entry.
        nextOrder = maximumOrder + 1;
        return true;
    }

    private bool Occupied(int index)
    {
        return viewIds[index] != 0 || balls[index] != (int)MagnetBallKind.None;
    }

    private int CountTop()
    {
        var count = 0;
        for (var index = 0; index < TopCapacity; index++) if (Occupied(index)) count++;
        return count;
    }

    private int FirstFreeTop()
    {
        if (TopBlocked) return -1;
        for (var index = 0; index < TopCapacity; index++)
            if (!Occupied(index)) return index;
        return -1;
    }

    private MagnetSlotKind FreeFront()
    {
        return FrontOccupied ? MagnetSlotKind.None : MagnetSlotKind.Front;
    }

    /// <summary>
    /// This is the empty-slot shape that Replace also requires: view id 0, size Small, order 0 and
    /// no ball.
    /// </summary>
    private void ClearIndex(int index)
    {
        viewIds[index] = 0;
        sizes[index] = (int)MagnetItemSize.Small;
        orders[index] = 0;
        balls[index] = (int)MagnetBallKind.None;
    }
}

/// <summary>
/// Pure timing, cost and damage rules for the Magnet cannon.
/// </summary>
internal static class MagnetShotRules
{
    internal const float ChargeSeconds = 0.5f;
    internal const float SmallStaminaCost = 10f;
    internal const float LargeStaminaCost = 20f;
    internal const float Range = 60f;
    internal const float Speed = 55f;
    internal const float SmallRadius = 0.12f;
    internal const float LargeRadius = 0.2f;
    internal const float ShotOriginTolerance = 6f;
    internal const float MinDirectionMagnitude = 0.1f;
    internal const float MaxDirectionMagnitude = 10f;
    internal const int SmallDirectDamage = 50;
    internal const int LargeDirectDamage = 100;
    internal const int ExplosionDamage = 50;
    // META power adds exactly one tenth of the base damage per level.
    internal const int DirectDamageBonusPercentPerLevel = 10;
    internal const float ExplosionVisualSize = 1f;
    internal const float ExplosionRadiusFallback = 3f;

    internal static float StaminaCost(MagnetBallKind ball, float efficiencyPercent = 0f)
    {
        // Base cost is 10 for small balls and 20 for large ones, scaled by
        // MagnetMath.EfficiencyCostFactor of the efficiency percent.
        return (ball == MagnetBallKind.Large ? LargeStaminaCost : SmallStaminaCost) *
            MagnetMath.EfficiencyCostFactor(efficiencyPercent);
    }

    internal static int DirectDamage(MagnetBallKind ball, int powerLevel = 0)
    {
        var basic = ball == MagnetBallKind.Large ? LargeDirectDamage : SmallDirectDamage;
        var level = RoleUpgradeProgression.EffectiveLevel(powerLevel,
            DirectDamageBonusPercentPerLevel);
        // Integer bonus of basic × level × 10, divided by LargeDirectDamage, which supplies the
        // divisor of 100. At effective level 3, a small ball deals 50 + 50*3*10/100 = 65 and a
        // large one 130. Division truncates.
        return basic + basic * level * DirectDamageBonusPercentPerLevel / LargeDirectDamage;
    }
    internal static bool Explodes(MagnetBallKind ball) => ball == MagnetBallKind.Large;

    internal static float FlightDuration(float distance)
    {
        // A non-positive distance still gives a 0.05 second flight. Otherwise the time is distance
        // over 55, so a full 60 range takes about 1.09 seconds.
        return distance <= 0f ? 0.05f : distance / Speed;
    }

    internal static bool UsableDirectionMagnitude(float magnitude)
    {
        // Both bounds are inclusive, so magnitudes of exactly 0.1 and 10 pass.
        return magnitude >= MinDirectionMagnitude && magnitude <= MaxDirectionMagnitude;
    }

    internal static bool WithinOriginTolerance(float distanceSquared)
    {
        const float Tolerance = ShotOriginTolerance;
        // Takes a squared distance and compares it with 6 squared, which is 36, so callers need no
        // square root.
        return distanceSquared <= Tolerance * Tolerance;
    }

}

/// <summary>
/// Records, per target of one shot, whether it took a direct hit, the explosion,
/// or both, and the damage each of these deals.
/// </summary>
internal sealed class MagnetShotLedger
{
    /// <summary>
    /// Bit flags combined per target, so a target with both kinds of hit stores the value 3.
    /// </summary>
    private const int DirectFlag = 1;
    private const int ExplosionFlag = 2;

    private readonly int directDamage;
    private readonly Dictionary<int, int> flags = new Dictionary<int, int>();

    internal MagnetShotLedger(int directDamage)
    {
        this.directDamage = directDamage;
    }

    internal void AddDirect(int targetId)
    {
        if (targetId == 0) return;
        // OR-ing makes repeats harmless: a direct hit recorded twice still counts once. Target 0
        // is never stored.
        flags[targetId] = flags.GetValueOrDefault(targetId) | DirectFlag;
    }

    internal void AddExplosion(int targetId)
    {
        if (targetId == 0) return;
        flags[targetId] = flags.GetValueOrDefault(targetId) | ExplosionFlag;
    }

    internal int DirectDamageFor(int targetId)
    {
        // Direct damage is fixed per ledger by the constructor value, and explosion damage is
        // ExplosionDamage, 50. With a direct damage of 100, a target hit both ways totals 150 in
        // TotalFor.
        return targetId != 0 && (flags.GetValueOrDefault(targetId) & DirectFlag) != 0 ? directDamage : 0;
    }

    internal int ExplosionDamageFor(int targetId)
    {
        return targetId != 0 && (flags.GetValueOrDefault(targetId) & ExplosionFlag) != 0 ? MagnetShotRules.ExplosionDamage : 0;
    }

    internal int TotalFor(int targetId) => DirectDamageFor(targetId) + ExplosionDamageFor(targetId);
    /// <summary>
    /// A live key view of every nonzero target recorded, so it also shows additions made after it
    /// is read.
    /// </summary>
    internal IReadOnlyCollection<int> Targets => flags.Keys;
}
}
