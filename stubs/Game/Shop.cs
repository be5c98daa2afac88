// Stand-in for the game's shop: the stock taken from the item list, the upgrade stand with its
// rerolls, the shopkeeper who may give a discount on a presented item, and the truck spawn point.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public partial class ShopManager
{
    public static ShopManager instance;
    public List<Item> potentialItems = new List<Item>();
    public List<Item> potentialItemUpgrades = new List<Item>();

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        if (SemiFunc.RunIsShop()) GetAllItemsFromStatsManager();
    }

    // Every item of the game that may be sold, the upgrades apart from the rest.
    public void GetAllItemsFromStatsManager()
    {
        potentialItems.Clear();
        potentialItemUpgrades.Clear();
        if (StatsManager.instance == null) return;
        foreach (Item item in StatsManager.instance.itemDictionary.Values)
        {
            if (item == null || item.disabled) continue;
            if (item.itemType == SemiFunc.itemType.item_upgrade) potentialItemUpgrades.Add(item);
            else potentialItems.Add(item);
        }
    }
}

// A stand offering one upgrade, which can be swapped for another a limited number of times.
public partial class UpgradeStand
{
    public Item currentUpgrade;
    private int maxRerollCount = 3;
    private int rerollCount;
    private PhotonView photonView;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
    }

    private void Start()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        SyncMaxRerollCount();
        currentUpgrade = GetWeightedUpgradeExcluding(null);
    }

    // The host tells the other players how many rerolls the stand allows.
    private void SyncMaxRerollCount()
    {
        if (SemiFunc.IsMultiplayer() && photonView != null)
        {
            photonView.RPC(nameof(SyncMaxRerollCountRPC), RpcTarget.Others, maxRerollCount);
        }
    }

    [PunRPC]
    private void SyncMaxRerollCountRPC(int _maxRerollCount)
    {
        maxRerollCount = _maxRerollCount;
    }

    // The stand burns out after maxRerollCount rerolls; with a maximum of 0 it never does.
    public bool Reroll()
    {
        if (maxRerollCount > 0 && rerollCount >= maxRerollCount) return false;
        Item next = GetWeightedUpgradeExcluding(currentUpgrade);
        if (next == null) return false;
        rerollCount++;
        currentUpgrade = next;
        return true;
    }

    // A random upgrade other than the excluded one; upgrades bought less often come up more.
    private Item GetWeightedUpgradeExcluding(Item _excluded)
    {
        StatsManager stats = StatsManager.instance;
        if (stats == null) return null;
        List<Item> candidates = new List<Item>(stats.itemDictionary.Values);
        candidates.RemoveAll(item => item == null || item == _excluded || item.disabled
            || item.itemType != SemiFunc.itemType.item_upgrade);
        float total = 0f;
        float[] weights = new float[candidates.Count];
        for (int i = 0; i < candidates.Count; i++)
        {
            stats.itemsPurchased.TryGetValue(candidates[i].name, out int bought);
            weights[i] = 1f / (1 + Mathf.Max(0, bought));
            total += weights[i];
        }
        float roll = Random.Range(0f, total);
        for (int i = 0; i < candidates.Count; i++)
        {
            roll -= weights[i];
            if (roll <= 0f) return candidates[i];
        }
        return candidates.Count > 0 ? candidates[candidates.Count - 1] : null;
    }
}

// A player may hold an item up to the shopkeeper; after a moment the keeper judges it and may
// lower its price. The keeper listens to only so many requests.
public partial class ShopKeeper
{
    private PlayerAvatar itemReactPlayer;
    private PhysGrabObject itemReactObject;
    private int itemDiscountAttempts;
    private int itemDiscountAttemptsMax = 3;
    private float noticeRange = 3f;
    private float presentationTime = 2f;
    private float presentationTimer;

    private void Awake()
    {
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (itemReactObject == null)
        {
            ItemNoticeStart();
            return;
        }
        if (!ItemPresentationTargetValid())
        {
            itemReactObject = null;
            itemReactPlayer = null;
            return;
        }
        presentationTimer -= Time.deltaTime;
        if (presentationTimer <= 0f) TryStartItemDiscount();
    }

    // Notices a shop item a player holds close by.
    private void ItemNoticeStart()
    {
        if (itemDiscountAttempts >= itemDiscountAttemptsMax) return;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
        {
            PhysGrabber grabber = player.physGrabber;
            if (player.isDisabled || grabber == null || !grabber.grabbed || grabber.grabbedPhysGrabObject == null) continue;
            if (grabber.grabbedPhysGrabObject.GetComponent<ItemAttributes>() == null) continue;
            if (Vector3.Distance(transform.position, grabber.grabbedPhysGrabObject.centerPoint) > noticeRange) continue;
            itemReactPlayer = player;
            itemReactObject = grabber.grabbedPhysGrabObject;
            presentationTimer = presentationTime;
            return;
        }
    }

    private bool ItemPresentationTargetValid()
    {
        return itemDiscountAttempts < itemDiscountAttemptsMax && itemReactObject != null && !itemReactObject.dead
            && itemReactPlayer != null && itemReactPlayer.physGrabber != null
            && itemReactPlayer.physGrabber.grabbedPhysGrabObject == itemReactObject
            && Vector3.Distance(transform.position, itemReactObject.centerPoint) <= noticeRange;
    }

    private void TryStartItemDiscount()
    {
        if (itemDiscountAttempts >= itemDiscountAttemptsMax) return;
        itemDiscountAttempts++;
        if (ItemVerdictPositiveGet()) ItemDiscountApply();
        itemReactObject = null;
        itemReactPlayer = null;
    }

    // One chance in four.
    private bool ItemVerdictPositiveGet()
    {
        return Random.Range(0, 4) == 0;
    }

    // A quarter off the item's price.
    private void ItemDiscountApply()
    {
        ItemAttributes attributes = itemReactObject != null ? itemReactObject.GetComponent<ItemAttributes>() : null;
        if (attributes != null) attributes.value = Mathf.RoundToInt(attributes.value * 0.75f);
    }
}

public partial class TruckSafetySpawnPoint
{
    public static TruckSafetySpawnPoint instance;

    private void Awake()
    {
        instance = this;
    }
}
