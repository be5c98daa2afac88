// Stand-in for the game's HUD and screen UI: stamina, the upgrade stats list, item labels, the
// crosshair state, loading and level screens, and colour presets.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

// The stamina counter.
public partial class EnergyUI
{
    public TextMeshProUGUI Text;
    public Color originalTextColor;
    public Vector3 originalScale;
    public Vector2 showPosition;

    private void Awake()
    {
        Text = GetComponent<TextMeshProUGUI>();
        if (Text == null) Text = gameObject.AddComponent<TextMeshProUGUI>();
        originalTextColor = Text.color;
        originalScale = transform.localScale;
        showPosition = Text.rectTransform.anchoredPosition;
    }

    private void Update()
    {
        PlayerController controller = PlayerController.instance;
        if (controller == null) return;
        Text.text = Mathf.CeilToInt(controller.EnergyCurrent).ToString();
    }
}

// The list of the local player's upgrades shown with the map: names, and their levels beside them.
public partial class StatsUI
{
    public static StatsUI instance;
    private static Dictionary<string, string> playerUpgradeNames = new Dictionary<string, string>();
    public TextMeshProUGUI Text;
    private TextMeshProUGUI textNumbers;
    private float lineHeight = 20f;
    private bool shown;

    private void Awake()
    {
        instance = this;
        Text = GetComponent<TextMeshProUGUI>();
        if (Text == null) Text = gameObject.AddComponent<TextMeshProUGUI>();
        if (textNumbers == null)
        {
            GameObject numbers = new GameObject("Numbers", typeof(RectTransform));
            numbers.transform.SetParent(transform, false);
            textNumbers = numbers.AddComponent<TextMeshProUGUI>();
        }
    }

    private void Update()
    {
        bool show = SemiFunc.InputHold(InputKey.Map);
        if (show && !shown) Fetch();
        shown = show;
    }

    public void Fetch()
    {
        PlayerAvatar player = PlayerAvatar.instance;
        StatsManager stats = StatsManager.instance;
        if (player == null || stats == null) return;
        Dictionary<string, int> upgrades = stats.FetchPlayerUpgrades(player.steamID);
        string names = string.Empty;
        string numbers = string.Empty;
        foreach (KeyValuePair<string, int> upgrade in upgrades)
        {
            if (upgrade.Value <= 0) continue;
            names += GetUpgradeDisplayName(upgrade.Key) + "\n";
            numbers += upgrade.Value + "\n";
        }
        Text.text = names;
        textNumbers.text = numbers;
        // The panel is as tall as the lines of names it shows.
        int lines = Text.textInfo.lineCount;
        RectTransform rect = textNumbers.rectTransform;
        rect.sizeDelta = new Vector2(rect.sizeDelta.x, lines * lineHeight);
    }

    // The name shown for an upgrade stat: a name given before, else the upgrade's display name,
    // else the stat's key without its prefix.
    public static string GetUpgradeDisplayName(string _upgradeKey)
    {
        if (playerUpgradeNames.TryGetValue(_upgradeKey, out string name)) return name;
        StatsManager stats = StatsManager.instance;
        if (stats != null && stats.upgradesInfo.TryGetValue(_upgradeKey, out StatsManager.UpgradeInfo info)
            && !string.IsNullOrEmpty(info.displayName))
        {
            name = info.displayName;
        }
        else
        {
            name = _upgradeKey.StartsWith("playerUpgrade") ? _upgradeKey.Substring("playerUpgrade".Length) : _upgradeKey;
        }
        playerUpgradeNames[_upgradeKey] = name;
        return name;
    }
}

// The label of the item the local player looks at; it goes when no longer refreshed.
public partial class ItemInfoUI
{
    public static ItemInfoUI instance;
    public TextMeshProUGUI Text;
    private float showTimer;

    private void Awake()
    {
        instance = this;
        Text = GetComponent<TextMeshProUGUI>();
        if (Text == null) Text = gameObject.AddComponent<TextMeshProUGUI>();
    }

    private void Update()
    {
        if (showTimer <= 0f) return;
        showTimer -= Time.deltaTime;
        if (showTimer <= 0f) Text.text = string.Empty;
    }

    public void ItemInfoText(ItemAttributes _itemAttributes, string message, bool enemy = false)
    {
        Text.text = message;
        showTimer = 0.1f;
    }
}

public partial class HUD
{
    public static HUD instance;
    public bool hidden;

    private void Awake()
    {
        instance = this;
    }

    public void Show()
    {
        hidden = false;
    }
}

// The crosshair, which changes with what the player does.
public partial class Aim
{
    public static Aim instance;
    private State currentState;

    private void Awake()
    {
        instance = this;
    }

    public void LateUpdate()
    {
        currentState = SemiFunc.InputHold(InputKey.Map) ? State.LocalMapToggle : State.Default;
    }
}

public partial class LoadingUI
{
    public static LoadingUI instance;

    private void Awake()
    {
        instance = this;
    }
}

public partial class MoonUI
{
    public static MoonUI instance;
    public State state;
    public GameObject objectActive;

    private void Awake()
    {
        instance = this;
    }
}

public partial class VehicleUI
{
    public static VehicleUI instance;
    public TextMeshProUGUI speedText;

    private void Awake()
    {
        instance = this;
    }

    public void ShowSpeed(float speed)
    {
        if (speedText != null) speedText.text = Mathf.RoundToInt(speed) + " km/h";
    }

    public void HideValuableBoxValue()
    {
    }
}

public partial class DebugCommandHandler
{
    public static DebugCommandHandler instance;
    public bool hideItemLabels;

    private void Awake()
    {
        instance = this;
    }
}

public partial class ColorPresets
{
    public Color colorMain = Color.white;
    public Color colorLight = Color.white;

    public Color GetColorMain() => colorMain;

    public Color GetColorLight() => colorLight;
}
