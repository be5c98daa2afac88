// Stand-in for the game's own classes (R.E.P.O., Assembly-CSharp, global namespace).
// Declarations (kind, base type, nested enums); the members are in the other files of this folder.
using UnityEngine;
using Photon.Pun;

public partial class Aim : MonoBehaviour
{
    public enum State { Default, Battle, LocalMapToggle }
}
public partial class AssetManager : MonoBehaviour { }
public partial class AudioManager : MonoBehaviour { }
public partial class ChatManager : MonoBehaviour { }
public partial class ColorPresets : ScriptableObject { }
public partial class CosmeticWorldObject : MonoBehaviour { }
public partial class CosmeticWorldObjectUI : MonoBehaviour { }
public partial class CosmeticWorldObjectUIElement : MonoBehaviour { }
public partial class DebugCommandHandler : MonoBehaviour { }
public partial class Enemy : MonoBehaviour { }
public partial class EnemyAttackStuckPhysObject : MonoBehaviour { }
public partial class EnemyBang : MonoBehaviour
{
    public enum State { Attach, Hug, Idle }
}
public partial class EnemyBeamer : MonoBehaviour
{
    public enum State { Charge, Idle, Melee, MeleeAttack, Move, MoveBack }
}
public partial class EnemyDirector : MonoBehaviour { }
public partial class EnemyFloater : MonoBehaviour
{
    public enum State { Attach, Idle, Investigate, Leave, Patrol, PlayerFollow, RoamTarget, Roaming }
}
public partial class EnemyGnome : MonoBehaviour
{
    public enum State { Attack, AttackReady, Idle, Roam, Spawn, Spot, Stun, Walk, WindUp }
}
public partial class EnemyGnomeAnim : MonoBehaviour { }
public partial class EnemyGnomeDirector : MonoBehaviour { }
public partial class EnemyHeadGrabber : MonoBehaviour
{
    public enum State { Drool, Fight, Hug, Normal, Wander }
}
public partial class EnemyHealth : MonoBehaviour { }
public partial class EnemyHeartHugger : MonoBehaviour { }
public partial class EnemyHeartHuggerGasGuider : MonoBehaviour { }
public partial class EnemyHidden : MonoBehaviour
{
    public enum State { Leave }
}
public partial class EnemyHunter : MonoBehaviour
{
    public enum State { Investigate, Leave, PlayerFollow, RoamTarget, Roaming }
}
public partial class EnemyJump : MonoBehaviour { }
public partial class EnemyNavMeshAgent : MonoBehaviour { }
public partial class EnemyOogly : MonoBehaviour
{
    public enum State { Idle }
}
public partial class EnemyParent : MonoBehaviour { }
public partial class EnemyRigidbody : MonoBehaviour { }
public partial class EnemyRobe : MonoBehaviour
{
    public enum State { Firing, Hunt, Idle, Investigate, Leave, StuckAttack, Wander }
}
public partial class EnemyRunner : MonoBehaviour
{
    public enum State { Chase, Idle, Leave, Patrol, Scanning, SpawnRun, StuckAttack }
}
public partial class EnemyShadow : MonoBehaviour
{
    public enum State { Darkness, Idle, Resting, StuckAttack }
}
public partial class EnemySlowMouth : MonoBehaviour { }
public partial class EnemySlowWalker : MonoBehaviour
{
    public enum State { Attack, Idle, Look, Notice, Resting, StuckAttack, Wander }
}
public partial class EnemySpinny : MonoBehaviour { }
public enum EnemyState { None, Spawn, Roaming, ChasePrepare, Chase, ChaseSlow, ChaseEnd, Investigate, LookUnder, Sneak, Stunned, Despawn }
public partial class EnemyStateInvestigate : MonoBehaviour { }
public partial class EnemyStateStunned : MonoBehaviour { }
public partial class EnemyThinMan : MonoBehaviour
{
    public enum State { Damage, Despawn }
}
public partial class EnemyTick : MonoBehaviour { }
public partial class EnemyTickHealAura : MonoBehaviour { }
public partial class EnemyTricycle : MonoBehaviour
{
    public enum State { Attack, Charge, ChargeAttack, Idle, Investigate, Leave, Patrol, Search }
}
public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }
public partial class EnemyValuable : MonoBehaviour { }
public partial class EnemyVision : MonoBehaviour { }
public partial class EnergyUI : MonoBehaviour { }
public partial class ExtractionPoint : MonoBehaviour
{
    public enum State { Complete, ManualCompleteSetup, OverchargeWait, ValuableCheckOld }
}
public partial class FloaterAttackLogic : MonoBehaviour { }
public partial class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }
}
public partial class HUD : MonoBehaviour { }
public partial class HurtCollider : MonoBehaviour
{
    public enum HitType { Enemy, Player }
}
public enum InputKey { Jump, Grab, Rotate, Push, Pull, Crouch, Sprint, Map, Chat, Menu, Inventory1, Inventory2, Inventory3, Interact, Tumble, Forward, Backward, Left, Right }
public partial class InputManager : MonoBehaviour { }
public partial class Inventory : MonoBehaviour { }
public partial class InventorySpot : MonoBehaviour { }
public partial class Item : ScriptableObject { }
public partial class ItemAttributes : MonoBehaviour { }
public partial class ItemBattery : MonoBehaviour { }
public partial class ItemCartCannon : MonoBehaviour { }
public partial class ItemEquippable : MonoBehaviour { }
public partial class ItemGun : MonoBehaviour { }
public partial class ItemGunBullet : MonoBehaviour { }
public partial class ItemHealthPack : MonoBehaviour { }
public partial class ItemInfoUI : MonoBehaviour { }
public partial class ItemMelee : MonoBehaviour
{
    public enum State { Impact }
}
public partial class ItemStaffTorque : MonoBehaviour { }
public partial class ItemStaffVoid : MonoBehaviour { }
public partial class ItemStaffZeroGravity : MonoBehaviour { }
public partial class ItemToggle : MonoBehaviour { }
public partial class ItemUpgrade : MonoBehaviour { }
public partial class ItemUpgradePlayerTumbleWingsLogic : MonoBehaviour { }
public partial class ItemValuableBox : MonoBehaviour { }
public partial class ItemVehicle : MonoBehaviour { }
public partial class LevelGenerator : MonoBehaviour { }
public partial class LevitationSphere : MonoBehaviour { }
public partial class LoadingUI : MonoBehaviour { }
public partial class Map : MonoBehaviour { }
public partial class MapCustom : MonoBehaviour { }
public partial class MapCustomEntity : MonoBehaviour { }
public partial class MapToolController : MonoBehaviour { }
public partial class MenuButton : MonoBehaviour { }
public partial class MenuManager : MonoBehaviour { }
public partial class MenuPage : MonoBehaviour
{
    public enum PageState { Opening, Active, Closing }
}
public partial class MenuPageLobby : MonoBehaviour { }
public partial class MenuPlayerListed : MonoBehaviour { }
public partial class MenuTextInput : MonoBehaviour { }
public partial class MoonUI : MonoBehaviour
{
    public enum State { Normal }
}
public partial class MuseumLaserLogic : MonoBehaviour { }
public partial class NotValuableObject : MonoBehaviour { }
public partial class ParticlePrefabExplosion : MonoBehaviour { }
public partial class PhysAttribute : ScriptableObject { }
public partial class PhysGrabCart : MonoBehaviour { }
public partial class PhysGrabHinge : MonoBehaviour { }
public partial class PhysGrabObject : MonoBehaviour { }
public partial class PhysGrabObjectBoxCollider : MonoBehaviour { }
public partial class PhysGrabObjectCollider : MonoBehaviour { }
public partial class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public enum ImpactState { Light, Medium, Heavy }
}
public partial class PhysGrabber : MonoBehaviour
{
    public enum GrabState { Inactive, Grab, Climb }
}
public partial class PlayerAvatar : MonoBehaviour { }
public partial class PlayerAvatarCollision : MonoBehaviour { }
public partial class PlayerAvatarTalkAnimation : MonoBehaviour { }
public partial class PlayerAvatarVisuals : MonoBehaviour { }
public partial class PlayerCollision : MonoBehaviour { }
public partial class PlayerCollisionController : MonoBehaviour { }
public partial class PlayerCollisionStand : MonoBehaviour { }
public partial class PlayerController : MonoBehaviour { }
public partial class PlayerDeathHead : MonoBehaviour { }
public partial class PlayerHealth : MonoBehaviour { }
public partial class PlayerLocalCamera : MonoBehaviour { }
public partial class PlayerPhysPusher : MonoBehaviour { }
public partial class PlayerTumble : MonoBehaviour { }
public partial class PlayerVisionTarget : MonoBehaviour { }
public partial class PlayerVoiceChat : MonoBehaviour { }
public partial class PunManager : MonoBehaviourPun { }
public partial class RoomVolume : MonoBehaviour { }
public partial class RoomVolumeCheck : MonoBehaviour { }
public partial class RoundDirector : MonoBehaviour { }
public partial class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal }
}
public partial class SemiAffect : MonoBehaviour { }
public partial class SemiAreaOfEffect : MonoBehaviour { }
public partial class SemiFunc : MonoBehaviour
{
    public enum Rarity { Common, Rare, UltraRare, Uncommon }
    public enum itemType { cart_laser, grenade, gun, item_upgrade, melee, mine }
    public enum itemVolume { Backpack, PowerCrystal, Small, VeryTiny, Zero, healthPack, medium, power_crystal, small, upgrade }
}
public partial class SemiLaser : MonoBehaviour { }
public partial class ShopKeeper : MonoBehaviour { }
public partial class ShopManager : MonoBehaviour { }
public partial class SlowWalkerAttack : MonoBehaviour { }
public partial class Sound { }
public partial class SpectateCamera : MonoBehaviour { }
public partial class StatsManager : MonoBehaviour { }
public partial class StatsUI : MonoBehaviour { }
public partial class SurplusValuable : MonoBehaviour { }
public partial class TruckSafetySpawnPoint : MonoBehaviour { }
public partial class UpgradeStand : MonoBehaviour { }
public partial class ValuableDirector : MonoBehaviour
{
    public partial class CosmeticWorldObjectSetup { }
}
public partial class ValuableDiscover : MonoBehaviour { }
public partial class ValuableDiscoverGraphic : MonoBehaviour
{
    public enum State { Normal }
}
public partial class ValuableObject : MonoBehaviour { }
public partial class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
}
public partial class ValuableWizardStaff : MonoBehaviour { }
public partial class Value : ScriptableObject { }
public partial class VehicleUI : MonoBehaviour { }
public partial class WorldSpaceUIValue : MonoBehaviour { }
