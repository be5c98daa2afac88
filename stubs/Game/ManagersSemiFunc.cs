// Stand-in for the game's SemiFunc helpers: network role, run state, players, input and UI
// questions answered from the live objects.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public partial class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static bool MasterOnlyRPC(PhotonMessageInfo _info)
    {
        return !IsMultiplayer() || (_info.Sender != null && _info.Sender.IsMasterClient);
    }

    public static bool OwnerOnlyRPC(PhotonMessageInfo _info, PhotonView _photonView)
    {
        return !IsMultiplayer() || (_photonView != null && _info.Sender != null && _info.Sender == _photonView.Owner);
    }

    public static bool MasterAndOwnerOnlyRPC(PhotonMessageInfo _info, PhotonView _photonView)
    {
        return MasterOnlyRPC(_info) || OwnerOnlyRPC(_info, _photonView);
    }

    private static Level LevelCurrent => RunManager.instance != null ? RunManager.instance.levelCurrent : null;

    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levels.Contains(LevelCurrent);

    public static bool RunIsShop() => LevelCurrent != null && LevelCurrent == RunManager.instance.levelShop;

    public static bool RunIsLobby() => LevelCurrent != null && LevelCurrent == RunManager.instance.levelLobby;

    public static bool RunIsLobbyMenu() => LevelCurrent != null && LevelCurrent == RunManager.instance.levelLobbyMenu;

    public static bool RunIsArena() => LevelCurrent != null && LevelCurrent == RunManager.instance.levelArena;

    public static bool MenuLevel() => RunIsLobbyMenu() || (LevelCurrent != null && LevelCurrent == RunManager.instance.levelMainMenu);

    public static List<PlayerAvatar> PlayerGetAll()
    {
        // This stub finds the avatars by searching the whole scene on every call, and the list
        // order follows that search; the game's version returns the player list kept by its
        // GameDirector.
        return new List<PlayerAvatar>(Object.FindObjectsOfType<PlayerAvatar>());
    }

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int _photonID)
    {
        foreach (PlayerAvatar player in PlayerGetAll())
        {
            if (player.photonView != null && player.photonView.ViewID == _photonID) return player;
        }
        return null;
    }

    public static PlayerAvatar PlayerAvatarGetFromSteamID(string _steamID)
    {
        foreach (PlayerAvatar player in PlayerGetAll())
        {
            if (player.steamID == _steamID) return player;
        }
        return null;
    }

    public static string PlayerGetSteamID(PlayerAvatar _player) => _player.steamID;

    // The living players within range; with the raycast check, only those not hidden behind the mask.
    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRange(float range, Vector3 position, bool doRaycastCheck = false,
        LayerMask layerMask = default)
    {
        List<PlayerAvatar> found = new List<PlayerAvatar>();
        foreach (PlayerAvatar player in PlayerGetAll())
        {
            if (player.isDisabled) continue;
            Vector3 target = player.PlayerVisionTarget != null && player.PlayerVisionTarget.VisionTransform != null
                ? player.PlayerVisionTarget.VisionTransform.position : player.transform.position;
            if (Vector3.Distance(position, target) > range) continue;
            if (doRaycastCheck && Physics.Linecast(position, target, layerMask, QueryTriggerInteraction.Ignore)) continue;
            found.Add(player);
        }
        return found;
    }

    public static Enemy EnemyGetFromIndex(int _enemyIndex)
    {
        EnemyDirector director = EnemyDirector.instance;
        if (director == null || _enemyIndex < 0 || _enemyIndex >= director.enemiesSpawned.Count) return null;
        EnemyParent parent = director.enemiesSpawned[_enemyIndex];
        return parent != null ? parent.Enemy : null;
    }

    // Grabbing an enemy tires the grab beam by the given amount.
    public static void EnemyOvercharge(PhysGrabber _physGrabber, EnemyParent _enemyParent, float _amount)
    {
        if (_physGrabber == null) return;
        _physGrabber.physGrabBeamOverChargeFloat = Mathf.Clamp01(_physGrabber.physGrabBeamOverChargeFloat + _amount);
        _physGrabber.physGrabBeamOverCharge = (byte)(_physGrabber.physGrabBeamOverChargeFloat * 200f);
    }

    public static bool EnemyPhysObjectSphereCheck(Vector3 _position, float _radius)
    {
        return Physics.OverlapSphere(_position, _radius, LayerMaskGetPhysGrabObject(), QueryTriggerInteraction.Ignore).Length > 0;
    }

    // A random point on the navigation mesh within roaming distance of the enemy.
    public static bool EnemyRoamPoint(Enemy _enemy, out Vector3 _point)
    {
        Vector2 offset = Random.insideUnitCircle * 10f;
        Vector3 wanted = _enemy.transform.position + new Vector3(offset.x, 0f, offset.y);
        if (UnityEngine.AI.NavMesh.SamplePosition(wanted, out UnityEngine.AI.NavMeshHit hit, 5f, UnityEngine.AI.NavMesh.AllAreas))
        {
            _point = hit.position;
            return true;
        }
        _point = Vector3.zero;
        return false;
    }

    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObjectHinge");

    public static LayerMask LayerMaskGetPhysGrabObject() => LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectHinge");

    public static LayerMask LayerMaskGetShouldHits() =>
        LayerMask.GetMask("Default", "Player", "PhysGrabObject", "PhysGrabObjectHinge", "StaticGrabObject", "Enemy");

    public static bool InputDown(InputKey key) => InputManager.instance != null && InputManager.instance.KeyDown(key);

    public static bool InputHold(InputKey key) => InputManager.instance != null && InputManager.instance.KeyHold(key);

    // The movement axes, read from the key bindings themselves rather than through InputHold.
    public static Vector2 InputMovement()
    {
        InputManager input = InputManager.instance;
        if (input == null) return Vector2.zero;
        float x = (input.KeyHold(InputKey.Right) ? 1f : 0f) - (input.KeyHold(InputKey.Left) ? 1f : 0f);
        float y = (input.KeyHold(InputKey.Forward) ? 1f : 0f) - (input.KeyHold(InputKey.Backward) ? 1f : 0f);
        return new Vector2(x, y);
    }

    public static float InputScrollY() => Input.mouseScrollDelta.y;

    public static bool NoTextInputsActive()
    {
        return (ChatManager.instance == null || !ChatManager.instance.chatActive)
            && (MenuManager.instance == null || !MenuManager.instance.textInputActive);
    }

    // Dollars with thousands separated by commas: 12500 reads "12,500".
    public static string DollarGetString(int value) => value.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);

    public static void UIItemInfoText(ItemAttributes _itemAttributes, string _message)
    {
        if (ItemInfoUI.instance != null) ItemInfoUI.instance.ItemInfoText(_itemAttributes, _message);
    }

    public static Vector2 UIWorldToCanvasPosition(Vector3 _worldPosition)
    {
        return RectTransformUtility.WorldToScreenPoint(Camera.main, _worldPosition);
    }

    // The host has no pointer to move: it rests at the screen's corner.
    public static Vector2 UIMouseGetLocalPositionWithinRectTransform(RectTransform _rectTransform)
    {
        // This stub always measures from the world origin, so the result and the hover test built
        // on it never follow the pointer; the game's version of this helper uses the mouse
        // position.
        Vector3 local = _rectTransform.InverseTransformPoint(Vector3.zero);
        return new Vector2(local.x, local.y);
    }

    // Whether the mouse is over the rectangle, grown by the padding.
    public static bool UIMouseHover(MenuPage _parentPage, RectTransform _rectTransform, string _menuID, float _xPadding, float _yPadding)
    {
        Vector2 local = UIMouseGetLocalPositionWithinRectTransform(_rectTransform);
        Rect rect = _rectTransform.rect;
        return local.x >= rect.xMin - _xPadding && local.x <= rect.xMax + _xPadding
            && local.y >= rect.yMin - _yPadding && local.y <= rect.yMax + _yPadding;
    }
}

// The player's key bindings over the engine's keys.
public partial class InputManager
{
    public static InputManager instance;

    /// <summary>
    /// These bindings are fixed in this stub, so keys chosen in the game's control settings have no
    /// effect here, unlike the game, which lets players rebind them.
    /// </summary>
    private readonly Dictionary<InputKey, KeyCode> keys = new Dictionary<InputKey, KeyCode>
    {
        { InputKey.Jump, KeyCode.Space },
        { InputKey.Grab, KeyCode.Mouse0 },
        { InputKey.Rotate, KeyCode.Mouse1 },
        { InputKey.Crouch, KeyCode.LeftControl },
        { InputKey.Sprint, KeyCode.LeftShift },
        { InputKey.Map, KeyCode.Tab },
        { InputKey.Chat, KeyCode.T },
        { InputKey.Menu, KeyCode.Escape },
        { InputKey.Inventory1, KeyCode.Alpha1 },
        { InputKey.Inventory2, KeyCode.Alpha2 },
        { InputKey.Inventory3, KeyCode.Alpha3 },
        { InputKey.Interact, KeyCode.E },
        { InputKey.Tumble, KeyCode.Q },
        { InputKey.Forward, KeyCode.W },
        { InputKey.Backward, KeyCode.S },
        { InputKey.Left, KeyCode.A },
        { InputKey.Right, KeyCode.D },
    };

    private void Awake()
    {
        instance = this;
    }

    public bool KeyDown(InputKey key) => keys.TryGetValue(key, out KeyCode code) && Input.GetKeyDown(code);

    public bool KeyHold(InputKey key) => keys.TryGetValue(key, out KeyCode code) && Input.GetKey(code);
}
