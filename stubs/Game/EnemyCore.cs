// Stand-in for the game's enemy core: the enemy, its parent, body, health, navigation and shared states.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public partial class EnemyDirector
{
    public static EnemyDirector instance;

    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public List<EnemyValuable> enemyValuables = new List<EnemyValuable>();

    private void Awake()
    {
        instance = this;
    }
}

public partial class EnemyParent
{
    public Enemy Enemy;
    public GameObject EnableObject;
    public bool Spawned;
    public bool SetupDone;
    public int difficulty;
    public PhotonView photonView;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        if (Enemy == null)
        {
            Enemy = GetComponentInChildren<Enemy>(true);
        }
        if (Enemy != null)
        {
            Enemy.EnemyParent = this;
            if (EnableObject == null)
            {
                EnableObject = Enemy.gameObject;
            }
        }
        Spawned = true;
        if (EnemyDirector.instance != null)
        {
            EnemyDirector.instance.enemiesSpawned.Add(this);
        }
    }

    public void Despawn()
    {
        Spawned = false;
        if (Enemy != null)
        {
            Enemy.CurrentState = EnemyState.Despawn;
        }
        if (EnableObject != null)
        {
            EnableObject.SetActive(false);
        }
    }
}

public partial class Enemy
{
    public EnemyParent EnemyParent;
    public EnemyType Type;
    public EnemyState CurrentState;
    public Transform CenterTransform;

    public EnemyHealth Health;
    public bool HasHealth;
    public EnemyRigidbody Rigidbody;
    public bool HasRigidbody;
    public EnemyNavMeshAgent NavMeshAgent;
    public bool HasNavMeshAgent;
    public EnemyVision Vision;
    public bool HasVision;
    public EnemyStateStunned StateStunned;
    public bool HasStateStunned;
    public EnemyStateInvestigate StateInvestigate;
    public bool HasStateInvestigate;
    public EnemyJump Jump;
    public EnemyAttackStuckPhysObject AttackStuckPhysObject;

    public float FreezeTimer;

    private void Awake()
    {
        FindParts();
    }

    private void Start()
    {
        FindParts();
    }

    // The parts live on this object or elsewhere under the enemy's parent; missing ones are looked up.
    private void FindParts()
    {
        if (EnemyParent == null)
        {
            EnemyParent = GetComponentInParent<EnemyParent>();
        }
        if (EnemyParent != null && EnemyParent.Enemy == null)
        {
            EnemyParent.Enemy = this;
        }
        Component root = EnemyParent != null ? EnemyParent : this;
        if (Health == null) Health = root.GetComponentInChildren<EnemyHealth>(true);
        if (Rigidbody == null) Rigidbody = root.GetComponentInChildren<EnemyRigidbody>(true);
        if (NavMeshAgent == null) NavMeshAgent = root.GetComponentInChildren<EnemyNavMeshAgent>(true);
        if (Vision == null) Vision = root.GetComponentInChildren<EnemyVision>(true);
        if (StateStunned == null) StateStunned = root.GetComponentInChildren<EnemyStateStunned>(true);
        if (StateInvestigate == null) StateInvestigate = root.GetComponentInChildren<EnemyStateInvestigate>(true);
        if (Jump == null) Jump = root.GetComponentInChildren<EnemyJump>(true);
        if (AttackStuckPhysObject == null) AttackStuckPhysObject = root.GetComponentInChildren<EnemyAttackStuckPhysObject>(true);
        HasHealth = Health != null;
        HasRigidbody = Rigidbody != null;
        HasNavMeshAgent = NavMeshAgent != null;
        HasVision = Vision != null;
        HasStateStunned = StateStunned != null;
        HasStateInvestigate = StateInvestigate != null;
        if (Rigidbody != null) Rigidbody.enemy = this;
        if (Vision != null) Vision.enemy = this;
        if (StateStunned != null) StateStunned.enemy = this;
        if (StateInvestigate != null) StateInvestigate.enemy = this;
    }

    private void Update()
    {
        if (FreezeTimer > 0f)
        {
            FreezeTimer -= Time.deltaTime;
        }
    }

    public void Freeze(float _time)
    {
        FreezeTimer = Mathf.Max(FreezeTimer, _time);
    }

    public bool IsStunned()
    {
        return HasStateStunned && StateStunned.stunTimer > 0f;
    }
}

public partial class EnemyRigidbody
{
    public Enemy enemy;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public Transform followTarget;
    public bool grabbed;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    private void Update()
    {
        grabbed = physGrabObject != null && physGrabObject.playerGrabbing.Count > 0;
    }

    public void DisableFollowPosition(float _time, float _resetSpeed)
    {
    }

    public void DisableFollowRotation(float _time, float _resetSpeed)
    {
    }
}

public partial class EnemyHealth
{
    public int health = 100;
    public int healthCurrent;
    public bool dead;
    public bool deadImpulse;
    public bool spawnValuable = true;

    private void Awake()
    {
        healthCurrent = health;
    }

    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || deadImpulse || _damage <= 0)
        {
            return;
        }
        healthCurrent -= _damage;
        if (healthCurrent <= 0)
        {
            healthCurrent = 0;
            Death();
        }
    }

    private void Death()
    {
        PhotonView view = GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && view != null)
        {
            view.RPC("DeathImpulseRPC", RpcTarget.All);
        }
        else
        {
            DeathImpulseRPC();
        }
    }

    [PunRPC]
    public void DeathImpulseRPC()
    {
        deadImpulse = true;
        dead = true;
        Enemy enemy = GetComponent<Enemy>();
        if (enemy != null && enemy.EnemyParent != null)
        {
            enemy.EnemyParent.Despawn();
        }
    }
}

// Navigation goes through the enemy's NavMeshAgent; a stop holds the agent for a time.
public partial class EnemyNavMeshAgent
{
    public NavMeshAgent Agent;
    private float stopTimer;

    private void Awake()
    {
        Agent = GetComponent<NavMeshAgent>();
    }

    private void Update()
    {
        if (stopTimer <= 0f)
        {
            return;
        }
        stopTimer -= Time.deltaTime;
        if (stopTimer <= 0f && Agent != null)
        {
            Agent.isStopped = false;
        }
    }

    public void SetDestination(Vector3 position)
    {
        if (Agent != null && stopTimer <= 0f)
        {
            Agent.SetDestination(position);
        }
    }

    public void ResetPath()
    {
        if (Agent != null)
        {
            Agent.ResetPath();
        }
    }

    public bool HasPath()
    {
        return Agent != null && Agent.hasPath;
    }

    public void Stop(float _time)
    {
        stopTimer = _time;
        if (Agent != null)
        {
            Agent.isStopped = true;
            Agent.ResetPath();
        }
    }
}

public partial class EnemyStateStunned
{
    public Enemy enemy;
    public float stunTimer;

    private void Update()
    {
        if (stunTimer > 0f)
        {
            stunTimer -= Time.deltaTime;
        }
    }

    public void Set(float _time)
    {
        stunTimer = Mathf.Max(stunTimer, _time);
        if (enemy != null)
        {
            enemy.CurrentState = EnemyState.Stunned;
        }
    }
}

public partial class EnemyStateInvestigate
{
    public Enemy enemy;
    public Vector3 onInvestigateTriggeredPosition;

    public void Set(Vector3 _position, bool _pathfindOnly)
    {
        onInvestigateTriggeredPosition = _position;
        if (enemy != null)
        {
            enemy.CurrentState = EnemyState.Investigate;
        }
    }
}

public partial class EnemyJump
{
    public bool jumping;
}

public partial class EnemyAttackStuckPhysObject
{
    public bool Active;
    public float AttackedTimer;
    public PhysGrabObject TargetObject;
    public UnityEvent OnActiveImpulse = new UnityEvent();

    public void Check()
    {
        if (TargetObject == null)
        {
            Active = false;
        }
    }
}

public partial class EnemyValuable
{
    private PhysGrabObjectImpactDetector impactDetector;

    private void Awake()
    {
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        if (EnemyDirector.instance != null)
        {
            EnemyDirector.instance.enemyValuables.Add(this);
        }
    }

    public void Update()
    {
    }

    public void Destroy()
    {
        if (EnemyDirector.instance != null)
        {
            EnemyDirector.instance.enemyValuables.Remove(this);
        }
        PhysGrabObject physGrabObject = GetComponent<PhysGrabObject>();
        if (physGrabObject != null)
        {
            physGrabObject.DestroyPhysGrabObject();
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
