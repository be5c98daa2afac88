/*
 * Adds role-specific text to the game HUD for the local player through two Harmony postfixes.
 * RoleMapStatsHud runs after MapToolController.Update and, while the map tool is active, shows a
 * panel of the role's upgrade-derived passive stats on the root canvas of StatsUI. That panel's
 * text is rebuilt at most four times a second. RoleStaminaHud runs after EnergyUI.Update and
 * places a rich-text label under the stamina text listing the role's resource and ability keys
 * with their cooldown or active state. It also records that label's screen position so
 * DrawDeadReaper can draw a dead Reaper's abilities with IMGUI near the same spot. Each created
 * label gets a lifetime component that destroys it once the UI it copies from is destroyed.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using System;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace SynoRio.Roles.Patches
{
    /// <summary>
    /// All state is static, so one map stats panel exists at a time; it is rebuilt whenever
    /// StatsUI.instance turns into a different object.
    /// </summary>
    internal static class RoleMapStatsHud
    {
        /// <summary>
        /// The StatsUI the current label was built from; a mismatch with StatsUI.instance makes
        /// UpdateHud call Create again.
        /// </summary>
        static StatsUI owner;
        static TMPro.TextMeshProUGUI label;
        /// <summary>
        /// Unscaled time before which the text is not rebuilt; Hide and Create reset it to 0 so the
        /// next visible frame rebuilds the text at once.
        /// </summary>
        static float nextRefresh;

        [HarmonyPostfix, HarmonyPatch(typeof(MapToolController), "Update")]
        static void UpdateHud(MapToolController __instance)
        {
            // The postfix fires for every MapToolController, so this keeps the work to the
            // singleton and to once per frame.
            if (__instance != MapToolController.instance) return;
            var player = PlayerAvatar.instance;
            var stats = StatsUI.instance;
            // The panel is hidden when the map tool is inactive, the local player is missing or
            // dead, StatsUI or RunManager is absent, a restart is running or a menu level is
            // loaded.
            if (!__instance.Active || !RoleGameplayRelay.Alive(player) || stats == null ||
                RunManager.instance == null ||
                RunManager.instance.restarting || SemiFunc.MenuLevel())
            {
                Hide();
                return;
            }

            // A missing role manager counts as None; None and Regular have no role skill to show.
            var role = Sender.manager?.LocalRole ?? RoleId.None;
            if (role == RoleId.None || role == RoleId.Regular)
            {
                Hide();
                return;
            }

            // The label borrows font, material, size, colour and layer from the StatsUI text and
            // is parented to that text's root canvas, so both must exist.
            var source = stats.GetComponent<TMPro.TextMeshProUGUI>();
            var canvas = source != null ? source.canvas : null;
            if (source == null || canvas == null)
            {
                Hide();
                return;
            }
            // Create destroys any earlier label before building a new one, so switching StatsUI
            // never leaves two panels.
            if (label == null || owner != stats) Create(stats, source, canvas.rootCanvas);
            if (label == null) return;
            // Re-enabled on every visible frame, even when the text is not rebuilt, which undoes
            // any earlier Hide.
            label.enabled = true;
            if (Time.unscaledTime < nextRefresh) return;
            // 1f/4f is 0.25 s: a rebuild at t = 10.0 means the next one comes no sooner than t =
            // 10.25, so at most four rebuilds a second.
            nextRefresh = Time.unscaledTime + 1f / 4f;
            var text = BuildText(player, role);
            // Assigning the text only when it differs avoids needless TextMeshPro mesh rebuilds.
            if (label.text != text) label.text = text;
        }

        /// <summary>
        /// Builds the panel label with anchors given as fractions of the root canvas, so it fills
        /// the box from 77.5% to 94.1% of the width and 64.6% to 83.1% of the height at any
        /// resolution.
        /// </summary>
        static void Create(StatsUI stats, TMPro.TextMeshProUGUI source,
            Canvas canvas)
        {
            if (label != null) UnityEngine.Object.Destroy(label.gameObject);
            owner = stats;
            var go = new GameObject("SyvoLor Map Stats", typeof(RectTransform));
            go.layer = source.gameObject.layer;
            label = go.AddComponent<TMPro.TextMeshProUGUI>();
            var rect = label.rectTransform;
            rect.SetParent(canvas.transform, false);
            rect.anchorMin = new Vector2(0.775f, 0.646f);
            rect.anchorMax = new Vector2(0.941f, 0.831f);
            // Zero offsets make the rect match the anchor box exactly.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            label.font = source.font;
            label.fontSharedMaterial = source.fontSharedMaterial;
            // Auto-sizing lets the text shrink from 0.8 to 0.32 of the source size to fit the box;
            // with a source of 30 that range is 24 down to 9.6. Truncate then cuts off whatever
            // still does not fit.
            label.fontSize = source.fontSize * 0.8f;
            label.enableAutoSizing = true;
            label.fontSizeMin = source.fontSize * 0.32f;
            label.fontSizeMax = source.fontSize * 0.8f;
            var color = source.color;
            // Alpha is forced to 1 so the panel stays opaque even if the source text is faded.
            color.a = 1f;
            label.color = color;
            label.alignment = TMPro.TextAlignmentOptions.TopLeft;
            label.enableWordWrapping = true;
            label.overflowMode = TMPro.TextOverflowModes.Truncate;
            label.raycastTarget = false;
            // Parented to the canvas rather than to StatsUI, the label would otherwise outlive it;
            // the lifetime component destroys it when that StatsUI goes.
            go.AddComponent<RoleMapStatsHudLifetime>().Initialize(stats);
            ModLocalization.EnsureCyrillicFallback(label); nextRefresh = 0f;
        }
        /// <summary>
        /// Only disables the label; the object is kept for reuse.
        /// </summary>
        static void Hide()
        {
            if (label != null) label.enabled = false;
            nextRefresh = 0f;
        }
        /// <summary>
        /// Up to two decimals with trailing zeros dropped, using the mod's number culture: 1.256
        /// gives "1.26", 12.5 gives "12.5", 3 gives "3".
        /// </summary>
        static string Number(float value) => value.ToString("0.##",
            ModLocalization.NumberCulture);
        static string T(string en, string ru) => ModLocalization.Text(en, ru);
        static string Unit(string en, string ru) => " " + T(en, ru);
        /// <summary>
        /// Gives "current/max", plus ", off" when the upgrade is disabled in settings, for example
        /// "2/5" or "2/5, off".
        /// </summary>
        static string Level(PlayerAvatar player, string id) =>
            $"{RoleUpgradeSettings.Level(player, id)}/" +
            $"{RoleUpgradeSettings.Maximum(id)}" +
            (RoleUpgradeSettings.Enabled(id) ? string.Empty :
                ", " + T("off", "выкл."));
        /// <summary>
        /// Produces, for example, "Dodge  15%  (lv 2/5)", with the level part drawn at 75% size.
        /// </summary>
        static string Line(PlayerAvatar player, string id, string name, string value) =>
            name + "  " + value + "  <size=75%>(" + T("lv", "ур.") + " " +
            Level(player, id) + ")</size>";
        /// <summary>
        /// Each case reads its values by the string id that RoleUpgradeSettings is keyed on, and
        /// that id also picks which level Line shows. Roles without a case get an empty string,
        /// which leaves the panel blank.
        /// </summary>
        static string BuildText(PlayerAvatar player, RoleId role)
        {
            var text = "<b>" + T("ROLE SKILL", "НАВЫК РОЛИ") + "</b>\n";
            var c = Unit("s", "с");
            string id;
            switch (role)
            {
                case RoleId.Gambler:
                    id = "SyvoLorLoadedDice"; return text +
                        Line(player, id, T("Good outcome chance",
                            "Шанс хорошего исхода"),
                            "+" + Number(RoleGameplayRelay.GamblerLuck(player)) + "%");
                case RoleId.Runner:
                    // Capped at 100 so the shown dodge chance never exceeds 100% however high the
                    // upgrade total goes.
                    id = "SyvoLorRunnerDodge"; return text +
                        Line(player, id, T("Dodge", "Уворот"),
                            Number(Mathf.Min(100f,
                                RoleUpgradeSettings.Total(player, id))) + "%");
                case RoleId.Tank:
                    // The reduction is capped at 100% in the same way.
                    id = "SyvoLorTankArmor"; return text +
                        Line(player, id, T("Damage reduction", "Снижение урона"),
                            Number(Mathf.Min(100f,
                                RoleUpgradeSettings.Total(player, id))) + "%");
                case RoleId.Strongman:
                    id = "SyvoLorStrongmanLoader"; return text +
                        Line(player, id, T("Cargo limit", "Лимит груза"),
                            Number(RoleUpgradeSettings.Total(player, id)) +
                            Unit("kg", "кг"));
                case RoleId.Athlete:
                    // Rush damage is the base amount plus the level bonus, rounded. Stun and
                    // knockback grow linearly with level from RoleTuning: with a base stun of 1 s,
                    // 0.5 s per level and level 2, the stun shows as 2 s.
                    id = "SyvoLorAthleteRush"; var level =
                        RoleUpgradeSettings.Level(player, id);
                    var bonus = RoleUpgradeSettings.Bonus(player, id); return text +
                        Line(player, id, T("Rush damage", "Урон набега"),
                            Mathf.RoundToInt(RoleUpgradeSettings.BaseAmount(id) +
                                bonus).ToString()) + "\n" +
                        T("Stun", "Оглушение") + "  " + Number(
                            RoleTuning.RushBaseStun.Value +
                            RoleTuning.RushStunPerLevel.Value * level) + c + "\n" +
                        T("Horizontal knockback", "Гориз. отбрасывание") + "  " +
                        Number(RoleTuning.RushBaseKnockback.Value +
                            level * RoleTuning.RushKnockbackPerLevel.Value) +
                        Unit("m/s", "м/с") + "\n" +
                        T("Fatigue per hit", "Усталость за сбивание") + "  " +
                        Number(RoleGameplayRelay.RushFatiguePercent(level)) + "%";
                case RoleId.Mage:
                    // The interval guiManager regenerates mana by, in whole physics ticks: with
                    // 2 s, a 25% reduction and a 0.02 s step, 75 ticks, shown as 1.5 s.
                    id = "ManaRegeneration"; var ticks = guiManager.ManaRegenTicks(
                        RoleUpgradeSettings.Total(player, id)); return text +
                        Line(player, id, T("Mana interval", "Интервал маны"),
                            Number(ticks * Time.fixedDeltaTime) + c);
                case RoleId.Reaper:
                    // Shows a dash when the player has no ReaperManager.
                    id = "SyvoLorVampirismAura";
                    var reaper = player.GetComponent<ReaperManager>(); return text +
                        Line(player, id, T("Vampirism radius",
                            "Радиус вампиризма"), reaper == null ? "—" :
                            Number(reaper.EffectiveVampirismRadius) + Unit("m", "м"));
                case RoleId.Scout:
                    // Both senses read ScoutCooldownReduction, but only the first line carries its
                    // level suffix.
                    id = "ScoutCooldownReduction"; return text +
                        Line(player, id, T("Sensor cooldown",
                            "Перезарядка сенсора"),
                            ScoutCooldown(player, ScoutSense.Treasure, c)) + "\n" +
                        T("Predator cooldown", "Перезарядка чутья") + "  " +
                        ScoutCooldown(player, ScoutSense.Predator, c);
                case RoleId.Engineer:
                    // Engineer has two upgrades; id is reassigned before the second Line so that
                    // it shows the charging upgrade's level, not the repair one's.
                    id = "SyvoLorEngineerRepair"; var repair = Line(player,
                        id, T("Repair / use", "Ремонт за раз"),
                        Number(RoleUpgradeSettings.Total(player, id)) + "%");
                    id = "SyvoLorEngineerCharging"; return text + repair + "\n" +
                        Line(player, id, T("Station speed",
                            "Скорость от станции"),
                            Number(RoleUpgradeSettings.Total(player, id)) + "%");
                case RoleId.Magnet:
                    id = "SyvoLorMagnetPower";
                    // MassPenaltyReduction gives a fraction that is scaled to a percent, so 0.3
                    // shows as "30%".
                    var massReduction = MagnetMath.MassPenaltyReduction(
                            RoleUpgradeSettings.Level(player, id),
                            RoleUpgradeSettings.Gain(id)) * 100f; var mass =
                        Line(player, id, T("Pull mass penalty reduction",
                            "Снижение штрафа массы при притяжении"),
                            Number(massReduction) + "%");
                    // The second line takes its level from the efficiency upgrade, while the
                    // stamina and sway values come from RoleGameplayRelay.
                    id = "SyvoLorMagnetEfficiency"; var stamina = Number(
                        RoleGameplayRelay.MagnetEfficiency(player));
                    var sway = Number(RoleGameplayRelay.MagnetSwayTarget(player));
                    return text + mass + "\n" + Line(player, id,
                        T("Stamina cost / sway reduction target",
                        "Расход / цель снижения раскачивания"),
                        "−" + stamina + "% / " + sway + "%");
            }
            return string.Empty;
        }
        /// <summary>
        /// Shows a dash until the player has a ScoutSenseRelay that reports Ready.
        /// </summary>
        static string ScoutCooldown(PlayerAvatar player, ScoutSense sense,
            string seconds)
        {
            var relay = player.GetComponent<ScoutSenseRelay>();
            return relay != null && relay.Ready
                ? Number(relay.GetState(sense).EffectiveCooldown) + seconds : "—";
        }
    }

    /// <summary>
    /// Polls each frame; Unity's overloaded == makes a destroyed StatsUI compare equal to null,
    /// which triggers the label's removal.
    /// </summary>
    internal sealed class RoleMapStatsHudLifetime : MonoBehaviour
    {
        StatsUI owner;
        internal void Initialize(StatsUI stats) { owner = stats; }
        void Update() { if (owner == null) Destroy(gameObject); }
    }

    [HarmonyPatch(typeof(EnergyUI), "Update")]
    internal static class RoleStaminaHud
    {
        internal const string LabelName = "SyvoLor Role Resource";
        /// <summary>
        /// Holds one label per EnergyUI instance; the weak table does not keep a discarded
        /// EnergyUI's managed object alive.
        /// </summary>
        static readonly ConditionalWeakTable<EnergyUI, TMPro.TextMeshProUGUI> Labels = new();
        /// <summary>
        /// Normalised position of the label (0 to 1, y measured down from the top) from the last
        /// visible frame. DrawDeadReaper reuses it, since this postfix hides the label once the
        /// player is dead.
        /// </summary>
        static Vector2? lastScreenPosition;

        [HarmonyPostfix]
        static void UpdateHud(EnergyUI __instance)
        {
            var player = PlayerAvatar.instance;
            var source = __instance.Text;
            // Hidden when the stamina text is missing or disabled, outside play, when the player
            // is dead, or while the map is open.
            if (source == null || !source.enabled || !RoleGameplayRelay.InPlay ||
                !RoleGameplayRelay.Alive(player) || MapOpen())
            { Hide(__instance); return; }
            var role = Sender.manager?.LocalRole ?? RoleId.None;
            // RoleText returns null for roles without abilities or when a required component is
            // missing, and that also hides the label.
            var line1 = RoleText(player, role, __instance.originalTextColor);
            if (line1 == null) { Hide(__instance); return; }
            // The label is created lazily on the first visible frame for each EnergyUI.
            var label = Labels.GetValue(
                __instance, _ => CreateLabel(__instance, source));
            label.enabled = true;
            // With a source size of 40 and the setting at 100%, this gives 40 × 0.42 × 1 = 16.8.
            var fontSize = source.fontSize * 0.42f * FontScale;
            // Approximately ignores float noise; a real change also forces the resize below.
            var fontChanged = !Mathf.Approximately(label.fontSize, fontSize);
            if (fontChanged) { label.fontSize = fontSize; }
            // While the Mage's mana element (ManaHelper.val2) is shown, the label drops by 35
            // units instead of 2 so the two do not overlap.
            var offset = role == RoleId.Mage && ManaHelper.val2 != null &&
                ManaHelper.val2.activeSelf ? -35f : -2f;
            var scale = __instance.originalScale;
            var rect = source.rectTransform;
            // The label's position is the EnergyUI show position plus the bottom-left corner of
            // the stamina text rect, scaled by the original scale, so the label hangs from the
            // text's lower-left edge.
            var position = new Vector3(__instance.showPosition.x,
                __instance.showPosition.y,
                rect.transform.localPosition.z) + Vector3.Scale(scale,
                new Vector3(rect.rect.xMin, rect.rect.yMin + offset, 0f));
            label.rectTransform.localPosition = position;
            label.rectTransform.localScale = scale;
            // A null camera treats the position as screen-space overlay. The y value is flipped
            // because GUI coordinates start at the top: (192, 810) on 1920×1080 becomes (0.1,
            // 0.25).
            var unclamped = RectTransformUtility.WorldToScreenPoint(null,
                label.rectTransform.position);
            lastScreenPosition = new Vector2(unclamped.x / Screen.width,
                1f - unclamped.y / Screen.height);
            // Resized only when the text or font changes. The size resets to the default box, then
            // grows on each axis to the preferred size plus half a font size of padding, and never
            // shrinks below the default.
            if (label.text != line1 || fontChanged)
            {
                label.text = line1;
                var labelRect = label.rectTransform;
                // Width is twice the stamina text width but at least 220: 150 gives 300, and 100
                // gives 220.
                labelRect.sizeDelta = new Vector2(Mathf.Max(220f, rect.rect.width *
                    2f), source.fontSize * 1.25f);
                var preferred = label.GetPreferredValues(line1,
                    float.PositiveInfinity, float.PositiveInfinity);
                var padding = label.fontSize * 0.5f;
                labelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                    Mathf.Max(labelRect.rect.width, preferred.x + padding));
                labelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                    Mathf.Max(labelRect.rect.height, preferred.y + padding));
            }
        }
        static void Hide(EnergyUI energy)
        {
            // TryGetValue, unlike GetValue, does not create a label only to hide it.
            if (Labels.TryGetValue(energy, out var label) && label != null)
                label.enabled = false;
        }
        /// <summary>
        /// The percentage setting is clamped to 50–200, giving a factor of 0.5–2.0, so a setting of
        /// 250 acts as 2.0.
        /// </summary>
        static float FontScale => Mathf.Clamp(SynoRioPlugin.Settings
            .AbilityHudFontPercent.Value, 50, 200) / 100f;
        /// <summary>
        /// Counts as open while Tab is held, the map input is held, or the map is active.
        /// </summary>
        static bool MapOpen()
        {
            return Input.GetKey(KeyCode.Tab) ||
                (InputManager.instance != null && SemiFunc.InputHold(InputKey.Map)) ||
                (Map.Instance != null && Map.Instance.Active);
        }
        /// <summary>
        /// Returns the role's lines joined by newlines, or null when the role shows nothing.
        /// </summary>
        static string RoleText(PlayerAvatar player, RoleId role, Color resourceColor)
        {
            SynoRioConfig config = SynoRioPlugin.Settings;
            switch (role)
            {
                case RoleId.Runner:
                    return RunnerHudText.Format(StatsManager.instance, player.steamID,
                        ModLocalization.Text("speed","скорость"),
                        ModLocalization.Text("stamina","выносливость"));
                case RoleId.Tank:
                    RoleGameplayRelay tankRelay = player.GetComponent<RoleGameplayRelay>();
                    // Shield is usable with at least 1 stamina and the shield visual available. It
                    // shows as active only while the shield is both active and sustaining.
                    return Skill(KeyCode.F, "Shield", "Щит", PlayerController.instance != null
                        && PlayerController.instance.EnergyCurrent >= 1.0f && TankShieldVisual.Available,
                        0.0, tankRelay?.TankShieldActive == true && tankRelay.TankShieldSustaining) + "\n"
                        + Skill(KeyCode.C, "Protect Item", "Защитить предмет", tankRelay?.CanProtectHeldTankItem == true,
                            0.0, tankRelay?.TankHeldItemProtected == true);
                case RoleId.Scout:
                    var scout = player.GetComponent<ScoutSenseRelay>();
                    if (scout == null || !ScoutSenseRelay.CanUse(player)) return null;
                    return ScoutLine(scout, ScoutSense.Treasure, config.ScoutKey.Value, "Sensor", "Сенсор") + "\n" +
                        ScoutLine(scout, ScoutSense.Predator, config.ScoutPredatorKey.Value,
                            "Predator Sense", "Чутье хищника");
                case RoleId.Reaper:
                    var reaper = player.GetComponent<ReaperManager>();
                    if (reaper == null) return null;
                    int capacity = ReaperManager.SoulCapacity;
                    // Souls are capped at capacity for display and turn red once full.
                    int souls = Mathf.Min(reaper.Souls, capacity);
                    return Tint(souls + " / " + capacity + ModLocalization.Text(
                        " souls", " душ"), souls >= capacity ? Color.red : resourceColor) + "\n"
                        + Skill(KeyCode.C, "Revive", "Воскрешение", reaper.CanHarvestRevive, 0, reaper.ReaperReviveActive) + "\n"
                        + AbilityHudText.GnomeSummonLine(ModLocalization.Key(KeyCode.F), ModLocalization.Text("Summon", "Призыв"),
                            reaper.SummonedGnomeCount, reaper.SummonedGnomeLimit,
                            reaper.CanSummonGnome, reaper.GnomeSummonActive);
                case RoleId.Strongman:
                    RoleGameplayRelay loader = player.GetComponent<RoleGameplayRelay>();
                    if (loader == null) return null;
                    float carried = loader.CargoWeight, limit = loader.CargoCapacity;
                    // While Inspiration is active, the line shows its remaining active time
                    // instead of the cooldown.
                    bool inspired = loader.InspirationActiveRemaining > 0d;
                    return Tint(Number(carried) + " / " + Number(limit) + ModLocalization.Text(" kg", " кг"),
                        carried >= limit ? Color.red : resourceColor) + "\n" +
                        AbilityHudText.Line("C", ModLocalization.Text("Inspiration", "Вдохновение"),
                            inspired ? loader.InspirationActiveRemaining : loader.InspirationCooldownRemaining,
                            loader.CanUseInspiration, ModLocalization.Text("s", "с"), inspired);
                case RoleId.Athlete:
                    RoleGameplayRelay athlete = player.GetComponent<RoleGameplayRelay>();
                    if (athlete == null) return null;
                    double second = athlete.SecondWindActiveRemaining;
                    return Skill(KeyCode.C, "Second Wind", "Второе дыхание",
                        athlete.CanUseSecondWind(PlayerController.instance), second, second > 0d);
                case RoleId.Gambler:
                    RoleGameplayRelay gambler = player.GetComponent<RoleGameplayRelay>();
                    if (gambler == null) return null;
                    string valueGamble = AbilityHudText.Line("C", ModLocalization.Text("Value Gamble", "Ставка на цену"),
                        gambler.GamblerValueCooldownRemaining, gambler.CanGambleHeldValue, ModLocalization.Text("s", "с"), false);
                    int extraLives = gambler.GamblerExtraLives;
                    // The extra-life line appears, above the others, only while at least one extra
                    // life remains.
                    string extraLifeLine = extraLives > 0 ? Tint(ModLocalization.Text(
                            "Extra Life: " + extraLives, "Доп. Жизнь: " + extraLives),
                        resourceColor) + "\n" : "";
                    string diceRoll = Skill(KeyCode.F, "Dice Roll", "Кубик",
                        gambler.CanUseGamblerRoll, 0, gambler.GamblerRollActive);
                    return extraLifeLine + valueGamble + "\n" + diceRoll;
                case RoleId.Engineer:
                    // Engineer shows a single availability line with no timer.
                    return Skill(config.ChargeItemKey.Value, "Repair", "Ремонт", player.GetComponent<RoleGameplayRelay>()?.CanRepairHeldValuable == true);
                case RoleId.Magnet:
                    RoleGameplayRelay magnet = player.GetComponent<RoleGameplayRelay>();
                    if (magnet == null) return null;
                    string pull = Skill(config.MagnetPullKey.Value, "Magnetic Pull", "Магнитное притяжение",
                        magnet.CanUseMagnetPull, 0, magnet.MagnetPullActive);
                    string retrieve = Skill(config.MagnetRetrieveKey.Value, "Retrieve Top Item",
                        "Выдать с верхнего слота", magnet.CanUseMagnetRetrieve, 0,
                        magnet.MagnetRetrieveActive);
                    // The compress key's line reads Forge Hoverboard whenever forging is possible,
                    // otherwise Compression with its own availability.
                    string compress = magnet.CanForgeHoverboard
                        ? Skill(config.MagnetCompressKey.Value, "Forge Hoverboard", "Собрать ховерборд", true)
                        : Skill(config.MagnetCompressKey.Value, "Compression", "Сжатие", magnet.CanUseMagnetCompress);
                    string shot = Skill(config.MagnetShotKey.Value, "Shot", "Выстрел", magnet.CanUseMagnetShot, 0,
                        magnet.MagnetCharging);
                    return pull + "\n" + retrieve + "\n" + compress + "\n" + shot;
                case RoleId.Mage:
                    guiManager gui = SynoRioPlugin.GUIinstance;
                    // Nothing is shown until the GUI manager exists and reports a Mage.
                    if (gui == null || !guiManager.isMage) return null;
                    bool manaReady = guiManager.aviableMana >= 1;
                    // The mana each line requires is 1 for the heal, 3 for stamina (and only while
                    // stamina is below its start value), 1 for the beam, 4 for zero gravity and 5
                    // for the shout. The shout shows as active while its playback reports a
                    // loudness.
                    return Skill(config.HealKey.Value, "Healing Cloud", "Лечебное облако",
                        MageHealCloudVisual.Available && manaReady, 0,
                        player.GetComponent<MageHealCloudVisual>()?.Active == true) + "\n"
                        + Skill(config.StaminaKey.Value, "Restore Stamina", "Восстановить выносливость",
                            guiManager.aviableMana >= 3 && PlayerController.instance != null &&
                            PlayerController.instance.EnergyCurrent <
                            PlayerController.instance.EnergyStart) + "\n"
                        + Skill(config.GodzillaKey.Value, "Godzilla Beam", "Луч Годзиллы",
                            guiManager.aviableMana >= 1, 0, player.GetComponent<MageGodzilla>()?.Active == true) + "\n"
                        + Skill(config.JumpKey.Value, "Zero Gravity", "Невесомость",
                            MageZeroGravity.Available && guiManager.aviableMana >= 4, 0,
                            player.GetComponent<RoleGameplayRelay>()
                                ?.MageZeroGravityActive == true) + "\n"
                        + Skill(config.ShallNotPassKey.Value, "You Shall Not Pass!", "Ты не пройдешь!",
                            MageShoutAudio.Available && MageShoutImpact.Available && guiManager.aviableMana >= 5,
                            0, player.GetComponent<MageShoutPlayback>()
                                ?.TryGetLoudness(out _) == true);
                default: return null;
            }
        }
        /// <summary>
        /// Copies the stamina text's parent, anchors and font, with a top-left pivot. The material
        /// is a new instance that the lifetime component destroys together with the label.
        /// </summary>
        static TMPro.TextMeshProUGUI CreateLabel(EnergyUI energy, TMPro.TextMeshProUGUI source)
        {
            var go = new GameObject(LabelName, typeof(RectTransform));
            go.layer = source.gameObject.layer;
            var label = go.AddComponent<TMPro.TextMeshProUGUI>();
            var rect = label.rectTransform;
            rect.SetParent(source.rectTransform.parent, false);
            rect.anchorMin = source.rectTransform.anchorMin;
            rect.anchorMax = source.rectTransform.anchorMax;
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(0f, -2f);
            rect.sizeDelta = new Vector2(Mathf.Max(
                220f, source.rectTransform.rect.width * 2f), source.fontSize * 1.25f);
            label.font = source.font;
            var material = new Material(source.fontSharedMaterial);
            label.fontSharedMaterial = material;
            label.fontStyle = source.fontStyle;
            label.fontSize = source.fontSize * 0.42f * FontScale;
            label.alignment = TMPro.TextAlignmentOptions.Left;
            label.enableWordWrapping = false;
            label.richText = true;
            label.raycastTarget = false;
            go.AddComponent<RoleStaminaHudLifetime>().Initialize(energy, label, material);
            ModLocalization.EnsureCyrillicFallback(label);
            return label;
        }
        /// <summary>
        /// Shows the active time left while the sense is active, otherwise its cooldown. The sense
        /// counts as available only when the relay is Ready and no request for that sense is
        /// pending.
        /// </summary>
        static string ScoutLine(ScoutSenseRelay relay, ScoutSense sense,
            KeyCode key, string english, string russian)
        {
            var state = relay.GetState(sense);
            var now = ScoutSenseRelay.Now;
            double active = state.ActiveRemaining(now);
            return Skill(key, english, russian, relay.Ready &&!relay.IsPending(sense),
                active > 0 ? active : state.Remaining(now), active > 0);
        }
        /// <summary>
        /// Every ability line goes through AbilityHudText.Line with a localised key name and the
        /// seconds suffix.
        /// </summary>
        static string Skill(KeyCode key, string english, string russian, bool available,
            double remaining = 0, bool active = false)
        {
            return AbilityHudText.Line(ModLocalization.Key(key), ModLocalization.Text(english, russian),
                remaining, available, ModLocalization.Text("s", "с"), active);
        }
        /// <summary>
        /// Draws only on Repaint events and only for a dead local Reaper in play with the map
        /// closed. It uses GUI.Label, so it must run inside an IMGUI callback.
        /// </summary>
        internal static void DrawDeadReaper()
        {
            var player = PlayerAvatar.instance;
            if (UnityEngine.Event.current.type != EventType.Repaint ||
                player == null || !player.deadSet || !RoleGameplayRelay.InPlay ||
                Sender.manager?.LocalRole != RoleId.Reaper || MapOpen()) return;
            var reaper = player.GetComponent<ReaperManager>();
            if (reaper == null) return;
            int capacity = ReaperManager.SoulCapacity;
            int souls = Mathf.Min(reaper.Souls, capacity);
            var text = Tint(souls + " / " + capacity + ModLocalization.Text(
                    " souls", " душ"), Color.white)
                + "\n" + Skill(KeyCode.F, "Heal Allies", "Лечить союзников",
                    reaper.CanUseDeathHeal, 0, reaper.DeathHealActive)
                + "\n" + Skill(KeyCode.V, "Self-Revive", "Самовоскрешение",
                    reaper.CanSelfRevive);
            // IMGUI rich text takes pixel sizes, not percentages, so any percentage size tags are
            // stripped.
            text = text.Replace("<size=90%>", string.Empty).Replace("</size>", string.Empty);
            // Falls back to (0.03, 0.75) when the stamina label was never positioned.
            var unclamped = lastScreenPosition ?? new Vector2(0.03f, 0.75f);
            // Scales with screen height against 900, clamped to 0.75–1.6: at 1080 the scale is
            // 1.2, so the font is 16 × 1.2 ≈ 19 at 100%.
            var scale = Mathf.Clamp(Screen.height / 900f, 0.75f, 1.6f);
            var style = new GUIStyle
            {
                font = ModLocalization.GuiFont,
                fontSize = Mathf.RoundToInt(16 * scale * FontScale),
                richText = true
            };
            GUI.Label(new Rect(unclamped.x * Screen.width,
                unclamped.y * Screen.height,
                400 * scale * FontScale, 80 * scale * FontScale), text, style);
        }
        /// <summary>
        /// Wraps the value in an RGBA hex colour tag for TextMeshPro or IMGUI rich text.
        /// </summary>
        static string Tint(string value, Color color) =>
            "<color=#" + ColorUtility.ToHtmlStringRGBA(color) + ">" + value + "</color>";
        /// <summary>
        /// Rounds up to one decimal: 12.31 gives "12.4", 12.0 gives "12".
        /// </summary>
        static string Number(float kilograms) =>
            (Mathf.CeilToInt(kilograms * 10f) / 10f).ToString("0.#",
                ModLocalization.NumberCulture);
    }

    /// <summary>
    /// Runs in LateUpdate, after the EnergyUI postfix. It hides the label once EnergyUI is
    /// inactive, because the postfix then stops running and would otherwise leave the label
    /// showing.
    /// </summary>
    internal sealed class RoleStaminaHudLifetime : MonoBehaviour
    {
        EnergyUI energy;
        TMPro.TextMeshProUGUI label;
        Material material;

        internal void Initialize(EnergyUI owner, TMPro.TextMeshProUGUI text, Material ownedMaterial)
        {
            energy = owner;
            label = text;
            material = ownedMaterial;
        }
        void LateUpdate()
        {
            // A destroyed EnergyUI compares equal to null, so the label object is removed with it.
            if (energy == null) { Destroy(gameObject); return; }
            if (!energy.isActiveAndEnabled && label != null) label.enabled = false;
        }
        /// <summary>
        /// Frees the material copy that CreateLabel made for this label.
        /// </summary>
        void OnDestroy()
        {
            if (material != null) Destroy(material);
        }
    }
}
