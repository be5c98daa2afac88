/*
 * Runs a per-player channelled laser that the local player pays for in mana pulses and the host
 * authorises. Update checks the scene, reads input on the owning client, stops the host's beam
 * when the Mage role is gone or the paid time runs out, and draws the beam with damage enabled
 * only inside the paid window. Clients send pulse and release RPCs to the master client, which
 * validates them and broadcasts the firing state to the others. The laser object is built from the
 * staff prefab on first use and torn down on scene change, room exit, host change or destruction.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using SynoRio;
using SynoRio.Roles.Patches;
using SynoRio.Roles;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SynoRio.Roles
{
    // Wizard-staff laser held with the Godzilla key. Every third of a second of holding spends one mana;
    // the host keeps the beam alive while pulses are paid, and the native laser's hurt collider deals
    // 25 damage per tick with the same third-of-a-second cooldown.
    internal sealed class MageGodzilla : MonoBehaviourPunCallbacks
    {
        const string StaffPath = "Valuables/06 Tall/Valuable Wizard Dumgolfs Staff";
        const float ManaInterval = 1f / 3f;
        internal const int DamagePerTick = 25;
        const float RemotePulseGrace = 0.1f;
        const float Range = 15f;
        /// <summary>
        /// Null when neither LaserActive overload exists, which makes EnsureLaser fail and keeps
        /// the beam off.
        /// </summary>
        static readonly Action<SemiLaser, Vector3, Vector3, bool> DrawNativeLaser = GetNativeDraw();
        static SemiLaser template;
        /// <summary>
        /// Shared by all instances: the staff prefab is looked up once per process, so a failed
        /// load is never retried.
        /// </summary>
        static bool checkedTemplate;
        PlayerAvatar avatar;
        Scene scene;
        SemiLaser laser;
        HurtCollider hurt;
        /// <summary>
        /// Hold the hurt collider's original player, enemy and physics switches, so damage is only
        /// ever re-enabled for the categories the prefab had.
        /// </summary>
        bool hurtsPlayers, hurtsEnemies, hurtsObjects;
        bool sending, firing;
        /// <summary>
        /// paidUntil ends host firing, while damagePaidUntil limits damage to one interval after
        /// each paid pulse. This lets the beam stay visible during the remote grace period without
        /// hurting anything.
        /// </summary>
        float nextMana, paidUntil, damagePaidUntil;
        double lastRemotePulse = double.NegativeInfinity;

        internal bool Active => firing;

        static bool Host => SemiFunc.IsMasterClientOrSingleplayer();
        static bool Networked => SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom;

        void Awake()
        {
            avatar = GetComponent<PlayerAvatar>();
            scene = SceneManager.GetActiveScene();
        }

        void Update()
        {
            EnsureScene();
            bool canCast = RoleGameplayRelay.ForRole(avatar, RoleId.Mage) != null;
            if (avatar.isLocal)
                HandleInput(canCast);
            // Only the host ends the beam on its own; other clients follow
            // DortedorGodzillaStateRPC.
            if (Host && firing && (!canCast || Time.time >= paidUntil))
                SetHostFiring(false);
            if (firing && canCast && avatar.localCamera != null && EnsureLaser())
            {
                SetDamageEnabled(Time.time < damagePaidUntil);
                DrawBeam(avatar.localCamera.GetOverrideTransform());
            }
            else
                SetDamageEnabled(false);
        }

        void HandleInput(bool canCast)
        {
            PlayerController movement = PlayerController.instance;
            bool input = canCast && guiManager.isMage
                && movement != null && movement.InputDisableTimer <= 0f
                && (ChatManager.instance == null || !ChatManager.instance.chatActive)
                && Input.GetKey(SynoRioPlugin.Settings.GodzillaKey.Value);
            // The key is held but the next pulse is not due yet, so the current state is kept and
            // the release branch below does not run between pulses.
            if (input && Time.time < nextMana)
                return;

            // A pulse is only sent when mana remains and the laser can be built; otherwise control
            // falls through and a running beam is released.
            if (input && guiManager.aviableMana > 0 && avatar.localCamera != null && EnsureLaser())
            {
                if (SynoRioPlugin.GUIinstance?.SpendGodzillaMana() == true)
                {
                    nextMana = Time.time + ManaInterval;
                    sending = true;
                    // The host pays for exactly one interval locally, while pulses from remote
                    // clients get extra grace on the host to cover network delay.
                    if (Host) AcceptPulse(ManaInterval);
                    else if (Networked) photonView.RPC("DortedorGodzillaInputRPC", RpcTarget.MasterClient, true);
                    return;
                }
            }

            if (sending)
            {
                sending = false;
                if (Host) SetHostFiring(false);
                else if (Networked) photonView.RPC("DortedorGodzillaInputRPC", RpcTarget.MasterClient, false);
            }
        }

        [PunRPC]
        public void DortedorGodzillaInputRPC(bool pulse, PhotonMessageInfo info)
        {
            // Only the host acts on these, and only for calls from the view's owner.
            if (!Host || !Networked || !SemiFunc.OwnerOnlyRPC(info, photonView)) return;
            EnsureScene();
            if (!pulse)
            {
                SetHostFiring(false);
                return;
            }
            // Drops pulses closer than about 0.293 s of server time to the last accepted one, and
            // pulses sent more than 0.75 s ago. Extra or delayed RPCs therefore cannot buy more
            // beam time than the paid cadence.
            if (RoleGameplayRelay.ForRole(avatar, RoleId.Mage) == null || info.SentServerTime - lastRemotePulse < ManaInterval - 0.04f
                || PhotonNetwork.Time - info.SentServerTime > 0.75)
                return;
            lastRemotePulse = info.SentServerTime;
            // Example: a pulse accepted at host time 10.0 keeps the beam firing until 10.433 but
            // keeps damage on only until 10.333.
            AcceptPulse(ManaInterval + RemotePulseGrace);
        }

        void AcceptPulse(float duration)
        {
            if (!EnsureLaser()) return;
            paidUntil = Time.time + duration;
            damagePaidUntil = Time.time + ManaInterval;
            SetHostFiring(true);
        }

        void SetHostFiring(bool active)
        {
            // Repeated activations are not filtered, so each accepted pulse rebroadcasts true and
            // refreshes the other clients' damage window.
            if (firing == active && !active) return;
            firing = active;
            if (!active) SetDamageEnabled(false);
            if (Networked && photonView.ViewID > 0)
                photonView.RPC("DortedorGodzillaStateRPC", RpcTarget.Others, active);
        }

        [PunRPC]
        public void DortedorGodzillaStateRPC(bool active, PhotonMessageInfo info)
        {
            // State changes are accepted only from the master client.
            if (Networked && info.Sender?.IsMasterClient == true)
            {
                EnsureScene();
                firing = active;
                damagePaidUntil = active ? Time.time + ManaInterval : 0f;
                if (!active) SetDamageEnabled(false);
            }
        }

        bool EnsureLaser()
        {
            if (DrawNativeLaser == null) return false;
            if (laser != null) return true;
            if (!checkedTemplate)
            {
                checkedTemplate = true;
                GameObject prefab = Resources.Load<GameObject>(StaffPath);
                if (prefab != null && prefab.TryGetComponent(out ValuableWizardStaff staff))
                    template = staff.semiLaser;
                if (template == null)
                    SynoRioPlugin.Logger.LogError("Godzilla: the wizard staff laser prefab could not be loaded.");
            }
            if (template == null) return false;

            // Each player gets their own instance of the shared template.
            laser = UnityEngine.Object.Instantiate(template);
            hurt = laser.GetComponentInChildren<HurtCollider>(true);
            if (hurt != null)
            {
                hurtsPlayers = hurt.playerLogic;
                hurtsEnemies = hurt.enemyLogic;
                hurtsObjects = hurt.physLogic;
                // Both enemy and player hits deal the fixed tick damage without killing, at most
                // once per mana interval.
                hurt.enemyKill = false; hurt.enemyDamage = DamagePerTick; hurt.enemyDamageCooldown = ManaInterval;
                hurt.playerKill = false; hurt.playerDamage = DamagePerTick; hurt.playerDamageCooldown = ManaInterval;
                hurt.physDamageCooldown = ManaInterval;
                // The caster is ignored as a player and, through its tumble grab object, as a
                // physics object.
                hurt.ignorePlayers.Add(avatar);
                hurt.playerCausingHurtOverride = avatar;
                if (avatar.tumble != null && avatar.tumble.physGrabObject != null)
                    hurt.ignoreObjects.Add(avatar.tumble.physGrabObject);
                // Damage starts off until Update finds a paid window.
                SetDamageEnabled(false);
            }
            laser.gameObject.SetActive(true);
            return true;
        }

        void SetDamageEnabled(bool active)
        {
            if (hurt == null) return;
            hurt.playerLogic = active && hurtsPlayers;
            hurt.enemyLogic = active && hurtsEnemies;
            hurt.physLogic = active && hurtsObjects;
        }

        void DrawBeam(Transform aim)
        {
            // The beam starts slightly below the camera override transform and runs Range units
            // forward, ending early at the first vision-obstructing hit.
            Vector3 start = aim.position - aim.up * 0.18f;
            Vector3 end = start + aim.forward * Range;
            bool hit = TankShieldWeaponPatches.Raycast(start, aim.forward, out RaycastHit info, Range, SemiFunc.LayerMaskGetVisionObstruct());
            if (hit) end = info.point;
            DrawNativeLaser(laser, start, end, hit);
        }

        delegate void StaffLaserDraw(SemiLaser laser, Vector3 start, Vector3 end, bool hit, float shake, float impact, float sustain);

        static Action<SemiLaser, Vector3, Vector3, bool> GetNativeDraw()
        {
            // The six-parameter overload is preferred and called with the fixed values 3, 6 and 2
            // for its extra floats; otherwise the three-parameter one is bound directly.
            var method = typeof(SemiLaser).GetMethod("LaserActive", new[] { typeof(Vector3), typeof(Vector3), typeof(bool), typeof(float), typeof(float), typeof(float) });
            if (method != null)
            {
                StaffLaserDraw draw = (StaffLaserDraw)method.CreateDelegate(typeof(StaffLaserDraw));
                return (laser, start, end, hit) => draw(laser, start, end, hit, 3f, 6f, 2f);
            }
            var legacy = typeof(SemiLaser).GetMethod("LaserActive", new[] { typeof(Vector3), typeof(Vector3), typeof(bool) });
            return legacy?.CreateDelegate(typeof(Action<SemiLaser, Vector3, Vector3, bool>)) as Action<SemiLaser, Vector3, Vector3, bool>;
        }

        void EnsureScene()
        {
            Scene current = SceneManager.GetActiveScene();
            // A scene change drops all beam state and the laser object, since Awake records the
            // scene only once.
            if (scene == current) return;
            scene = current;
            ResetBeam();
        }

        void ResetBeam()
        {
            firing = false;
            sending = false;
            nextMana = 0f;
            paidUntil = 0f;
            damagePaidUntil = 0f;
            lastRemotePulse = double.NegativeInfinity;
            SetDamageEnabled(false);
            if (laser != null)
                UnityEngine.Object.Destroy(laser.gameObject);
            laser = null;
            hurt = null;
        }

        /// <summary>
        /// Leaving the room or a host change also clears state, so a new host starts with no beam
        /// and no stale pulse times.
        /// </summary>
        public override void OnLeftRoom() => ResetBeam();
        public override void OnMasterClientSwitched(Player newMasterClient) => ResetBeam();
        void OnDestroy() => ResetBeam();
    }
}
