/*
 * Supplies Russian text for the plugin's BepInEx settings and role labels. RoleName translates a
 * role id by finding its position in the shared id array and reading the same position in
 * RussianRoles. RoleDescription and Section translate description keys and section headers, and
 * both fall back to the input when nothing matches. RegisterAll walks every config entry, builds
 * labels for role name, description and enable entries from their key patterns, and looks up the
 * rest in a fixed table. Each label goes to ModLocalization.RegisterSetting, and an entry with no
 * text only logs a warning.
 */
namespace SynoRio;

using System;
using System.Collections.Generic;
using BepInEx.Configuration;

internal static class ConfigTranslations
{
    /// <summary>
    /// RoleName maps this label back to "Magnet" and EnglishRoleName maps "Magnet" to it, so both
    /// spellings reach the same role slot.
    /// </summary>
    internal const string MagnetDisplayName = "Magnet (WIP)";

    /// <summary>
    /// Assigns the same array instance as LobbyRoleChoice.Names, so role ids and their positions
    /// are defined in one place and RussianRoles depends on that order.
    /// </summary>
    internal static readonly string[] RoleIds = LobbyRoleChoice.Names;
    /// <summary>
    /// Parallel to RoleIds by index, with 13 entries each. An added or reordered id needs a
    /// matching entry at the same position, or RoleName returns the wrong text or indexes past the
    /// end.
    /// </summary>
    private static readonly string[] RussianRoles =
    {
        "Случайная", "Бегун", "Танк", "Лудоман", "Силач", "", "Атлет",
        "Маг", "Жнец", "Скаут", "Обычный", "Инженер", "Магнит (WIP)"
    };

    /// <summary>
    /// Keyed by the bare English role id, without any " Description" suffix. Placeholders such as
    /// [RADIUS] and [BONUS] stay literal here and are filled in elsewhere. Role ids with no entry,
    /// such as Random, fall back to the key in RoleDescription.
    /// </summary>
    private static readonly Dictionary<string, string> descriptions = new()
    {
        ["Runner"] = "У вас больше выносливости, и вы бегаете намного быстрее остальных!",
        ["Tank"] = "Вы медленнее, но у вас вдвое больше здоровья!",
        ["Gambler"] = "Любитель риска и случайных исходов.",
        ["Strongman"] = "Вы невероятно сильны!",
        ["Athletic"] = "У вас больше выносливости и силы, и вы прыгаете выше!",
        ["Mage"] = "Используйте ману для лечения, восстановления выносливости и атаки!",
        ["Reaper"] = "Смерть врага в радиусе [RADIUS] м восстанавливает здоровье и даёт одну душу независимо от запаса здоровья.",
        ["Scout"] = "Ваша выносливость эффективнее. [C] Сенсор открывает ближайшие ценности для команды. [F] Чутье хищника на 60 секунд подсвечивает вам всех активных врагов через стены; остальные игроки видят их красными точками на карте во время действия. Затем начинается перезарядка. Улучшение перезарядки сокращает оба независимых таймера.",
        ["Regular"] = "Бонусы от улучшений характеристик усилены на [BONUS]%.",
        ["Engineer"] = "Вы заряжаете снаряжение в инвентаре и чините ценности.",
        ["Magnet"] = "Вы управляете движением и инерцией предметов."
    };

    /// <summary>
    /// Maps an exact English setting key to a pair of Russian display name and description.
    /// RegisterAll reads index 0 and index 1, so every array needs both. The default string
    /// comparer is ordinal and case-sensitive, so keys must match the config keys character for
    /// character.
    /// </summary>
    private static readonly Dictionary<string, string[]> entries = new()
    {
        ["Your selected role"] = new[] { "Выбранная роль", "Предпочтительная роль игрока. Если она отключена, временно выбирается случайная доступная роль." },
        ["Reaasign roles after being revived"] = new[] { "Менять роль после воскрешения", "После смерти и воскрешения игрок получает новую роль согласно выбранным настройкам." },
        ["Place where mana is shown"] = new[] { "Показывать ману сверху", "Включено: мана сверху экрана. Выключено: рядом с индикатором выносливости." },
        ["Show GUI when being assigned a role"] = new[] { "Показывать описание при выдаче роли", "Открывает окно с названием и описанием выданной роли." },
        ["Ability HUD Font Size Percent"] = new[] { "Размер текста подсказок способностей, %", "Локальный размер подсказок способностей под полосой выносливости. 100% — стандартный размер." },
        ["Enable Role Upgrades in Shop"] = new[] { "Улучшения ролей в магазине", "Разрешает продажу улучшений SyvoLor." },
        ["Only Team Role Upgrades in Shop"] = new[] { "В магазине появляются только апгрейды из пула ролей", "Настройка хоста. Ролевые апгрейды учитывают выбор команды перед входом в магазин. Для Random берётся последняя назначенная роль. Обычные апгрейды остаются." },
        ["Only Own Role Upgrades"] = new[] { "Только апгрейды своей роли", "Настройка хоста. Ролевые апгрейды можно использовать только на уровне и только для своей роли." },
        ["GUI Toggle Key"] = new[] { "Клавиша окна роли", "Показать или скрыть окно с описанием текущей роли." },
        ["Activate Scout Ability"] = new[] { "Клавиша сенсора", "Активирует сенсор скаута. По умолчанию C." },
        ["Scout Predator Sense"] = new[] { "Клавиша чутья хищника", "Активирует чутье хищника скаута. По умолчанию F." },
        ["Show Spells"] = new[] { "Клавиша списка заклинаний", "Показать или скрыть список заклинаний мага." },
        ["Healing Spell"] = new[] { "Клавиша лечения", "Удерживайте для облака лечения вокруг мага." },
        ["Godzilla Beam"] = new[] { "Клавиша «Годзиллы»", "Удерживайте, чтобы выпустить луч мага." },
        ["Jump Boost Spell"] = new[] { "Клавиша невесомости", "Применить к себе эффект невесомости посоха." },
        ["You Shall Not Pass Spell"] = new[] { "Клавиша «Ты не пройдешь!»", "Оттолкнуть монстров; Маг получает 10 урона за каждого задетого монстра без собственного отбрасывания." },
        ["Stamina Refill Spell"] = new[] { "Клавиша восстановления выносливости", "Полностью восстановить выносливость заклинанием мага." },
        ["Charge Held Item"] = new[] { "Клавиша ремонта", "Инженер чинит ценность в хвате." },
        ["Magnetic Pull Key"] = new[] { "Клавиша магнитного притяжения", "Нажмите, чтобы притянуть выбранный предмет. Повторное нажатие не отменяет активное притяжение. Притяжение без перезарядки. По умолчанию C." },
        ["Magnetic Launch Key"] = new[] { "Клавиша выдачи с верхнего слота", "Нажмите, чтобы выдать вперёд самый ранний предмет с верхнего слота. Нужны свободное место спереди и свободный луч. По умолчанию F." },
        ["Magnet Compress Key"] = new[] { "Клавиша сжатия в стальной шар", "Нажмите, чтобы собрать ховерборд из крупного предмета в полёте или перед Магнитом. Иначе клавиша сжимает первую подходящую ценность с верхнего слота в стальной шар за 10 выносливости. По умолчанию X." },
        ["Magnet Shot Key"] = new[] { "Клавиша выстрела стальным шаром", "Нажмите, чтобы зарядиться 0,5 с и выпустить самый ранний стальной шар. Нужен пустой луч. Базовый расход выносливости 10 за малый шар и 20 за большой. «Эффективность магнита» снижает расход. Удержание клавиши не стреляет. По умолчанию E." },
        ["Speed Multiplier"] = new[] { "Множитель скорости", "Множитель скорости передвижения выбранной роли или её заклинания." },
        ["Stamina Multiplier"] = new[] { "Множитель выносливости", "Множитель максимальной и текущей выносливости роли." },
        ["Health Multiplier"] = new[] { "Множитель здоровья", "Множитель максимального и текущего здоровья при выдаче роли." },
        ["Passive Regen Amount"] = new[] { "Количество пассивного лечения", "Здоровье, восстанавливаемое танком за один такт пассивного лечения." },
        ["Passive Regen Interval Seconds"] = new[] { "Интервал пассивного лечения, с", "Время между тактами пассивного лечения танка в секундах." },
        ["Strength Multiplier"] = new[] { "Множитель силы", "Множитель силы захвата роли." },
        ["Strength Bonus"] = new[] { "Прибавка силы", "Дополнительная сила захвата после применения множителя силача." },
        ["Grab Range Multiplier"] = new[] { "Множитель дальности захвата", "Множитель расстояния, с которого можно захватывать предметы." },
        ["Stamina Bonus"] = new[] { "Прибавка выносливости", "Добавка к максимальной и текущей выносливости." },
        ["Jump Force Bonus"] = new[] { "Прибавка силы прыжка", "Добавка к силе прыжка роли." },
        ["Extra Jumps"] = new[] { "Дополнительные прыжки", "Дополнительные прыжки Атлета в воздухе. Один даёт двойной прыжок; складывается с купленными улучшениями прыжков." },
        ["Heal Amount Per Enemy"] = new[] { "Лечение за врага", "Здоровье, восстанавливаемое живому Жнецу при смерти врага в радиусе вампиризма." },
        ["Vampirism Radius"] = new[] { "Радиус вампиризма, м", "Максимальная дистанция до умирающего врага для лечения и сбора душ." },
        ["Buff Cooldown Frames"] = new[] { "Перезарядка лечения, кадров", "Количество кадров обновления между срабатываниями лечения за смерть врага." },
        ["Sprint Recharge Multiplier"] = new[] { "Множитель восстановления выносливости", "Множитель скорости восстановления выносливости скаута." },
        ["Ability Cooldown Seconds"] = new[] { "Перезарядка чутья хищника, с", "Базовый кулдаун чутья хищника после 60 секунд действия. Улучшение сокращает оба независимых таймера." },
        ["Sensor Cooldown Seconds"] = new[] { "Перезарядка сенсора, с", "Базовый кулдаун сенсора. Улучшение сокращает оба независимых таймера." },
        ["Treasure Sense Radius"] = new[] { "Радиус сенсора, м", "Настройка хоста: радиус обнаружения ценностей и скинов в метрах." },
        ["Max Mana"] = new[] { "Максимум маны", "Максимальный запас маны мага." },
        ["Heal Amount"] = new[] { "Сила лечения", "Количество здоровья каждому игроку за тик облака лечения." },
        ["Charge Stamina Cost"] = new[] { "Цена ремонта в выносливости", "Временная потеря максимума выносливости при ремонте ценности." },
        ["Stamina Restore Amount"] = new[] { "Восстановление максимума выносливости", "Количество потраченного максимума выносливости, возвращаемое инженеру за один такт." },
        ["Stamina Restore Interval Seconds"] = new[] { "Интервал возврата выносливости, с", "Время между тактами восстановления потраченного максимума выносливости инженера." }
    };

    /// <summary>
    /// Returns the Russian name, or the input unchanged when it is not a known id.
    /// </summary>
    public static string RoleName(string id)
    {
        // Example: "Tank" is found at index 2 and gives RussianRoles[2]. "Magnet (WIP)" is first
        // swapped to "Magnet" so it finds the last slot. A null id matches nothing and is returned
        // as null.
        int index = Array.IndexOf(RoleIds, id == MagnetDisplayName ? "Magnet" : id);
        return index < 0 ? id : RussianRoles[index];
    }
    /// <summary>
    /// Only "Magnet" changes; every other id, known or not, passes through as it is.
    /// </summary>
    internal static string EnglishRoleName(string id)
    {
        return id == "Magnet" ? MagnetDisplayName : id;
    }
    /// <summary>
    /// Accepts either a bare role id or a "&lt;Role&gt; Description" config key and returns the
    /// Russian description text.
    /// </summary>
    public static string RoleDescription(string key)
    {
        // The suffix check is ordinal: "Scout Description" becomes "Scout", and a key without the
        // suffix is used whole. A null key throws here.
        string role = key.EndsWith(" Description", StringComparison.Ordinal)
            ? key.Substring(0, key.Length - " Description".Length)
            : key;
        // On a miss, the original key is returned (suffix included), not the stripped role id.
        return descriptions.TryGetValue(role, out string text) ? text : key;
    }
    /// <summary>
    /// Translates a config section header, and also accepts a role id used as a section name.
    /// </summary>
    public static string Section(string section)
    {
        switch (section)
        {
            case "General": return "Общие";
            case "GUI": return "Интерфейс и клавиши";
            case "Role": return "Роли";
            case "Role Names": return "Названия ролей";
            case "Role Descriptions": return "Описания ролей";
            case "Upgrades": return "Улучшения";
            case "Reaper Upgrade": return "Улучшение Жнеца";
            // Any other section is treated as a role id, so "Tank" becomes its Russian name and an
            // unknown section comes back unchanged.
            default: return RoleName(section);
        }
    }

    /// <summary>
    /// Returns true only when the value equals one of a fixed set of English and Russian
    /// description texts.
    /// </summary>
    public static bool IsLegacyRoleDescription(string value)
    {
        // The == comparison is exact and case-sensitive. Any changed character, added space or
        // other line ending gives false, so user-edited text never matches.
        return value == "Используйте ману для лечения и усиливающих заклинаний!"
            || value == "Your stamina is more efficient and by pressing [G] you can see all enemies around you."
            || value == "Ваша выносливость эффективнее. [C] Сенсор открывает ближайшие ценности для команды. [F] Чутье хищника временно отмечает врагов на карте всех игроков. Улучшение перезарядки сокращает оба независимых таймера."
            || value == "Your stamina is more efficient. [C] Sensor discovers nearby valuables for the team. [F] Predator Sense marks nearby enemies on everyone's map temporarily. Scout Cooldown Upgrade reduces both independent cooldowns."
            || value == "Ваша выносливость эффективнее. [C] Сенсор открывает ближайшие ценности для команды. [F] Чутье хищника на 60 секунд подсвечивает вам всех активных врагов через стены. Затем начинается перезарядка. Улучшение перезарядки сокращает оба независимых таймера."
            || value == "Your stamina is more efficient. [C] Sensor discovers nearby valuables for the team. [F] Predator Sense highlights all active enemies through walls for you for 60 seconds, then starts its cooldown. Scout Cooldown Upgrade reduces both independent cooldowns."
            || value == "Ваша выносливость эффективнее. [G] Чутьё сокровищ открывает ближайшие ценности для команды. [H] Чутьё хищника временно отмечает врагов на карте всех игроков. Улучшение перезарядки сокращает оба независимых таймера."
            || value == "Your stamina is more efficient. [G] Treasure Sense discovers nearby valuables for the team. [H] Predator Sense marks nearby enemies on everyone's map temporarily. Scout Cooldown Upgrade reduces both independent cooldowns."
            || value == "Ваша выносливость эффективнее. [C] Чутьё сокровищ открывает ближайшие ценности для команды. [F] Чутьё хищника временно отмечает врагов на карте всех игроков. Улучшение перезарядки сокращает оба независимых таймера."
            || value == "Your stamina is more efficient. [C] Treasure Sense discovers nearby valuables for the team. [F] Predator Sense marks nearby enemies on everyone's map temporarily. Scout Cooldown Upgrade reduces both independent cooldowns."
            || value == "You are just a regular Semibot. Nothing special."
            || value == "For each enemy you and your friends kill, you become stronger!"
            || value == "Enemies dying within [RADIUS]m restore your health and increase your maximum health. Distant deaths grant no bonus."
            || value == "Смерть врага в радиусе [RADIUS] м восстанавливает здоровье и повышает его максимум. Дальние смерти бонуса не дают."
            || value == "Enemies dying within [RADIUS] m restore your health. At full health, Harvest grants one soul per enemy."
            || value == "Смерть врага в радиусе [RADIUS] м восстанавливает здоровье. При полном здоровье «Жатва» даёт одну душу за каждого врага."
            || value == "You can recharge Items with on charge but you lose Stamina"
            || value == "You rolled random effects:"
            || value == "Вы получили случайные эффекты:"
            || value == "Shots at yourself or teammates have a 50% chance to heal. Each consumed upgrade gives 0, 1 or 2 levels with equal odds."
            || value == "Выстрелы по себе и союзникам лечат с шансом 50%. Апгрейды дают 0, 1 или 2 уровня с равным шансом."
            || value == "Shots at yourself or teammates have a [CHANCE]% chance to heal. A consumed upgrade can give 0, 1 or 2 levels."
            || value == "Выстрелы по себе и союзникам лечат с шансом [CHANCE]%. Апгрейды могут дать 0, 1 или 2 уровня."
            || value == "Your stat upgrades are 10% stronger."
            || value == "Бонусы от улучшений характеристик усилены на 10%.";
    }
    /// <summary>
    /// Registers a Russian name and description for each setting in the config file, in the order
    /// the file enumerates them.
    /// </summary>
    public static void RegisterAll(ConfigFile config)
    {
        // ConfigFile enumerates pairs of definition and entry, and only the entry is used; its
        // Definition supplies both the key and the section.
        foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in config)
        {
            ConfigEntryBase entry = pair.Value;
            string key = entry.Definition.Key;
            // The Language setting and everything in the Internal section are skipped, so they get
            // no translation and no missing-translation warning.
            if (key == "Language" || entry.Definition.Section == "Internal")
            {
                continue;
            }

            // Entries in this section are expected to end in " Name". The last five characters are
            // cut without a check, so "Runner Name" gives "Runner", and a shorter key would throw.
            if (entry.Definition.Section == "Role Names")
            {
                // The stripped id then goes through RoleName, so an unknown role shows its English
                // id after the Russian prefix.
                string role = key.Substring(0, key.Length - " Name".Length);
                ModLocalization.RegisterSetting(
                    entry,
                    "Название: " + RoleName(role),
                    "Собственное название роли. Изменённое пользователем значение сохраняется при смене языка.");
            }
            else if (entry.Definition.Section == "Role Descriptions")
            {
                // Same pattern with the 12-character " Description" suffix: "Reaper Description"
                // gives "Reaper".
                string role = key.Substring(0, key.Length - " Description".Length);
                ModLocalization.RegisterSetting(
                    entry,
                    "Описание: " + RoleName(role),
                    "Собственное описание роли. Изменённый пользователем текст сохраняется при смене языка. Обозначения клавиш и [RADIUS] подставляются автоматически.");
            }
            else if (key.StartsWith("Enable ", StringComparison.Ordinal) && entry.Definition.Section == "Role")
            {
                // "Enable Tank" gives "Tank", whose Russian name appears both in the label and
                // inside the quotation marks of the description.
                string role = key.Substring("Enable ".Length);
                ModLocalization.RegisterSetting(
                    entry,
                    "Включить: " + RoleName(role),
                    "Разрешает выбрать роль «" + RoleName(role) + "» и выдать её случайно.");
            }
            else if (entries.TryGetValue(key, out string[] text))
            {
                // text[0] becomes the display name and text[1] the description.
                ModLocalization.RegisterSetting(entry, text[0], text[1]);
            }
            else
            {
                // The entry is left unregistered here and keeps whatever text it had.
                SynoRioPlugin.Logger.LogWarning("Missing Russian settings translation: " + entry.Definition);
            }
        }
    }
}
