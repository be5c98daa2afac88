using System.Linq;
using BepInEx.Configuration;
using SynoRio;
using SynoRio.Roles;
using SynoRio.Roles.Patches;
using SyvoLor.Example;
using UnityEngine;
using Xunit;

namespace SyvoLor.Tests
{
    [Collection("game")]
    public class RunnerTankGamblerTests
    {
        private readonly GameHost host;

        public RunnerTankGamblerTests(GameFixture fixture)
        {
            host = fixture.Host;
        }

        private void Play(string role)
        {
            SynoRioPlugin.Settings.SavedRole.Value = role;
            host.StartLevel();
        }

        private void Set<T>(string section, string key, T value) =>
            ((ConfigEntry<T>)host.Plugin.Config[new ConfigDefinition(section, key)]).Value = value;

        private static void SetLevel(string stat, int level) =>
            StatsManager.instance.dictionaryOfDictionaries[stat][GameHost.SteamID] = level;

        private static bool Played(string clip) =>
            AudioSource.PlayLog.Any(played => played.clip != null && played.clip.name.EndsWith(clip));

        private static void HitFrom(Vector3 origin, int damage)
        {
            var hitbox = new GameObject("Hitbox") { transform = { position = origin } }.AddComponent<HurtCollider>();
            hitbox.playerDamage = damage;
            hitbox.PlayerHurt(PlayerAvatar.instance);
        }

        /// <summary>A valuable put in front of the player and grabbed with the grab beam.</summary>
        private ValuableObject HoldValuable(int value = 1000)
        {
            HostLoop.SetMouseButton(0, false);
            host.Tick();
            Transform eye = host.Player.localCamera.GetOverrideTransform();
            var item = GameObject.CreatePrimitive(PrimitiveType.Cube);
            item.name = "Valuable";
            item.layer = LayerMask.NameToLayer("PhysGrabObject");
            item.transform.position = eye.position + eye.forward * 1.5f;
            item.AddComponent<Photon.Pun.PhotonView>();
            item.AddComponent<Rigidbody>();
            item.AddComponent<PhysGrabObject>();
            item.AddComponent<PhysGrabObjectImpactDetector>();
            var valuable = item.AddComponent<ValuableObject>();
            valuable.dollarValueOverride = value;
            HostLoop.SetMouseButton(0, true);
            host.Tick(2);
            Assert.Same(valuable.physGrabObject, host.Player.physGrabber.grabbedPhysGrabObject);
            return valuable;
        }

        // Runner

        [Fact]
        public void RunnerIsFasterRecoversDoubleWhileCrouchingAndItsHeadKeepsItsBattery()
        {
            Play("Runner");
            Assert.Equal(6f, host.Controller.SprintSpeed, 3);
            Assert.Equal(60f, host.Controller.EnergyStart, 3);

            host.Controller.EnergyCurrent = 10f;
            host.Hold(KeyCode.LeftControl, 60);
            Assert.InRange(host.Controller.EnergyCurrent, 25f, 27f);

            var spectate = new GameObject("Spectate Camera").AddComponent<SpectateCamera>();
            host.Player.playerHealth.Hurt(1000, false);
            host.Tick(120);
            Assert.True(host.Player.deadSet);
            Assert.Equal(1f, spectate.headEnergy);
        }

        [Fact]
        public void TheDodgeUpgradeLetsTheRunnerDodgeDamageButNotAPit()
        {
            Set("Runner Upgrade", "Starting Chance Percent", 0f);
            Set("Runner Upgrade", "Chance Percent", 50f);
            Play("Runner");
            host.Controller.EnergyCurrent = 10f;
            host.Player.playerHealth.Hurt(10, false);
            Assert.Equal(90, host.Player.playerHealth.health);

            SetLevel("playerUpgradeSyvoLorRunnerDodge", 2);
            host.Player.playerHealth.Hurt(10, false);
            Assert.Equal(90, host.Player.playerHealth.health);
            Assert.Equal(30f, host.Controller.EnergyCurrent, 1);
            Assert.True(Played("runner-dodge"));

            var pit = new GameObject("Pit").AddComponent<HurtCollider>();
            pit.deathPit = true;
            pit.playerDamage = 10;
            pit.PlayerHurt(host.Player);
            Assert.True(host.Player.deadSet);
        }

        [Fact]
        public void CAndVMoveOneBoughtLevelBetweenStaminaAndSpeed()
        {
            Play("Runner");
            PunManager.instance.UpgradePlayerEnergy(GameHost.SteamID, 1);
            Assert.Equal(75f, host.Controller.EnergyStart, 3);

            host.Press(KeyCode.C);
            Assert.Equal(1, StatsManager.instance.playerUpgradeSpeed[GameHost.SteamID]);
            Assert.Equal(0, StatsManager.instance.playerUpgradeStamina[GameHost.SteamID]);
            Assert.Equal(60f, host.Controller.EnergyStart, 3);
            Assert.Equal(7.5f, host.Controller.SprintSpeed, 3);
            Assert.True(Played("runner-transfer-speed"));

            host.Press(KeyCode.C);
            Assert.Equal(1, StatsManager.instance.playerUpgradeSpeed[GameHost.SteamID]);
            host.Press(KeyCode.V);
            Assert.Equal(0, StatsManager.instance.playerUpgradeSpeed[GameHost.SteamID]);
            Assert.Equal(1, StatsManager.instance.playerUpgradeStamina[GameHost.SteamID]);
        }
        // Tank

        [Fact]
        public void TheTankTakesLessDamageWithArmorAndRegenerates()
        {
            Play("Tank");
            PlayerHealth health = host.Player.playerHealth;
            health.Hurt(20, false);
            Assert.Equal(182, health.health);
            SetLevel("playerUpgradeSyvoLorTankArmor", 2);
            health.Hurt(20, false);
            Assert.Equal(166, health.health);
            host.Tick(5 * 60 + 2);
            Assert.Equal(167, health.health);
        }

        [Fact]
        public void TheTankIsNotKnockedOverAndEnemiesNoticeItFaster()
        {
            Play("Tank");
            PlayerTumble tumble = host.Player.tumble;
            tumble.TumbleSet(true, false);
            tumble.TumbleStunTimeRPC(2f);
            host.Player.playerHealth.HurtFreezeOverride(1f);
            Assert.False(host.Player.isTumbling);
            Assert.True(host.Controller.InputDisableTimer <= 0f);
            tumble.TumbleSet(true, true);
            Assert.True(host.Player.isTumbling);

            var vision = new GameObject("Enemy").AddComponent<EnemyVision>();
            vision.transform.position = host.Player.transform.position + Vector3.forward * 10f;
            host.Tick(4);
            Assert.Equal(6, vision.VisionsTriggered[host.Player.photonView.ViewID]);
        }
        [Fact]
        public void HoldingFRaisesTheTanksShieldThatBlocksHitsAndEnemiesFromTheFront()
        {
            Play("Tank");
            PlayerHealth health = host.Player.playerHealth;
            Vector3 ahead = host.Player.transform.position + host.Player.transform.forward * 4f;
            HostLoop.SetKey(KeyCode.F, true);
            host.Tick(10);
            Assert.True(TankShieldVisual.AnyActive);
            HitFrom(ahead, 20);
            var spinny = new GameObject("Spinny") { transform = { position = ahead } };
            spinny.AddComponent<Enemy>();
            var roulette = spinny.AddComponent<EnemySpinny>();
            roulette.playerTarget = host.Player;
            roulette.LockInPlayer();
            host.Tick();
            Assert.Equal(200, health.health);
            HitFrom(host.Player.transform.position - host.Player.transform.forward * 4f, 20);
            Assert.Equal(182, health.health);

            HostLoop.SetKey(KeyCode.F, false);
            host.Tick(2);
            Assert.False(TankShieldVisual.AnyActive);
            HitFrom(ahead, 20);
            Assert.Equal(164, health.health);
        }

        [Fact]
        public void TheShieldDoesNotRiseWithoutStamina()
        {
            Play("Tank");
            host.Controller.EnergyCurrent = 0.5f;
            host.Controller.sprintRechargeTimer = 5f;
            HostLoop.SetKey(KeyCode.F, true);
            host.Tick(10);
            Assert.False(TankShieldVisual.AnyActive);
            Assert.Equal(0.5f, host.Controller.EnergyCurrent);
        }

        [Fact]
        public void CProtectsTheHeldValuableFromBreakingUpToTheLimit()
        {
            Play("Tank");
            host.Press(KeyCode.C);
            Assert.False(Played("tank-item-lock"));

            ValuableObject first = HoldValuable();
            host.Press(KeyCode.C);
            Assert.True(Played("tank-item-lock"));
            Assert.NotNull(first.GetComponent<TankItemShellVisual>());
            first.physGrabObject.impactDetector.BreakHeavy(first.transform.position, false, 400f);
            Assert.Equal(1000f, first.dollarValueCurrent);

            first.transform.position += Vector3.right * 3f;
            ValuableObject second = HoldValuable();
            host.Press(KeyCode.C);
            second.physGrabObject.impactDetector.BreakHeavy(second.transform.position, false, 400f);
            Assert.Equal(600f, second.dollarValueCurrent);
            Assert.Empty(host.Errors);
        }
    }
}
