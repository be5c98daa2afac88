namespace SynoRio.Roles;

/// <summary>
/// The Scout's two senses. ScoutSenseRelay indexes its two-long arrays by the value and sends it
/// as int.
/// </summary>
public enum ScoutSense
{
    Treasure = 0,
    Predator = 1
}
