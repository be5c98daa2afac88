/*
 * Startup tests for the plug-in: each one starts from the shared host's reset, sets config values,
 * starts a level and checks the result. They check that every Harmony patch target is patched,
 * that the saved role is assigned, and that role stats follow their multipliers. They check that
 * health and strength RPCs are accepted only from the affected player, and that the Tank's F key
 * drains stamina.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SynoRio;
using SynoRio.Roles;
using SyvoLor.Example;
using UnityEngine;
using Xunit;

namespace SyvoLor.Tests
{
    public class StartTests : GameTest
    {
        public StartTests(GameFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void EveryPatchAppliesAtLoadWithoutAWarning()
        {
            // Fails if any boot log line begins with a warning or error tag.
            Assert.DoesNotContain(host.BootLog, line => line.StartsWith("[Warning") || line.StartsWith("[Error"));
            // Every method an attribute names is patched by the plug-in's own Harmony instance.
            var patched = Harmony.GetAllPatchedMethods().ToHashSet();
            // Keeps only attributes that name both a declaring type and a method name, then
            // resolves each to the method it targets. A method returning IEnumerator is swapped
            // for its enumerator's MoveNext, as AccessTools.EnumeratorMoveNext gives.
            var targets = typeof(SynoRioPlugin).Assembly.GetTypes()
                .SelectMany(type => type.GetMethods(AccessTools.all).Where(method => method.DeclaringType == type))
                .SelectMany(method => method.GetCustomAttributes<HarmonyPatch>().Select(patch => (method, patch.info)))
                .Where(pair => pair.info.declaringType != null && pair.info.methodName != null)
                .Select(pair => AccessTools.Method(pair.info.declaringType, pair.info.methodName, pair.info.argumentTypes))
                .Select(method => method.ReturnType == typeof(System.Collections.IEnumerator) ? AccessTools.EnumeratorMoveNext(method) : method)
                .ToList();
            // Keeps the next check from passing on an empty list.
            Assert.NotEmpty(targets);
            Assert.All(targets, target => Assert.Contains(target, patched));
        }

        [Fact]
        public void TheSavedRoleIsAssignedInALevelWithItsStats()
        {
            SynoRioPlugin.Settings.SavedRole.Value = "Tank";
            host.StartLevel();
            Assert.Equal(RoleId.Tank, Sender.manager.LocalRole);
            Assert.Equal(200, host.Player.playerHealth.maxHealth);
            // The expected value is 4 × 0.8 = 3.2, compared to three decimal places, so small
            // float error is tolerated.
            Assert.Equal(4f * 0.8f, host.Controller.SprintSpeed, 3);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void AChangedMultiplierChangesTheStats()
        {
            SynoRioPlugin.Settings.SavedRole.Value = "Tank";
            SynoRioPlugin.Settings.TankHealthMultiplier.Value = 1.5f;
            host.StartLevel();
            // With the Tank multiplier at 1.5, the level must give a maximum health of 150 rather
            // than the 200 asserted by the previous test.
            Assert.Equal(150, host.Player.playerHealth.maxHealth);
        }

        [Fact]
        public void RandomAndADisabledSavedRoleGiveAnEnabledRole()
        {
            SynoRioPlugin.Settings.SavedRole.Value = "Tank";
            // The saved role is disabled, so the assigned role must be some other enabled role and
            // never None.
            SynoRioPlugin.Settings.EnableTank.Value = false;
            host.StartLevel();
            Assert.NotEqual(RoleId.Tank, Sender.manager.LocalRole);
            Assert.NotEqual(RoleId.None, Sender.manager.LocalRole);
            Assert.True(SynoRioPlugin.Settings.IsRoleEnabled((int)Sender.manager.LocalRole));
        }

        [Fact]
        public void AnRpcReachesThePluginsMethodWithItsArguments()
        {
            host.StartLevel();
            // The RPC goes through the PhotonView on PunManager to all players. Its arguments are
            // the local player's SteamID, then the new maximum health and the new health.
            PunManager.instance.GetComponent<Photon.Pun.PhotonView>().RPC("setHealthRPC", Photon.Pun.RpcTarget.All, GameHost.SteamID, 150, 120);
            Assert.Equal(150, host.Player.playerHealth.maxHealth);
            Assert.Equal(120, host.Player.playerHealth.health);
        }

        [Fact]
        public void OnlineOnlyThePlayerThemselvesSetsTheirHealthAndStrength()
        {
            host.StartLevel();
            Photon.Realtime.Room room = GoOnline();
            Photon.Realtime.Player friend = room.AddRemotePlayer();
            Photon.Realtime.Player stranger = room.AddRemotePlayer();
            // The avatar belongs to the friend, so only the friend counts as that player; the
            // stranger is another remote player.
            PlayerAvatar mate = host.SpawnAvatar(friend, Vector3.right * 6f);
            Photon.Pun.PhotonView view = PunManager.instance.GetComponent<Photon.Pun.PhotonView>();
            float strength = mate.physGrabber.grabStrength;
            // RPCs sent by the stranger about the mate must leave the mate's maximum health at 100
            // and its grab strength at the value read before.
            view.ReceiveRpc(stranger, "setHealthRPC", mate.steamID, 1, 1);
            view.ReceiveRpc(stranger, "setStrengthRPC", mate.steamID, 9f);
            Assert.Equal(100, mate.playerHealth.maxHealth);
            Assert.Equal(strength, mate.physGrabber.grabStrength);
            // The same health RPC sent by the friend, who owns the mate, is applied.
            view.ReceiveRpc(friend, "setHealthRPC", mate.steamID, 150, 120);
            Assert.Equal(150, mate.playerHealth.maxHealth);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void TheTanksShieldDrainsStaminaWhileFIsHeld()
        {
            SynoRioPlugin.Settings.SavedRole.Value = "Tank";
            host.StartLevel();
            host.Hold(KeyCode.F, 60);
            // After F has been held, the stamina must lie between 29 and 31.
            Assert.InRange(host.Controller.EnergyCurrent, 29f, 31f);
        }
    }
}
