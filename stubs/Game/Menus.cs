// Stand-in for the game's menus: the open page, pages, buttons, text inputs and lobby player rows.
using Photon.Realtime;
using TMPro;
using UnityEngine;

public partial class MenuManager
{
    public static MenuManager instance;
    public MenuPage currentMenuPage;
    public bool textInputActive;

    private void Awake()
    {
        instance = this;
    }
}

public partial class MenuPage
{
    public PageState currentPageState;
}

public partial class MenuPageLobby
{
}

public partial class MenuButton
{
    public Color colorNormal = Color.white;
    public Color colorHover = Color.yellow;
    public Color colorClick = Color.gray;
}

public partial class MenuTextInput
{
    public string textCurrent = string.Empty;

    public void SetValue(string _value, bool _sendCallback)
    {
        textCurrent = _value;
    }
}

// A row of the lobby's player list.
public partial class MenuPlayerListed
{
    public Player playerPhoton;
    public PlayerAvatar playerAvatar;
    public TextMeshProUGUI playerName;
    public bool isLocal;

    private void Update()
    {
        if (playerAvatar != null) isLocal = playerAvatar.isLocal;
    }
}
