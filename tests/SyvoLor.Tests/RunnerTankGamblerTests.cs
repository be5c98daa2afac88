/*
 * Drives the Runner, Tank and Gambler roles through a simulated game host. Each test starts with a
 * role name passed to Play, adjusts settings with Set or upgrade levels with SetLevel, and feeds
 * keys and mouse buttons through HostLoop. It then advances frames with host.Tick and reads
 * health, controller values, stats dictionaries and the AudioSource play log. Helpers build held
 * items, allies, guns and seeded die rolls so that random outcomes become fixed. Random's seed,
 * the play log and the stats dictionaries carry over between steps within a test, so the order of
 * setup calls matters.
 */
using System.Collections.Generic;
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
    public class RunnerTankGamblerTests : GameTest
    {
        public RunnerTankGamblerTests(GameFixture fixture) : base(fixture)
        {
        }





        /// <summary>
        /// Builds a new hitbox at the origin and hurts the local player through it, so the damage
        /// has a source position that the tank's shield checks against its facing.
        /// </summary>
        private static void HitFrom(Vector3 origin, int damage)
        {
            var hitbox = new GameObject("Hitbox") { transform = { position = origin } }.AddComponent<HurtCollider>();
            hitbox.playerDamage = damage;
            hitbox.PlayerHurt(PlayerAvatar.instance);
        }

        /// <summary>A grabbable object with the given parts, put in front of the player and held with the grab beam.</summary>
        private T Hold<T>(params System.Type[] parts) where T : Component
        {
            // Releasing the left button and ticking first makes the later press a new one.
            HostLoop.SetMouseButton(0, false);
            host.Tick();
            Transform eye = host.Player.localCamera.GetOverrideTransform();
            var item = GameObject.CreatePrimitive(PrimitiveType.Cube);
            item.name = typeof(T).Name;
            // The cube sits on the grab layer 1.5 units along the camera's view, so the beam
            // switched on below can reach it.
            item.layer = LayerMask.NameToLayer("PhysGrabObject");
            item.transform.SetPositionAndRotation(eye.position + eye.forward * 1.5f, eye.rotation);
            item.AddComponent<Photon.Pun.PhotonView>();
            item.AddComponent<Rigidbody>();
            item.AddComponent<PhysGrabObject>();
            item.AddComponent<PhysGrabObjectImpactDetector>();
            foreach (System.Type part in parts)
                item.AddComponent(part);
            // Reuses T when one of the added parts already is it, since adding it again would give
            // the object two such components.
            T held = item.GetComponent<T>() ?? item.AddComponent<T>();
            HostLoop.SetMouseButton(0, true);
            // Two ticks let the beam pick the item up, and the assert fails at once if another
            // object was grabbed.
            host.Tick(2);
            Assert.Same(item.GetComponent<PhysGrabObject>(), host.Player.physGrabber.grabbedPhysGrabObject);
            return held;
        }

        // Runner

        [Fact]
        public void RunnerIsFasterRecoversDoubleWhileCrouchingAndItsHeadKeepsItsBattery()
        {
            Play("Runner");
            Assert.Equal(6f, host.Controller.SprintSpeed, 3);
            Assert.Equal(60f, host.Controller.EnergyStart, 3);

            host.Controller.EnergyCurrent = 10f;
            // Sixty frames of crouching raise energy from 10 to about 26, and the range allows for
            // frame rounding.
            host.Hold(KeyCode.LeftControl, 60);
            Assert.InRange(host.Controller.EnergyCurrent, 25f, 27f);

            // Overkill damage and 120 ticks let the death finish, and the spectated head must
            // still hold a full battery.
            host.Player.playerHealth.Hurt(1000, false);
            host.Tick(120);
            Assert.True(host.Player.deadSet);
            Assert.Equal(1f, Object.FindObjectOfType<SpectateCamera>().headEnergy);
        }

        [Fact]
        public void TheDodgeUpgradeLetsTheRunnerDodgeDamageButNotAPit()
        {
            // A starting chance of 0 makes the first hit land, so dodging depends only on the
            // bought levels.
            Set("Runner Upgrade", "Starting Chance Percent", 0f);
            Set("Runner Upgrade", "Chance Percent", 50f);
            Play("Runner");
            host.Controller.EnergyCurrent = 10f;
            host.Player.playerHealth.Hurt(10, false);
            Assert.Equal(90, host.Player.playerHealth.health);

            // Two levels at 50 percent each make the second hit a certain dodge here: health stays
            // 90 and energy rises from 10 to 30.
            SetLevel("playerUpgradeSyvoLorRunnerDodge", 2);
            host.Player.playerHealth.Hurt(10, false);
            Assert.Equal(90, host.Player.playerHealth.health);
            Assert.Equal(30f, host.Controller.EnergyCurrent, 1);
            Assert.True(Played("runner-dodge"));

            // A death pit kills the player even with the dodge upgrade.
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
            // One stamina level raises starting energy from 60 to 75.
            PunManager.instance.UpgradePlayerEnergy(GameHost.SteamID, 1);
            Assert.Equal(75f, host.Controller.EnergyStart, 3);

            // C moves that level to speed: stamina drops to 0, energy goes back to 60 and sprint
            // speed rises from 6 to 7.5.
            host.Press(KeyCode.C);
            Assert.Equal(1, StatsManager.instance.playerUpgradeSpeed[GameHost.SteamID]);
            Assert.Equal(0, StatsManager.instance.playerUpgradeStamina[GameHost.SteamID]);
            Assert.Equal(60f, host.Controller.EnergyStart, 3);
            Assert.Equal(7.5f, host.Controller.SprintSpeed, 3);
            Assert.True(Played("runner-transfer-speed"));

            // A second C with no stamina level left changes nothing, and V moves the level back.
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
            // 20 damage costs the tank 18 (200 to 182), and only 16 once armor is at level 2.
            health.Hurt(20, false);
            Assert.Equal(182, health.health);
            SetLevel("playerUpgradeSyvoLorTankArmor", 2);
            health.Hurt(20, false);
            Assert.Equal(166, health.health);
            // 5 * 60 + 2 frames are enough for one point of regeneration, taking health from 166
            // to 167.
            host.Tick(5 * 60 + 2);
            Assert.Equal(167, health.health);
        }

        [Fact]
        public void TheTankIsNotKnockedOverAndEnemiesNoticeItFaster()
        {
            Play("Tank");
            PlayerTumble tumble = host.Player.tumble;
            // A normal tumble, stun time and hurt freeze are all ignored, so the tank stays
            // upright with input enabled. A tumble set with the second flag true still goes
            // through.
            tumble.TumbleSet(true, false);
            tumble.TumbleStunTimeRPC(2f);
            host.Player.playerHealth.HurtFreezeOverride(1f);
            Assert.False(host.Player.isTumbling);
            Assert.True(host.Controller.InputDisableTimer <= 0f);
            tumble.TumbleSet(true, true);
            Assert.True(host.Player.isTumbling);

            // An enemy ten units ahead, ticked four times, counts six triggered visions for the
            // player.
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
            // Hits and enemies from this point four units ahead are blocked while the shield is
            // up.
            Vector3 ahead = host.Player.transform.position + host.Player.transform.forward * 4f;
            HostLoop.SetKey(KeyCode.F, true);
            host.Tick(10);
            Assert.True(TankShieldVisual.AnyActive);
            HitFrom(ahead, 20);
            // A Spinny locked onto the player from the front must also fail to hurt it, so health
            // stays at 200.
            var spinny = new GameObject("Spinny") { transform = { position = ahead } };
            spinny.AddComponent<Enemy>();
            var roulette = spinny.AddComponent<EnemySpinny>();
            roulette.playerTarget = host.Player;
            roulette.LockInPlayer();
            host.Tick();
            Assert.Equal(200, health.health);
            // The same hit from behind gets through, reduced to 18 by the tank's base armor.
            HitFrom(host.Player.transform.position - host.Player.transform.forward * 4f, 20);
            Assert.Equal(182, health.health);

            HostLoop.SetKey(KeyCode.F, false);
            host.Tick(2);
            Assert.False(TankShieldVisual.AnyActive);
            // Two frames after F is released the shield is down, and the front hit lands.
            HitFrom(ahead, 20);
            Assert.Equal(164, health.health);
        }

        [Fact]
        public void TheShieldDoesNotRiseWithoutStamina()
        {
            Play("Tank");
            // Energy of 0.5 and a recharge timer of 5 keep energy at 0.5 over the ten frames, so
            // the shield has no stamina to rise with.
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
            // C with nothing held, and C on a grab object that is not a valuable, both play no
            // lock sound.
            host.Press(KeyCode.C);
            Assert.False(Played("tank-item-lock"));
            PhysGrabObject box = Hold<PhysGrabObject>();
            host.Press(KeyCode.C);
            Assert.False(Played("tank-item-lock"));
            Object.Destroy(box.gameObject);

            ValuableObject first = Hold<ValuableObject>();
            host.Press(KeyCode.C);
            Assert.True(Played("tank-item-lock"));
            Assert.NotNull(first.GetComponent<TankItemShellVisual>());
            // A heavy break on the locked valuable leaves its 100 dollar value intact.
            first.physGrabObject.impactDetector.BreakHeavy(first.transform.position, false, 40f);
            Assert.Equal(100f, first.dollarValueCurrent);

            // Moving the first valuable aside keeps it out of the way of the second grab.
            first.transform.position += Vector3.right * 3f;
            ValuableObject second = Hold<ValuableObject>();
            host.Press(KeyCode.C);
            // Only one lock sound was ever played, so the second valuable stays unprotected and
            // the same break cuts it from 100 to 60.
            Assert.Single(AudioSource.PlayLog, played => played.clip.name.EndsWith("tank-item-lock"));
            second.physGrabObject.impactDetector.BreakHeavy(second.transform.position, false, 40f);
            Assert.Equal(60f, second.dollarValueCurrent);
            Assert.Empty(host.Errors);
        }

        // Gambler

        private RoleGameplayRelay Relay => host.Player.GetComponent<RoleGameplayRelay>();

        /// <summary>
        /// HUD text shows up on screen lines that start with "GUI: ", and a match anywhere in such
        /// a line counts.
        /// </summary>
        private bool HudShows(string text) => host.Screen().Any(line => line.StartsWith("GUI: ") && line.Contains(text));

        [Fact]
        public void FRollsTheGamblersDieOnceALevelAndTheHudShowsTheRoll()
        {
            Set("General", "Language", "EN");
            Play("Gambler");
            // Seeding with 1 makes the roll the same on every run.
            Random.InitState(1);
            host.Press(KeyCode.F);
            Assert.True(Played("gambler-dice"));
            Assert.True(Relay.GamblerRollActive);
            Assert.True(HudShows("Rolling the die"));

            // 120 ticks let the roll finish and reveal its face, and the HUD then prints that
            // face.
            host.Tick(120);
            Relay.TryGetGamblerHud(out int face, out _, out _, out _, out bool revealed);
            Assert.True(revealed);
            Assert.True(HudShows("Rolled " + face));
            Assert.True(Relay.GamblerRollsExhausted);
            AudioSource.PlayLog.Clear();
            // The level's rolls are spent, so another F plays no dice sound.
            host.Press(KeyCode.F);
            Assert.False(Played("gambler-dice"));
        }

        /// <summary>Seeds the random state so that the next die the code rolls shows the face.</summary>
        private static void NextFace(int face)
        {
            // Tries seeds from 1 upward until a level-0 roll of Random.value shows the face, then
            // seeds again because the search itself used up that sample.
            int seed = 0;
            do Random.InitState(++seed); while (GamblerDice.Roll(Random.value, 0) != face);
            Random.InitState(seed);
        }

        /// <summary>The roll F asks for, with the given face, until it is resolved.</summary>
        private void RollFace(int face)
        {
            // Sixty ticks after the request give the roll time to resolve.
            NextFace(face);
            Relay.RequestGamblerRoll();
            host.Tick(60);
        }

        private static int Lives
        {
            // Reads zero when the player has no entry and writes straight into the stats
            // dictionary.
            get => StatsManager.instance.dictionaryOfDictionaries["syvoLorGamblerExtraLives"].GetValueOrDefault(GameHost.SteamID);
            set => StatsManager.instance.dictionaryOfDictionaries["syvoLorGamblerExtraLives"][GameHost.SteamID] = value;
        }

        [Fact]
        public void TheDeathFaceSpendsAnExtraLifeInPlaceOrElseRestartsTheLevelAtOneHealth()
        {
            Set("Gambler", "Rolls Per Level", 2);
            Play("Gambler");
            Lives = 1;
            host.Player.playerHealth.Hurt(50, false);
            // Face 1 with a life in stock spends that life and heals from 50 to full instead of
            // killing the player.
            RollFace(1);
            Assert.False(host.Player.deadSet);
            Assert.Equal(100, host.Player.playerHealth.health);
            Assert.Equal(0, Lives);

            // The second face 1 finds no life left, so after 180 ticks the run is restarting with
            // saved health at 1.
            RollFace(1);
            host.Tick(180);
            Assert.True(RunManager.instance.restarting);
            Assert.Equal(1, StatsManager.instance.playerHealth[GameHost.SteamID]);
        }

        [Fact]
        public void ADeadGamblerWithAnExtraLifeIsBroughtBackAtTheTruckAtFullHealth()
        {
            Play("Gambler");
            Lives = 1;
            // Moving the truck spawn 20 units away makes the teleport measurable.
            TruckSafetySpawnPoint.instance.transform.position = new Vector3(20f, 0f, 0f);
            // A fatal hit with a life in stock spends it, heals to 100 and puts the player within
            // one unit of the truck spawn.
            host.Player.playerHealth.Hurt(500, false);
            Assert.False(host.Player.deadSet);
            Assert.Equal(100, host.Player.playerHealth.health);
            Assert.Equal(0, Lives);
            Assert.InRange(Vector3.Distance(host.Player.transform.position, TruckSafetySpawnPoint.instance.transform.position), 0f, 1f);

            host.Tick();
            // After one tick, a second fatal hit with no life left kills.
            host.Player.playerHealth.Hurt(500, false);
            Assert.True(host.Player.deadSet);
        }

        [Fact]
        public void GoodFacesHealEveryoneAddALifeSpeedUpTheTeamAndSpawnAMoneyBag()
        {
            Set("Gambler", "Rolls Per Level", 4);
            Play("Gambler");
            host.Player.playerHealth.Hurt(50, false);
            // Face 8 heals from 50 to full, and face 9 adds one life.
            RollFace(8);
            Assert.Equal(100, host.Player.playerHealth.health);
            RollFace(9);
            Assert.Equal(1, Lives);

            // After face 7, 90 ticks of sprinting forward settle the speed at 1.25 times 4.
            RollFace(7);
            HostLoop.SetKey(KeyCode.W, true);
            HostLoop.SetKey(KeyCode.LeftShift, true);
            host.Tick(90);
            Assert.Equal(4f * 1.25f, host.Controller.rb.velocity.magnitude, 2);

            // Face 11 spawns exactly one indestructible money bag worth twice the haul goal.
            RollFace(11);
            GamblerMoneyBag bag = Assert.Single(Object.FindObjectsOfType<GamblerMoneyBag>());
            Assert.Equal(2 * RoundDirector.instance.haulGoal, bag.GetComponent<ValuableObject>().dollarValueCurrent);
            Assert.True(bag.GetComponent<PhysGrabObjectImpactDetector>().isIndestructible);
            Assert.True(Played("gambler-coin"));
        }

        [Fact]
        public void TheCosmeticFaceSpawnsAPrizeThatTakesNoExtractionSlot()
        {
            Play("Gambler");
            // A valuable director with one registered cosmetic prefab gives face 12 something to
            // spawn.
            var director = new GameObject("Valuable Director").AddComponent<ValuableDirector>();
            var hat = new GameObject("Cosmetic Hat");
            hat.AddComponent<CosmeticWorldObject>();
            Resources.Register("Cosmetics/Cosmetic Hat", hat);
            director.cosmeticWorldObjectSetups.Add(new ValuableDirector.CosmeticWorldObjectSetup
            {
                prefab = new PrefabRef { Prefab = hat, ResourcePath = "Cosmetics/Cosmetic Hat" },
            });
            RollFace(12);
            CosmeticWorldObject prize = Assert.Single(Object.FindObjectsOfType<CosmeticWorldObject>());
            // A found cosmetic is extracted next to the prize, and both count, two in all.
            var found = new GameObject("Found Hat").AddComponent<CosmeticWorldObject>();
            host.Tick();
            found.ExtractRPC();
            prize.ExtractRPC();
            Assert.Equal(2, RoundDirector.instance.cosmeticWorldObjectsExtracted.Count);
        }

        [Fact]
        public void BadFacesDoubleTheQuotaAndTheCooldownAndShatterNegativeGambles()
        {
            Set("Gambler", "Rolls Per Level", 3);
            Play("Gambler");
            RoundDirector round = RoundDirector.instance;
            // Puts the first extraction point into an active checking state with a goal of 3000,
            // so face 2 has a quota to double.
            ExtractionPoint point = round.extractionPointList[0].GetComponent<ExtractionPoint>();
            round.extractionPointCurrent = point;
            round.extractionPointActive = true;
            point.currentState = ExtractionPoint.State.ValuableCheckOld;
            point.haulGoal = 3000;
            RollFace(2);
            Assert.Equal(6000, point.haulGoal);

            // The valuable locked with C before face 5 is there when the value cooldown starts,
            // and it ends between 100 and 120.
            ValuableObject first = Hold<ValuableObject>();
            host.Press(KeyCode.C);
            RollFace(5);
            Assert.InRange(Relay.GamblerValueCooldownRemaining, 100.0, 120.0);

            RollFace(3);
            first.transform.position += Vector3.right * 3f;
            // After face 3 a second valuable is held, 60 * 120 frames run, and a value gamble
            // forced to face 2 leaves it destroyed or marked dead.
            ValuableObject second = Hold<ValuableObject>();
            host.Tick(60 * 120);
            NextFace(2);
            Relay.RequestGamblerValue();
            host.Tick(120);
            Assert.True(second == null || second.physGrabObject.dead);
        }

        [Fact]
        public void StatFacesHalveOrDoubleTheBoughtUpgradeBonuses()
        {
            Set("Gambler", "Rolls Per Level", 2);
            Play("Gambler");
            // Two sprint levels give a speed of 6. Face 10 lifts it to 8, and face 4 then brings
            // it to 5.
            PunManager.instance.UpgradePlayerSprintSpeed(GameHost.SteamID, 2);
            Assert.Equal(6f, host.Controller.SprintSpeed, 3);
            RollFace(10);
            Assert.Equal(8f, host.Controller.SprintSpeed, 3);
            RollFace(4);
            Assert.Equal(5f, host.Controller.SprintSpeed, 3);
        }

        [Fact]
        public void TheRerollFaceCostsATenthOfMaximumHealthAndRollsAgainForFree()
        {
            Play("Gambler");
            // Face 6 costs 10 of 100 health, and within 180 ticks the free roll plays the dice
            // sound and spends the level's rolls.
            RollFace(6);
            Assert.Equal(90, host.Player.playerHealth.health);
            AudioSource.PlayLog.Clear();
            host.Tick(180);
            Assert.True(Played("gambler-dice"));
            Assert.True(Relay.GamblerRollsExhausted);
        }

        [Fact]
        public void CGamblesTheHeldValuablesValueOnceAndTheCooldownRefusesASecond()
        {
            Play("Gambler");
            // C with nothing held plays no dice.
            host.Press(KeyCode.C);
            Assert.False(Played("gambler-dice"));

            ValuableObject first = Hold<ValuableObject>();
            host.Press(KeyCode.C);
            Assert.True(Played("gambler-dice"));
            host.Tick(120);
            // After 120 ticks both original and current value equal 100 times the multiplier of
            // the face recorded on GambledValuable.
            float multiplier = GamblerDice.ValueMultiplier(first.GetComponent<GambledValuable>().Face);
            Assert.Equal(100f * multiplier, first.dollarValueOriginal, 3);
            Assert.Equal(100f * multiplier, first.dollarValueCurrent, 3);

            first.transform.position += Vector3.right * 3f;
            ValuableObject second = Hold<ValuableObject>();
            AudioSource.PlayLog.Clear();
            // The cooldown from the first gamble refuses the second, so there is no sound and no
            // GambledValuable.
            host.Press(KeyCode.C);
            host.Tick(120);
            Assert.False(Played("gambler-dice"));
            Assert.Null(second.GetComponent<GambledValuable>());
        }

        [Fact]
        public void TheGamblersGunHealsAnAllyItHitsAndUsesChargeByLuck()
        {
            Set("Gambler", "Healing Shot Chance Percent", 100f);
            Set("Gambler", "Free Weapon Use Chance Percent", 100f);
            Play("Gambler");
            PlayerAvatar ally = Ally();
            ally.playerHealth.Hurt(50, false);
            ItemGun gun = HoldGun();
            ItemBattery battery = gun.GetComponent<ItemBattery>();
            // With both chances at 100 percent, the 20-damage bullet heals the ally from 50 to 70
            // and leaves the battery at 100.
            gun.ShootRPC(default);
            host.Tick(2);
            Assert.Equal(70, ally.playerHealth.health);
            Assert.Equal(100f, battery.batteryLife);

            Set("Gambler", "Healing Shot Chance Percent", 0f);
            Set("Gambler", "Free Weapon Use Chance Percent", 0f);
            Set("Gambler", "Double Weapon Cost Chance Percent", 100f);
            // With no heal, no free use and a certain double cost, the same shot hurts the ally
            // back to 50 and drains the battery to 80.
            gun.ShootRPC(default);
            host.Tick(2);
            Assert.Equal(50, ally.playerHealth.health);
            Assert.Equal(80f, battery.batteryLife);
        }

        [Fact]
        public void LoadedDiceTurnTheGamblersLuck()
        {
            Set("Gambler", "Healing Shot Chance Percent", 0f);
            // Each loaded dice level adds 100 percent here, so the shot heals even though the
            // healing chance is 0.
            Set("Gambler Upgrade", "Chance Percent Per Level", 100f);
            Play("Gambler");
            SetLevel("playerUpgradeSyvoLorLoadedDice", 1);
            PlayerAvatar ally = Ally();
            ally.playerHealth.Hurt(50, false);
            ItemGun gun = HoldGun();
            gun.ShootRPC(default);
            host.Tick(2);
            Assert.Equal(70, ally.playerHealth.health);

            // Luck moves the chance of no level to one level, never to two.
            HostLoop.SetMouseButton(0, false);
            Object.Destroy(gun.gameObject);
            // With only the zero-level weight left, the health upgrade still gives one level.
            Set("Gambler", "One Upgrade Level Weight", 0);
            Set("Gambler", "Two Upgrade Levels Weight", 0);
            UseHealthUpgrade();
            Assert.Equal(1, StatsManager.instance.playerUpgradeHealth[GameHost.SteamID]);
        }

        /// <summary>Another player, standing in the local player's line of sight.</summary>
        private PlayerAvatar Ally()
        {
            // Stands six units ahead of the camera along the player's facing, on the Player layer,
            // and one tick registers it.
            var body = new GameObject("Ally") { layer = LayerMask.NameToLayer("Player") };
            body.transform.position = host.Player.localCamera.transform.position + host.Player.transform.forward * 6f;
            var ally = body.AddComponent<PlayerAvatar>();
            ally.steamID = "76561190000000002";
            host.Tick();
            return ally;
        }

        /// <summary>A gun with a full battery whose bullets hurt players by 20, held by the local player.</summary>
        private ItemGun HoldGun()
        {
            // The bullet prefab carries a trigger hitbox that hurts players by 20 and is
            // registered under its resource path. ItemBattery is added with the gun.
            var bullet = new GameObject("Gun Bullet");
            bullet.AddComponent<ItemGunBullet>();
            var hitbox = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hitbox.transform.SetParent(bullet.transform, false);
            hitbox.GetComponent<Collider>().isTrigger = true;
            var hurt = hitbox.AddComponent<HurtCollider>();
            hurt.playerLogic = true;
            hurt.playerDamage = 20;
            Resources.Register("Items/Gun Bullet", bullet);
            ItemGun gun = Hold<ItemGun>(typeof(ItemBattery));
            gun.bulletPrefab = bullet;
            return gun;
        }

        [Fact]
        public void AnUpgradeTheGamblerUsesGivesTheLevelsItsWeightsRoll()
        {
            // With only the two-level weight left, one upgrade gives health level 2 and a maximum
            // of 140.
            Set("Gambler", "Zero Upgrade Levels Weight", 0);
            Set("Gambler", "One Upgrade Level Weight", 0);
            Play("Gambler");
            UseHealthUpgrade();
            Assert.Equal(2, StatsManager.instance.playerUpgradeHealth[GameHost.SteamID]);
            Assert.Equal(140, host.Player.playerHealth.maxHealth);

            // With only the zero weight left, a second upgrade leaves the level at 2.
            Set("Gambler", "Zero Upgrade Levels Weight", 1);
            Set("Gambler", "Two Upgrade Levels Weight", 0);
            UseHealthUpgrade();
            Assert.Equal(2, StatsManager.instance.playerUpgradeHealth[GameHost.SteamID]);

            // Online the host rolls them.
            GoOnline();
            // Online, the host rolls with only the one-level weight, so the level becomes 3.
            Set("Gambler", "Zero Upgrade Levels Weight", 0);
            Set("Gambler", "One Upgrade Level Weight", 1);
            UseHealthUpgrade();
            Assert.Equal(3, StatsManager.instance.playerUpgradeHealth[GameHost.SteamID]);
        }

        // The game's health upgrade, grabbed and switched on with E.
        private void UseHealthUpgrade()
        {
            Transform eye = host.Player.localCamera.transform;
            // Spawns the game's health upgrade as a room object 1.5 units ahead, grabs it for two
            // ticks, switches it on with E, then releases and destroys it.
            GameObject box = Photon.Pun.PhotonNetwork.InstantiateRoomObject(
                StatsManager.instance.itemDictionary["Item Upgrade Player Health"].prefab.ResourcePath,
                eye.position + eye.forward * 1.5f, Quaternion.identity);
            HostLoop.SetMouseButton(0, true);
            host.Tick(2);
            host.Press(KeyCode.E);
            HostLoop.SetMouseButton(0, false);
            Object.Destroy(box);
            host.Tick();
        }

        [Fact]
        public void WithAGamblerTheShopkeeperDiscountsTheFirstItemAndTheStandNeverBurnsOut()
        {
            // Saves Gambler as the role and lets every role's upgrades into the shop before the
            // Shop level starts.
            SynoRioPlugin.Settings.SavedRole.Value = "Gambler";
            SynoRioPlugin.Settings.OnlyTeamRoleUpgradesInShop.Value = false;
            host.StartLevel("Shop");
            UpgradeStand rerolls = Object.FindObjectOfType<UpgradeStand>();
            ItemAttributes item = Hold<ItemAttributes>();
            item.value = 1000;
            // After 150 ticks the held 1000 item costs 750 and the coin sound plays.
            host.Tick(150);
            Assert.Equal(750, item.value);
            Assert.True(Played("gambler-coin"));

            // Five rerolls in a row must all succeed.
            Assert.All(Enumerable.Range(0, 5), _ => Assert.True(rerolls.Reroll()));
        }
    }
}
