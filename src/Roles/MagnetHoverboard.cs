/*
 * Runs a rideable board whose motion the host (the Master Client, or the single player offline)
 * simulates. The host records the rider in TryMount, moves the board in Drive on each physics tick
 * from the latest controls, and streams the ride state to everyone else through
 * OnPhotonSerializeView. The riding client reads its own input and drains its own stamina in
 * Update. It applies controls directly when it is the host, or sends them to the host by RPC no
 * more often than once per SendInterval, and FixedUpdate pins its player controller to the board.
 * SetRider is the single point that keeps the rider field, the static Riders map and local
 * step-off in agreement; other clients call it from the synced view id. rideVersion changes on
 * each mount, so controls and dismounts left over from an earlier ride are ignored.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SynoRio.Roles;

// Physics object driven by the Master Client. Exactly one player at a time may
// ride, mounting requires some stamina, and riding drains that same stamina.
internal sealed class MagnetHoverboard : MonoBehaviourPunCallbacks, IPunObservable
{
    /// <summary>
    /// Compared against the local PlayerController's energy. The host applies it in TryMount only
    /// to its own player; a remote player is gated by UsesControlGrip on their own client before
    /// the mount RPC is sent.
    /// </summary>
    private const float MinimumMountStamina = 0.5f;

    /// <summary>
    /// One distance, used three ways: for the parked prompt (player to board origin), for the
    /// raycast hit on the grip, and for the host's player-to-grip-centre check. Each check compares
    /// squared lengths.
    /// </summary>
    private const float GripRange = 2.1f;

    [SerializeField] internal BoxCollider Grip;
    [SerializeField] internal Transform Chassis;

    /// <summary>
    /// The host ends a remote ride when no control RPC has renewed this lease within this many
    /// unscaled seconds. SendInterval is both the client's send throttle and the kinematic override
    /// length in HoldBody.
    /// </summary>
    private const float ControlLease = 0.48f;
    private const float SendInterval = 0.08f;
    /// <summary>
    /// With a 0.02 s fixed step this allows 4.1 degrees of turn per tick.
    /// </summary>
    private const float TurnDegreesPerSecond = 205f;
    /// <summary>
    /// Metres of hover height per second at full input; climbing from the mount height of 0.515 to
    /// the 2.115 cap takes about 1.19 s.
    /// </summary>
    private const float HeightInputSpeed = 1.35f;
    /// <summary>
    /// Exponential decay rate while coasting; over a 0.02 s step the velocity is multiplied by
    /// exp(-0.092), roughly 0.912.
    /// </summary>
    private const float CoastDrag = 4.6f;

    private Rigidbody body;
    private PhysGrabObject physics;
    private ItemEquippable inventory;
    private ItemAttributes attributes;
    private MagnetHoverboardPresentation presentation;
    /// <summary>
    /// Starts true so the board drops onto the ground once assembly ends. Settle clears it when the
    /// board is grabbed, has no ground below it, or its sweep is blocked.
    /// </summary>
    private bool settling = true;
    private Scene level;
    private PlayerAvatar rider;
    /// <summary>
    /// Photon view id of the rider, synced from the host, with 0 meaning no rider. TryMount stores
    /// 0 offline, so offline the local rider field alone marks the ride.
    /// </summary>
    private int riderViewId;
    private int rideVersion;
    /// <summary>
    /// Unscaled time after which a remote rider's controls count as stale.
    /// </summary>
    private float controlExpires;
    private float nextControlAt;
    /// <summary>
    /// Host-side time at which a just-unequipped board rechecks whether it should settle; 0 means
    /// no check is pending.
    /// </summary>
    private float settleAfter;
    private float steer;
    private float actualSpeed;
    private float targetYaw;
    private float heightAxis;
    private float hoverHeight;
    /// <summary>
    /// Passed by ref into DriveStep, which carries the ground height it tracks from tick to tick.
    /// </summary>
    private float rideGroundHeight;
    private bool boosting;
    private bool wasEquipped;
    /// <summary>
    /// Set the moment the local rider steps off, so the local client stops riding before the host's
    /// cleared riderViewId arrives. SetRider resets it.
    /// </summary>
    private bool localDismount;
    /// <summary>
    /// Makes the host call DestroyPhysGrabObject only once after the level is left.
    /// </summary>
    private bool departing;
    private Vector2 controls;
    private Vector3 rideVelocity;
    /// <summary>
    /// Host-side target for the rider's body: 0.105 above the board.
    /// </summary>
    private Vector3 riderPosition;
    /// <summary>
    /// The last pose where the board had ground below it. StopDrive and StepOffLocal fall back to
    /// it when the board is above a death pit.
    /// </summary>
    private Vector3 bankPosition;
    private Quaternion bankHeading;
    /// <summary>
    /// The local player's position at mount time, the last-resort spot to put them when no dismount
    /// spot is found.
    /// </summary>
    private Vector3 boardingFoot;
    private bool bankKnown;

    // The board is judged by the game's own notion of the authority, which is the
    // Master Client, independent of who happens to own the PhotonView.
    private static bool Host => SemiFunc.IsMasterClientOrSingleplayer();
    private static bool Networked => SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom;
    /// <summary>
    /// Uses Photon's shared clock when networked, so the start time sent in instantiation data
    /// gives the same assembly progress on every client.
    /// </summary>
    private static double BoardClock => Networked ? PhotonNetwork.Time : Time.timeAsDouble;

    private double assemblyStarted;
    /// <summary>
    /// Fraction of the 0.92 s assembly that has passed; for example, 0.46 s after the start this
    /// gives 0.5.
    /// </summary>
    internal float AssemblyProgress =>
        Mathf.Clamp01((float)(BoardClock - assemblyStarted) / 0.92f);
    /// <summary>
    /// The riderViewId check keeps the board blocked on clients whose rider view has not been
    /// resolved yet.
    /// </summary>
    internal bool BlocksInventory =>
        AssemblyProgress < 1f || rider != null || riderViewId != 0;

    /// <summary>
    /// Maps a player to the board they ride. Only SetRider writes it, and FindRidden also drops
    /// entries whose board Unity has destroyed.
    /// </summary>
    private static readonly Dictionary<PlayerAvatar, MagnetHoverboard> Riders = new();

    /// <summary>
    /// Bound once by reflection when the type is first used.
    /// </summary>
    private static readonly Func<InputManager, InputKey, bool> ReadRidingButton = BindRidingButton();

    /// <summary>
    /// Null when the game method is not found; callers then fall back to text without input tags.
    /// </summary>
    private static readonly Func<string, string, string, string> ReplaceInputTags =
        AccessTools.Method(typeof(SemiFunc), "InputDisplayReplaceTags")
            ?.CreateDelegate(typeof(Func<string, string, string, string>)) as Func<string, string, string, string>;

    internal static MagnetHoverboard LocalRide
    {
        get
        {
            // A board the local player has just stepped off still appears in Riders until the host
            // clears the rider, so it is hidden here.
            MagnetHoverboard board = FindRidden(PlayerAvatar.instance);
            return board is null || board.localDismount ? null : board;
        }
    }
    internal static bool LocalRiding => LocalRide != null;

    internal static MagnetHoverboard FindRidden(PlayerAvatar player) =>
        player != null && Riders.TryGetValue(player, out MagnetHoverboard board) && board != null
            ? board
            : null;

    /// <summary>
    /// Caches components and takes the assembly start from instantiation data when that data holds
    /// exactly one double and the game is networked; otherwise assembly starts now.
    /// </summary>
    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        physics = GetComponent<PhysGrabObject>();
        inventory = GetComponent<ItemEquippable>();
        attributes = GetComponent<ItemAttributes>();
        attributes.itemName = attributes.item.itemName;
        // Give this object its own, reserved instance name.
        attributes.instanceName = "SyvoLor/MagnetHoverboard/LevelOnly";
        presentation = GetComponent<MagnetHoverboardPresentation>();
        level = SceneManager.GetActiveScene();
        riderPosition = body.position;
        object[] data = photonView.InstantiationData;
        assemblyStarted = Networked && data is { Length: 1 } && data[0] is double started
            ? started
            : BoardClock;
    }

    private void Update()
    {
        // On leaving the level or restarting a run, the ride is cleared on every client and the
        // host removes the board once.
        if (SceneManager.GetActiveScene() != level
            || (RunManager.instance != null && RunManager.instance.restarting))
        {
            SetRider(null);
            if (Host && !departing)
            {
                departing = true;
                physics.DestroyPhysGrabObject();
            }
            return;
        }
        if (!RoleGameplayRelay.InPlay) return;

        if (Host)
        {
            // Host only: detects the equipped-to-unequipped edge and waits 0.32 s before deciding
            // to settle. It does not settle if the board is held or has been re-equipped by then.
            bool equipped = inventory.IsEquipped();
            if (wasEquipped && !equipped) settleAfter = Time.time + 0.32f;
            wasEquipped = equipped;
            if (settleAfter > 0f && Time.time >= settleAfter && !inventory.IsEquipped())
            {
                settleAfter = 0f;
                settling = !physics.grabbedLocal && physics.playerGrabbing.Count == 0;
            }
        }
        else
        {
            // A rider view that cannot be found resolves to null, so no rider is shown until the
            // view exists.
            PlayerAvatar visibleRider = riderViewId > 0
                ? PhotonView.Find(riderViewId)?.GetComponent<PlayerAvatar>()
                : null;
            SetRider(visibleRider);
        }

        PlayerAvatar player = PlayerAvatar.instance;
        // The local rider follows the riding path and never gets the parked prompt.
        if (rider != null && rider == player && rider.isLocal)
        {
            UpdateLocalRide(rider);
            return;
        }
        if (!BlocksInventory && !inventory.IsEquipped()
            && player != null && player.isLocal)
        {
            if ((player.transform.position - transform.position).sqrMagnitude < GripRange * GripRange)
                ShowParkedGripHint(player);
        }
    }

    private void FixedUpdate()
    {
        if (!RoleGameplayRelay.InPlay || SceneManager.GetActiveScene() != level) return;

        // Host priority for the board: hold it still while assembling, else drive it when ridden,
        // else let it settle. While it is equipped, the board does none of these.
        if (Host && !inventory.IsEquipped())
        {
            if (AssemblyProgress < 1f) HoldBody();
            else if (rider != null) Drive();
            else if (settling) Settle();
        }
        else if (!Host && rider != null
                 && MagnetHoverboardMotion.TryGround(body.position + Vector3.up * 0.18f, 2.595f, body, out _))
        {
            RememberBank(body.position, body.rotation);
        }

        // Keeps the local rider's controller glued to the board unless they have stepped off, died
        // or are tumbling.
        if (rider != null && rider.isLocal && !localDismount && RoleGameplayRelay.Alive(rider) && !rider.isTumbling)
            FollowBoard(rider);
    }

    private void LateUpdate() =>
        presentation.Tick(AssemblyProgress, rider != null && !localDismount, boosting, steer, actualSpeed);

    /// <summary>
    /// Returns the board the camera ray hits even when the grip was not hit. aimingAtGrip is true
    /// only when the hit collider is the grip and lies within GripRange. The ray length is the grab
    /// range, capped at 10.
    /// </summary>
    internal static MagnetHoverboard AimedBoard(PhysGrabber grabber, out bool aimingAtGrip)
    {
        aimingAtGrip = false;
        PlayerLocalCamera lookFrom = grabber.playerAvatar != null ? grabber.playerAvatar.localCamera : null;
        Transform cameraTransform = lookFrom != null ? lookFrom.GetOverrideTransform() : null;
        if (cameraTransform == null) return null;

        // Cast from the camera, not the hand, so the grabber's origin offset never
        // moves the answer.
        if (!Physics.Raycast(cameraTransform.position, cameraTransform.forward, out RaycastHit hit,
                Mathf.Min(grabber.grabRange, 10f), grabber.mask, QueryTriggerInteraction.Ignore)
            || hit.rigidbody == null
            || !hit.rigidbody.TryGetComponent(out MagnetHoverboard board))
            return null;

        aimingAtGrip = hit.collider == board.Grip && hit.distance <= GripRange;
        return board;
    }

    /// <summary>
    /// Being held by a player counts as equipped only through inventory. A mount also needs the
    /// Magnet role and a player who is not already riding another board.
    /// </summary>
    private bool CanMount(PlayerAvatar player) =>
        !settling && !BlocksInventory && !inventory.IsEquipped() && !player.isTumbling
        && FindRidden(player) == null
        && RoleGameplayRelay.ForRole(player, RoleId.Magnet) != null;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true either for the current rider who has not
    /// stepped off, or for a mountable player with enough local stamina.
    /// </summary>
    internal bool UsesControlGrip(PlayerAvatar player) =>
        rider == player && !localDismount
        || CanMount(player) && PlayerController.instance != null
           && PlayerController.instance.EnergyCurrent >= MinimumMountStamina;

    private void ShowParkedGripHint(PlayerAvatar player)
    {
        PhysGrabber grabber = player.physGrabber;
        if (ItemInfoUI.instance == null || grabber == null || grabber.grabbed) return;

        if (AimedBoard(grabber, out bool aimingAtGrip) != this || !aimingAtGrip) return;
        // Shows the ride prompt only when mounting is possible; otherwise it shows only the
        // board's name.
        string action = UsesControlGrip(player) ? InputPrompt("grab", ModLocalization.Text("Ride", "Встать на доску")) : ModLocalization.Text("Hoverboard", "Ховерборд");
        SemiFunc.UIItemInfoText(attributes, action);
    }

    /// <summary>
    /// The current rider clicking the grip steps off, but not above a death pit. Anyone else mounts
    /// directly on the host, or asks the host by RPC.
    /// </summary>
    internal void ClickGrip(PlayerAvatar player)
    {
        if (!RoleGameplayRelay.InPlay || !Application.isFocused
            || GameDirector.instance == null || GameDirector.instance.DisableInput
            || !RoleGameplayRelay.Alive(player) || player.isTumbling
            || player.physGrabber == null || player.physGrabber.grabbed) return;

        if (rider == player && !localDismount)
        {
            if (!MagnetHoverboardMotion.AboveDeathPit(body)) DismountLocal(player);
        }
        else if (UsesControlGrip(player))
        {
            if (Host) TryMount(player);
            else if (Networked) photonView.RPC("DortedorBoardMountRPC", RpcTarget.MasterClient, player.photonView.ViewID);
        }
    }

    [PunRPC]
    public void DortedorBoardMountRPC(int playerViewId, PhotonMessageInfo info)
    {
        // The owner check below stops one client from mounting another client's avatar.
        if (!Host || !Networked || info.Sender == null || info.Sender.IsInactive) return;
        PlayerAvatar player = PhotonView.Find(playerViewId)?.GetComponent<PlayerAvatar>();
        if (player != null && player.photonView.Owner == info.Sender)
            TryMount(player);
    }

    // The single place a rider is recorded, host-side.
    private bool TryMount(PlayerAvatar player)
    {
        if (!Host || !RoleGameplayRelay.InPlay || !CanMount(player)
            || player.physGrabber == null || player.physGrabber.grabbed
            || physics.grabbedLocal || physics.playerGrabbing.Count > 0
            || (player.transform.position - Grip.bounds.center).sqrMagnitude > GripRange * GripRange
            || !MagnetHoverboardMotion.TryGround(body.position + Vector3.up * 0.12f, 0.42f, body, out RaycastHit ground)
            || !MagnetHoverboardMotion.PassengerClear(body.position, body.position, body, player))
            return false;

        if (player.isLocal
            && (PlayerController.instance == null || PlayerController.instance.EnergyCurrent < MinimumMountStamina))
            return false;

        rideVersion++;
        riderViewId = Networked ? player.photonView.ViewID : 0;
        // The first lease adds one SendInterval, giving the rider's first control packet time to
        // arrive.
        controlExpires = Time.unscaledTime + ControlLease + SendInterval;
        riderPosition = body.position;
        riderPosition.y += 0.105f;
        controls = Vector2.zero;
        rideVelocity = Vector3.zero;
        targetYaw = CameraYaw(player, body.rotation.eulerAngles.y);
        heightAxis = 0f;
        hoverHeight = 0.515f;
        rideGroundHeight = ground.point.y;
        boosting = false;
        SetRider(player);
        RememberBank(body.position, body.rotation);
        HoldBody();
        return true;
    }

    /// <summary>
    /// Input, stamina drain and the HUD for the local rider; the host applies the movement later in
    /// Drive.
    /// </summary>
    private void UpdateLocalRide(PlayerAvatar player)
    {
        if (localDismount) return;

        PlayerController controller = PlayerController.instance;
        if (controller == null || !RoleGameplayRelay.Alive(player) || player.isTumbling
            || RoleGameplayRelay.ForRole(player, RoleId.Magnet) == null)
        {
            DismountLocal(player);
            return;
        }

        bool canInput = Application.isFocused && GameDirector.instance != null && !GameDirector.instance.DisableInput;
        Vector2 movement = canInput ? SemiFunc.InputMovement() : Vector2.zero;
        float height = canInput ? ReadHeightInput() : 0f;
        bool boost = canInput && movement.sqrMagnitude > 0.01f && RidingButtonHeld(InputKey.Sprint);
        // Converts metres per second to km/h; for example, 5 m/s gives 18 km/h.
        float speedKmh = actualSpeed * 3.6f;
        float drain = MagnetMath.HoverboardStaminaPerSecond(speedKmh, RoleGameplayRelay.MagnetEfficiency(player)) * Time.deltaTime;
        // When this frame's drain would use up the remaining energy, energy is set to 0 and the
        // rider steps off, rather than energy going negative.
        if (controller.EnergyCurrent <= drain)
        {
            controller.EnergyCurrent = 0f;
            DismountLocal(player);
            return;
        }
        controller.EnergyCurrent -= drain;

        float yaw = CameraYaw(player, body.rotation.eulerAngles.y);
        if (Host)
        {
            ReceiveControls(movement, yaw, height, boost);
        }
        else if (Networked && Time.unscaledTime >= nextControlAt)
        {
            nextControlAt = Time.unscaledTime + SendInterval;
            photonView.RPC("DortedorBoardControlRPC", RpcTarget.MasterClient, rideVersion, movement.x, movement.y, yaw, height, boost);
        }

        if (VehicleUI.instance != null)
        {
            VehicleUI.instance.ShowSpeed(speedKmh);
            VehicleUI.instance.HideValuableBoxValue();
        }
        if (ItemInfoUI.instance != null && player.physGrabber != null && !player.physGrabber.grabbed)
        {
            string stepOff = MagnetHoverboardMotion.AboveDeathPit(body)
                ? ModLocalization.Text("Reach solid ground to step off", "Сойдите на твёрдой земле")
                : ModLocalization.Text("[grab] Handle to step off", "[grab] По ручке, чтобы сойти");
            string steering = ModLocalization.Text("[jump] Up   [crouch] Down   [sprint] Boost", "[jump] Выше   [crouch] Ниже   [sprint] Ускорение");
            // Without the tag replacer only the step-off line is shown, since the steering line
            // would carry raw bracket tags.
            SemiFunc.UIItemInfoText(attributes, ReplaceInputTags?.Invoke(steering + "   " + stepOff, "<b>", "</b>") ?? stepOff);
        }
    }

    /// <summary>
    /// Returns 1 for up, -1 for down and 0 for neither or both, taking the keyboard keys or the
    /// bound buttons.
    /// </summary>
    private static float ReadHeightInput()
    {
        UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
        bool up = keyboard?.spaceKey.isPressed == true || RidingButtonHeld(InputKey.Jump);
        bool down = keyboard?.leftCtrlKey.isPressed == true || keyboard?.rightCtrlKey.isPressed == true
                    || RidingButtonHeld(InputKey.Crouch);
        return (up ? 1f : 0f) - (down ? 1f : 0f);
    }

    private static bool RidingButtonHeld(InputKey key) =>
        InputManager.instance != null && ReadRidingButton(InputManager.instance, key);

    // Prefers KeyHold(key, true) where the game has it, falling back to KeyHold(key).
    private static Func<InputManager, InputKey, bool> BindRidingButton()
    {
        Func<InputManager, InputKey, bool, bool> read =
            AccessTools.Method(typeof(InputManager), "KeyHold", new[] { typeof(InputKey), typeof(bool) })
                ?.CreateDelegate(typeof(Func<InputManager, InputKey, bool, bool>)) as Func<InputManager, InputKey, bool, bool>;
        if (read != null)
            return (input, key) => read(input, key, true);

        Func<InputManager, InputKey, bool> plain =
            AccessTools.Method(typeof(InputManager), "KeyHold", new[] { typeof(InputKey) })
                ?.CreateDelegate(typeof(Func<InputManager, InputKey, bool>)) as Func<InputManager, InputKey, bool>;
        // If neither overload exists, buttons always read as released; height still works from the
        // keyboard, but boost is never active.
        return plain ?? ((_, _) => false);
    }

    /// <summary>
    /// Heading in degrees from the camera's forward vector projected onto the ground plane; for
    /// example, forward (1, 0, 0) gives 90. A camera looking almost straight up or down keeps the
    /// fallback.
    /// </summary>
    private static float CameraYaw(PlayerAvatar player, float fallback)
    {
        if (player.localCamera == null) return fallback;
        Vector3 forward = player.localCamera.GetOverrideTransform().forward;
        if (forward.x * forward.x + forward.z * forward.z < 0.0001f) return fallback;
        return Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
    }

    private static string InputPrompt(string button, string text) =>
        ReplaceInputTags?.Invoke("[" + button + "] " + text, "<u><b>", "</b></u>") ?? text;

    /// <summary>
    /// The flag is set first so that the later SetRider(null) does not run StepOffLocal a second
    /// time.
    /// </summary>
    private void DismountLocal(PlayerAvatar player)
    {
        localDismount = true;
        StepOffLocal(player);
        if (Host) StopDrive();
        else if (Networked) photonView.RPC("DortedorBoardDismountRPC", RpcTarget.MasterClient, rideVersion);
    }

    /// <summary>
    /// Puts the player at a dismount spot next to the board. If there is none and the board is
    /// above a death pit, it tries the last bank pose, then the boarding spot; with solid ground
    /// below and no spot, the player stays where they are.
    /// </summary>
    private void StepOffLocal(PlayerAvatar player)
    {
        PlayerController controller = PlayerController.instance;
        if (controller == null || SceneManager.GetActiveScene() != level
            || !RoleGameplayRelay.Alive(player) || player.isTumbling) return;

        if (!MagnetHoverboardMotion.TryDismount(body.position, body.rotation, body, player, out Vector3 foot))
        {
            if (!MagnetHoverboardMotion.AboveDeathPit(body)) return;
            if (!bankKnown || !MagnetHoverboardMotion.TryDismount(bankPosition, bankHeading, body, player, out foot))
                foot = boardingFoot;
        }
        controller.rb.position = foot;
    }

    [PunRPC]
    public void DortedorBoardControlRPC(int version, float horizontal, float throttle, float yaw, float vertical, bool boost, PhotonMessageInfo info)
    {
        if (FromRider(version, info))
            ReceiveControls(new Vector2(horizontal, throttle), yaw, vertical, boost);
    }

    [PunRPC]
    public void DortedorBoardDismountRPC(int version, PhotonMessageInfo info)
    {
        if (FromRider(version, info)) StopDrive();
    }

    /// <summary>
    /// Accepts a message only on the host, for the current ride version, from the owner of the
    /// rider's view, while that player is still active.
    /// </summary>
    private bool FromRider(int version, PhotonMessageInfo info) =>
        Host && Networked && rider != null && version == rideVersion
        && info.Sender != null && !info.Sender.IsInactive
        && rider.photonView.Owner == info.Sender;

    /// <summary>
    /// Drops non-finite input, then clamps it. Yaw is wrapped into 0 to 360, so -30 becomes 330,
    /// and each accepted packet renews the lease.
    /// </summary>
    private void ReceiveControls(Vector2 input, float yaw, float vertical, bool boost)
    {
        if (!MagnetTargeting.IsFinite(new Vector3(input.x, input.y, yaw))
            || float.IsNaN(vertical) || float.IsInfinity(vertical)) return;

        controls = Vector2.ClampMagnitude(input, 1f);
        targetYaw = Mathf.Repeat(yaw, 360f);
        heightAxis = Mathf.Clamp(vertical, -1f, 1f);
        boosting = boost && controls.sqrMagnitude > 0.01f;
        controlExpires = Time.unscaledTime + ControlLease;
    }

    private void Drive()
    {
        PlayerAvatar player = rider;
        // A local rider's controls come every frame, so only remote riders are subject to the
        // lease.
        bool controlLive = player.isLocal || Time.unscaledTime <= controlExpires;
        bool ownerPresent = !Networked || player.photonView.Owner is { IsInactive: false };
        if (!controlLive || player.isTumbling
            || RoleGameplayRelay.ForRole(player, RoleId.Magnet) == null || !ownerPresent)
        {
            if (player.isLocal) DismountLocal(player);
            else StopDrive();
            return;
        }

        HoldBody();
        float dt = Time.fixedDeltaTime;
        float heading = body.rotation.eulerAngles.y;
        // Example with a 0.02 s step: heading 10, target 100 needs 90 degrees, so this tick turns
        // 4.1. The steer target 90/42 clamps to 1 and steer moves toward it by 0.11 per tick.
        float turnNeeded = Mathf.DeltaAngle(heading, targetYaw);
        float turn = Mathf.Clamp(turnNeeded, -TurnDegreesPerSecond * dt, TurnDegreesPerSecond * dt);
        steer = Mathf.MoveTowards(steer, Mathf.Clamp(turnNeeded / 42f + controls.x * 0.35f, -1f, 1f), 5.5f * dt);
        Quaternion rotation = Quaternion.Euler(0f, heading + turn, 0f);
        // Top speed is 10.5 m/s, or 15.75 with boost. Strafing is 65% of that and reversing 35%,
        // so full reverse without boost is 3.675 m/s.
        float topSpeed = 10.5f * (boosting ? 1.5f : 1f);
        Vector3 desired = rotation * new Vector3(
            controls.x * topSpeed * 0.65f,
            0f,
            controls.y * topSpeed * (controls.y < 0f ? 0.35f : 1f));
        float acceleration = (boosting ? 15.75f : 10.5f) * dt;
        // With no input the board coasts: acceleration stops and the velocity decays. Below 0.15
        // m/s (0.0225 squared) it snaps to 0.
        if (controls.sqrMagnitude < 0.01f)
        {
            acceleration = 0f;
            rideVelocity *= Mathf.Exp(-CoastDrag * dt);
            if (rideVelocity.sqrMagnitude < 0.0225f) rideVelocity = Vector3.zero;
        }
        hoverHeight = Mathf.Clamp(hoverHeight + heightAxis * HeightInputSpeed * dt, 0.26500002f, 2.115f);

        Vector3 start = body.position;
        Vector3 next = MagnetHoverboardMotion.DriveStep(body, player, hoverHeight, dt, desired, acceleration,
            ref rotation, ref rideVelocity, ref rideGroundHeight, out bool grounded);
        if (grounded) RememberBank(next, rotation);

        // Only horizontal travel counts toward the shown speed, so climbing or dropping in height
        // does not add to it.
        Vector3 travelled = next - start;
        travelled.y = 0f;
        actualSpeed = travelled.magnitude / dt;
        body.MovePosition(next);
        body.MoveRotation(rotation);
        riderPosition = next + Vector3.up * 0.105f;
    }

    /// <summary>
    /// On the host the controller follows riderPosition from Drive. Other clients follow the
    /// board's synced position, since they do not run Drive.
    /// </summary>
    private void FollowBoard(PlayerAvatar player)
    {
        PlayerController controller = PlayerController.instance;
        if (controller == null || controller.playerAvatarScript != player) return;

        controller.Kinematic(0.07f);
        Vector3 target = Host ? riderPosition : body.position + Vector3.up * 0.105f;
        controller.rb.MovePosition(target);
    }

    private void StopDrive()
    {
        // Decided before the state is cleared; the teleport back to the bank pose happens after
        // SetRider has stepped the rider off.
        bool returnToBank = bankKnown && MagnetHoverboardMotion.AboveDeathPit(body);
        riderViewId = 0;
        controls = Vector2.zero;
        rideVelocity = Vector3.zero;
        actualSpeed = steer = heightAxis = 0f;
        boosting = false;
        settling = true;
        SetRider(null);
        if (returnToBank) physics.Teleport(bankPosition, bankHeading);
    }

    private void RememberBank(Vector3 position, Quaternion rotation)
    {
        bankPosition = position;
        bankHeading = rotation;
        bankKnown = true;
    }

    /// <summary>
    /// Lowers the board toward 0.115 above the ground and turns it upright. Settling stops when it
    /// is grabbed, loses ground within reach, or its sweep is blocked.
    /// </summary>
    private void Settle()
    {
        Vector3 position = body.position;
        Quaternion upright = Quaternion.Euler(0f, body.rotation.eulerAngles.y, 0f);
        if (physics.grabbedLocal || physics.playerGrabbing.Count > 0
            || !MagnetHoverboardMotion.TryGround(position + Vector3.up * 0.25f, 4.2f, body, out RaycastHit ground))
        {
            settling = false;
            return;
        }

        float rest = ground.point.y + 0.115f;
        Vector3 target = position;
        float gap = Mathf.Abs(rest - position.y);
        // Speed scales with the gap, clamped to 0.24 to 1.45 m/s. A 0.1 gap gives 0.45 m/s, or
        // 0.009 per 0.02 step; a 1 m gap is capped at 1.45.
        float step = Time.fixedDeltaTime * Mathf.Clamp(gap * 4.5f, 0.24f, 1.45f);
        target.y = Mathf.MoveTowards(position.y, rest, step);
        if (!MagnetHoverboardMotion.ClearSweep(position, target, upright, body, null))
        {
            settling = false;
            return;
        }

        HoldBody();
        body.MoveRotation(Quaternion.RotateTowards(body.rotation, upright, 230f * Time.fixedDeltaTime));
        body.MovePosition(target);
        // Keeps settling until the board is within 0.012 of rest height and within 1 degree of
        // upright.
        settling = gap > 0.012f || Quaternion.Angle(body.rotation, upright) > 1f;
    }

    /// <summary>
    /// Velocities are cleared only on a non-kinematic body. The kinematic override lasts one
    /// SendInterval, so it must be renewed on every tick that should hold the board.
    /// </summary>
    private void HoldBody()
    {
        if (!body.isKinematic)
        {
            body.velocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
        physics.OverrideKinematic(SendInterval);
    }

    /// <summary>
    /// Leaving the old rider restores their pose, and steps them off if they are local and have not
    /// already dismounted.
    /// </summary>
    private void SetRider(PlayerAvatar player)
    {
        if (ReferenceEquals(rider, player)) return;

        if (rider != null)
        {
            if (rider.isLocal && !localDismount && RoleGameplayRelay.InPlay) StepOffLocal(rider);
            MagnetHoverboardPose.Restore(rider.playerAvatarVisuals);
        }
        // Removes the entry only when it still points at this board, so another board's claim on
        // the same player is not erased.
        if (rider is not null && Riders.TryGetValue(rider, out MagnetHoverboard current) && current == this)
            Riders.Remove(rider);

        rider = player;
        localDismount = false;
        nextControlAt = 0f;
        if (rider != null)
        {
            bankKnown = false;
            // Remembered only for the local player, since only the local client moves its own
            // controller.
            if (rider.isLocal && PlayerController.instance != null)
                boardingFoot = PlayerController.instance.rb.position;
            Riders[rider] = this;
        }
    }

    /// <summary>
    /// Poses the rider's visuals on the chassis using steer and speed, but not after a local
    /// step-off or while tumbling.
    /// </summary>
    internal void ApplyRiderPose(PlayerAvatarVisuals visual)
    {
        if (rider != null && !localDismount && !rider.isTumbling)
            MagnetHoverboardPose.Apply(visual, Chassis, steer, actualSpeed);
    }

    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        // The read order must match the write order exactly. Updates are applied only when they
        // come from the Master Client.
        if (stream.IsWriting)
        {
            stream.SendNext(riderViewId);
            stream.SendNext(rideVersion);
            stream.SendNext(settling);
            stream.SendNext(steer);
            stream.SendNext(actualSpeed);
            stream.SendNext(boosting);
        }
        else if (info.Sender != null && info.Sender.IsMasterClient)
        {
            riderViewId = (int)stream.ReceiveNext();
            rideVersion = (int)stream.ReceiveNext();
            settling = (bool)stream.ReceiveNext();
            steer = (float)stream.ReceiveNext();
            actualSpeed = (float)stream.ReceiveNext();
            boosting = (bool)stream.ReceiveNext();
        }
    }

    public override void OnMasterClientSwitched(Player newMasterClient)
    {
        // A newly promoted host ends any ride it inherited instead of continuing it.
        if (Host && (rider != null || riderViewId != 0)) StopDrive();
    }

    // A joiner learns that the board is equipped, and by whom.
    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        if (!Host || !Networked || !inventory.IsEquipped()) return;
        // This local rider is the avatar that has the board equipped, not the ride field it
        // shadows.
        PlayerAvatar rider = inventory.GetOwnerPlayerAvatar();
        if (rider != null && rider.photonView.ViewID > 0)
            photonView.RPC("RPC_UpdateItemState", newPlayer, 2, inventory.inventorySpotIndex, rider.photonView.ViewID);
    }

    /// <summary>
    /// Removes this board's entry from Riders and steps a local rider off when the board is
    /// destroyed.
    /// </summary>
    private void OnDestroy() => SetRider(null);
}
