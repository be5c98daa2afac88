/*
 * Binds every setting of the mod to a BepInEx ConfigFile, builds a MenuLib popup page and a lobby
 * role picker around them, and turns the saved role preference into a numeric role id. Bind must
 * run first: every entry property is null until then, and most readers dereference them with the
 * null-forgiving operator. Role ids are positions in LobbyRoleChoice.Names, and the enable flags,
 * custom names and random draw all key on those positions. A disabled or unknown preference is
 * read as Random, which draws uniformly among enabled ids. Menu widgets are created lazily and
 * cached; refresh methods resync them and drop any widget whose refresh throws.
 */
using BepInEx.Configuration;
using MenuLib;
using MenuLib.MonoBehaviors;
using System;
using System.Linq;
using UnityEngine;

namespace SynoRio;

public sealed class SynoRioConfig
{
    /// <summary>
    /// Choice name that is always placed first in the available list and stands for drawing a
    /// random enabled role. It has no case in IsRoleEnabled, so code compares it by name instead of
    /// checking it as an id.
    /// </summary>
    private const string RandomRoleName = "Random";
    /// <summary>
    /// Fallback preference that NormalizeRoleName returns for blank or unrecognised saved names. It
    /// is also the default value of SavedRole and of the Strongman display-name entry.
    /// </summary>
    private const string DefaultRoleName = "Strongman";
    /// <summary>
    /// Shared lookup table in which a role's id is its index. GetRoleId, IsRoleEnabled,
    /// RoleDisplayName and both enabled-role loops depend on this order. The enabled-role loops
    /// start at index 1, so entry 0 is never returned as an enabled role; Random is added to choice
    /// lists by name instead.
    /// </summary>
    private static readonly string[] AllRoleChoices = LobbyRoleChoice.Names;

    /// <summary>
    /// Backing file for every Bind and Save in this class. It is also handed to localization, the
    /// full settings menu, the translations and the default migrations.
    /// </summary>
    private readonly ConfigFile configFile;

    /// <summary>
    /// Role picker slider on the popup page. The page builder creates it once and RefreshRoleSlider
    /// resyncs it. It is reset to null when a refresh throws, so the next build of the page creates
    /// a fresh one.
    /// </summary>
    private REPOSlider? roleSlider;
    /// <summary>
    /// Language slider. Apart from the page builder, only the LanguageChanged handler touches it,
    /// and that handler tolerates null before the page is first built.
    /// </summary>
    private REPOSlider? languageSlider;
    /// <summary>
    /// Popup page cached by EnsureConfigPage, so the settings-menu builder can run repeatedly
    /// without creating duplicate pages.
    /// </summary>
    private REPOPopupPage? configPage;
    /// <summary>
    /// Reassigned each time MenuLib runs the settings-menu builder registered in RegisterMenu.
    /// </summary>
    private REPOButton? buttonOpen;
    private REPOButton? buttonClose;
    /// <summary>
    /// Respawn role toggle. ApplyLobbyToggleState clears it when setting its state throws, and the
    /// page builder then creates a new one.
    /// </summary>
    private REPOToggle? afterDeathRoleToggle;
    private REPOToggle? mageTopMana;
    /// <summary>
    /// Callback supplied by RegisterMenu for redrawing the Mage mana display. It is null until then
    /// and is invoked only from SetMageManaTop.
    /// </summary>
    private Action? updateManaDisplay;
    /// <summary>
    /// Both menus are created in RegisterMenu. The All Settings button reaches allSettingsMenu
    /// through a null-conditional call, so clicking it before RegisterMenu does nothing.
    /// </summary>
    private LocalizedSettingsMenu? allSettingsMenu;
    private LobbyRolePicker? lobbyRolePicker;

    /// <summary>
    /// Only stores the file; no entry exists until Bind runs.
    /// </summary>
    public SynoRioConfig(ConfigFile configFile)
    {
        this.configFile = configFile;
    }

    /// <summary>
    /// Every entry property below is assigned in Bind and stays null before it runs, so reading one
    /// earlier throws wherever the code uses the null-forgiving operator.
    /// </summary>
    public ConfigEntry<KeyCode>? ToggleKey { get; private set; }
    public ConfigEntry<int>? AbilityHudFontPercent { get; private set; }
    public ConfigEntry<KeyCode>? ShowSpellsKey { get; private set; }
    public ConfigEntry<KeyCode>? HealKey { get; private set; }
    public ConfigEntry<KeyCode>? GodzillaKey { get; private set; }
    public ConfigEntry<KeyCode>? JumpKey { get; private set; }
    public ConfigEntry<KeyCode>? ShallNotPassKey { get; private set; }
    public ConfigEntry<KeyCode>? StaminaKey { get; private set; }
    public ConfigEntry<KeyCode>? ScoutKey { get; private set; }
    public ConfigEntry<KeyCode>? ScoutPredatorKey { get; private set; }
    public ConfigEntry<KeyCode>? ChargeItemKey { get; private set; }
    public ConfigEntry<KeyCode>? MagnetPullKey { get; private set; }
    public ConfigEntry<KeyCode>? MagnetRetrieveKey { get; private set; }
    public ConfigEntry<KeyCode>? MagnetCompressKey { get; private set; }
    public ConfigEntry<KeyCode>? MagnetShotKey { get; private set; }
    public ConfigEntry<float>? RunnerSpeedMultiplier { get; private set; }
    public ConfigEntry<float>? RunnerStaminaMultiplier { get; private set; }
    public ConfigEntry<float>? TankHealthMultiplier { get; private set; }
    public ConfigEntry<float>? TankSpeedMultiplier { get; private set; }
    public ConfigEntry<int>? TankPassiveRegenAmount { get; private set; }
    public ConfigEntry<int>? TankPassiveRegenIntervalSeconds { get; private set; }
    public ConfigEntry<float>? StrongmanStrengthMultiplier { get; private set; }
    public ConfigEntry<float>? StrongmanStrengthBonus { get; private set; }
    public ConfigEntry<int>? StrongmanStaminaBonus { get; private set; }
    public ConfigEntry<float>? StrongmanJumpForceBonus { get; private set; }
    public ConfigEntry<float>? AthleticStrengthMultiplier { get; private set; }
    public ConfigEntry<int>? AthleticStaminaBonus { get; private set; }
    public ConfigEntry<float>? AthleticJumpForceBonus { get; private set; }
    public ConfigEntry<int>? AthleticExtraJumps { get; private set; }
    public ConfigEntry<float>? ReaperHealthMultiplier { get; private set; }
    public ConfigEntry<int>? ReaperHealAmountPerKill { get; private set; }
    public ConfigEntry<int>? ReaperBuffCooldownFrames { get; private set; }
    public ConfigEntry<float>? ReaperVampirismRadius { get; private set; }
    public ConfigEntry<float>? ScoutStaminaMultiplier { get; private set; }
    public ConfigEntry<float>? ScoutSprintRechargeMultiplier { get; private set; }
    public ConfigEntry<int>? ScoutAbilityCooldownSeconds { get; private set; }
    public ConfigEntry<int>? ScoutSensorCooldownSeconds { get; private set; }
    public ConfigEntry<float>? ScoutTreasureRadius { get; private set; }
    public ConfigEntry<int>? MageMaxMana { get; private set; }
    public ConfigEntry<int>? MageHealAmount { get; private set; }
    public ConfigEntry<int>? EngineerChargeStaminaCost { get; private set; }
    public ConfigEntry<int>? EngineerStaminaRestoreAmount { get; private set; }
    public ConfigEntry<int>? EngineerStaminaRestoreIntervalSeconds { get; private set; }
    public ConfigEntry<string>? CustomRoleNameRunner { get; private set; }
    public ConfigEntry<string>? CustomRoleNameTank { get; private set; }
    public ConfigEntry<string>? CustomRoleNameGambler { get; private set; }
    public ConfigEntry<string>? CustomRoleNameStrongman { get; private set; }
    public ConfigEntry<string>? CustomRoleNameAthletic { get; private set; }
    public ConfigEntry<string>? CustomRoleNameMage { get; private set; }
    public ConfigEntry<string>? CustomRoleNameReaper { get; private set; }
    public ConfigEntry<string>? CustomRoleNameScout { get; private set; }
    public ConfigEntry<string>? CustomRoleNameRegular { get; private set; }
    public ConfigEntry<string>? CustomRoleNameEngineer { get; private set; }
    public ConfigEntry<string>? CustomRoleNameMagnet { get; private set; }
    public ConfigEntry<string>? CustomRoleDecRunner { get; private set; }
    public ConfigEntry<string>? CustomRoleDecTank { get; private set; }
    public ConfigEntry<string>? CustomRoleDecGambler { get; private set; }
    public ConfigEntry<string>? CustomRoleDecStrongman { get; private set; }
    public ConfigEntry<string>? CustomRoleDecAthletic { get; private set; }
    public ConfigEntry<string>? CustomRoleDecMage { get; private set; }
    public ConfigEntry<string>? CustomRoleDecReaper { get; private set; }
    public ConfigEntry<string>? CustomRoleDecScout { get; private set; }
    public ConfigEntry<string>? CustomRoleDecRegular { get; private set; }
    public ConfigEntry<string>? CustomRoleDecEngineer { get; private set; }
    public ConfigEntry<string>? CustomRoleDecMagnet { get; private set; }
    /// <summary>
    /// Stores a role name, not an id. The name is kept even while its role is disabled, and readers
    /// such as ChosenRoleName translate it to Random until the role is enabled again.
    /// </summary>
    public ConfigEntry<string>? SavedRole { get; private set; }
    public ConfigEntry<bool>? EnableRoleUpgrades { get; private set; }
    public ConfigEntry<bool>? OnlyTeamRoleUpgradesInShop { get; private set; }
    public ConfigEntry<bool>? OnlyOwnRoleUpgrades { get; private set; }
    public ConfigEntry<bool>? AssignRoleAfterRevive { get; private set; }
    public ConfigEntry<bool>? MageTopManaConf { get; private set; }
    public ConfigEntry<bool>? ShowGUIAtStart { get; private set; }
    public ConfigEntry<bool>? EnableRunner { get; private set; }
    public ConfigEntry<bool>? EnableTank { get; private set; }
    public ConfigEntry<bool>? EnableGambler { get; private set; }
    public ConfigEntry<bool>? EnableStrongman { get; private set; }
    public ConfigEntry<bool>? EnableAthletic { get; private set; }
    public ConfigEntry<bool>? EnableMage { get; private set; }
    public ConfigEntry<bool>? EnableReaper { get; private set; }
    public ConfigEntry<bool>? EnableScout { get; private set; }
    public ConfigEntry<bool>? EnableRegular { get; private set; }
    public ConfigEntry<bool>? EnableEngineer { get; private set; }
    public ConfigEntry<bool>? EnableMagnet { get; private set; }
    /// <summary>
    /// Read through LobbySettings.Read rather than the entry's own Value. MageTopManaTop below
    /// instead reads the local Value directly.
    /// </summary>
    public bool AfterDeathNewRole => LobbySettings.Read(AssignRoleAfterRevive!);
    public bool MageTopManaTop => MageTopManaConf!.Value;

    /// <summary>
    /// Resolved preference: the normalized saved name when its role is enabled, otherwise Random.
    /// For example, a saved role whose enable flag is off yields Random while SavedRole still holds
    /// its name. Turning the flag back on therefore restores the choice without another write.
    /// </summary>
    public string ChosenRoleName => GetSelectableRoleName(SavedRole!.Value);

    /// <summary>
    /// Order matters inside Bind. Each migration runs right after the entries it reads are bound,
    /// and ValidateSavedRole runs once SavedRole exists. The language handler is attached last,
    /// after everything it reads is bound. Each call of Bind attaches one more LanguageChanged
    /// handler.
    /// </summary>
    public void Bind()
    {
        ModLocalization.Initialize(configFile);
        SavedRole = configFile.Bind(
            "Role",
            "Your selected role",
            DefaultRoleName,
            new ConfigDescription(
                "Preferred role for this player. Disabled preferred roles temporarily act as Random until enabled again.",
                new AcceptableValueList<string>(AllRoleChoices.Where(choice => !string.IsNullOrEmpty(choice)).ToArray())
            ));
        AssignRoleAfterRevive = configFile.Bind(
            "Role",
            "Reaasign roles after being revived",
            false,
            new ConfigDescription("When enabled, a player receives a new role after dying and being revived."));
        MageTopManaConf = configFile.Bind(
            "Role",
            "Place where mana is shown",
            true,
            new ConfigDescription("Controls Mage mana display placement. True shows mana at the top; false shows it beside the stamina UI."));
        ShowGUIAtStart = configFile.Bind(
            "GUI",
            "Show GUI when being assigned a role",
            true,
            new ConfigDescription("Shows the role information overlay when a role is assigned."));
        AbilityHudFontPercent = configFile.Bind(
            "GUI",
            "Ability HUD Font Size Percent",
            100,
            new ConfigDescription("Local size of role ability hints under the stamina bar. 100% is the default.",
                new AcceptableValueRange<int>(50, 200)));
        EnableRoleUpgrades = configFile.Bind(
            "Upgrades",
            "Enable Role Upgrades in Shop",
            true,
            new ConfigDescription("Enables SyvoLor upgrade items in the shop."));
        OnlyTeamRoleUpgradesInShop = configFile.Bind(
            "Upgrades",
            "Only Team Role Upgrades in Shop",
            true,
            new ConfigDescription("Host setting. Stocks SyvoLor upgrades for the team's choices on entering the shop. Random uses the last assigned role. Regular upgrades remain available."));
        OnlyOwnRoleUpgrades = configFile.Bind(
            "Upgrades",
            "Only Own Role Upgrades",
            true,
            new ConfigDescription("Host setting. Role upgrades can only be used on a level by a player with the matching role."));
        EnableRunner = configFile.Bind(
            "Role",
            "Enable Runner",
            true,
            new ConfigDescription("Allows Runner to be selected or randomly assigned."));
        EnableTank = configFile.Bind(
            "Role",
            "Enable Tank",
            true,
            new ConfigDescription("Allows Tank to be selected or randomly assigned."));
        EnableGambler = configFile.Bind(
            "Role",
            "Enable Gambler",
            true,
            new ConfigDescription("Allows Gambler to be selected or randomly assigned."));
        EnableStrongman = configFile.Bind(
            "Role",
            "Enable Strongman",
            true,
            new ConfigDescription("Allows Strongman to be selected or randomly assigned."));
        EnableAthletic = configFile.Bind(
            "Role",
            "Enable Athletic",
            true,
            new ConfigDescription("Allows Athletic to be selected or randomly assigned."));
        EnableMage = configFile.Bind(
            "Role",
            "Enable Mage",
            true,
            new ConfigDescription("Allows Mage to be selected or randomly assigned."));
        EnableReaper = configFile.Bind(
            "Role",
            "Enable Reaper",
            true,
            new ConfigDescription("Allows Reaper to be selected or randomly assigned."));
        EnableScout = configFile.Bind(
            "Role",
            "Enable Scout",
            true,
            new ConfigDescription("Allows Scout to be selected or randomly assigned."));
        EnableRegular = configFile.Bind(
            "Role",
            "Enable Regular",
            true,
            new ConfigDescription("Allows Regular to be selected or randomly assigned."));
        EnableEngineer = configFile.Bind(
            "Role",
            "Enable Engineer",
            true,
            new ConfigDescription("Allows Engineer to be selected or randomly assigned."));
        // The only enable flag that defaults to false, so Magnet stays out of the choice list and
        // out of random draws until a user turns it on.
        EnableMagnet = configFile.Bind(
            "Role",
            "Enable Magnet",
            false,
            new ConfigDescription("Allows the experimental Magnet (WIP) role to be selected or randomly assigned."));
        ToggleKey = configFile.Bind(
            "GUI",
            "GUI Toggle Key",
            KeyCode.R,
            new ConfigDescription("Key used to toggle the role information overlay."));
        ScoutKey = configFile.Bind(
            "GUI",
            "Activate Scout Ability",
            KeyCode.C,
            new ConfigDescription("Key used to activate Sensor. Default: C."));
        ScoutPredatorKey = configFile.Bind(
            "GUI",
            "Scout Predator Sense",
            KeyCode.F,
            new ConfigDescription("Key used to activate Predator Sense. Default: F."));
        // Runs only after both Scout key entries are bound, since it reads and rewrites them.
        MigrateScoutKeys();
        ShowSpellsKey = configFile.Bind(
            "Mage",
            "Show Spells",
            KeyCode.M,
            new ConfigDescription("Key used to show or hide the Mage spell list."));
        HealKey = configFile.Bind(
            "Mage",
            "Healing Spell",
            KeyCode.H,
            new ConfigDescription("Hold to sustain the Mage's healing cloud."));
        GodzillaKey = configFile.Bind(
            "Mage",
            "Godzilla Beam",
            KeyCode.J,
            new ConfigDescription("Hold to fire the Mage's Godzilla beam."));
        JumpKey = configFile.Bind(
            "Mage",
            "Jump Boost Spell",
            KeyCode.K,
            new ConfigDescription("Key used to cast the Zero Gravity staff effect on yourself."));
        ShallNotPassKey = configFile.Bind(
            "Mage",
            "You Shall Not Pass Spell",
            KeyCode.O,
            new ConfigDescription("Play You Shall Not Pass! for 5 mana. After 5 seconds, damage and repel all monsters within 10 m. The Mage takes 10 damage per enemy hit without self-knockback. No cooldown."));
        StaminaKey = configFile.Bind(
            "Mage",
            "Stamina Refill Spell",
            KeyCode.N,
            new ConfigDescription("Key used to cast Mage stamina refill."));
        ChargeItemKey = configFile.Bind(
            "Engineer",
            "Charge Held Item",
            KeyCode.C,
            new ConfigDescription("Engineer key for repairing a held valuable."));
        MagnetPullKey = configFile.Bind(
            "Magnet",
            "Magnetic Pull Key",
            KeyCode.C,
            new ConfigDescription("Press to pull a selected object. A second press does not cancel an active pull. Magnetic Pull has no cooldown. Default: C."));
        MagnetRetrieveKey = configFile.Bind(
            "Magnet",
            "Magnetic Launch Key",
            KeyCode.F,
            new ConfigDescription("Press to retrieve the earliest stored upper-slot item to the front. Requires a free front position and a free beam. Default: F."));
        MagnetCompressKey = configFile.Bind(
            "Magnet",
            "Magnet Compress Key",
            KeyCode.X,
            new ConfigDescription("Press to assemble a hoverboard from a large object in flight or held in front. Otherwise, compress the earliest eligible upper-slot valuable into a steel ball for 10 stamina. Default: X."));
        MagnetShotKey = configFile.Bind(
            "Magnet",
            "Magnet Shot Key",
            KeyCode.E,
            new ConfigDescription("Press to charge for 0.5 s and fire the earliest stored steel ball with an empty beam. Base stamina cost is 10 for small balls and 20 for large balls. Magnet Efficiency lowers the cost. Holding the key does not fire. Default: E."));
        RunnerSpeedMultiplier = configFile.Bind(
            "Runner",
            "Speed Multiplier",
            1.5f,
            new ConfigDescription(
                "Multiplier applied to Runner crouch, walk, and sprint speed.",
                new AcceptableValueRange<float>(0.1f, 5.0f)));
        RunnerStaminaMultiplier = configFile.Bind(
            "Runner",
            "Stamina Multiplier",
            1.5f,
            new ConfigDescription(
                "Multiplier applied to Runner max and current stamina.",
                new AcceptableValueRange<float>(0.1f, 5.0f)));
        TankHealthMultiplier = configFile.Bind(
            "Tank",
            "Health Multiplier",
            2.0f,
            new ConfigDescription(
                "Multiplier applied to Tank max and current health.",
                new AcceptableValueRange<float>(0.1f, 10.0f)));
        TankSpeedMultiplier = configFile.Bind(
            "Tank",
            "Speed Multiplier",
            0.8f,
            new ConfigDescription(
                "Multiplier applied to Tank crouch, walk, and sprint speed.",
                new AcceptableValueRange<float>(0.1f, 5.0f)));
        // Hidden one-time flag tagged HideFromREPOConfig. While it is false, a Tank speed still at
        // exactly 0.9 is lowered to 0.8; any other value is kept. Example: 0.9 becomes 0.8 and
        // 0.85 stays 0.85.
        var tankSpeedMigration = configFile.Bind("Internal", "Tank Speed Defaults Migrated", false,
            new ConfigDescription("One-time migration of the legacy Tank movement speed.", null, "HideFromREPOConfig"));
        if (!tankSpeedMigration.Value)
        {
            if (TankSpeedMultiplier.Value == 0.9f) TankSpeedMultiplier.Value = 0.8f;
            // The flag is set even when nothing was rewritten, so the check runs at most once per
            // config file. A later manual edit back to 0.9 is then kept.
            tankSpeedMigration.Value = true;
        }
        TankPassiveRegenAmount = configFile.Bind(
            "Tank",
            "Passive Regen Amount",
            1,
            new ConfigDescription(
                "Health restored each Tank passive regeneration tick.",
                new AcceptableValueRange<int>(0, 100)));
        TankPassiveRegenIntervalSeconds = configFile.Bind(
            "Tank",
            "Passive Regen Interval Seconds",
            5,
            new ConfigDescription(
                "Seconds between Tank passive regeneration ticks.",
                new AcceptableValueRange<int>(1, 300)));
        StrongmanStrengthMultiplier = configFile.Bind(
            "Strongman",
            "Strength Multiplier",
            1.5f,
            new ConfigDescription(
                "Multiplier applied to Strongman grab strength before the flat bonus.",
                new AcceptableValueRange<float>(0.1f, 10.0f)));
        StrongmanStrengthBonus = configFile.Bind(
            "Strongman",
            "Strength Bonus",
            0.5f,
            new ConfigDescription(
                "Flat grab strength bonus added after the Strongman multiplier.",
                new AcceptableValueRange<float>(0.0f, 10.0f)));
        StrongmanStaminaBonus = configFile.Bind(
            "Strongman",
            "Stamina Bonus",
            20,
            new ConfigDescription(
                "Flat max and current stamina bonus applied to Strongman.",
                new AcceptableValueRange<int>(0, 300)));
        StrongmanJumpForceBonus = configFile.Bind(
            "Strongman",
            "Jump Force Bonus",
            3.0f,
            new ConfigDescription(
                "Flat jump force bonus applied to Strongman.",
                new AcceptableValueRange<float>(0.0f, 50.0f)));
        AthleticStrengthMultiplier = configFile.Bind(
            "Athletic",
            "Strength Multiplier",
            1.4f,
            new ConfigDescription(
                "Multiplier applied to Athletic grab strength.",
                new AcceptableValueRange<float>(0.1f, 10.0f)));
        AthleticStaminaBonus = configFile.Bind(
            "Athletic",
            "Stamina Bonus",
            20,
            new ConfigDescription(
                "Flat max and current stamina bonus applied to Athletic.",
                new AcceptableValueRange<int>(0, 300)));
        AthleticJumpForceBonus = configFile.Bind(
            "Athletic",
            "Jump Force Bonus",
            3.0f,
            new ConfigDescription(
                "Flat jump force bonus applied to Athletic.",
                new AcceptableValueRange<float>(0.0f, 50.0f)));
        AthleticExtraJumps = configFile.Bind(
            "Athletic",
            "Extra Jumps",
            1,
            new ConfigDescription("Additional mid-air jumps for Athletic. One grants a double jump and stacks with purchased extra jumps.",
                new AcceptableValueRange<int>(0, 10)));
        ReaperHealthMultiplier = configFile.Bind(
            "Reaper",
            "Health Multiplier",
            1.5f,
            new ConfigDescription(
                "Multiplier applied to Reaper max and current health when the role is assigned.",
                new AcceptableValueRange<float>(0.1f, 10.0f)));
        ReaperHealAmountPerKill = configFile.Bind(
            "Reaper",
            "Heal Amount Per Enemy",
            20,
            new ConfigDescription(
                "Health restored by a living Reaper when an enemy dies within Vampirism Radius.",
                new AcceptableValueRange<int>(0, 1000)));
        // Receives the heal entry bound just above, so it must stay after that Bind. The Mage heal
        // entry gets the same call further down.
        RoleConfigMigrations.MigrateHealDefault(configFile, ReaperHealAmountPerKill, "Reaper", 30);
        ReaperVampirismRadius = configFile.Bind(
            "Reaper",
            "Vampirism Radius",
            10.0f,
            new ConfigDescription(
                "Maximum distance in metres for a Reaper to heal or harvest a soul from a dying enemy.",
                new AcceptableValueRange<float>(0.5f, 200.0f)));
        ReaperBuffCooldownFrames = configFile.Bind(
            "Reaper",
            "Buff Cooldown Frames",
            50,
            new ConfigDescription(
                "Update frames between heals from nearby enemy deaths.",
                new AcceptableValueRange<int>(0, 10000)));
        ScoutStaminaMultiplier = configFile.Bind(
            "Scout",
            "Stamina Multiplier",
            2.0f,
            new ConfigDescription(
                "Multiplier applied to Scout max and current stamina.",
                new AcceptableValueRange<float>(0.1f, 10.0f)));
        ScoutSprintRechargeMultiplier = configFile.Bind(
            "Scout",
            "Sprint Recharge Multiplier",
            2.0f,
            new ConfigDescription(
                "Multiplier applied to Scout stamina recharge amount.",
                new AcceptableValueRange<float>(0.1f, 10.0f)));
        ScoutAbilityCooldownSeconds = configFile.Bind(
            "Scout",
            "Ability Cooldown Seconds",
            60,
            new ConfigDescription(
                "Base cooldown of Predator Sense, starting after its 60-second effect ends. Scout Cooldown reduces both independent cooldowns.",
                new AcceptableValueRange<int>(0, 600)));
        ScoutSensorCooldownSeconds = configFile.Bind(
            "Scout",
            "Sensor Cooldown Seconds",
            120,
            new ConfigDescription(
                "Base cooldown of Sensor. Scout Cooldown reduces both independent cooldowns.",
                new AcceptableValueRange<int>(0, 1200)));
        ScoutTreasureRadius = configFile.Bind(
            "Scout",
            "Treasure Sense Radius",
            15.0f,
            new ConfigDescription("Host setting: scanning radius for valuables and cosmetic crates, in metres.", new AcceptableValueRange<float>(0.5f, 200f)));
        MageMaxMana = configFile.Bind(
            "Mage",
            "Max Mana",
            8,
            new ConfigDescription(
                "Maximum mana available to the Mage.",
                new AcceptableValueRange<int>(3, 12)));
        MageHealAmount = configFile.Bind(
            "Mage",
            "Heal Amount",
            4,
            new ConfigDescription(
                "Health restored to each player per tick of the Mage's healing cloud.",
                new AcceptableValueRange<int>(1, 100)));
        // Same migration call as for the Reaper heal, placed directly after the Mage heal entry it
        // receives.
        RoleConfigMigrations.MigrateHealDefault(configFile, MageHealAmount, "Mage", 5);
        EngineerChargeStaminaCost = configFile.Bind(
            "Engineer",
            "Charge Stamina Cost",
            10,
            new ConfigDescription(
                "Max stamina temporarily sacrificed when repairing a valuable.",
                new AcceptableValueRange<int>(0, 100)));
        EngineerStaminaRestoreAmount = configFile.Bind(
            "Engineer",
            "Stamina Restore Amount",
            5,
            new ConfigDescription(
                "Amount of sacrificed max stamina restored each restore tick.",
                new AcceptableValueRange<int>(0, 100)));
        EngineerStaminaRestoreIntervalSeconds = configFile.Bind(
            "Engineer",
            "Stamina Restore Interval Seconds",
            15,
            new ConfigDescription(
                "Seconds between Engineer stamina restore ticks.",
                new AcceptableValueRange<int>(1, 300)));
        CustomRoleNameRunner = configFile.Bind(
            "Role Names",
            "Runner Name",
            "Runner",
            new ConfigDescription("Display name for the Runner role."));
        CustomRoleNameTank = configFile.Bind(
            "Role Names",
            "Tank Name",
            "Tank",
            new ConfigDescription("Display name for the Tank role."));
        CustomRoleNameGambler = configFile.Bind(
            "Role Names",
            "Gambler Name",
            "Gambler",
            new ConfigDescription("Display name for the Gambler role."));
        // Uses DefaultRoleName as its default, so changing that constant also changes this entry's
        // default and the default that RoleDisplayName compares against.
        CustomRoleNameStrongman = configFile.Bind(
            "Role Names",
            "Strongman Name",
            DefaultRoleName,
            new ConfigDescription("Display name for the Strongman role."));
        CustomRoleNameAthletic = configFile.Bind(
            "Role Names",
            "Athletic Name",
            "Athletic",
            new ConfigDescription("Display name for the Athletic role."));
        CustomRoleNameMage = configFile.Bind(
            "Role Names",
            "Mage Name",
            "Mage",
            new ConfigDescription("Display name for the Mage role."));
        CustomRoleNameReaper = configFile.Bind(
            "Role Names",
            "Reaper Name",
            "Reaper",
            new ConfigDescription("Display name for the Reaper role."));
        CustomRoleNameScout = configFile.Bind(
            "Role Names",
            "Scout Name",
            "Scout",
            new ConfigDescription("Display name for the Scout role."));
        CustomRoleNameRegular = configFile.Bind(
            "Role Names",
            "Regular Name",
            "Regular",
            new ConfigDescription("Display name for the Regular role."));
        CustomRoleNameEngineer = configFile.Bind(
            "Role Names",
            "Engineer Name",
            "Engineer",
            new ConfigDescription("Display name for the Engineer role."));
        // The default carries a suffix, which is why RoleDisplayName also counts a plain Magnet
        // name as the default.
        CustomRoleNameMagnet = configFile.Bind(
            "Role Names",
            "Magnet Name",
            "Magnet (WIP)",
            new ConfigDescription("Display name for the Magnet role."));
        CustomRoleDecRunner = configFile.Bind(
            "Role Descriptions",
            "Runner Description",
            "You have more stamina and run much faster than everyone else!",
            new ConfigDescription("Role assignment text shown for Runner."));
        CustomRoleDecTank = configFile.Bind(
            "Role Descriptions",
            "Tank Description",
            "You walk slower but your hp is doubled!",
            new ConfigDescription("Role assignment text shown for Tank."));
        CustomRoleDecGambler = configFile.Bind(
            "Role Descriptions",
            "Gambler Description",
            "A risk-taking wildcard.",
            new ConfigDescription("Role assignment text shown for Gambler. [CHANCE] uses the configured healing shot chance."));
        CustomRoleDecStrongman = configFile.Bind(
            "Role Descriptions",
            "Strongman Description",
            "You're incredibly strong!",
            new ConfigDescription("Role assignment text shown for Strongman."));
        CustomRoleDecAthletic = configFile.Bind(
            "Role Descriptions",
            "Athletic Description",
            "You have more stamina, strength and can jump higher",
            new ConfigDescription("Role assignment text shown for Athletic."));
        CustomRoleDecMage = configFile.Bind(
            "Role Descriptions",
            "Mage Description",
            "You are able to use your mana to become incredibly strong!",
            new ConfigDescription("Role assignment text shown for Mage."));
        CustomRoleDecReaper = configFile.Bind(
            "Role Descriptions",
            "Reaper Description",
            "Enemies dying within [RADIUS] m restore your health and grant one soul regardless of your health.",
            new ConfigDescription(
                "Role assignment text shown for Reaper. [RADIUS] uses the configured vampirism radius (10m by default)."));
        CustomRoleDecScout = configFile.Bind(
            "Role Descriptions",
            "Scout Description",
            "Your stamina is more efficient. [C] Sensor discovers nearby valuables for the team. [F] Predator Sense highlights all active enemies through walls for you for 60 seconds. Other players see them as red dots on the map during the effect. Then its cooldown starts. Scout Cooldown Upgrade reduces both independent cooldowns.",
            new ConfigDescription("Scout role description. [C] and [F] use the configured Sensor and Predator Sense keys."));
        CustomRoleDecRegular = configFile.Bind(
            "Role Descriptions",
            "Regular Description",
            "Your stat upgrades are [BONUS]% stronger.",
            new ConfigDescription(
                "Role assignment text shown for Regular. [BONUS] uses the configured stat upgrade bonus."));
        CustomRoleDecEngineer = configFile.Bind(
            "Role Descriptions",
            "Engineer Description",
            "You recharge equipment in your inventory and repair valuables.",
            new ConfigDescription("Role assignment text shown for Engineer."));
        CustomRoleDecMagnet = configFile.Bind(
            "Role Descriptions",
            "Magnet Description",
            "You control object movement and inertia.",
            new ConfigDescription("Role assignment text shown for Magnet. [C], [F], [X] and [E] use the configured ability keys."));
        // Runs after SavedRole and every enable flag are bound. It rewrites an unrecognised or
        // oddly cased saved name before any reader sees it.
        ValidateSavedRole();
        ConfigTranslations.RegisterAll(configFile);
        // Keeps menus that are already built in step with a language switch. The language slider
        // moves to 0 for English or 1 for Russian, and the false argument keeps its change
        // callback from firing. Role labels are then rebuilt, and the active role text is
        // refreshed when a manager exists.
        ModLocalization.LanguageChanged += () =>
        {
            if (languageSlider != null)
                languageSlider.SetValue(ModLocalization.IsRussian ? 1f : 0f, false);
            RefreshRoleSlider();
            SynoRio.Roles.Sender.manager?.RefreshRoleText();
        };
    }

    /// <summary>
    /// Stores the mana redraw callback, creates both menus, and then registers builders with
    /// MenuLib. The settings builder goes through EnsureConfigPage, so the popup page is created
    /// only once however often the settings menu is built.
    /// </summary>
    public void RegisterMenu(Action updateManaDisplay)
    {
        this.updateManaDisplay = updateManaDisplay;
        allSettingsMenu = new LocalizedSettingsMenu(configFile);
        lobbyRolePicker = new LobbyRolePicker(this);

        MenuAPI.AddElementToSettingsMenu(parent =>
        {
            EnsureConfigPage();
            buttonOpen = MenuAPI.CreateREPOButton(
                "SyvoLor Config",
                OpenMenu,
                parent,
                new Vector2(500, 10));
            ModLocalization.BindLabel(buttonOpen.labelTMP, "SyvoLor Config", "Настройки SyvoLor");
        });

        MenuAPI.AddElementToLobbyMenu(parent => lobbyRolePicker.Build(parent));
    }

    /// <summary>
    /// Refreshes the role slider before opening, so its options and selection reflect enable flags
    /// or a preference that changed since the page was last shown.
    /// </summary>
    internal void OpenMenu()
    {
        var page = EnsureConfigPage();
        RefreshRoleSlider();
        page.OpenPage(false);
    }

    /// <summary>
    /// One-time remap of old Scout key defaults, tracked by a hidden version entry. Each key moves
    /// only when it still holds its old default and the new key would not collide with the other.
    /// Example: Sensor G with Predator H becomes C and F. Sensor G with Predator C leaves Sensor on
    /// G, and Predator stays too because C is not H.
    /// </summary>
    private void MigrateScoutKeys()
    {
        var migration = configFile.Bind("Internal", "Scout Controls Version", 0,
            new ConfigDescription("Scout default key migration version.", null, "HideFromREPOConfig"));
        // A version of 1 or higher means the remap already ran, including runs where no key
        // changed.
        if (migration.Value >= 1) return;
        // ScoutKey is updated first, so the collision check on the next line sees its new value.
        if (ScoutKey!.Value == KeyCode.G && ScoutPredatorKey!.Value != KeyCode.C) ScoutKey.Value = KeyCode.C;
        if (ScoutPredatorKey!.Value == KeyCode.H && ScoutKey.Value != KeyCode.F) ScoutPredatorKey.Value = KeyCode.F;
        // The version is bumped and saved immediately, so the remap is not retried on the next
        // launch.
        migration.Value = 1;
        configFile.Save();
    }

    /// <summary>
    /// Turns the saved preference into a role id. Random, whether chosen or forced by a disabled
    /// preference, draws from the enabled roles and returns -1 when none are enabled. Any other
    /// name that reaches GetRoleId here has already been confirmed as enabled by
    /// GetSelectableRoleName.
    /// </summary>
    public int GetSelectedRoleId(System.Random random)
    {
        var roleName = GetSelectableRoleName(SavedRole!.Value);

        if (roleName == RandomRoleName) return GetRandomEnabledRoleId(random);

        return GetRoleId(roleName);
    }

    /// <summary>
    /// Keeps a role id only when IsRoleEnabled accepts it; otherwise it draws a random enabled id.
    /// Ids without a switch case, such as 0, 5 or anything above 12, always fall through to the
    /// draw, which returns -1 if no role is enabled.
    /// </summary>
    public int ResolveEnabledRoleIdOrRandom(int roleId, System.Random random)
    {
        if (IsRoleEnabled(roleId))
        {
            return roleId;
        }

        return GetRandomEnabledRoleId(random);
    }

    /// <summary>
    /// Builds the popup page on the first call and returns the cached page afterwards. Each
    /// scroll-view builder returns its widget's rectTransform. The role, respawn and mana builders
    /// reuse an existing widget and create one only when the field is null, which is how a widget
    /// dropped after a failed refresh gets rebuilt.
    /// </summary>
    private REPOPopupPage EnsureConfigPage()
    {
        if (configPage != null) return configPage;

        configPage = MenuAPI.CreateREPOPopupPage("SyvoLor", REPOPopupPage.PresetSide.Left, true, true, 1.5f);

        configPage.AddElementToScrollView(scrollView =>
        {
            // Unlike the builders below, this one has no null guard, so each run creates a new
            // language slider and replaces the field.
            languageSlider = MenuAPI.CreateREPOSlider(
                "Language",
                "EN / RU",
                ModLocalization.SetLanguage,
                scrollView,
                new[] { "EN", "RU" },
                ModLocalization.Language);
            ModLocalization.BindLabel(languageSlider.labelTMP, "Language", "Язык");
            ModLocalization.ApplyFont(languageSlider.descriptionTMP!);
            return languageSlider.rectTransform;
        });

        configPage.AddElementToScrollView(scrollView =>
        {
            if (roleSlider == null)
            {
                var choices = GetAvailableRoleChoices();
                var choiceLabels = choices.Select(RoleDisplayName).ToArray();
                // Index of the resolved preference in the choice list, clamped to 0 (Random) when
                // the name is absent. Example: with three choices where the saved role is the
                // third, the index is 2, and that choice's label becomes the slider's starting
                // option.
                var currentIndex = Math.Max(0, Array.IndexOf(choices, GetSelectableRoleName(SavedRole!.Value)));

                // The slider reports only an index, which SetSelectedRole maps back to a choice
                // name.
                roleSlider = MenuAPI.CreateREPOSlider(
                    "Role",
                    "Choose your role",
                    SetSelectedRole,
                    scrollView,
                    choiceLabels,
                    choiceLabels[currentIndex]);
                ModLocalization.BindLabel(roleSlider.labelTMP, "Role", "Роль");
                ModLocalization.BindLabel(roleSlider.descriptionTMP!, "Choose your role", "Выберите роль");
                ModLocalization.ApplyFonts(roleSlider);
            }

            return roleSlider.rectTransform;
        });

        configPage.AddElementToScrollView(scrollView =>
        {
            if (afterDeathRoleToggle == null)
            {
                // Starts from AfterDeathNewRole, the value read through LobbySettings, not the
                // local entry alone.
                afterDeathRoleToggle = MenuAPI.CreateREPOToggle(
                    "Reassign role on respawn",
                    SetReassignRoleAfterRevive,
                    scrollView,
                    new Vector2(0, 0),
                    "ON",
                    "OFF",
                    AfterDeathNewRole);
                ModLocalization.BindLabel(afterDeathRoleToggle.labelTMP, "Reassign role on respawn",
                    "Менять роль после воскрешения");
                ModLocalization.BindLabel(afterDeathRoleToggle.leftButtonTMP, "ON", "ВКЛ");
                ModLocalization.BindLabel(afterDeathRoleToggle.rightButtonTMP, "OFF", "ВЫКЛ");
            }

            return afterDeathRoleToggle.rectTransform;
        });

        configPage.AddElementToScrollView(scrollView =>
        {
            if (mageTopMana == null)
            {
                // Starts from the local MageTopManaConf value, since this setting is not read
                // through LobbySettings.
                mageTopMana = MenuAPI.CreateREPOToggle(
                    "Mage Mana Position",
                    SetMageManaTop,
                    scrollView,
                    new Vector2(0, 0),
                    "TOP",
                    "LEFT",
                    MageTopManaConf!.Value);
                ModLocalization.BindLabel(mageTopMana.labelTMP, "Mage Mana Position", "Расположение маны");
                ModLocalization.BindLabel(mageTopMana.leftButtonTMP, "TOP", "СВЕРХУ");
                ModLocalization.BindLabel(mageTopMana.rightButtonTMP, "LEFT", "СЛЕВА");
            }

            return mageTopMana.rectTransform;
        });

        configPage.AddElementToScrollView(scrollView =>
        {
            var buttonAll = MenuAPI.CreateREPOButton(
                "All Settings",
                () => allSettingsMenu?.Open(),
                scrollView,
                new Vector2(0, 0));
            ModLocalization.BindLabel(buttonAll.labelTMP, "All Settings", "Все настройки");

            return buttonAll.rectTransform;
        }, 5);

        // The Back button sits outside the scroll view and is created only once; its lambda closes
        // the cached page.
        configPage.AddElement(parent =>
        {
            if (buttonClose == null)
            {
                buttonClose = MenuAPI.CreateREPOButton(
                    "Back",
                    () => configPage.ClosePage(false),
                    parent,
                    Vector2.zero);
                ModLocalization.BindLabel(buttonClose.labelTMP, "Back", "Назад");
            }
        });

        return configPage;
    }

    /// <summary>
    /// Maps a slider index back to a choice name using a freshly built choice list.
    /// RefreshRoleSlider builds the slider's options from the same list, so the indices line up.
    /// </summary>
    private void SetSelectedRole(int index)
    {
        var choices = GetAvailableRoleChoices();

        // An index outside the current list is ignored, and the saved role is left untouched.
        if (index < 0 || index >= choices.Length) return;

        ConfirmRoleChoice(choices[index]);
    }

    /// <summary>
    /// SelectedRoleChoice is the choice actually used, which is Random when the preference is
    /// disabled. PreferredRoleChoice is the normalized stored name, even when its role is off.
    /// </summary>
    internal string SelectedRoleChoice => ChosenRoleName;
    internal string PreferredRoleChoice => NormalizeRoleName(SavedRole!.Value);

    /// <summary>
    /// Accepts only a name in the current choice list, matched exactly and case-sensitively. Random
    /// and enabled roles pass. A disabled role or a differently cased name returns false and
    /// nothing is saved.
    /// </summary>
    internal bool ConfirmRoleChoice(string choice)
    {
        if (!GetAvailableRoleChoices().Contains(choice, StringComparer.Ordinal))
            return false;

        SavedRole!.Value = choice;
        // Saved before the slider refresh, so RefreshRoleSlider already sees the new preference.
        configFile.Save();
        RefreshRoleSlider();
        return true;
    }

    /// <summary>
    /// Describes a choice by its id; a name that is not in the table reaches DescribeRole as -1.
    /// </summary>
    internal string RoleDescription(string choice) => SynoRio.Roles.ClassManager.DescribeRole(GetRoleId(choice), this);

    /// <summary>
    /// When LobbySettings.UsesHost is true, the local entry is not written. The toggle is snapped
    /// back to the lobby value instead, so a local click reverts.
    /// </summary>
    private void SetReassignRoleAfterRevive(bool enabled)
    {
        // The shared toggle is synchronized by having the host perform the change.
        if (LobbySettings.UsesHost)
        {
            ApplyLobbyToggleState();
            return;
        }

        AssignRoleAfterRevive!.Value = enabled;
        configFile.Save();
    }

    /// <summary>
    /// Resyncs everything that shows lobby-dependent values: the role slider options, the respawn
    /// toggle, the upgrade presentation and the active role text.
    /// </summary>
    internal void RefreshLobbySettings()
    {
        RefreshRoleSlider();
        ApplyLobbyToggleState();
        SynoRioPlugin.UpdateUpgradePresentation();
        SynoRio.Roles.Sender.manager?.RefreshRoleText();
    }

    /// <summary>
    /// Sets the respawn toggle to the lobby value with its callback suppressed, so
    /// SetReassignRoleAfterRevive is not re-entered. It does nothing unless the toggle, its
    /// transforms and both named child images can be found. If SetState still throws, the toggle is
    /// dropped and a warning is logged, so the next page build creates a new one.
    /// </summary>
    private void ApplyLobbyToggleState()
    {
        var toggle = afterDeathRoleToggle;
        if (toggle == null) return;
        var transform = toggle.transform;
        var rectTransform = toggle.rectTransform;
        if (transform == null || rectTransform == null ||
            transform.Find("RawImage (1) Left") == null ||
            transform.Find("RawImage (1) Right") == null)
            return;
        try { toggle.SetState(AfterDeathNewRole, false); }
        catch (Exception exception)
        {
            afterDeathRoleToggle = null;
            SynoRioPlugin.Logger.LogWarning($"Could not refresh the respawn role toggle: {exception.Message}");
        }
    }

    /// <summary>
    /// Saves the mana placement locally and redraws only when the local GUI reports a Mage role.
    /// The redraw is skipped if RegisterMenu has not yet supplied the callback.
    /// </summary>
    private void SetMageManaTop(bool enabled)
    {
        MageTopManaConf!.Value = enabled;
        configFile.Save();

        if (SynoRio.Roles.Patches.guiManager.isMage) updateManaDisplay?.Invoke();
    }

    /// <summary>
    /// Rebuilds the slider labels from the current choice list and selects the resolved preference,
    /// falling back to index 0 (Random) when it is missing. Returns quietly when no slider has been
    /// built yet.
    /// </summary>
    private void RefreshRoleSlider()
    {
        var slider = roleSlider;
        if (slider == null || slider.rectTransform == null) return;
        var choices = GetAvailableRoleChoices();
        var current = GetSelectableRoleName(SavedRole!.Value);
        var index = Array.IndexOf(choices, current);
        if (index < 0) index = 0;
        try
        {
            // Labels are replaced before SetValue, so the index refers to the new list rather than
            // the old one.
            slider.stringOptions = choices.Select(RoleDisplayName).ToArray();
            slider.SetValue(index, false);
        }
        catch (Exception exception)
        {
            // A slider that throws is abandoned, and the next page build creates a fresh one from
            // the current state.
            roleSlider = null;
            SynoRioPlugin.Logger.LogWarning($"Could not refresh the role slider: {exception.Message}");
        }
    }

    /// <summary>
    /// Name-based overload. A name absent from the table becomes -1 and is labelled like Random
    /// unless the catalog knows that id.
    /// </summary>
    public string RoleDisplayName(string roleId) => RoleDisplayName(GetRoleId(roleId));

    /// <summary>
    /// Shows the built-in localized catalog name while the configured name is still the default,
    /// the translated default, or an old Magnet name. Any real customisation is shown through
    /// ModLocalization.Configured. Ids without a name entry get the catalog name when one exists,
    /// otherwise a localized Random label.
    /// </summary>
    public string RoleDisplayName(int roleId)
    {
        var nameConfig = roleId switch
        {
            1 => CustomRoleNameRunner,
            2 => CustomRoleNameTank,
            3 => CustomRoleNameGambler,
            4 => CustomRoleNameStrongman,
            6 => CustomRoleNameAthletic,
            7 => CustomRoleNameMage,
            8 => CustomRoleNameReaper,
            9 => CustomRoleNameScout,
            10 => CustomRoleNameRegular,
            11 => CustomRoleNameEngineer,
            12 => CustomRoleNameMagnet,
            _ => null
        };
        // Custom names are read through LobbySettings.Read, like the enable flags; ids without an
        // entry leave this null.
        var customName = nameConfig is null ? null : LobbySettings.Read(nameConfig);
        // Old Magnet names without the suffix, in English or Russian, count as the default and so
        // show the current catalog name. Example: an entry holding Magnet counts as the default,
        // while Magnet Pro does not.
        bool legacyMagnet = roleId == 12 && customName is "Magnet" or "Магнит";
        // Example: a Tank entry left at Tank, or set to its translated default, shows the catalog
        // name in the current language, while a value of Bulwark shows Bulwark.
        if ((nameConfig is null || customName == nameConfig.DefaultValue.ToString() || legacyMagnet ||
            customName == ConfigTranslations.RoleName(nameConfig.DefaultValue.ToString())) &&
            RoleTextCatalog.TryGet(roleId, out RoleText text, ModLocalization.IsRussian))
            return text.Name;
        // Reached when the catalog has no text for the id or when the name is customised.
        return nameConfig is null ? ModLocalization.Text(RandomRoleName, ConfigTranslations.RoleName(RandomRoleName))
            : ModLocalization.Configured(nameConfig, customName);
    }

    /// <summary>
    /// Rewrites a saved name whenever NormalizeRoleName changes it, logging a warning and saving. A
    /// name that differs only in case or surrounding spaces gets the table's spelling, and blank or
    /// unknown names become Strongman. The enable state is not checked here.
    /// </summary>
    private void ValidateSavedRole()
    {
        var current = SavedRole!.Value;
        var normalized = NormalizeRoleName(current);

        if (!string.Equals(current, normalized, StringComparison.Ordinal))
        {
            SynoRioPlugin.Logger.LogWarning(
                $"Saved SynoRio role '{current}' is invalid. Falling back to {normalized}.");
            SavedRole.Value = normalized;
            configFile.Save();
        }
    }

    /// <summary>
    /// Returns Random first, then every enabled name in table order, starting at index 1. Example:
    /// with only ids 1 and 9 enabled, the result has three entries: Random, then the names at
    /// indexes 1 and 9.
    /// </summary>
    internal string[] GetAvailableRoleChoices()
    {
        var choices = new System.Collections.Generic.List<string> { RandomRoleName };

        for (var i = 1; i < AllRoleChoices.Length; i++)
        {
            if (IsRoleEnabled(i))
                choices.Add(AllRoleChoices[i]);
        }

        return choices.ToArray();
    }

    /// <summary>
    /// Normalizes the name, then keeps it only when it is Random or an enabled role. Everything
    /// else reads as Random, including an unknown name that normalized to Strongman while Strongman
    /// is disabled.
    /// </summary>
    private string GetSelectableRoleName(string roleName)
    {
        var normalized = NormalizeRoleName(roleName);

        if (normalized == RandomRoleName || IsRoleEnabled(normalized))
            return normalized;

        return RandomRoleName;
    }

    /// <summary>
    /// Trims the input and matches it case-insensitively against the table, returning the table's
    /// own spelling. Blank or unmatched input returns Strongman, so the result is never empty.
    /// </summary>
    private string NormalizeRoleName(string roleName)
    {
        if (string.IsNullOrWhiteSpace(roleName))
            return DefaultRoleName;

        foreach (var choice in AllRoleChoices)
        {
            if (string.Equals(choice, roleName.Trim(), StringComparison.OrdinalIgnoreCase))
                return choice;
        }

        return DefaultRoleName;
    }

    /// <summary>
    /// Uniform draw over the enabled ids. With ids 1, 2 and 9 enabled, random.Next(3) returns 0, 1
    /// or 2, which maps to one of them. Returns -1 when none are enabled, without consuming a
    /// random number.
    /// </summary>
    private int GetRandomEnabledRoleId(System.Random random)
    {
        var enabledRoleIds = GetEnabledRoleIds();

        if (enabledRoleIds.Count == 0)
            return -1;

        return enabledRoleIds[random.Next(enabledRoleIds.Count)];
    }

    /// <summary>
    /// Collects the ids from 1 up to the table length whose enable flag is on; ids without a switch
    /// case are skipped.
    /// </summary>
    private System.Collections.Generic.List<int> GetEnabledRoleIds()
    {
        var enabledRoleIds = new System.Collections.Generic.List<int>();

        for (var i = 1; i < AllRoleChoices.Length; i++)
        {
            if (IsRoleEnabled(i))
                enabledRoleIds.Add(i);
        }

        return enabledRoleIds;
    }

    /// <summary>
    /// Exact, case-sensitive lookup, so callers must pass names already normalized to the table's
    /// spelling. Unknown names return -1.
    /// </summary>
    private int GetRoleId(string roleName)
    {
        for (var i = 0; i < AllRoleChoices.Length; i++)
        {
            if (AllRoleChoices[i] == roleName)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Name overload used with normalized names. An unknown name becomes -1 and is therefore
    /// treated as disabled.
    /// </summary>
    private bool IsRoleEnabled(string roleName)
    {
        return IsRoleEnabled(GetRoleId(roleName));
    }

    /// <summary>
    /// Only ids 1 to 4 and 6 to 12 have flags; 5, 0, negative ids and larger ids are always
    /// disabled. Each flag is read through LobbySettings.Read, like the respawn setting.
    /// </summary>
    internal bool IsRoleEnabled(int roleId) => roleId switch
    {
        1 => LobbySettings.Read(EnableRunner!),
        2 => LobbySettings.Read(EnableTank!),
        3 => LobbySettings.Read(EnableGambler!),
        4 => LobbySettings.Read(EnableStrongman!),
        6 => LobbySettings.Read(EnableAthletic!),
        7 => LobbySettings.Read(EnableMage!),
        8 => LobbySettings.Read(EnableReaper!),
        9 => LobbySettings.Read(EnableScout!),
        10 => LobbySettings.Read(EnableRegular!),
        11 => LobbySettings.Read(EnableEngineer!),
        12 => LobbySettings.Read(EnableMagnet!),
        _ => false
    };
}
