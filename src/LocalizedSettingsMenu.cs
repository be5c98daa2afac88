/*
 * Builds a MenuLib popup page that shows each config entry passing
 * ModLocalization.IsVisibleSetting as an editable control, grouped into sections with English and
 * Russian titles. Open builds the page only on first use, then calls Refresh. Refresh runs each
 * closure stored in refreshControls, so controls and help text pick up current config values and
 * the current language. Build groups entries with SectionFor, sorts entries inside each section
 * with ControlOrder, and BuildControl picks a control per setting type. Every control writes
 * through Set, which updates the entry, saves the file and refreshes role text.
 */
using BepInEx.Configuration;
using MenuLib;
using MenuLib.MonoBehaviors;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace SynoRio;
internal sealed class LocalizedSettingsMenu
{
    /// <summary>
    /// Source of every listed entry; Set also saves it after each change.
    /// </summary>
    readonly ConfigFile config;
    REPOPopupPage? page;
    /// <summary>
    /// One closure per control or help label that re-reads the config and language; Build clears it
    /// first so closures from an earlier build are not replayed.
    /// </summary>
    readonly List<Action> refreshControls = [];

    public LocalizedSettingsMenu(ConfigFile file)
    {
        config = file;
        // Refresh can fire before any page exists; with an empty list and a null page it does
        // nothing.
        ModLocalization.LanguageChanged += Refresh;
    }

    public void Open()
    {
        // Build must run before Refresh so the list has closures to run; the null-forgiving page
        // access relies on Build having assigned it.
        if (page == null) Build();
        Refresh();
        page!.OpenPage(true);
    }

    void Build()
    {
        refreshControls.Clear();
        page = MenuAPI.CreateREPOPopupPage("SyvoLor", REPOPopupPage.PresetSide.Left, true, true, 5f);
        page.AddElement(parent =>
        {
            var back = MenuAPI.CreateREPOButton("Back", () => page.ClosePage(false), parent, new Vector2(66f, 18f));
            ModLocalization.BindLabel(back.labelTMP, "Back", "Назад");
        });

        // The grouping key is the whole tuple, so entries merge into one section only when order,
        // English and Russian titles all match.
        var sections = config.Select(pair => pair.Value)
            .Where(ModLocalization.IsVisibleSetting)
            .GroupBy(SectionFor)
            .OrderBy(group => group.Key.Order)
            .ThenBy(group => group.Key.English, StringComparer.Ordinal);
        foreach (var section in sections)
        {
            page.AddElementToScrollView(parent =>
            {
                var label = MenuAPI.CreateREPOLabel(section.Key.English, parent);
                ModLocalization.BindLabel(label.labelTMP, section.Key.English, section.Key.Russian);
                label.labelTMP.fontStyle = FontStyles.Bold;
                return label.rectTransform;
            }, 10f, 4f);
            // OrderBy is stable, so entries with the same ControlOrder keep the config's
            // enumeration order.
            foreach (var entry in section.OrderBy(ControlOrder))
            {
                page.AddElementToScrollView(parent => BuildControl(entry, parent), 0f, 4f);
                if (!string.IsNullOrEmpty(entry.Description.Description))
                {
                    page.AddElementToScrollView(parent =>
                    {
                        var help = MenuAPI.CreateREPOLabel(entry.Description.Description, parent);
                        help.labelTMP.fontSize = 16f;
                        help.labelTMP.enableWordWrapping = true;
                        help.labelTMP.alignment = TextAlignmentOptions.Left;
                        ModLocalization.ApplyFont(help.labelTMP);
                        // The text is measured at a fixed width of 250 with 8 added for padding
                        // and a floor of 25: a preferred height of 40 gives 48, and one of 10
                        // gives 25.
                        void RefreshHelpLayout()
                        {
                            // A destroyed Unity object compares equal to null, so a stale closure
                            // skips the label instead of touching it.
                            if (help == null) return;
                            var text = ModLocalization.Text(entry.Description.Description, ModLocalization.RussianDescription(entry));
                            var height = Mathf.Max(25f, help.labelTMP.GetPreferredValues(text, 250f, Mathf.Infinity).y + 8f);
                            help.labelTMP.text = text;
                            help.rectTransform.sizeDelta = help.labelTMP.rectTransform.sizeDelta = new Vector2(250f, height);
                        }
                        RefreshHelpLayout();
                        refreshControls.Add(RefreshHelpLayout);
                        return help.rectTransform;
                    }, 0f, 8f);
                }
            }
        }
    }

    /// <summary>
    /// Returns the sort order and both titles of an entry's section; lower orders are listed first.
    /// </summary>
    static (int Order, string English, string Russian) SectionFor(ConfigEntryBase entry)
    {
        var key = entry.Definition.Key;
        var upgradeSection = RoleUpgradeSettings.UpgradeIdForSection(entry.Definition.Section);
        if (upgradeSection != null)
        {
            var role = (int)UpgradePresentation.Role(upgradeSection);
            var roleId = ConfigTranslations.RoleIds[role];
            var names = UpgradePresentation.Names(upgradeSection);
            // Upgrade sections sort right after their role's own section at role * 10. For role 2,
            // the engineer charging section gets 22 and any other upgrade section gets 21.
            var position = upgradeSection == "SyvoLorEngineerCharging" ? 2 : 1;
            return (role * 10 + position,
                ConfigTranslations.EnglishRoleName(roleId) + " · " + names.Item1,
                ConfigTranslations.RoleName(roleId) + " · " + names.Item2);
        }
        // Maps role-specific keys back to the role they configure: "Enable Mage" under Role gives
        // "Mage", and "Mage Name" under Role Names also gives "Mage".
        var owningRole = entry.Definition.Section switch
        {
            "Role" when key.StartsWith("Enable ", StringComparison.Ordinal) => key.Substring("Enable ".Length),
            "Role Names" => key.Substring(0, key.Length - " Name".Length),
            "Role Descriptions" => key.Substring(0, key.Length - " Description".Length),
            "Role" when key == "Place where mana is shown" => "Mage",
            "GUI" when key is "Activate Scout Ability" or "Scout Predator Sense" => "Scout",
            _ => entry.Definition.Section
        };
        var roleIndex = Array.IndexOf(ConfigTranslations.RoleIds, owningRole);
        // A result of -1 (no such role) fails this test, and so does index 0. Those entries fall
        // through to the fixed sections below.
        if (roleIndex > 0) return (roleIndex * 10, ConfigTranslations.EnglishRoleName(owningRole), ConfigTranslations.RoleName(owningRole));
        // Known sections take orders 0 to 3. Any other section goes last with int.MaxValue, where
        // ties are broken by English name.
        return entry.Definition.Section switch
        {
            "General" => (0, "General", "Общие"),
            "Role" => (1, "Role Selection", "Выбор роли"),
            "GUI" => (2, "Interface", "Интерфейс"),
            "Upgrades" => (3, "Shop", "Магазин"),
            _ => (int.MaxValue, entry.Definition.Section, ModLocalization.RussianSection(entry))
        };
    }

    /// <summary>
    /// Orders controls inside a section: enable toggles first, then starting and base values, then
    /// most settings at 30, then key bindings, level caps, price, and finally name and description
    /// text.
    /// </summary>
    static int ControlOrder(ConfigEntryBase entry)
    {
        var key = entry.Definition.Key;
        if (key is "Enabled" || key.StartsWith("Enable ", StringComparison.Ordinal)) return 0;
        if (key.StartsWith("Starting ", StringComparison.Ordinal) || key.StartsWith("Base Regen", StringComparison.Ordinal) || key == "Base Reduction Percent") return 10;
        if (entry.SettingType == typeof(KeyCode)) return 60;
        if (key is "Maximum Level" or "Maximum Rush Level") return 70;
        if (key == "Base Price") return 80;
        if (entry.Definition.Section is "Role Names" or "Role Descriptions") return 90;
        return 30;
    }

    RectTransform BuildControl(ConfigEntryBase entry, Transform parent)
    {
        var key = entry.Definition.Key;
        if (entry is ConfigEntry<bool> boolean)
        {
            var control = MenuAPI.CreateREPOToggle(key, value => Set(entry, value), parent, Vector2.zero,
                "ON", "OFF", boolean.Value);
            Bind(control.labelTMP, entry);
            ModLocalization.BindLabel(control.leftButtonTMP, "ON", "ВКЛ");
            ModLocalization.BindLabel(control.rightButtonTMP, "OFF", "ВЫКЛ");
            refreshControls.Add(() => { if (control != null) control.SetState(boolean.Value, false); });
            return control.rectTransform;
        }
        if (entry is ConfigEntry<int> integer)
        {
            // Without a declared range the slider runs from 0 to the larger of 100 and three times
            // the current magnitude: a value of 50 gives a maximum of 150, and a value of 20 gives
            // 100.
            AcceptableValueRange<int>? range = entry.Description.AcceptableValues as AcceptableValueRange<int>;
            var control = MenuAPI.CreateREPOSlider(key, string.Empty, (int value) => Set(entry, value), parent, Vector2.zero,
                range?.MinValue ?? 0, range?.MaxValue ?? Math.Max(100, Math.Abs(integer.Value) * 3),
                integer.Value);
            Bind(control.labelTMP, entry);
            refreshControls.Add(() => { if (control != null) control.SetValue(integer.Value, false); });
            return control.rectTransform;
        }
        if (entry is ConfigEntry<float> number)
        {
            AcceptableValueRange<float>? range = entry.Description.AcceptableValues as AcceptableValueRange<float>;
            var control = MenuAPI.CreateREPOSlider(key, string.Empty, (float value) => Set(entry, value), parent, Vector2.zero,
                range?.MinValue ?? 0f, range?.MaxValue ?? Math.Max(100f, Math.Abs(number.Value) * 3f), 2, number.Value);
            Bind(control.labelTMP, entry);
            refreshControls.Add(() => { if (control != null) control.SetValue(number.Value, false); });
            return control.rectTransform;
        }
        if (entry.SettingType == typeof(KeyCode))
        {
            // Distinct drops values that Enum.GetValues repeats when several enum names share one
            // value, so each option maps to one key.
            var keys = Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>().Distinct().ToArray();
            // A key missing from the list gives -1; Math.Max then shows the first option instead
            // of indexing out of range.
            var index = Array.IndexOf(keys, (KeyCode)entry.BoxedValue);
            var options = keys.Select(ModLocalization.Key).ToArray();
            // The bounds check ignores any index outside the key array rather than throwing.
            var control = MenuAPI.CreateREPOSlider(key, string.Empty, (int selected) => { if (selected >= 0 && selected < keys.Length) Set(entry, keys[selected]); }, parent,
                options, options[Math.Max(0, index)]);
            Bind(control.labelTMP, entry);
            ModLocalization.ApplyFonts(control);
            refreshControls.Add(() =>
            {
                if (control == null) return;
                // The option texts are rebuilt on refresh so key names follow the current
                // language.
                control.stringOptions = keys.Select(ModLocalization.Key).ToArray();
                control.SetValue(Math.Max(0, Array.IndexOf(keys, (KeyCode)entry.BoxedValue)), false);
            });
            return control.rectTransform;
        }
        if (entry is ConfigEntry<string> stringEntry && entry.Description.AcceptableValues is AcceptableValueList<string> acceptable)
        {
            var ids = acceptable.AcceptableValues;
            // Only the role selection setting shows display names; every other list shows its raw
            // values.
            Func<string, string> display = value => key == "Your selected role"
                ? SynoRioPlugin.Settings.RoleDisplayName(value)
                : value;
            var displays = ids.Select(display).ToArray();
            var control = MenuAPI.CreateREPOSlider(key, string.Empty, (int index) => { if (index >= 0 && index < ids.Length) Set(entry, ids[index]); }, parent, displays, displays[Math.Max(0, Array.IndexOf(ids, stringEntry.Value))]);
            Bind(control.labelTMP, entry);
            ModLocalization.ApplyFonts(control);
            refreshControls.Add(() =>
            {
                if (control == null) return;
                control.stringOptions = ids.Select(display).ToArray();
                control.SetValue(Math.Max(0, Array.IndexOf(ids, stringEntry.Value)), false);
            });
            return control.rectTransform;
        }
        // Gives the current value as text. String entries go through ModLocalization.Configured,
        // and other types use Convert.ToString with an empty-string fallback.
        string Configured()
        {
            return entry is ConfigEntry<string> text ? ModLocalization.Configured(text, null) : Convert.ToString(entry.BoxedValue) ?? string.Empty;
        }
        // Text identical to the configured value is not written, so an unchanged submit neither
        // saves nor refreshes role text.
        var input = MenuAPI.CreateREPOInputField(key, value => { if (!string.Equals(value, Configured(), StringComparison.Ordinal)) Set(entry, value); }, parent, Vector2.zero, true, "", Configured());
        Bind(input.labelTMP, entry);
        ModLocalization.ApplyFonts(input);
        refreshControls.Add(() => { if (input != null) input.inputStringSystem.SetValue(Configured(), false); });
        return input.rectTransform;
    }

    /// <summary>
    /// Lets the label shrink from its current size down to 10 and wrap, so long or translated keys
    /// fit before the bilingual binding is applied.
    /// </summary>
    static void Bind(TMP_Text label, ConfigEntryBase entry)
    {
        label.enableAutoSizing = true;
        label.fontSizeMax = label.fontSize;
        label.fontSizeMin = 10f;
        label.enableWordWrapping = true;
        ModLocalization.BindLabel(label, entry.Definition.Key, ModLocalization.RussianLabel(entry));
    }

    void Set(ConfigEntryBase entry, object value)
    {
        // The new value is written before the save, so the file holds it, and the role text
        // refresh then reads the updated setting.
        entry.BoxedValue = value;
        config.Save();
        // The null-conditional call skips the refresh when no manager is present.
        Roles.Sender.manager?.RefreshRoleText();
    }

    void Refresh()
    {
        foreach (var refresh in refreshControls) refresh();
        // Help heights can change with the language, so the scroll view recomputes its layout
        // after every closure has run.
        if (page != null) page.scrollView.UpdateElements();
    }
}
