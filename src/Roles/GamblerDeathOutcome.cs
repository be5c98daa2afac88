namespace SynoRio.Roles;

/// <summary>
/// What a death roll does. It travels in the roll's reward field, which must not be negative.
/// </summary>
internal enum GamblerDeathOutcome
{
    Die = 0,
    Revive = 1,
    RestartLevel = 2,
    SpendLifeInPlace = 3
}
