/*
 * Checks the static rule helpers without a running game. It covers the role text catalog against
 * the lobby role names, the parser's handling of a malformed section, how the gambler's die turns
 * a random sample and a level into a face, and the mage health scaling. Each test calls static
 * members directly and compares exact values.
 */
using System;
using SynoRio;
using SynoRio.Roles;
using Xunit;

namespace SyvoLor.Tests
{
    public class RulesTests
    {
        [Fact]
        public void BothRoleCatalogsHoldASectionForEveryRole()
        {
            for (int role = 0; role < LobbyRoleChoice.Names.Length; role++)
            {
                // An empty name marks an unused role index, which must have no section in either
                // language.
                bool named = LobbyRoleChoice.Names[role].Length > 0;
                Assert.Equal(named, RoleTextCatalog.TryGet(role, out var russian, true));
                Assert.Equal(named, RoleTextCatalog.TryGet(role, out var english, false));
                if (!named) continue;
                Assert.False(string.IsNullOrWhiteSpace(english.Description));
                // The two languages must differ, so a section copied into the wrong catalog fails
                // here.
                Assert.NotEqual(english.Description, russian.Description);
            }
        }

        [Fact]
        public void CatalogRejectsASectionWithoutABody()
        {
            // The Tank section ends at its title line before the blank line, so it has no
            // description body and parsing must throw.
            var text = "=== [Tank] ===\nTank\n\n=== [Runner] ===\nRunner\nFast.\n";
            Assert.Throws<FormatException>(() => RoleTextCatalog.Parse(new System.IO.StringReader(text)));
        }

        [Fact]
        public void LoadedDiceMoveSamplesFromTheBadFacesToTheGoodOnes()
        {
            // At level 0 half the samples are bad faces; each level moves three points over.
            Assert.Equal(6, GamblerDice.Roll(0.49, 0));
            // A sample of 0.49 gives face 6 at level 0, and one level pushes the same sample over
            // to face 7.
            Assert.Equal(7, GamblerDice.Roll(0.49, 1));
            Assert.False(GamblerDice.IsPositive(GamblerDice.Roll(0.46, 1)));
            // Double stats move five points a level, half stats one and a half.
            Assert.True(GamblerDice.IsPositive(GamblerDice.Roll(0.46, 1, true)));
            Assert.True(GamblerDice.IsPositive(GamblerDice.Roll(0.485, 1, 0.5f)));
            // The highest sample below 1 gives the top face, 12.
            Assert.Equal(12, GamblerDice.Roll(0.999999, 0));
            // A sample of zero stays on face 1 even at level 5.
            Assert.Equal(1, GamblerDice.Roll(0.0, 5));
        }

        [Fact]
        public void EachDieFaceGivesItsOutcome()
        {
            for (int face = 1; face <= GamblerDice.FaceCount; face++)
            {
                Assert.Equal(face, (int)GamblerDice.RoleOutcome(face));
                // A face counts as positive exactly when its value multiplier is above 1.
                Assert.Equal(GamblerDice.IsPositive(face), GamblerDice.ValueMultiplier(face) > 1f);
            }
            // 13 is past the faces and gives None, while ValueMultiplier throws on 0.
            Assert.Equal(GamblerRoll.None, GamblerDice.RoleOutcome(13));
            Assert.Throws<ArgumentOutOfRangeException>(() => GamblerDice.ValueMultiplier(0));
        }

        [Fact]
        public void MageHealthScalesAndNeverDropsALivingPlayerToZero()
        {
            Assert.Equal(75, RoleHealthMath.MageMaximum(100, 75f));
            Assert.Equal(1, RoleHealthMath.MageMaximum(3, 10f));
            Assert.Equal(0, RoleHealthMath.MageCurrent(0, 50));
            Assert.Equal(50, RoleHealthMath.MageCurrent(100, 50, 100f));
            // 30 of 60 is half, and half of the new maximum of 80 is 40.
            Assert.Equal(40, RoleHealthMath.RescaleCurrentHealth(30, 60, 80));
            // Rescaling keeps a living player above zero: 1 of 1000 scaled to a maximum of 10
            // still gives 1.
            Assert.Equal(1, RoleHealthMath.RescaleCurrentHealth(1, 1000, 10));
        }
    }
}
