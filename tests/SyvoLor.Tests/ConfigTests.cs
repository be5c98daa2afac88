/*
 * Checks RoleConfigMigrations.MigrateHealDefault on a real BepInEx config file in the temp folder.
 * The first migration turns a Heal value of 30 into the default 20. When 30 is set again and the
 * file is read afresh, a second migration keeps 30.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using SynoRio;
using Xunit;

namespace SyvoLor.Tests
{
    public class ConfigTests : IDisposable
    {
        private readonly string path = Path.Combine(Path.GetTempPath(), "syvolor-" + Guid.NewGuid().ToString("N") + ".cfg");

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void HealMigrationReplacesTheOldDefaultOnceAndKeepsAUsersValue()
        {
            var file = new ConfigFile(path, true);
            var heal = file.Bind("Reaper", "Heal", 20, new ConfigDescription("heal"));
            heal.Value = 30;
            RoleConfigMigrations.MigrateHealDefault(file, heal, "Reaper", 30);
            Assert.Equal(20, heal.Value);

            heal.Value = 30;
            // BepInEx saves the file on each set by default, so this second reader loads the 30
            // written just above.
            var reread = new ConfigFile(path, false);
            var again = reread.Bind("Reaper", "Heal", 20, new ConfigDescription("heal"));
            RoleConfigMigrations.MigrateHealDefault(reread, again, "Reaper", 30);
            Assert.Equal(30, again.Value);
        }
    }
}
