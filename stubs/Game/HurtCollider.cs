// Stand-in for the game's hurt collider: a hitbox that hurts the players and enemies it overlaps.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public partial class HurtCollider
{
    private Collider Collider;
    // When each object hit may be hit again.
    private readonly Dictionary<GameObject, float> hitTimes = new Dictionary<GameObject, float>();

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

    public UnityEvent onImpactAny = new UnityEvent();
    public UnityEvent onImpactEnemy = new UnityEvent();
    public Enemy onImpactEnemyEnemy;

    private void Awake()
    {
        Collider = GetComponent<Collider>();
    }

    private void Start()
    {
        StartCoroutine(ColliderCheck());
    }

    // Each frame: everything overlapping the collider is hit, subject to the logic flags.
    public IEnumerator ColliderCheck()
    {
        while (true)
        {
            if (isActiveAndEnabled && Collider != null && Collider.enabled)
            {
                foreach (Collider collider in Physics.Overlap(Collider, Physics.AllLayers, QueryTriggerInteraction.Collide))
                {
                    if (collider == Collider)
                    {
                        continue;
                    }
                    if (playerLogic)
                    {
                        PlayerAvatar player = collider.GetComponentInParent<PlayerAvatar>();
                        if (player != null && !ignorePlayers.Contains(player)
                            && CanHit(player.gameObject, playerDamageCooldown, playerRayCast, player.transform.position, HitType.Player))
                        {
                            PlayerHurt(player);
                        }
                    }
                    EnemyRigidbody enemyRigidbody = enemyLogic ? collider.gameObject.GetComponentInParent<EnemyRigidbody>() : null;
                    if (enemyRigidbody != null)
                    {
                        EnemyHurtRigidbody(enemyRigidbody, enemyRigidbody.physGrabObject);
                    }
                }
            }
            yield return null;
        }
    }

    // An object can be hit again once its cooldown has passed, and only in sight when a raycast is asked for.
    public bool CanHit(GameObject hitObject, float cooldown, bool raycast, Vector3 hitPosition, HitType hitType)
    {
        if (hitTimes.TryGetValue(hitObject, out float next) && Time.time < next)
        {
            return false;
        }
        if (raycast)
        {
            Vector3 origin = hasCustomRaycastPosition ? transform.TransformPoint(customRaycastPosition) : transform.position;
            if (Physics.Linecast(origin, hitPosition, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            {
                return false;
            }
        }
        hitTimes[hitObject] = Time.time + cooldown;
        return true;
    }

    public void PlayerHurt(PlayerAvatar _player)
    {
        if (detectionOnly || _player == null || _player.playerHealth == null)
        {
            return;
        }
        PlayerHealth health = _player.playerHealth;
        int damage = playerDamage;
        if (deathPit)
        {
            damage = Mathf.Max(damage, health.health);
        }
        else if (!playerKill)
        {
            damage = Mathf.Min(damage, health.health - 1);
        }
        if (damage > 0)
        {
            health.Hurt(damage, false, -1, false);
        }
        onImpactAny.Invoke();
    }

    // Stuns, freezes, pushes and damages the enemy; false when it is not this collider's to hit.
    public bool EnemyHurt(Enemy _enemy)
    {
        if (_enemy == null || _enemy == enemyHost || detectionOnly)
        {
            return false;
        }
        Vector3 center = _enemy.CenterTransform != null ? _enemy.CenterTransform.position : _enemy.transform.position;
        Vector3 direction = (center - transform.position).normalized;
        if (enemyStun && _enemy.HasStateStunned && _enemy.Type <= enemyStunType)
        {
            _enemy.StateStunned.Set(enemyStunTime);
        }
        if (enemyFreezeTime > 0f)
        {
            _enemy.Freeze(enemyFreezeTime);
        }
        if (enemyHitForce > 0f && _enemy.HasRigidbody && _enemy.Rigidbody.rb != null)
        {
            _enemy.Rigidbody.rb.AddForce(direction * enemyHitForce, ForceMode.Impulse);
        }
        if (_enemy.HasHealth && enemyDamage > 0)
        {
            int damage = enemyDamage;
            if (!enemyKill)
            {
                damage = Mathf.Min(damage, _enemy.Health.healthCurrent - 1);
            }
            if (damage > 0)
            {
                _enemy.Health.Hurt(damage, direction);
            }
        }
        onImpactAny.Invoke();
        onImpactEnemyEnemy = _enemy;
        onImpactEnemy.Invoke();
        return true;
    }

    public void EnemyHurtRigidbody(EnemyRigidbody _enemyRigidbody, PhysGrabObject _physGrabObject)
    {
        if (!enemyLogic || _enemyRigidbody == null || _enemyRigidbody.enemy == null)
        {
            return;
        }
        Vector3 point = _physGrabObject != null ? _physGrabObject.centerPoint : _enemyRigidbody.transform.position;
        if (CanHit(_enemyRigidbody.gameObject, enemyDamageCooldown, enemyRayCast, point, HitType.Enemy))
        {
            EnemyHurt(_enemyRigidbody.enemy);
        }
    }
}
