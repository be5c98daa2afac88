/*
 * Builds one inactive hoverboard template at runtime, registers it as a network prefab, and spawns
 * copies of it. Register assembles the template once: a physics body, a Photon view, grab and
 * impact components with damage and effects turned off, two box colliders, item data and the
 * presentation component. TrySpawn checks that a template exists and that the placement passes,
 * then makes either a Photon room object or a local clone. Register must succeed before TrySpawn,
 * or TrySpawn returns false.
 */
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace SynoRio.Roles;

internal static class MagnetHoverboardPrefab
{
    private const string PrefabId = "SyvoLor/MagnetHoverboard";
    internal const string TransientInventoryName = "SyvoLor/MagnetHoverboard/LevelOnly";
    /// <summary>
    /// Holds the registered root. It stays null until registration succeeds, so it also guards
    /// against a second registration.
    /// </summary>
    private static GameObject? template;

    internal static void Register()
    {
        // Returns early only after a successful registration. A failed attempt leaves the template
        // null, so a later call builds everything again.
        if (template != null) return;
        var root = new GameObject("Magnet Hoverboard");
        // The root is kept inactive so the components added below don't run Awake yet.
        // MagnetHoverboardPresentation.Awake reads the chassis that Configure supplies further
        // down.
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);

        var body = root.AddComponent<Rigidbody>();
        body.mass = 2.8f;
        body.drag = 0.5f;
        body.angularDrag = 3f;
        var photonView = root.AddComponent<PhotonView>();
        var photonTransform = root.AddComponent<PhotonTransformView>();
        var physGrab = root.AddComponent<PhysGrabObject>();
        physGrab.overrideTagsAndLayers = false;
        var detector = root.AddComponent<PhysGrabObjectImpactDetector>();
        detector.destroyDisable = true;
        detector.indestructibleBreakEffects = false;
        detector.playerHurtDisable = true;
        detector.canHurtLogic = false;
        detector.particleDisable = true;
        detector.onAllImpacts = new UnityEngine.Events.UnityEvent();
        detector.onImpactLight = new UnityEngine.Events.UnityEvent();
        detector.onImpactMedium = new UnityEngine.Events.UnityEvent();
        detector.onImpactHeavy = new UnityEngine.Events.UnityEvent();
        var roomCheck = root.AddComponent<RoomVolumeCheck>();
        roomCheck.CurrentRooms = new();
        // One depth is shared by the room check volume and the deck collider, so both span the
        // same length.
        float depth = 1.71f;
        roomCheck.currentSize = new(0.70f, 0.24f, depth);
        roomCheck.CheckPosition = Vector3.zero;
        AddCollider(root.transform, "Deck grab", new(0f, -0.011f, 0f), new(0.63f, 0.203f, depth));
        // The grip collider is kept and handed to the board component below.
        var grip = AddCollider(root.transform, "Control grip", MagnetHoverboardModel.GripPosition, new(0.30f, 0.14f, 0.30f));

        var item = ScriptableObject.CreateInstance<Item>();
        item.name = PrefabId;
        item.itemName = "Hoverboard";
        var attributes = root.AddComponent<ItemAttributes>();
        attributes.enabled = false;
        attributes.item = item;
        attributes.icon = MagnetHoverboardModel.CreateIcon();
        var equippable = root.AddComponent<ItemEquippable>();
        equippable.ItemIcon = attributes.icon;
        equippable.ObstructionLayers = MagnetHoverboardMotion.Obstacles;
        var board = root.AddComponent<MagnetHoverboard>();
        board.Grip = grip;
        board.Chassis = MagnetHoverboardModel.BuildIndustrial(root.transform, out var lights);
        root.AddComponent<MagnetHoverboardPresentation>().Configure(board.Chassis, lights);

        // Only the transform view and the board are serialized. Manual search stops Photon from
        // collecting any other observables on the object.
        photonView.ObservedComponents = new() { photonTransform, board };
        photonView.observableSearch = PhotonView.ObservableSearch.Manual;
        photonView.Synchronization = ViewSynchronization.Unreliable;
        // A null result means registration was rejected. The root is then destroyed and the
        // template stays null.
        if (NetworkPrefabs.RegisterNetworkPrefab(PrefabId, root) != null) template = root;
        else Object.Destroy(root);
    }

    internal static bool TrySpawn(Vector3 position, Quaternion rotation, Rigidbody? source)
    {
        // Fails without spawning when nothing is registered or the placement check rejects the
        // pose and source body.
        if (template == null || !MagnetHoverboardMotion.CanForgeAt(position, rotation, source)) return false;
        // In multiplayer the spawn succeeds only while in a room and only if Photon returns an
        // object. The network time travels as instantiation data.
        if (SemiFunc.IsMultiplayer())
            return PhotonNetwork.InRoom &&
                PhotonNetwork.InstantiateRoomObject(PrefabId, position, rotation, 0, new object[] { PhotonNetwork.Time }) != null;
        // Offline, the template is cloned and then activated, because the template itself is
        // inactive.
        var spawned = Object.Instantiate(template, position, rotation);
        spawned.SetActive(true);
        return true;
    }

    private static BoxCollider AddCollider(Transform root, string name, Vector3 center, Vector3 size)
    {
        // Each collider lives on its own child, placed on the PhysGrabObject layer with the
        // matching tag, and carries a PhysGrabObjectCollider.
        var child = new GameObject(name) { layer = LayerMask.NameToLayer("PhysGrabObject"), tag = "Phys Grab Object" };
        // Passing false keeps local values, so the center given is relative to the board root.
        child.transform.SetParent(root, false);
        child.transform.localPosition = center;
        var collider = child.AddComponent<BoxCollider>();
        collider.size = size;
        child.AddComponent<PhysGrabObjectCollider>();
        return collider;
    }
}
