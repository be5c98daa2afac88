namespace SynoRio.Roles;

/// <summary>
/// What MagnetTargeting.Probe reads from an item, for the pure rules in MagnetLootRules.
/// </summary>
internal struct MagnetItemFacts
{
    internal bool HasDeathHead;
    internal bool LiveDeathHead;
    internal bool Cosmetic;
    internal bool BrokenHinge;
    internal bool HealthPackPresent;
    internal bool HealthPackUsed;
    internal bool HasItemAttributes;
    internal bool AttributesHealthPack;
    internal bool JunkHasHealth;
    internal bool HasItemEquippable;
    internal bool Valuable;
    internal bool NonValuable;
    internal ValuableVolume.Type Volume;
    internal bool HasItem;
    internal SemiFunc.itemVolume ItemVolume;
}
