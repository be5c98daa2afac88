/*
 * Runs a one-time migration of a role's heal config value, recorded by a hidden bool in the
 * "Internal" section. A value still equal to the old default is moved to the entry's current
 * default, so 10 becomes 15 if the default changed from 10 to 15, while a user's 12 stays.
 */
using BepInEx.Configuration;

namespace SynoRio
{
    internal static class RoleConfigMigrations
    {
        internal static void MigrateHealDefault(ConfigFile file, ConfigEntry<int> healAmount, string role, int previousDefault)
        {
            ConfigEntry<bool> migrated = file.Bind("Internal", role + " Heal Default Migrated", false,
                new ConfigDescription("One-time migration of the legacy " + role + " heal default.", null, "HideFromREPOConfig"));
            if (migrated.Value)
            {
                return;
            }
            // Auto-save is switched off so that setting the two values causes at most one explicit
            // save, and the finally block restores the setting even if a set throws.
            bool save = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                if (healAmount.Value == previousDefault)
                {
                    healAmount.Value = (int)healAmount.DefaultValue;
                }
                migrated.Value = true;
                if (save)
                {
                    file.Save();
                }
            }
            finally
            {
                file.SaveOnConfigSet = save;
            }
        }
    }
}
