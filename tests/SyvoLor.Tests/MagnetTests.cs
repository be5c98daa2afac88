/*
 * Drives the Magnet role through a simulated level. Each test first calls Start to enable the role
 * and start the level. It then builds loot, enemies, a cart or teammates at chosen points ahead of
 * the player, presses or holds keys and ticks frames. Finally it checks positions, stamina and
 * health. The relay taken from the player after the level starts gives the tests their view into
 * the role's state, and Slot and Holds read its slot snapshot to tell which item sits in which
 * slot. The player stands at the origin, so a z value is the distance ahead, and sixty ticks count
 * as one second in the stamina figures.
 */
using System;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using SynoRio;
using SynoRio.Roles;
using SynoRio.Roles.Patches;
using SyvoLor.Example;
using UnityEngine;
using Xunit;

namespace SyvoLor.Tests
{
    public class MagnetTests : GameTest
    {
        // The eyes are 0.7 above the middle of the player's body; loot is placed at their height.
        private const float Eye = 0.7f;

        /// <summary>
        /// Start sets this anew each time, so it always belongs to the current level's player.
        /// Slot, Holds and the flag checks all read it, so none of them may run before Start.
        /// </summary>
        private RoleGameplayRelay relay;

        public MagnetTests(GameFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// The settings are written before StartLevel so the level begins with the chosen role, and
        /// the relay is fetched only afterwards from the player that level created. Calling Start
        /// again, as the Tank case does, restarts the level and rebinds the relay.
        /// </summary>
        private void Start(string role = "Magnet")
        {
            SynoRioPlugin.Settings.EnableMagnet.Value = true;
            SynoRioPlugin.Settings.SavedRole.Value = role;
            host.StartLevel();
            relay = host.Player.GetComponent<RoleGameplayRelay>();
        }

        /// <summary>
        /// For example, Ahead(3f, 3f) is (3, 0.7, 3): level with the eyes but 45 degrees off the
        /// line of sight, which the cone test uses as out of reach.
        /// </summary>
        private static Vector3 Ahead(float distance, float side = 0f) => new Vector3(side, Eye, distance);

        /// <summary>
        /// Builds a minimal grabbable object on the PhysGrabObject layer with a rigidbody, a
        /// network view, a cube collider of side size (0.4 m by default) and an impact detector.
        /// The PhysGrabObject itself is added last and returned.
        /// </summary>
        private static PhysGrabObject Loot(Vector3 at, float size = 0.4f)
        {
            var loot = new GameObject("Loot") { layer = LayerMask.NameToLayer("PhysGrabObject") };
            loot.transform.position = at;
            loot.AddComponent<Rigidbody>();
            loot.AddComponent<PhotonView>();
            loot.AddComponent<BoxCollider>().size = Vector3.one * size;
            loot.AddComponent<PhysGrabObjectImpactDetector>();
            return loot.AddComponent<PhysGrabObject>();
        }

        /// <summary>
        /// The size rules read the volume type set here. Tiny and Small give a small item that goes
        /// to a top slot, Medium gives one that compresses into a large ball, and Big gives one
        /// that goes straight to the front slot.
        /// </summary>
        private static PhysGrabObject Valuable(Vector3 at, ValuableVolume.Type volume)
        {
            PhysGrabObject item = Loot(at);
            item.gameObject.AddComponent<ValuableObject>().volumeType = volume;
            return item;
        }

        /// <summary>
        /// Health and current health both start at the given value, so the damage asserts can
        /// subtract from it, as in 100 − 50 after one small ball.
        /// </summary>
        private static EnemyHealth Enemy(Vector3 at, int health = 100)
        {
            var enemy = new GameObject("Enemy") { layer = LayerMask.NameToLayer("Enemy") };
            enemy.transform.position = at;
            enemy.AddComponent<BoxCollider>();
            var hurt = enemy.AddComponent<EnemyHealth>();
            hurt.health = hurt.healthCurrent = health;
            enemy.AddComponent<Enemy>();
            return hurt;
        }

        /// <summary>
        /// Finds one slot in the relay's snapshot. The cast to the nullable type makes an empty
        /// slot come back as null, which the Null asserts and the ?. reads depend on.
        /// </summary>
        private MagnetSlotEntry? Slot(MagnetSlotKind kind) =>
            relay.MagnetSlotSnapshot.Where(entry => entry.Slot == kind).Cast<MagnetSlotEntry?>().FirstOrDefault();

        /// <summary>
        /// Offline, a slot records the item's Unity instance ID, so this is the match used there;
        /// online it records the view's ViewID, which the network tests compare directly. An empty
        /// slot compares null with a number and gives false.
        /// </summary>
        private bool Holds(MagnetSlotKind kind, PhysGrabObject item) => Slot(kind)?.ViewId == item.GetInstanceID();

        // The level goes on in an online room this client made, with a friend in it.
        private static Player GoOnlineWithAFriend() => GoOnline().AddRemotePlayer();

        // The item has left the slots and waits in front of the eyes of the teammate 7 m ahead, for
        // them to take it.
        private void WaitsBeforeTheTeammate(PhysGrabObject item)
        {
            Assert.Empty(relay.MagnetSlotSnapshot);
            // The teammate stands at z = 7 facing back, so 5.2 to 5.7 puts the item about 1.3 to
            // 1.8 m before their face, and the height check keeps it within 0.1 of eye level.
            Assert.InRange(item.transform.position.z, 5.2f, 5.7f);
            Assert.InRange(item.transform.position.y, Eye - 0.1f, Eye + 0.1f);
        }

        // C pressed at the loot in sight; it flies to the Magnet and is stored.
        private void Pull()
        {
            // The first tick puts newly made loot in place before C is pressed. The 150 frames
            // after it cover the flight, which the centre-slot test shows is still under way after
            // 30.
            host.Tick();
            host.Press(KeyCode.C);
            host.Tick(150);
        }

        [Fact]
        public void TheMagnetsStatsHoldInALevel()
        {
            Start();
            Assert.Equal(RoleId.Magnet, Sender.manager.LocalRole);
            // The role scales the base values: sprint 4 × 0.95 = 3.8, starting stamina 40 × 1.2 =
            // 48 (the full bar the shot tests count down from), and grab range 4 × 1.3 = 5.2.
            Assert.Equal(4f * 0.95f, host.Controller.SprintSpeed, 3);
            Assert.Equal(40f * 1.2f, host.Controller.EnergyStart, 3);
            Assert.Equal(4f * 1.3f, host.Player.physGrabber.grabRange, 3);
            // Stamina comes back a fifth faster: 8 a second becomes 9.6.
            host.Controller.EnergyCurrent = 10f;
            // Sixty ticks make one second, so 10 + 9.6 = 19.6, inside the 19.3 to 19.9 window.
            host.Tick(60);
            Assert.InRange(host.Controller.EnergyCurrent, 19.3f, 19.9f);
        }

        [Fact]
        public void AHeldObjectSpinsDownInTheMagnetsGrip()
        {
            Start();
            PhysGrabObject item = Valuable(Ahead(2f), ValuableVolume.Type.Small);
            host.Tick();
            // SetKey keeps the button down through every following tick, so the grab stays held
            // while the spin is measured.
            HostLoop.SetKey(KeyCode.Mouse0, true);
            host.Tick(3);
            Assert.Same(item, host.Player.physGrabber.grabbedPhysGrabObject);
            // A spin of 1 about the vertical is set on the held body. Six frames later the grip
            // has brought it down to between 0.3 and 0.8.
            item.rb.angularVelocity = Vector3.up;
            host.Tick(6);
            Assert.InRange(item.rb.angularVelocity.y, 0.3f, 0.8f);
        }

        [Fact]
        public void CPullsAnAimedValuableIntoATopSlot()
        {
            Start();
            // A small valuable 4 m ahead. Small items go to the top slots, the centre one first.
            PhysGrabObject item = Valuable(Ahead(4f), ValuableVolume.Type.Small);
            host.Tick();
            host.Press(KeyCode.C);
            host.Tick(30);
            // It flies in, moved by the engine's step at the velocity the pull gives it.
            Assert.InRange(item.transform.position.z, 2f, 3.5f);
            // After 30 frames the item is still in flight, between 2 and 3.5 m away, so no slot
            // holds it yet.
            Assert.Null(Slot(MagnetSlotKind.Center));
            host.Tick(120);
            Assert.True(Holds(MagnetSlotKind.Center, item));
            // A stored item rides above the head, out of the physics.
            Assert.True(item.rb.isKinematic);
            Assert.InRange(item.transform.position.y, Eye + 0.4f, Eye + 0.7f);
            Assert.InRange(item.transform.position.z, -0.2f, 0.2f);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void CPullsADeadAllysHead()
        {
            Start();
            // The ally stands 4 m ahead. The tick before Hurt lets the avatar set up, and 1000
            // damage kills it so that a death head exists to pull.
            var ally = new GameObject("Ally") { transform = { position = new Vector3(0f, 0f, 4f) } }.AddComponent<PlayerAvatar>();
            ally.steamID = "76561190000000002";
            host.Tick();
            ally.playerHealth.Hurt(1000, false);
            host.Tick();
            host.Press(KeyCode.C);
            host.Tick(180);
            // The head is lifted, drawn in and stored like loot.
            Assert.True(Holds(MagnetSlotKind.Center, ally.playerDeathHead.physGrabObject));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void FBringsTheEarliestTopItemToTheFront()
        {
            Start();
            // The first item fills the centre slot and the second fills the left one. F then moves
            // the earlier, centre item to the front while the left one stays where it is.
            PhysGrabObject first = Valuable(Ahead(4f), ValuableVolume.Type.Small);
            Pull();
            PhysGrabObject second = Valuable(Ahead(4f), ValuableVolume.Type.Small);
            Pull();
            host.Press(KeyCode.F);
            host.Tick(120);
            Assert.True(Holds(MagnetSlotKind.Front, first));
            Assert.True(Holds(MagnetSlotKind.Left, second));
            // Unlike a top slot, the front slot keeps the item in the physics, held 1.4 to 2.1 m
            // ahead.
            Assert.False(first.rb.isKinematic);
            Assert.InRange(first.transform.position.z, 1.4f, 2.1f);
        }

        [Fact]
        public void CAtACartLowersTheFrontItemIntoItsBasket()
        {
            Start();
            // A big valuable goes straight into the front slot rather than a top one.
            PhysGrabObject item = Valuable(Ahead(5f), ValuableVolume.Type.Big);
            Pull();
            Assert.True(Holds(MagnetSlotKind.Front, item));
            var cart = new GameObject("Cart") { layer = LayerMask.NameToLayer("PhysGrabObject") };
            // The cart sits 3 m ahead. Its trigger child spans 0.3 to 0.9 m up and 0.65 m each way
            // from the cart's centre, and the final assert checks that the item ended inside that
            // box.
            cart.transform.position = new Vector3(0f, 0f, 3f);
            cart.AddComponent<Rigidbody>();
            cart.AddComponent<BoxCollider>().size = new Vector3(1.4f, 0.4f, 1.4f);
            cart.AddComponent<PhysGrabCart>();
            var basket = new GameObject("In Cart");
            basket.transform.SetParent(cart.transform, false);
            basket.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            var box = basket.AddComponent<BoxCollider>();
            box.size = new Vector3(1.3f, 0.6f, 1.3f);
            box.isTrigger = true;
            host.Tick();

            host.Press(KeyCode.C);
            // C aimed at the cart takes the item out of the front slot at once, before any tick.
            Assert.Null(Slot(MagnetSlotKind.Front));
            // Ticks until the pull ends. The 300-frame cap means a pull that never lets go fails
            // the next assert instead of stalling the loop.
            for (int frame = 0; frame < 300 && relay.MagnetPullActive; frame++) host.Tick();
            // The pull lets go once the item has come down into the basket.
            Assert.False(relay.MagnetPullActive);
            Assert.True(box.bounds.Contains(item.transform.position));
        }

        [Fact]
        public void CHeldAtATeammateHandsThemThePulledItem()
        {
            Start();
            // The teammate stands 7 m ahead on the Player layer, turned to face the Magnet, with
            // the 4 m item between them.
            var mate = new GameObject("Teammate") { layer = LayerMask.NameToLayer("Player") };
            mate.transform.position = new Vector3(0f, 0f, 7f);
            mate.transform.rotation = Quaternion.LookRotation(Vector3.back);
            mate.AddComponent<PlayerAvatar>();
            PhysGrabObject item = Valuable(Ahead(4f), ValuableVolume.Type.Small);
            host.Tick();
            // C is let go while the teammate is in sight behind the item.
            host.Hold(KeyCode.C, 5);
            host.Tick(120);
            // The pull is still active after 120 frames because the item is held waiting rather
            // than stored.
            Assert.True(relay.MagnetPullActive);
            WaitsBeforeTheTeammate(item);
        }

        [Fact]
        public void CHeldAtATeammateSendsThemTheFrontItem()
        {
            Start();
            Player friend = GoOnlineWithAFriend();
            PhysGrabObject item = Valuable(Ahead(4f), ValuableVolume.Type.Small);
            // Pull stores the item in the centre slot, and F moves it to the front before the
            // hand-over.
            Pull();
            host.Press(KeyCode.F);
            host.Tick(120);
            // Online, a stored item goes by its view.
            Assert.Equal(item.photonView.ViewID, Slot(MagnetSlotKind.Front)?.ViewId);
            // The friend's avatar comes in ahead, facing the Magnet.
            PlayerAvatar mate = host.SpawnAvatar(friend, new Vector3(0f, 0f, 7f));
            mate.transform.rotation = Quaternion.LookRotation(Vector3.back);
            // Held as in the offline case, C aimed at the friend's avatar sends the front item out
            // of its slot.
            host.Hold(KeyCode.C, 5);
            host.Tick(150);
            WaitsBeforeTheTeammate(item);
        }

        [Fact]
        public void XCompressesTheEarliestStoredValuableIntoABall()
        {
            Start();
            PhysGrabObject item = Valuable(Ahead(4f), ValuableVolume.Type.Small);
            Pull();
            float stamina = host.Controller.EnergyCurrent;
            // X acts on the earliest stored valuable, here the one in the centre slot, which is
            // destroyed and replaced by a small ball.
            host.Press(KeyCode.X);
            Assert.Equal(MagnetBallKind.Small, Slot(MagnetSlotKind.Center)?.Ball);
            // Ten stamina, less what came back over the key's two frames.
            Assert.InRange(host.Controller.EnergyCurrent, stamina - 10f, stamina - 9.5f);
            Assert.True(item.dead);
        }

        [Fact]
        public void EChargesAndFiresTheEarliestBallAtWhatIsAimedAt()
        {
            Start();
            EnemyHealth enemy = Enemy(Ahead(10f));
            Valuable(Ahead(4f), ValuableVolume.Type.Small);
            Pull();
            host.Press(KeyCode.X);
            // The 120 ticks after X let stamina refill to the full 48, so the 38 read after E
            // shows only the shot's cost of 10.
            host.Tick(120);
            host.Press(KeyCode.E);
            Assert.True(relay.MagnetCharging);
            Assert.Equal(48f - 10f, host.Controller.EnergyCurrent, 0);
            host.Tick(40);
            // Forty frames later the ball has left the slots and hit: one small ball takes 50 of
            // the enemy's 100.
            Assert.Empty(relay.MagnetSlotSnapshot);
            Assert.Equal(100 - 50, enemy.healthCurrent);
        }

        [Fact]
        public void XTurnsALargeFrontObjectIntoAHoverboardThatCarriesItsRider()
        {
            Start();
            PhysGrabObject item = Valuable(Ahead(5f), ValuableVolume.Type.Big);
            // The big item is reshaped to a long, flat 0.6 × 0.3 × 1.2 collider before the pull. X
            // on such a front object builds a single hoverboard and leaves no ball in the slots.
            item.GetComponent<BoxCollider>().size = new Vector3(0.6f, 0.3f, 1.2f);
            Pull();
            host.Press(KeyCode.X);
            MagnetHoverboard board = UnityEngine.Object.FindObjectsOfType<MagnetHoverboard>().Single();
            Assert.True(item.dead);
            Assert.Empty(relay.MagnetSlotSnapshot);

            // Once built and settled, a click on its handle mounts it.
            host.Tick(240);
            // The player is moved beside the board and the camera is turned to the centre of its
            // Grip collider, so the two-frame click lands on the handle.
            host.Controller.transform.position = new Vector3(1f, 0f, 2.7f);
            host.Tick();
            Transform head = host.Player.localCamera.transform;
            head.rotation = Quaternion.LookRotation(board.Grip.bounds.center - head.position);
            host.Hold(KeyCode.Mouse0, 2);
            Assert.True(MagnetHoverboard.LocalRiding);

            // Resetting the head to look straight ahead makes W drive along +z. Sixty frames must
            // carry the board more than 5 m, keep the rider within rounding of its z, and use more
            // than 1 stamina.
            head.localRotation = Quaternion.identity;
            float stamina = host.Controller.EnergyCurrent;
            Vector3 start = board.transform.position;
            host.Hold(KeyCode.W, 60);
            Assert.True(board.transform.position.z - start.z > 5f);
            Assert.Equal(board.transform.position.z, host.Controller.transform.position.z, 1);
            Assert.True(host.Controller.EnergyCurrent < stamina - 1f);
        }

        [Fact]
        public void OnlineTheHoverboardIsARoomObjectFromItsNetworkPrefab()
        {
            Start();
            GoOnlineWithAFriend();
            PhysGrabObject item = Valuable(Ahead(5f), ValuableVolume.Type.Big);
            Pull();
            host.Press(KeyCode.X);
            PhotonView view = UnityEngine.Object.FindObjectsOfType<MagnetHoverboard>().Single().photonView;
            // Online, the board is a room object created from its network prefab and carries one
            // double as its instantiation data.
            Assert.True(view.IsRoomView);
            Assert.IsType<double>(view.InstantiationData.Single());
            Assert.True(item.dead);
        }

        [Fact]
        public void CPullsNothingWithoutStaminaOutOfSightOrForAnotherRole()
        {
            Start();
            PhysGrabObject item = Valuable(Ahead(4f), ValuableVolume.Type.Small);
            host.Tick();
            // A pull first reserves 0.4 s of its cost, 1.6 stamina.
            host.Controller.EnergyCurrent = 1f;
            host.Press(KeyCode.C);
            // With 1 stamina against the 1.6 reserved (0.4 s at 4 a second), no pull starts.
            Assert.False(relay.MagnetPullActive);
            // Far off the line of sight, out of the pull's cone.
            host.Controller.EnergyCurrent = host.Controller.EnergyStart;
            // The item is moved to (3, 0.7, 3), 45 degrees to the side, and stamina is full, so
            // only the angle keeps the pull from starting.
            item.transform.position = Ahead(3f, 3f);
            host.Press(KeyCode.C);
            Assert.False(relay.MagnetPullActive);

            // Restarting as the Tank rebinds relay to the new level's player. The same C press
            // stores nothing, and the new item stays within 0.1 of its 4 m mark.
            Start("Tank");
            item = Valuable(Ahead(4f), ValuableVolume.Type.Small);
            Pull();
            Assert.Empty(relay.MagnetSlotSnapshot);
            Assert.InRange(item.transform.position.z, 3.9f, 4.1f);
        }

        [Fact]
        public void AValuableInFlightJoinsTheHaulOnlyOnceItArrives()
        {
            Start();
            PhysGrabObject item = Loot(Ahead(4f));
            // A room check is added so the item can be marked as inside the extraction point while
            // it flies.
            var room = item.gameObject.AddComponent<RoomVolumeCheck>();
            item.gameObject.AddComponent<ValuableObject>();
            host.Tick();
            host.Press(KeyCode.C);
            // It passes through the extraction point on its way.
            room.inExtractionPoint = true;
            host.Tick(10);
            Assert.True(relay.MagnetPullActive);
            // Ten frames in, still in flight through the extraction point, the item is not yet
            // counted in the round's haul list.
            Assert.DoesNotContain(item.gameObject, RoundDirector.instance.dollarHaulList);
            host.Tick(150);
            Assert.True(Holds(MagnetSlotKind.Center, item));
            Assert.Contains(item.gameObject, RoundDirector.instance.dollarHaulList);
        }

        [Fact]
        public void PricelessJunkInATopSlotIsCompressedWithoutX()
        {
            Start();
            PhysGrabObject junk = Loot(Ahead(4f));
            // Marked as not valuable, so it is compressed into a small ball as soon as it reaches
            // the top slot.
            junk.gameObject.AddComponent<NotValuableObject>();
            Pull();
            Assert.Equal(MagnetBallKind.Small, Slot(MagnetSlotKind.Center)?.Ball);
            Assert.True(junk.dead);
        }

        [Fact]
        public void XNeedsTenStaminaAndAStoredValuable()
        {
            Start();
            // With nothing stored, X leaves the slots empty.
            host.Press(KeyCode.X);
            Assert.Empty(relay.MagnetSlotSnapshot);
            PhysGrabObject item = Valuable(Ahead(4f), ValuableVolume.Type.Small);
            Pull();
            // 9 stamina is one short of the 10 that X costs, so the stored item stays whole in the
            // centre slot.
            host.Controller.EnergyCurrent = 9f;
            host.Press(KeyCode.X);
            Assert.True(Holds(MagnetSlotKind.Center, item));
            Assert.False(item.dead);
        }

        [Fact]
        public void AMediumItemBecomesALargeBallThatExplodesWhereItHits()
        {
            Start();
            // Three 300-health enemies. The aimed one is 10 m ahead on the line of sight, the near
            // one is about 1.8 m from it (√(1.5² + 1²)), and the far one is about 7.2 m from it
            // (√(4² + 6²)).
            EnemyHealth aimed = Enemy(Ahead(10f), 300);
            EnemyHealth near = Enemy(Ahead(11f, 1.5f), 300);
            EnemyHealth far = Enemy(Ahead(16f, 4f), 300);
            Valuable(Ahead(4f), ValuableVolume.Type.Medium);
            Pull();
            host.Press(KeyCode.X);
            Assert.Equal(MagnetBallKind.Large, Slot(MagnetSlotKind.Center)?.Ball);
            host.Tick(120);
            host.Press(KeyCode.E);
            // A large ball costs 20.
            Assert.Equal(48f - 20f, host.Controller.EnergyCurrent, 0);
            host.Tick(40);
            // The aimed enemy takes 100 from the hit and 50 from the blast, 150 in all. The near
            // one takes only the blast, and the far one takes nothing.
            Assert.Equal(300 - 100 - 50, aimed.healthCurrent);
            Assert.Equal(300 - 50, near.healthCurrent);
            Assert.Equal(300, far.healthCurrent);
        }

        [Fact]
        public void MagnetPowerStrengthensTheShotAndEfficiencyCheapensIt()
        {
            Start();
            // Both upgrades are set to level 2 for the local player before the shot.
            Upgrader.SetStat(2, GameHost.SteamID, RoleUpgradeProgression.StatKey("SyvoLorMagnetPower"));
            Upgrader.SetStat(2, GameHost.SteamID, RoleUpgradeProgression.StatKey("SyvoLorMagnetEfficiency"));
            EnemyHealth enemy = Enemy(Ahead(10f));
            Valuable(Ahead(4f), ValuableVolume.Type.Small);
            Pull();
            host.Press(KeyCode.X);
            host.Tick(120);
            host.Press(KeyCode.E);
            // At these levels the small ball's cost of 10 becomes 9 and its damage of 50 becomes
            // 60.
            Assert.Equal(48f - 10f * 0.9f, host.Controller.EnergyCurrent, 0);
            host.Tick(40);
            Assert.Equal(100 - 60, enemy.healthCurrent);
        }

        [Fact]
        public void AFrontItemHoldsStaminaBackAndFallsWhenItRunsOut()
        {
            Start();
            PhysGrabObject item = Valuable(Ahead(5f), ValuableVolume.Type.Big);
            Pull();
            Assert.True(Holds(MagnetSlotKind.Front, item));
            // Holding costs 4 a second, and nothing comes back meanwhile.
            host.Controller.EnergyCurrent = 3f;
            host.Tick(30);
            // Thirty frames are half a second, 2 stamina at 4 a second, so 3 − 2 = 1. The next 30
            // frames need another 2 with only 1 left, so the front slot lets go.
            Assert.InRange(host.Controller.EnergyCurrent, 0.9f, 1.1f);
            host.Tick(30);
            Assert.Null(Slot(MagnetSlotKind.Front));
            // It comes down onto the floor, under the player's feet.
            host.Tick(30);
            // The 0.4 m box comes to rest with its centre 0.2 above the floor at y = −1.
            Assert.Equal(-1f + 0.2f, item.transform.position.y, 3);
        }

        [Fact]
        public void GrabbingAStoredItemTakesItOutOfItsSlot()
        {
            Start();
            PhysGrabObject item = Valuable(Ahead(4f), ValuableVolume.Type.Small);
            Pull();
            Transform head = host.Player.localCamera.transform;
            // The camera is turned toward the stored item above the head so the grab beam reaches
            // it.
            head.rotation = Quaternion.LookRotation(item.transform.position - head.position);
            host.Hold(KeyCode.Mouse0, 3);
            Assert.Empty(relay.MagnetSlotSnapshot);
            Assert.False(item.rb.isKinematic);
        }

        [Fact]
        public void BallKindsReachTheOtherPlayersTwoBitsASlot()
        {
            Start();
            Player friend = GoOnlineWithAFriend();
            // Returns the parameters of the latest slot message sent to the friend. Index 13 holds
            // the ball kinds, packed two bits to a slot.
            object[] Slots() => PhotonNetwork.Sent.Last(message => message.MethodName == "DortedorMagnetSlotsRPC"
                && message.TargetActors.Contains(friend.ActorNumber)).Parameters;

            // A large ball fills the top on its own; it is fired away.
            Valuable(Ahead(4f), ValuableVolume.Type.Medium);
            Pull();
            host.Press(KeyCode.X);
            // A lone large ball packs to its own value.
            Assert.Equal((int)MagnetBallKind.Large, Slots()[13]);
            // The 120 frames refill stamina before E fires the large ball, which empties the top
            // for the next three items.
            host.Tick(120);
            host.Press(KeyCode.E);
            host.Tick(40);
            // Small balls at the centre and the left, an item at the right.
            for (int i = 0; i < 3; i++)
            {
                // Three small valuables fill the centre, left and right slots in turn. The two X
                // presses that follow compress the two earliest, centre and left.
                Valuable(Ahead(4f), ValuableVolume.Type.Small);
                Pull();
            }
            host.Press(KeyCode.X);
            host.Press(KeyCode.X);
            object[] sent = Slots();
            // The centre ball in bits 0–1 and the left ball in bits 2–3 give Small | Small << 2,
            // while the right slot's bits stay at None.
            Assert.Equal((int)MagnetBallKind.Small | (int)MagnetBallKind.Small << 2, sent[13]);

            // The friend takes over as host and sends the same slots back; they unpack slot by slot.
            PhotonNetwork.SetMasterClient(friend);
            // Once the friend is master the local slots are cleared, so the snapshot that follows
            // comes only from the received message.
            Assert.Empty(relay.MagnetSlotSnapshot);
            host.Player.photonView.ReceiveRpc(friend, "DortedorMagnetSlotsRPC", sent);
            Assert.Equal(new[] { MagnetBallKind.Small, MagnetBallKind.Small, MagnetBallKind.None },
                relay.MagnetSlotSnapshot.Select(entry => entry.Ball));
            // Parameter 3 of the message carries the right slot's view ID, which ends up on the
            // rebuilt right entry.
            Assert.Equal(sent[3], Slot(MagnetSlotKind.Right)?.ViewId);
        }

        [Fact]
        public void TheLootRulesSizeAnItemFromWhatItCarries()
        {
            Start();
            Assert.Equal(MagnetItemSize.Small, MagnetTargeting.Size(Valuable(Ahead(3f), ValuableVolume.Type.Tiny)));
            Assert.Equal(MagnetItemSize.Medium, MagnetTargeting.Size(Valuable(Ahead(3f), ValuableVolume.Type.Medium)));
            Assert.Equal(MagnetItemSize.Large, MagnetTargeting.Size(Valuable(Ahead(3f), ValuableVolume.Type.Wide)));
            // Junk is small whatever its bulk; shop gear goes by its item's volume.
            PhysGrabObject junk = Loot(Ahead(3f), 1.5f);
            junk.gameObject.AddComponent<NotValuableObject>();
            Assert.Equal(MagnetItemSize.Small, MagnetTargeting.Size(junk));
            PhysGrabObject gear = Loot(Ahead(3f));
            var item = ScriptableObject.CreateInstance<Item>();
            item.itemVolume = SemiFunc.itemVolume.medium;
            gear.gameObject.AddComponent<ItemAttributes>().item = item;
            Assert.Equal(MagnetItemSize.Medium, MagnetTargeting.Size(gear));
            // Changing the volume on the same item changes the result of the next call, so Size
            // reads the item's volume each time.
            item.itemVolume = SemiFunc.itemVolume.power_crystal;
            Assert.Equal(MagnetItemSize.Small, MagnetTargeting.Size(gear));
            // A cosmetic is always large, even when it is valuable.
            PhysGrabObject cosmetic = Valuable(Ahead(3f), ValuableVolume.Type.Small);
            cosmetic.gameObject.AddComponent<CosmeticWorldObject>();
            Assert.Equal(MagnetItemSize.Large, MagnetTargeting.Size(cosmetic));
        }
    }
}
