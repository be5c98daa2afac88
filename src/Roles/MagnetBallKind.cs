namespace SynoRio.Roles;

/// <summary>
/// Packed into two bits per slot for the slot RPC, so every value lies in 0..3; a slot without a
/// ball holds None.
/// </summary>
internal enum MagnetBallKind
{
    None = 0,
    Small = 1,
    Large = 2
}
