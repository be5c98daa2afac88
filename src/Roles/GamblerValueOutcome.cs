namespace SynoRio.Roles;

/// <summary>How a valuable's value roll ended; None while it has not been rolled.</summary>
internal enum GamblerValueOutcome
{
    None,
    Win,
    Loss
}
