namespace SynoRio.Roles;

/// <summary>
/// The outcome of the Gambler's D12 (GamblerDice.RoleOutcome); each value equals its face.
/// None means no roll and is the default.
/// </summary>
internal enum GamblerRoll
{
    None = 0,
    Death = 1,
    DoubleQuota = 2,
    ShatterNegative = 3,
    HalfStats = 4,
    DoubleCooldown = 5,
    Reroll = 6,
    TeamSpeed = 7,
    FullHeal = 8,
    ExtraLife = 9,
    DoubleStats = 10,
    MoneyBag = 11,
    Cosmetic = 12
}
