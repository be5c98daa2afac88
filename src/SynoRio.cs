/*
 * Switches the mod's interface between English and Russian at runtime and makes the game's
 * REPOConfig settings menu show the translated text. ModLocalization binds a Language config entry
 * and builds an English-to-Russian lookup from fixed UI words, role ids and each registered
 * setting's key, section and description. When the entry changes it raises LanguageChanged, and
 * LocalizedLabel and LocalizedConfigPage listen to that event. If REPOConfig's menu types are
 * found, Harmony patches hide tagged entries, attach LocalizedConfigPage to this mod's pages, move
 * two keys under Scout and retranslate slider values. A cached TMP font asset built from a
 * Cyrillic-capable font is assigned to labels so Russian glyphs render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using SynoRio.Roles.Patches;
using TMPro;
using UnityEngine;

namespace SynoRio;

/// <summary>
/// Runtime language switch and localization helpers.
/// </summary>
public static class ModLocalization
{
    /// <summary>
    /// Set once by Initialize. The Harmony callbacks below return early while it is null, so they
    /// leave REPOConfig unchanged before initialization.
    /// </summary>
    private static ConfigFile config;
    private static ConfigEntry<string> language;
    /// <summary>
    /// Russian label, description and section for each registered entry. Registering the same entry
    /// again replaces its earlier text.
    /// </summary>
    private static readonly Dictionary<ConfigEntryBase, SettingText> settings = new();
    /// <summary>
    /// English-to-Russian UI lookup with ordinal, case-sensitive keys. AddUi stores each English
    /// string both as given and in a word-spaced form.
    /// </summary>
    private static readonly Dictionary<string, string> ui = new(StringComparer.Ordinal);
    private static Font fallbackFont;
    private static TMP_FontAsset tmpFont;
    /// <summary>
    /// Guards Initialize so it runs only once. A second call with a different ConfigFile is
    /// ignored.
    /// </summary>
    private static bool initialized;

    private sealed class SettingText
    {
        public string Label = string.Empty;
        public string Description = string.Empty;
        public string Section = string.Empty;
    }

    public static event Action LanguageChanged;

    /// <summary>
    /// A null entry counts as Russian, so text requested before Initialize comes out in Russian.
    /// The comparison ignores case, so a stored "ru" also selects Russian.
    /// </summary>
    public static bool IsRussian => language == null || string.Equals(language.Value, "RU", StringComparison.OrdinalIgnoreCase);
    public static string Language => IsRussian ? "RU" : "EN";
    /// <summary>
    /// Russian formatting uses a comma as the decimal separator, so 1.5 is shown as "1,5".
    /// </summary>
    public static CultureInfo NumberCulture => IsRussian ? CultureInfo.GetCultureInfo("ru-RU") : CultureInfo.InvariantCulture;

    public static void Initialize(ConfigFile file)
    {
        if (initialized) return;
        initialized = true;
        config = file;
        language = file.Bind("General", "Language", "RU", new ConfigDescription(
            "Interface language. Applies immediately; saved setting keys do not change.",
            new AcceptableValueList<string>("EN", "RU")));
        // Every Language change, including one made through REPOConfig, reaches LocalizedLabel and
        // LocalizedConfigPage through this event.
        language.SettingChanged += (_, _) => LanguageChanged?.Invoke();
        // Must come after Bind, because RegisterSetting reads the entry's definition and
        // description.
        RegisterSetting(language, "Язык / Language", "Язык интерфейса. Применяется сразу; ключи сохранённых настроек не меняются.", "Общие");
        AddUi("Back", "Назад");
        AddUi("Save Changes", "Сохранить");
        AddUi("Revert", "Отменить изменения");
        AddUi("Reset To Default", "Сбросить настройки");
        AddUi("ON", "ВКЛ");
        AddUi("OFF", "ВЫКЛ");
        AddUi("On", "Вкл");
        AddUi("Off", "Выкл");
        AddUi("Enabled", "Включено");
        AddUi("Disabled", "Выключено");
        foreach (string roleId in ConfigTranslations.RoleIds)
            AddUi(roleId, ConfigTranslations.RoleName(roleId));
        // Runs last, so the lookup table is already filled when REPOConfig first builds a page.
        TryHookConfigPage();
    }

    /// <summary>Returns the requested user-facing text for the active language.</summary>
    public static string Text(string en, string ru) => IsRussian ? ru : en;

    public static void SetLanguage(string value)
    {
        if (language == null) return;
        // Only the exact string "EN" selects English. Any other input, including "en" or null,
        // becomes "RU".
        language.Value = value == "EN" ? "EN" : "RU";
        // Saves to disk at once. Before Initialize the method does nothing.
        config?.Save();
    }

    public static void RegisterSetting(ConfigEntryBase entry, string russianLabel, string russianDescription, string russianSection = null)
    {
        // A null section falls back to ConfigTranslations.Section applied to the English section
        // name.
        settings[entry] = new SettingText
        {
            Label = russianLabel,
            Description = russianDescription,
            Section = russianSection ?? ConfigTranslations.Section(entry.Definition.Section)
        };
        // Adds the key, section and description to the UI table, so REPOConfig's raw English text
        // for this entry finds its Russian form.
        AddUi(entry.Definition.Key, russianLabel);
        AddUi(entry.Definition.Section, settings[entry].Section);
        AddUi(entry.Description.Description, russianDescription);
    }

    /// <summary>
    /// Entries that were never registered fall back to their English key, description or translated
    /// section.
    /// </summary>
    internal static string RussianLabel(ConfigEntryBase entry) => settings.TryGetValue(entry, out SettingText text) ? text.Label : entry.Definition.Key;
    internal static string RussianDescription(ConfigEntryBase entry) => settings.TryGetValue(entry, out SettingText text) ? text.Description : entry.Description.Description;
    internal static string RussianSection(ConfigEntryBase entry) => settings.TryGetValue(entry, out SettingText text) ? text.Section : ConfigTranslations.Section(entry.Definition.Section);

    /// <summary>Localizes BepInEx/Unity bindings without changing their serialized values.</summary>
    public static string Key(KeyCode key)
    {
        string name = key.ToString();
        // Checked before the language test, so number-row keys show as bare digits in both
        // languages, e.g. Alpha1 becomes "1".
        if (name.StartsWith("Alpha", StringComparison.Ordinal)) return name[5..];
        if (!IsRussian) return name;
        // Prefix cases build the label from the rest of the name. Keypad5 gives "Num 5", Mouse3
        // gives "Кнопка мыши 3", and Joystick1Button2 becomes "Геймпад 1: кнопка 2" through the
        // two Replace calls.
        return name switch
        {
            "None" => "Не назначена",
            "Space" => "Пробел",
            "Return" => "Enter",
            "Escape" => "Esc",
            "Backspace" => "Backspace",
            "LeftShift" => "Левый Shift",
            "RightShift" => "Правый Shift",
            "LeftControl" => "Левый Ctrl",
            "RightControl" => "Правый Ctrl",
            "LeftAlt" => "Левый Alt",
            "RightAlt" => "Правый Alt",
            "UpArrow" => "Стрелка вверх",
            "DownArrow" => "Стрелка вниз",
            "LeftArrow" => "Стрелка влево",
            "RightArrow" => "Стрелка вправо",
            "Mouse0" => "ЛКМ",
            "Mouse1" => "ПКМ",
            "Mouse2" => "СКМ",
            _ when name.StartsWith("Mouse", StringComparison.Ordinal) => $"Кнопка мыши {name[5..]}",
            _ when name.StartsWith("Keypad", StringComparison.Ordinal) => $"Num {name[6..]}",
            _ when name.StartsWith("Joystick", StringComparison.Ordinal) => name.Replace("Joystick", "Геймпад ").Replace("Button", ": кнопка "),
            _ => name
        };
    }

    /// <summary>Returns the localized text for a default value or a legacy role description.</summary>
    public static string Configured(ConfigEntry<string> entry, string value = null)
    {
        value ??= entry.Value;
        // A custom value stored by an old RU build must not win over fresh local-language text.
        bool legacyAutoTranslation = entry.Definition.Section == "Role Descriptions" &&
                                     ConfigTranslations.IsLegacyRoleDescription(value);
        // A custom value that is not a legacy role description is the player's own text and is
        // returned untouched in both languages.
        if (!string.Equals(value, (string)entry.DefaultValue, StringComparison.Ordinal) && !legacyAutoTranslation) return value;
        // Default or legacy values get the Russian role name (looked up from the default) or role
        // description (looked up by key). Other sections keep the value, and English always gets
        // the stored default, even for a legacy description.
        return IsRussian
            ? entry.Definition.Section == "Role Names"
                ? ConfigTranslations.RoleName((string)entry.DefaultValue)
                : entry.Definition.Section == "Role Descriptions"
                    ? ConfigTranslations.RoleDescription(entry.Definition.Key)
                    : value
            : (string)entry.DefaultValue;
    }

    private static void AddUi(string english, string russian)
    {
        // Null or empty keys are skipped. A later call with the same English text overwrites the
        // earlier Russian text.
        if (string.IsNullOrEmpty(english)) return;
        ui[english] = russian;
        // The first regex splits lower-upper pairs and the second splits acronyms.
        // "ScoutPredatorSense" becomes "Scout Predator Sense", and "HUDScale" becomes "HUD Scale",
        // matching labels REPOConfig shows with spaces.
        string spaced = Regex.Replace(english, "([a-z])([A-Z])", "$1 $2");
        spaced = Regex.Replace(spaced, "([A-Z])([A-Z][a-z])", "$1 $2");
        ui[Regex.Replace(spaced, "\\s+", " ").Trim()] = russian;
    }

    // Visible REPOConfig controls are created after load, language changes, and content-size rebuilds.
    internal static string TranslateUi(string source) => IsRussian && ui.TryGetValue(source, out string translated) ? translated : source;

    /// <summary>Prefer the custom REPO Cyrillic font and keep a system fallback for KeyCode labels.</summary>
    public static Font GuiFont
    {
        get
        {
            // 'Я' serves as a probe for Cyrillic coverage. The custom font is checked on every
            // call, while the OS fallback is created only once at size 24.
            Font custom = guiManager.customFont;
            if (custom != null && custom.HasCharacter('Я')) return custom;
            if (fallbackFont == null)
                fallbackFont = Font.CreateDynamicFontFromOSFont(["Arial", "Noto Sans", "DejaVu Sans"], 24);
            return fallbackFont;
        }
    }

    /// <summary>
    /// TMP_FontAsset dynamically rasterises any glyph from a Font; an atlas cooked from REPO's
    /// Latin-1 menu font would never contain Cyrillic. Built once from the
    /// custom font (or an OS font), cached, and bound as the label's font.
    /// </summary>
    public static void ApplyFont(TMP_Text label)
    {
        if (label == null) return;
        // When no asset can be built, the label keeps its current font.
        TMP_FontAsset asset = LocalizedTmpFont();
        if (asset != null) label.font = asset;
    }

    /// <summary>Mojibake can still appear on labels bound before the font switch; add a Cyrillic fallback once.</summary>
    internal static void EnsureCyrillicFallback(TMP_Text label)
    {
        // Labels whose font already has Cyrillic are left alone. The check against the label's own
        // font keeps an asset from being added as its own fallback.
        if (label == null || label.font == null || label.font.HasCharacter('Я')) return;
        TMP_FontAsset asset = LocalizedTmpFont();
        if (asset == null || asset == label.font) return;
        label.font.fallbackFontAssetTable ??= new List<TMP_FontAsset>();
        // The fallback goes on the shared font asset, so every label using that asset gains it.
        // The Contains check keeps repeated calls from adding duplicates.
        if (!label.font.fallbackFontAssetTable.Contains(asset)) label.font.fallbackFontAssetTable.Add(asset);
    }

    private static TMP_FontAsset LocalizedTmpFont()
    {
        // A failed build leaves the cache null, so the next call tries again.
        if (tmpFont == null)
        {
            Font source = GuiFont;
            if (source == null) return null;
            tmpFont = TMP_FontAsset.CreateFontAsset(source);
            if (tmpFont == null) return null;
            tmpFont.name = "SyvoLor_LocalizedFont";
        }
        return tmpFont;
    }

    internal static void ApplyFonts(Component root)
    {
        // The true argument includes inactive children, so hidden rows already have the font when
        // they are shown.
        foreach (TMP_Text label in root.GetComponentsInChildren<TMP_Text>(true)) ApplyFont(label);
    }

    /// <summary>Keeps a serialized MenuLib/UI label in sync with language changes.</summary>
    public static void BindLabel(TMP_Text label, string en, string ru)
    {
        if (label == null) return;
        // Reuses an existing binding, so repeated calls on the same label do not stack components.
        // Configure then refreshes the text immediately.
        LocalizedLabel binding = label.GetComponent<LocalizedLabel>() ?? label.gameObject.AddComponent<LocalizedLabel>();
        binding.Configure(label, en, ru);
    }

    private static void TryHookConfigPage()
    {
        // REPOConfig is a separate mod; mirroring its reflection signature keeps SyvoLor independent at runtime.
        var menuType = AccessTools.TypeByName("REPOConfig.ConfigMenu");
        // The lookup requires exactly the (REPOPopupPage, ConfigEntryBase[]) parameters. When the
        // type or method is absent, only a warning is logged and nothing is patched.
        var createMethod = menuType == null
            ? null
            : AccessTools.Method(menuType, "CreateModEntries", new[] { typeof(REPOPopupPage), typeof(ConfigEntryBase[]) });
        if (createMethod == null)
        {
            SynoRioPlugin.Logger.LogWarning("REPOConfig labels could not be hooked; use SyvoLor > All Settings for localized controls.");
            return;
        }

        try
        {
            var patcher = new Harmony("com.dorrolin.syvolor.localization");
            // The prefix trims the entry array before REPOConfig builds rows. The postfix then
            // localizes the finished page.
            patcher.Patch(createMethod,
                prefix: new HarmonyMethod(typeof(ModLocalization), nameof(FilterHiddenConfigEntries)),
                postfix: new HarmonyMethod(typeof(ModLocalization), nameof(ConfigEntriesCreated)));

            // REPOConfig picks each entry's page name in a compiler-generated callback of CreateModEntries.
            var sectionCallback = menuType.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public)
                .SelectMany(nested => nested.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                .FirstOrDefault(candidate => candidate.Name.StartsWith("<CreateModEntries>b__", StringComparison.Ordinal) &&
                                             candidate.ReturnType == typeof(string) &&
                                             candidate.GetParameters().Length == 1 &&
                                             candidate.GetParameters()[0].ParameterType == typeof(ConfigEntryBase));
            if (sectionCallback != null)
                patcher.Patch(sectionCallback, postfix: new HarmonyMethod(typeof(ModLocalization), nameof(ConfigSectionSelected)));
            else SynoRioPlugin.Logger.LogWarning("REPOConfig section selector could not be hooked; Scout keys remain in Interface.");

            // The slider hook is optional, and no warning is logged when it is missing.
            var updateSliderText = AccessTools.Method(typeof(REPOSlider), "UpdateBarText");
            if (updateSliderText != null)
                patcher.Patch(updateSliderText, postfix: new HarmonyMethod(typeof(ModLocalization), nameof(ConfigSliderValueChanged)));
        }
        catch (Exception exception)
        {
            // An exception thrown while patching is logged, and the patches applied before it
            // remain in place.
            SynoRioPlugin.Logger.LogWarning($"REPOConfig labels could not be hooked: {exception.Message}");
        }
    }

    /// <summary>Description tags are BepInEx metadata, so this flag isolates obsolete settings from REPOConfig.</summary>
    internal static bool IsVisibleSetting(ConfigEntryBase entry) => !(entry.Description.Tags?.Any(tag => Equals(tag, "HideFromREPOConfig")) ?? false);

    private static void ConfigSectionSelected(ConfigEntryBase __0, ref string __result)
    {
        // __0 and __result are Harmony's positional argument and return value. Only GUI-section
        // entries are considered.
        if (config == null || __0.Definition.Section != "GUI") return;
        // Both abilities are shown under Scout.
        bool isScoutSetting = __0.Definition.Key is "Activate Scout Ability" or "Scout Predator Sense";
        // The ownership check keeps entries of other mods with the same key names on their
        // original page.
        if (isScoutSetting && config.Any(pair => ReferenceEquals(pair.Value, __0))) __result = "Scout";
    }

    // Only this mod's entries tagged as hidden are removed; entries of other mods pass unchanged.
    private static void FilterHiddenConfigEntries(ref ConfigEntryBase[] __1)
    {
        if (config == null) return;
        // Keeps every entry that does not belong to this mod's config, plus this mod's entries
        // that are not tagged hidden.
        __1 = __1.Where(entry => !config.Any(pair => ReferenceEquals(pair.Value, entry)) || IsVisibleSetting(entry)).ToArray();
    }

    private static void ConfigEntriesCreated(object[] __args)
    {
        // Arguments are found by type rather than position.
        var page = __args.OfType<REPOPopupPage>().FirstOrDefault();
        var entries = __args.OfType<ConfigEntryBase[]>().FirstOrDefault();
        // Pages without any of this mod's entries get no LocalizedConfigPage.
        if (page == null || entries == null || config == null ||
            !entries.Any(entry => config.Any(pair => ReferenceEquals(pair.Value, entry)))) return;
        var localized = page.GetComponent<LocalizedConfigPage>() ?? page.gameObject.AddComponent<LocalizedConfigPage>();
        localized.Refresh();
    }

    // REPOConfig constructs "slider: {value}" only in this shared method; keep the dynamic value translated.
    private static void ConfigSliderValueChanged(REPOSlider __instance, TextMeshProUGUI ___valueTMP, TextMeshProUGUI ___maskedValueTMP)
    {
        // The true argument also searches inactive parents. Sliders on pages without a
        // LocalizedConfigPage are skipped.
        var page = __instance.GetComponentInParent<LocalizedConfigPage>(true);
        if (page != null)
        {
            // sourceChanged forces the freshly written value text to become the new source before
            // translation.
            page.RefreshLabel(___valueTMP, true);
            page.RefreshLabel(___maskedValueTMP, true);
        }
    }
}

/// <summary>
/// Binds one TMP label to a fixed English/Russian pair.
/// </summary>
public sealed class LocalizedLabel : MonoBehaviour
{
    private TMP_Text label;
    private string en = string.Empty;
    private string ru = string.Empty;

    /// <summary>
    /// Subscribes in Awake and unsubscribes only in OnDestroy, so a disabled label still follows
    /// language changes.
    /// </summary>
    private void Awake() => ModLocalization.LanguageChanged += Refresh;

    private void OnEnable() => Refresh();

    public void Configure(TMP_Text target, string english, string russian)
    {
        label = target;
        en = english;
        ru = russian;
        Refresh();
    }

    private void Refresh()
    {
        // Configure may not have run yet when Awake or OnEnable fires, so a missing label is
        // skipped.
        if (label == null) return;
        label.text = ModLocalization.Text(en, ru);
        ModLocalization.ApplyFont(label);
    }

    private void OnDestroy() => ModLocalization.LanguageChanged -= Refresh;
}

/// <summary>Translates every visible REPOConfig row without changing its persistent object or key.</summary>
public sealed class LocalizedConfigPage : MonoBehaviour
{
    /// <summary>
    /// Per-label record that lets the page tell its own translations apart from text REPOConfig
    /// writes later.
    /// </summary>
    private sealed class LabelState
    {
        // Source is the untranslated REPOConfig text for the current row/value type.
        // Last is the displayed translation; a mismatch means REPOConfig explicitly rewrote the text.
        public string Source = string.Empty;
        public string Last = string.Empty;
    }

    /// <summary>
    /// Entries are never removed, so destroyed labels stay as keys for the life of the page.
    /// </summary>
    private readonly Dictionary<TMP_Text, LabelState> labels = new();
    /// <summary>
    /// Reset button label and the mask width it was last fitted to. LateUpdate compares against
    /// this width.
    /// </summary>
    private TMP_Text resetLabel;
    private float resetMaskWidth;

    /// <summary>
    /// Subscribes only while enabled. A page that was disabled during a language change catches up
    /// through the Refresh that follows.
    /// </summary>
    private void OnEnable()
    {
        ModLocalization.LanguageChanged += Refresh;
        Refresh();
    }

    private void OnDisable() => ModLocalization.LanguageChanged -= Refresh;

    private void LateUpdate()
    {
        REPOPopupPage page = GetComponent<REPOPopupPage>();
        // Refits the reset button whenever the page mask changes width, such as after a layout
        // rebuild.
        if (resetLabel != null && page != null && page.maskRectTransform != null && !Mathf.Approximately(resetMaskWidth, page.maskRectTransform.rect.width))
            FitResetButton(resetLabel);
    }

    internal void Refresh()
    {
        foreach (TMP_Text label in GetComponentsInChildren<TMP_Text>(true)) RefreshLabel(label);
    }

    internal void RefreshLabel(TMP_Text label, bool sourceChanged = false)
    {
        // Labels that carry a LocalizedLabel are managed by BindLabel and are skipped. Inside
        // input fields only the field's caption is translated, never the typed text.
        if (label == null || label.GetComponent<LocalizedLabel>() != null) return;
        REPOInputField input = label.GetComponentInParent<REPOInputField>();
        if (input == null || input.labelTMP == label)
        {
            if (!labels.TryGetValue(label, out LabelState source))
            {
                source = new LabelState { Source = label.text, Last = label.text };
                labels[label] = source;
            }
            else if (sourceChanged || label.text != source.Last)
            {
                source.Source = label.text;
            }
            // In English TranslateUi returns the source, so switching back restores REPOConfig's
            // original text.
            source.Last = ModLocalization.TranslateUi(source.Source);
            if (label.text != source.Last) label.text = source.Last;
        }
        ModLocalization.ApplyFont(label);
        // Compares the stored English source, because the visible text may already be Russian.
        if (labels.TryGetValue(label, out LabelState state) && state.Source == "Reset To Default") FitResetButton(label);
    }

    // Runtime-created REPOConfig buttons remain children of the mod page; shorten the same object the page owns.
    private void FitResetButton(TMP_Text label)
    {
        REPOButton button = label.GetComponentInParent<REPOButton>();
        REPOPopupPage page = GetComponent<REPOPopupPage>();
        // Only the button's own main label is fitted.
        if (button == null || button.labelTMP != label || page == null || page.maskRectTransform == null) return;
        resetLabel = label;
        float maskWidth = page.maskRectTransform.rect.width;
        // A mask of 16 or less leaves resetMaskWidth unchanged. LateUpdate therefore keeps
        // retrying until the mask becomes wider.
        if (maskWidth <= 16f) return;
        resetMaskWidth = maskWidth;
        // Leave the native left/right page padding as the horizontal invariant.
        float width = Mathf.Min(220f, maskWidth - 16f);
        button.overrideButtonSize = new Vector2(width, 26f);
        button.rectTransform.sizeDelta = new Vector2(width, 26f);
        var position = button.rectTransform.localPosition;
        position.x = (maskWidth - width) * 0.5f;
        button.rectTransform.localPosition = position;
        // Auto-sizing between 10 and 18 lets the longer Russian text fit on one line. The label
        // stretches across the button with a 6-unit inset on each side.
        label.enableWordWrapping = false;
        label.enableAutoSizing = true;
        label.fontSizeMin = 10f;
        label.fontSizeMax = 18f;
        label.fontSize = 18f;
        label.alignment = TextAlignmentOptions.Center;
        var rect = label.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(6f, 0f);
        rect.offsetMax = new Vector2(-6f, 0f);
    }
}
