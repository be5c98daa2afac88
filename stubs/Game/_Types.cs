// Stand-in for the game's own classes (R.E.P.O., Assembly-CSharp, global namespace).
// Skeleton: declarations only; members are filled in the files of this folder.
using UnityEngine;
using Photon.Pun;

public class Aim : MonoBehaviour
{
    public enum State { Battle, LocalMapToggle }
}
public class AssetManager : MonoBehaviour { }
public class AudioManager : MonoBehaviour { }
public class BreakableFloor : MonoBehaviour { }
public class ChatManager : MonoBehaviour { }
public class ColorPresets : ScriptableObject { }
public class CosmeticWorldObject : MonoBehaviour { }
public class CosmeticWorldObjectUI : MonoBehaviour { }
public class CosmeticWorldObjectUIElement : MonoBehaviour { }
public class DebugCommandHandler : MonoBehaviour { }
public class Enemy : MonoBehaviour { }
public class EnemyAttackStuckPhysObject : MonoBehaviour { }
public class EnemyBang : MonoBehaviour
{
    public enum State { Attach, Hug, Idle }
}
public class EnemyBeamer : MonoBehaviour
{
    public enum State { Charge, Idle, Melee, MeleeAttack, Move, MoveBack }
}
public class EnemyDirector : MonoBehaviour { }
public class EnemyFloater : MonoBehaviour
{
    public enum State { Attach, Idle, Investigate, Leave, Patrol, PlayerFollow, RoamTarget, Roaming }
}
public class EnemyGnome : MonoBehaviour
{
    public enum State { Attack, AttackReady, Idle, Roam, Spawn, Spot, Stun, Walk, WindUp }
}
public class EnemyGnomeAnim : MonoBehaviour { }
public class EnemyGnomeDirector : MonoBehaviour { }
public class EnemyHeadGrabber : MonoBehaviour
{
    public enum State { Drool, Fight, Hug, Normal, Wander }
}
public class EnemyHealth : MonoBehaviour { }
public class EnemyHeartHugger : MonoBehaviour { }
public class EnemyHeartHuggerGasGuider : MonoBehaviour { }
public class EnemyHidden : MonoBehaviour
{
    public enum State { Leave }
}
public class EnemyHunter : MonoBehaviour
{
    public enum State { Investigate, Leave, PlayerFollow, RoamTarget, Roaming }
}
public class EnemyJump : MonoBehaviour { }
public class EnemyNavMeshAgent : MonoBehaviour { }
public class EnemyOogly : MonoBehaviour
{
    public enum State { Idle }
}
public class EnemyParent : MonoBehaviour { }
public class EnemyRigidbody : MonoBehaviour { }
public class EnemyRobe : MonoBehaviour
{
    public enum State { Firing, Hunt, Idle, Investigate, Leave, StuckAttack, Wander }
}
public class EnemyRunner : MonoBehaviour
{
    public enum State { Chase, Idle, Leave, Patrol, Scanning, SpawnRun, StuckAttack }
}
public class EnemySetup : ScriptableObject { }
public class EnemyShadow : MonoBehaviour
{
    public enum State { Darkness, Idle, Resting, StuckAttack }
}
public class EnemySlowMouth : MonoBehaviour { }
public class EnemySlowWalker : MonoBehaviour
{
    public enum State { Attack, Idle, Look, Notice, Resting, StuckAttack, Wander }
}
public class EnemySnatcher : MonoBehaviour { }
public class EnemySpinny : MonoBehaviour { }
public enum EnemyState { None, Spawn, Roaming, ChasePrepare, Chase, ChaseSlow, ChaseEnd, Investigate, LookUnder, Sneak, Stunned, Despawn }
public class EnemyStateInvestigate : MonoBehaviour { }
public class EnemyStateStunned : MonoBehaviour { }
public class EnemyThinMan : MonoBehaviour
{
    public enum State { Damage, Despawn }
}
public class EnemyTick : MonoBehaviour { }
public class EnemyTickHealAura : MonoBehaviour { }
public class EnemyTricycle : MonoBehaviour
{
    public enum State { Attack, Charge, ChargeAttack, Idle, Investigate, Leave, Patrol, Search }
}
public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }
public class EnemyValuable : MonoBehaviour { }
public class EnemyVision : MonoBehaviour { }
public class EnergyUI : MonoBehaviour { }
public class ExtractionPoint : MonoBehaviour
{
    public enum State { Complete, ManualCompleteSetup, OverchargeWait, ValuableCheckOld }
}
public class FloaterAttackLogic : MonoBehaviour { }
public class GamblerPrizeCosmetic : MonoBehaviour { }
public class GameDirector : MonoBehaviour
{
    public enum gameState { Main }
}
public class HUD : MonoBehaviour { }
public class HurtCollider : MonoBehaviour
{
    public enum HitType { Enemy, Player }
}
public enum InputKey { Jump, Grab, Rotate, Push, Pull, Crouch, Sprint, Map, Chat, Menu, Inventory1, Inventory2, Inventory3, Interact, Tumble, Forward, Backward, Left, Right }
public class InputManager : MonoBehaviour { }
public class Inventory : MonoBehaviour { }
public class InventorySpot : MonoBehaviour { }
public class Item : ScriptableObject { }
public class ItemAttributes : MonoBehaviour { }
public class ItemBattery : MonoBehaviour { }
public class ItemCartCannon : MonoBehaviour { }
public class ItemCartLaser : MonoBehaviour { }
public class ItemEquippable : MonoBehaviour { }
public class ItemGun : MonoBehaviour { }
public class ItemGunBullet : MonoBehaviour { }
public class ItemGunLaser : MonoBehaviour { }
public class ItemHealthPack : MonoBehaviour { }
public class ItemInfoUI : MonoBehaviour { }
public class ItemLadder : MonoBehaviour { }
public class ItemMelee : MonoBehaviour
{
    public enum State { Impact }
}
public class ItemMeleeWhip : MonoBehaviour { }
public class ItemOrb : MonoBehaviour { }
public class ItemStaffTorque : MonoBehaviour { }
public class ItemStaffVoid : MonoBehaviour { }
public class ItemStaffZeroGravity : MonoBehaviour { }
public class ItemToggle : MonoBehaviour { }
public class ItemUpgrade : MonoBehaviour { }
public class ItemUpgradePlayerTumbleWingsLogic : MonoBehaviour { }
public class ItemValuableBox : MonoBehaviour { }
public class ItemVehicle : MonoBehaviour { }
public class Level : ScriptableObject { }
public class LevelGenerator : MonoBehaviour { }
public class LevitationSphere : MonoBehaviour { }
public class LoadingUI : MonoBehaviour { }
public class Map : MonoBehaviour { }
public class MapCustom : MonoBehaviour { }
public class MapCustomEntity : MonoBehaviour { }
public class MapToolController : MonoBehaviour { }
public class MenuButton : MonoBehaviour { }
public class MenuManager : MonoBehaviour { }
public class MenuPage : MonoBehaviour
{
    public enum PageState { Closing }
}
public class MenuPageLobby : MonoBehaviour { }
public class MenuPlayerListed : MonoBehaviour { }
public class MenuTextInput : MonoBehaviour { }
public class MineCart : MonoBehaviour { }
public class MoonUI : MonoBehaviour
{
    public enum State { Normal }
}
public class MuseumLaserLogic : MonoBehaviour { }
public class NotValuableObject : MonoBehaviour { }
public class ParticlePrefabExplosion : MonoBehaviour { }
public class PhysAttribute : ScriptableObject { }
public class PhysGrabCart : MonoBehaviour { }
public class PhysGrabHinge : MonoBehaviour { }
public class PhysGrabObject : MonoBehaviour { }
public class PhysGrabObjectBoxCollider : MonoBehaviour { }
public class PhysGrabObjectCollider : MonoBehaviour { }
public class PhysGrabObjectGrabArea : MonoBehaviour { }
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public enum ImpactState { Heavy }
}
public class PhysGrabber : MonoBehaviour
{
    public enum GrabState { Inactive }
}
public class PlayerAvatar : MonoBehaviour { }
public class PlayerAvatarCollision : MonoBehaviour { }
public class PlayerAvatarTalkAnimation : MonoBehaviour { }
public class PlayerAvatarVisuals : MonoBehaviour { }
public class PlayerCollision : MonoBehaviour { }
public class PlayerCollisionController : MonoBehaviour { }
public class PlayerCollisionStand : MonoBehaviour { }
public class PlayerController : MonoBehaviour { }
public class PlayerDeathHead : MonoBehaviour { }
public class PlayerHealth : MonoBehaviour { }
public class PlayerLocalCamera : MonoBehaviour { }
public class PlayerPhysPusher : MonoBehaviour { }
public class PlayerTumble : MonoBehaviour { }
public class PlayerVisionTarget : MonoBehaviour { }
public class PlayerVoiceChat : MonoBehaviour { }
public class PumpkinCandleLight : MonoBehaviour { }
public class PunManager : MonoBehaviourPun { }
public class RoomVolume : MonoBehaviour { }
public class RoomVolumeCheck : MonoBehaviour { }
public class RoundDirector : MonoBehaviour { }
public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal }
}
public class SemiAffect : MonoBehaviour { }
public class SemiAffectExploding : MonoBehaviour { }
public class SemiAreaOfEffect : MonoBehaviour { }
public class SemiFunc : MonoBehaviour
{
    public enum Rarity { Common, Rare, UltraRare, Uncommon }
    public enum itemType { cart_laser, grenade, gun, item_upgrade, melee, mine }
    public enum itemVolume { Backpack, PowerCrystal, Small, VeryTiny, Zero, healthPack, medium, power_crystal, small, upgrade }
}
public class SemiLaser : MonoBehaviour { }
public class ShopKeeper : MonoBehaviour { }
public class ShopManager : MonoBehaviour { }
public class SlowWalkerAttack : MonoBehaviour { }
public class Sound { }
public class SpectateCamera : MonoBehaviour { }
public class StatsManager : MonoBehaviour { }
public class StatsUI : MonoBehaviour { }
public class SurplusValuable : MonoBehaviour { }
public class TruckSafetySpawnPoint : MonoBehaviour { }
public class UpgradeStand : MonoBehaviour { }
public class ValuableDirector : MonoBehaviour
{
    public class CosmeticWorldObjectSetup { }
}
public class ValuableDiscover : MonoBehaviour { }
public class ValuableDiscoverGraphic : MonoBehaviour
{
    public enum State { Normal }
}
public class ValuableObject : MonoBehaviour { }
public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
}
public class ValuableWizardStaff : MonoBehaviour { }
public class Value : ScriptableObject { }
public class VehicleUI : MonoBehaviour { }
public class WorldSpaceUIValue : MonoBehaviour { }
