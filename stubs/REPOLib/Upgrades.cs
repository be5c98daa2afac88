// Stand-in for REPOLib's player upgrades: per-player levels kept in the game's StatsManager, with start and upgrade callbacks.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static partial class Upgrades
    {
        private static readonly Dictionary<string, PlayerUpgrade> upgrades = new Dictionary<string, PlayerUpgrade>();

        internal static IEnumerable<PlayerUpgrade> All => upgrades.Values;

        // Returns null when the id is empty or already registered.
        public static PlayerUpgrade RegisterUpgrade(string upgradeId, Item item, Action<PlayerAvatar, int> startAction,
            Action<PlayerAvatar, int> upgradeAction)
        {
            if (string.IsNullOrEmpty(upgradeId) || upgrades.ContainsKey(upgradeId))
            {
                Log.LogWarning($"Cannot register upgrade \"{upgradeId}\": the id is empty or already registered.");
                return null;
            }
            var upgrade = new PlayerUpgrade(upgradeId, startAction, upgradeAction);
            upgrades[upgradeId] = upgrade;
            Hooks.Install();
            Log.LogInfo($"Registered upgrade \"{upgradeId}\".");
            return upgrade;
        }

        public static bool TryGetUpgrade(string upgradeId, out PlayerUpgrade playerUpgrade)
        {
            playerUpgrade = null;
            return upgradeId != null && upgrades.TryGetValue(upgradeId, out playerUpgrade);
        }
    }

    public partial class PlayerUpgrade
    {
        private readonly Action<PlayerAvatar, int> startAction;
        private readonly Action<PlayerAvatar, int> upgradeAction;
        private Dictionary<string, int> playerDictionary = new Dictionary<string, int>();

        internal PlayerUpgrade(string upgradeId, Action<PlayerAvatar, int> startAction, Action<PlayerAvatar, int> upgradeAction)
        {
            StatKey = "playerUpgrade" + upgradeId;
            this.startAction = startAction;
            this.upgradeAction = upgradeAction;
        }

        internal string StatKey { get; }

        // Steam id -> level: the dictionary StatsManager keeps under "playerUpgrade" + id, once there is a StatsManager.
        public Dictionary<string, int> PlayerDictionary
        {
            get
            {
                var stats = StatsManager.instance;
                if (stats != null)
                {
                    if (!stats.dictionaryOfDictionaries.TryGetValue(StatKey, out var levels))
                        stats.dictionaryOfDictionaries[StatKey] = levels = new Dictionary<string, int>();
                    playerDictionary = levels;
                }
                return playerDictionary;
            }
            set
            {
                playerDictionary = value;
                if (StatsManager.instance != null) StatsManager.instance.dictionaryOfDictionaries[StatKey] = value;
            }
        }

        public int GetLevel(PlayerAvatar player)
        {
            string steamId = SteamId(player);
            return steamId != null && PlayerDictionary.TryGetValue(steamId, out int level) ? level : 0;
        }

        public void SetLevel(PlayerAvatar player, int level)
        {
            string steamId = SteamId(player);
            if (steamId == null) return;
            level = Math.Max(0, level);
            PlayerDictionary[steamId] = level;
            upgradeAction?.Invoke(player, level);
        }

        // Runs the start callback for a player who owns this upgrade, as the player enters a level.
        internal void Start(PlayerAvatar player)
        {
            int level = GetLevel(player);
            if (level <= 0 || startAction == null) return;
            try
            {
                startAction(player, level);
            }
            catch (Exception exception)
            {
                Log.LogError($"Start action of upgrade \"{StatKey}\" failed: {exception}");
            }
        }

        private static string SteamId(PlayerAvatar player)
        {
            string steamId = player != null ? SemiFunc.PlayerGetSteamID(player) : null;
            return string.IsNullOrEmpty(steamId) ? null : steamId;
        }
    }

    // Marks an upgrade item's prefab with the id of the upgrade it gives.
    public class REPOLibItemUpgrade : MonoBehaviour
    {
        [SerializeField] private string _upgradeId;

        public string UpgradeId => _upgradeId;
    }
}
