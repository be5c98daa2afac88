/*
 * Defines role settings (numeric, whole-number and on/off) as one ordered list. Each setting adds
 * itself to a shared list during static initialization, and its position there is the index used
 * when values are exchanged. Bind attaches every setting to a BepInEx config file, wires change
 * notifications and Russian labels, then runs one-time, flag-guarded migrations of old stored
 * defaults. The host flattens its local values with WriteSnapshot, a receiver checks them with
 * ValidateSnapshot and installs them with SetSnapshot, and from then on Value on a non-master
 * client in a room reads the host's numbers. RollUpgradeLevels turns a random roll and three
 * Gambler weights into 0, 1 or 2 levels.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using SynoRio.Roles;

namespace SynoRio
{
    // Host-owned role limits, generated in one place and synchronized by index.
    internal static class RoleTuning
    {
        /// <summary>
        /// Must stay above every Number field: static initializers run in textual order, and each
        /// Number constructor adds itself to this list, so a later declaration would leave it null
        /// during those constructors.
        /// </summary>
        private static readonly List<Number> Entries = new List<Number>();
        /// <summary>
        /// Declaration order fixes each setting's slot, so this one is index 0, the next 1, and so
        /// on. Host and clients read snapshots by these slots, so moving or inserting a field
        /// shifts every later index for both sides.
        /// </summary>
        internal static readonly Number TankProtectedItems = Int("Tank", "Protected Items Limit", "Лимит нерушимых предметов", 1, 1, 20);
        internal static readonly Number GamblerHealChance = Float("Gambler", "Healing Shot Chance Percent", "Шанс лечебного выстрела, %", 50f, 0f, 100f);
        /// <summary>
        /// These three weights are read only by RollUpgradeLevels, which divides each by their sum.
        /// </summary>
        internal static readonly Number GamblerZeroWeight = Int("Gambler", "Zero Upgrade Levels Weight", "Вес исхода 0 уровней", 1, 0, 100,
            "Weights are relative. Equal weights give equal chances.", "Шанс равен весу исхода, делённому на сумму весов.");
        internal static readonly Number GamblerOneWeight = Int("Gambler", "One Upgrade Level Weight", "Вес исхода 1 уровень", 1, 0, 100,
            "If all weights are zero, the item grants one level.", "При трёх нулевых весах предмет даёт один уровень.");
        internal static readonly Number GamblerTwoWeight = Int("Gambler", "Two Upgrade Levels Weight", "Вес исхода 2 уровня", 1, 0, 100);
        internal static readonly Number GamblerRollLimit = Int("Gambler", "Rolls Per Level", "Бросков за уровень", 1, 1, 20,
            "The latest stat-changing face sets the effect for the rest of the level.", "Последняя выпавшая грань с изменением характеристик задаёт эффект до конца уровня.");
        internal static readonly Number GamblerFreeShotChance = Float("Gambler", "Free Weapon Use Chance Percent", "Шанс не потратить заряд оружия, %", 20f, 0f, 100f);
        internal static readonly Number GamblerDoubleAmmoChance = Float("Gambler", "Double Weapon Cost Chance Percent", "Шанс двойного расхода заряда, %", 20f, 0f, 100f);
        /// <summary>
        /// Legacy settings are still bound, hidden from the config menu and still hold a snapshot
        /// slot, so removing one would shift the indexes after it.
        /// </summary>
        internal static readonly Number GamblerValueWinChance = Float("Gambler", "Double Valuable Chance Percent", "Устаревший шанс удвоения стоимости, %", 50f, 0f, 100f,
            "Legacy setting. The valuable die uses fixed face probabilities based on Loaded Dice level.", "Устаревшая настройка. Шансы граней определяет уровень «Подкрученных костей».", true);
        internal static readonly Number GamblerValueCooldown = Float("Gambler", "Valuable Gamble Cooldown Seconds", "Перезарядка изменения стоимости, с", 60f, 0f, 600f);
        internal static readonly Number InspirationRadius = Float("Strongman", "Inspiration Radius", "Радиус вдохновления, м", 10f, 0f, 100f);
        internal static readonly Number InspirationDuration = Float("Strongman", "Inspiration Duration Seconds", "Длительность вдохновления, с", 10f, 0f, 120f);
        internal static readonly Number InspirationLevels = Int("Strongman", "Inspiration Strength Levels", "Уровней силы от вдохновления", 10, 0, 100);
        internal static readonly Number CargoMediumLevel = Int("Loader Upgrade", "Medium Cargo Level", "Уровень для средних предметов", 3, 0, 100);
        internal static readonly Number CargoAnySizeLevel = Int("Loader Upgrade", "Any Size Cargo Level", "Уровень для предметов любого размера", 6, 0, 100);
        internal static readonly Number EnemyGrabFatiguePercent = Float("Strongman", "Enemy Grab Fatigue Percent", "Скорость накопления усталости хвата, %", 50f, 0f, 200f);
        /// <summary>
        /// Although private, this legacy entry is created like the rest and takes its own index in
        /// the snapshot layout.
        /// </summary>
        private static readonly Number SecondWindThreshold = Float("Athletic", "Second Wind Threshold Percent", "Устаревший порог «2-го дыхания»", 80f, 0f, 100f, legacy: true);
        private static readonly Number SecondWindLimit = Int("Athletic", "Second Wind Uses Per Level", "Устаревший лимит «2-го дыхания»", 1, 1, 20, legacy: true);
        internal static readonly Number RushBaseKnockback = Float("Athlete Upgrade", "Starting Knockback", "Стартовое отбрасывание", 4.5f, 0f, 100f);
        internal static readonly Number RushBaseStun = Float("Athlete Upgrade", "Starting Stun Seconds", "Стартовое оглушение, с", 0.85f, 0f, 30f);
        internal static readonly Number RushStunPerLevel = Float("Athlete Upgrade", "Stun Seconds Per Level", "Оглушение за уровень, с", 0.20f, 0f, 10f);
        internal static readonly Number RushMediumLevel = Int("Athlete Upgrade", "Medium Enemy Level", "Уровень для средних врагов", 3, 0, 100);
        internal static readonly Number RushHeavyLevel = Int("Athlete Upgrade", "Heavy Enemy Level", "Уровень для тяжёлых врагов", 5, 0, 100);
        internal static readonly Number MageHealthPercent = Float("Mage", "Health Percent", "Здоровье мага, %", 100f, 1f, 200f);
        internal static readonly Number MageStaminaPercent = Float("Mage", "Stamina Percent", "Выносливость мага, %", 50f, 1f, 200f);
        internal static readonly Number MageRegenSeconds = Float("Mage Upgrade", "Base Regen Interval Seconds", "Базовый интервал восстановления маны, с", 26f, 0.02f, 300f);
        internal static readonly Number ReaperSoulLimit = Int("Reaper", "Maximum Souls", "Максимум душ", 30, 1, 300);
        internal static readonly Number ReaperReviveRequirement = Int("Reaper", "Souls Required To Revive", "Минимум душ для воскрешения", 10, 1, 300);
        internal static readonly Number ReaperReviveCost = Int("Reaper", "Souls Spent On Revival", "Расход душ за воскрешение", 10, 1, 300);
        internal static readonly Number ReaperReviveHealth = Int("Reaper", "Revival Health", "HP после воскрешения", 10, 1, 1000);
        internal static readonly Number RegularUpgradeBonus = Float("Regular", "Stat Upgrade Bonus Percent", "Бонус к апгрейдам характеристик, %", 10f, 0f, 100f);
        internal static readonly Number TankVisibilityMultiplier = Float("Tank", "Visibility Multiplier", "Множитель заметности", 1.5f, 1f, 5f,
            "Multiplier of enemy visual recognition speed. Walls and vision range still apply.", "Множитель скорости обнаружения врагами. Стены и дальность зрения по-прежнему учитываются.");
        internal static readonly Number StrongmanVisibilityMultiplier = Float("Strongman", "Visibility Multiplier", "Множитель заметности", 1.2f, 1f, 5f,
            "Multiplier of enemy visual recognition speed. Walls and vision range still apply.", "Множитель скорости обнаружения врагами. Стены и дальность зрения по-прежнему учитываются.");
        internal static readonly Number RushKnockbackPerLevel = Float("Athlete Upgrade", "Knockback Per Level", "Отбрасывание за уровень", 10f, 0f, 100f,
            "Knockback added per Rush upgrade level.", "Прибавка к отбрасыванию за уровень «Набега».");
        internal static readonly Number InspirationCooldown = Float("Strongman", "Inspiration Cooldown Seconds", "Перезарядка вдохновления, с", 60f, 0f, 600f);
        internal static readonly Number GamblerValueLossMultiplier = Float("Gambler", "Valuable Gamble Loss Multiplier", "Устаревший множитель стоимости при проигрыше", 0.25f, 0.01f, 1f,
            "Legacy setting. The valuable die uses a fixed multiplier for each face.", "Устаревшая настройка. У каждой грани свой фиксированный множитель.", true);
        /// <summary>
        /// A toggle is stored as 1 or 0 in snapshots and validated as a whole number in 0..1.
        /// </summary>
        internal static readonly Number GamblerAllowMoneyBag = Toggle("Gambler", "Allow Money Bag Value Gamble", "Разрешить изменение стоимости мешка с деньгами", false,
            "Allow the valuable gamble on surplus money bags, including bags from the dice roll.", "Разрешить менять стоимость мешков с излишком, включая мешки из броска кубика.");
        /// <summary>
        /// The help text calls this a limit shared by all Reapers.
        /// </summary>
        internal static readonly Number ReaperGnomeLimit = Int("Reaper", "Maximum Living Summoned Gnomes", "Максимум живых призванных гномов", 10, 0, 300,
            "Maximum living summoned gnomes shared by all Reapers.", "Общий максимум живых призванных гномов для всех Жнецов.");
        internal static readonly Number ReaperGnomeSoulCost = Int("Reaper", "Souls Per Summoned Gnome", "Устаревшая стоимость призыва гнома", 1, 0, 300,
            "Legacy setting. Summoning five gnomes costs five souls.", "Устаревшая настройка. Призыв пяти гномов стоит пять душ.", true);
        internal static readonly Number ReaperGnomeLifetime = Int("Reaper", "Gnome Lifetime Seconds", "Время жизни гнома, с", 120, 1, 3600,
            "Lifetime fixed when each gnome is summoned; changes apply to new summons.", "Время жизни фиксируется при призыве; изменения действуют на новых гномов.");
        internal static readonly Number MagnetSpeed = Float("Magnet", "Movement Speed Percent", "Скорость движения, %", 95f, 10f, 200f);
        internal static readonly Number MagnetStamina = Float("Magnet", "Maximum Stamina Percent", "Максимальная выносливость, %", 120f, 10f, 200f);
        internal static readonly Number MagnetGrabRange = Float("Magnet", "Grab Range Percent", "Дальность хвата, %", 130f, 10f, 250f);
        internal static readonly Number MagnetRecovery = Float("Magnet", "Stamina Recovery Percent", "Восстановление выносливости, %", 120f, 0f, 300f);
        internal static readonly Number MagnetSwayReduction = Float("Magnet", "Sway Reduction Percent", "Снижение раскачивания, %", 50f, 0f, 90f);
        internal static readonly Number MagnetPullSpeed = Float("Magnet", "Pull Speed", "Скорость притяжения, м/с", 3f, 0.5f, 6f);
        internal static readonly Number MagnetPullCost = Float("Magnet", "Pull Stamina Per Second", "Расход притяжения в секунду", 4f, 1f, 40f);
        private static readonly Number MagnetPullCooldown = Float("Magnet", "Pull Cooldown Seconds", "Устаревшая настройка перезарядки притяжения", 0f, 0f, 120f,
            "Legacy setting. Magnetic Pull has no cooldown.", "Устаревшая настройка. У притяжения нет перезарядки.", true);
        internal static readonly Number MagnetPullRange = Float("Magnet", "Pull Range", "Дальность притяжения, м", 20f, 5f, 35f);

        internal sealed class Number
        {
            /// <summary>
            /// Section and key form the config identity in the file; the Russian strings go only to
            /// localization registration.
            /// </summary>
            private readonly string section;
            private readonly string key;
            private readonly string russian;
            private readonly string help;
            private readonly string russianHelp;
            /// <summary>
            /// Position in Entries, used as the offset into a host snapshot.
            /// </summary>
            private readonly int index;
            private readonly float initial;
            private readonly float minimum;
            private readonly float maximum;
            /// <summary>
            /// Makes Accepts reject fractional values and makes Bind create an int entry.
            /// </summary>
            private readonly bool integer;
            /// <summary>
            /// A toggle takes priority over integer in Bind and LocalValue, even though Toggle also
            /// sets integer to true.
            /// </summary>
            private readonly bool toggle;
            /// <summary>
            /// Only affects whether the hidden-menu tag is attached when binding.
            /// </summary>
            private readonly bool legacy;
            /// <summary>
            /// All three are null until Bind, which sets exactly one of them depending on toggle
            /// and integer.
            /// </summary>
            private ConfigEntry<int> intEntry;
            private ConfigEntry<float> floatEntry;
            private ConfigEntry<bool> boolEntry;

            /// <summary>
            /// Minimum and maximum are kept as floats even for integer settings, so Accepts can
            /// check incoming snapshot floats directly.
            /// </summary>
            internal Number(string section, string key, string russian, float initial, float minimum, float maximum, bool integer,
                string help, string russianHelp, bool toggle = false, bool legacy = false)
            {
                this.section = section;
                this.key = key;
                this.russian = russian;
                this.initial = initial;
                this.minimum = minimum;
                this.maximum = maximum;
                this.integer = integer;
                this.toggle = toggle;
                this.legacy = legacy;
                this.help = help;
                this.russianHelp = russianHelp;
                // Reading Count before Add makes the index equal this setting's position in the
                // list.
                index = Entries.Count;
                Entries.Add(this);
            }

            internal float LocalValue
            {
                get
                {
                    // Checked first because a toggle could otherwise fall through to the numeric
                    // branches, which stay null for it.
                    if (boolEntry != null)
                    {
                        return boolEntry.Value ? 1f : 0f;
                    }
                    // Before Bind all entries are null, so the declared initial value is returned.
                    return intEntry != null ? intEntry.Value : floatEntry?.Value ?? initial;
                }
            }
            /// <summary>
            /// A client that is in a room but is not the master uses the host snapshot, and uses
            /// initial until a snapshot arrives. The host and offline play use their own config.
            /// </summary>
            internal float Value => PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient
                ? hostValues?[hostOffset + index] ?? initial
                : LocalValue;
            /// <summary>
            /// The cast truncates toward zero, so a fractional setting such as 0.85 would give 0
            /// here.
            /// </summary>
            internal int IntValue => (int)Value;
            /// <summary>
            /// Only an exact 1 counts as on; any other value, including 0.5, is off.
            /// </summary>
            internal bool BoolValue => Value == 1f;
            /// <summary>
            /// Range bounds are inclusive. For an integer setting with range 1..20, 20 passes while
            /// 2.5 and 21 fail. NaN fails every comparison, so it is rejected.
            /// </summary>
            internal bool Accepts(float value) => value >= minimum && value <= maximum && (!integer || value == (int)value);
            /// <summary>
            /// Writes only float-backed settings. Integer and toggle settings, out-of-range values
            /// and unbound settings are left unchanged.
            /// </summary>
            internal void SetLocalValue(float value) { if (Accepts(value) && floatEntry != null) floatEntry.Value = value; }
            /// <summary>
            /// Resets the stored value only when it still equals an old default, so user edits
            /// survive. For example, a stored 10 becomes the current initial 20 for
            /// GamblerDoubleAmmoChance. Unbound settings are skipped because their entries are
            /// null.
            /// </summary>
            internal void MigrateDefault(float legacy)
            {
                if (intEntry != null && intEntry.Value == legacy) intEntry.Value = (int)initial;
                if (floatEntry != null && floatEntry.Value == legacy) floatEntry.Value = initial;
            }

            /// <summary>
            /// Every bound entry raises the same changed handler, so one callback covers edits to
            /// any setting.
            /// </summary>
            internal void Bind(ConfigFile file, EventHandler changed)
            {
                ConfigEntryBase entry;
                // Toggles are bound with no range and without the hidden tag, since Toggle never
                // passes legacy.
                if (toggle)
                {
                    entry = boolEntry = file.Bind(section, key, initial == 1f, new ConfigDescription(help));
                    boolEntry.SettingChanged += changed;
                }
                else if (integer)
                {
                    // The float bounds are cast to int for the range. This is exact for every Int
                    // setting because its bounds came from ints.
                    entry = intEntry = file.Bind(
                        section,
                        key,
                        (int)initial,
                        new ConfigDescription(help, new AcceptableValueRange<int>((int)minimum, (int)maximum), legacy
                            ? new object[] { "HideFromREPOConfig" }
                            : Array.Empty<object>()));
                    intEntry.SettingChanged += changed;
                }
                else
                {
                    entry = floatEntry = file.Bind(
                        section,
                        key,
                        initial,
                        new ConfigDescription(help, new AcceptableValueRange<float>(minimum, maximum), legacy
                            ? new object[] { "HideFromREPOConfig" }
                            : Array.Empty<object>()));
                    floatEntry.SettingChanged += changed;
                }
                // Labels and help for all three entry kinds are registered through the common base
                // type.
                ModLocalization.RegisterSetting(entry, russian, russianHelp);
            }
        }

        /// <summary>
        /// A snapshot needs this many slots after its offset.
        /// </summary>
        internal static int Count => Entries.Count;
        internal static void Bind(ConfigFile file, EventHandler changed)
        {
            // Binding must come before the migrations below, because MigrateDefault does nothing
            // while entries are null.
            foreach (Number setting in Entries) setting.Bind(file, changed);
            // Each migration has its own hidden flag in the file, so it runs once per config file
            // even if the user later sets the old value again.
            var gamblerMigrationFlag = file.Bind("Internal", "Gambler Double Weapon Cost Default Migrated", false, new ConfigDescription("One-time migration of the legacy Gambler double weapon cost chance.", null, "HideFromREPOConfig"));
            if (!gamblerMigrationFlag.Value)
            {
                // Autosave is paused so the changed value and its flag are written in one Save
                // call. The finally block restores the previous setting even if migration throws.
                bool wasAutosaveEnabled = file.SaveOnConfigSet;
                file.SaveOnConfigSet = false;
                try
                {
                    GamblerDoubleAmmoChance.MigrateDefault(10f);
                    gamblerMigrationFlag.Value = true;
                    // Saves only if autosave was on before, so a file with autosave off stays
                    // unsaved as it was.
                    if (wasAutosaveEnabled) file.Save();
                }
                finally
                {
                    file.SaveOnConfigSet = wasAutosaveEnabled;
                }
            }
            var reaperMigrationFlag = file.Bind("Internal", "Reaper Revive Defaults Migrated", false, new ConfigDescription("One-time migration of the legacy Reaper revival threshold.", null, "HideFromREPOConfig"));
            if (!reaperMigrationFlag.Value)
            {
                // A stored 11 becomes the current default of 10; other values stay.
                ReaperReviveRequirement.MigrateDefault(11f);
                reaperMigrationFlag.Value = true;
            }
            var mageMigrationFlag = file.Bind("Internal", "Mage Health Defaults Migrated", false, new ConfigDescription("One-time migration of the legacy Mage health penalty.", null, "HideFromREPOConfig"));
            if (!mageMigrationFlag.Value)
            {
                // A stored 50 becomes the current default of 100.
                MageHealthPercent.MigrateDefault(50f);
                mageMigrationFlag.Value = true;
            }
            var magnetMigrationFlag = file.Bind("Internal", "Magnet Pull Stamina Default Migrated", false, new ConfigDescription("One-time migration of the Magnet pull stamina default.", null, "HideFromREPOConfig"));
            if (!magnetMigrationFlag.Value)
            {
                // A stored 8 becomes the current default of 4.
                MagnetPullCost.MigrateDefault(8f);
                magnetMigrationFlag.Value = true;
            }
            var magnetRecoveryMigrationFlag = file.Bind("Internal", "Magnet Stamina Recovery Default Migrated", false, new ConfigDescription("One-time migration of the Magnet stamina recovery default.", null, "HideFromREPOConfig"));
            if (!magnetRecoveryMigrationFlag.Value)
            {
                // A stored 110 becomes the current default of 120.
                MagnetRecovery.MigrateDefault(110f);
                magnetRecoveryMigrationFlag.Value = true;
            }
        }
        /// <summary>
        /// Uses LocalValue, not Value, so the host always sends its own config. The array must hold
        /// at least offset plus Count elements.
        /// </summary>
        internal static void WriteSnapshot(float[] values, int offset) { for (int i = 0; i < Entries.Count; i++) values[offset + i] = Entries[i].LocalValue; }
        internal static bool ValidateSnapshot(float[] values, int offset)
        {
            // One out-of-range or fractional integer value rejects the whole snapshot, and Accepts
            // rejects NaN as well.
            for (int i = 0; i < Entries.Count; i++) if (!Entries[i].Accepts(values[offset + i])) return false;
            return true;
        }
        /// <summary>
        /// Keeps the passed array itself, so later writes into it change what Value returns on
        /// clients.
        /// </summary>
        internal static void SetSnapshot(float[] values, int offset = 0) { hostValues = values; hostOffset = offset; }

        // Documented chances are proportional to the three editable weights.
        internal static int RollUpgradeLevels(float roll, float luckBonus = 0f)
        {
            // IntValue truncates, but these settings are integers in 0..100, so no fraction is
            // lost.
            int zero = GamblerZeroWeight.IntValue, one = GamblerOneWeight.IntValue, two = GamblerTwoWeight.IntValue;
            int total = zero + one + two;
            if (total == 0)
            {
                // All weights zero would otherwise mean dividing by zero; the help text promises
                // one level in that case.
                return 1;
            }
            // Luck moves chance from the zero-level outcome to the one-level outcome.
            double zeroShare = zero * 100.0 / total;
            // Luck counts in percentage points. Negative luck counts as none, and luck can take no
            // more than the whole zero band.
            double shift = Math.Min(zeroShare, Math.Max(0f, luckBonus));
            zeroShare -= shift;
            // The roll is scaled to percent and capped just under 100. With weights 1, 2, 0 the
            // one-level band ends at 100, so a roll of 1 still gives 1 instead of 2.
            double percent = Math.Max(0.0, Math.Min(99.999999, roll * 100.0));
            // Example with weights 1, 1, 1 and luck 10: zeroShare is 33.3 minus 10, which is 23.3.
            // A roll of 0.3 is 30, below 23.3 + 10 + 33.3, so it gives 1. A roll of 0.7 gives 2.
            return percent < zeroShare ? 0 : percent < zeroShare + shift + one * 100.0 / total ? 1 : 2;
        }

        /// <summary>
        /// The role of a lobby role choice, by its index in LobbyRoleChoice.Names. Random, the
        /// empty slot and unknown choices give None.
        /// </summary>
        internal static RoleId RoleFromSelection(string selection) =>
            LobbyRoleChoice.IsKnown(selection) ? (RoleId)Array.IndexOf(LobbyRoleChoice.Names, selection) : RoleId.None;

        /// <summary>
        /// Integer settings keep their int bounds as floats, with integer set to true.
        /// </summary>
        private static Number Int(string section, string key, string russian, int initial, int minimum, int maximum,
            string help = "", string russianHelp = "", bool legacy = false)
            => new Number(section, key, russian, initial, minimum, maximum, true, help, russianHelp, false, legacy);

        /// <summary>
        /// Float settings allow any value in their inclusive range.
        /// </summary>
        private static Number Float(string section, string key, string russian, float initial, float minimum, float maximum,
            string help = "", string russianHelp = "", bool legacy = false)
            => new Number(section, key, russian, initial, minimum, maximum, false, help, russianHelp, false, legacy);

        /// <summary>
        /// On maps to 1 and off to 0, with range 0..1. Toggles cannot be marked legacy.
        /// </summary>
        private static Number Toggle(string section, string key, string russian, bool initial, string help, string russianHelp)
            => new Number(section, key, russian, initial ? 1f : 0f, 0f, 1f, true, help, russianHelp, true, false);

        /// <summary>
        /// Null until SetSnapshot, which makes Value on a non-master client fall back to each
        /// setting's initial value. This field and the next have no initializers, so declaring them
        /// after the Number fields is harmless.
        /// </summary>
        private static float[] hostValues;
        /// <summary>
        /// Start of this class's block inside hostValues, which may hold other data before it.
        /// </summary>
        private static int hostOffset;
    }
}
