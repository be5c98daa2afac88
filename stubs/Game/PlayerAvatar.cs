// Stand-in for the game's player avatar: identity, state flags, upgrade levels, jump, death and revive.
using Photon.Pun;
using UnityEngine;

public partial class PlayerAvatar
{
    // The local player's avatar.
    public static PlayerAvatar instance;

    public PhotonView photonView;
    public string steamID;
    public string playerName;
    public bool isLocal;
    public bool spawned;

    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public PlayerTumble tumble;
    public PlayerDeathHead playerDeathHead;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerLocalCamera localCamera;
    public PlayerVoiceChat voiceChat;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerPhysPusher playerPhysPusher;

    public bool deadSet;
    public bool isDisabled;
    public bool isTumbling;
    public bool isSprinting;
    public bool isCrouching;
    public bool isGrounded;
    public bool fallDamageResetState;
    public Vector3 rbVelocity;

    public float upgradeCrouchRest;
    public float upgradeTumbleWings;
    public float upgradeTumbleClimb;
    public float upgradeDeathHeadBattery;
    public int upgradeMapPlayerCount;

    // Height of the eyes above the middle of the body.
    private float headHeight = 0.7f;
    // Stamina regained per second and per crouch rest level while crouching.
    private float crouchRestRecharge = 2f;
    private Vector3 lastPosition;

    // The avatar brings its parts with it, as the game's player prefab does: the ones missing on
    // its GameObject are added here, the body's collider, the tumble body and the death head as
    // children.
    private void Awake()
    {
        photonView = Part<PhotonView>(gameObject);
        playerHealth = Part<PlayerHealth>(gameObject);
        physGrabber = Part<PhysGrabber>(gameObject);
        // The camera and the vision point sit at head height.
        localCamera = GetComponentInChildren<PlayerLocalCamera>(true);
        if (localCamera == null)
        {
            GameObject head = new GameObject("Head");
            head.transform.SetParent(transform, false);
            head.transform.localPosition = new Vector3(0f, headHeight, 0f);
            localCamera = head.AddComponent<PlayerLocalCamera>();
        }
        PlayerVisionTarget = Part<PlayerVisionTarget>(gameObject);
        if (PlayerVisionTarget.VisionTransform == transform) PlayerVisionTarget.VisionTransform = localCamera.transform;
        Part<ItemUpgradePlayerTumbleWingsLogic>(gameObject).playerAvatar = this;
        voiceChat = GetComponent<PlayerVoiceChat>();
        playerAvatarVisuals = GetComponentInChildren<PlayerAvatarVisuals>();
        playerPhysPusher = GetComponentInChildren<PlayerPhysPusher>();

        // The body that other players' rays and hitboxes meet, on the Player layer.
        PlayerAvatarCollision collision = Part<PlayerAvatarCollision>(gameObject);
        collision.PlayerAvatar = this;
        if (collision.Collider == null)
        {
            GameObject body = new GameObject("Collision") { layer = LayerMask.NameToLayer("Player") };
            body.transform.SetParent(transform, false);
            collision.Collider = body.AddComponent<CapsuleCollider>();
        }

        tumble = GetComponentInChildren<PlayerTumble>(true);
        if (tumble == null)
        {
            // The body rides with the player, out of the physics, until it tumbles.
            GameObject body = new GameObject("Tumble") { layer = LayerMask.NameToLayer("Player") };
            body.transform.SetParent(transform, false);
            body.AddComponent<PhotonView>();
            body.AddComponent<SphereCollider>().enabled = false;
            body.AddComponent<Rigidbody>().isKinematic = true;
            body.AddComponent<PhysGrabObject>();
            tumble = body.AddComponent<PlayerTumble>();
        }
        tumble.playerAvatar = this;

        playerDeathHead = GetComponentInChildren<PlayerDeathHead>(true);
        if (playerDeathHead == null)
        {
            GameObject head = new GameObject("Death Head") { layer = LayerMask.NameToLayer("PhysGrabObject") };
            head.transform.SetParent(transform, false);
            head.AddComponent<PhotonView>();
            head.AddComponent<SphereCollider>().radius = 0.2f;
            head.AddComponent<Rigidbody>();
            head.AddComponent<PhysGrabObjectImpactDetector>();
            head.AddComponent<PhysGrabObject>();
            playerDeathHead = head.AddComponent<PlayerDeathHead>();
            head.SetActive(false);
        }
        playerDeathHead.playerAvatar = this;

        // The first avatar of a client is its own player.
        isLocal = photonView.IsMine && instance == null;
        physGrabber.playerAvatar = this;
        physGrabber.isLocal = isLocal;
        if (isLocal)
        {
            instance = this;
            PhysGrabber.instance = physGrabber;
            if (PlayerController.instance != null) PlayerController.instance.playerAvatarScript = this;
        }
        lastPosition = transform.position;
    }

    private static T Part<T>(GameObject owner) where T : Component
    {
        T part = owner.GetComponent<T>();
        return part != null ? part : owner.AddComponent<T>();
    }

    private void Start()
    {
        if (string.IsNullOrEmpty(playerName)) playerName = steamID;
        StatsManager stats = StatsManager.instance;
        if (stats != null && !string.IsNullOrEmpty(steamID))
        {
            stats.PlayerAdd(steamID);
            upgradeCrouchRest = StatsManager.Level(stats.playerUpgradeCrouchRest, steamID);
            upgradeTumbleWings = StatsManager.Level(stats.playerUpgradeTumbleWings, steamID);
            upgradeTumbleClimb = StatsManager.Level(stats.playerUpgradeTumbleClimb, steamID);
            upgradeDeathHeadBattery = StatsManager.Level(stats.playerUpgradeDeathHeadBattery, steamID);
            upgradeMapPlayerCount = StatsManager.Level(stats.playerUpgradeMapPlayerCount, steamID);
        }
        spawned = true;
    }

    // The living local avatar goes where the player controller goes.
    public void Update()
    {
        PlayerController controller = PlayerController.instance;
        if (isLocal && !deadSet && controller != null && controller.playerAvatarScript == this)
        {
            transform.position = controller.transform.position;
            transform.rotation = controller.transform.rotation;
            rbVelocity = controller.rb != null ? controller.rb.velocity : Vector3.zero;
        }
        else if (Time.deltaTime > 0f)
        {
            rbVelocity = (transform.position - lastPosition) / Time.deltaTime;
        }
        lastPosition = transform.position;
        if (isLocal) CrouchRestUpgrade();
    }

    // A crouching player with the crouch rest upgrade regains stamina.
    public void CrouchRestUpgrade()
    {
        PlayerController controller = PlayerController.instance;
        if (!isCrouching || controller == null || controller.playerAvatarScript != this || upgradeCrouchRest <= 0f)
        {
            return;
        }
        float gain = crouchRestRecharge * upgradeCrouchRest * Time.deltaTime;
        controller.EnergyCurrent = Mathf.Min(controller.EnergyStart, controller.EnergyCurrent + gain);
    }

    public void Jump(bool _powerupEffect)
    {
        PlayerController controller = PlayerController.instance;
        if (!isLocal || controller == null || controller.rb == null) return;
        Vector3 velocity = controller.rb.velocity;
        velocity.y = controller.JumpForce;
        controller.rb.velocity = velocity;
        isGrounded = false;
    }

    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(PlayerDeathRPC), RpcTarget.All, enemyIndex);
        else PlayerDeathRPC(enemyIndex, new PhotonMessageInfo());
    }

    // The player is dead and out of play, their body gone; their head stays behind where they
    // fell, and the local player watches from the spectate camera.
    [PunRPC]
    public void PlayerDeathRPC(int enemyIndex, PhotonMessageInfo _info = default)
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        isTumbling = false;
        if (playerHealth != null) playerHealth.health = 0;
        BodyCollider(false);
        if (isLocal) new GameObject("Spectate Camera").AddComponent<SpectateCamera>();
        if (playerDeathHead != null)
        {
            playerDeathHead.transform.position = transform.position;
            playerDeathHead.gameObject.SetActive(true);
            playerDeathHead.triggered = true;
        }
    }

    public void Revive(bool _revivedByTruck)
    {
        if (!deadSet) return;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(ReviveRPC), RpcTarget.All, _revivedByTruck);
        else ReviveRPC(_revivedByTruck, new PhotonMessageInfo());
    }

    // The player comes back where the death head is, with 1 health.
    [PunRPC]
    public void ReviveRPC(bool _revivedByTruck, PhotonMessageInfo _info)
    {
        if (!deadSet) return;
        if (playerDeathHead != null)
        {
            PhysGrabObject head = playerDeathHead.physGrabObject;
            transform.position = head != null ? head.centerPoint : playerDeathHead.transform.position;
            PlayerController controller = PlayerController.instance;
            if (isLocal && controller != null && controller.playerAvatarScript == this) controller.transform.position = transform.position;
            playerDeathHead.triggered = false;
            playerDeathHead.gameObject.SetActive(false);
        }
        deadSet = false;
        isDisabled = false;
        BodyCollider(true);
        if (playerHealth != null) playerHealth.health = Mathf.Max(1, playerHealth.health);
    }

    private void BodyCollider(bool on)
    {
        PlayerAvatarCollision collision = GetComponent<PlayerAvatarCollision>();
        if (collision != null && collision.Collider != null) collision.Collider.enabled = on;
    }

    // Forwards to the player's health, whose view shares this GameObject.
    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool updateMax, PhotonMessageInfo _info = default)
    {
        if (playerHealth != null) playerHealth.UpdateHealthRPC(healthNew, healthMax, effect, updateMax, _info);
    }
}
