// Stand-in for the game's hurt collider: a hitbox that hurts the players, enemies and objects it overlaps.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public partial class HurtCollider
{
    private Collider Collider;

    public bool detectionOnly;
    public bool deathPit;
    public float hitSpread;
    public Enemy enemyHost;
    public PlayerAvatar playerCausingHurt;
    public PlayerAvatar playerCausingHurtOverride;
    public List<PlayerAvatar> ignorePlayers = new List<PlayerAvatar>();
    public List<PhysGrabObject> ignoreObjects = new List<PhysGrabObject>();
    public bool hasCustomRaycastPosition;
    public Vector3 customRaycastPosition;

    public bool playerLogic;
    public bool playerKill = true;
    public int playerDamage;
    public float playerDamageCooldown = 0.25f;
    public bool playerRayCast;

    public bool physLogic;
    public float physDamageCooldown = 0.25f;

    public bool enemyLogic;
    public bool enemyKill = true;
    public bool enemyStun;
    public float enemyStunTime;
    public EnemyType enemyStunType;
    public float enemyFreezeTime;
    public int enemyDamage;
    public float enemyDamageCooldown = 0.25f;
    public bool enemyRayCast;
    public bool enemyImpact;
    public float enemyHitForce;
    public float enemyHitTorque;
    public bool horizontalVerticalHitForce;

    public UnityEvent onImpactAny;
    public UnityEvent onImpactEnemy;
    public Enemy onImpactEnemyEnemy;

    public IEnumerator ColliderCheck()
    {
        yield break;
    }

    public bool CanHit(GameObject hitObject, float cooldown, bool raycast, Vector3 hitPosition, HitType hitType)
    {
        return false;
    }

    public void PlayerHurt(PlayerAvatar _player)
    {
    }

    public bool EnemyHurt(Enemy _enemy)
    {
        return false;
    }

    public void EnemyHurtRigidbody(EnemyRigidbody _enemyRigidbody, PhysGrabObject _physGrabObject)
    {
    }
}
