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
    }

    private void Despawn()
    {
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

    public bool IsStunned()
    {
        return false;
    }
}

public partial class EnemyRigidbody
{
    public Enemy enemy;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public Transform followTarget;
    public bool grabbed;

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

    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
    }

    [PunRPC]
    public void DeathImpulseRPC()
    {
    }
}

public partial class EnemyNavMeshAgent
{
    public NavMeshAgent Agent;

    public void SetDestination(Vector3 position)
    {
    }

    public void ResetPath()
    {
    }

    public bool HasPath()
    {
        return false;
    }

    public void Stop(float _time)
    {
    }
}

public partial class EnemyStateStunned
{
    public void Set(float _time)
    {
    }
}

public partial class EnemyStateInvestigate
{
    public void Set(Vector3 _position, bool _pathfindOnly)
    {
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
    public UnityEvent OnActiveImpulse;

    public void Check()
    {
    }
}

public partial class EnemyValuable
{
    private PhysGrabObjectImpactDetector impactDetector;

    public void Update()
    {
    }

    public void Destroy()
    {
    }
}
