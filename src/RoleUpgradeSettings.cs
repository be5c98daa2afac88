/*
 * Registers config settings for a fixed list of role upgrades and two mage staff costs, runs
 * one-time migrations of stored values, and answers per-id lookups for the rest of the mod. Each
 * upgrade gets gain, cap, base price and enabled entries, and some also get a base amount. Lookups
 * read local config when offline or when this client is master. A non-master client in a room
 * reads the host snapshot once a valid one has arrived, and config defaults until then. The
 * snapshot holds five floats per upgrade in registration order (base, gain, cap, price, enabled),
 * then the two staff costs, then the RoleTuning values. Bind must run before any lookup, and every
 * setting change, accepted snapshot or reset raises Changed.
 */
using BepInEx.Configuration;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using SynoRio.Roles.Patches;

namespace SynoRio
{
    internal static class RoleUpgradeSettings
    {
        /// <summary>
        /// Upper bound for any cap in config ranges and in snapshot validation; LevelLimit lowers
        /// it for a few ids.
        /// </summary>
        internal const int ConfiguredLevelLimit = 100;
        /// <summary>
        /// Slot count per upgrade in the snapshot, in the order base, gain, cap, price, enabled.
        /// </summary>
        const int ValuesPerUpgrade = 5;
        /// <summary>
        /// The two mage staff costs that follow the per-upgrade block in the snapshot.
        /// </summary>
        const int StandaloneValues = 2;
        const int MaxPrice = 100000;
        /// <summary>
        /// Maps an id to its position in Entries. The position also fixes the snapshot offset
        /// (position × 5), so reordering the Add calls in Bind changes the snapshot layout.
        /// </summary>
        static readonly Dictionary<string, int> Index = new Dictionary<string, int>();
        static readonly List<Tuning> Entries = new List<Tuning>();
        static ConfigEntry<int> mageStaffManaCost;
        static ConfigEntry<int> mageStaffChargeCost;
        /// <summary>
        /// Null until ReceiveSnapshot accepts a valid array; cleared again by ResetSnapshot.
        /// </summary>
        static float[] hostSnapshot;
        internal static event Action Changed;
        /// <summary>
        /// True only for a non-master client inside a room. Offline play and the master client read
        /// their own config.
        /// </summary>
        static bool UsesHost => PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient;
        /// <summary>
        /// A stored snapshot is ignored as soon as UsesHost turns false, for example after this
        /// client becomes master.
        /// </summary>
        static float[] EffectiveSnapshot => UsesHost ? hostSnapshot : null;

        /// <summary>
        /// A client waiting for the host's values uses defaults rather than its own edits, so local
        /// settings never apply in someone else's room.
        /// </summary>
        static T LocalOrDefault<T>(ConfigEntry<T> entry) => UsesHost ? (T)entry.DefaultValue : entry.Value;

        internal static int MageStaffManaCost
        {
            get
            {
                // Staff costs sit right after the per-upgrade block. With the 11 upgrades added in
                // Bind, that is index 55 for mana and 56 for charge.
                var snapshot = EffectiveSnapshot;
                return snapshot == null
                    ? LocalOrDefault(mageStaffManaCost)
                    : (int)snapshot[Entries.Count * ValuesPerUpgrade];
            }
        }

        internal static int MageStaffChargeCost
        {
            get
            {
                var snapshot = EffectiveSnapshot;
                return snapshot == null
                    ? LocalOrDefault(mageStaffChargeCost)
                    : (int)snapshot[Entries.Count * ValuesPerUpgrade + 1];
            }
        }

        internal static void Bind(ConfigFile file)
        {
            // Must be checked before the Add calls below. Once a key is bound, ContainsKey reports
            // it whether or not it came from the saved file.
            bool? hadRushGain = HasSavedEntry(file, "Athlete Upgrade", "Damage and Knockback Per Level");
            bool? hadRushKnockback = HasSavedEntry(file, "Athlete Upgrade", "Knockback Per Level");
            // The order of these Add calls sets each id's Index position and therefore its
            // snapshot offset. The optional trailing arguments are the base price (default 1250)
            // and the cap key.
            Add(file, "ManaRegeneration", "Mage Upgrade", "Улучшение мага", 10f,
                5, "Interval Reduction Percent", "Интервал регенерации, %",
                "% of the base regeneration interval removed per level.",
                "Сокращение базового интервала восстановления за уровень в %.");
            Add(file, "ScoutCooldownReduction", "Scout Upgrade", "Улучшение скаута", 5f, 5,
                "Seconds Per Level", "Секунд за уровень",
                "Seconds removed from both sense cooldowns per level.",
                "Сокращение обоих кулдаунов в секундах за уровень.");
            Add(file, "SyvoLorTankArmor", "Tank Upgrade", "Улучшение танка", 5f, 5, "Reduction Per Level Percent", "Снижение урона за уровень, %",
                "% of damage reduction per level.",
                "Снижение урона за уровень в %.", 2000);
            Add(file, "SyvoLorRunnerDodge", "Runner Upgrade", "Улучшение бегуна", 5f, 10, "Chance Percent", "Шанс уворота за уровень, %",
                "% of dodge chance added per level.",
                "Прибавка к шансу уворота за уровень в %.", 1750);
            Add(file, "SyvoLorStrongmanLoader", "Loader Upgrade", "Грузчик", 1f, 10, "Kilograms Per Level", "Килограммов за уровень",
                "Extra cargo capacity in kilograms per level.",
                "Прибавка к общему лимиту веса в килограммах за уровень.");
            Add(file, "SyvoLorAthleteRush", "Athlete Upgrade", "Улучшение атлета", 5f, 10, "Damage and Knockback Per Level", "Урон за уровень",
                "Flat damage added per level.",
                "Прибавка к урону за уровень.", 1750, "Maximum Rush Level");
            Add(file, "SyvoLorEngineerRepair", "Engineer Upgrade", "Улучшение инженера", 1f, 5, "Restore Percent Per Level", "Восстановление за уровень, %",
                "Additional % of the original value restored per use for each upgrade level.",
                "Прибавка к доле исходной стоимости, которую восстанавливает одно нажатие.", 1500);
            Add(file, "SyvoLorEngineerCharging", "Engineer Charging Upgrade", "Индукционная зарядка", 0.5f, 5, "Speed Per Level", "Скорость за уровень, %",
                "% of truck charging speed added per level.",
                "Прибавка к скорости зарядки от станции за уровень в %.", 1500);
            Add(file, "SyvoLorLoadedDice", "Gambler Upgrade", "Подкрученные кости", 2f, 5, "Chance Percent Per Level", "Изменение пассивных шансов за уровень, п. п.",
                "Moves percentage points from unfavorable to favorable passive outcomes per level. For C and F, the total chance of rolling 7–12 gains a fixed 3 percentage points per level.",
                "За уровень переносит процентные пункты от плохих пассивных исходов к хорошим. Для C и F общий шанс граней 7–12 растёт на 3 п. п. за уровень.", 1250);
            Add(file, "SyvoLorMagnetPower", "Magnet Power Upgrade", "Сила магнита", 10f, 10, "Mass Penalty Reduction Percent Per Level", "Снятие штрафа массы за уровень, %",
                "Percentage points of the mass-based pull-speed penalty removed per level.",
                "Процентные пункты штрафа скорости притяжения от массы, снимаемые за уровень.", 1500);
            Add(file, "SyvoLorMagnetEfficiency", "Magnet Efficiency Upgrade", "Эффективность магнита", 5f, 5,
                "Efficiency Percent Points Per Level", "Эффективность за уровень, п. п.",
                "Stamina cost reduction for magnetism, hoverboard riding and steel ball shots, and damping target increase. Both are in percentage points per level.",
                "Снижение расхода выносливости на магнетизм, ховерборд и выстрелы шарами. Цель демпфирования растёт на столько же процентных пунктов за уровень.", 1500);
            // AddBase looks the id up in Index, so it must follow the matching Add. Scout, Loaded
            // Dice and both Magnet upgrades get no base entry, so their base amount reads as 0.
            AddBase(file, "ManaRegeneration", "Starting Interval Reduction Percent", 0f, 100f,
                "Стартовое сокращение интервала, %", "Mana regeneration interval reduction at level zero.",
                "Сокращение интервала восстановления маны на нулевом уровне.");
            AddBase(file, "SyvoLorTankArmor", "Base Reduction Percent", 10f, 100f, "Стартовое снижение урона, %",
                "Damage reduction at level zero.", "Снижение получаемого урона на нулевом уровне.");
            AddBase(file, "SyvoLorRunnerDodge", "Starting Chance Percent", 20f, 100f, "Стартовый шанс уворота, %",
                "Dodge chance at level zero.", "Шанс увернуться от урона на нулевом уровне.");
            AddBase(file, "SyvoLorStrongmanLoader", "Starting Cargo Capacity Kg", 2f, 100f,
                "Стартовый лимит веса, кг", "Total cargo capacity at level zero.",
                "Общий лимит веса на нулевом уровне.");
            // The 300 maximum here is the widest base range, and ValidateSnapshot accepts bases up
            // to 300 for every upgrade.
            AddBase(file, "SyvoLorAthleteRush", "Starting Damage", 20f, 300f,
                "Стартовый урон набега", "Rush damage at level zero.", "Урон набега на нулевом уровне.");
            AddBase(file, "SyvoLorEngineerRepair", "Starting Restore Percent", 1f, 100f,
                "Стартовое восстановление, %", "Percentage of original value restored per use at level zero.",
                "Доля исходной стоимости, которую восстанавливает одно нажатие на нулевом уровне.");
            AddBase(file, "SyvoLorEngineerCharging", "Starting Station Speed Percent", 1f, 100f,
                "Стартовая скорость от станции, %", "Equipped items recharge at this percentage of truck station speed at level zero.",
                "Доля скорости зарядной станции для предметов в ячейках на нулевом уровне.");
            // The 1–12 range matches ValidStaffCost, so any locally valid value also passes
            // snapshot validation.
            mageStaffManaCost = file.Bind("Mage", "Shop Staff Mana Cost", 2, new ConfigDescription(
                "Mana spent per shot from a shop staff.", new AcceptableValueRange<int>(1, 12)));
            mageStaffManaCost.SettingChanged += EntryChanged;
            ModLocalization.RegisterSetting(mageStaffManaCost, "Мана за выстрел из посоха",
                "Расход маны за выстрел из магазинного посоха.", "Маг");
            mageStaffChargeCost = file.Bind("Mage", "Shop Staff Charge Cost", 1, new ConfigDescription(
                "Battery charges spent per shot when no mana is used. Applies to all shop staff users.",
                new AcceptableValueRange<int>(1, 12)));
            mageStaffChargeCost.SettingChanged += EntryChanged;
            ModLocalization.RegisterSetting(mageStaffChargeCost, "Заряды за выстрел из посоха",
                "Расход батареи у всех пользователей посоха при выстреле без маны.", "Маг");
            // Both migrations switch off auto-save and call Save themselves, so their changes are
            // written before the batched block below.
            MigrateMageDefaults(file);
            MigrateRunnerDodge(file);
            // Auto-save is paused so the binds and migrations below produce at most one write.
            bool saveOnConfigSet = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                // RoleTuning settings also report through EntryChanged. MigrateRushGain writes to
                // RoleTuning.RushKnockbackPerLevel, so this Bind must come first.
                RoleTuning.Bind(file, EntryChanged);
                MigrateRushGain(file, hadRushGain, hadRushKnockback);
                MigrateDiceGain(file);
                MigrateLoaderDefaults(file);
                MigrateMagnetPowerMaximum(file);
                // One save covers every change above, and only if the caller had auto-save on. The
                // finally block restores the flag even when a migration throws.
                if (saveOnConfigSet)
                    file.Save();
            }
            finally
            {
                file.SaveOnConfigSet = saveOnConfigSet;
            }
        }

        /// <summary>
        /// Returns true for a bound key. Otherwise it checks the ConfigFile's non-public
        /// OrphanedEntries, which hold values read from the file but not yet bound. It returns null
        /// when that dictionary can't be read, so callers can tell "unknown" from "absent".
        /// </summary>
        static bool? HasSavedEntry(ConfigFile file, string section, string key)
        {
            var definition = new ConfigDefinition(section, key);
            if (file.ContainsKey(definition))
                return true;
            var property = typeof(ConfigFile).GetProperty("OrphanedEntries",
                BindingFlags.Instance | BindingFlags.NonPublic);
            return !(property?.GetValue(file) is Dictionary<ConfigDefinition, string> orphans)
                ? null
                : orphans.ContainsKey(definition);
        }

        /// <summary>
        /// Like every migration here, it is guarded by a hidden flag in the Internal section. It
        /// only replaces values that still equal the old default, so user edits survive.
        /// </summary>
        static void MigrateLoaderDefaults(ConfigFile file)
        {
            var migrated = file.Bind("Internal", "Loader Defaults Migrated", false, new ConfigDescription(
                "One-time migration of legacy Loader defaults.",
                null, "HideFromREPOConfig"));
            if (migrated.Value)
                return;
            var loader = Entries[Index["SyvoLorStrongmanLoader"]];
            var baseAmount = (ConfigEntry<float>)loader.Base;
            // A stored base of 15 becomes 2, while a user value such as 12 stays. The flag is set
            // whether or not anything changed, so the check runs once.
            if (baseAmount.Value == 15f) baseAmount.Value = 2f;
            if (loader.Gain.Value == 5f) loader.Gain.Value = 1f;
            migrated.Value = true;
        }

        static void MigrateMagnetPowerMaximum(ConfigFile file)
        {
            var migrated = file.Bind("Internal", "Magnet Power Maximum Migrated", false, new ConfigDescription(
                "One-time update of the old Magnet Power level cap.",
                null, "HideFromREPOConfig"));
            if (migrated.Value)
                return;
            var cap = Entries[Index["SyvoLorMagnetPower"]].Cap;
            // Only an untouched old cap of 5 is raised to 10; any other cap is kept.
            if (cap.Value == 5)
                cap.Value = 10;
            migrated.Value = true;
        }

        static void MigrateRushGain(ConfigFile file, bool? hadGain, bool? hadKnockback)
        {
            var migrated = file.Bind("Internal", "Rush Gain Default Migrated", false, new ConfigDescription(
                "One-time migration of the legacy Rush gain default.",
                null, "HideFromREPOConfig"));
            if (migrated.Value)
                return;
            var entry = Entries[Index["SyvoLorAthleteRush"]];
            // Bind already calls this with auto-save off. The flag is still saved and restored so
            // the method holds no writes of its own.
            var loadedModernSections = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                // When the file had the shared gain key but no separate knockback key, the old
                // gain value is copied to knockback, so knockback keeps what the shared setting
                // gave. A null from HasSavedEntry skips this step.
                if (hadGain == true && hadKnockback == false)
                    RoleTuning.RushKnockbackPerLevel.SetLocalValue(entry.Gain.Value);
                // The copy runs first, so knockback receives the user's value before the gain
                // default changes from 10 to 5.
                if (entry.Gain.Value == 10f)
                    entry.Gain.Value = 5f;
                migrated.Value = true;
            }
            finally
            {
                file.SaveOnConfigSet = loadedModernSections;
            }
        }

        static void MigrateDiceGain(ConfigFile file)
        {
            var migrated = file.Bind("Internal", "Loaded Dice Gain Default Migrated", false, new ConfigDescription(
                "One-time migration of the legacy Loaded Dice gain default.",
                null, "HideFromREPOConfig"));
            if (migrated.Value)
                return;
            var gain = Entries[Index["SyvoLorLoadedDice"]].Gain;
            // An untouched old gain of 1 becomes 2.
            if (gain.Value == 1f)
                gain.Value = 2f;
            migrated.Value = true;
        }

        static void MigrateRunnerDodge(ConfigFile file)
        {
            var migrated = file.Bind("Internal", "Runner Dodge Defaults Migrated", false, new ConfigDescription(
                "One-time migration of legacy Runner dodge defaults.",
                null, "HideFromREPOConfig"));
            if (migrated.Value)
                return;
            // The Runner base was bound by AddBase, so the untyped Base entry can be cast to float
            // here.
            var baseChance = (ConfigEntry<float>)Entries[Index["SyvoLorRunnerDodge"]].Base;
            var loadedModernSections = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                // Both older defaults, 0 and 10, move to 20. Any other stored chance is kept.
                if (baseChance.Value == 0f || baseChance.Value == 10f)
                    baseChance.Value = 20f;
                migrated.Value = true;
                // Called before Bind's batched block, so it writes its own changes right away.
                file.Save();
            }
            finally
            {
                file.SaveOnConfigSet = loadedModernSections;
            }
        }

        static void MigrateMageDefaults(ConfigFile file)
        {
            var migrated = file.Bind("Internal", "Mage Defaults Migrated", false, new ConfigDescription(
                "One-time migration of legacy Mage defaults.", null,
                "HideFromREPOConfig"));
            if (migrated.Value)
                return;
            var loadedSaveOnConfigSet = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                // The pair is swapped only if both costs still hold the old pair (1, 2), so a
                // partly edited pair stays as it is.
                if (mageStaffManaCost.Value == 1 && mageStaffChargeCost.Value == 2)
                {
                    mageStaffManaCost.Value = 2;
                    mageStaffChargeCost.Value = 1;
                }
                var gain = Entries[Index["ManaRegeneration"]].Gain;
                // The stored gain is compared within a tolerance because it is a float read back
                // from text.
                if (Math.Abs(gain.Value - 9.230769f) < .00001f)
                    gain.Value = 10f;
                migrated.Value = true;
                file.Save();
            }
            finally
            {
                file.SaveOnConfigSet = loadedSaveOnConfigSet;
            }
        }

        static void AddBase(ConfigFile file, string id, string key, float defaultValue, float maximum,
            string russianLabel, string description, string russianDescription)
        {
            // Throws KeyNotFoundException if Add has not yet run for this id. The base is bound in
            // the gain's section, so it is grouped with that upgrade.
            var entry = Entries[Index[id]];
            var config = file.Bind(entry.Gain.Definition.Section, key, defaultValue, new ConfigDescription(
                description, new AcceptableValueRange<float>(0, maximum)));
            entry.Base = config;
            config.SettingChanged += EntryChanged;
            ModLocalization.RegisterSetting(config, russianLabel, russianDescription, ModLocalization.RussianSection(entry.Gain));
        }

        static void Add(ConfigFile file, string id, string section, string russianSection, float defaultGain, int defaultCap,
            string gainKey, string russianGain,
            string description, string russianDescription, int basePrice = 1250, string capKey = "Maximum Level")
        {
            // The cap range comes from LevelLimit, so Loaded Dice and Magnet Efficiency caps can't
            // exceed 5 in local config.
            var entry = new Tuning
            {
                Gain = file.Bind(section, gainKey, defaultGain, new ConfigDescription(description, new AcceptableValueRange<float>(0, 100f))),
                Cap = file.Bind(section, capKey, defaultCap, new ConfigDescription(
                    "Maximum effective level and shop purchase limit. Purchased levels are retained.",
                    new AcceptableValueRange<int>(1, LevelLimit(id)))),
                Price = file.Bind(section, "Base Price", basePrice, new ConfigDescription(
                    "Price before shop modifiers.", new AcceptableValueRange<int>(1, MaxPrice))),
                Enabled = file.Bind(section, "Enabled", true, new ConfigDescription(
                    "Enables shop stock and the effect of purchased levels. The base ability and saved levels are retained.")),
            };
            // Dictionary.Add throws on a duplicate id. The index is recorded before Entries.Add,
            // so it equals the new entry's position.
            Index.Add(id, Entries.Count);
            Entries.Add(entry);
            entry.Gain.SettingChanged += EntryChanged;
            entry.Cap.SettingChanged += EntryChanged;
            entry.Price.SettingChanged += EntryChanged;
            entry.Enabled.SettingChanged += EntryChanged;
            ModLocalization.RegisterSetting(entry.Gain, russianGain, russianDescription, russianSection);
            ModLocalization.RegisterSetting(entry.Cap, "Максимальный уровень", "Предел действующего уровня и покупок в магазине. Купленные уровни сохраняются.", russianSection);
            ModLocalization.RegisterSetting(entry.Price, "Базовая цена", "Цена до множителей магазина.", russianSection);
            ModLocalization.RegisterSetting(entry.Enabled, "Включить апгрейд", "Включает продажу предмета и эффект купленных уровней. Базовая способность и уровни в сохранении сохраняются.", russianSection);
        }

        /// <summary>
        /// Every setting funnels into one argument-less event, so listeners must re-read whatever
        /// values they need.
        /// </summary>
        static void EntryChanged(object sender, EventArgs args) => Changed?.Invoke();

        /// <summary>
        /// The effective level cap. SyvoLorVampirismAura is not registered here and is answered
        /// separately. Any other unknown id throws on the Index lookup.
        /// </summary>
        internal static int Maximum(string id)
        {
            if (id == "SyvoLorVampirismAura")
                return VampirismAuraUpgradeSettings.EffectiveMaximumLevel;
            int index = Index[id];
            int configured;
            var snapshot = EffectiveSnapshot;
            // The cap is slot 2 of the entry's five. With a snapshot, the value arrived as a float
            // that validation proved integral.
            if (snapshot != null)
                configured = (int)snapshot[index * ValuesPerUpgrade + 2];
            else if (UsesHost)
                configured = (int)Entries[index].Cap.DefaultValue;
            else
                configured = Entries[index].Cap.Value;
            // A host cap is only checked against 100, so it is clamped again here. For example, a
            // cap of 8 for SyvoLorLoadedDice becomes 5.
            return Math.Min(configured, LevelLimit(id));
        }

        /// <summary>
        /// Ids not listed here are limited only by ConfiguredLevelLimit.
        /// </summary>
        static int LevelLimit(string id)
        {
            switch (id)
            {
                case "SyvoLorLoadedDice":
                    return 5;
                case "SyvoLorMagnetPower":
                    return 10;
                case "SyvoLorMagnetEfficiency":
                    return 5;
                default:
                    return ConfiguredLevelLimit;
            }
        }
        internal static float Gain(string id)
        {
            // Unlike Maximum, BasePrice and Enabled, there is no SyvoLorVampirismAura case, so the
            // id must be one registered by Add.
            int index = Index[id];
            var effective = EffectiveSnapshot;
            return effective == null ? LocalOrDefault(Entries[index].Gain)
                : effective[index * ValuesPerUpgrade + 1];
        }
        internal static float BaseAmount(string id)
        {
            int index = Index[id];
            var effective = EffectiveSnapshot;
            // Upgrades without an AddBase entry give 0 on all three paths, since Snapshot also
            // writes 0 for them.
            return effective == null ? UsesHost ? Entries[index].DefaultBaseValue : Entries[index].BaseValue
                : effective[index * ValuesPerUpgrade];
        }
        internal static int BasePrice(string id)
        {
            if (id == "SyvoLorVampirismAura")
                return VampirismAuraUpgradeSettings.EffectiveBasePrice;
            int index = Index[id];
            var effective = EffectiveSnapshot;
            // The price is slot 3, stored as a float and cast back to int.
            return effective == null ? LocalOrDefault(Entries[index].Price)
                : (int)effective[index * ValuesPerUpgrade + 3];
        }
        internal static bool Enabled(string id)
        {
            if (id == "SyvoLorVampirismAura")
                return VampirismAuraUpgradeSettings.EffectiveEnabled;
            int index = Index[id];
            var effective = EffectiveSnapshot;
            // Enabled is slot 4, where Snapshot writes 1 or 0.
            return effective == null ? LocalOrDefault(Entries[index].Enabled) : effective[index * ValuesPerUpgrade + 4] == 1f;
        }
        internal static string UpgradeIdForSection(string section)
        {
            if (section == "Reaper Upgrade")
                return "SyvoLorVampirismAura";
            // A linear search that matches on the gain entry's section and returns null for an
            // unknown section.
            foreach (var pair in Index)
                if (Entries[pair.Value].Gain.Definition.Section == section) return pair.Key;
            return null;
        }
        internal static int Level(PlayerAvatar player, string id)
        {
            // A disabled upgrade gives level 0 whatever was bought. Otherwise the stored stat for
            // this Steam id is combined with the effective cap by
            // RoleUpgradeProgression.EffectiveLevel.
            return Enabled(id) ? RoleUpgradeProgression.EffectiveLevel(Upgrader.GetStat(player.steamID, RoleUpgradeProgression.StatKey(id)), Maximum(id)) : 0;
        }
        internal static float Bonus(PlayerAvatar player, string id) => Level(player, id) * Gain(id);
        /// <summary>
        /// Example: Tank with base 10, gain 5 and level 3 gives 10 + 3 × 5 = 25.
        /// </summary>
        internal static float Total(PlayerAvatar player, string id) => BaseAmount(id) + Bonus(player, id);

        /// <summary>
        /// Always built from this client's own config values, not from defaults or a received
        /// snapshot. The array length is 11 × 5 + 2 + RoleTuning.Count.
        /// </summary>
        internal static float[] Snapshot()
        {
            int vampirismAuraIndex = Entries.Count * ValuesPerUpgrade;
            var snapshot = new float[vampirismAuraIndex + StandaloneValues + RoleTuning.Count];
            for (int i = 0; i < Entries.Count; i++)
            {
                int o = i * ValuesPerUpgrade;
                snapshot[o] = Entries[i].BaseValue;
                snapshot[o + 1] = Entries[i].Gain.Value;
                snapshot[o + 2] = Entries[i].Cap.Value;
                snapshot[o + 3] = Entries[i].Price.Value;
                snapshot[o + 4] = Entries[i].Enabled.Value ? 1 : 0;
            }
            snapshot[vampirismAuraIndex] = mageStaffManaCost.Value;
            snapshot[vampirismAuraIndex + 1] = mageStaffChargeCost.Value;
            RoleTuning.WriteSnapshot(snapshot, vampirismAuraIndex + StandaloneValues);
            return snapshot;
        }

        internal static bool ValidateSnapshot(float[] values)
        {
            int vampirismAuraIndex = Entries.Count * ValuesPerUpgrade;
            // A wrong length rejects the whole array, so a sender that registered a different
            // number of upgrades or tuning values is never partly applied.
            if (values == null || values.Length != vampirismAuraIndex + StandaloneValues + RoleTuning.Count) return false;
            for (int i = 0; i < Entries.Count; i++)
            {
                float baseAmount = values[i * ValuesPerUpgrade];
                float gain = values[i * ValuesPerUpgrade + 1];
                float cap = values[i * ValuesPerUpgrade + 2];
                float price = values[i * ValuesPerUpgrade + 3];
                float enabled = values[i * ValuesPerUpgrade + 4];
                // Checks each upgrade against the widest ranges: base 0–300, gain 0–100, an
                // integral cap of 1–100 (Maximum reapplies per-id limits), an integral price, and
                // enabled of exactly 0 or 1. NaN fails every comparison and is rejected.
                if (!(baseAmount >= 0 && baseAmount <= 300 && gain >= 0 && gain <= 100 &&
                    cap >= 1 && cap <= ConfiguredLevelLimit &&
                    cap == (int)cap && price >= 1 && price <= MaxPrice && price == (int)price &&
                    (enabled == 0 || enabled == 1)))
                    return false;
            }
            return ValidStaffCost(values[vampirismAuraIndex]) && ValidStaffCost(values[vampirismAuraIndex + 1]) &&
                   RoleTuning.ValidateSnapshot(values, vampirismAuraIndex + StandaloneValues);
        }
        internal static void ReceiveSnapshot(float[] values)
        {
            // An invalid array is dropped silently and any previous snapshot stays in use.
            if (!ValidateSnapshot(values))
                return;
            hostSnapshot = values;
            // RoleTuning reads the same array starting just past the two staff costs.
            RoleTuning.SetSnapshot(values, Entries.Count * ValuesPerUpgrade + StandaloneValues);
            Changed?.Invoke();
        }

        static bool ValidStaffCost(float cost) => cost >= 1 && cost <= 12 && cost == (int)cost;

        internal static void ResetSnapshot()
        {
            // Returns early when there is no snapshot, so Changed is not raised for nothing.
            if (hostSnapshot == null)
                return;
            hostSnapshot = null;
            RoleTuning.SetSnapshot(null, 0);
            Changed?.Invoke();
        }

        /// <summary>
        /// Holds one upgrade's bound entries. Base is untyped and stays null for upgrades that had
        /// no AddBase call, and the two properties then read as 0.
        /// </summary>
        sealed class Tuning
        {
            internal ConfigEntry<float> Gain;
            internal ConfigEntry<int> Cap;
            internal ConfigEntry<int> Price;
            internal ConfigEntry<bool> Enabled;
            internal ConfigEntryBase Base;
            internal float BaseValue => Base == null ? 0 : Convert.ToSingle(Base.BoxedValue);
            internal float DefaultBaseValue => Base == null ? 0 : Convert.ToSingle(Base.DefaultValue);
        }
    }
}
