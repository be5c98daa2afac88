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

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        enemyGnomeAnim = GetComponentInChildren<EnemyGnomeAnim>(true);
        if (enemyGnomeAnim != null)
        {
            enemyGnomeAnim.enemy = enemy;
            enemyGnomeAnim.enemyGnome = this;
        }
        rotationTransform = transform;
    }

    public void UpdateState(State _state)
    {
        currentState = _state;
    }

    private void Update()
    {
    }

    private void OnSpawn()
    {
        UpdateState(State.Spawn);
    }

    private void OnVision()
    {
        UpdateState(State.Spot);
    }

    private void OnInvestigate()
    {
        UpdateState(State.Walk);
    }
}

public partial class EnemyGnomeAnim
{
    public Enemy enemy;
    public EnemyGnome enemyGnome;
    public Animator animator;
    // Seconds into the attack swing at which the pickaxe lands.
    private float pickaxeHitTime = 0.5f;
    private float swingTimer;
    private bool swingHit;

    private void Awake()
    {
        animator = GetComponent<Animator>();
    }

    // The attack animation: each time the gnome enters Attack it swings once, and its pickaxe
    // event fires partway through the swing.
    private void Update()
    {
        if (enemyGnome == null || enemyGnome.currentState != EnemyGnome.State.Attack)
        {
            swingTimer = 0f;
            swingHit = false;
            return;
        }
        swingTimer += Time.deltaTime;
        if (!swingHit && swingTimer >= pickaxeHitTime)
        {
            swingHit = true;
            PickaxeHit();
        }
    }

    public void OnSpawn()
    {
    }

    // Animation event of the pickaxe swing.
    private void PickaxeHit()
    {
    }
}

public partial class EnemyGnomeDirector
{
    public List<EnemyGnome> gnomes = new List<EnemyGnome>();

    private void SetupSingle(EnemyGnome _gnome)
    {
        gnomes.Add(_gnome);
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
    public float shootRange = 50f;
    private PhotonView photonView;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        photonView = GetComponent<PhotonView>();
    }

    // Aims at the investigate point and shoots at the first thing the gun's ray hits.
    private void StateShoot()
    {
        Vector3 shot = investigatePointHasTransform && investigatePointTransform != null
            ? investigatePointTransform.position
            : investigatePointTransformPrevious;
        Vector3 muzzle = gunAimTransform.position;
        Vector3 direction = (shot - muzzle).normalized;
        shot = muzzle + direction * shootRange;
        if (Physics.Raycast(muzzle, direction, out RaycastHit hit, shootRange, SemiFunc.LayerMaskGetShouldHits()))
        {
            shot = hit.point;
        }
        shot -= direction * 0.1f;
        if (SemiFunc.IsMultiplayer())
        {
            photonView.RPC("ShootRPC", RpcTarget.All, shot);
        }
        else
        {
            ShootRPC(shot);
        }
    }

    [PunRPC]
    private void ShootRPC(Vector3 _hitPosition)
    {
    }
}

public partial class EnemyThinMan
{
    private Enemy enemy;
    public State currentState;
    public PlayerAvatar playerTarget;
    public int damage = 30;
    private bool stateImpulse;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    private void Update()
    {
        if (currentState == State.Damage)
        {
            StateDamage();
        }
    }

    private void FixedUpdate()
    {
        if (currentState == State.Damage)
        {
            StateDamageFixed();
        }
    }

    public void UpdateState(State _state)
    {
        if (currentState != _state)
        {
            currentState = _state;
            stateImpulse = true;
        }
    }

    // The tentacle grab hurts the target once, on the state's first frame.
    public void StateDamage()
    {
        if (!stateImpulse)
        {
            return;
        }
        stateImpulse = false;
        if (playerTarget != null && playerTarget.playerHealth != null)
        {
            playerTarget.playerHealth.Hurt(damage, false, -1, false);
        }
    }

    public void StateDamageFixed()
    {
    }
}

public partial class EnemyHidden
{
    public Enemy enemy;
    public State currentState;
    private PlayerAvatar playerTarget;
    private bool stateImpulse;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    public void UpdateState(State _state)
    {
        if (currentState != _state)
        {
            currentState = _state;
            stateImpulse = true;
        }
    }

    public void StatePlayerPickup()
    {
        stateImpulse = false;
    }
}

public partial class EnemyOogly
{
    public Enemy enemy;
    private State currentState;
    private bool stateStart;
    private PlayerAvatar targetPlayer;
    private PlayerAvatar grabbedPlayer;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    public void StateSet(State _state)
    {
        currentState = _state;
        stateStart = true;
        grabbedPlayer = null;
    }

    // The target is grabbed on the state's first frame.
    public void StateWrestlePlayer()
    {
        if (stateStart)
        {
            stateStart = false;
            grabbedPlayer = targetPlayer;
        }
    }

    public void WrestlePlayerPhysics()
    {
    }
}

public partial class EnemyHeartHugger
{
    public Enemy enemy;
    public float playerCooldown = 5f;
    private readonly Dictionary<PlayerAvatar, float> playerCooldowns = new Dictionary<PlayerAvatar, float>();

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    public bool PlayerIsOnCooldown(PlayerAvatar _player)
    {
        return playerCooldowns.TryGetValue(_player, out float until) && Time.time < until;
    }

    // A player let out of the gas can't be caught again for a while.
    public void RemovePlayerFromGas(PlayerAvatar _player)
    {
        playerCooldowns[_player] = Time.time + playerCooldown;
    }
}

public partial class EnemyHeartHuggerGasGuider
{
    public EnemyHeartHugger enemyHeartHugger;
    public PlayerAvatar player;
    public float pullForce = 10f;

    public void Update()
    {
    }

    // Pulls the player's body toward the heart hugger.
    public void FixedUpdate()
    {
        if (enemyHeartHugger == null || player == null || player.tumble == null || player.tumble.physGrabObject == null)
        {
            return;
        }
        Rigidbody body = player.tumble.physGrabObject.rb;
        body.AddForce((enemyHeartHugger.transform.position - body.position).normalized * pullForce, ForceMode.Acceleration);
    }
}

public partial class EnemySpinny
{
    private Enemy enemy;
    public PlayerAvatar playerTarget;
    public int damage = 50;
    private bool playerLocked;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    // A locked-in player takes the roulette's hit.
    public void Update()
    {
        if (!playerLocked)
        {
            return;
        }
        playerLocked = false;
        if (playerTarget != null && playerTarget.playerHealth != null)
        {
            playerTarget.playerHealth.Hurt(damage, false, -1, false);
        }
    }

    public void LockInPlayer()
    {
        playerLocked = playerTarget != null;
    }
}

public partial class SlowWalkerAttack
{
    public Transform vacuumSphere;
    public float suckRange = 5f;
    public float pullForce = 20f;
    private List<PlayerTumble> playerTumbles = new List<PlayerTumble>();
    private bool stateFixed;

    private void Update()
    {
        SuckInListPlayerUpdate();
    }

    private void FixedUpdate()
    {
        stateFixed = true;
        StateImplosion();
        stateFixed = false;
    }

    // The fixed-step pass pulls every listed player's body toward the vacuum sphere.
    public void StateImplosion()
    {
        if (!stateFixed)
        {
            return;
        }
        foreach (PlayerTumble tumble in playerTumbles)
        {
            if (tumble == null || tumble.physGrabObject == null)
            {
                continue;
            }
            Rigidbody body = tumble.physGrabObject.rb;
            body.AddForce((vacuumSphere.position - body.position).normalized * pullForce, ForceMode.Acceleration);
        }
    }

    public void SuckInListPlayerUpdate()
    {
        playerTumbles.Clear();
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(suckRange, vacuumSphere.position, false, SemiFunc.LayerMaskGetVisionObstruct()))
        {
            if (player.tumble != null)
            {
                playerTumbles.Add(player.tumble);
            }
        }
    }
}

public partial class EnemySlowWalker
{
    public State currentState;
    public Quaternion rotationTarget;
    public PlayerAvatar targetPlayer;

    public void UpdateState(State _state)
    {
        currentState = _state;
    }
}

public partial class EnemyBeamer
{
    public State currentState;
    public Vector3 meleeTarget;
    public bool meleePlayer;

    public void UpdateState(State _state)
    {
        currentState = _state;
    }
}

public partial class EnemyTricycle
{
    private Enemy enemy;
    public State currentState;
    private Transform followTargetTransform;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
        followTargetTransform = transform;
    }

    public void SetState(State _state)
    {
        currentState = _state;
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
        currentState = _state;
    }
}

public partial class EnemyRunner
{
    public State currentState;
    public Vector3 stuckAttackTarget;

    public void UpdateState(State _state)
    {
        currentState = _state;
    }
}

public partial class EnemyShadow
{
    public State currentState;
    public Vector3 stuckAttackTarget;

    public void UpdateState(State _state)
    {
        currentState = _state;
    }
}

public partial class EnemyHeadGrabber
{
    public State currentState;
    public Quaternion horizontalRotationTarget;
    public Vector3 attackPosition;

    // Starts a fight at the position unless one is already on.
    public bool AttackSet(Vector3 _position)
    {
        if (currentState == State.Fight)
        {
            return false;
        }
        attackPosition = _position;
        currentState = State.Fight;
        return true;
    }
}

public partial class EnemyFloater
{
    public State currentState;

    public void UpdateState(State _state)
    {
        currentState = _state;
    }
}

public partial class FloaterAttackLogic
{
    public int damage = 50;
    private bool stateStart;
    private List<PhysGrabObject> capturedPhysGrabObjects = new List<PhysGrabObject>();

    private void StateSmash()
    {
        stateStart = false;
    }
}

public partial class EnemyBang
{
    public State currentState;

    public void UpdateState(State _state)
    {
        currentState = _state;
    }
}

public partial class EnemySlowMouth
{
    private Enemy enemy;
    private PlayerAvatar playerTarget;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    private void AttachToPlayer()
    {
    }

    // True when nothing is targeted or a wall stands between the mouth and its target.
    public bool VisionBlocked()
    {
        return playerTarget == null
            || Physics.Linecast(transform.position, playerTarget.transform.position, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
    }
}

public partial class EnemyTick
{
    private Enemy enemy;
    private PlayerAvatar playerTarget;

    private void Awake()
    {
        enemy = GetComponent<Enemy>();
    }

    // Drains one health from the target into the tick.
    private void Suck()
    {
        if (playerTarget == null || playerTarget.playerHealth == null)
        {
            return;
        }
        playerTarget.playerHealth.Hurt(1, false, -1, false);
        if (enemy != null && enemy.HasHealth)
        {
            enemy.Health.healthCurrent++;
        }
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
    public float range = 5f;
    public float liftForce = 15f;
    private List<PhysGrabObject> capturedPhysGrabObjects = new List<PhysGrabObject>();
    private List<PlayerAvatar> capturedPlayerAvatars = new List<PlayerAvatar>();

    private void Update()
    {
        GetAllWithinRange();
    }

    private void FixedUpdate()
    {
        StateLevitateFixed();
    }

    // Captures the players and loose objects within range.
    public void GetAllWithinRange()
    {
        capturedPlayerAvatars.Clear();
        capturedPhysGrabObjects.Clear();
        capturedPlayerAvatars.AddRange(SemiFunc.PlayerGetAllPlayerAvatarWithinRange(range, transform.position, false, SemiFunc.LayerMaskGetVisionObstruct()));
        foreach (Collider collider in Physics.OverlapSphere(transform.position, range, Physics.AllLayers, QueryTriggerInteraction.Ignore))
        {
            PhysGrabObject physGrabObject = collider.GetComponentInParent<PhysGrabObject>();
            if (physGrabObject != null && !capturedPhysGrabObjects.Contains(physGrabObject))
            {
                capturedPhysGrabObjects.Add(physGrabObject);
            }
        }
    }

    // Lifts everything captured.
    public void StateLevitateFixed()
    {
        foreach (PlayerAvatar player in capturedPlayerAvatars)
        {
            if (player != null && player.tumble != null && player.tumble.physGrabObject != null)
            {
                player.tumble.physGrabObject.rb.AddForce(Vector3.up * liftForce, ForceMode.Acceleration);
            }
        }
        foreach (PhysGrabObject physGrabObject in capturedPhysGrabObjects)
        {
            if (physGrabObject != null)
            {
                physGrabObject.rb.AddForce(Vector3.up * liftForce, ForceMode.Acceleration);
            }
        }
    }
}
