/*
 * Drives the plug-in through the booted game host to check its role information screens and its
 * role upgrades in the shop. Each test picks a role, a language or settings, and starts a level.
 * It then advances frames with Tick or Press while HostLoop holds keys, mouse buttons or a scroll.
 * Finally it reads back what is on screen through the helpers at the end. Shown gives the text of
 * an active TMP object by name, or null when there is none, which the tests take as hidden. Tests
 * that compare English text first call ModLocalization.SetLanguage("EN").
 */
using System.Collections.Generic;
using System.Linq;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using REPOLib.Modules;
using SynoRio;
using SynoRio.Roles;
using SynoRio.Roles.Patches;
using SyvoLor.Example;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace SyvoLor.Tests
{
    /// <summary>
    /// Runs in the "game" collection, one test at a time, on the host the fixture has reset since
    /// the previous test.
    /// </summary>
    public class InfoAndShopTests : GameTest
    {
        private const string HudLabel = "SyvoLor Role Resource";
        /// <summary>
        /// These are keys of StatsManager.itemDictionary: two role upgrades, and the game's own
        /// health upgrade, which the shop stocks alongside them.
        /// </summary>
        private const string Dodge = "SyvoLor_upgrade Dodge Upgrade";
        private const string TankArmor = "SyvoLor_upgrade Tank Armor Upgrade";
        private const string Health = "Item Upgrade Player Health";

        public InfoAndShopTests(GameFixture fixture) : base(fixture)
        {
        }

        // Information

        [Fact]
        public void ThePickersInfoOpensTheRoleWindowWhichScrollsAndCloses()
        {
            ModLocalization.SetLanguage("EN");
            host.StartLevel("Lobby");
            RectTransform lobby = MenuAPI.OpenLobbyMenu();
            host.Tick();
            Button(lobby, "Info").Press();
            host.Tick();
            Assert.Equal("Strongman", Shown("Role Title"));
            TextMeshProUGUI body = Text("Role Info Text");
            Assert.Contains("<b>Abilities</b>", body.text);

            RectTransform content = body.rectTransform;
            // A larger anchoredPosition.y moves the content up, showing text further down the
            // window.
            float top = content.anchoredPosition.y;
            HostLoop.SetMouseScroll(new Vector2(0f, -1f));
            host.Tick();
            // The scroll is cleared after one frame, so the checks below measure only PageUp and
            // PageDown, and PageUp must return exactly to the starting offset.
            HostLoop.SetMouseScroll(Vector2.zero);
            Assert.True(content.anchoredPosition.y > top);
            host.Press(KeyCode.PageUp);
            Assert.Equal(top, content.anchoredPosition.y);
            host.Press(KeyCode.PageDown);
            Assert.True(content.anchoredPosition.y > top);

            // The Back button is searched for under the window's own root, not under the lobby
            // menu.
            Button(body.transform.root, "Back").Press();
            host.Tick();
            Assert.Null(Shown("Role Info Text"));
            Assert.Null(MenuManager.instance.currentMenuPage);
            Button(lobby, "Info").Press();
            host.Tick();
            Assert.NotNull(Shown("Role Info Text"));
            // Escape closes the reopened window just as the Back button did.
            host.Press(KeyCode.Escape);
            Assert.Null(Shown("Role Info Text"));
        }

        [Fact]
        public void TheAbilityHudShowsEachAbilitysStateAndHidesWhileTheMapIsOpen()
        {
            ModLocalization.SetLanguage("EN");
            SynoRioPlugin.Settings.SavedRole.Value = "Tank";
            host.StartLevel();
            // The whole label is compared, so the order, keys, colours and size tags of both
            // ability lines must all match.
            Assert.Equal("<color=#66FF66>[F] <size=90%>Shield</size></color>\n<color=#FF5555>[C] <size=90%>Protect Item</size></color>",
                Shown(HudLabel));
            HostLoop.SetKey(KeyCode.F, true);
            // After F is held for ten frames, the Shield line is expected to turn white.
            host.Tick(10);
            Assert.StartsWith("<color=#FFFFFF>[F] <size=90%>Shield</size></color>", Shown(HudLabel));
            HostLoop.SetKey(KeyCode.F, false);
            // Tab opens the map; while it is held, the HUD text is not active, so Shown gives
            // null.
            HostLoop.SetKey(KeyCode.Tab, true);
            host.Tick();
            Assert.Null(Shown(HudLabel));
            HostLoop.SetKey(KeyCode.Tab, false);
            host.Tick();
            Assert.NotNull(Shown(HudLabel));
        }

        [Fact]
        public void ADeadReaperSeesTheirSoulsAndDeathAbilities()
        {
            ModLocalization.SetLanguage("EN");
            SynoRioPlugin.Settings.SavedRole.Value = "Reaper";
            host.StartLevel();
            Assert.Contains("0 / 30 souls", Shown(HudLabel));
            // Once the player is dead, the HUD text is hidden. The souls line and the F and V
            // death abilities must instead appear among the IMGUI drawings that GUI.Drawn records.
            host.Player.PlayerDeath(-1);
            host.Tick();
            Assert.Null(Shown(HudLabel));
            string drawn = string.Join("\n", GUI.Drawn.Select(drawing => drawing.text));
            Assert.Contains("0 / 30 souls", drawn);
            Assert.Contains("<color=#FF5555>[F] Heal Allies</color>", drawn);
            Assert.Contains("<color=#FF5555>[V] Self-Revive</color>", drawn);
        }

        [Fact]
        public void TheMapShowsTheRoleSkillWithItsUpgradeLevel()
        {
            ModLocalization.SetLanguage("EN");
            SynoRioPlugin.Settings.SavedRole.Value = "Tank";
            host.StartLevel();
            // At level 2, Tank Armor reads 20% and lv 2/5. Once the upgrade is disabled, the same
            // screen reads 10% with lv 0/5, off.
            SetUpgradeLevel("SyvoLorTankArmor", 2);
            HostLoop.SetKey(KeyCode.Tab, true);
            host.Tick();
            Assert.Equal("<b>ROLE SKILL</b>\nDamage reduction  20%  <size=75%>(lv 2/5)</size>", Shown("SyvoLor Map Stats"));
            Upgrade("Tank Upgrade", "Enabled").BoxedValue = false;
            host.Tick(20);
            Assert.Equal("<b>ROLE SKILL</b>\nDamage reduction  10%  <size=75%>(lv 0/5, off)</size>", Shown("SyvoLor Map Stats"));
            HostLoop.SetKey(KeyCode.Tab, false);
            host.Tick();
            Assert.Null(Shown("SyvoLor Map Stats"));
        }

        [Fact]
        public void LookingAtARoleUpgradeShowsItsNameAndDescription()
        {
            ModLocalization.SetLanguage("EN");
            host.StartLevel();
            Spawn(Dodge);
            host.Tick();
            Assert.Equal("Dodge\n<size=75%>+5% dodge chance per level\nMax level 10</size>", Shown("Item Info"));
        }

        [Fact]
        public void TheStatsScreenColoursRoleUpgradesInTheCurrentLanguage()
        {
            SynoRioPlugin.Settings.SavedRole.Value = "Tank";
            host.StartLevel();
            SetUpgradeLevel("SyvoLorTankArmor", 2);
            // Gives the game's health upgrade a level, so its line appears on the stats screen and
            // can be checked for the missing colour.
            StatsManager.instance.playerUpgradeHealth[GameHost.SteamID] = 1;
            // The name is read before switching to English, so it is the name in the language in
            // force now, which must already be coloured.
            string russian = StatsManager.instance.itemDictionary[TankArmor].itemName;
            Assert.Contains($"<color=#69DFFF>{russian}</color>", OpenStats());
            ModLocalization.SetLanguage("EN");
            string stats = OpenStats();
            Assert.Contains("<color=#69DFFF>Tank Armor</color>", stats);
            Assert.Contains("Health", stats);
            Assert.DoesNotContain("<color=#69DFFF>Health", stats);
        }

        [Fact]
        public void ARevealedCrateIsOutlinedOnTheMainCamera()
        {
            SynoRioPlugin.Settings.SavedRole.Value = "Scout";
            host.StartLevel();
            // Builds a grabbable rare cosmetic cube three units ahead. Until C is pressed, the
            // main camera has no command buffer after the transparent pass.
            var crate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            crate.transform.position = new Vector3(0f, 0f, 3f);
            crate.AddComponent<Rigidbody>();
            crate.AddComponent<PhysGrabObject>();
            crate.AddComponent<CosmeticWorldObject>().rarity = SemiFunc.Rarity.Rare;
            host.Tick();
            Assert.Empty(Camera.main.GetCommandBuffers(CameraEvent.AfterForwardAlpha));
            host.Press(KeyCode.C);
            Assert.Contains("SyvoLor Scout Cosmetic Outline",
                Camera.main.GetCommandBuffers(CameraEvent.AfterForwardAlpha).Select(buffer => buffer.name));
        }

        [Fact]
        public void AnAbilityCuePlaysItsClipFromThePlayer()
        {
            SynoRioPlugin.Settings.SavedRole.Value = "Tank";
            host.StartLevel();
            HostLoop.SetKey(KeyCode.F, true);
            host.Tick(10);
            // Holding F for ten frames must play the shield cue exactly once. It plays as a
            // one-shot at 0.45 volume from a source under the player's avatar, while the hold clip
            // plays as a non-one-shot.
            AudioSource.Played cue = Assert.Single(AudioSource.PlayLog, played => played.clip.name == "SyvoLor — tank-shield");
            Assert.True(cue.oneShot);
            Assert.Equal(0.45f, cue.volume);
            Assert.Same(host.Player, cue.source.GetComponentInParent<PlayerAvatar>());
            Assert.Contains(AudioSource.PlayLog, played => played.clip.name == "SyvoLor — tank-shield-hold" && !played.oneShot);
            HostLoop.SetKey(KeyCode.F, false);

            // A cue the owner plays: a Runner's dodge.
            SynoRioPlugin.Settings.SavedRole.Value = "Runner";
            // A 100 percent starting chance makes the Runner dodge the 10 damage of the Hurt call
            // below, and the dodge plays its cue.
            Upgrade("Runner Upgrade", "Starting Chance Percent").BoxedValue = 100f;
            host.StartLevel();
            host.Player.playerHealth.Hurt(10, false);
            cue = Assert.Single(AudioSource.PlayLog, played => played.clip.name == "SyvoLor — runner-dodge");
            Assert.Same(host.Player, cue.source.GetComponentInParent<PlayerAvatar>());
        }

        // Shop

        [Fact]
        public void TheTwelveRoleUpgradesAreRegisteredWithTheirConfig()
        {
            host.StartLevel();
            string[] names = StatsManager.instance.itemDictionary.Keys
                .Where(name => name.StartsWith("SyvoLor_upgrade ") || name.StartsWith("REPORoles_upgrade ")).ToArray();
            // Twelve role upgrades are registered, under either the SyvoLor_upgrade or the
            // REPORoles_upgrade prefix; the Scout's upgrade still uses the second.
            Assert.Equal(12, names.Length);
            Assert.Contains("REPORoles_upgrade Scout Cooldown Upgrade", names);
            Item dodge = StatsManager.instance.itemDictionary[Dodge];
            Assert.Equal(1750f, dodge.value.valueMin);
            Assert.Equal(10, dodge.maxPurchaseAmount);
            // Config changes reach the registered item without a new level. A Base Price of 900
            // gives a value of 900, and a Maximum Level of 3 allows three purchases.
            Upgrade("Runner Upgrade", "Base Price").BoxedValue = 900;
            Upgrade("Runner Upgrade", "Maximum Level").BoxedValue = 3;
            Assert.Equal(900f, dodge.value.valueMax);
            Assert.Equal(3, dodge.maxPurchaseAmount);

            Assert.True(Upgrades.TryGetUpgrade("SyvoLorRunnerDodge", out PlayerUpgrade upgrade));
            // SetLevel stores the level under "playerUpgrade" plus the upgrade id, keyed by the
            // host's Steam id, which is where Level reads it.
            upgrade.SetLevel(host.Player, 2);
            Assert.Equal(2, StatsManager.instance.dictionaryOfDictionaries["playerUpgradeSyvoLorRunnerDodge"][GameHost.SteamID]);
        }

        [Fact]
        public void UsingARoleUpgradeRaisesItsLevelOnceWithItsCue()
        {
            SynoRioPlugin.Settings.SavedRole.Value = "Mage";
            host.StartLevel();
            Spawn("REPORoles_upgrade Mana Regeneration Upgrade");
            // Holding the left button for one frame grabs the box before E uses it, and the Mage's
            // mana regeneration rate must follow the new level.
            HostLoop.SetMouseButton(0, true);
            host.Tick();
            host.Press(KeyCode.E);
            Assert.Equal(1, Level("ManaRegeneration"));
            Assert.Equal(1, guiManager.manaRegenRate);
            Assert.Contains(AudioSource.PlayLog, played => played.clip.name == "SyvoLor — role-upgrade");
            // Two more presses on the same box leave the level at 1, because a box raises it only
            // once.
            host.Press(KeyCode.E);
            host.Press(KeyCode.E);
            Assert.Equal(1, Level("ManaRegeneration"));
        }

        [Fact]
        public void ARefusedRoleUpgradeKeepsItsLevelAndItsLabelSaysWhy()
        {
            ModLocalization.SetLanguage("EN");
            SynoRioPlugin.Settings.SavedRole.Value = "Tank";
            host.StartLevel();
            // Each refusal leaves the level unchanged and shows its reason in the held box's
            // label. The four cases are: another role's upgrade, the maximum level (set to 1
            // here), a disabled upgrade, and a bought upgrade used in the shop.
            Assert.Equal("This upgrade is for another role", UseHeld(Dodge));
            Assert.Equal(0, Level("SyvoLorRunnerDodge"));
            Upgrade("Tank Upgrade", "Maximum Level").BoxedValue = 1;
            SetUpgradeLevel("SyvoLorTankArmor", 1);
            Assert.Equal("Maximum level reached", UseHeld(TankArmor));
            Assert.Equal(1, Level("SyvoLorTankArmor"));
            Upgrade("Tank Upgrade", "Enabled").BoxedValue = false;
            SetUpgradeLevel("SyvoLorTankArmor", 0);
            Assert.Equal("Upgrade is disabled", UseHeld(TankArmor));
            Assert.Equal(0, Level("SyvoLorTankArmor"));

            Upgrade("Tank Upgrade", "Enabled").BoxedValue = true;
            host.StartLevel("Shop");
            StatsManager.instance.itemsPurchased[TankArmor] = 1;
            Assert.Equal("Can only be used on a level", UseHeld(TankArmor));
            Assert.Equal(0, Level("SyvoLorTankArmor"));
            // Any role may use one in the shop once it is bought.
            SynoRioPlugin.Settings.OnlyOwnRoleUpgrades.Value = false;
            // While the upgrade is not bought, no reason is shown, but the level stays 0 until the
            // purchase is recorded.
            StatsManager.instance.itemsPurchased.Remove(TankArmor);
            Assert.Null(UseHeld(TankArmor));
            Assert.Equal(0, Level("SyvoLorTankArmor"));
            StatsManager.instance.itemsPurchased[TankArmor] = 1;
            Assert.Null(UseHeld(TankArmor));
            Assert.Equal(1, Level("SyvoLorTankArmor"));
        }

        [Fact]
        public void TheShopStocksOnlyEnabledRoleUpgradesOfTheTeam()
        {
            SynoRioPlugin.Settings.SavedRole.Value = "Runner";
            host.StartLevel("Shop");
            ShopManager shop = ShopManager.instance;
            // Stock sorts by name, so the "Item Upgrade" key comes before the SyvoLor one. A
            // Runner's team gets only its own role upgrade.
            Assert.Equal(new[] { Health, Dodge }, Stock(shop));
            SynoRioPlugin.Settings.OnlyTeamRoleUpgradesInShop.Value = false;
            // The 13 items are Health plus all twelve role upgrades. Disabling the Runner's
            // upgrade drops the count to 12, and turning role upgrades off leaves Health alone.
            Assert.Equal(13, Stock(shop).Length);
            Upgrade("Runner Upgrade", "Enabled").BoxedValue = false;
            Assert.Equal(12, Stock(shop).Length);
            Assert.DoesNotContain(Dodge, Stock(shop));
            SynoRioPlugin.Settings.EnableRoleUpgrades.Value = false;
            Assert.Equal(new[] { Health }, Stock(shop));
        }

        [Fact]
        public void ARerollOffersOnlyWhatTheShopMayStock()
        {
            SynoRioPlugin.Settings.SavedRole.Value = "Runner";
            host.StartLevel("Shop");
            UpgradeStand stand = Object.FindObjectOfType<UpgradeStand>();
            // The first offer and three rerolls must together give exactly Health and Dodge,
            // sorted by name as in Stock.
            var offered = new HashSet<string> { stand.currentUpgrade.name };
            for (int i = 0; i < 3; i++)
            {
                Assert.True(stand.Reroll());
                offered.Add(stand.currentUpgrade.name);
            }
            Assert.Equal(new[] { Health, Dodge }, offered.OrderBy(name => name));
        }

        [Fact]
        public void AShopperWhoChoseRandomIsOfferedTheUpgradeOfTheirLastRole()
        {
            SynoRioPlugin.Settings.SavedRole.Value = "Tank";
            host.StartLevel();
            // Random is saved only after a level played as Tank, and the shop then stocks Tank
            // Armor.
            SynoRioPlugin.Settings.SavedRole.Value = "Random";
            host.StartLevel("Shop");
            ShopManager shop = ShopManager.instance;
            Assert.Equal(new[] { Health, TankArmor }, Stock(shop));
        }

        // Helpers

        private static string Shown(string name) => Object.FindObjectsOfType<TMP_Text>()
            .FirstOrDefault(text => text.isActiveAndEnabled && text.gameObject.name == name)?.text;

        /// <summary>
        /// Unlike Shown, this does not require the text to be active and enabled, and it throws
        /// when no object has the name.
        /// </summary>
        private static TextMeshProUGUI Text(string name) => Object.FindObjectsOfType<TextMeshProUGUI>()
            .First(text => text.gameObject.name == name);

        /// <summary>
        /// Menu buttons are found by object name, "Button - " followed by the label; First throws
        /// if none matches.
        /// </summary>
        private static REPOButton Button(Transform root, string name) =>
            root.GetComponentsInChildren<REPOButton>().First(button => button.name == "Button - " + name);

        /// <summary>
        /// Setting BoxedValue on the returned entry writes a setting without naming its type.
        /// </summary>
        private BepInEx.Configuration.ConfigEntryBase Upgrade(string section, string key) => host.Plugin.Config[section, key];

        /// <summary>
        /// Fails the test if no upgrade is registered under the id, then sets the host player's
        /// level.
        /// </summary>
        private void SetUpgradeLevel(string id, int level)
        {
            Assert.True(Upgrades.TryGetUpgrade(id, out PlayerUpgrade upgrade));
            upgrade.SetLevel(host.Player, level);
        }

        /// <summary>
        /// A player with no entry counts as level 0. For example, Level("SyvoLorTankArmor") reads
        /// the playerUpgradeSyvoLorTankArmor dictionary.
        /// </summary>
        private static int Level(string id) =>
            StatsManager.instance.dictionaryOfDictionaries["playerUpgrade" + id].TryGetValue(GameHost.SteamID, out int level) ? level : 0;

        // An upgrade box placed in front of the player's eyes, as the level or the shop places items.
        private GameObject Spawn(string item) =>
            PhotonNetwork.InstantiateRoomObject(StatsManager.instance.itemDictionary[item].prefab.ResourcePath,
                new Vector3(0f, 0.7f, 1.5f), Quaternion.identity);

        // Grabs a new box of the upgrade and uses it; returns the warning its label showed while held, if any.
        private string UseHeld(string item)
        {
            GameObject box = Spawn(item);
            HostLoop.SetMouseButton(0, true);
            // One frame holding the left button grabs the box, and its label is then read while it
            // is held.
            host.Tick();
            string label = Shown("Item Info");
            // E uses the box. The button is then released and the box destroyed, each followed by
            // a frame, so no box is left in view for the next call.
            host.Press(KeyCode.E);
            HostLoop.SetMouseButton(0, false);
            host.Tick();
            Object.Destroy(box);
            host.Tick();
            // 10 is the length of "<size=75%>". The result is everything after that tag with
            // "</size>" removed, or null when the label has no such tag.
            int warning = label.IndexOf("<size=75%>");
            return warning < 0 ? null : label.Substring(warning + 10).Replace("</size>", "");
        }

        private string OpenStats()
        {
            // Tab is held for one frame to show the stats text, then released with a frame, so the
            // screen is closed before the test goes on.
            HostLoop.SetKey(KeyCode.Tab, true);
            host.Tick();
            string names = Shown("Stats");
            HostLoop.SetKey(KeyCode.Tab, false);
            host.Tick();
            return names;
        }

        private static string[] Stock(ShopManager shop)
        {
            // Rebuilds potentialItemUpgrades from the stats manager on each call, so a setting
            // changed between calls shows up in the next result.
            shop.GetAllItemsFromStatsManager();
            return shop.potentialItemUpgrades.Select(item => item.name).OrderBy(name => name).ToArray();
        }
    }
}
