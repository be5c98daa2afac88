// Stand-in for the game's run managers: the stats of the run, upgrades bought, the current level and
// level changes, the level's state, the round's goals, and other scene-wide singletons.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

// A level of the run (a map, the shop, the truck lobby, a menu).
public partial class Level : ScriptableObject
{
}

// The run's stats per player (by Steam ID): health, upgrade levels, purchases. They outlive levels.
public partial class StatsManager
{
    public static StatsManager instance;

    public class UpgradeInfo
    {
        public string displayName;

        internal UpgradeInfo()
        {
        }
    }

    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, UpgradeInfo> upgradesInfo = new Dictionary<string, UpgradeInfo>();

    public Dictionary<string, int> playerHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStamina = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeSpeed = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStrength = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeRange = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeThrow = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeExtraJump = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeLaunch = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeMapPlayerCount = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeTumbleClimb = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeTumbleWings = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeCrouchRest = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeDeathHeadBattery = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot1 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot2 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot3 = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
        dictionaryOfDictionaries["playerHealth"] = playerHealth;
        dictionaryOfDictionaries["playerUpgradeHealth"] = playerUpgradeHealth;
        dictionaryOfDictionaries["playerUpgradeStamina"] = playerUpgradeStamina;
        dictionaryOfDictionaries["playerUpgradeSpeed"] = playerUpgradeSpeed;
        dictionaryOfDictionaries["playerUpgradeStrength"] = playerUpgradeStrength;
        dictionaryOfDictionaries["playerUpgradeRange"] = playerUpgradeRange;
        dictionaryOfDictionaries["playerUpgradeThrow"] = playerUpgradeThrow;
        dictionaryOfDictionaries["playerUpgradeExtraJump"] = playerUpgradeExtraJump;
        dictionaryOfDictionaries["playerUpgradeLaunch"] = playerUpgradeLaunch;
        dictionaryOfDictionaries["playerUpgradeMapPlayerCount"] = playerUpgradeMapPlayerCount;
        dictionaryOfDictionaries["playerUpgradeTumbleClimb"] = playerUpgradeTumbleClimb;
        dictionaryOfDictionaries["playerUpgradeTumbleWings"] = playerUpgradeTumbleWings;
        dictionaryOfDictionaries["playerUpgradeCrouchRest"] = playerUpgradeCrouchRest;
        dictionaryOfDictionaries["playerUpgradeDeathHeadBattery"] = playerUpgradeDeathHeadBattery;
        dictionaryOfDictionaries["playerInventorySpot1"] = playerInventorySpot1;
        dictionaryOfDictionaries["playerInventorySpot2"] = playerInventorySpot2;
        dictionaryOfDictionaries["playerInventorySpot3"] = playerInventorySpot3;
        dictionaryOfDictionaries["itemsPurchased"] = itemsPurchased;
    }

    // Without saved games, a run starts when the stats manager does.
    public void Start()
    {
        RunStartStats();
    }

    // A new run: every player's stats and every purchase are cleared.
    public void RunStartStats()
    {
        foreach (Dictionary<string, int> stats in dictionaryOfDictionaries.Values) stats.Clear();
    }

    // Level 0 in every stat for a player seen for the first time; health starts unset.
    internal void PlayerAdd(string _steamID)
    {
        foreach (KeyValuePair<string, Dictionary<string, int>> stats in dictionaryOfDictionaries)
        {
            if (stats.Value == itemsPurchased) continue;
            stats.Value.TryAdd(_steamID, stats.Key.StartsWith("playerInventorySpot") ? -1 : 0);
        }
    }

    internal static int Level(Dictionary<string, int> stats, string _steamID)
    {
        return stats != null && _steamID != null && stats.TryGetValue(_steamID, out int level) ? level : 0;
    }

    // The player's level in every upgrade stat.
    public Dictionary<string, int> FetchPlayerUpgrades(string _steamID)
    {
        Dictionary<string, int> upgrades = new Dictionary<string, int>();
        foreach (KeyValuePair<string, Dictionary<string, int>> stats in dictionaryOfDictionaries)
        {
            if (stats.Key.StartsWith("playerUpgrade") && stats.Value.TryGetValue(_steamID, out int level))
            {
                upgrades[stats.Key] = level;
            }
        }
        return upgrades;
    }

    public void SetPlayerHealth(string _steamID, int health, bool setInShop)
    {
        playerHealth[_steamID] = health;
    }

    // Records what the player keeps in an inventory spot: the item's place in the item list, or -1
    // for an empty spot or an item not in the list.
    public void PlayerInventoryUpdate(string _steamID, string itemName, int spot)
    {
        if (spot < 0 || spot > 2) return;
        int index = string.IsNullOrEmpty(itemName) ? -1 : new List<string>(itemDictionary.Keys).IndexOf(itemName);
        dictionaryOfDictionaries["playerInventorySpot" + (spot + 1)][_steamID] = index;
    }
}

// Applies upgrade levels bought during a level to the players at once.
public partial class PunManager
{
    public static PunManager instance;

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
    }

    private static int Raise(Dictionary<string, int> stats, string _steamID, int value)
    {
        int level = StatsManager.Level(stats, _steamID) + value;
        stats[_steamID] = level;
        return level;
    }

    // Each health level adds 20 to the player's maximum health and to their health.
    public void UpgradePlayerHealth(string _steamID, int value)
    {
        if (StatsManager.instance == null) return;
        Raise(StatsManager.instance.playerUpgradeHealth, _steamID, value);
        PlayerAvatar player = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
        if (player == null || player.playerHealth == null) return;
        player.playerHealth.maxHealth += 20 * value;
        player.playerHealth.health += 20 * value;
    }

    public void UpgradePlayerEnergy(string _steamID, int value)
    {
        if (StatsManager.instance == null) return;
        Raise(StatsManager.instance.playerUpgradeStamina, _steamID, value);
        UpdateEnergyRightAway(_steamID, value);
    }

    public void UpgradePlayerSprintSpeed(string _steamID, int value)
    {
        if (StatsManager.instance == null) return;
        Raise(StatsManager.instance.playerUpgradeSpeed, _steamID, value);
        UpdateSprintSpeedRightAway(_steamID, value);
    }

    // Each stamina level adds 10 to the maximum, and stamina is refilled.
    public void UpdateEnergyRightAway(string _steamID, int value)
    {
        PlayerController controller = PlayerController.instance;
        if (controller == null || controller.playerSteamID != _steamID) return;
        controller.EnergyStart += 10f * value;
        controller.EnergyCurrent = controller.EnergyStart;
    }

    // Each speed level adds 1 to the sprint speed.
    public void UpdateSprintSpeedRightAway(string _steamID, int value)
    {
        PlayerController controller = PlayerController.instance;
        if (controller == null || controller.playerSteamID != _steamID) return;
        controller.SprintSpeed += value;
        controller.playerOriginalSprintSpeed += value;
    }

    // Each range level adds 1 to the grab range.
    public void UpdateGrabRangeRightAway(string _steamID, int value)
    {
        PlayerAvatar player = SemiFunc.PlayerAvatarGetFromSteamID(_steamID);
        if (player == null || player.physGrabber == null) return;
        player.physGrabber.grabRange += value;
    }
}

// The run's levels and the move from one to the next.
public partial class RunManager
{
    public static RunManager instance;

    public Level levelMainMenu;
    public Level levelLobbyMenu;
    public Level levelLobby;
    public Level levelShop;
    public Level levelArena;
    public List<Level> levels = new List<Level>();
    public Level levelCurrent;
    private int levelsCompleted;
    // Set while a level change is under way, until the next level is generated.
    public bool restarting;

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
        if (levelMainMenu == null) levelMainMenu = NewLevel("Main Menu");
        if (levelLobbyMenu == null) levelLobbyMenu = NewLevel("Lobby Menu");
        if (levelLobby == null) levelLobby = NewLevel("Lobby");
        if (levelShop == null) levelShop = NewLevel("Shop");
        if (levelArena == null) levelArena = NewLevel("Arena");
        if (levels.Count == 0) levels.Add(NewLevel("Level"));
        if (levelCurrent == null) levelCurrent = levels[0];
    }

    private static Level NewLevel(string name)
    {
        Level level = ScriptableObject.CreateInstance<Level>();
        level.name = name;
        return level;
    }

    // A completed level leads to the shop, the shop to the truck lobby, the lobby to the next
    // level; a failed run ends in the arena; otherwise the current level starts over. The players'
    // health is kept for the next level.
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        StatsManager stats = StatsManager.instance;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
        {
            if (stats != null && player.playerHealth != null && !string.IsNullOrEmpty(player.steamID))
            {
                stats.SetPlayerHealth(player.steamID, player.playerHealth.health, SemiFunc.RunIsShop());
            }
        }
        if (_levelFailed)
        {
            levelCurrent = levelArena;
        }
        else if (_completedLevel)
        {
            if (SemiFunc.RunIsLevel())
            {
                levelsCompleted++;
                levelCurrent = levelShop;
            }
            else if (SemiFunc.RunIsShop())
            {
                levelCurrent = levelLobby;
            }
            else
            {
                levelCurrent = levels[levelsCompleted % levels.Count];
            }
        }
        restarting = true;
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }
}

public partial class GameDirector
{
    public static GameDirector instance;
    public gameState currentState;
    public bool DisableInput;

    private void Awake()
    {
        instance = this;
    }

    // The level is played once it has been generated.
    private void Update()
    {
        if (currentState == gameState.Load && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated)
        {
            currentState = gameState.Main;
        }
    }
}

public partial class LevelGenerator
{
    public static LevelGenerator Instance;
    public bool Generated;

    private void Awake()
    {
        Instance = this;
    }

    // The stand-in's level is laid out by the host; it counts as generated once the generator starts.
    private void Start()
    {
        Generated = true;
        if (RunManager.instance != null) RunManager.instance.restarting = false;
    }
}

public partial class RoundDirector
{
    public static RoundDirector instance;
    public int haulGoal;
    public int extractionPoints;
    public bool extractionPointActive;
    public ExtractionPoint extractionPointCurrent;
    public List<GameObject> extractionPointList = new List<GameObject>();
    public List<GameObject> dollarHaulList = new List<GameObject>();
    public List<CosmeticWorldObject> cosmeticWorldObjects = new List<CosmeticWorldObject>();
    public List<CosmeticWorldObject> cosmeticWorldObjectsExtracted = new List<CosmeticWorldObject>();

    private void Awake()
    {
        instance = this;
    }
}

public partial class ChatManager
{
    public static ChatManager instance;
    public bool chatActive;

    private void Awake()
    {
        instance = this;
    }
}

public partial class AssetManager
{
    public static AssetManager instance;
    public GameObject surplusValuableSmall;

    private void Awake()
    {
        instance = this;
    }

    public void PhysImpactEffect(Vector3 _position)
    {
    }
}

public partial class AudioManager
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;

    private void Awake()
    {
        instance = this;
    }
}

// A sound the game plays: its clips and how loud and high they play.
public partial class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 0.5f;
    public float Pitch = 1f;
    public float PitchRandom;

    public void PlayLoop(bool playing, float fadeInSpeed, float fadeOutSpeed, float pitchMultiplier = 1f, float volumeMultiplier = 1f)
    {
    }
}
