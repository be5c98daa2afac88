// Stand-in for the game's enemy kinds: their states and the attacks the plug-in hooks.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public partial class EnemyGnome
{
    public Enemy enemy;
    public EnemyGnomeAnim enemyGnomeAnim;
    public Transform rotationTransform;
    public State currentState;

    public void UpdateState(State _state)
    {
    }

    private void Update()
    {
    }

    private void OnSpawn()
    {
    }

    private void OnVision()
    {
    }

    private void OnInvestigate()
    {
    }
}

public partial class EnemyGnomeAnim
{
    public Enemy enemy;
    public EnemyGnome enemyGnome;
    public Animator animator;

    public void OnSpawn()
    {
    }

    private void PickaxeHit()
    {
    }
}

public partial class EnemyGnomeDirector
{
    private void SetupSingle(EnemyGnome _gnome)
    {
    }
}

public partial class EnemyHunter
{
    public Enemy enemy;
    public State currentState;
    public Transform gunAimTransform;
    public Transform investigatePointTransform;
    public Vector3 investigatePointTransformPrevious;
    public bool investigatePointHasTransform;

    private void StateShoot()
    {
    }
}

public partial class EnemyThinMan
{
    private Enemy enemy;
    public State currentState;
    public PlayerAvatar playerTarget;
    private bool stateImpulse;

    public void UpdateState(State _state)
    {
    }

    public void StateDamage()
    {
    }

    public void StateDamageFixed()
    {
    }
}

public partial class EnemyHidden
{
    public Enemy enemy;
    private PlayerAvatar playerTarget;
    private bool stateImpulse;

    public void UpdateState(State _state)
    {
    }

    public void StatePlayerPickup()
    {
    }
}

public partial class EnemyOogly
{
    public Enemy enemy;
    private bool stateStart;
    private PlayerAvatar targetPlayer;
    private PlayerAvatar grabbedPlayer;

    public void StateSet(State _state)
    {
    }

    public void StateWrestlePlayer()
    {
    }

    public void WrestlePlayerPhysics()
    {
    }
}

public partial class EnemyHeartHugger
{
    public Enemy enemy;

    public bool PlayerIsOnCooldown(PlayerAvatar _player)
    {
        return false;
    }

    public void RemovePlayerFromGas(PlayerAvatar _player)
    {
    }
}

public partial class EnemyHeartHuggerGasGuider
{
    public EnemyHeartHugger enemyHeartHugger;
    public PlayerAvatar player;

    public void Update()
    {
    }

    public void FixedUpdate()
    {
    }
}

public partial class EnemySpinny
{
    private Enemy enemy;
    public PlayerAvatar playerTarget;

    public void Update()
    {
    }

    public void LockInPlayer()
    {
    }
}

public partial class SlowWalkerAttack
{
    public Transform vacuumSphere;
    private List<PlayerTumble> playerTumbles = new List<PlayerTumble>();
    private bool stateFixed;

    public void StateImplosion()
    {
    }

    public void SuckInListPlayerUpdate()
    {
    }
}

public partial class EnemySlowWalker
{
    public State currentState;
    public Quaternion rotationTarget;
    public PlayerAvatar targetPlayer;

    public void UpdateState(State _state)
    {
    }
}

public partial class EnemyBeamer
{
    public State currentState;
    public Vector3 meleeTarget;
    public bool meleePlayer;

    public void UpdateState(State _state)
    {
    }
}

public partial class EnemyTricycle
{
    private Enemy enemy;
    public State currentState;
    private Transform followTargetTransform;

    public void SetState(State _state)
    {
    }

    private void RotationFollowTargetOrVelocity()
    {
    }
}

public partial class EnemyRobe
{
    public State currentState;
    public Vector3 stuckAttackTarget;

    public void UpdateState(State _state)
    {
    }
}

public partial class EnemyRunner
{
    public State currentState;
    public Vector3 stuckAttackTarget;

    public void UpdateState(State _state)
    {
    }
}

public partial class EnemyShadow
{
    public State currentState;
    public Vector3 stuckAttackTarget;

    public void UpdateState(State _state)
    {
    }
}

public partial class EnemyHeadGrabber
{
    public State currentState;
    public Quaternion horizontalRotationTarget;

    public bool AttackSet(Vector3 _position)
    {
        return false;
    }
}

public partial class EnemyFloater
{
    public State currentState;

    public void UpdateState(State _state)
    {
    }
}

public partial class FloaterAttackLogic
{
    public int damage;
    private bool stateStart;
    private List<PhysGrabObject> capturedPhysGrabObjects = new List<PhysGrabObject>();

    private void StateSmash()
    {
    }
}

public partial class EnemyBang
{
    public State currentState;

    public void UpdateState(State _state)
    {
    }
}

public partial class EnemySlowMouth
{
    private Enemy enemy;
    private PlayerAvatar playerTarget;

    private void AttachToPlayer()
    {
    }

    public bool VisionBlocked()
    {
        return false;
    }
}

public partial class EnemyTick
{
    private Enemy enemy;
    private PlayerAvatar playerTarget;

    private void Suck()
    {
    }
}

public partial class EnemyTickHealAura
{
    public int healthPool;
    public List<ParticleSystem> particles = new List<ParticleSystem>();
    public ParticleSystem healImpactParticle;
    public ParticleSystem healImpactSmokeParticles;
    public Sound auraLoop;
}

public partial class LevitationSphere
{
    private List<PhysGrabObject> capturedPhysGrabObjects = new List<PhysGrabObject>();
    private List<PlayerAvatar> capturedPlayerAvatars = new List<PlayerAvatar>();

    public void GetAllWithinRange()
    {
    }

    public void StateLevitateFixed()
    {
    }
}
