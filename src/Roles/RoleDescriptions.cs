/*
 * Builds the localized rich-text description shown for each role id, mixing fixed or catalog text
 * with current host settings, tuning values, key bindings and upgrade data. Describe is the entry
 * point. It picks the role's editable description entry. When that entry still holds stock text,
 * it uses the catalog description with bracketed key letters bound to the real keys. Otherwise it
 * joins an intro (the short built-in sentence, or the custom text with its placeholders filled) to
 * a per-role details block built from the Stats, Active and Upgrades sections. Every piece passes
 * through T, so the language active at call time decides the output, and nothing here is cached,
 * so each call reflects settings at that moment.
 */
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using SynoRio.Config;

namespace SynoRio.Roles
{
    /// <summary>
    /// Holds no state; every method is static and reads configuration, tuning and localization each
    /// time it runs.
    /// </summary>
    internal static class RoleDescriptions
    {
        /// <summary>
        /// Picks the English or Russian variant through ModLocalization. Both arguments are built
        /// before the call, so any value interpolated into them is read for both languages even
        /// though only one string is returned.
        /// </summary>
        private static string T(string en, string ru) => ModLocalization.Text(en, ru);

        /// <summary>
        /// Returns the full description for a role id. Ids that have no case in the entry switch
        /// below, such as 5 or a negative value, get an empty string.
        /// </summary>
        internal static string Describe(int id, SynoRioConfig c)
        {
            // Id 0 is the random-role entry and has no description setting of its own. It only
            // uses the catalog text for the current language, or the fixed fallback sentence when
            // the catalog has none.
            if (id == 0)
            {
                return RoleTextCatalog.TryGet(id, out RoleText random, ModLocalization.IsRussian)
                    ? random.Description
                    : T("A random enabled role is chosen at the start of each level.", "В начале каждого уровня выбирается случайная включённая роль.");
            }

            // Maps each role id to its editable description setting. The same set of ids appears
            // in the details switch below, and Intro and BindKeys also switch on id, so adding a
            // role means extending each of them that applies.
            var entry = id switch
            {
                1 => c.CustomRoleDecRunner,
                2 => c.CustomRoleDecTank,
                3 => c.CustomRoleDecGambler,
                4 => c.CustomRoleDecStrongman,
                6 => c.CustomRoleDecAthletic,
                7 => c.CustomRoleDecMage,
                8 => c.CustomRoleDecReaper,
                9 => c.CustomRoleDecScout,
                10 => c.CustomRoleDecRegular,
                11 => c.CustomRoleDecEngineer,
                12 => c.CustomRoleDecMagnet,
                _ => null
            };

            // An unmapped id stops here, before IsBuiltIn would be called with a null entry.
            if (entry == null)
            {
                return string.Empty;
            }

            // Stock text with a catalog entry means the catalog's full description replaces the
            // intro/details composition. If the catalog has no entry for the id, control falls
            // through, and because the text is stock, Intro returns the fixed one-sentence intro.
            if (IsBuiltIn(entry) && RoleTextCatalog.TryGet(id, out RoleText text, ModLocalization.IsRussian))
            {
                // Replaces bracketed key letters in the catalog text with the current bindings;
                // for Magnet it also fills [PULL_RANGE].
                string description = BindKeys(text.Description, id, c);
                // Only the Gambler's catalog text gets value substitution. The literal cooldown
                // phrase and the money-bag sentence, in both languages, are swapped for the
                // configured cooldown and the current allow flag. Replace does nothing when the
                // catalog text lacks the exact phrase, so these literals must match the catalog
                // character for character. Example: a cooldown of 45.5 turns "60 s cooldown." into
                // "45.5 s cooldown.", with the separator from NumberCulture.
                return id != 3 ? description
                    : description.Replace("60 s cooldown.", $"{F(RoleTuning.GamblerValueCooldown.Value)} s cooldown.")
                        .Replace("Перезарядка 60 с.", $"Перезарядка {F(RoleTuning.GamblerValueCooldown.Value)} с.")
                        .Replace(
                            "Money bags are excluded by default. The host can allow them.",
                            RoleTuning.GamblerAllowMoneyBag.BoolValue ? "Money bags are allowed." : "Money bags are excluded.")
                        .Replace(
                            "Мешки с деньгами по умолчанию исключены. Хост может разрешить их.",
                            RoleTuning.GamblerAllowMoneyBag.BoolValue ? "Мешки с деньгами разрешены." : "Мешки с деньгами исключены.");
            }

            // Is either the short built-in sentence or the host's custom text with placeholders
            // filled, depending on IsBuiltIn.
            string intro = Intro(id, entry, c);
            // Gambler and Regular take no config because every value they show comes from
            // RoleTuning or is fixed text.
            string details = id switch
            {
                1 => Runner(c),
                2 => Tank(c),
                3 => Gambler(),
                4 => Strongman(c),
                6 => Athlete(c),
                7 => Mage(c),
                8 => Reaper(c),
                9 => Scout(c),
                10 => Regular(),
                11 => Engineer(c),
                12 => Magnet(c),
                _ => string.Empty
            };
            // A blank line separates the intro from the details. The details begin with the Stats
            // header, which itself has no leading newline.
            return intro + "\n\n" + details;
        }

        /// <summary>
        /// For stock text it ignores the entry's contents and returns a fixed short intro per id.
        /// For custom text it returns the host's text with [RADIUS], [CHANCE] and [BONUS] filled in
        /// for every role, plus role-specific key letters for Scout and Magnet.
        /// </summary>
        private static string Intro(int id, ConfigEntry<string> entry, SynoRioConfig c)
        {
            // The text is read through LobbySettings, the same reader IsBuiltIn uses, so both work
            // from the same value.
            string current = LobbySettings.Read<string>(entry);
            bool builtIn = IsBuiltIn(entry);
            // Custom-text path: the host's own wording becomes the intro, and the per-role details
            // are still appended by Describe.
            if (!builtIn)
            {
                PlayerAvatar player = PlayerAvatar.instance;
                // [RADIUS] shows the local player's effective vampirism radius when a local avatar
                // carrying a ReaperManager exists. With no avatar (player null) or no such
                // component, it uses the configured base radius instead.
                float customRadius = player == null
                    ? LobbySettings.Read(c.ReaperVampirismRadius)
                    : player.GetComponent<ReaperManager>()?.EffectiveVampirismRadius
                      ?? LobbySettings.Read(c.ReaperVampirismRadius);
                // Tokens are matched exactly and case-sensitively. A token the host misspells
                // stays in the text as typed, and the tokens are replaced in every role's custom
                // text, not only the roles they describe.
                current = current
                    .Replace("[RADIUS]", F(customRadius))
                    .Replace("[CHANCE]", F(RoleTuning.GamblerHealChance.Value))
                    .Replace("[BONUS]", F(RoleTuning.RegularUpgradeBonus.Value));
                // Scout custom text may name keys by four letters: G and C both become the sensor
                // key, and H and F both become the predator-sense key. For example "[H]" becomes
                // "[" plus the localized name of the predator key plus "]". Other bracketed
                // letters are left untouched.
                if (id == 9)
                    current = Regex.Replace(current, @"\[(G|H|C|F)\]", match => "[" + ModLocalization.Key(match.Groups[1].Value is "G" or "C" ? c.ScoutKey.Value : c.ScoutPredatorKey.Value) + "]");
                // Magnet custom text also goes through BindKeys, so [PULL_RANGE] and its C/F/X/E
                // letters resolve. For other ids the custom text keeps any remaining bracketed
                // letters as written.
                return id == 12 ? BindKeys(current, id, c) : current;
            }

            // These fixed one-sentence intros are used only when the description entry is stock
            // and the catalog had no text. An id without a case here yields an empty intro.
            return id switch
            {
                1 => T("A mobile specialist.", "Подвижный специалист."),
                2 => T("A durable protector.", "Выносливый защитник."),
                3 => T("A risk-taking wildcard.", "Любитель риска и случайных исходов."),
                4 => T("A specialist in moving heavy objects.", "Специалист по переноске тяжёлых предметов."),
                6 => T("A mobile close-range fighter.", "Подвижный боец ближнего боя."),
                7 => T("A spellcaster who uses mana.", "Заклинатель, использующий ману."),
                8 => T("A survivor who harvests souls.", "Боец, собирающий души."),
                9 => T("A scout who reveals threats and valuables.", "Разведчик, обнаруживающий угрозы и ценности."),
                10 => T("A versatile specialist in upgrades.", "Универсальный специалист по улучшениям."),
                11 => T("A specialist in equipment and valuables.", "Специалист по оборудованию и ценностям."),
                12 => T("A specialist in object movement and inertia.", "Специалист по движению и инерции предметов."),
                _ => string.Empty
            };
        }

        /// <summary>
        /// Counts an entry as stock when its current text equals the default, the translated text
        /// for the entry's key, or a recognized legacy text. The comparisons are ordinal, so any
        /// edit, even a change of case or whitespace, makes the text custom and sends it down the
        /// placeholder path.
        /// </summary>
        private static bool IsBuiltIn(ConfigEntry<string> entry)
        {
            // Reads the same value Intro reads, so both decisions agree for a given call.
            string current = LobbySettings.Read(entry);
            string def = (string)entry.DefaultValue;
            // The translation is looked up by the entry's config key name. This lets text saved in
            // the other language still count as stock.
            string canonicalKey = ConfigTranslations.RoleDescription(entry.Definition.Key);
            return string.Equals(current, def, System.StringComparison.Ordinal) ||
                   string.Equals(current, canonicalKey, System.StringComparison.Ordinal) ||
                   ConfigTranslations.IsLegacyRoleDescription(current);
        }

        /// <summary>
        /// Resolves role-specific single capital letters in brackets to the player's current key
        /// bindings. For Magnet it first fills the pull range.
        /// </summary>
        private static string BindKeys(string text, int id, SynoRioConfig c)
        {
            // This must come before the regex. The pattern only matches one capital letter between
            // brackets, so a multi-letter token like [PULL_RANGE] would otherwise stay in the
            // text.
            if (id == 12)
                text = text.Replace("[PULL_RANGE]", F(RoleTuning.MagnetPullRange.Value));
            // Each "[X]" holding one uppercase letter is looked up for the given role. A letter
            // with no mapping for that role is returned unchanged. For example, for Mage "[H]"
            // becomes "[" plus the heal key name plus "]", while "[C]" stays literally "[C]"
            // because Mage has no C mapping.
            return Regex.Replace(text, @"\[([A-Z])\]", match =>
            {
                char letter = match.Groups[1].Value[0];
                // Only ids 7, 9, 11 and 12 map any letter. Id 11 maps only C, id 9 maps C and F,
                // id 12 maps C, F, X and E, and id 7 maps six letters through separate when
                // guards. Any other role keeps all its letters literal.
                ConfigEntry<KeyCode> key = id switch
                {
                    9 => letter == 'C' ? c.ScoutKey : letter == 'F' ? c.ScoutPredatorKey : null,
                    11 when letter == 'C' => c.ChargeItemKey,
                    12 => letter switch
                    {
                        'C' => c.MagnetPullKey,
                        'F' => c.MagnetRetrieveKey,
                        'X' => c.MagnetCompressKey,
                        'E' => c.MagnetShotKey,
                        _ => null
                    },
                    7 when letter == 'M' => c.ShowSpellsKey,
                    7 when letter == 'H' => c.HealKey,
                    7 when letter == 'N' => c.StaminaKey,
                    7 when letter == 'J' => c.GodzillaKey,
                    7 when letter == 'K' => c.JumpKey,
                    7 when letter == 'O' => c.ShallNotPassKey,
                    _ => null
                };
                // match.Value is the whole bracketed text, so an unmapped letter keeps its
                // brackets. A mapped one is rebuilt with brackets around the localized key name.
                return key == null ? match.Value : "[" + K(key) + "]";
            });
        }

        /// <summary>
        /// Only the key names and the pull range are live in this text; every other number is fixed
        /// wording. No upgrades section is appended for this role.
        /// </summary>
        private static string Magnet(SynoRioConfig c)
        {
            // The compress key introduces two paragraphs, the X compression rules and the
            // hoverboard assembly. If that binding changes, both labels change together.
            return Stats(T(
                "Movement speed ×0.95; maximum stamina ×1.20; grab range ×1.30; stamina regeneration ×1.20. Held objects sway less.",
                "Скорость ×0,95; максимум выносливости ×1,20; дальность хвата ×1,30; восстановление выносливости ×1,20. Предметы в хвате меньше раскачиваются."))
                + Active(T(
                    "[" + K(c.MagnetPullKey) + "] Press to pull one object or a dead ally's head from up to " + F(RoleTuning.MagnetPullRange.Value) + " m. Hold the key to choose an outlined destination for small or medium cargo, then release it while aiming at a small or standard cart, a Hauler or a teammate. Hauler delivery accepts small objects and enemy orbs. Cargo hovers in front of a teammate for 5 seconds, then lowers gently. You can also redirect cargo already hovering in front of you. While the target flies and while it hovers in front of you, stamina drains with the Magnet Efficiency factor; the upper slots themselves cost no stamina. At zero stamina the effect resets. Magnetic Pull has no cooldown. Priceless junk — ordinary props without a price, detached parts and confirmed used medkits — occupies a small upper slot and automatically compresses into a small ball as soon as exactly 10 stamina is available; below 10 stamina it waits. Priced valuables keep their normal size and manual X compression. Cosmetic boxes count as large cargo. Pull them in front of you, send them to a teammate, or put them in the large cart. Floor planks, mine carts, fresh medkits, upgrades, weapons and shop equipment cannot be pulled or stored; objects in a cart or at extraction cannot be pulled. [" + K(c.MagnetRetrieveKey) + "] Retrieve the earliest stored upper-slot item or dead ally's head to the front; requires a free front position and a free beam. While the target flies to the front and while it hovers there, stamina drains with the Magnet Efficiency factor; the upper slots themselves cost no stamina. At zero stamina the target is released. A head occupies all upper slots like a medium item, a second head can only hang in front, and a head cannot be compressed into a ball. [" + K(c.MagnetCompressKey) + "] Compress the earliest eligible stored priced valuable into a steel ball for exactly 10 stamina, including a valuable whose current value is zero. X never picks priceless auto-junk. A small valuable leaves a small ball in its slot; a medium valuable becomes a large ball that blocks all three upper positions. Equipment, upgrades, fresh medkits, dead allies' heads, items in an ally's beam and the front position stay untouched. A failed attempt costs no stamina. [" + K(c.MagnetCompressKey) + "] Assemble a hoverboard from a large object flying toward you or held in front. Cosmetic boxes are excluded from crafting. Click its handle with an empty hand to get on or off. Grab the deck to stow the board in the inventory for this level. You can grab objects and weapons while riding. Hold Space to rise up to 2 m above the highest ground under the board, or Ctrl to descend. The board holds its altitude over lethal pits. The base drain is 2 stamina per second up to 10 km/h and rises linearly to 4 at 20 km/h and 6 at 30 km/h. Magnet Efficiency discounts riding and steel ball shots. [" + K(c.MagnetShotKey) + "] Press to charge for 0.5 s and fire the earliest ready ball straight along the camera direction with an empty normal beam. The base cost is 10 stamina for a small ball and 20 for a large ball. Holding does not fire, and cancelling before the shot keeps the ball and stamina. A small ball deals 50 base direct damage. A large ball deals 100 base direct damage and explodes on its first surface contact for 50 within the Banger blast radius, also damaging the Magnet. A normal ball knocks back and tumbles light and medium enemies; a large ball does the same to every enemy, with normal damage preserved. A wall hit shatters the ball with a break effect and impact sound. Each level of Magnet Power adds 10% of the ball's base direct damage.",
                    "[" + K(c.MagnetPullKey) + "] Нажмите, чтобы притянуть один предмет или голову мёртвого союзника с расстояния до " + F(RoleTuning.MagnetPullRange.Value) + " м. Удерживайте клавишу, чтобы выбрать подсвеченную цель для маленького или среднего груза. Отпустите клавишу над маленькой или обычной тележкой, Хаулером либо союзником. Хаулер принимает подачу маленьких предметов и шаров монстров. Перед союзником груз висит 5 секунд, затем плавно опускается. Так же можно перенаправить груз, который уже висит спереди. Пока цель летит и пока висит перед вами, выносливость расходуется с коэффициентом улучшения «Эффективность магнита»; верхние слоты сами выносливость не тратят. При нуле выносливости эффект сбрасывается. Притяжение можно повторить без перезарядки. Бесценный хлам — обычные предметы без цены, оторванные детали и подтверждённые использованные аптечки — занимает малый верхний слот и автоматически сжимается в малый шар, как только доступно ровно 10 выносливости; при меньшей выносливости он ждёт. Обычные ценности сохраняют прежний размер и ручное сжатие X. Коробки со скинами считаются крупным грузом. Их можно притянуть перед собой, отправить союзнику или в большую тележку. Доски, вагонетки, свежие аптечки, апгрейды, оружие и магазинное снаряжение нельзя притянуть или удержать; предметы в тележке и на сдаче тоже. [" + K(c.MagnetRetrieveKey) + "] Выдать вперёд самый ранний по порядку добавления предмет или голову мёртвого союзника с верхнего слота; нужны свободное место спереди и свободный луч. Пока цель летит к переду и пока висит перед вами, выносливость расходуется с коэффициентом «Эффективность магнита»; верхние слоты сами выносливость не тратят. При нуле выносливости цель отпускается. Голова занимает все верхние слоты как средний предмет, вторая голова может висеть только спереди; голову нельзя сжать в шар. [" + K(c.MagnetCompressKey) + "] Сжать самую раннюю подходящую ценность с верхнего слота в стальной шар за ровно 10 выносливости, включая ценность с нулевой текущей стоимостью. X никогда не выбирает бесценный авто-хлам. Малый ценный предмет оставляет малый шар; средний превращается в большой шар, блокирующий все три верхние позиции. Снаряжение, апгрейды, свежие аптечки, головы мёртвых союзников, предмет в луче союзника и содержимое передней позиции не трогаются. Неудачная попытка не тратит выносливость. [" + K(c.MagnetCompressKey) + "] Соберите ховерборд из крупного предмета, который летит к вам или висит спереди. Коробки со скинами исключены из сборки. Нажмите ЛКМ по ручке пустой рукой, чтобы встать на доску или сойти. Хватайте доску за платформу, чтобы убрать её в инвентарь до конца уровня. Во время езды можно хватать предметы и оружие. Пробел поднимает доску до 2 м над самой высокой точкой земли под ней. Ctrl опускает доску. Над смертельной ямой она держит высоту. Базовый расход до 10 км/ч составляет 2 выносливости в секунду, при 20 км/ч — 4, при 30 км/ч — 6. «Эффективность магнита» снижает расход на езду и выстрелы шарами. [" + K(c.MagnetShotKey) + "] Нажмите, чтобы заряжать 0,5 с и выпустить самый ранний готовый шар строго по направлению камеры. Нужен пустой обычный луч. Базовый расход выносливости составляет 10 за малый шар и 20 за большой. Удержание не стреляет, а отмена до выстрела сохраняет шар и выносливость. Базовый прямой урон малого шара — 50. Большой шар наносит 100 прямого урона и взрывается на первом контакте с поверхностью на 50 в радиусе взрыва Banger, задевая и самого Магнита. Обычный шар отбрасывает и опрокидывает лёгких и средних врагов, большой — любых; обычный урон при этом сохраняется. При попадании в стену шар разбивается с эффектом и звуком удара. Каждый уровень «Силы магнита» прибавляет 10% базового прямого урона шара."));
        }

        /// <summary>
        /// Speed and stamina multipliers come from lobby settings, and the dodge percentage comes
        /// from the dodge upgrade's base amount. [C] and [V] here are literal text and are not
        /// bound to configured keys.
        /// </summary>
        private static string Runner(SynoRioConfig c)
        {
            // Each multiplier is read once per language variant, because T receives both strings
            // already built.
            return Stats(T(
                "Grab strength ×0.9; grab beam range ×0.9; movement speed ×" + F(LobbySettings.Read(c.RunnerSpeedMultiplier)) + "; stamina ×" + F(LobbySettings.Read(c.RunnerStaminaMultiplier)) + "; crouching stamina recovery ×2. Base dodge chance " + B("SyvoLorRunnerDodge") + "% against any damage except death pits. Each successful dodge restores 20 stamina, up to the maximum. The death head has unlimited battery.",
                "Сила хвата ×0,9; дальность луча хвата ×0,9; скорость движения ×" + F(LobbySettings.Read(c.RunnerSpeedMultiplier)) + "; выносливость ×" + F(LobbySettings.Read(c.RunnerStaminaMultiplier)) + "; восстановление выносливости в присяде ×2. Базовый шанс уворота " + B("SyvoLorRunnerDodge") + "% от любого урона, кроме ямы. Каждый успешный уворот восстанавливает 20 выносливости, но не выше максимума. Заряд головы после смерти бесконечен."))
                + Active(T(
                    "[C] Transfer one stamina upgrade to speed; [V] transfer one speed upgrade to stamina. The source stat needs at least one upgrade. Below the stamina bar, [C] and [V] show your current purchased speed and stamina levels respectively; the values update after a transfer.",
                    "[C] Перенести улучшение выносливости в скорость; [V] — скорости в выносливость. Для переноса нужно хотя бы одно улучшение исходной характеристики. Под выносливостью строки [C] и [V] показывают текущие купленные уровни скорости и выносливости соответственно; значения обновляются после переноса."))
                + Upgrades(new[]{"SyvoLorRunnerDodge"});
        }

        /// <summary>
        /// Mixes LobbySettings reads (health, speed, regeneration) with RoleTuning values
        /// (visibility, protected-item limit). The armor percentage is the upgrade's base amount.
        /// </summary>
        private static string Tank(SynoRioConfig c)
        {
            // The regeneration amount and interval are interpolated directly instead of through F,
            // so they are not formatted with the "0.##" pattern or NumberCulture.
            return Stats(T(
                $"Health ×{F(LobbySettings.Read(c.TankHealthMultiplier))}; movement speed ×{F(LobbySettings.Read(c.TankSpeedMultiplier))}; enemy visual recognition speed ×{F(RoleTuning.TankVisibilityMultiplier.Value)}. Regenerates {LobbySettings.Read(c.TankPassiveRegenAmount)} HP every {LobbySettings.Read(c.TankPassiveRegenIntervalSeconds)} s. Base armor reduces damage by {B("SyvoLorTankArmor")}%. Resists forced knockdowns and stuns.",
                $"Здоровье ×{F(LobbySettings.Read(c.TankHealthMultiplier))}; скорость ×{F(LobbySettings.Read(c.TankSpeedMultiplier))}; скорость обнаружения врагами ×{F(RoleTuning.TankVisibilityMultiplier.Value)}. Восстанавливает {LobbySettings.Read(c.TankPassiveRegenAmount)} HP каждые {LobbySettings.Read(c.TankPassiveRegenIntervalSeconds)} с. Базовая броня снижает урон на {B("SyvoLorTankArmor")}%. Устойчив к принудительному опрокидыванию и оглушению."))
                + Active(T(
                    $"[C] Reinforce the held valuable with a transparent blue shell. Protection lasts indefinitely and does not depend on Tank Armor. Limit: {RoleTuning.TankProtectedItems.IntValue}. Pits still destroy items. Hold [F] to raise a vertical 1.5 × 2 m shield made from the middle of a Phase Bridge in front of you; it follows your aim and costs 10 stamina per second. It blocks incoming damage, explosions, beams, enemy effects and pulls from the protected side. Attacks can pass outward; the Tank's and allies' weapons pass through, while other physical interactions remain. No cooldown; ends on release or when stamina runs out.",
                    $"[C] Укрепить ценность в хвате прозрачной голубой оболочкой. Защита постоянна и не зависит от уровня Брони танка. Лимит: {RoleTuning.TankProtectedItems.IntValue}. Пропасть уничтожает предмет как обычно. Удерживайте [F], чтобы поднять перед собой вертикальный щит 1,5 × 2 м из средней части Фазового моста: он следует взгляду и тратит 10 выносливости в секунду. Он блокирует входящий урон, взрывы, лучи, вражеские эффекты и притягивание со стороны защиты. Атаки проходят наружу; оружие Танка и союзников проходит сквозь щит, остальные физические взаимодействия сохраняются. Без перезарядки; исчезает при отпускании клавиши или исчерпании выносливости."))
                + Upgrades(new[]{"SyvoLorTankArmor"});
        }

        /// <summary>
        /// Every value comes from RoleTuning. The pieces are, in order: stats, a reroll sentence
        /// appended to the stats, the C and F abilities, the Loaded Dice upgrade list, and a
        /// further Loaded Dice explanation appended after that list. The money-bag sentence is
        /// chosen from the current allow flag.
        /// </summary>
        private static string Gambler()
        {
            // The three weights are shown as integers separated by colons, e.g. 1:2:1. The text
            // itself states the all-zero case of one level.
            return Stats(T(
                $"Shots at yourself or allies heal with a base {F(RoleTuning.GamblerHealChance.Value)}% chance. Player upgrades give 0, 1 or 2 levels; base weights {RoleTuning.GamblerZeroWeight.IntValue}:{RoleTuning.GamblerOneWeight.IntValue}:{RoleTuning.GamblerTwoWeight.IntValue} (all zero gives 1 level). Weapon use has a base {F(RoleTuning.GamblerFreeShotChance.Value)}% chance to consume no charge and up to {F(RoleTuning.GamblerDoubleAmmoChance.Value)}% to consume double charge; otherwise it consumes one. With a Gambler on the team, the shopkeeper considers items for discounts without a limit. One standard discount is guaranteed per shop visit.",
                $"Выстрелы по себе и союзникам лечат с базовым шансом {F(RoleTuning.GamblerHealChance.Value)}%. Улучшения игрока дают 0, 1 или 2 уровня; базовые веса {RoleTuning.GamblerZeroWeight.IntValue}:{RoleTuning.GamblerOneWeight.IntValue}:{RoleTuning.GamblerTwoWeight.IntValue} (если все нулевые — 1 уровень). При использовании оружия базовый шанс не потратить заряд — {F(RoleTuning.GamblerFreeShotChance.Value)}%, потратить двойной заряд — до {F(RoleTuning.GamblerDoubleAmmoChance.Value)}%; иначе расходуется один заряд. Если в команде есть Лудоман, сторож рассматривает предметы на скидку без лимита. Один раз за посещение магазина гарантирована штатная скидка."))
                + T(" The team can reroll upgrades without burning out the stand. Each reroll costs $5,000 more than the last.", " Команда может делать рероллы апгрейдов без поломки автомата. Цена растёт на $5\u202F000 за попытку.")
                + Active(T($"[C] Roll D12. Faces 1–12 multiply current and original value by ×0.10 / ×0.20 / ×0.30 / ×0.40 / ×0.50 / ×0.60 / ×1.10 / ×1.20 / ×1.15 / ×1.50 / ×2.00 / ×3.00. Nearby players see an animated 3D die above the item, followed by the rolled face and multiplier. Red particles rise from the item for face 1, green for face 12. {(RoleTuning.GamblerAllowMoneyBag.BoolValue ? "Money bags are allowed." : "Money bags are excluded.")} Once per item. Cooldown {F(RoleTuning.GamblerValueCooldown.Value)} s.\n[F] Roll up to {RoleTuning.GamblerRollLimit.IntValue} times per level. All players see the D12 and result at the top of the screen: 1 — a spare life, if any, is spent first. Solo restores HP in place, a party revives in the truck. Without one, solo restarts the level with 1 HP and a party dies. 2 — nearest extraction quota ×2. 3 — your negative C rolls shatter unprotected value until level end. 4 — all purchased upgrade bonuses ×0.5 until level end. 5 — C cooldown ×2 until level end. 6 — lose 10% of max HP; if survived, reroll F automatically without spending another manual roll. 7 — all players gain +25% sprint until level end. 8 — restore full HP to all living players; dead players stay dead. 9 — +1 extra life with revival in the truck. 10 — all purchased upgrade bonuses ×2 until level end. 11 — an indestructible money bag worth two extraction quotas in front of you. 12 — a cosmetic item of random available rarity in front of you. Purchased upgrade levels stay the same.",
                    $"[C] Бросить D12. Грани 1–12 умножают текущую и исходную стоимость на ×0.10 / ×0.20 / ×0.30 / ×0.40 / ×0.50 / ×0.60 / ×1.10 / ×1.20 / ×1.15 / ×1.50 / ×2.00 / ×3.00. Игроки поблизости видят анимированный 3D-кубик над предметом, а затем выпавшую грань и множитель. При выпадении 1 от предмета поднимаются красные частицы, при 12 — зелёные. {(RoleTuning.GamblerAllowMoneyBag.BoolValue ? "Мешки с деньгами разрешены." : "Мешки с деньгами исключены.")} Один раз на предмет. Перезарядка {F(RoleTuning.GamblerValueCooldown.Value)} с.\n[F] Бросить кубик до {RoleTuning.GamblerRollLimit.IntValue} раз за уровень. Все игроки видят D12 и результат вверху экрана: 1 — запасная жизнь, если есть, тратится первой. В одиночку HP восстанавливается на месте, в партии — возрождение в машине. Без неё в одиночку уровень перезапускается с 1 HP, в партии — смерть. 2 — ближайшая сдача ×2. 3 — ваши негативные броски C разбивают незащищённую ценность до конца уровня. 4 — все бонусы купленных улучшений ×0,5 до конца уровня. 5 — КД способности C ×2 до конца уровня. 6 — −10% максимального HP; при выживании автоматический переброс F без траты ещё одного ручного броска. 7 — всем игрокам +25% спринта до конца уровня. 8 — полное HP всем живым игрокам; погибшие не возрождаются. 9 — +1 дополнительная жизнь с возрождением в машине. 10 — все бонусы купленных улучшений ×2 до конца уровня. 11 — неразрушимый мешок на две квоты сдачи перед вами. 12 — косметический предмет случайной доступной редкости перед вами. Купленные уровни апгрейдов сохраняются."))
                + Upgrades(new[]{"SyvoLorLoadedDice"})
                + T("\nLoaded Dice. For C and F, faces 7–12 start at 50% as a group. Each level adds 3 percentage points to that group and subtracts 3 from faces 1–6. Faces within each group are equally likely. Maximum 5 levels: +15 percentage points in total (65%). A separate configurable bonus affects healing, 2/0 upgrade levels, saved/double weapon charge and the shopkeeper’s positive verdict for the Gambler’s item. The chance of 1 upgrade level is unchanged. Chances are limited to 0–100%. While ×2 is active, C and F rolls add another 2 percentage points per active Loaded Dice level (75% at five levels). While ×0.5 is active, the rank's group addition is halved (57.5% at five levels). The Loaded Dice rank itself stays unchanged and capped at 5.",
                    "\nПодкрученные кости. Для C и F грани 7–12 имеют общий начальный шанс 50%. Каждый уровень добавляет группе 3 п. п. и отнимает 3 п. п. у граней 1–6. Внутри каждой группы грани равновероятны. Максимум 5 уровней: всего +15 п. п. (65%). Отдельная настраиваемая прибавка действует на лечение, 2/0 уровня улучшения, экономию/двойной расход заряда и положительный вердикт сторожа для предмета Лудомана. Вероятность получить 1 уровень не меняется. Шансы ограничены диапазоном 0–100%. Пока действует ×2, броски C и F получают ещё 2 п. п. за уровень «Подкрученных костей» (75% на 5 уровнях). Пока действует ×0,5, добавка ранга к группе уменьшается вдвое (57,5% на 5 уровнях). Сам уровень «Подкрученных костей» не меняется и ограничен 5.");
        }

        /// <summary>
        /// Strength, stamina and jump values come from lobby settings. Inspiration radius, levels,
        /// duration and cooldown come from RoleTuning. The carrying capacity in kilograms is the
        /// loader upgrade's base amount.
        /// </summary>
        private static string Strongman(SynoRioConfig c)
        {
            return Stats(T(
                $"Grab strength ×{F(LobbySettings.Read(c.StrongmanStrengthMultiplier))} +{F(LobbySettings.Read(c.StrongmanStrengthBonus))}; grab beam range ×0.9; stamina +{LobbySettings.Read(c.StrongmanStaminaBonus)}; jump force +{F(LobbySettings.Read(c.StrongmanJumpForceBonus))}; enemy visual recognition speed ×{F(RoleTuning.StrongmanVisibilityMultiplier.Value)}; enemy grab fatigue accumulates at {F(RoleTuning.EnemyGrabFatiguePercent.Value)}% speed. This role adds no extra jumps.",
                $"Сила хвата ×{F(LobbySettings.Read(c.StrongmanStrengthMultiplier))} +{F(LobbySettings.Read(c.StrongmanStrengthBonus))}; дальность луча хвата ×0,9; выносливость +{LobbySettings.Read(c.StrongmanStaminaBonus)}; сила прыжка +{F(LobbySettings.Read(c.StrongmanJumpForceBonus))}; скорость обнаружения врагами ×{F(RoleTuning.StrongmanVisibilityMultiplier.Value)}; усталость хвата врагов растёт со скоростью {F(RoleTuning.EnemyGrabFatiguePercent.Value)}% от обычной. Роль не даёт дополнительных прыжков."))
                + Active(T(
                    $"[C] Inspiration gives living players within {F(RoleTuning.InspirationRadius.Value)} m +{RoleTuning.InspirationLevels.IntValue} grab-strength levels for {F(RoleTuning.InspirationDuration.Value)} s, followed by a {F(RoleTuning.InspirationCooldown.Value)} s cooldown. Use a free inventory slot key to store a held eligible object; use that key with an empty beam to retrieve it. Base total capacity {B("SyvoLorStrongmanLoader")} kg.",
                    $"[C] «Вдохновение» даёт живым игрокам в радиусе {F(RoleTuning.InspirationRadius.Value)} м +{RoleTuning.InspirationLevels.IntValue} уровней силы хвата на {F(RoleTuning.InspirationDuration.Value)} с, затем начинается перезарядка {F(RoleTuning.InspirationCooldown.Value)} с. Клавиша свободной ячейки убирает подходящий предмет из хвата; с пустым лучом возвращает его. Базовый общий лимит {B("SyvoLorStrongmanLoader")} кг."))
                + Upgrades(new[]{"SyvoLorStrongmanLoader"});
        }

        /// <summary>
        /// Stat bonuses come from lobby settings, and Rush damage is the upgrade's base amount. The
        /// Rush unlock levels are appended after the upgrade list. Because that sentence starts
        /// with a space and no newline, it continues the last upgrade line.
        /// </summary>
        private static string Athlete(SynoRioConfig c)
        {
            return Stats(T(
                $"Grab strength ×{F(LobbySettings.Read(c.AthleticStrengthMultiplier))}; stamina +{LobbySettings.Read(c.AthleticStaminaBonus)}; jump force +{F(LobbySettings.Read(c.AthleticJumpForceBonus))}; extra mid-air jumps {LobbySettings.Read(c.AthleticExtraJumps)}, stacking with purchased jumps. Tumble Launch and Tumble Climb gain 2 levels each. Purchased levels count ×1.5. Sprinting while holding a dead ally's head costs no stamina. Rush damages, stuns and knocks back enemies on sprint contact (base damage {B("SyvoLorAthleteRush")}). Each successful hit adds 25 percentage points of normal moon fatigue, reduced by 2 points per Rush upgrade level.",
                $"Сила хвата ×{F(LobbySettings.Read(c.AthleticStrengthMultiplier))}; выносливость +{LobbySettings.Read(c.AthleticStaminaBonus)}; сила прыжка +{F(LobbySettings.Read(c.AthleticJumpForceBonus))}; дополнительных прыжков в воздухе {LobbySettings.Read(c.AthleticExtraJumps)}, складываются с купленными. «Кувырок в прыжке» и «Карабкание при кувырке» получают по 2 уровня. Купленные уровни считаются с множителем ×1,5. Бег с головой мёртвого союзника не тратит выносливость. «Набег» при столкновении на бегу наносит урон, оглушает и отбрасывает врагов (базовый урон {B("SyvoLorAthleteRush")}). Каждое успешное сбивание добавляет 25 п. п. штатной лунной усталости, на 2 п. п. меньше за каждый уровень «Набега»."))
                + Active(T("While airborne next to a wall, jump repeatedly for 5 stamina per wall jump. Melee attacks deal double damage with all weapons except the whip. After a hit that would drain charge, spend 10 stamina and pause recovery as when sprinting. With less than 10 stamina, the weapon spends charge. [C] - Second Wind costs 10 HP, fully restores stamina and gives +50% sprint speed for 10 s. Use it again as soon as the boost ends.",
                    "В воздухе вплотную к стене можно прыгать сколько угодно за 5 выносливости за прыжок. Оружие ближнего боя, кроме кнута, наносит двойной урон. После попадания, которое расходует заряд, тратится 10 выносливости с паузой восстановления как после бега. Если выносливости меньше 10, тратится заряд. [C] - «Второе дыхание» тратит 10 HP, полностью восстанавливает выносливость и даёт +50% к скорости бега на 10 с. Доступно снова сразу после окончания ускорения."))
                + Upgrades(new[]{"SyvoLorAthleteRush"}) + T($" Medium enemies unlock at level {RoleTuning.RushMediumLevel.IntValue}, heavy enemies at {RoleTuning.RushHeavyLevel.IntValue}.", $" Средние враги доступны с уровня {RoleTuning.RushMediumLevel.IntValue}, тяжёлые — с {RoleTuning.RushHeavyLevel.IntValue}.");
        }

        /// <summary>
        /// Spell keys are inserted with K directly, so they show current bindings without BindKeys.
        /// The heal radius is a fixed 3 passed through F so it formats like the other numbers.
        /// Staff costs come from RoleUpgradeSettings.
        /// </summary>
        private static string Mage(SynoRioConfig c)
        {
            return Stats(T(
                $"Health {F(RoleTuning.MageHealthPercent.Value)}%; stamina {F(RoleTuning.MageStaminaPercent.Value)}%; maximum mana {LobbySettings.Read(c.MageMaxMana)}. Mana regenerates; base interval {F(RoleTuning.MageRegenSeconds.Value)} s. Shop staff shots cost {RoleUpgradeSettings.MageStaffManaCost} mana, or {RoleUpgradeSettings.MageStaffChargeCost} battery charges if mana is insufficient.",
                $"Здоровье {F(RoleTuning.MageHealthPercent.Value)}%; выносливость {F(RoleTuning.MageStaminaPercent.Value)}%; максимум маны {LobbySettings.Read(c.MageMaxMana)}. Мана восстанавливается; базовый интервал {F(RoleTuning.MageRegenSeconds.Value)} с. Выстрел магазинного посоха стоит {RoleUpgradeSettings.MageStaffManaCost} маны, а при её нехватке — {RoleUpgradeSettings.MageStaffChargeCost} заряда батареи."))
                + Active(T(
                    $"[{K(c.ShowSpellsKey)}] spell list. Hold [{K(c.HealKey)}] for a healing cloud around the Mage, visible to the Mage. Every 0.4 s it restores {LobbySettings.Read(c.MageHealAmount)} HP to each living player within {F(3f)} m, including the Mage. Each tick costs 1 mana regardless of player count. [{K(c.StaminaKey)}] restore stamina (3); hold [{K(c.GodzillaKey)}] for Godzilla beam: 25 damage 3 times per second, 1 mana per attack tick even on a miss, regardless of targets; [{K(c.JumpKey)}] cast zero gravity on yourself: tumble, gain wings and fly in the direction you look for the staff's normal effect duration (4 mana); [{K(c.ShallNotPassKey)}] You Shall Not Pass! plays the full 7-second voice line from the Mage; at 5 seconds, all monsters within 10 m take 10 damage and are knocked away from the Mage as by the propulsion pistol, regardless of size. The Mage takes 10 damage per monster actually hit, without knockback (5 mana; no separate cooldown).",
                    $"[{K(c.ShowSpellsKey)}] список заклинаний. Удерживайте [{K(c.HealKey)}] для видимого Магу облака лечения вокруг него. Каждые 0,4 с оно восстанавливает по {LobbySettings.Read(c.MageHealAmount)} HP каждому живому игроку в радиусе {F(3f)} м, включая Мага. Тик стоит 1 ману независимо от числа игроков. [{K(c.StaminaKey)}] восстановление выносливости (3); удерживайте [{K(c.GodzillaKey)}] для луча «Годзилла»: 25 урона 3 раза в секунду, 1 мана за тик атаки даже при промахе, независимо от числа целей; [{K(c.JumpKey)}] невесомость на себя: кувырок, крылья и полёт по направлению взгляда на время штатного эффекта посоха (4 маны); [{K(c.ShallNotPassKey)}] «Ты не пройдешь!» воспроизводит от Мага всю 7-секундную реплику; на 5-й секунде все монстры в радиусе 10 м получают 10 урона и отлетают от Мага как от пропульсионного пистолета независимо от размера. Маг получает 10 урона за каждого реально задетого монстра, без собственного отбрасывания (5 единиц маны; отдельного кулдауна нет)."))
                + Upgrades(new[]{"ManaRegeneration"});
        }

        /// <summary>
        /// Soul capacity and revival figures come from ReaperManager. The post-death heal of 10 and
        /// revive cost of 30 are constants interpolated as written, and the base radius is the
        /// lobby setting, not the effective radius Intro may show.
        /// </summary>
        private static string Reaper(SynoRioConfig c)
        {
            return Stats(T(
                $"Health ×{F(LobbySettings.Read(c.ReaperHealthMultiplier))}; grab strength ×0.8. Enemy deaths within the vampirism radius grant one soul up to {ReaperManager.SoulCapacity} and heal the living Reaper by {LobbySettings.Read(c.ReaperHealAmountPerKill)} HP, subject to a {LobbySettings.Read(c.ReaperBuffCooldownFrames)}-frame healing cooldown. Base radius {F(LobbySettings.Read(c.ReaperVampirismRadius))} m. After death, collect souls around your own head within half the effective radius. Enemy-dropped orbs cannot break while held in a living Reaper's grab beam. Souls persist throughout the run, including after loading the save.",
                $"Здоровье ×{F(LobbySettings.Read(c.ReaperHealthMultiplier))}; сила хвата ×0,8. Смерть врага в радиусе вампиризма даёт одну душу (максимум {ReaperManager.SoulCapacity}) и восстанавливает живому Жнецу {LobbySettings.Read(c.ReaperHealAmountPerKill)} HP; между срабатываниями лечения проходит {LobbySettings.Read(c.ReaperBuffCooldownFrames)} кадров. Базовый радиус {F(LobbySettings.Read(c.ReaperVampirismRadius))} м. После смерти души собираются от своей головы в половине эффективного радиуса. Сферы из врагов защищены от поломки, пока живой Жнец удерживает их лучом. Души сохраняются весь забег, включая продолжение сохранённой игры."))
                + Active(T(
                    $"[C] While alive, hold a dead ally's head to revive them with {ReaperManager.RevivalHealth} HP. Requires {ReaperManager.RevivalSoulRequirement} souls and spends {ReaperManager.RevivalSoulCost}. [F] While alive, summon five allied pumpkin gnomes for five souls. Each has 10 HP and deals 10 damage. Holding an enemy orb consumes it on a successful summon and grants all five a white aura. Their HP and damage equal the orb's current value divided by 100, rounded down and limited to 1–50. At most five gnomes target the same monster. The host can change the shared cap of 10 living gnomes and the default lifetime of 120 seconds. Summoning requires five free slots. Each gnome that survives its full lifetime refunds one soul. Supported monsters retaliate after being hit. Normal attacks and area effects damage every gnome they hit. Gnome deaths grant no souls or healing. After death, once your head is active: [F] heals all injured living teammates within half the effective collection radius from the head by {10} HP for 1 soul total per use; [V] revives the Reaper at full HP for {30} souls. Both abilities work in any spectator mode, including during the death animation.",
                    $"[C] Живым удерживать голову погибшего союзника, чтобы воскресить его с {ReaperManager.RevivalHealth} HP. Нужно душ: {ReaperManager.RevivalSoulRequirement}; расход: {ReaperManager.RevivalSoulCost}. [F] При жизни призывает пять союзных тыквенных гномов за пять душ. У каждого 10 HP и 10 урона. При успешном призыве сфера монстра в захвате расходуется, а все пять гномов получают белую ауру. Их HP и урон равны текущей цене сферы, делённой на 100 с округлением вниз и пределами 1–50. Одного монстра атакуют максимум пять гномов. Хост может изменить общий лимит в 10 живых гномов и стандартное время жизни в 120 секунд. Для призыва нужно пять свободных мест. Каждый гном, доживший до конца срока, возвращает одну душу. Поддерживаемые монстры отвечают после удара гнома. Штатные атаки и эффекты по области наносят урон всем задетым гномам. Гибель гнома не даёт душ и лечения. После смерти, когда голова активна: [F] лечит всех раненых живых союзников в половине эффективного радиуса сбора от головы на {10} HP за 1 душу всего за применение; [V] воскрешает Жнеца с полным здоровьем за {30} душ. Обе способности доступны в любом режиме наблюдения, включая анимацию смерти."))
                + Upgrades(new[]{"SyvoLorVampirismAura"});
        }

        /// <summary>
        /// Both ability keys are inserted from the current bindings. The two cooldowns come from
        /// lobby settings and are interpolated without F.
        /// </summary>
        private static string Scout(SynoRioConfig c)
        {
            return Stats(T(
                "Stamina ×" + F(LobbySettings.Read(c.ScoutStaminaMultiplier)) + "; stamina recovery ×" + F(LobbySettings.Read(c.ScoutSprintRechargeMultiplier)) + ". The map shows the count and current total value of remaining valuables.",
                "Выносливость ×" + F(LobbySettings.Read(c.ScoutStaminaMultiplier)) + "; восстановление выносливости ×" + F(LobbySettings.Read(c.ScoutSprintRechargeMultiplier)) + ". На карте видны количество и общая текущая стоимость оставшихся ценностей."))
                + Active(T(
                    $"[{K(c.ScoutKey)}] Sensor marks newly found valuables on the team map. Faint corner markers on valuables and outlines on cosmetic crates stay until any player grabs the item. Items in a cart or extraction zone are skipped. Base cooldown {LobbySettings.Read(c.ScoutSensorCooldownSeconds)} s. [{K(c.ScoutPredatorKey)}] Predator Sense colors the hidden parts of nearby enemies red and marks distant enemies with dots for 60 s. The Scout and allies see enemies as red dots on their maps. Its {LobbySettings.Read(c.ScoutAbilityCooldownSeconds)} s base cooldown starts afterward. Both cooldowns are set by the host.",
                    $"[{K(c.ScoutKey)}] Сенсор отмечает новые ценности на карте команды. Бледные уголки вокруг ценностей и контуры скинов держатся до первого захвата любым игроком. Предметы в тележке и зоне сдачи пропускаются. Базовый кулдаун {LobbySettings.Read(c.ScoutSensorCooldownSeconds)} с. [{K(c.ScoutPredatorKey)}] Чутьё хищника на 60 с подсвечивает красным скрытые части ближайших врагов и отмечает дальних точками. Скаут и союзники видят врагов красными точками на карте. Затем начинается базовый кулдаун {LobbySettings.Read(c.ScoutAbilityCooldownSeconds)} с. Оба кулдауна задаёт хост."))
                + Upgrades(new[]{"ScoutCooldownReduction"});
        }

        /// <summary>
        /// Takes no config. It uses UpgradeText instead of Upgrades because there is no role
        /// upgrade id to list, and the bonus percentage comes from RoleTuning.
        /// </summary>
        private static string Regular()
        {
            return Stats(T("No starting stat changes.", "Начальные характеристики не изменяются."))
                + Active(T("No active abilities.", "Активных способностей нет."))
                + UpgradeText(T("Stat upgrade bonuses are " + F(RoleTuning.RegularUpgradeBonus.Value) + "% stronger. Extra jumps are rounded down.",
                    "Бонусы улучшений характеристик усилены на " + F(RoleTuning.RegularUpgradeBonus.Value) + "%. Дополнительные прыжки округляются вниз.")
                    + T(" No separate role upgrades in the shop.", " Отдельных ролевых улучшений в магазине нет."));
        }

        /// <summary>
        /// Charging speed and repair percentage are the base amounts of two separate upgrades,
        /// which Upgrades lists on separate lines. The stamina return and repair cost come from
        /// lobby settings.
        /// </summary>
        private static string Engineer(SynoRioConfig c)
        {
            return Stats(T(
                $"Equipped batteries recharge at a base {B("SyvoLorEngineerCharging")}% of truck station speed. Sacrificed maximum stamina returns by {LobbySettings.Read(c.EngineerStaminaRestoreAmount)} every {LobbySettings.Read(c.EngineerStaminaRestoreIntervalSeconds)} s. While driving a standard vehicle, collisions deal ×3 damage to enemies.",
                $"Батареи в ячейках заряжаются с базовой скоростью {B("SyvoLorEngineerCharging")}% от станции грузовика. Потраченный максимум выносливости возвращается по {LobbySettings.Read(c.EngineerStaminaRestoreAmount)} каждые {LobbySettings.Read(c.EngineerStaminaRestoreIntervalSeconds)} с. За рулём штатного транспорта наносит врагам ×3 урона при таране."))
                + Active(T(
                    $"[{K(c.ChargeItemKey)}] Repair a held valuable: restore a base {B("SyvoLorEngineerRepair")}% of its original value for {LobbySettings.Read(c.EngineerChargeStaminaCost)} maximum stamina.",
                    $"[{K(c.ChargeItemKey)}] Починить ценность в хвате: восстановить базовые {B("SyvoLorEngineerRepair")}% исходной стоимости за {LobbySettings.Read(c.EngineerChargeStaminaCost)} максимальной выносливости."))
                + Upgrades(new[]{"SyvoLorEngineerRepair","SyvoLorEngineerCharging"});
        }

        /// <summary>
        /// Has no leading newline because Describe already inserts the blank line before the
        /// details. The &lt;b&gt; tags are rich-text markup for the UI that shows the text.
        /// </summary>
        private static string Stats(string value) => T("<b>Stats and passives</b>\n", "<b>Характеристики и пассивные способности</b>\n") + value;
        /// <summary>
        /// Starts with a blank line so the abilities header is separated from the stats text before
        /// it.
        /// </summary>
        private static string Active(string value) => T("\n\n<b>Abilities</b>\n", "\n\n<b>Активные способности</b>\n") + value;

        /// <summary>
        /// Produces the same header as Upgrades but takes free text instead of upgrade ids.
        /// </summary>
        private static string UpgradeText(string value) => T("\n\n<b>Upgrades</b>\n", "\n\n<b>Улучшения</b>\n") + value;
        /// <summary>
        /// Writes the header, then one line per id formatted "Name: description". For the
        /// Engineer's two ids, the second entry starts after a single newline.
        /// </summary>
        private static string Upgrades(params string[] ids)
        {
            string text = T("\n\n<b>Upgrades</b>\n", "\n\n<b>Улучшения</b>\n");
            for (int index = 0; index < ids.Length; index++)
            {
                // A newline goes before every entry except the first, so the header's trailing
                // newline is not doubled.
                if (index > 0) text += "\n";
                string id = ids[index];
                // Multi-line upgrade descriptions are flattened so each upgrade takes one line.
                // For example, "Line A\nLine B" becomes "Line A · Line B".
                text += UpgradePresentation.Name(id) + ": " + UpgradeDescription(id).Replace("\n", " · ");
                // A disabled upgrade is still listed, but with a localized marker after its
                // description.
                if (!RoleUpgradeSettings.Enabled(id)) text += T(" (disabled)", " (отключено)");
            }
            return text;
        }

        /// <summary>
        /// Thin pass-through, so other code gets exactly the upgrade text this class shows in its
        /// upgrade lists.
        /// </summary>
        internal static string UpgradeDescription(string id)
        {
            return UpgradePresentation.Description(id);
        }

        /// <summary>
        /// "0.##" keeps at most two decimals and drops trailing zeros: 1.5 gives "1.5", 2 gives
        /// "2", and 0.333 gives "0.33". The decimal separator comes from NumberCulture.
        /// </summary>
        private static string F(float value) =>
            value.ToString("0.##", ModLocalization.NumberCulture);

        /// <summary>
        /// Formats the base amount of the given upgrade id with F. For example, a base amount of 15
        /// gives "15".
        /// </summary>
        private static string B(string id) => F(RoleUpgradeSettings.BaseAmount(id));

        /// <summary>
        /// Reads the binding when called, so a rebound key shows up on the next Describe call.
        /// </summary>
        private static string K(ConfigEntry<KeyCode> key) => ModLocalization.Key(key.Value);
    }
}
