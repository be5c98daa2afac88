using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace SyvoLor.Example
{
    /// <summary>
    /// Plays the host's part in the engine stand-in: BepInEx's chainloader loads the plug-in, then
    /// the game sets up a singleplayer run and the local player, and frames tick.
    /// </summary>
    public sealed class GameHost : ILogListener
    {
        public const string SteamID = "76561190000000001";

        public readonly List<string> Log = new List<string>();
        /// <summary>What the plug-in logged while it loaded.</summary>
        public IReadOnlyList<string> BootLog { get; private set; }
        public BaseUnityPlugin Plugin { get; private set; }
        public PlayerAvatar Player { get; private set; }
        public PlayerController Controller { get; private set; }
        public int Frame { get; private set; }
        public string DataPath { get; }

        private GameHost(string dataPath)
        {
            DataPath = dataPath;
        }

        public IEnumerable<string> Errors => Log.Where(line => line.StartsWith("[Error") || line.StartsWith("[Fatal"));

        /// <summary>
        /// Starts BepInEx with the given config settings ("Section.Key" = value) written to the
        /// plug-in's config file, and loads the plug-in found at pluginPath.
        /// </summary>
        public static GameHost Boot(IDictionary<string, string> settings = null, string pluginPath = null, string dataPath = null)
        {
            // Like BepInEx, the host loads a plug-in once per process: its patches and static state stay.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.Count != 0)
                throw new InvalidOperationException("The plug-in is already loaded in this process.");
            HostLoop.Reset();

            dataPath ??= Path.Combine(Path.GetTempPath(), "syvolor-host-" + Guid.NewGuid().ToString("N"));
            var host = new GameHost(dataPath);
            Logger.Listeners.Clear();
            Logger.Listeners.Add(host);
            Application.logMessageReceived += (condition, stackTrace, type) =>
                host.Log.Add($"[{(type == LogType.Log ? "Info" : type == LogType.Warning ? "Warning" : "Error"),-7}:     Unity] {condition}");
            Paths.SetRoot(Path.Combine(dataPath, "BepInEx"));

            pluginPath ??= Path.Combine(AppContext.BaseDirectory, "SyvoLor.dll");
            Assembly assembly = Assembly.LoadFrom(pluginPath);
            Type pluginType = assembly.GetTypes().Single(type => type.GetCustomAttribute<BepInPlugin>() != null);
            WriteConfig(Path.Combine(Paths.ConfigPath, pluginType.GetCustomAttribute<BepInPlugin>().GUID + ".cfg"), settings);

            // The chainloader's manager object holds every plug-in and outlives scene loads.
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            host.Plugin = (BaseUnityPlugin)manager.AddComponent(pluginType);
            host.Tick();
            host.BootLog = host.Log.ToList();
            return host;
        }

        private static void WriteConfig(string path, IDictionary<string, string> settings)
        {
            if (settings == null || settings.Count == 0) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new StreamWriter(path);
            foreach (var section in settings.GroupBy(pair => pair.Key.Substring(0, pair.Key.IndexOf('.'))))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (var pair in section)
                    writer.WriteLine($"{pair.Key.Substring(section.Key.Length + 1)} = {pair.Value}");
            }
        }

        /// <summary>
        /// The game's part of a singleplayer level: its run managers, the offline room, the level
        /// scene with its HUD, and the local player, then frames until a role is given.
        /// </summary>
        public void StartLevel(string level = "Level")
        {
            if (StatsManager.instance == null)
            {
                var game = new GameObject("Game");
                Object.DontDestroyOnLoad(game);
                game.AddComponent<StatsManager>();
                game.AddComponent<RunManager>();
                game.AddComponent<InputManager>();
                game.AddComponent<MenuManager>();
                game.AddComponent<ChatManager>();
                game.AddComponent<AssetManager>();
                game.AddComponent<AudioManager>();
                var pun = new GameObject("PunManager");
                Object.DontDestroyOnLoad(pun);
                pun.AddComponent<PhotonView>();
                pun.AddComponent<PunManager>();
                GameContent.Register(StatsManager.instance);
                PhotonNetwork.OfflineMode = true;
            }
            RunManager run = RunManager.instance;
            run.levelCurrent = level switch
            {
                "Shop" => run.levelShop,
                "Lobby" => run.levelLobby,
                "Lobby Menu" => run.levelLobbyMenu,
                _ => run.levels[0],
            };
            SceneManager.LoadScene(level);

            // The level's floor, under the player's feet.
            var floor = new GameObject("Floor");
            floor.transform.position = new Vector3(0f, -1.5f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);

            new GameObject("Level Generator").AddComponent<LevelGenerator>();
            new GameObject("Game Director").AddComponent<GameDirector>().currentState = GameDirector.gameState.Main;
            var round = new GameObject("Round Director").AddComponent<RoundDirector>();
            if (level == "Level")
            {
                // A level has its extraction points and the haul goal the round sets from them.
                var point = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
                round.extractionPointList.Add(point.gameObject);
                round.extractionPoints = round.extractionPointList.Count;
                round.haulGoal = 3000 * round.extractionPoints;
                // The truck, where the dead are brought back.
                new GameObject("Truck Safety Spawn Point").AddComponent<TruckSafetySpawnPoint>();
            }
            if (level == "Shop")
            {
                // The shop: its stock, the shopkeeper behind the counter ahead, facing the player,
                // and an upgrade stand to the side.
                new GameObject("Shop Manager").AddComponent<ShopManager>();
                var keeper = new GameObject("Shop Keeper");
                keeper.transform.position = new Vector3(0f, 0f, 2.5f);
                keeper.transform.rotation = Quaternion.LookRotation(Vector3.back);
                keeper.AddComponent<PhotonView>();
                keeper.AddComponent<ShopKeeper>();
                var stand = new GameObject("Upgrade Stand");
                stand.transform.position = new Vector3(2.5f, 0f, 1f);
                stand.AddComponent<PhotonView>();
                stand.AddComponent<UpgradeStand>();
            }
            new GameObject("Enemy Director").AddComponent<EnemyDirector>();
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            // The map opens before the HUD draws, so the HUD sees it open in the same frame.
            var map = new GameObject("Map").AddComponent<Map>();
            map.OverLayerParent = new GameObject("Over Layer").transform;
            map.OverLayerParent.SetParent(map.transform, false);
            new GameObject("Map Tool").AddComponent<MapToolController>();
            var hud = new GameObject("HUD Canvas", typeof(RectTransform));
            hud.AddComponent<Canvas>();
            hud.AddComponent<HUD>();
            var energy = new GameObject("Energy", typeof(RectTransform));
            energy.transform.SetParent(hud.transform, false);
            energy.AddComponent<EnergyUI>();
            // The upgrade list shown with the map, and the label of the item looked at.
            var stats = new GameObject("Stats", typeof(RectTransform));
            stats.transform.SetParent(hud.transform, false);
            stats.AddComponent<StatsUI>();
            var info = new GameObject("Item Info", typeof(RectTransform));
            info.transform.SetParent(hud.transform, false);
            info.AddComponent<ItemInfoUI>();
            // Where the markers of discovered valuables are drawn.
            var discover = new GameObject("Valuable Discover", typeof(RectTransform));
            discover.transform.SetParent(hud.transform, false);
            discover.AddComponent<ValuableDiscover>().graphicPrefab = GameContent.DiscoverGraphic;
            // The inventory bar: three spots, each showing its number while empty.
            var inventory = new GameObject("Inventory", typeof(RectTransform));
            inventory.transform.SetParent(hud.transform, false);
            for (int i = 0; i < 3; i++)
            {
                var spot = new GameObject("Inventory Spot " + (i + 1), typeof(RectTransform));
                spot.transform.SetParent(inventory.transform, false);
                var number = new GameObject("Inventory Spot " + (i + 1) + " Label", typeof(RectTransform));
                number.transform.SetParent(spot.transform, false);
                var parts = spot.AddComponent<InventorySpot>();
                parts.inventorySpotIndex = i;
                parts.noItem = number.AddComponent<TextMeshProUGUI>();
                parts.noItem.text = (i + 1).ToString();
            }
            inventory.AddComponent<Inventory>();
            // The price of the valuable in the player's hands.
            var price = new GameObject("World Space UI Value", typeof(RectTransform));
            price.transform.SetParent(hud.transform, false);
            price.AddComponent<TextMeshProUGUI>();
            price.AddComponent<WorldSpaceUIValue>();

            var controller = new GameObject("Player Controller") { layer = LayerMask.NameToLayer("Player") };
            controller.AddComponent<CapsuleCollider>();
            Controller = controller.AddComponent<PlayerController>();
            var avatar = new GameObject("Player Avatar");
            Player = avatar.AddComponent<PlayerAvatar>();
            Player.steamID = SteamID;
            Player.playerName = "Player";
            Controller.playerAvatarScript = Player;
            Tick(5);
        }

        public void Tick(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                HostLoop.Tick();
                Frame++;
            }
        }

        /// <summary>
        /// Back to the state after boot, for the next test: no level or menu page, the offline room,
        /// every setting at its default, a new run, no keys held, an empty log.
        /// </summary>
        public void Reset()
        {
            // A test that went online leaves its room for the offline one.
            if (!PhotonNetwork.OfflineMode && StatsManager.instance != null)
            {
                PhotonNetwork.LeaveRoom();
                PhotonNetwork.OfflineMode = true;
            }
            PhotonNetwork.Sent.Clear();
            SceneManager.LoadScene("Empty");
            // The scene's menu pages are gone with it, so none is open.
            if (MenuManager.instance != null) MenuManager.instance.currentMenuPage = null;
            foreach (var pair in Plugin.Config)
                pair.Value.BoxedValue = pair.Value.DefaultValue;
            StatsManager.instance?.RunStartStats();
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
                HostLoop.SetKey(key, false);
            Tick();
            Log.Clear();
            AudioSource.PlayLog.Clear();
        }

        /// <summary>A key pressed for one frame.</summary>
        public void Press(KeyCode key)
        {
            HostLoop.SetKey(key, true);
            Tick();
            HostLoop.SetKey(key, false);
            Tick();
        }

        public void Hold(KeyCode key, int frames)
        {
            HostLoop.SetKey(key, true);
            Tick(frames);
            HostLoop.SetKey(key, false);
            Tick();
        }

        /// <summary>
        /// The avatar another player of the online room spawns at the position; their client made
        /// it, so its views are theirs.
        /// </summary>
        public PlayerAvatar SpawnAvatar(Photon.Realtime.Player player, Vector3 position)
        {
            var body = new GameObject("Player Avatar " + player.ActorNumber) { layer = LayerMask.NameToLayer("Player") };
            body.transform.position = position;
            PlayerAvatar avatar = body.AddComponent<PlayerAvatar>();
            avatar.steamID = (ulong.Parse(SteamID) - 1 + (ulong)player.ActorNumber).ToString();
            foreach (PhotonView view in body.GetComponentsInChildren<PhotonView>(true))
                view.TransferOwnership(player);
            Tick();
            return avatar;
        }

        /// <summary>What the player sees: every text on screen, the HUD's first.</summary>
        public IEnumerable<string> Screen()
        {
            foreach (TMP_Text text in Object.FindObjectsOfType<TMP_Text>())
            {
                if (text.isActiveAndEnabled && !string.IsNullOrWhiteSpace(text.text))
                    yield return $"{text.gameObject.name}: {text.text}";
            }
            foreach (GUI.Drawing drawing in GUI.Drawn)
            {
                if (!string.IsNullOrWhiteSpace(drawing.text))
                    yield return "GUI: " + drawing.text;
            }
        }

        void ILogListener.LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs.ToString());

        void IDisposable.Dispose()
        {
        }
    }
}
