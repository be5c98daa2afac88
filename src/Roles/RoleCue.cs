namespace SynoRio.Roles;

/// <summary>
/// Ability sounds, sent over the network as int. Each has its clip in RoleAudio, except
/// CargoRetrieve, which plays the CargoStore clip at a higher pitch.
/// </summary>
internal enum RoleCue
{
    RunnerDodge,
    TankItemLock,
    TankShield,
    GamblerCoin,
    GamblerOops,
    GamblerDice,
    CargoStore,
    CargoRetrieve,
    AthleteRush,
    MageHealLoop,
    Restore,
    MageFlight,
    ReaperSoul,
    ReaperRevive,
    ReaperDeathHeal,
    ScoutSensor,
    ScoutPredator,
    EngineerRepair,
    EngineerChargeDone,
    Upgrade,
    RunnerTransferSpeed,
    RunnerTransferStamina,
    AthleteSecondWind,
    AthleteWallJump,
    StrongmanInspiration,
    MagnetCompress,
    MagnetImpact,
    MagnetShot,
    MagnetLevitation
}
