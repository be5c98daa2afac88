namespace SynoRio.Roles;

/// <summary>
/// The value is the slot's index in MagnetSlots: the three Top places in the order the HUD builds
/// them, then Front. None lies outside 0..3.
/// </summary>
internal enum MagnetSlotKind
{
    None = -1,
    Center = 0,
    Left = 1,
    Right = 2,
    Front = 3
}
