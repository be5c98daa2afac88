/*
 * Declares the host-side configuration for the Reaper's Vampirism Aura upgrade, all in one config
 * section: an on/off switch, metres of radius per level, a level cap and a base shop price. Bind
 * creates the four entries and registers Russian labels for each of them. The Effective properties
 * read these entries through LobbySettings.Read, so Bind has to run before any of them is used.
 */
using BepInEx.Configuration;
namespace SynoRio
{
    public static class VampirismAuraUpgradeSettings
    {
        /// <summary>
        /// Setters are private, so only Bind assigns these entries.
        /// </summary>
        public static ConfigEntry<bool> Enabled { get; private set; }
        public static ConfigEntry<float> RadiusPerLevel { get; private set; }
        public static ConfigEntry<int> MaximumLevel { get; private set; }
        public static ConfigEntry<int> BasePrice { get; private set; }
        /// <summary>
        /// Effective values go through LobbySettings.Read instead of each entry's own Value.
        /// UpgradePresentation uses EffectiveRadiusPerLevel for the shop description.
        /// </summary>
        public static bool EffectiveEnabled => LobbySettings.Read(Enabled);
        public static float EffectiveRadiusPerLevel => LobbySettings.Read(RadiusPerLevel);
        public static int EffectiveMaximumLevel => LobbySettings.Read(MaximumLevel);
        public static int EffectiveBasePrice => LobbySettings.Read(BasePrice);
        public static void Bind(ConfigFile file)
        {
            Enabled = file.Bind("Reaper Upgrade", "Enabled", true, new ConfigDescription("Host setting: enables Vampirism Aura shop items and their radius bonus. Disabling preserves saved upgrade levels."));
            // The range keeps the radius gain between 0 and 100 metres, with a default of 5 metres
            // per level.
            RadiusPerLevel = file.Bind("Reaper Upgrade", "Radius Per Level", 5f, new ConfigDescription("Host setting: extra vampirism radius in metres per upgrade level.", new AcceptableValueRange<float>(0, 100)));
            // The lower bound is 1, so the cap cannot be set to zero.
            MaximumLevel = file.Bind("Reaper Upgrade", "Maximum Level", 5, new ConfigDescription("Maximum effective Vampirism Aura level and shop purchase allowance. Saved levels are retained when lowering this limit.", new AcceptableValueRange<int>(1, 100)));
            BasePrice = file.Bind("Reaper Upgrade", "Base Price", 1250, new ConfigDescription("Host setting: base item value before the game's shop price scaling. Default matches the existing role upgrades.", new AcceptableValueRange<int>(1, 100000)));
            // Each RegisterSetting call pairs an entry with its Russian name, description and
            // section label. All four share one section label, matching the single English
            // section.
            ModLocalization.RegisterSetting(Enabled, "Включить ауру вампиризма", "Настройка хоста: включает апгрейд в магазине и его бонус к радиусу. Купленные уровни сохраняются при отключении.", "Улучшение Жнеца");
            ModLocalization.RegisterSetting(RadiusPerLevel, "Радиус за уровень", "Настройка хоста: прибавка к радиусу вампиризма в метрах за каждый уровень.", "Улучшение Жнеца");
            ModLocalization.RegisterSetting(MaximumLevel, "Максимальный уровень", "Предел действующего уровня и покупок в магазине. Купленные уровни сохраняются.", "Улучшение Жнеца");
            ModLocalization.RegisterSetting(BasePrice, "Базовая цена", "Настройка хоста: стоимость до применения игрового множителя цен. По умолчанию совпадает с существующими улучшениями ролей.", "Улучшение Жнеца");
        }
    }
}
