namespace SynoRio.Roles;

/// <summary>
/// Stored and sent as int. An empty slot holds 0, so Small must stay 0.
/// </summary>
internal enum MagnetItemSize
{
    Small = 0,
    Medium = 1,
    Large = 2
}
