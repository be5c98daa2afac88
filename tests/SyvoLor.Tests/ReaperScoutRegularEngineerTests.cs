/*
 * Tests the Reaper, Scout, Regular and Engineer roles in a simulated level. Each test chooses a
 * role with Play, builds enemies, allies, valuables or items with the helpers, then presses keys
 * and ticks frames before checking souls, health, stamina, map contents, damage and item values.
 * Kill creates enemies at a set distance and kills them at once, which is how souls are earned.
 * Valuable creates loot worth 1000 and lowers it to a damaged value, and Grab holds the beam on
 * what InFront points at, which every skill that acts on a held object needs. Sixty ticks count as
 * one second throughout.
 */
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using SynoRio;
using SynoRio.Roles;
using SyvoLor.Example;
using UnityEngine;
using Xunit;

namespace SyvoLor.Tests
{
    public class ReaperScoutRegularEngineerTests : GameTest
    {
        public ReaperScoutRegularEngineerTests(GameFixture fixture) : base(fixture)
        {
        }





        /// <summary>
        /// Looked up from the player on every read, so it follows the current level's player after
        /// StartLevel.
        /// </summary>
        private ReaperManager Reaper => host.Player.GetComponent<ReaperManager>();

        /// <summary>
        /// This point lies 1.5 m ahead of the camera along the player's facing, where Grab's beam
        /// lands.
        /// </summary>
        private Vector3 InFront => host.Player.localCamera.transform.position + host.Player.transform.forward * 1.5f;

        /// <summary>An enemy with a body, as the game spawns one.</summary>
        private static EnemyHealth Enemy(Vector3 position)
        {
            // The parent carries the network view and the EnemyParent, the child carries the
            // health and Enemy, and a cube body under the child carries a rigidbody. No health is
            // set here; the vehicle test shows it starts at 100, since 100 − 3 × 20 = 40.
            var parent = new GameObject("Enemy Parent");
            parent.transform.position = position;
            parent.AddComponent<PhotonView>();
            var enemy = new GameObject("Enemy");
            enemy.transform.SetParent(parent.transform, false);
            var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.transform.SetParent(enemy.transform, false);
            body.AddComponent<Rigidbody>();
            body.AddComponent<EnemyRigidbody>();
            var health = enemy.AddComponent<EnemyHealth>();
            enemy.AddComponent<Enemy>();
            parent.AddComponent<EnemyParent>();
            return health;
        }

        private void Kill(int enemies, float distance)
        {
            // Each enemy is placed distance metres to the player's right and hurt for 1000 at
            // once. The tick afterwards lets the kills count before souls are read.
            for (int i = 0; i < enemies; i++)
                Enemy(host.Player.transform.position + Vector3.right * distance).Hurt(1000, Vector3.zero);
            host.Tick();
        }

        private static PlayerAvatar Ally(Vector3 position)
        {
            var ally = new GameObject("Ally");
            ally.transform.position = position;
            var avatar = ally.AddComponent<PlayerAvatar>();
            avatar.steamID = "76561190000000002";
            return avatar;
        }

        private static T Thing<T>(Vector3 position) where T : Component
        {
            // A cube primitive already has a collider; it is made grabbable with a view, a
            // rigidbody and a PhysGrabObject before T is added and returned.
            var thing = GameObject.CreatePrimitive(PrimitiveType.Cube);
            thing.transform.position = position;
            thing.AddComponent<PhotonView>();
            thing.AddComponent<Rigidbody>();
            thing.AddComponent<PhysGrabObject>();
            return thing.AddComponent<T>();
        }

        /// <summary>A valuable in front of the player, worth 1000 and damaged down to the given value.</summary>
        private ValuableObject Valuable(float value, Vector3? position = null)
        {
            var valuable = Thing<ValuableObject>(position ?? InFront);
            valuable.dollarValueOverride = 1000;
            valuable.gameObject.AddComponent<PhysGrabObjectImpactDetector>();
            // The current value is lowered only after a tick, once the 1000 override is in place,
            // so a value of 500 means half was lost.
            host.Tick();
            valuable.dollarValueCurrent = value;
            return valuable;
        }

        /// <summary>The grab beam held on what is in front of the player.</summary>
        private void Grab()
        {
            // The button stays down until a test releases it, as the Reaper and Engineer tests do.
            HostLoop.SetKey(KeyCode.Mouse0, true);
            host.Tick(2);
        }

        // Reaper

        [Fact]
        public void AKillWithinTheAuraGivesTheReaperASoulAndHealsIt()
        {
            Play("Reaper");
            host.Player.playerHealth.Hurt(50, false);
            Kill(1, 3f);
            Assert.Equal(1, Reaper.Souls);
            Assert.Equal(120, host.Player.playerHealth.health);
            Assert.True(Played("reaper-soul"));

            // Souls are kept across StartLevel.
            host.StartLevel();
            Assert.Equal(1, Reaper.Souls);
        }

        [Fact]
        public void TheAuraReachesTenMetresFiveMoreAnUpgradeLevelAndHealsOncePerCooldown()
        {
            Play("Reaper");
            host.Player.playerHealth.Hurt(100, false);
            // 12 m is beyond the aura's base reach of 10 m, so this kill gives no soul.
            Kill(1, 12f);
            Assert.Equal(0, Reaper.Souls);

            SetLevel("playerUpgradeSyvoLorVampirismAura", 1);
            // At level 1 the aura reaches 15 m, so both kills count. The two kills together heal
            // only once, which leaves 70.
            Kill(2, 12f);
            Assert.Equal(2, Reaper.Souls);
            Assert.Equal(70, host.Player.playerHealth.health);
            // After 50 frames the heal is ready again, and one more kill brings health from 70 to
            // 90.
            host.Tick(50);
            Kill(1, 12f);
            Assert.Equal(90, host.Player.playerHealth.health);
        }

        [Fact]
        public void CRevivesTheDeadAllyWhoseHeadTheReaperHolds()
        {
            Play("Reaper");
            // 12 souls. Reviving the ally whose head is grabbed costs 10, leaves 2, and brings the
            // ally back with 10 health.
            Kill(12, 3f);
            PlayerAvatar ally = Ally(InFront);
            host.Tick();
            ally.playerHealth.Hurt(1000, false);
            Grab();
            host.Press(KeyCode.C);
            Assert.False(ally.deadSet);
            Assert.Equal(10, ally.playerHealth.health);
            Assert.Equal(2, Reaper.Souls);
        }

        [Fact]
        public void TheReapersSkillsAreRefusedWithoutEnoughSouls()
        {
            Play("Reaper");
            // 9 souls is short of the 10 a revive costs, so the ally whose head is held stays
            // dead.
            Kill(9, 3f);
            PlayerAvatar ally = Ally(InFront);
            host.Tick();
            ally.playerHealth.Hurt(1000, false);
            Grab();
            host.Press(KeyCode.C);
            Assert.True(ally.deadSet);
            HostLoop.SetKey(KeyCode.Mouse0, false);

            // 20 more kills make 29, one short of the 30 a self-revive takes, so V leaves the dead
            // Reaper dead and the souls untouched.
            Kill(20, 3f);
            host.Player.playerHealth.Hurt(1000, false);
            host.Press(KeyCode.V);
            Assert.True(host.Player.deadSet);
            Assert.Equal(29, Reaper.Souls);
        }

        [Fact]
        public void FSummonsFiveGnomesForFiveSoulsAndNoneWithFewer()
        {
            Play("Reaper");
            // 4 souls are too few for F. Five more make 9, and summoning five gnomes spends 5,
            // which leaves 4.
            Kill(4, 3f);
            host.Press(KeyCode.F);
            Assert.Empty(Object.FindObjectsOfType<ReaperGnome>());
            Assert.Equal(4, Reaper.Souls);

            Kill(5, 3f);
            host.Press(KeyCode.F);
            Assert.Equal(5, Object.FindObjectsOfType<ReaperGnome>().Length);
            Assert.Equal(4, Reaper.Souls);
        }

        [Fact]
        public void GnomesSummonedWithAHeldEnemyOrbTakeItsPowerAndWearAWhiteAura()
        {
            Play("Reaper");
            Kill(5, 3f);
            // The 5 souls pay for the gnomes, and the grabbed orb's EnemyValuable gives them 15
            // health and a white aura at their centre.
            Valuable(1500).gameObject.AddComponent<EnemyValuable>();
            Grab();
            host.Press(KeyCode.F);
            ReaperGnome[] gnomes = Object.FindObjectsOfType<ReaperGnome>();
            Assert.Equal(5, gnomes.Length);
            Enemy gnome = gnomes[0].GetComponent<Enemy>();
            Assert.Equal(15, gnome.Health.healthCurrent);
            ParticleSystem aura = gnome.CenterTransform.GetComponentInChildren<ParticleSystem>();
            Assert.True(aura.isPlaying);
            Assert.Equal(Color.white, aura.main.startColor.color);
        }

        [Fact]
        public void SummonedGnomesGiveNoSoulsAndEachRefundsOneWhenItsLifetimeEnds()
        {
            // A 2 s lifetime, so the 130 ticks below outlast it.
            Set("Reaper", "Gnome Lifetime Seconds", 2);
            Play("Reaper");
            Kill(5, 3f);
            host.Press(KeyCode.F);
            ReaperGnome[] gnomes = Object.FindObjectsOfType<ReaperGnome>();
            // Killing a summoned gnome yields no soul.
            gnomes[0].GetComponent<EnemyHealth>().Hurt(1000, Vector3.zero);
            host.Tick();
            Assert.Equal(0, Reaper.Souls);

            // The four gnomes still alive expire and refund one soul each, giving 0 + 4.
            host.Tick(130);
            Assert.Empty(Object.FindObjectsOfType<ReaperGnome>());
            Assert.Equal(4, Reaper.Souls);
        }

        [Fact]
        public void SummonedGnomesWalkToAMonsterAndHitItUntilItDiesForTheReapersSoul()
        {
            Play("Reaper");
            Kill(5, 3f);
            // The monster is 7 m ahead, and the gnomes must walk to within 2.5 m of it.
            EnemyHealth monster = Enemy(host.Player.transform.position + Vector3.forward * 7f);
            host.Press(KeyCode.F);
            ReaperGnome[] gnomes = Object.FindObjectsOfType<ReaperGnome>();
            Assert.Equal(0, Reaper.Souls);
            // They walk up to it from 5.5 m away or more, and their pickaxes start landing.
            host.Tick(240);
            Assert.All(gnomes, gnome => Assert.InRange(Vector3.Distance(gnome.transform.position, monster.transform.position), 0f, 2.5f));
            // After 240 frames the monster is hit but not yet dead. The next 240 finish it, and
            // that kill earns the Reaper its soul.
            Assert.InRange(monster.healthCurrent, 1, 99);
            host.Tick(240);
            Assert.True(monster.dead);
            Assert.Equal(1, Reaper.Souls);
        }

        [Fact]
        public void ADeadReaperHealsAlliesNearItsHeadWithFAndRevivesItselfWithV()
        {
            Play("Reaper");
            // 31 souls. The Reaper then dies next to an ally who was hurt 1.5 m ahead of its
            // camera.
            Kill(31, 3f);
            PlayerAvatar ally = Ally(InFront);
            host.Tick();
            ally.playerHealth.Hurt(50, false);
            host.Player.playerHealth.Hurt(1000, false);
            host.Tick();

            // F from the dead Reaper heals the nearby ally and costs 2 souls.
            host.Press(KeyCode.F);
            Assert.Equal(60, ally.playerHealth.health);
            Assert.Equal(29, Reaper.Souls);

            // One more kill makes exactly 30, enough for V, which revives the Reaper at full
            // health and uses all 30.
            Kill(1, 3f);
            Assert.Equal(30, Reaper.Souls);
            host.Press(KeyCode.V);
            Assert.False(host.Player.deadSet);
            Assert.Equal(host.Player.playerHealth.maxHealth, host.Player.playerHealth.health);
            Assert.Equal(0, Reaper.Souls);
        }

        // Scout

        [Fact]
        public void TheScoutHasDoubleStaminaAndRechargeAndSeesTheLootLeftOnTheMap()
        {
            Play("Scout");
            // Both values are doubled: stamina goes from 40 to 80 and recharge from 8 to 16.
            Assert.Equal(80f, host.Controller.EnergyStart);
            Assert.Equal(16f, host.Controller.sprintRechargeAmount);

            // Two valuables 20 m to either side add up to 1234 + 500 = 1734. The count and the
            // total appear only once Tab shows the map.
            Valuable(1234, new Vector3(20f, 0f, 0f));
            Valuable(500, new Vector3(-20f, 0f, 0f));
            host.Tick(40);
            Assert.DoesNotContain(host.Screen(), line => line.Contains("$1,734"));
            HostLoop.SetKey(KeyCode.Tab, true);
            host.Tick(2);
            Assert.Contains(host.Screen(), line => line.Contains("2") && line.Contains("$1,734"));
        }

        [Fact]
        public void CSensesTreasureWithinItsRadiusThenWaitsItsCooldownWhichTheUpgradeShortens()
        {
            // The configured 10 s cooldown and the upgrade below together set how long C must
            // wait.
            SynoRioPlugin.Settings.ScoutSensorCooldownSeconds.Value = 10;
            Play("Scout");
            SetLevel("playerUpgradeScoutCooldownReduction", 1);
            ValuableObject near = Valuable(1000, new Vector3(14f, 0f, 0f));
            ValuableObject far = Valuable(1000, new Vector3(16f, 0f, 0f));
            host.Press(KeyCode.C);
            // 14 m is inside the sensor's radius and 16 m is outside it.
            Assert.True(near.discovered);
            Assert.False(far.discovered);
            Assert.True(Played("scout-sensor"));

            ValuableObject later = Valuable(1000, new Vector3(0f, 0f, 5f));
            // A second press right away is still on cooldown. After 300 more frames, about 5 s, it
            // works, so the upgraded wait is shorter than the 10 s configured.
            host.Press(KeyCode.C);
            Assert.False(later.discovered);
            host.Tick(300);
            host.Press(KeyCode.C);
            Assert.True(later.discovered);
        }

        [Fact]
        public void TheSensorLeavesAFaintLastingMarkerOnAValuableUntilItIsGrabbed()
        {
            Play("Scout");
            // The valuable lies on a shelf at eye height.
            GameObject.CreatePrimitive(PrimitiveType.Cube).transform.position = InFront + Vector3.down;
            ValuableObject valuable = Valuable(1000);
            host.Press(KeyCode.C);
            host.Tick(150);
            ValuableDiscoverGraphic marker = Assert.Single(Object.FindObjectsOfType<ValuableDiscoverGraphic>());
            Assert.Same(valuable.physGrabObject, marker.target);
            // 150 frames after the sensor fires, the marker is still there but faint, at alpha
            // 0.1, and grabbing the valuable removes it.
            Assert.Equal(0.1f, marker.GetComponentInChildren<UnityEngine.UI.Image>(true).color.a, 3);
            Grab();
            Assert.Empty(Object.FindObjectsOfType<ValuableDiscoverGraphic>());
        }

        [Fact]
        public void FShowsEveryLivingEnemyOnTheMapForAMinuteThenCoolsDown()
        {
            Play("Scout");
            // A lone enemy 40 m away. F followed by Tab shows one custom map entity for it.
            Enemy(new Vector3(40f, 0f, 0f));
            host.Tick();
            host.Press(KeyCode.F);
            HostLoop.SetKey(KeyCode.Tab, true);
            host.Tick();
            Assert.Single(Map.Instance.OverLayerParent.GetComponentsInChildren<MapCustomEntity>());

            // After 3600 frames, one minute, the markers are gone, and pressing F again adds none
            // while the skill cools down.
            host.Tick(60 * 60);
            Assert.Empty(Map.Instance.OverLayerParent.GetComponentsInChildren<MapCustomEntity>());
            host.Press(KeyCode.F);
            Assert.Empty(Map.Instance.OverLayerParent.GetComponentsInChildren<MapCustomEntity>());
        }

        // Regular

        [Fact]
        public void ARegularsBoughtStatUpgradesCountTenPercentMore()
        {
            Play("Regular");
            // Two levels of the stamina upgrade give 62 = 40 + 22, and 22 is 20 raised by ten
            // percent.
            PunManager.instance.UpgradePlayerEnergy(GameHost.SteamID, 2);
            host.Tick();
            Assert.Equal(62f, host.Controller.EnergyStart, 3);
        }

        [Fact]
        public void ARegularsTumbleLaunchIsStrongerByTheBonus()
        {
            Play("Regular");
            SetLevel("playerUpgradeLaunch", 1);
            host.StartLevel();
            host.Press(KeyCode.Q);
            Assert.True(host.Player.isTumbling);
            // The launch's forward speed of 4 at level 1 becomes 4.4.
            Assert.Equal(4f * 1.1f, host.Player.tumble.physGrabObject.rb.velocity.z, 3);
        }

        [Fact]
        public void ADeadRegularsHeadBatteryLastsLongerByTheBonus()
        {
            Play("Regular");
            SetLevel("playerUpgradeDeathHeadBattery", 1);
            host.StartLevel();
            host.Player.playerHealth.Hurt(1000, false);
            // The 120 frames are the 2 s of battery used.
            host.Tick(120);
            // A level adds 5 s to the battery's 10 s, and 10% more for a Regular: 2 s of 15.5 s are used.
            Assert.Equal(1f - 2f / 15.5f, Object.FindObjectOfType<SpectateCamera>().headEnergy, 3);
        }

        // Engineer

        [Fact]
        public void AnEngineersEquippedBatteryChargesFasterWithInductionCharging()
        {
            Play("Engineer");
            var battery = Thing<ItemBattery>(InFront);
            // The battery is made equippable, then grabbed, put in slot 1 with the 1 key, and
            // released.
            battery.gameObject.AddComponent<ItemEquippable>();
            battery.batteryLife = 50f;
            Grab();
            host.Press(KeyCode.Alpha1);
            HostLoop.SetKey(KeyCode.Mouse0, false);
            Assert.True(battery.GetComponent<ItemEquippable>().IsEquipped());

            float start = battery.batteryLife;
            host.Tick(60);
            // While equipped it gains 0.2 a second, and level 2 of the upgrade doubles that to
            // 0.4.
            Assert.Equal(0.2f, battery.batteryLife - start, 2);
            SetLevel("playerUpgradeSyvoLorEngineerCharging", 2);
            start = battery.batteryLife;
            host.Tick(60);
            Assert.Equal(0.4f, battery.batteryLife - start, 2);
            // Just under full, one frame tops it up to exactly 100 and plays the done sound.
            battery.batteryLife = 99.999f;
            host.Tick();
            Assert.Equal(100f, battery.batteryLife);
            Assert.True(Played("engineer-charge-done"));
        }

        [Fact]
        public void AVehicleDrivenByAnEngineerHitsEnemiesThreeTimesAsHard()
        {
            Play("Engineer");
            var vehicle = new GameObject("Vehicle").AddComponent<ItemVehicle>();
            vehicle.transform.position = new Vector3(10f, 0f, 0f);
            // The local Engineer sits in the vehicle fully mounted, and the enemy is placed on the
            // bumper's hurt collider.
            vehicle.seats.Add(new ItemVehicle.Seat { seatedPlayer = host.Player, fullyMounted = true });
            var bumper = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bumper.transform.SetParent(vehicle.transform, false);
            vehicle.hurtColliderSmall = bumper.AddComponent<HurtCollider>();
            vehicle.hurtColliderSmall.enemyLogic = true;
            vehicle.hurtColliderSmall.enemyDamage = 20;
            EnemyHealth enemy = Enemy(vehicle.transform.position);
            host.Tick(2);
            // Three times 20 is 60, so health goes from 100 to 40, while the collider's own damage
            // value stays at 20.
            Assert.Equal(40, enemy.healthCurrent);
            Assert.Equal(20, vehicle.hurtColliderSmall.enemyDamage);
        }

        [Fact]
        public void TheKeyRepairsPartOfTheHeldValuableForMaximumStaminaThatComesBackOverTime()
        {
            Play("Engineer");
            ValuableObject valuable = Valuable(500);
            Grab();
            host.Press(KeyCode.C);
            // The value goes from 500 to about 510.5, and maximum stamina drops by 10, from 40 to
            // 30.
            Assert.InRange(valuable.dollarValueCurrent, 510f, 511f);
            Assert.Equal(30f, host.Controller.EnergyStart);
            Assert.True(Played("engineer-repair"));

            // Just over 15 s gives 5 of it back, and another 15 s gives back the rest.
            host.Tick(15 * 60 + 5);
            Assert.Equal(35f, host.Controller.EnergyStart);
            host.Tick(15 * 60);
            Assert.Equal(40f, host.Controller.EnergyStart);
        }

        [Fact]
        public void RepairModeRestoresMoreAndNoMoreThanWasLost()
        {
            Play("Engineer");
            SetLevel("playerUpgradeSyvoLorEngineerRepair", 2);
            ValuableObject valuable = Valuable(900);
            Grab();
            host.Press(KeyCode.C);
            // At repair level 2, 900 becomes about 930.5.
            Assert.InRange(valuable.dollarValueCurrent, 930f, 931f);

            valuable.dollarValueCurrent = 995f;
            // Only 5 was lost, so the repair stops at the 1000 the valuable is worth.
            host.Press(KeyCode.C);
            Assert.Equal(1000f, valuable.dollarValueCurrent);
        }

        [Fact]
        public void ARepairIsRefusedWithNothingHeldAnUndamagedItemOrTooLittleStamina()
        {
            Play("Engineer");
            // With nothing held, C takes no stamina.
            host.Press(KeyCode.C);
            Assert.Equal(40f, host.Controller.EnergyStart);

            ValuableObject valuable = Valuable(1000);
            Grab();
            host.Press(KeyCode.C);
            Assert.Equal(1000f, valuable.dollarValueCurrent);
            Assert.Equal(40f, host.Controller.EnergyStart);

            valuable.dollarValueCurrent = 500f;
            // A maximum stamina of 9 is below the 10 a repair takes, so the damaged item stays at
            // 500.
            host.Controller.EnergyStart = 9f;
            host.Press(KeyCode.C);
            Assert.Equal(500f, valuable.dollarValueCurrent);
            Assert.Equal(9f, host.Controller.EnergyStart);
        }
    }
}
