// Stand-in for the game's inventory: the local player's spots and the items equipped into them.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public partial class Inventory
{
    public static Inventory instance;
    private readonly List<InventorySpot> spots = new List<InventorySpot>();

    // The spots are the InventorySpot children; without any, three are made.
    private void Awake()
    {
        instance = this;
        spots.AddRange(GetComponentsInChildren<InventorySpot>(true));
        if (spots.Count > 0) return;
        for (int i = 0; i < 3; i++)
        {
            GameObject slot = new GameObject("Inventory Spot " + (i + 1));
            slot.transform.SetParent(transform, false);
            InventorySpot spot = slot.AddComponent<InventorySpot>();
            spot.inventorySpotIndex = i;
            spots.Add(spot);
        }
    }

    public List<InventorySpot> GetAllSpots() => spots;

    public InventorySpot GetSpotByIndex(int index) => index >= 0 && index < spots.Count ? spots[index] : null;

    public int GetFirstFreeInventorySpotIndex()
    {
        for (int i = 0; i < spots.Count; i++)
        {
            if (!spots[i].IsOccupied()) return i;
        }
        return -1;
    }
}

public partial class InventorySpot
{
    public int inventorySpotIndex;
    public ItemEquippable currentItem;
    public TMPro.TextMeshProUGUI noItem;

    public bool IsOccupied() => currentItem != null;

    public void Update()
    {
        if (SemiFunc.InputDown(InputKey.Inventory1 + inventorySpotIndex)) HandleInput();
    }

    // The spot's key was pressed: the held item goes into the spot, or the stored item comes out into the hands.
    public void HandleInput()
    {
        PlayerAvatar player = PlayerAvatar.instance;
        if (player == null || player.physGrabber == null) return;
        PhysGrabber grabber = player.physGrabber;
        if (IsOccupied())
        {
            if (!grabber.grabbed) currentItem.RequestUnequip();
            return;
        }
        ItemEquippable held = grabber.grabbed && grabber.grabbedPhysGrabObject != null
            ? grabber.grabbedPhysGrabObject.GetComponent<ItemEquippable>() : null;
        if (held != null && !held.IsEquipped()) held.RequestEquip(inventorySpotIndex, player.photonView.ViewID);
    }
}

public partial class ItemEquippable
{
    public int inventorySpotIndex = -1;
    public Sprite ItemIcon;
    public LayerMask ObstructionLayers = 1;
    private bool isEquipped;
    private PlayerAvatar owner;
    private Vector3 teleportPosition;
    private PhotonView photonView;
    private PhysGrabObject physGrabObject;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    public bool IsEquipped() => isEquipped;

    public PlayerAvatar GetOwnerPlayerAvatar() => owner;

    public void RequestEquip(int spot, int physGrabberPhotonViewID)
    {
        if (SemiFunc.IsMultiplayer() && photonView != null) photonView.RPC(nameof(RPC_RequestEquip), RpcTarget.MasterClient, spot, physGrabberPhotonViewID);
        else RPC_RequestEquip(spot, physGrabberPhotonViewID);
    }

    // The item goes into the player's spot: it is let go and hidden until taken out.
    [PunRPC]
    public void RPC_RequestEquip(int spotIndex, int physGrabberPhotonViewID)
    {
        PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(physGrabberPhotonViewID);
        if (isEquipped || player == null) return;
        if (player.isLocal)
        {
            InventorySpot spot = Inventory.instance != null ? Inventory.instance.GetSpotByIndex(spotIndex) : null;
            if (spot == null || spot.IsOccupied()) return;
            spot.currentItem = this;
        }
        isEquipped = true;
        owner = player;
        inventorySpotIndex = spotIndex;
        if (player.physGrabber != null && player.physGrabber.grabbedPhysGrabObject == physGrabObject) player.physGrabber.ReleaseObject();
        if (physGrabObject != null) physGrabObject.OverrideDeactivate(float.PositiveInfinity);
        ItemAttributes attributes = GetComponent<ItemAttributes>();
        if (StatsManager.instance != null && attributes != null)
        {
            StatsManager.instance.PlayerInventoryUpdate(player.steamID, attributes.instanceName, spotIndex);
        }
    }

    // The item comes back in front of the owner, in their hands.
    public void RequestUnequip()
    {
        if (!isEquipped || owner == null) return;
        PlayerAvatar player = owner;
        Transform eye = player.localCamera != null ? player.localCamera.GetOverrideTransform() : player.transform;
        RayHitTestNew(eye, 1f);
        InventorySpot spot = Inventory.instance != null ? Inventory.instance.GetSpotByIndex(inventorySpotIndex) : null;
        if (spot != null && spot.currentItem == this) spot.currentItem = null;
        if (StatsManager.instance != null) StatsManager.instance.PlayerInventoryUpdate(player.steamID, string.Empty, inventorySpotIndex);
        isEquipped = false;
        inventorySpotIndex = -1;
        if (physGrabObject != null)
        {
            physGrabObject.OverrideDeactivateReset();
            physGrabObject.Teleport(teleportPosition, eye.rotation);
        }
        ForceGrab();
        owner = null;
    }

    // Where the item appears: the given distance ahead, or short of the first obstruction.
    private void RayHitTestNew(Transform _transform, float distance)
    {
        teleportPosition = _transform.position + _transform.forward * distance;
        if (Physics.Raycast(_transform.position, _transform.forward, out RaycastHit hit, distance, ObstructionLayers,
            QueryTriggerInteraction.Ignore))
        {
            teleportPosition = hit.point - _transform.forward * 0.1f;
        }
    }

    public void ForceGrab()
    {
        if (owner != null && owner.physGrabber != null && physGrabObject != null)
        {
            owner.physGrabber.OverrideGrab(physGrabObject, 0.1f, false);
        }
    }
}
