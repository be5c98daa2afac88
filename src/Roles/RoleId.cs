namespace SynoRio.Roles;

/// <summary>
/// A role's id is its index in LobbyRoleChoice.Names and crosses the network as int. Index 5 is
/// the empty slot there and stays undefined here.
/// </summary>
internal enum RoleId
{
    None = 0,
    Runner = 1,
    Tank = 2,
    Gambler = 3,
    Strongman = 4,
    Athlete = 6,
    Mage = 7,
    Reaper = 8,
    Scout = 9,
    Regular = 10,
    Engineer = 11,
    Magnet = 12
}
