/*
 * Summons a pack of five gnome enemies that fight other monsters for a limited time, and drives
 * them on the host. TrySpawn runs on the host or in single player. It picks spawn points around
 * the caster and can consume a held enemy orb to set the gnomes' power. It then instantiates the
 * prefab with a payload: Photon instantiation data in multiplayer, or the static localSummon and
 * localLifetime otherwise. AttachIfSummoned recognises that payload on each new EnemyParent, adds
 * this behaviour and registers it in the static Companions set, which LivingCount and the
 * per-monster attacker cap read. Update alternates periodic target searches with pickaxe swings,
 * and PickaxeHit applies each swing's damage, while ReaperGnomeEffects gives charged gnomes a
 * white particle aura.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace SynoRio.Roles;

/// <summary>
/// Pumpkin-headed gnome summoned by the Reaper to fight other monsters.
/// </summary>
internal sealed class ReaperGnome : MonoBehaviour
{
    private const string PrefabPath = "enemies/enemy - gnome";
    private const string SpawnMarker = "SyvoLor.ReaperGnome";
    /// <summary>
    /// Times are in seconds and reaches in metres. PickaxeReach is larger than AttackStartReach, so
    /// a victim that drifts slightly after a swing starts can still be hit when PickaxeHit checks
    /// again.
    /// </summary>
    private const float SearchInterval = 0.45f, AttackStartReach = 1.2f, PickaxeReach = 1.55f;
    private const int MaxAttackersPerMonster = 5;
    /// <summary>
    /// Layers treated as blocking in the spawn-point line checks and in CanHit.
    /// </summary>
    private static readonly int WorldObstructions = LayerMask.GetMask("Default", "PhysGrabObjectHinge");
    private static GameObject prefab;
    /// <summary>
    /// GetPrefab loads and validates only once, so a failed load leaves prefab null for as long as
    /// the static state lives.
    /// </summary>
    private static bool prefabChecked;
    /// <summary>
    /// Shared by every summoned gnome. Entries are removed in OnDestroy, in Remove and in
    /// TrySpawn's rollback, and readers still null-check them because a destroyed object can
    /// compare equal to null.
    /// </summary>
    private static readonly HashSet<ReaperGnome> Companions = new();
    /// <summary>
    /// Set only inside TrySpawn's try block in single player, so AttachIfSummoned can read the
    /// payload while Instantiate runs.
    /// </summary>
    private static SummonInfo? localSummon;
    private static ReaperGnomeLifetime localLifetime;
    /// <summary>
    /// A reused buffer for CalculatePath, so target searches do not allocate a path per candidate.
    /// </summary>
    private readonly NavMeshPath path = new();
    private EnemyGnome gnome;
    private EnemyParent parent;
    /// <summary>
    /// target is the enemy being chased, and swingTarget is fixed when a swing starts. PickaxeHit
    /// clears swingTarget, so each swing lands at most once.
    /// </summary>
    private Enemy target, swingTarget;
    private float searchAt, readyAt, swingEndsAt, spawnEndsAt;
    private ReaperGnomeLifetime lifetime;
    private SummonInfo summon;

    private Enemy Enemy => gnome.enemy;
    private EnemyRigidbody Body => Enemy.Rigidbody;

    internal bool Alive => isActiveAndEnabled && IsSpawned(Enemy);
    /// <summary>
    /// A default SummonInfo has Power 0, for example when AttachIfSummoned rejects the payload, and
    /// then the gnome uses 10.
    /// </summary>
    private int Power => summon.Power > 0 ? summon.Power : 10;

    /// <summary>
    /// Counts companions that are not destroyed, are active, and either have no health component or
    /// are not dead with health above zero. Unlike IsSpawned, it does not check EnemyParent.Spawned
    /// or the despawn state.
    /// </summary>
    internal static int LivingCount
    {
        get
        {
            var count = 0;
            foreach (var companion in Companions)
                if (companion != null &&
                    companion.isActiveAndEnabled &&
                    companion.Enemy != null &&
                    (!companion.Enemy.HasHealth ||
                     (!companion.Enemy.Health.dead && companion.Enemy.Health.healthCurrent > 0)))
                    count++;

            return count;
        }
    }

    internal static bool SpawnAvailable =>
        LevelGenerator.Instance != null &&
        LevelGenerator.Instance.Generated &&
        EnemyDirector.instance != null &&
        GetPrefab() != null;

    /// <summary>
    /// A prefab is kept only if its root has an EnemyParent, it has an EnemyGnome child (inactive
    /// ones included) and it contains a Pumpkin transform that Start can show.
    /// </summary>
    private static GameObject GetPrefab()
    {
        if (prefabChecked) return prefab;
        prefabChecked = true;
        var loaded = Resources.Load<GameObject>(PrefabPath);
        if (loaded != null &&
            loaded.TryGetComponent(out EnemyParent _) &&
            loaded.GetComponentInChildren<EnemyGnome>(true) != null &&
            FindPumpkin(loaded) != null)
            prefab = loaded;
        return prefab;
    }

    /// <summary>
    /// Returns true only when all five gnomes were created. On any failure, the gnomes spawned so
    /// far are destroyed and the orb is left untouched.
    /// </summary>
    internal static bool TrySpawn(PlayerAvatar caster)
    {
        var multiplayer = SemiFunc.IsMultiplayer();
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !SpawnAvailable ||
            (multiplayer && !PhotonNetwork.InRoom)) return false;

        var points = new List<Vector3>(5);
        if (!FindSpawnPoints(caster, points)) return false;

        var grabber = caster.physGrabber;
        // A soul counts only while the caster's grabber holds it, it is not dead and its
        // playerGrabbing list still contains that grabber. Without a soul the power stays at 10.
        var soul = grabber != null && grabber.grabbed ? grabber.grabbedPhysGrabObject : null;
        var orb = soul != null && !soul.dead && soul.playerGrabbing.Contains(grabber)
            ? soul.GetComponentInParent<EnemyValuable>()
            : null;
        var power = 10;
        if (orb != null)
        {
            // A non-finite dollar value, or a multiplayer orb without a network view ID, stops the
            // summon before anything is spawned or consumed.
            if (!soul.TryGetComponent(out ValuableObject value) || float.IsNaN(value.dollarValueCurrent) ||
                float.IsInfinity(value.dollarValueCurrent) ||
                (multiplayer && (soul.photonView == null || soul.photonView.ViewID == 0))) return false;
            power = ReaperManager.GnomeOrbPower(value.dollarValueCurrent);
        }

        var info = new SummonInfo(caster.steamID, 1, orb != null, power);
        // In multiplayer the lifetime also carries a server-timestamp deadline, so clients and any
        // later host can derive the same expiry.
        var lifetime = ReaperGnomeLifetime.Start(multiplayer, Time.timeAsDouble,
            multiplayer ? PhotonNetwork.ServerTimestamp : 0, RoleTuning.ReaperGnomeLifetime.IntValue);
        var rotation = Quaternion.Euler(0f, caster.transform.eulerAngles.y, 0f);
        var spawned = new List<GameObject>(points.Count);
        var completed = false;
        try
        {
            object[] data = null;
            // Payload layout: marker, deadline, owner ID, soul cost, charged flag, power.
            // AttachIfSummoned reads these same indices 0 to 5.
            if (multiplayer)
                data = new object[]
                {
                    SpawnMarker, lifetime.NetworkDeadline, info.SteamId, info.SoulCost,
                    info.Charged, info.Power
                };
            else
            {
                localSummon = info;
                localLifetime = lifetime;
            }
            foreach (var point in points)
            {
                var gnomeObject = data != null
                    ? PhotonNetwork.InstantiateRoomObject(PrefabPath, point, rotation, 0, data)
                    : Instantiate(prefab, point, rotation);
                // Returning inside try still runs finally, and because completed is still false,
                // finally destroys every gnome created so far.
                if (gnomeObject == null) return false;
                spawned.Add(gnomeObject);
                if (gnomeObject.GetComponentInChildren<ReaperGnome>(true) == null) return false;
            }
            completed = true;
        }
        catch (Exception e)
        {
            SynoRioPlugin.Logger.LogError($"Could not summon the Reaper's gnomes: {e}");
            return false;
        }
        finally
        {
            // Cleared on every exit, so gnomes spawned later by the game are not mistaken for
            // summons.
            localSummon = null;
            if (!completed)
                foreach (var gnomeObject in spawned)
                {
                    var gnome = gnomeObject.GetComponentInChildren<ReaperGnome>(true);
                    if (gnome != null) Companions.Remove(gnome);
                    DestroySpawn(gnomeObject);
                }
        }

        // The orb is consumed only after every gnome exists: it is marked dead, dropped from the
        // director's valuable list and destroyed.
        if (orb != null)
        {
            soul.dead = true;
            EnemyDirector.instance.enemyValuables.Remove(orb);
            soul.DestroyPhysGrabObject();
        }
        return true;
    }

    /// <summary>
    /// Tries three rings at 1.5, 2.15 and 2.8 m with eight slots 45° apart, each ring rotated a
    /// further 22.5°. For example, ring 1 slot 2 lies 112.5° from the caster's facing at 2.15 m. A
    /// point is accepted if it snaps to the navmesh within 1.25 m, lies at least 0.65 m from the
    /// caster and from every accepted point, has a clear line at 0.4 m height and no enemy physics
    /// object within 0.42 m. The method succeeds as soon as five points are found, and fails if the
    /// 24 candidates yield fewer.
    /// </summary>
    private static bool FindSpawnPoints(PlayerAvatar caster, List<Vector3> points)
    {
        var origin = caster.transform.position;
        var direction = Quaternion.Euler(0f, caster.transform.eulerAngles.y, 0f) * Vector3.forward;
        for (var ring = 0; ring < 3; ring++)
        {
            var distance = 1.5f + 0.65f * ring;
            for (var slot = 0; slot < 8; slot++)
            {
                var directionForSlot = Quaternion.Euler(0f, 45f * slot + 22.5f * ring, 0f) * direction;
                if (!NavMesh.SamplePosition(origin + directionForSlot * distance, out var hit, 1.25f, NavMesh.AllAreas))
                    continue;
                if ((hit.position - origin).sqrMagnitude < 0.65f * 0.65f ||
                    Physics.Linecast(origin + Vector3.up * 0.4f, hit.position + Vector3.up * 0.4f,
                        WorldObstructions, QueryTriggerInteraction.Ignore) ||
                    SemiFunc.EnemyPhysObjectSphereCheck(hit.position + Vector3.up * 0.3f, 0.42f) ||
                    points.Exists(point => (point - hit.position).sqrMagnitude < 0.65f * 0.65f)) continue;
                points.Add(hit.position);
                if (points.Count == 5) return true;
            }
        }
        return false;
    }

    /// <summary>Attaches the summon behaviour only to a gnome started by the summon payload.</summary>
    internal static void AttachIfSummoned(EnemyParent parent)
    {
        var view = parent.photonView;
        var data = view != null && view.IsRoomView ? view.InstantiationData as object[] : null;
        // A gnome is recognised either by an active single-player summon or by a room object whose
        // first instantiation datum is the marker string.
        if (localSummon == null && (data is not { Length: > 0 } || data[0] as string != SpawnMarker)) return;
        if (parent.Enemy == null || !parent.Enemy.TryGetComponent(out EnemyGnome gnome)) return;
        parent.StopAllCoroutines();
        parent.SetupDone = true;
        var reaper = gnome.gameObject.AddComponent<ReaperGnome>();
        reaper.gnome = gnome;
        reaper.parent = parent;
        // Lifetime sources are tried in order: the local lifetime, then the deadline in the
        // payload, then a fresh lifetime starting now.
        reaper.lifetime = localSummon != null
            ? localLifetime
            : data is { Length: > 1 } && data[1] is int deadline
                ? ReaperGnomeLifetime.FromServerDeadline(deadline)
                : ReaperGnomeLifetime.Start(true, Time.timeAsDouble, PhotonNetwork.ServerTimestamp,
                    RoleTuning.ReaperGnomeLifetime.IntValue);
        if (localSummon is { } localInfo)
            reaper.summon = localInfo;
        else if (data is { Length: > 4 } && data[2] is string owner && data[3] is int cost &&
                 RoleTuning.ReaperGnomeSoulCost.Accepts(cost) && data[4] is bool charged)
            reaper.summon = new SummonInfo(owner, cost, charged,
                data.Length > 5 && data[5] is int power && power is >= 1 and <= 50 ? power : 10);
        Companions.Add(reaper);
    }

    private void OnDestroy() => Companions.Remove(this);

    internal static bool IsSummoned(Component component) =>
        component != null && component.TryGetComponent(out ReaperGnome _);

    /// <summary>
    /// Returns the first transform named Pumpkin whose parent has a direct child called mesh_head,
    /// the head that Start hides.
    /// </summary>
    private static Transform FindPumpkin(GameObject root)
    {
        foreach (var mesh in root.GetComponentsInChildren<Transform>(true))
            if (mesh.name == "Pumpkin" && mesh.parent.Find("mesh_head") != null) return mesh;

        return null;
    }

    /// <summary>
    /// Runs on every client. It swaps the head for the pumpkin and switches off every
    /// HurtCollider's player, physics and enemy logic, so damage comes only through PickaxeHit. It
    /// also disables vision and sets health to Power. The physics and state setup after the host
    /// check runs on the host or in single player only.
    /// </summary>
    private void Start()
    {
        var pumpkin = FindPumpkin(parent.gameObject);
        if (pumpkin != null)
        {
            pumpkin.parent.Find("mesh_head").gameObject.SetActive(false);
            pumpkin.gameObject.SetActive(true);
        }

        foreach (var hurt in parent.GetComponentsInChildren<HurtCollider>(true))
        {
            hurt.playerLogic = false;
            hurt.physLogic = false;
            hurt.enemyLogic = false;
        }
        if (Enemy.HasVision) Enemy.Vision.enabled = false;
        Enemy.Health.health = Power;
        Enemy.Health.healthCurrent = Power;
        Enemy.Health.spawnValuable = false;
        gnome.enemyGnomeAnim.animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        gnome.enemyGnomeAnim.OnSpawn();
        gnome.enemyGnomeAnim.gameObject.AddComponent<ReaperGnomeVisual>();
        if (summon.Charged)
            ReaperGnomeEffects.AttachAura(Enemy.CenterTransform);
        // Update ignores the gnome for one second so the spawn animation can play.
        spawnEndsAt = Time.time + 1f;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

        Body.physGrabObject.Teleport(Body.rb.position, Body.followTarget.rotation);
        Body.physGrabObject.spawned = true;
        Body.rb.isKinematic = false;
        Enemy.CurrentState = EnemyState.Roaming;
        gnome.UpdateState(EnemyGnome.State.Spawn);
    }

    /// <summary>
    /// Runs only on the host or in single player, and clients just follow the synced state.
    /// </summary>
    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        // Expiry is checked before anything else, so even a stunned or frozen gnome is removed on
        // time.
        if (lifetime.Expired(true, PhotonNetwork.InRoom, Time.timeAsDouble,
            PhotonNetwork.ServerTimestamp))
        {
            if (Enemy.Health.deadImpulse) return;
            var aliveAtExpiry = !Enemy.Health.dead && Enemy.Health.healthCurrent > 0;
            // The non-short-circuit & makes Remove run even for a dead gnome. The soul cost is
            // refunded only if removal happened and the gnome was still alive.
            if (ReaperGnome.Remove(parent) & aliveAtExpiry)
                ReaperManager.RefundGnomeSummon(summon.SteamId, summon.SoulCost);
            return;
        }
        if (!RoleGameplayRelay.InPlay || !Alive) return;
        // Stun or being grabbed drops both targets. Setting searchAt to zero forces a new search
        // on the first frame after recovery.
        if (Enemy.IsStunned() || Body.grabbed)
        {
            swingTarget = null;
            if (target != null) Enemy.NavMeshAgent.ResetPath();
            target = null;
            searchAt = 0f;
            gnome.UpdateState(EnemyGnome.State.Stun);
            return;
        }

        var now = Time.time;
        if (now < spawnEndsAt || Enemy.FreezeTimer > 0f) return;
        // While a swing lasts (two seconds), the gnome holds still and keeps facing swingTarget.
        // It also keeps holding while the Attack state runs after PickaxeHit has consumed the
        // target.
        if (now < swingEndsAt && (swingTarget != null || gnome.currentState == EnemyGnome.State.Attack))
        {
            Enemy.NavMeshAgent.Stop(0.15f);
            if (swingTarget != null) Face(CombatPoint(swingTarget) - CombatPoint(Enemy));
            return;
        }
        swingTarget = null;

        if (now >= searchAt)
        {
            searchAt = now + SearchInterval;
            FindTargetAndPath();
        }
        // Within AttackStartReach and not jumping, the gnome stops. readyAt is set 2.5 s ahead and
        // swingEndsAt 2 s ahead, so a swing at t = 10 ends at 12 and the next can start at 12.5.
        // Out of reach, it shows Spot while the agent walks to the destination set by the search.
        if (IsSpawned(target))
        {
            var victim = target;
            var direction = CombatPoint(victim) - CombatPoint(Enemy);
            Face(direction);
            if (!Enemy.Jump.jumping && CanHit(Enemy, victim, AttackStartReach))
            {
                Enemy.NavMeshAgent.Stop(0.15f);
                if (now >= readyAt)
                {
                    readyAt = now + 2.5f;
                    swingEndsAt = now + 2f;
                    swingTarget = victim;
                    gnome.UpdateState(EnemyGnome.State.Attack);
                }
                else gnome.UpdateState(EnemyGnome.State.AttackReady);
            }
            else gnome.UpdateState(EnemyGnome.State.Spot);
            return;
        }

        var moving = Enemy.NavMeshAgent.Agent.velocity;
        Face(moving);
        // Roams only when the agent speed exceeds about 0.16 m/s, the square root of 0.025.
        gnome.UpdateState(moving.sqrMagnitude > 0.025f ? EnemyGnome.State.Roam : EnemyGnome.State.Idle);
    }

    /// <summary>
    /// Picks the nearest spawned, non-summoned enemy by straight-line distance. The enemy needs a
    /// free attack slot and a complete path to a navmesh point within 2 m of its position. Farther
    /// candidates are skipped before the costly path calculation.
    /// </summary>
    private void FindTargetAndPath()
    {
        Enemy best = null;
        var bestDistance = float.PositiveInfinity;
        var bestPoint = default(Vector3);
        var origin = CombatPoint(Enemy);
        var agent = Enemy.NavMeshAgent.Agent;
        if (!agent.enabled || !agent.isOnNavMesh) return;

        foreach (var candidateParent in EnemyDirector.instance.enemiesSpawned)
        {
            if (candidateParent == null || candidateParent.Enemy == null) continue;
            var candidate = candidateParent.Enemy;
            if (!IsSpawned(candidate) || IsSummoned(candidate)) continue;
            var distance = (CombatPoint(candidate) - origin).sqrMagnitude;
            if (distance >= bestDistance || !HasAttackSlot(candidate)) continue;
            if (!NavMesh.SamplePosition(NavPosition(candidate), out var hit, 2f, agent.areaMask) ||
                !agent.CalculatePath(hit.position, path) || path.status != NavMeshPathStatus.PathComplete)
                continue;
            bestDistance = distance;
            best = candidate;
            bestPoint = hit.position;
        }
        // Losing a target clears the old path. A roam point is chosen only when the agent has no
        // path left.
        if (best == null && target != null) Enemy.NavMeshAgent.ResetPath();
        target = best;
        if (target != null)
            Enemy.NavMeshAgent.SetDestination(bestPoint);
        else if (!Enemy.NavMeshAgent.HasPath() && SemiFunc.EnemyRoamPoint(Enemy, out var point))
            Enemy.NavMeshAgent.SetDestination(point);
    }

    /// <summary>
    /// The gnome's current target always keeps its slot, so the gnome never drops it for being
    /// counted. Otherwise the enemy is refused once five other living companions already target it.
    /// </summary>
    private bool HasAttackSlot(Enemy enemy)
    {
        if (target == enemy) return true;
        var attackers = 0;
        foreach (var companion in Companions)
            if (companion != null && companion.target == enemy && companion.Alive &&
                ++attackers >= MaxAttackersPerMonster) return false;
        return true;
    }

    private void Face(Vector3 direction) => Face(gnome.rotationTransform, direction);

    /// <summary>
    /// Height is ignored, and directions shorter than 0.05 m are skipped. Turning is capped at 720°
    /// per second.
    /// </summary>
    internal static void Face(Transform rotation, Vector3 direction)
    {
        direction.y = 0f;
        if (direction.sqrMagnitude > 0.0025f)
            rotation.rotation = Quaternion.RotateTowards(rotation.rotation,
                Quaternion.LookRotation(direction), 720f * Time.deltaTime);
    }

    /// <summary>
    /// swingTarget is cleared before the checks so one swing hits at most once. The checks are
    /// repeated with the longer PickaxeReach, and the damage equals Power, pushing away from the
    /// gnome. Retaliation is provoked only if the victim survives the hit.
    /// </summary>
    internal void PickaxeHit()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || swingTarget == null) return;
        var victim = swingTarget;
        swingTarget = null;
        if (!RoleGameplayRelay.InPlay || !Alive || Enemy.IsStunned() || Body.grabbed ||
            Time.time >= swingEndsAt || !IsSpawned(victim) || IsSummoned(victim) ||
            !CanHit(Enemy, victim, PickaxeReach)) return;
        if (victim.HasHealth)
            victim.Health.Hurt(Power, (CombatPoint(victim) - CombatPoint(Enemy)).normalized);
        if (IsSpawned(victim))
            ReaperGnomeRetaliation.Provoke(victim, this);
    }

    internal static bool IsSpawned(Enemy enemy) => enemy != null &&
        enemy.isActiveAndEnabled && enemy.EnemyParent != null && enemy.EnemyParent.Spawned &&
        enemy.CurrentState != EnemyState.Despawn &&
        (!enemy.HasHealth || (!enemy.Health.dead && enemy.Health.healthCurrent > 0));

    internal static Vector3 NavPosition(Enemy enemy) =>
        enemy.HasRigidbody ? enemy.Rigidbody.transform.position : enemy.transform.position;

    internal static Vector3 CombatPoint(Enemy enemy) =>
        enemy.CenterTransform != null ? enemy.CenterTransform.position : NavPosition(enemy);

    /// <summary>
    /// Refines the points toward each other: the victim's bounds point nearest the attacker, then
    /// the attacker's bounds point nearest that, then the victim's again. This measures the gap
    /// between bodies rather than between centres. A reach of 1.2 is compared as a squared distance
    /// of 1.44. A line hit still counts if it strikes part of the victim's own hierarchy.
    /// </summary>
    internal static bool CanHit(Enemy attacker, Enemy victim, float reach)
    {
        var attackerPoint = CombatPoint(attacker);
        var victimPoint = CombatPoint(victim);
        if (victim.HasRigidbody) victimPoint = victim.Rigidbody.rb.ClosestPointOnBounds(attackerPoint);
        if (attacker.HasRigidbody) attackerPoint = attacker.Rigidbody.rb.ClosestPointOnBounds(victimPoint);
        if (victim.HasRigidbody) victimPoint = victim.Rigidbody.rb.ClosestPointOnBounds(attackerPoint);
        return (attackerPoint - victimPoint).sqrMagnitude <= reach * reach &&
               (!Physics.Linecast(attackerPoint, victimPoint, out var hit, WorldObstructions,
                    QueryTriggerInteraction.Ignore) ||
                hit.transform.IsChildOf(victim.EnemyParent.transform));
    }

    internal Enemy AsEnemy => Enemy;

    /// <summary>Removes a spawned summon from the host's companion list immediately.</summary>
    internal static bool Remove(EnemyParent parent)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !parent.Spawned) return false;
        parent.Spawned = false;
        if (parent.Enemy != null && parent.Enemy.TryGetComponent(out ReaperGnome gnome))
            Companions.Remove(gnome);
        DestroySpawn(parent.gameObject);
        return true;
    }

    /// <summary>
    /// Multiplayer uses PhotonNetwork.Destroy so every client removes the object, and single player
    /// destroys it locally.
    /// </summary>
    private static void DestroySpawn(GameObject spawned)
    {
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom) PhotonNetwork.Destroy(spawned);
        else Destroy(spawned);
    }

    /// <summary>
    /// The summon payload carried from TrySpawn to the new behaviour.
    /// </summary>
    private readonly struct SummonInfo(string steamId, int soulCost, bool charged, int power)
    {
        internal readonly string SteamId = steamId;
        internal readonly int SoulCost = soulCost, Power = power;
        internal readonly bool Charged = charged;
    }
}

/// <summary>
/// Builds the charged gnome's aura by cloning the first particle system in a valuable prefab and
/// recolouring it white.
/// </summary>
internal static class ReaperGnomeEffects
{
    private const string LovePotionPath = "Valuables/02 Small/Valuable Wizard Love Potion";

    internal static void AttachAura(Transform anchor)
    {
        var prefab = Resources.Load<GameObject>(LovePotionPath);
        var source = prefab != null ? prefab.GetComponentInChildren<ParticleSystem>() : null;
        // A particle system on the prefab root is rejected, because instantiating it would clone
        // the whole valuable rather than just the effect.
        if (source == null || source.gameObject == prefab)
        {
            SynoRioPlugin.Logger.LogWarning(
                "The Reaper gnome's Love Potion particles are unavailable.");
            return;
        }
        var aura = UnityEngine.Object.Instantiate(source, anchor, false);
        aura.transform.localPosition = Vector3.zero;
        // Emission is stopped and cleared before the modules change. Play(true) then restarts the
        // system and its children with the new settings.
        aura.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        foreach (var particle in aura.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particle.main;
            main.startColor = White(main.startColor);
            // Looping with no stop action keeps the aura alive for the gnome's whole life.
            main.loop = true;
            main.stopAction = ParticleSystemStopAction.None;
            var colorOverLifetime = particle.colorOverLifetime;
            if (colorOverLifetime.enabled)
                colorOverLifetime.color = White(colorOverLifetime.color);
        }
        aura.Play(true);
    }

    /// <summary>
    /// Each colour becomes white while its alpha is kept. The gradient branches set the mode again
    /// because the gradient constructor would otherwise leave a random-colour source in plain
    /// gradient mode.
    /// </summary>
    private static ParticleSystem.MinMaxGradient White(ParticleSystem.MinMaxGradient source) =>
        source.mode switch
        {
            ParticleSystemGradientMode.Color => White(source.color),
            ParticleSystemGradientMode.TwoColors => new ParticleSystem.MinMaxGradient(
                White(source.colorMin), White(source.colorMax)),
            ParticleSystemGradientMode.Gradient => new ParticleSystem.MinMaxGradient(White(source.gradient))
            {
                mode = source.mode
            },
            ParticleSystemGradientMode.TwoGradients => new ParticleSystem.MinMaxGradient(
                White(source.gradientMin), White(source.gradientMax)),
            _ => new ParticleSystem.MinMaxGradient(White(source.gradient))
            {
                mode = source.mode
            }
        };

    /// <summary>
    /// Keeps the source's alpha keys and blend mode but replaces the colour keys with white at both
    /// ends.
    /// </summary>
    private static Gradient White(Gradient source)
    {
        var white = new Gradient { mode = source.mode };
        white.SetKeys(new[]
        {
            new GradientColorKey(Color.white, 0f),
            new GradientColorKey(Color.white, 1f)
        }, source.alphaKeys);
        return white;
    }

    private static Color White(Color source) => new(1f, 1f, 1f, source.a);
}
