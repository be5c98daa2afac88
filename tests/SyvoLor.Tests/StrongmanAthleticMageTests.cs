/*
 * Tests the Strongman, Athletic and Mage roles by building scene objects by hand and driving the
 * host frame by frame. StartAs sets English text and the saved role, then starts a level, so
 * screen-text checks compare English strings. Grab presses the grab key and leaves it down, so
 * tests release Mouse0 and tick before grabbing again. The helpers build cubes, loose physics
 * objects, valuables, enemies with 100 health, allies and a hammer with a 10-damage hitbox. Tests
 * treat 60 ticks as one second, so durations and intervals are given as multiples of 60.
 */
using System.Linq;
using Photon.Pun;
using SynoRio;
using SynoRio.Roles;
using SynoRio.Roles.Patches;
using SyvoLor.Example;
using UnityEngine;
using Xunit;

namespace SyvoLor.Tests
{
    public class StrongmanAthleticMageTests : GameTest
    {
        public StrongmanAthleticMageTests(GameFixture fixture) : base(fixture)
        {
        }

        private void StartAs(string role)
        {
            // English is set before the level starts, so labels such as "Mana 8 / 8" and "1,250 g"
            // come out in the form the asserts expect.
            ModLocalization.SetLanguage("EN");
            SynoRioPlugin.Settings.SavedRole.Value = role;
            host.StartLevel();
        }

        /// <summary>
        /// The component is looked up on every read, so after host.Reset and a new StartAs it comes
        /// from the new player.
        /// </summary>
        private RoleGameplayRelay Relay => host.Player.GetComponent<RoleGameplayRelay>();


        private static GameObject Block(Vector3 position, Vector3 size)
        {
            // CreatePrimitive gives the cube a collider, so the block stands as a solid wall, and
            // callers may ignore the returned object.
            GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            block.transform.position = position;
            block.transform.localScale = size;
            return block;
        }

        // A loose object in front of the player's eyes.
        private static GameObject Loose(string name, float mass = 1f)
        {
            var item = new GameObject(name);
            // At height 0.7 and 1.5 m ahead the object lies in the grab beam of a player standing
            // at the origin.
            item.transform.position = new Vector3(0f, 0.7f, 1.5f);
            item.AddComponent<BoxCollider>();
            item.AddComponent<Rigidbody>().mass = mass;
            item.AddComponent<PhysGrabObjectImpactDetector>();
            item.AddComponent<PhysGrabObject>();
            return item;
        }

        // Holds the grab button on what is in front of the player.
        private PhysGrabObject Grab(GameObject item)
        {
            HostLoop.SetKey(KeyCode.Mouse0, true);
            // Three ticks let the beam catch the object. The key stays down, and the component is
            // returned whether or not the grab took, so tests check physGrabber.grabbed
            // themselves.
            host.Tick(3);
            return item.GetComponent<PhysGrabObject>();
        }

        // A valuable of the given weight and size.
        private static GameObject Valuable(ValuableVolume.Type size, float mass)
        {
            GameObject valuable = Loose("Valuable", mass);
            // The volume type is what the cargo size rules read, and the mass passed to Loose is
            // what the weight rules read.
            valuable.AddComponent<ValuableObject>().volumeType = size;
            return valuable;
        }

        private static void Upgrade(PlayerAvatar player, string id, int level)
        {
            // Fails the test at once if the upgrade id is not registered; callers pass the level
            // they want reached, such as 1 and later 3 for the Loader.
            Assert.True(REPOLib.Modules.Upgrades.TryGetUpgrade(id, out var upgrade));
            upgrade.SetLevel(player, level);
        }

        // An enemy with health, a body as tall as a player and a stun state, standing at the position.
        private static Enemy Monster(Vector3 position)
        {
            var root = new GameObject("Enemy");
            root.transform.position = position;
            // The body sits on the Enemy layer under a root that carries EnemyParent, and its 1 ×
            // 2 × 1 collider gives it the height of a player.
            var body = new GameObject("Enemy Body") { layer = LayerMask.NameToLayer("Enemy") };
            body.transform.SetParent(root.transform, false);
            body.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
            body.AddComponent<Rigidbody>();
            body.AddComponent<PhysGrabObject>();
            body.AddComponent<EnemyRigidbody>();
            body.AddComponent<EnemyHealth>();
            body.AddComponent<EnemyStateStunned>();
            Enemy enemy = body.AddComponent<Enemy>();
            root.AddComponent<EnemyParent>();
            return enemy;
        }

        // Another player, standing at the position.
        private PlayerAvatar Ally(Vector3 position, string steamID)
        {
            // The body goes on the Player layer, and one tick after adding PlayerAvatar lets the
            // ally join the scene before the test uses it.
            var body = new GameObject("Ally " + steamID) { layer = LayerMask.NameToLayer("Player") };
            body.transform.position = position;
            PlayerAvatar ally = body.AddComponent<PlayerAvatar>();
            ally.steamID = steamID;
            host.Tick();
            return ally;
        }

        // A melee weapon whose hitbox deals 10 damage to enemies.
        private static ItemMelee Hammer()
        {
            GameObject weapon = Loose("Sledge Hammer");
            var hitbox = new GameObject("Hurt Collider");
            hitbox.transform.SetParent(weapon.transform, false);
            hitbox.AddComponent<BoxCollider>();
            HurtCollider hurt = hitbox.AddComponent<HurtCollider>();
            // The hitbox is set to hit enemies for 10, the figure the melee tests double or keep.
            hurt.enemyLogic = true;
            hurt.enemyDamage = 10;
            weapon.AddComponent<ItemBattery>();
            return weapon.AddComponent<ItemMelee>();
        }

        // One swing, as the game's melee weapon makes it: the hitbox is live for its impact.
        private void Swing(ItemMelee melee)
        {
            // The hitbox is live for two ticks in Impact, then two more in Idle let any stamina or
            // battery charge settle before the asserts.
            melee.StateSetRPC((int)ItemMelee.State.Impact, default);
            host.Tick(2);
            melee.StateSetRPC((int)ItemMelee.State.Idle, default);
            host.Tick(2);
        }

        // ---- Strongman ----

        [Fact]
        public void TheStrongmansPassivesApplyAtAssignment()
        {
            StartAs("Strongman");
            // Strongman grip is 1 × 1.5 + 0.5 = 2, stamina is 40 + 20 = 60 and jump force is 5 + 3
            // = 8.
            Assert.Equal(1f * 1.5f + 0.5f, host.Player.physGrabber.grabStrength, 3);
            Assert.Equal(40f + 20f, host.Controller.EnergyStart, 3);
            Assert.Equal(5f + 3f, host.Controller.JumpForce, 3);
            // The grab beam reaches 0.9 of its range: an object 3.7 m away of the 4 m is out of reach.
            PhysGrabObject crate = Grab(Loose("Crate"));
            // The crate is moved away while held, then the key is released and pressed again, so
            // the beam must catch it afresh at that range.
            crate.transform.position = new Vector3(0f, 0f, 4.2f);
            HostLoop.SetKey(KeyCode.Mouse0, false);
            host.Tick(2);
            HostLoop.SetKey(KeyCode.Mouse0, true);
            host.Tick(3);
            Assert.False(host.Player.physGrabber.grabbed);
            // Enemies tire the grip at half the rate.
            SemiFunc.EnemyOvercharge(host.Player.physGrabber, null, 0.2f);
            Assert.Equal(0.1f, host.Player.physGrabber.physGrabBeamOverChargeFloat, 3);
        }

        [Fact]
        public void InspirationGivesNearbyPlayersStrengthForItsDuration()
        {
            StartAs("Strongman");
            // The near ally at 6 m and the far one at 12 m bound the inspiration radius between
            // them.
            PlayerAvatar near = Ally(new Vector3(6f, 0f, 0f), "76561190000000002");
            PlayerAvatar far = Ally(new Vector3(12f, 0f, 0f), "76561190000000003");
            PhysGrabObject crate = Grab(Loose("Crate"));
            Assert.True(host.Player.physGrabber.grabbed);
            // The torque is read while the crate is held, so the later reads show only what
            // inspiration adds and then takes away.
            float before = crate.GrabTorqueGet();
            host.Press(KeyCode.C);
            Assert.True(RoleGameplayRelay.IsInspired(host.Player));
            Assert.True(RoleGameplayRelay.IsInspired(near));
            Assert.False(RoleGameplayRelay.IsInspired(far));
            Assert.True(Played("strongman-inspiration"));
            // Ten levels of 0.2 strength each, read wherever the game reads grab strength.
            Assert.Equal(before + 2f * 2f, crate.GrabTorqueGet(), 3);
            // Eleven seconds pass, and the effect has run out by then on both the caster and the
            // ally.
            host.Tick(11 * 60);
            Assert.False(RoleGameplayRelay.IsInspired(host.Player));
            Assert.Equal(before, crate.GrabTorqueGet(), 3);
        }

        [Fact]
        public void InspirationWaitsForItsCooldownAndNeedsTheStrongman()
        {
            StartAs("Strongman");
            host.Press(KeyCode.C);
            host.Tick(11 * 60);
            // The effect has ended but the cooldown has not, so this second press is refused.
            host.Press(KeyCode.C);
            Assert.False(RoleGameplayRelay.IsInspired(host.Player));
            Assert.True(Relay.InspirationCooldownRemaining > 0);

            host.Reset();
            StartAs("Athletic");
            // For the Athletic the same key does not inspire, since C belongs to Second Wind
            // there.
            host.Press(KeyCode.C);
            Assert.False(RoleGameplayRelay.IsInspired(host.Player));
        }

        [Fact]
        public void TheStrongmanStoresAHeldValuableInASlotAndTakesItBack()
        {
            StartAs("Strongman");
            PhysGrabObject item = Grab(Valuable(ValuableVolume.Type.Small, 1.5f));
            Assert.True(host.Player.physGrabber.grabbed);
            // Alpha1 stores into slot index 0. The grab ends and the collider is switched off
            // while the item sits in cargo.
            host.Press(KeyCode.Alpha1);
            Assert.NotNull(Relay.CargoAt(0));
            Assert.False(host.Player.physGrabber.grabbed);
            Assert.False(item.GetComponent<BoxCollider>().enabled);
            Assert.Contains("Inventory Spot 1 Label: 1\n<size=65%>$100</size>", host.Screen());
            Assert.True(Played("strongman-cargo"));
            HostLoop.SetKey(KeyCode.Mouse0, false);
            // The key is released and 30 ticks pass before the item is taken back, and the Alpha1
            // press then puts it straight into the beam.
            host.Tick(30);
            host.Press(KeyCode.Alpha1);
            Assert.Null(Relay.CargoAt(0));
            Assert.True(item.GetComponent<BoxCollider>().enabled);
            Assert.Same(item, host.Player.physGrabber.grabbedPhysGrabObject);
        }

        [Fact]
        public void CargoKeepsToTheLoadersWeightAndSizeLimits()
        {
            StartAs("Strongman");
            // 1.5 kg was accepted in the test before and 2.5 kg is refused here, so the base limit
            // lies between them. One Loader level adds 1 kg and lets it in.
            Grab(Valuable(ValuableVolume.Type.Small, 2.5f));
            host.Press(KeyCode.Alpha1);
            Assert.Null(Relay.CargoAt(0));
            // A Loader level adds a kilogram.
            Upgrade(host.Player, "SyvoLorStrongmanLoader", 1);
            // The refused valuable is still held, so the same press can try again after the
            // upgrade.
            host.Press(KeyCode.Alpha1);
            Assert.NotNull(Relay.CargoAt(0));

            // Medium valuables need the Loader's third level.
            HostLoop.SetKey(KeyCode.Mouse0, false);
            host.Tick(30);
            Grab(Valuable(ValuableVolume.Type.Medium, 0.5f));
            // Alpha2 stores into slot index 1, which stays empty until the Loader reaches level 3.
            host.Press(KeyCode.Alpha2);
            Assert.Null(Relay.CargoAt(1));
            Upgrade(host.Player, "SyvoLorStrongmanLoader", 3);
            host.Press(KeyCode.Alpha2);
            Assert.NotNull(Relay.CargoAt(1));
        }

        [Fact]
        public void CargoComesBackIntoTheLevelBeforeTheLevelChanges()
        {
            StartAs("Strongman");
            PhysGrabObject item = Grab(Valuable(ValuableVolume.Type.Small, 1f));
            BoxCollider body = item.GetComponent<BoxCollider>();
            Vector3 stored = item.transform.position;
            host.Press(KeyCode.Alpha1);
            Assert.False(body.enabled);
            // The level's objects go with the level; the cargo was first put back among them, in
            // front of the player.
            RunManager.instance.ChangeLevel(true, false);
            Assert.True(body.enabled);
            // The item must come back enabled and placed somewhere other than where it was when
            // stored.
            Assert.NotEqual(stored, item.transform.position);
        }

        [Fact]
        public void AStrongGripHoldsALightBoxStillAtItsGrabPoint()
        {
            StartAs("Strongman");
            // The next level starts with three strength upgrades in the run's stats.
            SetLevel("playerUpgradeStrength", 3);
            // This second start is the one whose stats include the three strength upgrades.
            StartAs("Strongman");
            PhysGrabObject box = Grab(Loose("Item Upgrade Strongman Loader", 0.25f));
            host.Tick(60);
            PhysGrabber beam = host.Player.physGrabber;
            // (1 + 3 × 0.2) × 1.5 + 0.5 = 2.9.
            Assert.Equal((1f + 3 * 0.2f) * 1.5f + 0.5f, beam.grabStrength, 3);
            Assert.Same(box, beam.grabbedPhysGrabObject);
            // After 60 ticks the box must sit within 5 cm of the beam's puller point.
            Assert.InRange(Vector3.Distance(box.transform.position, beam.physGrabPointPullerPosition), 0f, 0.05f);
        }

        [Fact]
        public void TheStrongmanSeesTheHeldValuablesWeightAndSize()
        {
            StartAs("Strongman");
            Grab(Valuable(ValuableVolume.Type.Medium, 1.25f));
            // 1.25 kg is shown in grams with an English thousands separator, followed by the size.
            Assert.Contains("SyvoLor Held Item Details: 1,250 g · Medium", host.Screen());
            HostLoop.SetKey(KeyCode.Mouse0, false);
            host.Tick(2);
            // Two ticks after release, no line in the held-item panel remains.
            Assert.DoesNotContain(host.Screen(), line => line.StartsWith("SyvoLor Held Item Details"));
        }

        // ---- Athletic ----

        [Fact]
        public void TheAthletesPassivesApplyAtAssignment()
        {
            StartAs("Athletic");
            // Athletic grip is 1.4, stamina 60 and jump force 8.
            Assert.Equal(1.4f, host.Player.physGrabber.grabStrength, 3);
            Assert.Equal(60f, host.Controller.EnergyStart, 3);
            Assert.Equal(8f, host.Controller.JumpForce, 3);
            // One extra jump in the air: 8 up, less the gravity of a physics step or two since.
            host.Controller.transform.position = new Vector3(0f, 3f, 0f);
            // Starting 3 m up, ten ticks make the player airborne before the first air jump.
            host.Tick(10);
            host.Press(KeyCode.Space);
            Assert.InRange(host.Controller.rb.velocity.y, 7.6f, 8f);
            // With velocity zeroed, a second air press must not jump again, so the body only
            // falls.
            host.Controller.rb.velocity = Vector3.zero;
            host.Tick(10);
            host.Press(KeyCode.Space);
            Assert.True(host.Controller.rb.velocity.y < 0f);
        }

        [Fact]
        public void QLaunchesTheAthletesTumbleAsTheUpgradesSecondLevel()
        {
            StartAs("Athletic");
            // The launch is 8 forward and 4 up, which fits 4 per level at level 2 with half as
            // much upward.
            host.Press(KeyCode.Q);
            Assert.True(host.Player.isTumbling);
            // 4 a level, forward and half as much up.
            Vector3 launch = host.Player.tumble.physGrabObject.rb.velocity;
            Assert.Equal(8f, launch.z, 3);
            Assert.Equal(4f, launch.y, 3);
        }

        [Fact]
        public void TheAthleteJumpsOffAWallForStamina()
        {
            StartAs("Athletic");
            // A 1 m wide block centred at x 0.8 stands just to the player's right.
            Block(new Vector3(0.8f, 0f, 0f), new Vector3(1f, 4f, 4f));
            // Up off the floor beside the wall first.
            host.Press(KeyCode.Space);
            host.Tick(10);
            // The first press leaves the floor and this one comes in the air beside the wall.
            host.Press(KeyCode.Space);
            host.Tick(10);
            // 8 up, less about 0.2 s of gravity since.
            Assert.InRange(host.Controller.rb.velocity.y, 5.8f, 6.4f);
            // One jump for the press, paid with 5 stamina (a little has come back since).
            Assert.Single(AudioSource.PlayLog, play => play.clip.name.EndsWith("athlete-wall-jump"));
            Assert.InRange(host.Controller.EnergyCurrent, 55f, 57f);
        }

        [Fact]
        public void TheAthletesMeleeHitDealsDoubleDamageAndCostsStamina()
        {
            StartAs("Athletic");
            Enemy enemy = Monster(new Vector3(0f, 0f, 2f));
            ItemMelee melee = Hammer();
            Grab(melee.gameObject);
            Swing(melee);
            // The hit deals 2 × 10 and charges 10 stamina, and the battery stays full.
            Assert.Equal(100 - 2 * 10, enemy.Health.healthCurrent);
            Assert.Equal(60f - 10f, host.Controller.EnergyCurrent, 3);
            Assert.Equal(100f, melee.GetComponent<ItemBattery>().batteryLife, 3);
        }

        [Fact]
        public void AMeleeHitFallsBackToTheBatteryWithoutStaminaAndOthersDealNormalDamage()
        {
            StartAs("Athletic");
            Enemy enemy = Monster(new Vector3(0f, 0f, 2f));
            ItemMelee melee = Hammer();
            Grab(melee.gameObject);
            // With 9 stamina, below the 10 a hit costs, the hit is paid with 5 battery instead; it
            // still deals double damage and no stamina is taken.
            host.Controller.EnergyCurrent = 9f;
            Swing(melee);
            Assert.Equal(100 - 2 * 10, enemy.Health.healthCurrent);
            Assert.Equal(100f - 5f, melee.GetComponent<ItemBattery>().batteryLife, 3);
            Assert.InRange(host.Controller.EnergyCurrent, 9f, 10f);

            host.Reset();
            StartAs("Strongman");
            enemy = Monster(new Vector3(0f, 0f, 2f));
            melee = Hammer();
            Grab(melee.gameObject);
            Swing(melee);
            // A Strongman hit deals the plain 10 and pays the battery 5.
            Assert.Equal(100 - 10, enemy.Health.healthCurrent);
            Assert.Equal(100f - 5f, melee.GetComponent<ItemBattery>().batteryLife, 3);
        }

        [Fact]
        public void SecondWindTradesHealthForStaminaAndSprintSpeed()
        {
            StartAs("Athletic");
            host.Controller.EnergyCurrent = 5f;
            host.Press(KeyCode.C);
            // Second Wind takes 10 health from 100 and fills stamina up to EnergyStart.
            Assert.Equal(90, host.Player.playerHealth.health);
            Assert.Equal(host.Controller.EnergyStart, host.Controller.EnergyCurrent, 3);
            Assert.True(Played("athlete-second-wind"));
            HostLoop.SetKey(KeyCode.W, true);
            HostLoop.SetKey(KeyCode.LeftShift, true);
            host.Tick(90);
            // After 90 ticks of forward sprint the speed must be 4 × 1.5 = 6.
            Assert.Equal(4f * 1.5f, host.Controller.rb.velocity.magnitude, 2);
        }

        [Fact]
        public void SecondWindNeverKillsAndWaitsUntilItEnds()
        {
            StartAs("Athletic");
            // Left at 4 health, the 10-health cost stops at 1 rather than killing.
            host.Player.playerHealth.Hurt(96, false, -1, false);
            host.Controller.EnergyCurrent = 0f;
            host.Press(KeyCode.C);
            Assert.Equal(1, host.Player.playerHealth.health);
            Assert.Equal(host.Controller.EnergyStart, host.Controller.EnergyCurrent, 3);
            host.Controller.EnergyCurrent = 0f;
            // A press while Second Wind lasts is refused, so stamina stays near 0.
            host.Press(KeyCode.C);
            Assert.InRange(host.Controller.EnergyCurrent, 0f, 1f);
            host.Tick(10 * 60);
            host.Controller.EnergyCurrent = 0f;
            // After ten seconds the ability can be used again.
            host.Press(KeyCode.C);
            Assert.Equal(host.Controller.EnergyStart, host.Controller.EnergyCurrent, 3);
        }

        [Fact]
        public void RushingIntoAnEnemyHurtsStunsAndPushesIt()
        {
            StartAs("Athletic");
            // Placed 1 m ahead at body height, the enemy is hit within the first second of
            // sprinting.
            Enemy enemy = Monster(new Vector3(0f, 0.6f, 1f));
            HostLoop.SetKey(KeyCode.W, true);
            HostLoop.SetKey(KeyCode.LeftShift, true);
            host.Tick(60);
            Assert.Equal(100 - 20, enemy.Health.healthCurrent);
            Assert.True(enemy.IsStunned());
            Assert.True(enemy.Rigidbody.rb.velocity.z > 0f);
            Assert.True(Played("athlete-rush"));
        }

        [Fact]
        public void TheRushUpgradeRamsHeavierEnemiesHarder()
        {
            StartAs("Athletic");
            Enemy enemy = Monster(new Vector3(0f, 0.6f, 1f));
            // At difficulty 2 the rush deals nothing until the upgrade reaches level 5.
            enemy.EnemyParent.difficulty = 2;
            HostLoop.SetKey(KeyCode.W, true);
            HostLoop.SetKey(KeyCode.LeftShift, true);
            host.Tick(60);
            Assert.Equal(100, enemy.Health.healthCurrent);
            // Heavy enemies from the fifth level, which adds 5 damage a level.
            Upgrade(host.Player, "SyvoLorAthleteRush", 5);
            // Back behind it for a second run.
            host.Controller.transform.position = Vector3.zero;
            host.Tick(60);
            Assert.Equal(100 - (20 + 5 * 5), enemy.Health.healthCurrent);
        }

        // ---- Mage ----

        [Fact]
        public void TheMagesStatsAndManaPoolApplyAtAssignment()
        {
            // The tuning is set before the level starts, so both max health and health come out at
            // 80.
            RoleTuning.MageHealthPercent.SetLocalValue(80f);
            StartAs("Mage");
            Assert.Equal(80, host.Player.playerHealth.maxHealth);
            Assert.Equal(80, host.Player.playerHealth.health);
            // Mage stamina is half: 40 × 0.5 = 20, and after one upgrade 50 × 0.5 = 25.
            Assert.Equal(40f * 0.5f, host.Controller.EnergyStart, 3);
            // A stamina upgrade used as a Mage counts at the same half.
            PunManager.instance.UpgradePlayerEnergy(host.Player.steamID, 1);
            Assert.Equal(50f * 0.5f, host.Controller.EnergyStart, 3);
            Assert.True(guiManager.isMage);
            Assert.Equal(8, guiManager.aviableMana);
            // The mana shows at the top of the screen, or under the stamina as the setting says.
            Assert.Contains("GUI: Mana 8 / 8", host.Screen());
            SynoRioPlugin.Settings.MageTopManaConf.Value = false;
            // One tick lets the moved mana line redraw under the stamina.
            host.Tick();
            Assert.Contains("SyvoLor Mana: Mana 8 / 8", host.Screen());
            Assert.DoesNotContain("GUI: Mana 8 / 8", host.Screen());
        }

        [Fact]
        public void RestoreStaminaFillsStaminaForManaOnlyWhenItIsNotFull()
        {
            StartAs("Mage");
            // With stamina full, the spell is refused and no mana is spent.
            host.Press(KeyCode.N);
            Assert.Equal(8, guiManager.aviableMana);
            host.Controller.EnergyCurrent = 2f;
            host.Press(KeyCode.N);
            // With stamina at 2, the spell costs 3 mana and fills stamina to EnergyStart.
            Assert.Equal(8 - 3, guiManager.aviableMana);
            Assert.Equal(host.Controller.EnergyStart, host.Controller.EnergyCurrent, 3);
            Assert.True(Played("mage-stamina"));
        }

        [Fact]
        public void ManaRegeneratesOnItsIntervalFasterWithTheUpgrade()
        {
            RoleTuning.MageRegenSeconds.SetLocalValue(2f);
            StartAs("Mage");
            host.Press(KeyCode.O);
            // The 5-mana spell leaves 3, and after 130 ticks (about 2.17 s) one regen at 2 s gives
            // 4.
            Assert.Equal(3, guiManager.aviableMana);
            host.Tick(130);
            Assert.Equal(4, guiManager.aviableMana);
            // Five levels of Mana Regeneration take half off the interval.
            Upgrade(host.Player, "ManaRegeneration", 5);
            // At half the interval (1 s), 65 ticks give one more point.
            host.Tick(65);
            Assert.Equal(5, guiManager.aviableMana);
            Assert.Contains(host.Screen(), line => line.Contains("Mana 5 / 8"));
        }

        [Fact]
        public void TheOverlayAndTheSpellListToggleWithTheirKeys()
        {
            SynoRioPlugin.Settings.ShowGUIAtStart.Value = false;
            StartAs("Mage");
            // With the overlay off at start, no screen line mentions the Mage.
            Assert.DoesNotContain(host.Screen(), line => line.Contains("Mage"));
            host.Press(KeyCode.R);
            Assert.Contains(host.Screen(), line => line.Contains("<b>Mage</b>"));
            host.Press(KeyCode.M);
            Assert.Contains(host.Screen(), line => line.Contains("Spells (mana)"));
            host.Press(KeyCode.R);
            host.Press(KeyCode.M);
            // A second press of each key hides both the overlay and the spell list again.
            Assert.DoesNotContain(host.Screen(), line => line.Contains("<b>Mage</b>") || line.Contains("Spells (mana)"));
        }

        [Fact]
        public void HoldingTheHealKeyHealsNearbyPlayersForMana()
        {
            StartAs("Mage");
            PlayerAvatar near = Ally(new Vector3(2f, 0f, 0f), "76561190000000002");
            PlayerAvatar far = Ally(new Vector3(4f, 0f, 0f), "76561190000000003");
            foreach (PlayerAvatar player in new[] { host.Player, near, far })
                player.playerHealth.Hurt(30, false, -1, false);
            host.Hold(KeyCode.H, 30);
            // Pulses every 0.4 s: at the start and after 24 frames, for everyone within 3 m.
            Assert.Equal(70 + 2 * 4, host.Player.playerHealth.health);
            Assert.Equal(70 + 2 * 4, near.playerHealth.health);
            // With the near ally at 2 m and the far one at 4 m, the 3 m range lets only the near
            // one heal, and each of the two pulses costs 1 mana.
            Assert.Equal(70, far.playerHealth.health);
            Assert.Equal(8 - 2, guiManager.aviableMana);
        }

        [Fact]
        public void OnlineTheHealingCloudHealsATeammateThroughTheirClient()
        {
            StartAs("Mage");
            Photon.Realtime.Player friend = GoOnline().AddRemotePlayer();
            PlayerAvatar mate = host.SpawnAvatar(friend, new Vector3(2f, 0f, 0f));
            host.Hold(KeyCode.H, 30);
            // Each pulse asks the teammate's own client to heal them by 4.
            Assert.Equal(2, PhotonNetwork.Sent.Count(message => message.MethodName == "DortedorMageHealTargetRPC"
                && message.ViewID == mate.photonView.ViewID && message.TargetActors.Single() == friend.ActorNumber
                && (int)message.Parameters[0] == 4));
        }

        [Fact]
        public void TheGodzillaBeamBurnsWhatItHitsForMana()
        {
            StartAs("Mage");
            // The beam runs on through the enemy in the open, burning it where it stands in the beam.
            Enemy enemy = Monster(new Vector3(0f, 0f, 4f));
            host.Hold(KeyCode.J, 30);
            Assert.Equal(8 - 2, guiManager.aviableMana);
            // Thirty ticks of beam cost 2 mana and burn the enemy for two ticks of damage, and the
            // caster takes none.
            Assert.Equal(100 - 2 * MageGodzilla.DamagePerTick, enemy.Health.healthCurrent);
            Assert.Equal(100, host.Player.playerHealth.health);
        }

        [Fact]
        public void ZeroGravityLiftsTheMageForMana()
        {
            StartAs("Mage");
            host.Press(KeyCode.K);
            Assert.Equal(8 - 4, guiManager.aviableMana);
            Assert.True(Relay.MageZeroGravityActive);
            // The flight shows as gravity switched off on the tumble body.
            Assert.False(host.Player.tumble.physGrabObject.rb.useGravity);
            Assert.True(Played("mage-flight"));
        }

        [Fact]
        public void YouShallNotPassThrowsBackNearbyEnemiesAfterFiveSeconds()
        {
            StartAs("Mage");
            Enemy near = Monster(new Vector3(0f, 0f, 4f));
            Enemy far = Monster(new Vector3(0f, 0f, 14f));
            host.Press(KeyCode.O);
            Assert.Equal(8 - 5, guiManager.aviableMana);
            Assert.Contains(AudioSource.PlayLog, play => play.clip == MageShoutAudio.Clip);
            // Nothing happens during the first four seconds.
            host.Tick(4 * 60);
            Assert.Equal(100, near.Health.healthCurrent);
            host.Tick(70);
            // By about 5.17 s the near enemy at 4 m has taken 10 and is stunned, and the one at 14
            // m is out of range.
            Assert.Equal(100 - 10, near.Health.healthCurrent);
            Assert.True(near.IsStunned());
            Assert.Equal(100, far.Health.healthCurrent);
            // The caster's own health also drops by 10.
            Assert.Equal(100 - 10, host.Player.playerHealth.health);
        }

        [Fact]
        public void SpellsAreRefusedWithoutEnoughMana()
        {
            StartAs("Mage");
            host.Press(KeyCode.O);
            host.Press(KeyCode.K);
            // After the 5-mana spell leaves 3, the 4-mana spell is refused, and so is another
            // 5-mana one.
            Assert.Equal(3, guiManager.aviableMana);
            Assert.False(Relay.MageZeroGravityActive);
            host.Press(KeyCode.O);
            Assert.Equal(3, guiManager.aviableMana);
        }

        [Fact]
        public void AMagesStaffCastSpendsManaInsteadOfBattery()
        {
            StartAs("Mage");
            GameObject staff = Loose("Item Staff Torque");
            ItemBattery battery = staff.AddComponent<ItemBattery>();
            staff.AddComponent<ItemToggle>();
            staff.AddComponent<ItemStaffTorque>();
            Grab(staff);
            host.Press(KeyCode.E);
            // A cast with the staff costs 2 mana and leaves the battery full.
            Assert.Equal(8 - 2, guiManager.aviableMana);
            Assert.Equal(100f, battery.batteryLife, 3);
            // Without the mana the battery pays.
            host.Press(KeyCode.E);
            host.Press(KeyCode.E);
            host.Press(KeyCode.E);
            // Four casts in all use the 8 mana.
            Assert.Equal(0, guiManager.aviableMana);
            host.Press(KeyCode.E);
            // With no mana the fifth cast drains the battery by a sixth, leaving 100 × 5 / 6.
            Assert.Equal(100f * 5f / 6f, battery.batteryLife, 3);
        }
    }
}
