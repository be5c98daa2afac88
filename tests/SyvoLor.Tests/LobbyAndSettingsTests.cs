/*
 * Drives the role plug-in through a simulated game host and checks what it shows, sends and saves.
 * Each fact starts a level on the shared fixture, may go online with remote players, advances
 * frames with Tick, then inspects three things: Photon traffic recorded in PhotonNetwork.Sent, the
 * menus and role window, or the config file on disk. The areas covered are lobby role picking and
 * publishing, the host's rule snapshots on event 190, role requests and grants by RPC, settings
 * pages, language switching and the moving of old config defaults. Small helpers find buttons,
 * build lobby rows, filter sent RPCs and run the example program in its own process.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using MenuLib;
using MenuLib.MonoBehaviors;
using SynoRio;
using SynoRio.Roles;
using SyvoLor.Example;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Xunit;

namespace SyvoLor.Tests
{
    /// <summary>
    /// Gets the host and GoOnline from GameTest. Most facts set plug-in settings before
    /// host.StartLevel, so those values are already in place when the level begins.
    /// </summary>
    public class LobbyAndSettingsTests : GameTest
    {
        /// <summary>
        /// The fixture is only handed to the base class; this class keeps no fields of its own.
        /// </summary>
        public LobbyAndSettingsTests(GameFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Searches every descendant, inactive ones included, and matches either the GameObject
        /// name or the visible label. Callers can therefore use an inner name like "SyvoLor Next
        /// Role" or a shown caption like "Подтвердить". First throws when nothing matches, which
        /// fails the calling fact.
        /// </summary>
        private static REPOButton Button(Transform root, string name) =>
            root.GetComponentsInChildren<REPOButton>(true).First(button => button.gameObject.name == name || button.labelTMP.text == name);

        // The level goes on in a new online room, made by this client, so it is the master client.

        // The game's lobby list: a row with the player's name, avatar and Photon player.
        private static TextMeshProUGUI LobbyRow(RectTransform lobby, Player player, PlayerAvatar avatar = null)
        {
            // The row needs a RectTransform to sit under the lobby's RectTransform, and passing
            // false to SetParent keeps its local layout instead of its world position.
            var row = new GameObject("Player Listed", typeof(RectTransform));
            row.transform.SetParent(lobby, false);
            var name = new GameObject("Name", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            name.transform.SetParent(row.transform, false);
            // The name text holds only the actor number; the role is read from the other text the
            // plug-in adds to this row.
            name.text = "Player " + player.ActorNumber;
            // MenuPlayerListed is added once the name label exists so its fields can be filled at
            // once. The avatar stays null for remote rows, which have no spawned avatar.
            var listed = row.AddComponent<MenuPlayerListed>();
            listed.playerName = name;
            listed.playerPhoton = player;
            listed.playerAvatar = avatar;
            // The name label is returned because RoleShownBeside finds the row through its parent.
            return name;
        }

        /// <summary>
        /// Goes up to the row and returns the only other TMP text in it. Single fails if the
        /// plug-in added no role label or more than one, so the helper checks the count as well as
        /// the value.
        /// </summary>
        private static string RoleShownBeside(TextMeshProUGUI name) =>
            name.transform.parent.GetComponentsInChildren<TextMeshProUGUI>().Single(text => text != name).text;

        [Fact]
        public void TheLobbyPickerDraftsARoleAndSavesItOnConfirm()
        {
            // Engineer is saved before the lobby opens, so the picker starts drafting from it.
            SynoRioPlugin.Settings.SavedRole.Value = "Engineer";
            host.StartLevel("Lobby Menu");
            RectTransform lobby = MenuAPI.OpenLobbyMenu();
            host.Tick();
            // The first REPOLabel under the lobby is taken to be the picker's role label.
            REPOLabel label = lobby.GetComponentsInChildren<REPOLabel>().First();

            // Magnet is off by default, so Next from Engineer wraps round to Random.
            Button(lobby, "SyvoLor Next Role").Press();
            // A second press moves from Random to Runner, whose Russian name Бегун is what the
            // label shows.
            Button(lobby, "SyvoLor Next Role").Press();
            Assert.Equal("Бегун", label.labelTMP.text);
            // Drafting alone leaves the saved setting untouched.
            Assert.Equal("Engineer", SynoRioPlugin.Settings.SavedRole.Value);

            // Confirm commits the draft. The saved value is the English role id even though the
            // label showed the Russian name.
            Button(lobby, "Подтвердить").Press();
            Assert.Equal("Runner", SynoRioPlugin.Settings.SavedRole.Value);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void EachLobbyRowShowsThePlayersPublishedRole()
        {
            // Tank is saved first, so once online the local player's published property holds
            // Tank, and that property is copied to the friend below.
            SynoRioPlugin.Settings.SavedRole.Value = "Tank";
            host.StartLevel("Lobby Menu");
            Room room = GoOnline();
            // A friend runs the plug-in too and has published the same choice; a stranger has not.
            Player friend = room.AddRemotePlayer();
            // The friend gets the exact value the local player published, under the same property
            // key.
            friend.SetCustomProperties(new Hashtable { [LobbyRoleNetwork.PropertyKey] = PhotonNetwork.LocalPlayer.CustomProperties[LobbyRoleNetwork.PropertyKey] });
            Player stranger = room.AddRemotePlayer();
            // The local choice then changes to Runner, so the two rows must differ: each row has
            // to read its own player's property, and the local player must publish again.
            SynoRioPlugin.Settings.SavedRole.Value = "Runner";

            RectTransform lobby = MenuAPI.OpenLobbyMenu();
            TextMeshProUGUI local = LobbyRow(lobby, PhotonNetwork.LocalPlayer, host.Player);
            TextMeshProUGUI friendRow = LobbyRow(lobby, friend);
            TextMeshProUGUI strangerRow = LobbyRow(lobby, stranger);
            // One frame lets the plug-in find the three rows and add a role label to each.
            host.Tick();

            Assert.True(LobbyRoleNetwork.TryGetRole(PhotonNetwork.LocalPlayer, out string published));
            Assert.Equal("Runner", published);
            Assert.Equal("Бегун", RoleShownBeside(local));
            Assert.Equal("Танк", RoleShownBeside(friendRow));
            // A player who never published the property shows a dash instead of a role.
            Assert.Equal("—", RoleShownBeside(strangerRow));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void ARevivedPlayerGetsTheRoleAnewOnlyWhenTheLobbySaysSo()
        {
            SynoRioPlugin.Settings.SavedRole.Value = "Tank";
            host.StartLevel();
            // 1000 damage kills the player; the saved role is then changed to Scout while the
            // player is dead.
            host.Player.playerHealth.Hurt(1000, false);
            SynoRioPlugin.Settings.SavedRole.Value = "Scout";
            host.Player.Revive(false);
            // With AssignRoleAfterRevive at its default, three frames after the revive the role is
            // still Tank, not the newly saved Scout.
            host.Tick(3);
            Assert.Equal(RoleId.Tank, Sender.manager.LocalRole);

            // Once the option is on, the next death and revive hand out the saved Scout role.
            SynoRioPlugin.Settings.AssignRoleAfterRevive.Value = true;
            host.Player.playerHealth.Hurt(1000, false);
            host.Player.Revive(false);
            host.Tick(3);
            Assert.Equal(RoleId.Scout, Sender.manager.LocalRole);
            // The Tank's health is taken back before the Scout's stats are given.
            Assert.Equal(100, host.Player.playerHealth.maxHealth);
        }

        [Fact]
        public void AClientPlaysByTheHostsLobbyRulesAndRejectsABadSnapshot()
        {
            // The entry is kept so LobbySettings.Read can report the value in force, which can
            // differ from the entry's own local value.
            ConfigEntry<float> tankHealth = SynoRioPlugin.Settings.TankHealthMultiplier;
            host.StartLevel();
            Room room = GoOnline();
            Player friend = room.AddRemotePlayer();
            // As host, changed rules go out to the others as event 190, the role tuning with them.
            tankHealth.Value = 3.25f;
            // The snapshot covers a config number, a custom text and a role tuning value, and all
            // three are expected to travel together.
            SynoRioPlugin.Settings.ReaperHealAmountPerKill.Value = 25;
            SynoRioPlugin.Settings.CustomRoleDecReaper.Value = "Души.";
            RoleTuning.MageHealthPercent.SetLocalValue(150f);
            host.Tick();
            // As host, the event goes only to the other player, not to all actors.
            SentMessage published = PhotonNetwork.Sent.Last(message => message.EventCode == 190);
            Assert.Equal(new[] { friend.ActorNumber }, published.TargetActors);
            // The local values are reset so the reads below show whether a received snapshot or
            // the local config is in force.
            tankHealth.Value = 2f;
            SynoRioPlugin.Settings.ReaperHealAmountPerKill.Value = 40;
            RoleTuning.MageHealthPercent.SetLocalValue(100f);

            // The friend becomes host: until its rules arrive this client plays by the defaults, and asks for them.
            PhotonNetwork.SetMasterClient(friend);
            host.Tick();
            // The request for rules sent to the new host is also event 190, but its content is a
            // one-element array rather than the three-part snapshot.
            Assert.Contains(PhotonNetwork.Sent, message => message.EventCode == 190
                && message.TargetActors.SequenceEqual(new[] { friend.ActorNumber }) && ((object[])message.Content).Length == 1);
            // The layout used here: element 1 is an object array of rule values, element 2 a float
            // array of tuning values, and element 0 is passed on unchanged.
            object[] content = (object[])published.Content;
            // The arrays are cloned so the good snapshot stays intact for the final delivery.
            object[] badRule = (object[])((object[])content[1]).Clone();
            // The 3.25 set above for the tank multiplier is found by value and swapped for 50, a
            // value the client is expected to refuse.
            badRule[Array.IndexOf(badRule, 3.25f)] = 50f;
            float[] badTuning = (float[])((float[])content[2]).Clone();
            badTuning[Array.IndexOf(badTuning, 150f)] = float.NaN;
            // Each bad message spoils only one part. The first one carries a good tuning array,
            // yet MageHealthPercent stays 100, so one bad value is expected to throw out the whole
            // snapshot.
            foreach (object[] bad in new[] { new[] { content[0], badRule, content[2] }, new[] { content[0], content[1], badTuning } })
            {
                PhotonNetwork.ReceiveEvent(friend, 190, bad);
                Assert.Equal(2f, LobbySettings.Read(tankHealth));
                Assert.Equal(100f, RoleTuning.MageHealthPercent.Value);
            }

            // The untouched snapshot is then taken whole, giving 3.25 and 150.
            PhotonNetwork.ReceiveEvent(friend, 190, content);
            Assert.Equal(3.25f, LobbySettings.Read(tankHealth));
            Assert.Equal(150f, RoleTuning.MageHealthPercent.Value);
            // The role text, with its figures under the host's own intro, shows the host's heal.
            Assert.Contains("Жнецу 25 HP", SynoRioPlugin.Settings.RoleDescription("Reaper"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void ALateJoinerChoosesBeforeGettingARoleAndEscKeepsTheSavedChoice()
        {
            SynoRioPlugin.Settings.SavedRole.Value = "Tank";
            host.StartLevel();
            Room room = GoOnline();
            Player friend = room.AddRemotePlayer();
            // Turning Magnet on changes a lobby rule, so the host sends a snapshot, which is kept
            // to be replayed after rejoining.
            SynoRioPlugin.Settings.EnableMagnet.Value = true;
            host.Tick();
            object rules = PhotonNetwork.Sent.Last(message => message.EventCode == 190).Content;

            // This client leaves the run it hosted, the friend takes over, and this client joins again.
            PhotonNetwork.LeaveRoom();
            // The client rejoins the same room by name, and the assert checks it is no longer
            // master.
            PhotonNetwork.JoinOrCreateRoom(room.Name);
            Assert.False(PhotonNetwork.IsMasterClient);
            host.Tick();
            // The rules are delivered by hand, as the friend acting as host would send them.
            PhotonNetwork.ReceiveEvent(friend, 190, rules);
            host.Tick(2);
            // Two frames after the rules arrive, a late joiner is shown the role chooser and still
            // has no role.
            Assert.Contains("Header: Выберите роль", host.Screen());
            Assert.Equal(RoleId.None, Sender.manager.LocalRole);

            // Escape closes the chooser without a pick, and the saved Tank is then given.
            host.Press(KeyCode.Escape);
            host.Tick();
            Assert.DoesNotContain("Header: Выберите роль", host.Screen());
            Assert.Equal(RoleId.Tank, Sender.manager.LocalRole);
            Assert.Empty(host.Errors);
        }

        /// <summary>
        /// Keeps only messages for this RPC method whose targets are exactly this one player. Sends
        /// to several actors or to everyone don't match, since the target list must equal the
        /// single-element array.
        /// </summary>
        private static SentMessage[] SentTo(Player player, string method) => PhotonNetwork.Sent
            .Where(message => message.MethodName == method && message.TargetActors.SequenceEqual(new[] { player.ActorNumber })).ToArray();

        [Fact]
        public void ANewcomerIsSentEachRoleAndTheScoutStateOnlyWhenItRunsThePlugIn()
        {
            SynoRioPlugin.Settings.SavedRole.Value = "Reaper";
            host.StartLevel();
            Room room = GoOnline();
            host.Tick();
            // The local properties, which now carry the published Reaper role after the tick, are
            // copied one by one.
            var published = new Hashtable();
            foreach (var pair in PhotonNetwork.LocalPlayer.CustomProperties) published[pair.Key] = pair.Value;

            Player friend = room.AddRemotePlayer();
            // With the copied properties the friend looks like a player who runs the plug-in; the
            // stranger gets none.
            friend.SetCustomProperties(published);
            Player stranger = room.AddRemotePlayer();
            host.Tick();

            foreach (Player newcomer in new[] { friend, stranger })
            {
                // Every newcomer, plug-in or not, gets exactly one role RPC whose first parameter
                // is the role as a boxed int.
                object[] role = SentTo(newcomer, "SyvoLortateRPC").Single().Parameters;
                Assert.Equal((int)RoleId.Reaper, Assert.IsType<int>(role[0]));
                // Each newcomer also gets exactly one reaper status RPC whose second parameter is
                // true.
                Assert.True((bool)SentTo(newcomer, "setReaperStatusRPC").Single().Parameters[1]);
            }
            // The scout state RPC goes only to the player who has the plug-in's published
            // property.
            Assert.Single(SentTo(friend, "DortedorScoutRoleStateRPC"));
            Assert.Empty(SentTo(stranger, "DortedorScoutRoleStateRPC"));
        }

        [Fact]
        public void ANewHostIsAskedForTheRoleUntilItAnswersAndHeldStateIsDropped()
        {
            SynoRioPlugin.Settings.SavedRole.Value = "Tank";
            host.StartLevel();
            Room room = GoOnline();
            Player friend = room.AddRemotePlayer();
            // The relay component on the local avatar reports the Tank's shield state.
            var relay = host.Player.GetComponent<RoleGameplayRelay>();
            // F is held down for five frames, which raises the Tank's shield.
            HostLoop.SetKey(KeyCode.F, true);
            host.Tick(5);
            Assert.True(relay.TankShieldActive);

            PhotonNetwork.SetMasterClient(friend);
            // The shield drops as soon as host passes, before any frame runs.
            Assert.False(relay.TankShieldActive);
            host.Tick(40);
            // Forty frames bring exactly two requests to the new host, so the request repeats at
            // an interval while it goes unanswered.
            SentMessage[] asked = SentTo(friend, "DortedorRoleRequestRPC");
            Assert.Equal(2, asked.Length);
            Assert.Equal((int)RoleId.Tank, Assert.IsType<int>(asked[0].Parameters[0]));

            // The new host takes the role as asked; the asking stops.
            host.Player.photonView.ReceiveRpc(friend, "SyvoLortateRPC", asked[1].Parameters);
            host.Tick(40);
            // After the grant, another forty frames add no request, so the asking has stopped.
            Assert.Equal(2, SentTo(friend, "DortedorRoleRequestRPC").Length);
            Assert.True(RoleGameplayRelay.HasAssignedRole(host.Player, RoleId.Tank));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void TheHostGrantsAFriendsRoleRequestFromTheirOwnAvatarAndADisabledRoleIsNone()
        {
            host.StartLevel();
            Room room = GoOnline();
            Player friend = room.AddRemotePlayer();
            Player stranger = room.AddRemotePlayer();
            // The friend's avatar is placed six units to the right of the origin.
            PlayerAvatar mate = host.SpawnAvatar(friend, Vector3.right * 6f);
            // Returns the parameters of the latest role RPC on the friend's avatar view. As a
            // local function it sees every message sent up to the moment it is called.
            object[] Granted() => PhotonNetwork.Sent.Last(message => message.MethodName == "SyvoLortateRPC" && message.ViewID == mate.photonView.ViewID).Parameters;

            // The request carries a role and a second value, and the grant echoes that value back:
            // 1 here, then 2 below.
            mate.photonView.ReceiveRpc(friend, "DortedorRoleRequestRPC", (int)RoleId.Scout, 1);
            Assert.True(RoleGameplayRelay.HasAssignedRole(mate, RoleId.Scout));
            Assert.Equal(new object[] { (int)RoleId.Scout, 1 }, Granted());
            // Another player can't ask for the friend's role; Magnet is off by default, so it is None.
            mate.photonView.ReceiveRpc(stranger, "DortedorRoleRequestRPC", (int)RoleId.Tank, 2);
            Assert.True(RoleGameplayRelay.HasAssignedRole(mate, RoleId.Scout));
            // Magnet is disabled, so the grant replies None while still echoing the request's
            // value 2.
            mate.photonView.ReceiveRpc(friend, "DortedorRoleRequestRPC", (int)RoleId.Magnet, 2);
            Assert.Equal(new object[] { (int)RoleId.None, 2 }, Granted());
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void WhenTheHostLeavesThisClientTakesOverAndPublishesTheLobbyRules()
        {
            host.StartLevel();
            Room room = GoOnline();
            Player friend = room.AddRemotePlayer();
            Player stranger = room.AddRemotePlayer();
            // The friend is made host first, so this client starts as a plain client.
            PhotonNetwork.SetMasterClient(friend);
            host.Tick();

            // The server passes the host role to the player who joined first.
            room.RemovePlayer(friend);
            // When the friend leaves, host passes to this client at once, with no tick needed.
            Assert.True(PhotonNetwork.IsMasterClient);
            SentMessage rules = PhotonNetwork.Sent.Last(message => message.EventCode == 190);
            // The new host sends the rules to the only other player left.
            Assert.Equal(new[] { stranger.ActorNumber }, rules.TargetActors);
            // Three parts means a full snapshot, not the one-element request.
            Assert.Equal(3, ((object[])rules.Content).Length);
            Assert.Empty(host.Errors);
        }

        // The game's settings menu, then the plug-in's page through its button.
        private REPOPopupPage OpenSettingsPage()
        {
            // The plug-in's button is found on the game's settings menu by its Russian caption.
            // After one frame the current menu page is the plug-in's popup.
            Button(MenuAPI.OpenSettingsMenu(), "Настройки SyvoLor").Press();
            host.Tick();
            return MenuManager.instance.currentMenuPage.GetComponent<REPOPopupPage>();
        }

        [Fact]
        public void TheSettingsPageSavesEachChoiceToTheFileAtOnce()
        {
            host.StartLevel();
            REPOPopupPage page = OpenSettingsPage();
            Assert.Equal("SyvoLor", page.headerTMP.text);
            // The second slider is the role; the first is the language, as the language fact below
            // uses it.
            REPOSlider role = page.GetComponentsInChildren<REPOSlider>()[1];
            // By the file checks below, toggle 0 is the assign-after-revive option and toggle 1 is
            // the mana position.
            REPOToggle[] toggles = page.GetComponentsInChildren<REPOToggle>();

            // The index of the Russian caption Танк is looked up, and the file is then expected to
            // hold the English id Tank.
            role.SetValue(Array.IndexOf(role.stringOptions, "Танк"), true);
            toggles[0].SetState(true, true);
            toggles[1].SetState(false, true);
            // The file is read straight after the changes, with no frame and no save call, so each
            // change must be written when it is made.
            string saved = File.ReadAllText(host.Plugin.Config.ConfigFilePath);
            Assert.Contains("Your selected role = Tank", saved);
            Assert.Contains("Reaasign roles after being revived = true", saved);
            Assert.Contains("Place where mana is shown = false", saved);

            // Back hides the plug-in's page.
            Button(page.transform, "Назад").Press();
            Assert.False(page.gameObject.activeSelf);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void OnAClientTheRespawnToggleKeepsTheHostsValue()
        {
            host.StartLevel();
            Player friend = GoOnline().AddRemotePlayer();
            PhotonNetwork.SetMasterClient(friend);
            REPOToggle respawn = OpenSettingsPage().GetComponentsInChildren<REPOToggle>()[0];
            // As a client, turning the option on leaves the local entry false, because the host's
            // value is the one in force.
            respawn.SetState(true, true);
            Assert.False(SynoRioPlugin.Settings.AssignRoleAfterRevive.Value);
            // The toggle's right-hand text is expected to stay white.
            Assert.Equal(Color.white, respawn.rightButtonTMP.color);
        }

        [Fact]
        public void AllSettingsShowsEveryVisibleEntryAndAChangeIsSavedAndShown()
        {
            SynoRioPlugin.Settings.SavedRole.Value = "Tank";
            host.StartLevel();
            Button(OpenSettingsPage().transform, "Все настройки").Press();
            REPOPopupPage all = MenuManager.instance.currentMenuPage.GetComponent<REPOPopupPage>();
            // Toggles, sliders and input fields are counted together.
            int controls = all.GetComponentsInChildren<REPOToggle>().Length + all.GetComponentsInChildren<REPOSlider>().Length
                + all.GetComponentsInChildren<REPOInputField>().Length;
            // The total must equal the number of visible config entries, so each visible entry
            // gets exactly one control and hidden ones get none.
            Assert.Equal(host.Plugin.Config.Count(pair => ModLocalization.IsVisibleSetting(pair.Value)), controls);
            // Entries used only to track the moving of old defaults are not shown.
            Assert.DoesNotContain(all.GetComponentsInChildren<TMP_Text>(), text => text.text.Contains("Migrated"));
            // The mana position is the Mage's setting, so it sits in the Mage's section.
            Transform list = all.scrollView.transform;
            // The list is read row by row: a bold label becomes a "# " header, and any other row
            // gives its first text. The header nearest above the mana row must be Маг.
            string[] rows = Enumerable.Range(0, list.childCount).Select(list.GetChild)
                .Select(row => row.GetComponent<REPOLabel>() is REPOLabel label && label.labelTMP.fontStyle == FontStyles.Bold
                    ? "# " + label.labelTMP.text : row.GetComponentsInChildren<TMP_Text>().First().text).ToArray();
            Assert.Equal("# Маг", rows.Take(Array.IndexOf(rows, "Показывать ману сверху")).Last(row => row.StartsWith("# ")));

            // The Tank's name field is found by its Russian label.
            REPOInputField tankName = all.GetComponentsInChildren<REPOInputField>().Single(input => input.labelTMP.text == "Название: Танк");
            // Submitting writes the name to the file at once, and the role window, whose role is
            // Tank, starts with the new name in bold.
            tankName.Submit("Бастион");
            Assert.Contains("Tank Name = Бастион", File.ReadAllText(host.Plugin.Config.ConfigFilePath));
            Assert.StartsWith("<b>Бастион</b>", SynoRioPlugin.GUIinstance.text);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void TheLanguageSwitchTurnsLabelsRoleTextUpgradesAndKeyNamesToEnglish()
        {
            SynoRioPlugin.Settings.SavedRole.Value = "Tank";
            // Space is set as the role window key so the shown key name can be checked in both
            // languages.
            SynoRioPlugin.Settings.ToggleKey.Value = KeyCode.Space;
            host.StartLevel();
            // The Tank armor upgrade item is found by the end of its name, so its display name can
            // be compared across languages.
            Item armor = StatsManager.instance.itemDictionary.Values.Single(item => item.name.EndsWith("Tank Armor Upgrade"));
            REPOPopupPage page = OpenSettingsPage();
            Button(page.transform, "Все настройки").Press();
            REPOPopupPage all = MenuManager.instance.currentMenuPage.GetComponent<REPOPopupPage>();
            REPOSlider toggleKey = all.GetComponentsInChildren<REPOSlider>().Single(slider => slider.labelTMP.text == "Клавиша окна роли");
            // Texts are matched as "object name: text", so only the text object named Value
            // counts, and it shows Space as Пробел.
            Assert.Contains("Value: Пробел", toggleKey.GetComponentsInChildren<TMP_Text>().Select(text => text.gameObject.name + ": " + text.text));
            Assert.StartsWith("<b>Танк</b>", SynoRioPlugin.GUIinstance.text);
            // In Russian the item uses the second of the two upgrade names.
            Assert.Equal(UpgradePresentation.Names("SyvoLorTankArmor").Item2, armor.itemName);

            // Option 0 of the language slider is EN, which the next assert confirms in the config.
            page.GetComponentsInChildren<REPOSlider>()[0].SetValue(0, true);
            Assert.Equal("EN", SynoRioPlugin.Instance.Config[new ConfigDefinition("General", "Language")].BoxedValue);
            Assert.Equal("Language", page.GetComponentsInChildren<REPOSlider>()[0].labelTMP.text);
            // The same slider object is relabelled in place, with no need to reopen the page.
            Assert.Equal("GUI Toggle Key", toggleKey.labelTMP.text);
            Assert.Contains("Value: Space", toggleKey.GetComponentsInChildren<TMP_Text>().Select(text => text.gameObject.name + ": " + text.text));
            Assert.StartsWith("<b>Tank</b>", SynoRioPlugin.GUIinstance.text);
            // The pattern covers Cyrillic letters from А to я plus Ё and ё, so no Russian letter
            // may be left in the role window.
            Assert.DoesNotMatch("[А-яЁё]", SynoRioPlugin.GUIinstance.text);
            // In English the item uses the first of the two upgrade names.
            Assert.Equal(UpgradePresentation.Names("SyvoLorTankArmor").Item1, armor.itemName);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void TheREPOConfigPageLeavesOutHiddenEntriesAndIsTranslated()
        {
            REPOPopupPage page = REPOConfig.ConfigMenu.OpenModPage(host.Plugin.Info);
            host.Tick();
            Transform list = page.scrollView.transform;
            // Here any label row counts as a header, whether bold or not, unlike the plug-in page
            // above.
            string[] rows = Enumerable.Range(0, list.childCount).Select(index => list.GetChild(index))
                .Select(row => row.GetComponent<REPOLabel>() is REPOLabel section ? "# " + section.labelTMP.text
                    : row.GetComponentsInChildren<TMP_Text>().First().text).ToArray();
            // Every visible entry appears as exactly one row besides the headers.
            Assert.Equal(host.Plugin.Config.Count(pair => ModLocalization.IsVisibleSetting(pair.Value)), rows.Count(row => !row.StartsWith("# ")));
            // Entries that only track migration or a controls version are hidden.
            Assert.DoesNotContain(rows, row => row.Contains("Migrated") || row.Contains("Scout Controls Version"));
            Assert.Contains("Включить: Танк", rows);
            // The Scout's keys are moved from the interface section to the Scout's.
            int sensor = Array.IndexOf(rows, ModLocalization.RussianLabel(SynoRioPlugin.Settings.ScoutKey));
            Assert.Equal("# Скаут", rows.Take(sensor).Last(row => row.StartsWith("# ")));

            // Switching language also relabels the open page.
            ModLocalization.SetLanguage("EN");
            Assert.Contains("Enable Tank", page.GetComponentsInChildren<TMP_Text>().Select(text => text.text));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void CustomRoleTextFillsItsPlaceholdersAndDefaultsFollowTheLanguage()
        {
            SynoRioConfig settings = SynoRioPlugin.Settings;
            settings.SavedRole.Value = "Reaper";
            settings.CustomRoleNameReaper.Value = "Жница";
            // [RADIUS] is filled from the vampirism radius: 12.5 is shown as 12,5 in Russian.
            settings.CustomRoleDecReaper.Value = "Души в радиусе [RADIUS] м.";
            settings.ReaperVampirismRadius.Value = 12.5f;
            host.StartLevel();
            Assert.StartsWith("<b>Жница</b>", SynoRioPlugin.GUIinstance.text);
            Assert.Contains("Души в радиусе 12,5 м.", SynoRioPlugin.GUIinstance.text);

            settings.ScoutKey.Value = KeyCode.V;
            settings.CustomRoleDecScout.Value = "[G] finds, [H] hunts.";
            // [G] shows the ScoutKey just set, V, and [H] shows F. The custom text comes first,
            // followed by a blank line before the rest of the description.
            Assert.StartsWith("[V] finds, [F] hunts.\n\n", settings.RoleDescription("Scout"));
            // A name left at its default, or at the default's translation, shows the catalog name in the current language.
            settings.CustomRoleNameTank.Value = "Танк";
            ModLocalization.SetLanguage("EN");
            Assert.Equal("Tank", settings.RoleDisplayName("Tank"));
            // A real custom name stays as typed after the switch, while the number is now written
            // with a point, so number format follows the language rather than the text.
            Assert.StartsWith("<b>Жница</b>", SynoRioPlugin.GUIinstance.text);
            Assert.Contains("Души в радиусе 12.5 м.", SynoRioPlugin.GUIinstance.text);
        }

        // A config file as an older version of the plug-in left it.
        private static ConfigFile OldConfig(string path, string text)
        {
            // The file is written first, and ConfigFile is opened with saveOnInit false so opening
            // doesn't rewrite it before Bind runs.
            File.WriteAllText(path, text);
            return new ConfigFile(path, false);
        }

        [Fact]
        public void BindingAnOldConfigMovesItsOldDefaultsOnceAndKeepsTheRest()
        {
            // A unique temp path keeps parallel runs apart, and the finally block deletes it.
            string path = Path.Combine(Path.GetTempPath(), "syvolor-" + Guid.NewGuid().ToString("N") + ".cfg");
            try
            {
                // The file holds the old defaults: Tank speed 0.9 and Scout keys G and H.
                var old = new SynoRioConfig(OldConfig(path,
                    "[Tank]\nSpeed Multiplier = 0.9\n[GUI]\nActivate Scout Ability = G\nScout Predator Sense = H\n"));
                // Bind replaces them with the current ones, 0.8 and C and F, and writes 0.8 back
                // to the file.
                old.Bind();
                Assert.Equal(0.8f, old.TankSpeedMultiplier.Value);
                Assert.Equal((KeyCode.C, KeyCode.F), (old.ScoutKey.Value, old.ScoutPredatorKey.Value));
                Assert.Contains("Speed Multiplier = 0.8", File.ReadAllText(path));

                // Set again after the move, the old values are the player's own and stay.
                old.TankSpeedMultiplier.Value = 0.9f;
                old.ScoutKey.Value = KeyCode.G;
                // A fresh ConfigFile and a second Bind show the move happens only once: values
                // equal to the old defaults, set after the move, are kept.
                var again = new SynoRioConfig(new ConfigFile(path, false));
                again.Bind();
                Assert.Equal(0.9f, again.TankSpeedMultiplier.Value);
                Assert.Equal(KeyCode.G, again.ScoutKey.Value);
            }
            finally
            {
                // Deleted even when an assert fails, so temp files don't pile up.
                File.Delete(path);
            }
        }

        [Fact]
        public void LoadingOldUpgradeSettingsMovesTheirOldDefaultsOnce()
        {
            // The upgrade settings bind once per process, so the example loads the plug-in in
            // processes of its own, over one config folder.
            var settings = new (string Key, string Old, string New)[]
            {
                ("Runner Upgrade.Starting Chance Percent", "10", "20"),
                ("Loader Upgrade.Starting Cargo Capacity Kg", "15", "2"),
                ("Gambler Upgrade.Chance Percent Per Level", "1", "2"),
                ("Magnet Power Upgrade.Maximum Level", "5", "10"),
                ("Mage.Shop Staff Mana Cost", "1", "2"),
                ("Mage.Shop Staff Charge Cost", "2", "1"),
            };
            // A fresh data folder for each run; both example runs share it, so the second run sees
            // the file the first one wrote.
            string data = Path.Combine(Path.GetTempPath(), "syvolor-" + Guid.NewGuid().ToString("N"));
            string file = Path.Combine(data, "BepInEx", "config", "com.dorrolin.syvolor.cfg");
            // Each setting turns into a "--set Section.Key=old" pair of arguments.
            RunExample(data, settings.SelectMany(setting => new[] { "--set", setting.Key + "=" + setting.Old }).ToArray());
            // After one run every old default has been replaced with its new value.
            Assert.All(settings, setting => Assert.Equal(setting.New, ReadSetting(file, setting.Key)));

            // A player who sets the old values again keeps them.
            string section = "";
            // The file is rewritten with each old value put back. The current section is tracked
            // so that a key is matched only inside its own section.
            File.WriteAllLines(file, File.ReadAllLines(file).Select(line =>
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                // When nothing matches, FirstOrDefault on value tuples returns a default tuple
                // whose Key is null, and the line is kept as is.
                var old = settings.FirstOrDefault(setting => setting.Key.StartsWith(section + ".") && line.StartsWith(setting.Key.Substring(section.Length + 1) + " = "));
                return old.Key == null ? line : old.Key.Substring(section.Length + 1) + " = " + old.Old;
            }).ToArray());
            // The second run passes no --set, so any change it makes would come from the plug-in
            // itself.
            RunExample(data);
            Assert.All(settings, setting => Assert.Equal(setting.Old, ReadSetting(file, setting.Key)));
        }

        private static void RunExample(string data, params string[] settings)
        {
            // Runs the example with dotnet exec from the test output folder for one frame over the
            // given data folder. Standard output is captured for the failure message.
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (string argument in new[] { "exec", Path.Combine(AppContext.BaseDirectory, "SyvoLor.Example.dll"), "--data", data, "--frames", "1" }.Concat(settings))
                start.ArgumentList.Add(argument);
            using var process = System.Diagnostics.Process.Start(start);
            // Output is read to the end before WaitForExit so a full pipe can't block the child
            // process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A nonzero exit code fails with the example's output as the message.
            Assert.True(process.ExitCode == 0, output);
        }

        /// <summary>
        /// The key has the form "Section.Name". Lines are walked while tracking the current
        /// section, and the text after "= " is returned from the first matching line.
        /// </summary>
        private static string ReadSetting(string file, string key)
        {
            string section = "";
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (key.StartsWith(section + ".") && line.StartsWith(key.Substring(section.Length + 1) + " = "))
                    return line.Substring(line.IndexOf('=') + 2);
            }
            // Null when the key is never found, which fails the comparison in the caller.
            return null;
        }

        [Fact]
        public void BindingOldRoleTuningReplacesEachOldDefaultOnce()
        {
            // A unique temp path, deleted in the finally block.
            string path = Path.Combine(Path.GetTempPath(), "syvolor-" + Guid.NewGuid().ToString("N") + ".cfg");
            try
            {
                // Old tuning defaults: gambler 10, reaper 11, mage 50, magnet pull 9 and magnet
                // recovery 110.
                ConfigFile old = OldConfig(path, "[Gambler]\nDouble Weapon Cost Chance Percent = 10\n[Reaper]\nSouls Required To Revive = 11\n"
                    + "[Mage]\nHealth Percent = 50\n[Magnet]\nPull Stamina Per Second = 9\nStamina Recovery Percent = 110\n");
                RoleTuning.Bind(old, null);
                // Binding moves 10 to 20, 11 to 10, 50 to 100 and 110 to 120, while the pull cost
                // of 9 is kept as it is.
                Assert.Equal(20f, RoleTuning.GamblerDoubleAmmoChance.LocalValue);
                Assert.Equal(10f, RoleTuning.ReaperReviveRequirement.LocalValue);
                Assert.Equal(100f, RoleTuning.MageHealthPercent.LocalValue);
                Assert.Equal(120f, RoleTuning.MagnetRecovery.LocalValue);
                Assert.Equal(9f, RoleTuning.MagnetPullCost.LocalValue);

                // Setting 50 again and binding a fresh ConfigFile shows the move is not repeated.
                RoleTuning.MageHealthPercent.SetLocalValue(50f);
                RoleTuning.Bind(new ConfigFile(path, false), null);
                Assert.Equal(50f, RoleTuning.MageHealthPercent.LocalValue);
            }
            finally
            {
                // The tuning goes back to the plug-in's own entries.
                RoleTuning.Bind(host.Plugin.Config, null);
                File.Delete(path);
            }
        }
    }
}
