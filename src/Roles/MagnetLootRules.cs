/*
 * Classifies an object for the magnet from the flags in MagnetItemFacts: shop gear, auto junk,
 * compressible, manual target, and a size bucket. The rules build on each other. IsUsedHealthPack
 * feeds IsShopGear, which in turn feeds IsAutoJunk, CanCompress and Size. Death heads and
 * cosmetics are ruled out of gear, junk and compression before anything else. Sizes come from the
 * valuable volume or the item volume enum.
 */
namespace SynoRio.Roles;

internal static class MagnetLootRules
{
    internal const float CompressStaminaCost = 10f;

    /// <summary>
    /// Energy of exactly 10 is enough.
    /// </summary>
    internal static bool HasCompressStamina(float energy) => energy >= CompressStaminaCost;

    internal static bool IsMagnetExcluded(bool mineCart, bool breakableFloorOwner) =>
        mineCart || breakableFloorOwner;

    internal static bool IsUsedHealthPack(in MagnetItemFacts facts)
    {
        // A pack counts as used either through its own component flags or when attributes mark it
        // as a health pack and the junk has health.
        if (facts.HealthPackPresent && facts.HealthPackUsed) return true;
        return facts.AttributesHealthPack && facts.JunkHasHealth;
    }

    internal static bool IsShopGear(in MagnetItemFacts facts)
    {
        // A used health pack is never gear, even though it has item attributes.
        if (facts.HasDeathHead || facts.Cosmetic || IsUsedHealthPack(facts)) return false;
        return facts.HasItemAttributes || facts.HasItemEquippable || (facts.HealthPackPresent && !facts.HealthPackUsed);
    }

    internal static bool IsAutoJunk(in MagnetItemFacts facts)
    {
        if (facts.HasDeathHead || facts.Cosmetic || facts.Valuable) return false;
        if (IsUsedHealthPack(facts)) return true;
        // Valuables are never auto junk, while used health packs always are.
        return !IsShopGear(facts) && (facts.NonValuable || facts.BrokenHinge);
    }

    internal static MagnetItemSize Size(in MagnetItemFacts facts)
    {
        // Order decides the result: cosmetic is Large, a live death head is Medium, auto junk is
        // Small at any volume, valuables go by volume, and an object with no item is Large.
        if (facts.Cosmetic) return MagnetItemSize.Large;
        if (facts.LiveDeathHead) return MagnetItemSize.Medium;
        if (IsAutoJunk(facts)) return MagnetItemSize.Small;
        if (facts.Valuable) return ValuableSize(facts.Volume);
        if (!facts.HasItem) return MagnetItemSize.Large;
        return GearSize(facts.ItemVolume);
    }

    /// <summary>
    /// Compressible means a used health pack, or a non-gear valuable, non-valuable or broken hinge,
    /// never a death head or cosmetic.
    /// </summary>
    internal static bool CanCompress(in MagnetItemFacts facts) =>
        !facts.HasDeathHead && !facts.Cosmetic &&
        (IsUsedHealthPack(facts) || (!IsShopGear(facts) && (facts.Valuable || facts.NonValuable || facts.BrokenHinge)));

    /// <summary>
    /// A valuable qualifies: it is compressible but never auto junk.
    /// </summary>
    internal static bool IsManualTarget(in MagnetItemFacts facts) =>
        !IsAutoJunk(facts) && CanCompress(facts);

    /// <summary>
    /// An order of zero or less, or a view ID of zero, never matches, even against an empty stored
    /// entry.
    /// </summary>
    internal static bool IsRequestedAutoTarget(MagnetSlotEntry stored, int order, int viewId) =>
        order > 0 && viewId != 0 && stored.Order == order && stored.ViewId == viewId;

    internal static MagnetItemSize ValuableSize(ValuableVolume.Type volume) => volume switch
    {
        ValuableVolume.Type.Tiny or ValuableVolume.Type.Small => MagnetItemSize.Small,
        ValuableVolume.Type.Medium => MagnetItemSize.Medium,
        _ => MagnetItemSize.Large
    };

    /// <summary>
    /// Power crystals, upgrades and health packs all count as Small; any unlisted volume is Large.
    /// </summary>
    internal static MagnetItemSize GearSize(SemiFunc.itemVolume volume) => volume switch
    {
        SemiFunc.itemVolume.small or SemiFunc.itemVolume.power_crystal or SemiFunc.itemVolume.upgrade or SemiFunc.itemVolume.healthPack => MagnetItemSize.Small,
        SemiFunc.itemVolume.medium => MagnetItemSize.Medium,
        _ => MagnetItemSize.Large
    };
}
