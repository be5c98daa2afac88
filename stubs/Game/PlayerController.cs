// Stand-in for the game's local player controller: speeds, stamina, sprinting, crouching, tumbling and jumps.
using UnityEngine;

public partial class PlayerController
{
    public static PlayerController instance;

    public PlayerAvatar playerAvatarScript;
    public string playerSteamID;
    public Rigidbody rb;
    public Collider col;

    public float MoveSpeed = 2f;
    public float SprintSpeed = 4f;
    public float CrouchSpeed = 1f;
    public float playerOriginalMoveSpeed;
    public float playerOriginalSprintSpeed;
    public float playerOriginalCrouchSpeed;
    // How far the current speed has gone from walking towards sprinting (0 to 1).
    public float SprintSpeedLerp;

    public float EnergyStart = 40f;
    public float EnergyCurrent;
    public float EnergySprintDrain = 5f;
    public float sprintRechargeTime = 1f;
    public float sprintRechargeTimer;
    // Stamina regained per second once the recharge wait is over.
    public float sprintRechargeAmount = 8f;

    public float InputDisableTimer;
    public bool sprinting;
    public bool Crouching;

    public int JumpExtra;
    private int JumpExtraCurrent;
    private float JumpInputBuffer;
    private float JumpGroundedBuffer;
    private float JumpCooldown;
    private bool JumpFirst;
    public float JumpForce = 5f;

    private float kinematicTimer;
    private PlayerCollisionController collisionController;

    private void Awake()
    {
        instance = this;
        rb = GetComponent<Rigidbody>();
        if (rb == null) rb = gameObject.AddComponent<Rigidbody>();
        col = GetComponent<Collider>();
        collisionController = GetComponent<PlayerCollisionController>();
        if (collisionController == null) collisionController = gameObject.AddComponent<PlayerCollisionController>();
        EnergyCurrent = EnergyStart;
    }

    private void Start()
    {
        if (playerAvatarScript == null) playerAvatarScript = PlayerAvatar.instance;
        if (playerAvatarScript != null) playerSteamID = playerAvatarScript.steamID;
        // The upgrades bought earlier in the run are applied when the player spawns.
        StatsManager stats = StatsManager.instance;
        PunManager pun = PunManager.instance;
        if (stats != null && pun != null && !string.IsNullOrEmpty(playerSteamID))
        {
            pun.UpdateEnergyRightAway(playerSteamID, StatsManager.Level(stats.playerUpgradeStamina, playerSteamID));
            pun.UpdateSprintSpeedRightAway(playerSteamID, StatsManager.Level(stats.playerUpgradeSpeed, playerSteamID));
            JumpExtra = StatsManager.Level(stats.playerUpgradeExtraJump, playerSteamID);
        }
        playerOriginalMoveSpeed = MoveSpeed;
        playerOriginalSprintSpeed = SprintSpeed;
        playerOriginalCrouchSpeed = CrouchSpeed;
        EnergyCurrent = EnergyStart;
    }

    public void Kinematic(float time)
    {
        kinematicTimer = time;
        if (rb != null) rb.isKinematic = true;
    }

    public void Update()
    {
        float delta = Time.deltaTime;
        if (InputDisableTimer > 0f) InputDisableTimer -= delta;
        if (JumpCooldown > 0f) JumpCooldown -= delta;
        if (kinematicTimer > 0f)
        {
            kinematicTimer -= delta;
            if (kinematicTimer <= 0f && rb != null) rb.isKinematic = false;
        }

        bool grounded = collisionController != null && collisionController.Grounded;
        if (playerAvatarScript != null) playerAvatarScript.isGrounded = grounded;
        if (grounded)
        {
            JumpGroundedBuffer = 0.1f;
            JumpExtraCurrent = JumpExtra;
        }
        else if (JumpGroundedBuffer > 0f)
        {
            JumpGroundedBuffer -= delta;
        }

        bool input = InputDisableTimer <= 0f;
        Crouching = input && SemiFunc.InputHold(InputKey.Crouch);
        sprinting = input && !Crouching && EnergyCurrent > 0f && SemiFunc.InputHold(InputKey.Sprint)
            && SemiFunc.InputMovement() != Vector2.zero;
        if (playerAvatarScript != null)
        {
            playerAvatarScript.isSprinting = sprinting;
            playerAvatarScript.isCrouching = Crouching;
        }

        // The tumble key throws the player into a tumble, or gets them up from one.
        if (input && SemiFunc.InputDown(InputKey.Tumble) && playerAvatarScript != null && playerAvatarScript.tumble != null)
        {
            playerAvatarScript.tumble.TumbleSet(!playerAvatarScript.tumble.isTumbling, true);
        }

        if (input && SemiFunc.InputDown(InputKey.Jump))
        {
            JumpInputBuffer = 0.1f;
        }
        else
        {
            JumpInputBuffer -= delta;
        }

        if (JumpInputBuffer > 0f)
        {
            if (JumpGroundedBuffer > 0f)
            {
                JumpInputBuffer = 0f;
                JumpGroundedBuffer = 0f;
                JumpCooldown = 0.1f;
                JumpFirst = true;
                playerAvatarScript.Jump(false);
            }
            else if (JumpExtraCurrent > 0 && JumpCooldown <= 0f)
            {
                JumpInputBuffer = 0f;
                JumpCooldown = 0.1f;
                JumpFirst = false;
                JumpExtraCurrent--;
                playerAvatarScript.Jump(true);
            }
        }

        // Stamina comes back once sprinting has stopped for sprintRechargeTime.
        if (sprinting)
        {
            sprintRechargeTimer = sprintRechargeTime;
        }
        else if (sprintRechargeTimer > 0f)
        {
            sprintRechargeTimer -= delta;
        }
        else if (EnergyCurrent < EnergyStart)
        {
            EnergyCurrent = Mathf.Min(EnergyStart, EnergyCurrent + sprintRechargeAmount * delta);
        }
    }

    public void FixedUpdate()
    {
        if (sprinting)
        {
            EnergyCurrent -= EnergySprintDrain * Time.fixedDeltaTime;
            if (EnergyCurrent < 0f) EnergyCurrent = 0f;
            SprintSpeedLerp = Mathf.Min(1f, SprintSpeedLerp + Time.fixedDeltaTime);
        }
        else
        {
            SprintSpeedLerp = Mathf.Max(0f, SprintSpeedLerp - Time.fixedDeltaTime);
        }

        float speed = Crouching ? CrouchSpeed : Mathf.Lerp(MoveSpeed, SprintSpeed, SprintSpeedLerp);
        if (rb == null || rb.isKinematic) return;
        Vector2 move = InputDisableTimer > 0f ? Vector2.zero : SemiFunc.InputMovement();
        Vector3 direction = transform.forward * move.y + transform.right * move.x;
        if (direction.sqrMagnitude > 1f) direction.Normalize();
        Vector3 velocity = direction * speed;
        velocity.y = rb.velocity.y;
        rb.velocity = velocity;
    }
}
