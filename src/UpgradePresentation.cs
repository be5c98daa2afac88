/*
 * Turns a role upgrade id string into what the shop shows: a localized name, the owning role and
 * its display name, and a description built from current tuning values with a max-level line
 * appended. Names and Role are parallel switches over the same twelve ids. An id missing from them
 * yields empty names and RoleId.None, and Description then returns only a newline and the
 * max-level line. RoleName and Description read settings on each call, so their text follows
 * changed values.
 */
using SynoRio.Roles;
namespace SynoRio
{
    internal static class UpgradePresentation
    {
        /// <summary>
        /// Returns the English and Russian label for an id as a pair; any id not listed gives two
        /// empty strings rather than an exception.
        /// </summary>
        internal static (string English, string Russian) Names(string id)
            => id switch
            {
                "ManaRegeneration" => ("Mana Regeneration Upgrade", "Регенерация маны"),
                "ScoutCooldownReduction" => ("Scout Cooldown Upgrade", "Перезарядка скаута"),
                "SyvoLorVampirismAura" => ("Vampirism Aura", "Аура вампиризма"),
                "SyvoLorTankArmor" => ("Tank Armor", "Броня танка"),
                "SyvoLorLoadedDice" => ("Loaded Dice", "Подкрученные кости"),
                "SyvoLorRunnerDodge" => ("Dodge", "Уворот"),
                "SyvoLorStrongmanLoader" => ("Loader", "Грузчик"),
                "SyvoLorAthleteRush" => ("Rush", "Набег"),
                "SyvoLorEngineerRepair" => ("Repair Mode", "Ремонтный режим"),
                "SyvoLorEngineerCharging" => ("Induction Charging", "Индукционная зарядка"),
                "SyvoLorMagnetPower" => ("Magnet Power", "Сила магнита"),
                "SyvoLorMagnetEfficiency" => ("Magnet Efficiency", "Эффективность магнита"),
                _ => (string.Empty, string.Empty)
            };
        /// <summary>
        /// Unpacks the pair from Names and hands both to ModLocalization.Text, so an unknown id
        /// passes two empty strings.
        /// </summary>
        internal static string Name(string id)
        {
            (string english, string russian) = Names(id);
            return ModLocalization.Text(english, russian);
        }
        /// <summary>
        /// Maps each id to the role that owns it; Engineer and Magnet each own two ids, and an
        /// unknown id gives RoleId.None.
        /// </summary>
        internal static RoleId Role(string id) => id switch
        {
            "ManaRegeneration" => RoleId.Mage,
            "ScoutCooldownReduction" => RoleId.Scout,
            "SyvoLorVampirismAura" => RoleId.Reaper,
            "SyvoLorTankArmor" => RoleId.Tank,
            "SyvoLorLoadedDice" => RoleId.Gambler,
            "SyvoLorRunnerDodge" => RoleId.Runner,
            "SyvoLorStrongmanLoader" => RoleId.Strongman,
            "SyvoLorAthleteRush" => RoleId.Athlete,
            "SyvoLorEngineerRepair" => RoleId.Engineer,
            "SyvoLorEngineerCharging" => RoleId.Engineer,
            "SyvoLorMagnetPower" => RoleId.Magnet,
            "SyvoLorMagnetEfficiency" => RoleId.Magnet,
            _ => RoleId.None
        };
        /// <summary>
        /// Passes the role's numeric enum value to the settings' display-name lookup, so an unknown
        /// id asks for the name of RoleId.None.
        /// </summary>
        internal static string RoleName(string id) => SynoRioPlugin.Settings.RoleDisplayName((int)Role(id));
        /// <summary>
        /// Per-level gain formatted with at most two decimals and trailing zeros dropped: 5 gives
        /// "5", 2.5 gives "2.5", and 1.234 gives "1.23". The Vampirism Aura takes its value from
        /// the lobby-effective radius setting, and every other id goes to RoleUpgradeSettings.Gain.
        /// </summary>
        static string Gain(string id) => (id switch
        {
            "SyvoLorVampirismAura" => VampirismAuraUpgradeSettings.EffectiveRadiusPerLevel,
            _ => RoleUpgradeSettings.Gain(id)
        }).ToString("0.##", ModLocalization.NumberCulture);
        internal static string Description(string id)
        {
            // All three numbers are formatted on every call, but rush and knockback appear only in
            // the Athlete Rush text.
            string gain = Gain(id), rush = RoleTuning.RushStunPerLevel.Value.ToString("0.##", ModLocalization.NumberCulture), knockback = RoleTuning.RushKnockbackPerLevel.Value.ToString("0.##", ModLocalization.NumberCulture);
            // Each case builds both language texts around the formatted gain. Figures written as
            // literals, such as the 3, 10 and 50 inside braces and the fixed 2 in the Rush text,
            // come from no setting, so changing tuning does not change them. Unknown ids give an
            // empty effect.
            string effect = id switch
            {
            "ManaRegeneration" => ModLocalization.Text("−" + gain + "% of base mana recovery interval per level", "−" + gain + "% от интервала восстановления маны за уровень"),
            "ScoutCooldownReduction" => ModLocalization.Text("−" + gain + " s to both sense cooldowns per level", "−" + gain + " с к перезарядке обоих чувств за уровень"),
            "SyvoLorVampirismAura" => ModLocalization.Text("+" + gain + " m of vampirism radius per level", "+" + gain + " м к радиусу вампиризма за уровень"),
            "SyvoLorTankArmor" => ModLocalization.Text("−" + gain + "% incoming damage per level", "−" + gain + "% входящего урона за уровень"),
            "SyvoLorLoadedDice" => ModLocalization.Text($"C/F gives +{3} percentage points to faces 7–12 as a group per level. Other favorable/unfavorable chances ±{gain} percentage points per level", $"C/F дают +{3} п. п. к группе граней 7–12 за уровень. Остальные хорошие/плохие шансы ±{gain} п. п. за уровень"),
            "SyvoLorRunnerDodge" => ModLocalization.Text("+" + gain + "% dodge chance per level", "+" + gain + "% к шансу уворота за уровень"),
            "SyvoLorStrongmanLoader" => ModLocalization.Text($"+{gain} kg per level. Medium at level {RoleTuning.CargoMediumLevel.IntValue}, all sizes at {RoleTuning.CargoAnySizeLevel.IntValue}.", $"+{gain} кг за уровень. Средние с ур. {RoleTuning.CargoMediumLevel.IntValue}, все размеры с ур. {RoleTuning.CargoAnySizeLevel.IntValue}."),
            "SyvoLorAthleteRush" => ModLocalization.Text("+" + gain + " damage, +" + knockback + " knockback, +" + rush + " s stun and −2 percentage points of fatigue per hit per level", "+" + gain + " к урону, +" + knockback + " к отбрасыванию, +" + rush + " с оглушения и −2 п. п. усталости за сбивание за уровень"),
            "SyvoLorEngineerRepair" => ModLocalization.Text($"+{gain}% of original value restored per use for each level", $"+{gain}% исходной стоимости за ремонт за каждый уровень"),
            "SyvoLorEngineerCharging" => ModLocalization.Text($"+{gain}% of truck charging speed per level", $"+{gain}% от скорости зарядной станции за уровень"),
            "SyvoLorMagnetPower" => ModLocalization.Text($"−{gain}% of the mass-based pull-speed penalty per level\n+{10}% of base direct ball damage per level. Blast damage is {50}.", $"−{gain}% штрафа скорости притяжения от массы за уровень\n+{10}% базового прямого урона шара за уровень. Урон взрыва — {50}."),
            "SyvoLorMagnetEfficiency" => ModLocalization.Text($"−{gain} percentage points of stamina cost for magnetism, hoverboard riding and steel ball shots per level\n+{gain} percentage points of damping target per level", $"−{gain} п. п. расхода выносливости на магнетизм, ховерборд и выстрелы шарами за уровень\n+{gain} п. п. к цели демпфирования за уровень"),
            _ => string.Empty
        };
            // The maximum comes from RoleUpgradeSettings.Maximum for every id, including the
            // Vampirism Aura.
            int maximum = RoleUpgradeSettings.Maximum(id);
            // The max-level line is appended after a newline even when the effect text is empty.
            return effect + "\n" + ModLocalization.Text($"Max level {maximum}", $"Максимум уровней {maximum}");
        }
    }
}
