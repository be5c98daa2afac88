/*
 * Tracks one player's reaper role, soul count and reaper skills, with the master client acting as
 * the authority. The owning client picks the role through SetLocalRole, which stamps a fresh
 * revision string and broadcasts it; the host acknowledges it. Requests and host replies carry
 * that revision, so messages from an older role state are dropped. Skill requests run directly on
 * the host or reach it by RPC, and the host spends souls, stores them in StatsManager under the
 * steam id, and pushes the count to the other clients. A non-additive scene load clears all of
 * this state.
 */
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using UnityEngine;
using SynoRio.Roles.Patches;

namespace SynoRio.Roles;

public class ReaperManager : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Key of the per-player soul table inside StatsManager.dictionaryOfDictionaries;
    /// SoulDictionary creates the table the first time it is missing.
    /// </summary>
    internal const string SoulStatKey = "syvoLorReaperSouls";
    internal static int SoulCapacity => RoleTuning.ReaperSoulLimit.IntValue;
    internal static int RevivalSoulCost => RoleTuning.ReaperReviveCost.IntValue;
    internal static int RevivalHealth => RoleTuning.ReaperReviveHealth.IntValue;
    /// <summary>
    /// Reviving never needs fewer souls than it costs: with a cost of 8 and a requirement setting
    /// of 5, the requirement is 8.
    /// </summary>
    internal static int RevivalSoulRequirement =>
        Math.Max(RevivalSoulCost, RoleTuning.ReaperReviveRequirement.IntValue);
    /// <summary>
    /// Scales the value down by 100 and clamps it to 1..GnomeMaxPower before truncating: 2500 gives
    /// 25, 50 gives 1, and 9000 gives 50.
    /// </summary>
    internal static int GnomeOrbPower(float value) =>
        (int)Math.Max(1f, Math.Min(GnomeMaxPower, value / 100f));
    internal const int DeadAllyHeal = 10;
    internal const int SelfReviveSoulCost = 30;
    internal const int GnomeSummonCount = 5;
    internal const int GnomeSoulCost = 5;
    internal const int GnomeBasePower = 10;
    internal const int GnomeMaxPower = 50;
    private const float DeathHeadRadiusMultiplier = 0.5f;
    private const float SkillFlashDuration = 0.6f;
    internal int Souls { get; private set; }
    internal int SummonedGnomeCount => ReaperGnome.LivingCount;
    internal int SummonedGnomeLimit => RoleTuning.ReaperGnomeLimit.IntValue;
    /// <summary>
    /// Sent over RPC as its int value and cast back by the owner, so every peer must keep the same
    /// member order.
    /// </summary>
    private enum Skill { SummonGnome, DeathHeal, ReviveAlly }
    public bool isReaper;
    public int enemyDeathTimer;
    private PlayerAvatar avatar;
    /// <summary>
    /// Soul count that arrived for a revision this copy has not yet seen; it is applied when
    /// setReaperStatusRPC delivers the matching revision.
    /// </summary>
    private (string, int)? pendingSoulState;
    /// <summary>
    /// Radius pushed by the host, used on clients in place of the lobby setting; it is cleared
    /// whenever the host changes or the room or scene is left.
    /// </summary>
    private float? hostRadius;
    private float? lastAuraRadius;
    private float nextAuraSync;
    private bool roleConfirmed;
    private float nextRoleSync;
    /// <summary>
    /// Request counters that rise on the owner and are remembered on the host, so a repeated or
    /// out-of-order request number is ignored.
    /// </summary>
    private int deathSkillSequence;
    private int lastDeathSkillRequest;
    private int summonSequence;
    private int lastSummonRequest;
    /// <summary>
    /// Unscaled-time expiries that drive the short skill flash shown by the *Active properties.
    /// </summary>
    private float gnomeSummonUntil;
    private float deathHealUntil;
    private float reviveAllyUntil;
    private string roleRevision = string.Empty;
    /// <summary>
    /// Heal ids already applied on this client, so a heal that arrives twice only takes effect
    /// once.
    /// </summary>
    private readonly HashSet<string> appliedDeaths = new HashSet<string>();
    private static bool Host => SemiFunc.IsMasterClientOrSingleplayer();
    private static bool Networked => SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom;
    private bool Owner => !SemiFunc.IsMultiplayer() || photonView.IsMine;
    private static bool FromHost(PhotonMessageInfo info) =>
        Networked && info.Sender != null && info.Sender == PhotonNetwork.MasterClient;
    /// <summary>
    /// A client may only ask for a skill on its own local avatar; a non-host must also be in a room
    /// with a valid view and have the host's acknowledgement of its current role revision.
    /// </summary>
    private bool CanRequestSkill => Owner
        && avatar == PlayerAvatar.instance
        && (Host || (Networked && roleConfirmed && photonView.ViewID > 0));
    internal bool CanSummonGnome => CanRequestSkill && HasSummonRequirements();
    internal bool GnomeSummonActive => Time.unscaledTime < gnomeSummonUntil;
    internal bool DeathHealActive => Time.unscaledTime < deathHealUntil;
    internal bool ReaperReviveActive => Time.unscaledTime < reviveAllyUntil;
    internal bool CanSelfRevive => CanRequestSkill
        && DeathSkillHead(SelfReviveSoulCost) != null;
    internal bool CanHarvestRevive => CanRequestSkill
        && RevivableAlly(HeldDeathHead()) != null;
    /// <summary>
    /// Mirrors the host's death-heal check, so the skill only looks usable when at least one
    /// living, hurt ally stands within half the aura radius of the death head.
    /// </summary>
    internal bool CanUseDeathHeal
    {
        get
        {
            PlayerDeathHead head = CanRequestSkill ? DeathSkillHead(1) : null;
            if (head == null)
                return false;
            Vector3 origin = head.transform.position;
            float radius = EffectiveVampirismRadius * DeathHeadRadiusMultiplier;
            foreach (PlayerAvatar ally in SemiFunc.PlayerGetAll())
            {
                if (CanHealAlly(ally, origin, radius))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// The host computes the radius from upgrades itself; a client uses the value the host sent and
    /// falls back to the lobby setting until one arrives.
    /// </summary>
    public float EffectiveVampirismRadius =>
        SemiFunc.IsMasterClientOrSingleplayer() ? CalculateHostRadius()
        : hostRadius ?? LobbySettings.Read<float>(SynoRioPlugin.Settings.ReaperVampirismRadius);

    private float CalculateHostRadius() => VampirismAuraProgression.Radius(
        LobbySettings.Read<float>(SynoRioPlugin.Settings.ReaperVampirismRadius),
        VampirismAuraUpgradeSettings.RadiusPerLevel.Value,
        Upgrader.GetStat(avatar.steamID, "playerUpgradeSyvoLorVampirismAura"),
        VampirismAuraUpgradeSettings.MaximumLevel.Value,
        VampirismAuraUpgradeSettings.Enabled.Value);

    /// <summary>
    /// Host-only push of a remote player's aura radius to that player's client. It sends only when
    /// the value changed unless force is set; the host's own avatar is skipped because it
    /// calculates the radius directly.
    /// </summary>
    internal void RefreshAuraProgression(bool force = false)
    {
        if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom
            || !PhotonNetwork.IsMasterClient || avatar == null
            || photonView == null || photonView.ViewID == 0)
            return;
        Photon.Realtime.Player owner = photonView.Owner;
        if (owner == null || owner == PhotonNetwork.LocalPlayer)
            return;
        float radius = CalculateHostRadius();
        if (!force && lastAuraRadius == radius)
            return;
        lastAuraRadius = radius;
        photonView.RPC("DortedorReaperAuraStateRPC", owner, radius);
    }

    [PunRPC]
    public void DortedorReaperAuraStateRPC(float radius, PhotonMessageInfo info)
    {
        // Accepted only on the owning client and only from the current master client.
        if (!Owner || !PhotonNetwork.InRoom || info.Sender == null
            || info.Sender != PhotonNetwork.MasterClient)
            return;
        hostRadius = radius;
    }

    private void Awake()
    {
        avatar = GetComponent<PlayerAvatar>();
        // Paired with the unsubscribe in OnDestroy so a destroyed component is not called on later
        // scene loads.
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
    }

    public void SetLocalRole(bool reaper)
    {
        if (!Owner)
            return;
        // An empty revision means the role was never sent since the last reset, so the same value
        // is still stamped and broadcast.
        if (isReaper == reaper && !string.IsNullOrEmpty(roleRevision))
            return;
        isReaper = reaper;
        if (Host && reaper)
            RestoreSouls();
        // A fresh revision invalidates pending requests and soul updates tied to the previous role
        // choice.
        roleRevision = System.Guid.NewGuid().ToString("N");
        // Offline play and the host need no acknowledgement; other clients wait for
        // DortedorReaperRoleAckRPC before they can request skills.
        roleConfirmed = !Networked || Host;
        SendLocalRole();
    }

    private void SendLocalRole()
    {
        // Sets the next resend time; Update keeps calling this every half second until the host
        // acknowledges the revision.
        nextRoleSync = Time.unscaledTime + 0.5f;
        if (Networked && !string.IsNullOrEmpty(roleRevision))
            photonView.RPC("setReaperStatusRPC", RpcTarget.All, avatar.steamID, isReaper, roleRevision);
    }

    [PunRPC]
    public void setReaperStatusRPC(string steamID, bool reaper, string revision, PhotonMessageInfo info)
    {
        // In multiplayer only the avatar's owner may announce its role, and the steam id must
        // match this avatar.
        if (SemiFunc.IsMultiplayer() && (info.Sender == null
            || info.Sender != photonView.Owner))
            return;
        if (steamID != avatar.steamID || string.IsNullOrEmpty(revision))
            return;
        // The host refuses to switch a player into the reaper role while RoleGameplayRelay.InPlay
        // is false, and it then sends no acknowledgement, so the owner keeps retrying.
        if (Host && reaper && !RoleGameplayRelay.InPlay)
            return;
        isReaper = reaper;
        if (Host && reaper)
            RestoreSouls();
        roleRevision = revision;
        // Applies a soul count that reached this copy before the role message carrying the same
        // revision.
        if (pendingSoulState is { } pending && pending.Item1 == revision)
        {
            Souls = pending.Item2;
            pendingSoulState = null;
        }
        if (Host && reaper)
            SendSoulState();
        // Acknowledges the exact revision, so the owner ignores an acknowledgement for a role it
        // has since replaced.
        if (Host && Networked && photonView.Owner != null)
            photonView.RPC("DortedorReaperRoleAckRPC", photonView.Owner, revision);
    }

    [PunRPC]
    public void DortedorReaperRoleAckRPC(string revision, PhotonMessageInfo info)
    {
        if (Owner && FromHost(info) && revision == roleRevision)
            roleConfirmed = true;
    }

    /// <summary>
    /// Host-side reward for an enemy death. A living reaper measures from its body with the full
    /// radius, and a dead reaper measures from its death head with half the radius. With a radius
    /// of 10, a dead reaper only counts kills within 5 units: an enemy 6 units away gives 36 &gt;
    /// 25 and no soul.
    /// </summary>
    internal bool AwardFromHost(Vector3 enemyPosition)
    {
        if (!Host || !LobbySettings.Read<bool>(SynoRioPlugin.Settings.EnableReaper)
            || !HasReaperRoleInPlay())
            return false;
        float radius = EffectiveVampirismRadius;
        bool living = RoleGameplayRelay.Alive(avatar);
        PlayerDeathHead head = living ? null : ActiveDeathHead();
        if (!living && head == null)
            return false;
        if (!living)
            radius *= DeathHeadRadiusMultiplier;
        Vector3 source = living ? avatar.transform.position : head.transform.position;
        Vector3 offset = source - enemyPosition;
        if (offset.sqrMagnitude > radius * radius)
            return false;
        // At capacity no soul is added, but a living reaper can still be healed.
        bool awarded = Souls < SoulCapacity;
        if (awarded)
        {
            Souls++;
            SaveSouls();
            SendSoulState();
            RoleGameplayRelay.PlayCueOnHost(avatar, RoleCue.ReaperSoul);
        }
        if (!living)
            return awarded;
        int healAmount = Mathf.Max(0,
            SynoRioPlugin.Settings.ReaperHealAmountPerKill.Value);
        // The heal is skipped at full health, during the frame cooldown, or when the setting is
        // zero; otherwise the host starts the cooldown, and the method returns true even when no
        // soul was added.
        if (avatar.playerHealth.health >= avatar.playerHealth.maxHealth
            || enemyDeathTimer > 0 || healAmount == 0)
            return awarded;
        int cooldownFrames = Mathf.Max(0,
            LobbySettings.Read<int>(SynoRioPlugin.Settings.ReaperBuffCooldownFrames));
        enemyDeathTimer = cooldownFrames;
        // A unique id per heal lets the owner's appliedDeaths set drop repeated deliveries.
        string healId = System.Guid.NewGuid().ToString("N");
        if (Owner)
            ApplyReaperHeal(healId, roleRevision, healAmount, cooldownFrames);
        else if (Networked && photonView.Owner != null)
            photonView.RPC("DortedorReaperHealRPC", photonView.Owner, healId, roleRevision, healAmount,
                cooldownFrames);
        return true;
    }

    [PunRPC]
    public void DortedorReaperHealRPC(
        string deathId, string revision, int healAmount, int cooldownFrames, PhotonMessageInfo info)
    {
        if (FromHost(info))
            ApplyReaperHeal(deathId, revision, healAmount, cooldownFrames);
    }

    private bool HasReaperRoleInPlay() =>
        isReaper && !string.IsNullOrEmpty(roleRevision) && RoleGameplayRelay.InPlay;

    private bool CanUseReaperRole() => HasReaperRoleInPlay()
        && RoleGameplayRelay.Alive(avatar);

    internal static bool IsLivingReaper(PlayerAvatar player) =>
        player != null && LobbySettings.Read<bool>(SynoRioPlugin.Settings.EnableReaper)
        && player.GetComponent<ReaperManager>()?.CanUseReaperRole() == true;

    /// <summary>
    /// Returns the avatar's death head only once it is set up, triggered, has finished its trigger
    /// timer, and is active with a live grab object; otherwise null.
    /// </summary>
    private PlayerDeathHead ActiveDeathHead()
    {
        if (avatar == null || !avatar.deadSet || avatar.playerHealth == null)
            return null;
        PlayerDeathHead head = avatar.playerDeathHead;
        return head != null && head.playerAvatar == avatar && head.setup
            && head.triggered && head.triggeredTimer <= 0f
            && head.physGrabObject != null && !head.physGrabObject.dead
            && head.gameObject.activeInHierarchy
            ? head : null;
    }

    /// <summary>
    /// Needs at least GnomeSoulCost souls, counting only up to capacity, and room under the gnome
    /// limit for a full batch of GnomeSummonCount gnomes.
    /// </summary>
    private bool HasSummonRequirements() => LobbySettings.Read<bool>(SynoRioPlugin.Settings.EnableReaper)
        && CanUseReaperRole() && Math.Min(Souls, SoulCapacity) >= GnomeSoulCost
        && ReaperGnome.SpawnAvailable
        && SummonedGnomeLimit - SummonedGnomeCount >= GnomeSummonCount;

    internal void RequestGnomeSummon()
    {
        if (!CanSummonGnome)
            return;
        if (Host)
        {
            SummonGnomeOnHost();
            return;
        }
        photonView.RPC("DortedorReaperSummonRequestRPC", RpcTarget.MasterClient, roleRevision, ++summonSequence);
    }

    [PunRPC]
    public void DortedorReaperSummonRequestRPC(string revision, int sequence, PhotonMessageInfo info)
    {
        // Only the avatar's owner, using the current revision and a higher sequence number than
        // the last one handled, can trigger a summon on the host.
        if (!Host || !Networked || info.Sender == null
            || info.Sender != photonView.Owner || revision != roleRevision
            || sequence <= lastSummonRequest)
            return;
        lastSummonRequest = sequence;
        SummonGnomeOnHost();
    }

    private void SummonGnomeOnHost()
    {
        // Souls are spent only after ReaperGnome.TrySpawn succeeds.
        if (!HasSummonRequirements() || !ReaperGnome.TrySpawn(avatar))
            return;
        SpendSouls(GnomeSoulCost);
        ConfirmSkill(Skill.SummonGnome);
    }

    /// <summary>
    /// Host-side refund to a player's stored count, capped at capacity, with a negative stored
    /// value treated as zero. With 3 stored, a cost of 5 and a cap of 6, the stored value becomes
    /// 6; the matching avatar's manager is then updated and broadcast.
    /// </summary>
    internal static void RefundGnomeSummon(string steamId, int cost)
    {
        if (!Host || !RoleGameplayRelay.InPlay || cost <= 0 || string.IsNullOrEmpty(steamId))
            return;
        var stats = SoulDictionary();
        if (stats == null)
            return;
        stats.TryGetValue(steamId, out int current);
        int value = Math.Min(SoulCapacity, Math.Max(0, current) + cost);
        stats[steamId] = value;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
        {
            if (player == null || player.steamID != steamId
                || !player.TryGetComponent(out ReaperManager owner))
                continue;
            owner.Souls = value;
            owner.SendSoulState();
            return;
        }
    }

    /// <summary>
    /// A dead reaper's death head, returned only when the reaper role is active and enough souls
    /// are held, counting only up to capacity; otherwise null.
    /// </summary>
    private PlayerDeathHead DeathSkillHead(int cost)
    {
        return !LobbySettings.Read<bool>(SynoRioPlugin.Settings.EnableReaper) || !HasReaperRoleInPlay()
            || Math.Min(Souls, SoulCapacity) < cost
            ? null : ActiveDeathHead();
    }

    private static bool CanHealAlly(PlayerAvatar ally, Vector3 origin, float radius) =>
        RoleGameplayRelay.Alive(ally) && ally.playerHealth.health < ally.playerHealth.maxHealth
        && (ally.transform.position - origin).sqrMagnitude <= radius * radius;

    internal void RequestDeathSkill(bool selfRevive)
    {
        // Self-revive costs SelfReviveSoulCost souls; the death heal costs 1.
        if (!CanRequestSkill || DeathSkillHead(selfRevive
            ? SelfReviveSoulCost : 1) == null)
            return;
        if (Host)
        {
            UseDeathSkillOnHost(selfRevive);
            return;
        }
        photonView.RPC("DortedorReaperDeathSkillRequestRPC", RpcTarget.MasterClient, roleRevision,
            ++deathSkillSequence, selfRevive);
    }

    [PunRPC]
    public void DortedorReaperDeathSkillRequestRPC(
        string revision, int sequence, bool selfRevive, PhotonMessageInfo info)
    {
        if (!Host || !Networked || info.Sender == null
            || info.Sender != photonView.Owner || revision != roleRevision
            || sequence <= lastDeathSkillRequest)
            return;
        lastDeathSkillRequest = sequence;
        UseDeathSkillOnHost(selfRevive);
    }

    private void UseDeathSkillOnHost(bool selfRevive)
    {
        // The host checks the souls and the death head again, because they can change between the
        // client's request and this call.
        int cost = selfRevive ? SelfReviveSoulCost : 1;
        PlayerDeathHead head = DeathSkillHead(cost);
        if (head == null)
            return;
        if (selfRevive)
        {
            // Souls are spent only if the revive took effect, that is when the avatar is no longer
            // dead or disabled afterwards.
            avatar.Revive(false);
            if (avatar.deadSet || avatar.isDisabled)
                return;
            SpendSouls(cost);
            avatar.playerHealth.HealOther(avatar.playerHealth.maxHealth, false);
            RoleGameplayRelay.PlayCueOnHost(avatar, RoleCue.ReaperRevive);
            return;
        }

        Vector3 origin = head.transform.position;
        float radius = EffectiveVampirismRadius * DeathHeadRadiusMultiplier;
        bool healed = false;
        // A single soul pays for the whole heal no matter how many allies are in range; each hurt,
        // living ally within half the aura radius gets DeadAllyHeal health.
        foreach (PlayerAvatar ally in SemiFunc.PlayerGetAll())
        {
            if (!CanHealAlly(ally, origin, radius))
                continue;
            if (!healed)
            {
                SpendSouls(cost);
                healed = true;
            }
            ally.playerHealth.HealOther(DeadAllyHeal, true);
        }
        if (healed)
        {
            RoleGameplayRelay.PlayCueOnHost(avatar, RoleCue.ReaperDeathHeal);
            ConfirmSkill(Skill.DeathHeal);
        }
    }

    private void SpendSouls(int cost)
    {
        // Clamps to capacity before subtracting, so with 12 souls, a capacity of 10 and a cost of
        // 5 the result is 5. It then stores and broadcasts the new count.
        Souls = Math.Min(Souls, SoulCapacity) - cost;
        SaveSouls();
        SendSoulState();
    }

    private void ApplyReaperHeal(string deathId, string revision, int healAmount,
        int cooldownFrames)
    {
        // The owner applies only heals for its current revision while alive in the role, and each
        // heal id only once.
        if (!Owner || !CanUseReaperRole() || revision != roleRevision
            || string.IsNullOrEmpty(deathId) || !appliedDeaths.Add(deathId))
            return;
        PlayerHealth health = avatar.playerHealth;
        // Limited to missing health: at 95 of 100 health, a heal of 10 restores 5.
        int amount = Mathf.Min(Mathf.Max(0, healAmount),
            Mathf.Max(0, health.maxHealth - health.health));
        if (amount > 0)
            health.Heal(amount, true);
        enemyDeathTimer = Mathf.Max(0, cooldownFrames);
    }

    internal void RequestHarvestRevive()
    {
        // Early client-side check; the host repeats the full validation in ReviveFromHost through
        // RevivableAlly.
        if (!Owner || avatar != PlayerAvatar.instance || !CanUseReaperRole()
            || Souls < RevivalSoulRequirement)
            return;
        PhysGrabObject held = HeldDeathHead();
        if (held == null || held.GetComponent<PlayerDeathHead>() == null)
            return;
        if (Host)
            ReviveFromHost(held);
        else if (Networked && photonView.ViewID > 0 && held.photonView != null
            && held.photonView.ViewID > 0)
            photonView.RPC("DortedorReaperReviveRequestRPC", RpcTarget.MasterClient, roleRevision, held.photonView.ViewID);
    }

    /// <summary>
    /// Returns whatever the avatar is holding; callers check for a PlayerDeathHead themselves.
    /// </summary>
    private PhysGrabObject HeldDeathHead()
    {
        PhysGrabber grabber = avatar.physGrabber;
        return grabber != null && grabber.grabbed ? grabber.grabbedPhysGrabObject : null;
    }

    [PunRPC]
    public void DortedorReaperReviveRequestRPC(
        string revision, int headId, PhotonMessageInfo info)
    {
        if (!Host || !Networked || info.Sender == null
            || info.Sender != photonView.Owner || revision != roleRevision || headId <= 0)
            return;
        // The head is looked up by view id on the host; if it is missing, the null reaches
        // RevivableAlly, which rejects it.
        ReviveFromHost(PhotonView.Find(headId)
            ?.GetComponent<PhysGrabObject>());
    }

    private void ReviveFromHost(PhysGrabObject held)
    {
        PlayerAvatar ally = RevivableAlly(held);
        if (ally == null)
            return;
        // Souls are spent and health added only if the revive actually left the ally alive and
        // enabled.
        ally.Revive(false);
        if (ally.deadSet || ally.isDisabled)
            return;
        SpendSouls(RevivalSoulCost);
        // Adds RevivalHealth minus one through HealOther after the revive.
        ally.playerHealth.HealOther(
            RevivalHealth - 1, false);
        RoleGameplayRelay.PlayCueOnHost(avatar, RoleCue.ReaperRevive);
        ConfirmSkill(Skill.ReviveAlly);
    }

    /// <summary>
    /// The flash runs locally when the host owns the avatar; otherwise the host tells the owner to
    /// show it.
    /// </summary>
    private void ConfirmSkill(Skill skill)
    {
        if (Owner)
            FlashSkill(skill);
        else if (Networked && photonView.Owner != null)
            photonView.RPC("DortedorReaperSkillUsedRPC", photonView.Owner, roleRevision,
                (int)skill);
    }

    [PunRPC]
    public void DortedorReaperSkillUsedRPC(
        string revision, int skill, PhotonMessageInfo info)
    {
        if (Owner && FromHost(info) && revision == roleRevision
            && HasReaperRoleInPlay())
            FlashSkill((Skill)skill);
    }

    private void FlashSkill(Skill skill)
    {
        float expiry = Time.unscaledTime + SkillFlashDuration;
        switch (skill)
        {
            case Skill.SummonGnome: gnomeSummonUntil = expiry; break;
            case Skill.DeathHeal: deathHealUntil = expiry; break;
            case Skill.ReviveAlly: reviveAllyUntil = expiry; break;
        }
    }

    /// <summary>
    /// The reaper must be holding this grab object with its own grabber, and it must be the set-up,
    /// triggered death head of a different, dead player whose avatar still points to that head;
    /// otherwise null.
    /// </summary>
    private PlayerAvatar RevivableAlly(PhysGrabObject held)
    {
        if (!LobbySettings.Read<bool>(SynoRioPlugin.Settings.EnableReaper)
            || !CanUseReaperRole() || Math.Min(Souls, SoulCapacity) < RevivalSoulRequirement
            || held == null || held.dead || !held.gameObject.activeInHierarchy
            || avatar.physGrabber == null || !held.playerGrabbing.Contains(avatar.physGrabber))
            return null;
        PlayerDeathHead head = held.GetComponent<PlayerDeathHead>();
        if (head == null || !head.setup || !head.triggered || head.triggeredTimer > 0f
            || head.physGrabObject != held)
            return null;
        PlayerAvatar ally = head.playerAvatar;
        return ally != null && ally != avatar && ally.deadSet
            && ally.playerDeathHead == head && ally.playerHealth != null ? ally : null;
    }

    private void RestoreSouls()
    {
        var stats = SoulDictionary();
        // A missing table, a missing steam id or no saved entry all give 0.
        int saved = stats != null && !string.IsNullOrEmpty(avatar.steamID)
            && stats.TryGetValue(avatar.steamID, out int value) ? value : 0;
        Souls = Math.Max(0, Math.Min(SoulCapacity, saved));
        // Writes the clamped value back so an out-of-range saved count does not come back later.
        if (stats != null && saved != Souls) stats[avatar.steamID] = Souls;
    }

    private void SaveSouls()
    {
        var stats = SoulDictionary();
        if (stats != null && !string.IsNullOrEmpty(avatar.steamID)) stats[avatar.steamID] = Souls;
    }

    private static Dictionary<string, int> SoulDictionary()
    {
        // Returns null when no StatsManager exists, and callers then skip saving.
        if (StatsManager.instance == null) return null;
        if (!StatsManager.instance.dictionaryOfDictionaries.TryGetValue(SoulStatKey, out var stats))
        { stats = new Dictionary<string, int>();
          StatsManager.instance.dictionaryOfDictionaries.Add(SoulStatKey, stats); }
        return stats;
    }

    private void SendSoulState(Photon.Realtime.Player recipient = null)
    {
        // With no recipient the count goes to everyone but the sender; OnPlayerEnteredRoom passes
        // the newcomer only.
        if (!Networked || photonView.ViewID <= 0 || string.IsNullOrEmpty(roleRevision)) return;
        if (recipient == null)
            photonView.RPC("DortedorReaperSoulStateRPC", RpcTarget.Others, roleRevision, Souls);
        else
            photonView.RPC("DortedorReaperSoulStateRPC", recipient, roleRevision, Souls);
    }

    [PunRPC]
    public void DortedorReaperSoulStateRPC(string revision, int souls, PhotonMessageInfo info)
    {
        // Only the host's messages are accepted, and only while in play; the count, raised to at
        // least 1, must pass the soul limit setting's Accepts check.
        if (!FromHost(info) || !RoleGameplayRelay.InPlay || string.IsNullOrEmpty(revision)
            || souls < 0 || !RoleTuning.ReaperSoulLimit.Accepts(Math.Max(1, souls)))
            return;
        if (revision == roleRevision) Souls = souls;
        else if (!Owner && string.IsNullOrEmpty(roleRevision)) pendingSoulState = (revision, souls);
    }

    public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        // A player who joins late receives the owner's current role and, from the host, any
        // nonzero soul count.
        if (Owner && !string.IsNullOrEmpty(roleRevision))
            photonView.RPC("setReaperStatusRPC", newPlayer, avatar.steamID, isReaper, roleRevision);
        if (Host && RoleGameplayRelay.InPlay && Souls > 0) SendSoulState(newPlayer);
    }

    private void Update()
    {
        if (Owner && Networked && !roleConfirmed && !string.IsNullOrEmpty(roleRevision)
            && Time.unscaledTime >= nextRoleSync)
            SendLocalRole();
        // Lowers a stored count that is above a capacity setting which has since been reduced.
        if (Host && Souls > SoulCapacity)
        {
            Souls = SoulCapacity;
            SaveSouls();
            SendSoulState();
        }
        // The heal cooldown counts down once per frame, not in seconds.
        if (enemyDeathTimer > 0) enemyDeathTimer--;
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient
            && Time.unscaledTime >= nextAuraSync)
        {
            // Checks the aura radius twice a second; RefreshAuraProgression only sends when the
            // value changed.
            nextAuraSync = Time.unscaledTime + 0.5f;
            RefreshAuraProgression();
        }
    }

    public override void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
    {
        // A new host must recompute the radius and resend it, so both cached values are dropped
        // first.
        hostRadius = null; lastAuraRadius = null; RefreshAuraProgression();
    }

    public override void OnLeftRoom()
    {
        hostRadius = null; lastAuraRadius = null; Souls = 0; pendingSoulState = null;
    }

    private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene,
        UnityEngine.SceneManagement.LoadSceneMode mode)
    {
        // Additive loads keep the role; any other load clears the role, revision, sequence
        // counters, timers, souls and heal ids.
        if (mode == UnityEngine.SceneManagement.LoadSceneMode.Additive) return;
        isReaper = false; roleRevision = string.Empty; roleConfirmed = false;
        enemyDeathTimer = 0; deathSkillSequence = 0; lastDeathSkillRequest = 0;
        summonSequence = 0; lastSummonRequest = 0;
        gnomeSummonUntil = deathHealUntil = reviveAllyUntil = 0f;
        Souls = 0; pendingSoulState = null; lastAuraRadius = null;
        hostRadius = null;
        appliedDeaths.Clear();
    }

    private void OnDestroy() =>
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
}
