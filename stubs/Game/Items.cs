// Stand-in for the game's items: item assets and their values, attributes on spawned items, toggles,
// player upgrades, batteries, vehicles and the tumble wings upgrade.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

public partial class Item
{
    public string itemName;
    public string description;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemVolume itemVolume;
    public Value value;
    public PrefabRef prefab;
    public ColorPresets colorPreset;
    public bool disabled;
    public bool physicalItem = true;
    public bool maxPurchase;
    public int maxPurchaseAmount = 1;
    public int maxAmount = 1;
    public int maxAmountInShop = 1;
    public int minPlayerCount;
}

// A price range.
public partial class Value
{
    public float valueMin;
    public float valueMax;
}

public partial class ItemAttributes
{
    public Item item;
    public PhotonView photonView;
    public PhysGrabObject physGrabObject;
    public RoomVolumeCheck roomVolumeCheck;
    public string itemName;
    public string instanceName;
    public Sprite icon;
    public Vector3 costOffset;
    // The item's price.
    public int value;

    private void Awake()
    {
        if (photonView == null) photonView = GetComponent<PhotonView>();
        if (physGrabObject == null) physGrabObject = GetComponent<PhysGrabObject>();
        if (roomVolumeCheck == null) roomVolumeCheck = GetComponent<RoomVolumeCheck>();
    }

    // The price is rolled in the item's value range; the name comes from the item.
    private void Start()
    {
        if (item == null) return;
        if (string.IsNullOrEmpty(itemName)) itemName = item.itemName;
        if (string.IsNullOrEmpty(instanceName)) instanceName = item.itemName;
        if (value == 0 && item.value != null)
        {
            value = Mathf.RoundToInt(Random.Range(item.value.valueMin, item.value.valueMax));
        }
    }

    private void Update()
    {
        PhysGrabber grabber = PhysGrabber.instance;
        if (grabber != null && grabber.currentlyLookingAtItemAttributes == this) ShowInfo();
    }

    // The label shown while the local player looks at the item.
    public void ShowInfo()
    {
        if (item == null || (SemiFunc.RunIsShop() && !SemiFunc.IsMasterClientOrSingleplayer())) return;
        string label = item.itemName;
        if (SemiFunc.RunIsShop()) label += "\n$" + SemiFunc.DollarGetString(value);
        SemiFunc.UIItemInfoText(this, label);
    }
}

public partial class ItemToggle
{
    public bool toggleState;
    public bool disabled;
    public bool playSound = true;
    public bool autoTurnOffWhenEquipped;
    public int playerTogglePhotonID;
    public UnityEvent onToggle = new UnityEvent();
    private PhotonView photonView;
    private PhysGrabObject physGrabObject;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    // The local player holding the item switches it with the interact key.
    private void Update()
    {
        PlayerAvatar player = PlayerAvatar.instance;
        if (disabled || player == null || physGrabObject == null || !physGrabObject.grabbedLocal) return;
        if (SemiFunc.InputDown(InputKey.Interact))
        {
            ToggleItem(!toggleState, player.photonView != null ? player.photonView.ViewID : -1);
        }
    }

    public void ToggleItem(bool toggle, int player = -1)
    {
        if (disabled) return;
        if (SemiFunc.IsMultiplayer() && photonView != null) photonView.RPC(nameof(ToggleItemRPC), RpcTarget.All, toggle, player);
        else ToggleItemLogic(toggle, player);
    }

    [PunRPC]
    public void ToggleItemRPC(bool toggle, int player, PhotonMessageInfo _info = default)
    {
        ToggleItemLogic(toggle, player);
    }

    public void ToggleItemLogic(bool toggle, int player)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
        onToggle.Invoke();
    }
}

// An upgrade item: switching it on runs its upgrade event once.
public partial class ItemUpgrade
{
    public bool isPlayerUpgrade;
    public bool upgradeDone;
    public UnityEvent upgradeEvent = new UnityEvent();

    private void Awake()
    {
        ItemToggle toggle = GetComponent<ItemToggle>();
        if (toggle != null) toggle.onToggle.AddListener(PlayerUpgrade);
    }

    public void PlayerUpgrade()
    {
        if (upgradeDone) return;
        upgradeDone = true;
        upgradeEvent.Invoke();
    }
}

// The player health upgrade: its upgrade event raises the health upgrade of the player who used it.
public class ItemUpgradePlayerHealth : MonoBehaviour
{
    private ItemToggle itemToggle;

    private void Awake()
    {
        itemToggle = GetComponent<ItemToggle>();
        // The call the game's item keeps in its upgrade event.
        GetComponent<ItemUpgrade>().upgradeEvent.AddListener(Upgrade);
    }

    public void Upgrade()
    {
        PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID);
        if (player != null && PunManager.instance != null) PunManager.instance.UpgradePlayerHealth(player.steamID, 1);
    }
}

// A battery in bars: using the item takes charge, and the bar count follows the charge.
public partial class ItemBattery
{
    public float batteryLife = 100f;
    public int batteryLifeInt;
    public bool isUnchargable;
    private int batteryBars = 6;
    private PhotonView photonView;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        batteryLifeInt = BatteryBarsGet();
    }

    public void Update()
    {
        batteryLifeInt = BatteryBarsGet();
    }

    private float BarSize => 100f / batteryBars;

    private int BatteryBarsGet()
    {
        return Mathf.Clamp(Mathf.CeilToInt(batteryLife / BarSize - 0.001f), 0, batteryBars);
    }

    public void RemoveFullBar(int _bars)
    {
        if (_bars <= 0) return;
        batteryLife = Mathf.Max(0f, batteryLife - _bars * BarSize);
        BatteryFullPercentChange(BatteryBarsGet(), false, false);
    }

    public void TriggerSmallBatteryDeduction(float time)
    {
    }

    // Publishes a new bar count; the other clients take the charge from it.
    private void BatteryFullPercentChange(int _batteryLifeInt, bool _charge, bool _effect)
    {
        batteryLifeInt = _batteryLifeInt;
        if (SemiFunc.IsMultiplayer() && photonView != null)
        {
            photonView.RPC(nameof(BatteryFullPercentChangeRPC), RpcTarget.Others, _batteryLifeInt, _charge);
        }
    }

    [PunRPC]
    private void BatteryFullPercentChangeRPC(int _batteryLifeInt, bool _charge)
    {
        batteryLifeInt = _batteryLifeInt;
        batteryLife = _batteryLifeInt * BarSize;
    }
}

public partial class ItemHealthPack
{
    private bool used;
}

// A ladder item: its bridge mesh and the pivot of the bridge's collider.
public class ItemLadder : MonoBehaviour
{
    public MeshRenderer bridge;
    public Transform colliderPivot;
}

public partial class ItemValuableBox
{
    public GameObject boxChecker;
    public Transform hatch1Transform;
    public Transform hatch2Transform;
}

public partial class ItemVehicle
{
    public class Seat
    {
        public PlayerAvatar seatedPlayer;
        public bool fullyMounted;
    }

    public List<Seat> seats = new List<Seat>();
    public Sound audioEngineLoop = new Sound();
    public HurtCollider hurtColliderSmall;
    public HurtCollider hurtColliderMedium;
    public HurtCollider hurtColliderBig;

    // The driver sits in the first seat.
    public PlayerAvatar Driver => seats.Count > 0 ? seats[0].seatedPlayer : null;
    public bool DriverFullyMounted => seats.Count > 0 && seats[0].seatedPlayer != null && seats[0].fullyMounted;
    public bool AIControlActive { get; set; }
}

// The tumble wings upgrade: a tumbling player floats down, more slowly with each level.
public partial class ItemUpgradePlayerTumbleWingsLogic
{
    public PlayerAvatar playerAvatar;
    private bool wingsActive;
    // Upward push per wings level against the fall.
    private float liftPerLevel = 2f;

    public void Update()
    {
        wingsActive = playerAvatar != null && playerAvatar.isTumbling && !playerAvatar.deadSet && playerAvatar.upgradeTumbleWings > 0f;
    }

    private void FixedUpdate()
    {
        if (!wingsActive || playerAvatar.tumble == null || playerAvatar.tumble.physGrabObject == null) return;
        Rigidbody body = playerAvatar.tumble.physGrabObject.rb;
        if (body == null || body.velocity.y >= 0f) return;
        body.AddForce(Vector3.up * (liftPerLevel * playerAvatar.upgradeTumbleWings), ForceMode.Acceleration);
    }
}
