/*
 * Builds the mod's BepInEx plugin. Awake binds settings, starts audio loading, adds the lobby and
 * role components and applies every Harmony patch class, then loads the asset bundle and turns
 * each role upgrade definition into a purchasable shop item and a REPOLib player upgrade. For each
 * definition, the bundle Item and prefab are cloned under a hidden persistent parent, renamed,
 * validated and fitted with networking, grab, impact and upgrade components, and linked to a
 * StatsManager per-player dictionary under its stat key. The registeredRoleItems map, filled
 * during that load, is what later item lookups, language refreshes and stats-name updates read.
 * When a spawned upgrade is used, the nested runtime binder sends the toggle through ItemUpgrade
 * to raise the player's level, and the callbacks handed to REPOLib write that level into the role
 * stats and refresh local effects.
 */
using System.Collections.Generic;
using System;
using System.IO;
using UnityEngine;
using Photon.Pun;
using HarmonyLib;
using UnityEngine.Events;
using SerializeField = UnityEngine.SerializeField;
using TMPro;
using BepInEx.Configuration;
using BepInEx.Logging;
using REPOLib;
using REPOLib.Modules;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using System.Reflection;
using Unity.VisualScripting;
using System.Collections;
using Photon.Realtime;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.Collections.Concurrent;
using SynoRio.Roles.Patches;
using SynoRio.Roles;

namespace SynoRio
{
    /// <summary>
    /// BepInEx loads the three hard dependencies before this plugin, at or above the given
    /// versions; REPOConomyPlus is only a soft dependency, so the plugin still loads without it.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("REPOLib", "4.3.0")]
    [BepInDependency("nickklmao.menulib", "2.6.2")]
    [BepInDependency("nickklmao.repoconfig", "1.2.7")]
    [BepInDependency("PxntxrezStudio.REPOConomyPlus", BepInDependency.DependencyFlags.SoftDependency)]
    public class SynoRioPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake; the null! initializer only silences nullable warnings, so reading it
        /// before Awake yields null.
        /// </summary>
        public static SynoRioPlugin Instance { get; private set; } = null!;
        /// <summary>
        /// Hides the instance Logger with a static one so the static helpers below can log; it is
        /// set from base.Logger at the start of Awake.
        /// </summary>
        internal static new ManualLogSource Logger { get; private set; } = null!;
        /// <summary>
        /// Created and bound in Awake, before any component that reads SavedRole or
        /// PreferredRoleChoice is added.
        /// </summary>
        public static SynoRioConfig Settings { get; private set; } = null!;

        /// <summary>
        /// The GUID also serves as the Harmony instance id.
        /// </summary>
        public const string PluginGuid = "com.dorrolin.syvolor";
        public const string PluginName = "SyvoLor";
        public const string PluginVersion = "1.7.8";
        /// <summary>
        /// File name of the asset bundle, resolved next to the plugin DLL by getPath.
        /// </summary>
        public const string AssetBundleName = "SynoRio_assets";

        // Stat keys used by REPOLib upgrades.
        private const string ManaUpgradeStatKey = "playerUpgradeManaRegeneration";
        /// <summary>
        /// Matched in ApplyRoleUpgradeLevel and ApplyLocalRoleUpgradeEffects to pick the scout
        /// refresh.
        /// </summary>
        private const string ScoutUpgradeStatKey = "playerUpgradeScoutCooldownReduction";
        /// <summary>
        /// Given to each upgrade prefab's RoomVolumeCheck as currentSize.
        /// </summary>
        private static readonly Vector3 UpgradeColliderSize = new Vector3(0.178823131f, 0.268984824f, 0.0722102374f);

        /// <summary>
        /// One table entry per upgrade: AssetName is the shop name and the registeredRoleItems key,
        /// UpgradeId is the REPOLib id, StatKey is the StatsManager dictionary key, and
        /// SourceAssetName is the bundle asset actually loaded.
        /// </summary>
        private sealed class RoleUpgradeDefinition
        {
            public RoleUpgradeDefinition(string assetName, string upgradeId, string statKey, string? sourceAssetName = null)
            {
                AssetName = assetName;
                UpgradeId = upgradeId;
                StatKey = statKey;
                // With no source given, the entry loads its own asset, so UsesRuntimeTemplate is
                // false.
                SourceAssetName = sourceAssetName ?? assetName;
            }

            public string AssetName { get; }
            public string UpgradeId { get; }
            public string StatKey { get; }
            public string SourceAssetName { get; }
            /// <summary>
            /// True when the entry is built from another asset; for example "Dodge Upgrade" loads
            /// "Scout Cooldown Upgrade", which decides the SyvoLor_ prefix in the registered name.
            /// </summary>
            public bool UsesRuntimeTemplate => SourceAssetName != AssetName;
        }

        /// <summary>
        /// Shorthand for entries that take their stat key from RoleUpgradeProgression.StatKey and
        /// borrow the scout cooldown asset as their template.
        /// </summary>
        private static RoleUpgradeDefinition CustomUpgrade(string name, string id) =>
            new(name, id, RoleUpgradeProgression.StatKey(id), "Scout Cooldown Upgrade");

        /// <summary>
        /// Iteration order of this array is the registration order in Awake and the order of every
        /// later loop; the first three spell out their stat keys, and the last two load their own
        /// bundle assets.
        /// </summary>
        private static readonly RoleUpgradeDefinition[] RoleUpgradeDefinitions =
        {
            new("Vampirism Aura Upgrade", "SyvoLorVampirismAura", "playerUpgradeSyvoLorVampirismAura", "Scout Cooldown Upgrade"),
            new("Tank Armor Upgrade", "SyvoLorTankArmor", "playerUpgradeSyvoLorTankArmor", "Scout Cooldown Upgrade"),
            new("Loaded Dice Upgrade", "SyvoLorLoadedDice", "playerUpgradeSyvoLorLoadedDice", "Scout Cooldown Upgrade"),

            CustomUpgrade("Dodge Upgrade", "SyvoLorRunnerDodge"),
            CustomUpgrade("Loader Upgrade", "SyvoLorStrongmanLoader"),
            CustomUpgrade("Rush Upgrade", "SyvoLorAthleteRush"),
            CustomUpgrade("Repair Mode Upgrade", "SyvoLorEngineerRepair"),
            CustomUpgrade("Induction Charging Upgrade", "SyvoLorEngineerCharging"),
            CustomUpgrade("Magnet Power Upgrade", "SyvoLorMagnetPower"),
            CustomUpgrade("Magnet Efficiency Upgrade", "SyvoLorMagnetEfficiency"),

            new("Mana Regeneration Upgrade", "ManaRegeneration", ManaUpgradeStatKey),
            new("Scout Cooldown Upgrade", "ScoutCooldownReduction", ScoutUpgradeStatKey),
        };

        /// <summary>
        /// Maps AssetName to the cloned Item; an entry is added only when Items.RegisterItem
        /// returns a prefab, so GetRoleUpgradeId and the name updates ignore upgrades whose item
        /// registration failed.
        /// </summary>
        private static readonly Dictionary<string, Item> registeredRoleItems = new Dictionary<string, Item>();

        public readonly Harmony harmony = new(PluginGuid);
        public static Font? newFont = null;
        /// <summary>
        /// Created on the first scene load and then kept across scenes.
        /// </summary>
        public static guiManager? GUIinstance = null;

        public SynoRioPlugin()
        {
        }

        /// <summary>
        /// Looks up the folder of the running assembly and joins the bundle file name to it.
        /// </summary>
        public static string getPath()
        {
            string directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return Path.Combine(directoryName, AssetBundleName);
        }

        /// <summary>
        /// The order matters: Logger and Settings must exist before the components and patches that
        /// use them, and the patches are in place before the bundle callback registers items.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Logger = base.Logger;
            Settings = new SynoRioConfig(Config);
            Settings.Bind();

            // Both audio loads run as coroutines on this plugin object, so Awake continues without
            // waiting for them.
            StartCoroutine(MageShoutAudio.Load());
            StartCoroutine(RoleAudio.Load());

            // The role network gets the saved role entry and a lambda, so it reads the current
            // preferred choice each time rather than a copy taken now.
            gameObject.AddComponent<LobbyRoleNetwork>().Bind(Settings.SavedRole, () => Settings.PreferredRoleChoice);
            gameObject.AddComponent<LateJoinRoles>();

            gameObject.AddComponent<SynoRio.Roles.RoleItemOutline>();

            VampirismAuraUpgradeSettings.Bind(Config);

            // ToArray takes a snapshot at this point, so it holds the entries bound by Settings
            // and the vampirism settings but not those RoleUpgradeSettings.Bind adds on the next
            // line.
            var sharedTunings = Config.Select(pair => pair.Value).ToArray();
            RoleUpgradeSettings.Bind(Config);
            gameObject.AddComponent<LobbySettings>()
                .Bind(Config, sharedTunings, Settings.RefreshLobbySettings);
            // A language switch renames the registered items, and any change to the upgrade
            // settings re-applies prices, maximums and the live mana rate.
            ModLocalization.LanguageChanged += UpdateUpgradePresentation;
            RoleUpgradeSettings.Changed += ApplyUpgradeSettings;

            // Menu callback refreshes the mana HUD only once the GUI object exists.
            Settings.RegisterMenu(() =>
            {
                if (GUIinstance != null)
                {
                    GUIinstance.UpdateManaDisplay();
                }
            });
            if (Instance == null)
            {
                Instance = this;
            }

            // Applies any Harmony attributes declared on this class; the exploding-item prefix is
            // patched by hand further down instead.
            this.harmony.PatchAll(typeof(SynoRioPlugin));
            Logger.LogInfo($"Plugin {PluginName} v{PluginVersion} loaded successfully.");
            // The check keeps one guiManager for the whole session; DontDestroyOnLoad keeps it
            // alive through later scene loads.
            SceneManager.sceneLoaded += (a, b) =>
            {
                if (GUIinstance == null)
                {
                    GameObject gui = new GameObject();
                    GUIinstance = gui.AddComponent<guiManager>();
                    GUIinstance.text = "";
                    GUIinstance.color = Color.cyan;
                    DontDestroyOnLoad(gui);
                }
            };

            // Each patch class is applied separately, so a class is only active if its line here
            // runs; the Install and Register calls patch or register by their own means.
            harmony.PatchAll(typeof(PunManagerPatch));
            harmony.PatchAll(typeof(PlayerAvatarPatch));
            harmony.PatchAll(typeof(StatsManagerPatch));
            harmony.PatchAll(typeof(ShopManagerPatch));
            harmony.PatchAll(typeof(UpgradeStandPatch));
            harmony.PatchAll(typeof(RoleUpgradeAccess));
            harmony.PatchAll(typeof(EnemyHealthPatch));
            harmony.PatchAll(typeof(ReaperGnomePatches));
            harmony.PatchAll(typeof(ReaperGnomeHurtColliderPatch));
            harmony.PatchAll(typeof(ReaperOrbProtectionPatch));
            harmony.PatchAll(typeof(RoleStaminaHud));
            harmony.PatchAll(typeof(RoleMapStatsHud));
            harmony.PatchAll(typeof(LobbyPlayerRoleLabels));
            harmony.PatchAll(typeof(Roles.Patches.TankArmorPatch));
            harmony.PatchAll(typeof(Roles.Patches.TankStabilityPatches));
            harmony.PatchAll(typeof(Roles.Patches.TankShieldPatches));
            harmony.PatchAll(typeof(Roles.Patches.TankShieldDamagePatches));
            harmony.PatchAll(typeof(Roles.Patches.TankShieldEnemyPatches));
            // Patches enemy types that may be absent, separately from the attribute-driven patch
            // class above.
            Roles.Patches.TankShieldEnemyPatches.PatchOptionalEnemies(harmony);
            harmony.PatchAll(typeof(Roles.Patches.TankShieldWeaponPatches));
            harmony.PatchAll(typeof(Roles.Patches.RunnerPatches));
            harmony.PatchAll(typeof(MagnetStats));
            harmony.PatchAll(typeof(MagnetPhysicsPatches));
            harmony.PatchAll(typeof(MagnetHoverboardPatches));
            Roles.MagnetHoverboardPrefab.Register();
            Roles.Patches.MagnetSlotHud.Install(harmony);
            harmony.PatchAll(typeof(Roles.Patches.MageStaminaPatches));
            harmony.PatchAll(typeof(Roles.Patches.MageShoutMouthPatch));
            harmony.PatchAll(typeof(AthletePatches));
            harmony.PatchAll(typeof(AthleteMeleePatches));
            harmony.PatchAll(typeof(RoleJumpPatches));
            Roles.Patches.StrongmanPatches.Install(harmony);
            harmony.PatchAll(typeof(StrongmanHeldItemHud));
            harmony.PatchAll(typeof(Roles.Patches.CargoInventoryPatches));
            harmony.PatchAll(typeof(ValuableAbilityPatches));
            harmony.PatchAll(typeof(ScoutGrabPatches));
            harmony.PatchAll(typeof(StrongmanFatiguePatches));
            Roles.Patches.RoleVisibilityPatches.Install(harmony);
            harmony.PatchAll(typeof(EngineerChargingPatch));
            harmony.PatchAll(typeof(EngineerVehicleImpactPatch));

            harmony.PatchAll(typeof(GamblerGunPatch));
            harmony.PatchAll(typeof(GamblerWeaponPatches));
            harmony.PatchAll(typeof(GamblerShopDiscount));
            harmony.PatchAll(typeof(GamblerUpgradePatches));
            harmony.PatchAll(typeof(GamblerStatEffect));
            harmony.PatchAll(typeof(GamblerWorld));
            // Hooks the exploding effect so items protected by ItemProtection are not affected by
            // it.
            PatchExplodingItemProtection(harmony);

            Roles.Patches.RegularUpgradePatches.Install(harmony);

            Roles.Patches.MageStaffPatches.Install(harmony);

            Roles.Patches.RoleUpgradeTextPatch.Install(harmony);

            // Registration runs inside the bundle callback; each upgrade has its own try/catch, so
            // one faulty entry is logged and the loop moves on to the next.
            BundleLoader.LoadBundle(getPath(), assetBundle =>
            {
                foreach (var upgrade in RoleUpgradeDefinitions)
                {
                    try
                    {
                        string upgradeName = upgrade.AssetName;
                        // Both the Item and the prefab are loaded under SourceAssetName, so
                        // template-based entries start from the same scout cooldown asset.
                        Item item = assetBundle.LoadAsset<Item>(upgrade.SourceAssetName);
                        if (item == null)
                        {
                            Logger.LogError($"Failed loading Item asset '{upgradeName}' from bundle.");
                            continue;
                        }

                        GameObject prefab = assetBundle.LoadAsset<GameObject>(upgrade.SourceAssetName);
                        if (prefab == null)
                        {
                            Logger.LogError($"Failed loading prefab for upgrade '{upgradeName}'. Make sure the prefab is included in the bundle.");
                            continue;
                        }

                        // The holder is created once and left inactive, so prefabs cloned under it
                        // stay inactive in the hierarchy and their components do not wake up as
                        // live scene objects.
                        if (upgradeTemplateParent == null)
                        {
                            GameObject holder = new GameObject("SyvoLor Upgrade Templates");
                            holder.SetActive(false);
                            UnityEngine.Object.DontDestroyOnLoad(holder);
                            upgradeTemplateParent = holder.transform;
                        }
                        // Cloning keeps the bundle asset unchanged; this matters because several
                        // definitions share one source asset and each needs its own copy.
                        prefab = UnityEngine.Object.Instantiate(prefab, upgradeTemplateParent, false);
                        // The Item and its Value are cloned so the per-upgrade name and price
                        // changes below do not write into the shared source assets.
                        item = UnityEngine.Object.Instantiate(item);
                        if (item.value != null)
                        {
                            item.value = UnityEngine.Object.Instantiate(item.value);
                        }
                        // Builds the box visual for this upgrade id on the cloned prefab.
                        RoleUpgradeBoxVisual.Build(prefab, upgrade.UpgradeId);
                        // For example, "Dodge Upgrade" borrows another asset and becomes
                        // "SyvoLor_upgrade Dodge Upgrade". "Mana Regeneration Upgrade" uses its
                        // own asset and becomes "REPORoles_upgrade Mana Regeneration Upgrade".
                        // This name is the key IsPurchased looks up in itemsPurchased.
                        string registeredName = upgrade.UsesRuntimeTemplate ? $"SyvoLor_upgrade {upgradeName}" : $"REPORoles_upgrade {upgradeName}";
                        // The prefab and the Item both take the registered name, so purchase
                        // counts and registration share one key.
                        prefab.name = registeredName;
                        item.name = registeredName;
                        item.itemName = upgradeName ?? "";
                        item.physicalItem = true;
                        item.disabled = false;
                        // These are set before validation, so the maxPurchase check below passes;
                        // if Maximum returns zero or less, ValidateUpgradeItem rejects the
                        // upgrade.
                        item.maxPurchase = true;
                        item.maxPurchaseAmount = RoleUpgradeSettings.Maximum(upgrade.UpgradeId);

                        if (!ValidateUpgradeItem(item, upgradeName))
                        {
                            continue;
                        }

                        // Overwrites the price range and maximum from the upgrade settings.
                        ApplyUpgradeItemSettings(item, upgrade.UpgradeId);

                        // A null result means a required part of the prefab was missing and has
                        // already been logged.
                        ItemAttributes? itemAttributes = PrepareUpgradePrefab(prefab, item, upgrade);
                        if (itemAttributes == null)
                        {
                            continue;
                        }

                        // If this returns null, only a warning is logged and the upgrade is still
                        // registered with REPOLib below, but the item is left out of
                        // registeredRoleItems.
                        PrefabRef? upgradePrefab = Items.RegisterItem(itemAttributes);
                        if (upgradePrefab == null)
                        {
                            Logger.LogWarning($"Items.RegisterItem returned null for '{upgradeName}'. It may already be registered or there was an error.");
                        }
                        else
                        {
                            // Presentation is refreshed right after each new item so its localized
                            // name and description apply at once.
                            registeredRoleItems[upgradeName] = item;
                            UpdateUpgradePresentation();
                            Logger.LogInfo($"Registered upgrade item '{upgradeName}'.");
                        }

                        // The same callback is passed for both REPOLib hooks, so either one writes
                        // the level into the role stat and refreshes effects.
                        var registeredUpgrade = Upgrades.RegisterUpgrade(
                            upgrade.UpgradeId,
                            item,
                            (player, level) => ApplyRoleUpgradeLevel(upgrade, player, level),
                            (player, level) => ApplyRoleUpgradeLevel(upgrade, player, level));

                        if (registeredUpgrade == null)
                        {
                            // When REPOLib already knows the id, the existing upgrade is linked to
                            // the StatsManager dictionary instead.
                            if (Upgrades.TryGetUpgrade(upgrade.UpgradeId, out var existingUpgrade) && existingUpgrade != null)
                            {
                                AttachUpgradeDictionary(upgrade, existingUpgrade);
                                Logger.LogWarning($"Role upgrade '{upgradeName}' was already registered; attached existing REPOLib id '{upgrade.UpgradeId}'.");
                            }
                            else
                            {
                                Logger.LogWarning($"Failed to register role upgrade '{upgradeName}' with REPOLib id '{upgrade.UpgradeId}'.");
                            }
                        }
                        else
                        {
                            AttachUpgradeDictionary(upgrade, registeredUpgrade);
                            Logger.LogInfo($"Registered role upgrade '{upgradeName}' with REPOLib id '{upgrade.UpgradeId}' and stat key '{upgrade.StatKey}'.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception for this upgrade is logged and the loop continues with the
                        // next definition.
                        Logger.LogError($"Exception while registering upgrade '{upgrade.AssetName}': {ex}");
                    }
                }
            }, false);
        }

        /// <summary>
        /// Cached field holding the effect's target object; ProtectExplodingTarget reads it on
        /// every call.
        /// </summary>
        private static FieldInfo? explodingTargetField;

        /// <summary>
        /// Types and members are resolved by name; if any are missing the patch is skipped quietly
        /// and explodingTargetField may stay null.
        /// </summary>
        private static void PatchExplodingItemProtection(Harmony harmony)
        {
            Type? semiAffect = AccessTools.TypeByName("SemiAffect");
            Type? exploding = AccessTools.TypeByName("SemiAffectExploding");
            if (semiAffect == null || exploding == null) return;

            explodingTargetField = AccessTools.Field(semiAffect, "targetPhysGrabObject");
            var method = AccessTools.Method(exploding, "TargetResolve", Type.EmptyTypes);
            if (explodingTargetField == null || method == null) return;
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(SynoRioPlugin), nameof(ProtectExplodingTarget)));
        }

        /// <summary>
        /// Harmony prefix: returning false skips TargetResolve when the target is protected; the
        /// check runs only on the master client or in singleplayer, and every other case lets the
        /// original run.
        /// </summary>
        private static bool ProtectExplodingTarget(Component __instance)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || explodingTargetField?.DeclaringType == null) return true;
            var component = __instance.GetComponent(explodingTargetField.DeclaringType);
            // A missing component or a target that is not a PhysGrabObject results in the original
            // running.
            return component == null || !ItemProtection.IsProtected(explodingTargetField.GetValue(component) as PhysGrabObject);
        }

        /// <summary>
        /// Inactive, persistent parent for all cloned upgrade templates; created lazily in the
        /// bundle callback.
        /// </summary>
        private static Transform? upgradeTemplateParent;

        /// <summary>
        /// One PhysAttribute shared by all upgrade prefabs, created on first use.
        /// </summary>
        private static PhysAttribute? upgradePhysAttributePreset;

        /// <summary>
        /// Rejects items whose bundle data would break the shop: a missing Value, the wrong item
        /// type or volume, purchase limits of zero or less, or zero shop and player counts.
        /// </summary>
        private static bool ValidateUpgradeItem(Item item, string upgradeName)
        {
            if (item.value == null)
            {
                Logger.LogError($"Upgrade Item asset '{upgradeName}' has no Value asset. Fix the bundle and rebuild it.");
                return false;
            }

            if (item.itemType != SemiFunc.itemType.item_upgrade)
            {
                Logger.LogError($"Upgrade Item asset '{upgradeName}' has itemType '{item.itemType}', expected '{SemiFunc.itemType.item_upgrade}'. Fix the bundle and rebuild it.");
                return false;
            }

            if (item.itemVolume != SemiFunc.itemVolume.upgrade)
            {
                Logger.LogError($"Upgrade Item asset '{upgradeName}' has itemVolume '{item.itemVolume}', expected '{SemiFunc.itemVolume.upgrade}'. Fix the bundle and rebuild it.");
                return false;
            }

            if (!item.maxPurchase || item.maxPurchaseAmount <= 0)
            {
                Logger.LogError($"Upgrade Item asset '{upgradeName}' must enable maxPurchase and set maxPurchaseAmount above zero. Fix the bundle and rebuild it.");
                return false;
            }

            // All three counts must be at least 1; for example maxAmountInShop 0 fails here even
            // if the rest is valid.
            if (item.maxAmount <= 0 || item.maxAmountInShop <= 0 || item.minPlayerCount <= 0)
            {
                Logger.LogError($"Upgrade Item asset '{upgradeName}' has invalid shop counts. Fix the bundle and rebuild it.");
                return false;
            }

            Logger.LogInfo($"Loaded upgrade Item asset '{upgradeName}' with value seed {item.value.valueMin}-{item.value.valueMax}.");
            return true;
        }

        /// <summary>
        /// Completes the cloned prefab into a networked, grabbable shop item. A missing Rigidbody
        /// or grab collider returns null and the caller skips the upgrade.
        /// </summary>
        private static ItemAttributes? PrepareUpgradePrefab(GameObject prefab, Item item, RoleUpgradeDefinition upgrade)
        {
            string upgradeName = upgrade.AssetName;

            Rigidbody? rb = prefab.GetComponent<Rigidbody>();
            if (rb == null)
            {
                Logger.LogError($"Upgrade prefab '{upgradeName}' has no Rigidbody. Fix the bundle prefab and rebuild it.");
                return null;
            }

            // Each component is reused if the bundle prefab already has it and added otherwise, so
            // bundled values are kept unless set below.
            PhotonView photonView = prefab.GetComponent<PhotonView>() ?? prefab.AddComponent<PhotonView>();
            PhotonTransformView photonTransformView = prefab.GetComponent<PhotonTransformView>() ?? prefab.AddComponent<PhotonTransformView>();
            UpgradePrefabNetworking.Configure(photonView, photonTransformView);

            RoomVolumeCheck roomVolumeCheck = prefab.GetComponent<RoomVolumeCheck>() ?? prefab.AddComponent<RoomVolumeCheck>();
            // CurrentRooms is filled only when null, so an existing list is kept.
            roomVolumeCheck.CurrentRooms ??= new List<RoomVolume>();
            roomVolumeCheck.Continuous = true;
            roomVolumeCheck.currentSize = UpgradeColliderSize;
            roomVolumeCheck.CheckPosition = Vector3.zero;

            PhysGrabObject physGrabObject = prefab.GetComponent<PhysGrabObject>() ?? prefab.AddComponent<PhysGrabObject>();
            // The grab object uses the prefab's own Rigidbody, which is why the Rigidbody check
            // comes first.
            physGrabObject.rb = rb;
            physGrabObject.clientNonKinematic = true;
            physGrabObject.overrideTagsAndLayers = true;
            physGrabObject.ignoreGrabPointCentering = false;
            physGrabObject.playerGrabbing ??= new List<PhysGrabber>();

            // Missing child objects are only warned about here; the collider check on the next
            // call is the one that fails the prefab.
            ConfigureUpgradeTemplateChildren(prefab.transform, upgradeName);

            BoxCollider? collider = ConfigureGrabCollider(prefab.transform, physGrabObject, upgradeName);
            if (collider == null)
            {
                return null;
            }

            PhysGrabObjectImpactDetector impactDetector = prefab.GetComponent<PhysGrabObjectImpactDetector>() ?? prefab.AddComponent<PhysGrabObjectImpactDetector>();
            ConfigureUpgradeImpactDetector(impactDetector);

            NotValuableObject notValuableObject = prefab.GetComponent<NotValuableObject>() ?? prefab.AddComponent<NotValuableObject>();
            // All upgrade prefabs share one PhysAttribute instance, and the object is set to have
            // no health.
            notValuableObject.physAttributePreset = GetUpgradePhysAttributePreset();
            notValuableObject.hasHealth = false;
            notValuableObject.healthDestroy = false;
            notValuableObject.healthMax = 0;

            ItemAttributes? itemAttributes = prefab.GetComponent<ItemAttributes>() ?? prefab.AddComponent<ItemAttributes>();
            itemAttributes.item = item;
            // Offset for the price label above the item.
            itemAttributes.costOffset = new Vector3(0f, 0.18f, 0f);

            // These references are set by reflection because the fields may be private or absent;
            // a field that does not exist is skipped without error.
            SetFieldIfAvailable(typeof(ItemAttributes), itemAttributes, "roomVolumeCheck", roomVolumeCheck);
            SetFieldIfAvailable(typeof(ItemAttributes), itemAttributes, "physGrabObject", physGrabObject);
            SetFieldIfAvailable(typeof(ItemAttributes), itemAttributes, "photonView", photonView);
            SetFieldIfAvailable(typeof(PhysGrabObject), physGrabObject, "roomVolumeCheck", roomVolumeCheck);
            SetFieldIfAvailable(typeof(PhysGrabObject), physGrabObject, "photonView", photonView);
            SetFieldIfAvailable(typeof(PhysGrabObject), physGrabObject, "photonTransformView", photonTransformView);
            SetFieldIfAvailable(typeof(PhysGrabObject), physGrabObject, "impactDetector", impactDetector);

            REPOLibItemUpgrade repoLibUpgrade = prefab.GetComponent<REPOLibItemUpgrade>() ?? prefab.AddComponent<REPOLibItemUpgrade>();
            // The upgrade id field is private, so it is written by reflection; if the field were
            // not found, GetField returns null, the call throws, and the catch in Awake logs and
            // skips this upgrade.
            typeof(REPOLibItemUpgrade).GetField("_upgradeId", AccessTools.all).SetValue(repoLibUpgrade, upgrade.UpgradeId);

            // As written, ConfigureUpgradeConsumption returns true, so this branch is reached only
            // if it changes.
            if (!ConfigureUpgradeConsumption(prefab, upgrade))
            {
                return null;
            }

            // The binder is added once; it wires the toggle and upgrade events each time the
            // prefab is spawned.
            if (prefab.GetComponent<SynoRioUpgradeRuntimeBinder>() == null)
            {
                prefab.AddComponent<SynoRioUpgradeRuntimeBinder>();
            }

            Logger.LogInfo($"Prepared upgrade prefab '{upgradeName}' with runtime shop item components, REPOLib upgrade id '{upgrade.UpgradeId}', and collider '{collider.name}'.");
            return itemAttributes;
        }

        /// <summary>
        /// Prepares the toggle and upgrade components with fresh empty events; their listeners are
        /// added later by the runtime binder.
        /// </summary>
        private static bool ConfigureUpgradeConsumption(GameObject prefab, RoleUpgradeDefinition upgrade)
        {
            string upgradeName = upgrade.AssetName;
            EnsureParticleEffects(prefab.transform, upgradeName);

            ItemToggle itemToggle = prefab.GetComponent<ItemToggle>() ?? prefab.AddComponent<ItemToggle>();
            itemToggle.playSound = false;
            itemToggle.autoTurnOffWhenEquipped = true;
            itemToggle.onToggle = new UnityEvent();

            ItemUpgrade itemUpgrade = prefab.GetComponent<ItemUpgrade>() ?? prefab.AddComponent<ItemUpgrade>();
            itemUpgrade.isPlayerUpgrade = true;
            itemUpgrade.upgradeEvent = new UnityEvent();
            return true;
        }

        /// <summary>
        /// Makes sure a "Particle Effects" child exists, creating an empty one if needed, and
        /// leaves it inactive either way.
        /// </summary>
        private static void EnsureParticleEffects(Transform root, string upgradeName)
        {
            Transform particleEffects = root.Find("Particle Effects");
            if (particleEffects == null)
            {
                GameObject emptyParticleEffects = new GameObject("Particle Effects");
                particleEffects = emptyParticleEffects.transform;
                particleEffects.SetParent(root, false);
                Logger.LogWarning($"Upgrade prefab '{upgradeName}' is missing child 'Particle Effects'. Created an empty runtime placeholder.");
            }

            particleEffects.gameObject.SetActive(false);
        }

        /// <summary>
        /// Adds an empty per-player dictionary for every stat key; TryAdd leaves dictionaries that
        /// already exist and their levels unchanged.
        /// </summary>
        internal static void EnsureRoleUpgradeDictionaries(StatsManager stats)
        {
            foreach (RoleUpgradeDefinition upgrade in RoleUpgradeDefinitions)
            {
                stats.dictionaryOfDictionaries.TryAdd(upgrade.StatKey, new Dictionary<string, int>());
            }
        }

        /// <summary>
        /// Links each REPOLib upgrade that is registered to the StatsManager dictionary for its
        /// stat key, then refreshes the stats display names.
        /// </summary>
        internal static void AttachRegisteredUpgradeDictionaries()
        {
            foreach (RoleUpgradeDefinition upgrade in RoleUpgradeDefinitions)
            {
                if (Upgrades.TryGetUpgrade(upgrade.UpgradeId, out var registeredUpgrade) && registeredUpgrade != null)
                {
                    AttachUpgradeDictionary(upgrade, registeredUpgrade);
                }
            }
            UpdateUpgradeStatsNames();
        }

        /// <summary>
        /// Without a StatsManager instance the link is skipped and the upgrade keeps its previous
        /// dictionary.
        /// </summary>
        private static void AttachUpgradeDictionary(RoleUpgradeDefinition upgrade, global::REPOLib.Modules.PlayerUpgrade playerUpgrade)
        {
            Dictionary<string, int>? upgradeDictionary = EnsureUpgradeDictionary(upgrade.StatKey);
            if (upgradeDictionary == null)
            {
                return;
            }

            // REPOLib and StatsManager now share one dictionary object, so a level written through
            // either is seen by both.
            playerUpgrade.PlayerDictionary = upgradeDictionary;
        }

        /// <summary>
        /// REPOLib callback for one upgrade: stores the level under the stat key, refreshes role
        /// components for scout and aura upgrades, and for the local player updates local effects
        /// and the role text.
        /// </summary>
        private static void ApplyRoleUpgradeLevel(RoleUpgradeDefinition upgrade, PlayerAvatar? player, int level)
        {
            if (player == null)
            {
                return;
            }

            // The steam id is the key in the per-player stat dictionary; without one nothing is
            // written.
            string playerSteamId = SemiFunc.PlayerGetSteamID(player);
            if (string.IsNullOrEmpty(playerSteamId))
            {
                Logger.LogWarning($"Could not apply role upgrade '{upgrade.AssetName}': player steam ID was empty.");
                return;
            }

            // Stores the new level under this upgrade's stat key.
            Roles.Patches.Upgrader.SetStat(level, playerSteamId, upgrade.StatKey);

            // Only the scout and vampirism aura upgrades have component refreshes; the ? skips
            // players without that component.
            if (upgrade.StatKey == ScoutUpgradeStatKey)
            {
                player.GetComponent<ScoutSenseRelay>()?.RefreshUpgrade();
            }
            else if (upgrade.StatKey == "playerUpgradeSyvoLorVampirismAura")
            {
                player.GetComponent<ReaperManager>()?.RefreshAuraProgression(true);
            }

            // Local-only effects and the role text change only on the machine that owns this
            // player.
            if (player.isLocal)
            {
                ApplyLocalRoleUpgradeEffects(upgrade.StatKey);
                Roles.Sender.manager.RefreshRoleText();
            }

            Logger.LogInfo($"Applied role upgrade '{upgrade.AssetName}' at level {level} for {playerSteamId}.");
        }

        /// <summary>
        /// Returns the dictionary for a stat key, creating and adding it if missing; returns null
        /// when no StatsManager exists yet.
        /// </summary>
        private static Dictionary<string, int>? EnsureUpgradeDictionary(string statKey)
        {
            if (StatsManager.instance == null)
            {
                return null;
            }

            if (!StatsManager.instance.dictionaryOfDictionaries.TryGetValue(statKey, out Dictionary<string, int>? upgradeDictionary))
            {
                upgradeDictionary = new Dictionary<string, int>();
                StatsManager.instance.dictionaryOfDictionaries.Add(statKey, upgradeDictionary);
            }

            return upgradeDictionary;
        }

        /// <summary>
        /// Only the mana and scout keys have local effects; other keys do nothing here.
        /// </summary>
        private static void ApplyLocalRoleUpgradeEffects(string statKey)
        {
            if (statKey == ManaUpgradeStatKey)
            {
                Update_ManaRegeneration();
            }
            else if (statKey == ScoutUpgradeStatKey)
            {
                Update_ScoutCooldown();
            }
        }

        /// <summary>
        /// Setting min and max to the same value fixes the price; for example a base price of 5000
        /// gives a range of 5000 to 5000.
        /// </summary>
        private static void ApplyUpgradeItemSettings(Item item, string id)
        {
            item.value.valueMin = item.value.valueMax = RoleUpgradeSettings.BasePrice(id);
            item.maxPurchaseAmount = RoleUpgradeSettings.Maximum(id);
        }

        /// <summary>Returns the role upgrade id for a registered upgrade Item, or null for anything else.</summary>
        internal static string GetRoleUpgradeId(Item item)
        {
            // Matches by reference against the registered clones, so a different Item with the
            // same name does not match.
            if (item == null) return null;
            foreach (RoleUpgradeDefinition upgrade in RoleUpgradeDefinitions)
            {
                if (registeredRoleItems.TryGetValue(upgrade.AssetName, out Item registered) && registered == item)
                    return upgrade.UpgradeId;
            }
            return null;
        }

        /// <summary>
        /// True only for the cloned Items held in registeredRoleItems.
        /// </summary>
        internal static bool IsRoleUpgradeItem(Item item) => GetRoleUpgradeId(item) != null;

        /// <summary>
        /// Linear search over the definitions; true for any stat key listed in the table.
        /// </summary>
        internal static bool IsRoleUpgradeStat(string statKey)
        {
            foreach (RoleUpgradeDefinition upgrade in RoleUpgradeDefinitions)
            {
                if (upgrade.StatKey == statKey) return true;
            }
            return false;
        }

        /// <summary>Upgrade names/descriptions follow the language toggle.</summary>
        internal static void UpdateUpgradePresentation()
        {
            // Only upgrades whose item was registered are updated; the others are skipped.
            foreach (RoleUpgradeDefinition upgrade in RoleUpgradeDefinitions)
            {
                if (!registeredRoleItems.TryGetValue(upgrade.AssetName, out Item item) || item == null) continue;
                item.itemName = UpgradePresentation.Name(upgrade.UpgradeId);
                item.description = RoleDescriptions.UpgradeDescription(upgrade.UpgradeId);
                // Prices and maximums are re-applied too, so a settings change also reaches items
                // already registered.
                ApplyUpgradeItemSettings(item, upgrade.UpgradeId);
            }
            UpdateUpgradeStatsNames();
        }

        /// <summary>
        /// Runs on any upgrade settings change; the mana rate and role text are refreshed only when
        /// a local player avatar exists.
        /// </summary>
        private static void ApplyUpgradeSettings()
        {
            UpdateUpgradePresentation();
            PlayerAvatar player = PlayerAvatar.instance;
            if (player == null) return;

            Update_ManaRegeneration();
            Roles.Sender.manager.RefreshRoleText();
        }

        /// <summary>
        /// Writes each registered upgrade's current item name into StatsManager.upgradesInfo by
        /// reflection, so the stats screen shows the localized name.
        /// </summary>
        private static void UpdateUpgradeStatsNames()
        {
            if (StatsManager.instance == null) return;
            FieldInfo? upgradesInfoField = AccessTools.Field(typeof(StatsManager), "upgradesInfo");
            // Quits if the field is missing or its value is not a dictionary.
            if (upgradesInfoField == null || upgradesInfoField.GetValue(StatsManager.instance) is not System.Collections.IDictionary upgradesInfo) return;

            // The value type of the upgradesInfo dictionary is read from its generic arguments and
            // used to create new entries.
            Type[] upgradesInfoTypes = upgradesInfoField.FieldType.GetGenericArguments();
            if (upgradesInfoTypes.Length != 2) return;
            // Null when the field is missing, in which case the removal step below is skipped.
            var localizedUpgradeNames = AccessTools.Field(typeof(StatsUI), "playerUpgradeNames")?.GetValue(null)
                                        as System.Collections.IDictionary;

            foreach (RoleUpgradeDefinition upgrade in RoleUpgradeDefinitions)
            {
                if (!registeredRoleItems.TryGetValue(upgrade.AssetName, out Item item) || item == null) continue;
                // An existing entry is updated in place; otherwise a new one is created, allowing
                // a non-public constructor.
                object upgradeInfo = upgradesInfo.Contains(upgrade.StatKey)
                    ? upgradesInfo[upgrade.StatKey]
                    : Activator.CreateInstance(upgradesInfoTypes[1], true);
                if (upgradeInfo == null) continue;

                // Only the readable live display name is changed; the bundled inventory object
                // names remain namespaced so we never rename or replace a vanilla upgrade asset.
                SetFieldIfAvailable(upgradesInfoTypes[1], upgradeInfo, "displayName", item.itemName);
                // Written back so a newly created entry is stored in the dictionary.
                upgradesInfo[upgrade.StatKey] = upgradeInfo;
                // Stats UI gives priority to playerUpgradeNames when an entry already exists.
                // Upgrade registration can run after that global catalog has been loaded, so the
                // stale entry is removed here.
                if (localizedUpgradeNames != null)
                {
                    localizedUpgradeNames.Remove(upgrade.StatKey);
                }
            }
        }

        /// <summary>
        /// Makes dropped upgrades inert: no particles, sliding or hurting, no fragility, and
        /// reflected fields turn impacts and break logic off when those fields exist.
        /// </summary>
        private static void ConfigureUpgradeImpactDetector(PhysGrabObjectImpactDetector impactDetector)
        {
            impactDetector.particleDisable = true;
            impactDetector.particleBreakSmokeDisable = true;
            impactDetector.hasFreezeFrameOnBreakParticles = false;
            impactDetector.particleMultiplier = 0f;
            impactDetector.playerHurtDisable = true;
            impactDetector.slidingDisable = true;
            impactDetector.indestructibleBreakEffects = false;
            impactDetector.canHurtLogic = false;
            impactDetector.destroyDisable = false;
            impactDetector.isCart = false;
            impactDetector.fragility = 0f;
            impactDetector.durability = 100f;

            // Set by reflection because these fields may not be public or may not exist.
            SetFieldIfAvailable(typeof(PhysGrabObjectImpactDetector), impactDetector, "impactDisable", true);
            SetFieldIfAvailable(typeof(PhysGrabObjectImpactDetector), impactDetector, "breakLogic", false);
            SetFieldIfAvailable(typeof(PhysGrabObjectImpactDetector), impactDetector, "audioActive", false);
            SetFieldIfAvailable(typeof(PhysGrabObjectImpactDetector), impactDetector, "breakLevelHeavy", 0);
            SetFieldIfAvailable(typeof(PhysGrabObjectImpactDetector), impactDetector, "breakLevelMedium", 0);
            SetFieldIfAvailable(typeof(PhysGrabObjectImpactDetector), impactDetector, "breakLevelLight", 0);
        }

        /// <summary>
        /// Creates the shared preset on first call and returns the same instance afterwards.
        /// </summary>
        private static PhysAttribute GetUpgradePhysAttributePreset()
        {
            if (upgradePhysAttributePreset == null)
            {
                upgradePhysAttributePreset = ScriptableObject.CreateInstance<PhysAttribute>();
                upgradePhysAttributePreset.name = "Repo Roles Upgrade PhysAttribute";
                upgradePhysAttributePreset.mass = 0.25f;
            }

            return upgradePhysAttributePreset;
        }

        /// <summary>
        /// Sets the layer and tag of the grab point and only warns about missing children, leaving
        /// the prefab usable.
        /// </summary>
        private static void ConfigureUpgradeTemplateChildren(Transform root, string upgradeName)
        {
            Transform? grabPoint = root.Find("Force Grab Point");
            if (grabPoint != null)
            {
                SetLayerIfAvailable(grabPoint.gameObject, "PhysGrabObject");
                TrySetTag(grabPoint.gameObject, "Untagged");
            }
            else
            {
                Logger.LogWarning($"Upgrade prefab '{upgradeName}' is missing child 'Force Grab Point'. Fix the bundle prefab and rebuild it.");
            }

            if (root.Find("ItemEquipCube") == null)
            {
                Logger.LogWarning($"Upgrade prefab '{upgradeName}' is missing child 'ItemEquipCube'. Fix the bundle prefab and rebuild it.");
            }
        }

        /// <summary>
        /// Returns the BoxCollider on the "Semi Box Collider" child, after setting its layer and
        /// tag and linking its grab collider to the object; null when the child or its BoxCollider
        /// is missing.
        /// </summary>
        private static BoxCollider? ConfigureGrabCollider(Transform root, PhysGrabObject physGrabObject, string upgradeName)
        {
            Transform? semiBoxCollider = root.Find("Semi Box Collider");
            if (semiBoxCollider == null)
            {
                Logger.LogError($"Upgrade prefab '{upgradeName}' is missing child 'Semi Box Collider'. Fix the bundle prefab and rebuild it.");
                return null;
            }

            SetLayerIfAvailable(semiBoxCollider.gameObject, "PhysGrabObject");
            TrySetTag(semiBoxCollider.gameObject, "Phys Grab Object");

            BoxCollider? collider = semiBoxCollider.GetComponent<BoxCollider>();
            if (collider == null)
            {
                Logger.LogError($"Upgrade prefab '{upgradeName}' child 'Semi Box Collider' has no BoxCollider. Fix the bundle prefab and rebuild it.");
                return null;
            }

            // The box collider helper is added only when absent, so the child never gets two.
            if (semiBoxCollider.GetComponent<PhysGrabObjectBoxCollider>() == null)
            {
                semiBoxCollider.gameObject.AddComponent<PhysGrabObjectBoxCollider>();
            }

            PhysGrabObjectCollider grabCollider = semiBoxCollider.GetComponent<PhysGrabObjectCollider>() ?? semiBoxCollider.gameObject.AddComponent<PhysGrabObjectCollider>();
            SetFieldIfAvailable(typeof(PhysGrabObjectCollider), grabCollider, "physGrabObject", physGrabObject);

            return collider;
        }

        /// <summary>
        /// NameToLayer returns -1 for an unknown layer, and in that case the layer is left
        /// unchanged.
        /// </summary>
        private static void SetLayerIfAvailable(GameObject gameObject, string layerName)
        {
            int layer = LayerMask.NameToLayer(layerName);
            if (layer >= 0)
            {
                gameObject.layer = layer;
            }
        }

        /// <summary>
        /// Unity throws a UnityException when the tag is not defined; the tag is left unchanged and
        /// a warning is logged.
        /// </summary>
        private static void TrySetTag(GameObject gameObject, string tag)
        {
            try
            {
                gameObject.tag = tag;
            }
            catch (UnityException)
            {
                Logger.LogWarning($"Could not set upgrade prefab tag '{tag}'.");
            }
        }

        /// <summary>
        /// Sets a field found by name, including non-public ones, and does nothing if no such field
        /// exists.
        /// </summary>
        private static void SetFieldIfAvailable(Type type, object instance, string fieldName, object value)
        {
            FieldInfo? field = AccessTools.Field(type, fieldName);
            if (field != null)
            {
                field.SetValue(instance, value);
            }
        }

        /// <summary>
        /// Only runs during a generated level outside the menu with a local player; otherwise the
        /// HUD rate is left unchanged.
        /// </summary>
        public static void Update_ManaRegeneration()
        {
            // The role Mana upgrade also changes the live HUD refill rate.
            if (LevelGenerator.Instance != null && LevelGenerator.Instance.Generated && !SemiFunc.MenuLevel() &&
                PlayerAvatar.instance != null)
            {
                // The HUD refill rate is set directly to the local player's mana upgrade level.
                guiManager.manaRegenRate =
                    RoleUpgradeSettings.Level(PlayerAvatar.instance, "ManaRegeneration");
            }
        }

        /// <summary>
        /// Refreshes the local player's scout cooldown if that player has a ScoutSenseRelay.
        /// </summary>
        public static void Update_ScoutCooldown()
        {
            PlayerAvatar? player = PlayerAvatar.instance;
            if (player != null)
            {
                player.GetComponent<ScoutSenseRelay>()?.RefreshUpgrade();
            }
        }

        /// <summary>
        /// Runtime component on every upgrade prefab: it finds the item components, wires the
        /// toggle to ItemUpgrade and the upgrade event to ApplyCustomRoleUpgrade, and enables the
        /// toggle once the item may be used.
        /// </summary>
        private sealed class SynoRioUpgradeRuntimeBinder : MonoBehaviour
        {
            private ItemToggle? itemToggle;
            private ItemUpgrade? itemUpgrade;
            private REPOLibItemUpgrade? repoLibUpgrade;
            private ItemAttributes? itemAttributes;
            /// <summary>
            /// Set once the listeners are attached, so Update stops rebinding.
            /// </summary>
            private bool eventsBound;
            /// <summary>
            /// Limits the upgrade cue to one play per item instance.
            /// </summary>
            private bool upgradeCuePlayed;

            /// <summary>
            /// Binding is attempted in Awake and again in Start, as components may be missing in
            /// Awake.
            /// </summary>
            private void Awake()
            {
                RefreshComponents();
                BindRuntimeEvents();
            }

            private void Start()
            {
                RefreshComponents();
                BindRuntimeEvents();
                EnableToggleWhenUsable();
            }

            /// <summary>
            /// Subscribed only while enabled, so a disabled or destroyed item stops getting
            /// language events.
            /// </summary>
            private void OnEnable()
            {
                ModLocalization.LanguageChanged += RefreshItemName;
            }

            private void OnDisable()
            {
                ModLocalization.LanguageChanged -= RefreshItemName;
            }

            /// <summary>
            /// Copies the localized name from the Item into the attribute name fields, so the
            /// spawned item shows the current language.
            /// </summary>
            private void RefreshItemName()
            {
                if (itemAttributes == null || itemAttributes.item == null)
                {
                    return;
                }

                string itemName = itemAttributes.item.itemName;
                SetFieldIfAvailable(typeof(ItemAttributes), itemAttributes, "itemName", itemName);
                SetFieldIfAvailable(typeof(ItemAttributes), itemAttributes, "cachedItemName", itemName);
            }

            /// <summary>
            /// Retries finding components and binding every frame until they succeed, and keeps
            /// enabling the toggle once the item becomes usable.
            /// </summary>
            private void Update()
            {
                if (itemToggle == null || itemUpgrade == null || repoLibUpgrade == null || itemAttributes == null)
                {
                    RefreshComponents();
                }

                if (!eventsBound)
                {
                    BindRuntimeEvents();
                }

                EnableToggleWhenUsable();
            }

            private void RefreshComponents()
            {
                itemToggle = GetComponent<ItemToggle>();
                itemUpgrade = GetComponent<ItemUpgrade>();
                repoLibUpgrade = GetComponent<REPOLibItemUpgrade>();
                itemAttributes = GetComponent<ItemAttributes>();
            }

            /// <summary>
            /// Needs the toggle, upgrade and REPOLib components; if any is missing it returns and
            /// leaves eventsBound false.
            /// </summary>
            private void BindRuntimeEvents()
            {
                if (itemToggle == null || itemUpgrade == null || repoLibUpgrade == null)
                {
                    return;
                }

                itemToggle.playSound = false;
                itemToggle.autoTurnOffWhenEquipped = true;
                itemToggle.onToggle ??= new UnityEvent();
                // Listeners are cleared before adding, so repeated binding leaves exactly one
                // listener on each event.
                itemToggle.onToggle.RemoveAllListeners();
                // Turning the toggle on calls ItemUpgrade.PlayerUpgrade, which raises upgradeEvent
                // and so reaches ApplyCustomRoleUpgrade.
                itemToggle.onToggle.AddListener(itemUpgrade.PlayerUpgrade);

                itemUpgrade.isPlayerUpgrade = true;
                itemUpgrade.upgradeEvent ??= new UnityEvent();
                itemUpgrade.upgradeEvent.RemoveAllListeners();
                itemUpgrade.upgradeEvent.AddListener(ApplyCustomRoleUpgrade);

                // Gives the REPOLib component the same toggle, written by reflection.
                SetFieldIfAvailable(typeof(REPOLibItemUpgrade), repoLibUpgrade, "_itemToggle", itemToggle);
                eventsBound = true;
            }

            /// <summary>
            /// Raises the user's level by one step; it runs only on the master client or in
            /// singleplayer, for an item that is usable and an upgrade that is enabled.
            /// </summary>
            private void ApplyCustomRoleUpgrade()
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer() || repoLibUpgrade == null || itemToggle == null || !IsUsable())
                {
                    return;
                }

                string upgradeId = repoLibUpgrade.UpgradeId;
                if (!RoleUpgradeSettings.Enabled(upgradeId))
                {
                    return;
                }

                int maximum = RoleUpgradeSettings.Maximum(upgradeId);
                // In multiplayer the user is the player whose photon id flipped the toggle; in
                // singleplayer it is the local avatar.
                PlayerAvatar? player = SemiFunc.IsMultiplayer()
                    ? SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID)
                    : PlayerAvatar.instance;
                // Dead, disabled or health-less players, and ids REPOLib does not know, end the
                // call without a change.
                if (player == null || player.playerHealth == null || player.deadSet || player.isDisabled ||
                    !Upgrades.TryGetUpgrade(upgradeId, out var playerUpgrade) || playerUpgrade == null)
                {
                    return;
                }

                int currentLevel = playerUpgrade.GetLevel(player);
                int nextLevel = RoleUpgradeProgression.NextLevel(currentLevel, maximum);
                // Any next level that is not above the current one, such as one capped by the
                // maximum, changes nothing.
                if (nextLevel <= currentLevel)
                {
                    return;
                }

                playerUpgrade.SetLevel(player, nextLevel);
                // The cue plays only if the level really rose after SetLevel, and only once for
                // this item.
                if (!upgradeCuePlayed && playerUpgrade.GetLevel(player) > currentLevel)
                {
                    upgradeCuePlayed = true;
                    RoleGameplayRelay.PlayCueOnHost(player, RoleCue.Upgrade);
                }
            }

            /// <summary>
            /// Only turns the toggle on, never off.
            /// </summary>
            private void EnableToggleWhenUsable()
            {
                if (itemToggle != null && !itemToggle.enabled && IsUsable())
                {
                    itemToggle.enabled = true;
                }
            }

            /// <summary>
            /// Outside the shop the item is always usable; inside the shop only once it has been
            /// bought.
            /// </summary>
            private bool IsUsable()
            {
                return !SemiFunc.RunIsShop() || IsPurchased();
            }

            /// <summary>
            /// Returns false when StatsManager or the item data is missing.
            /// </summary>
            private bool IsPurchased()
            {
                if (StatsManager.instance == null || itemAttributes == null || itemAttributes.item == null)
                {
                    return false;
                }

                // The count is keyed by the Item's registered name, for example "SyvoLor_upgrade
                // Dodge Upgrade". A missing entry or a zero count means not bought.
                return StatsManager.instance.itemsPurchased.TryGetValue(itemAttributes.item.name, out int purchased) && purchased > 0;
            }
        }
    }
}
