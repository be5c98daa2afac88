// Stand-in for the game's smaller player parts: death head, camera and vision points, collision
// helpers, voice, visuals, and the spectate camera's death head battery.
using UnityEngine;
using UnityEngine.Audio;

public partial class PlayerDeathHead
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public bool setup;
    public bool triggered;
    public float triggeredTimer;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        if (playerAvatar == null) playerAvatar = GetComponentInParent<PlayerAvatar>(true);
        setup = true;
    }

    private void Update()
    {
        if (triggeredTimer > 0f) triggeredTimer -= Time.deltaTime;
    }
}

public partial class PlayerVisionTarget
{
    public Transform VisionTransform;

    private void Awake()
    {
        if (VisionTransform == null) VisionTransform = transform;
    }
}

public partial class PlayerLocalCamera
{
    public Transform GetOverrideTransform() => transform;
}

public partial class PlayerPhysPusher
{
    public PlayerAvatar Player;
    public Transform Collider;
}

public partial class PlayerAvatarCollision
{
    public PlayerAvatar PlayerAvatar;
    public Collider Collider;
}

public partial class PlayerCollision
{
    public PlayerController Player;
}

public partial class PlayerVoiceChat
{
    public AudioMixerGroup mixerTTSSound;
    public float clipLoudness;
    public float overrideNoTalkAnimationTimer;
}

public partial class PlayerAvatarTalkAnimation
{
    public PlayerAvatar playerAvatar;
    public GameObject objectToRotate;
    public float rotationMaxAngle = 45f;

    private void Update()
    {
    }
}

public partial class PlayerAvatarVisuals
{
    public PlayerAvatar playerAvatar;
    public bool isMenuAvatar;

    private void LateUpdate()
    {
    }
}

// Whether a crouching player has room to stand up.
public partial class PlayerCollisionStand
{
    public Vector3 Offset;
    public LayerMask LayerMask;
    public CapsuleCollider Collider;
    private float setBlockedTimer;

    private void Update()
    {
        if (setBlockedTimer > 0f) setBlockedTimer -= Time.deltaTime;
    }

    private bool CheckBlocked()
    {
        if (setBlockedTimer > 0f) return true;
        if (Collider == null) return false;
        Vector3 start = transform.position + Offset + Vector3.up * Collider.radius;
        Vector3 end = transform.position + Offset + Vector3.up * (Collider.height - Collider.radius);
        return Physics.OverlapCapsuleNonAlloc(start, end, Collider.radius, new Collider[1], LayerMask, QueryTriggerInteraction.Ignore) > 0;
    }
}

// Ground contact and the height fallen since the player left the ground.
public partial class PlayerCollisionController
{
    public bool Grounded;
    public float fallDistance;
    private float fallStart;
    private float groundCheckDistance = 0.2f;

    public void Update()
    {
        Vector3 position = transform.position;
        bool wasGrounded = Grounded;
        int mask = LayerMask.GetMask("Default", "PhysGrabObject", "StaticGrabObject");
        // The feet are at the bottom of the player's collider.
        Collider body = GetComponent<Collider>();
        Vector3 feet = body != null ? new Vector3(position.x, body.bounds.min.y, position.z) : position;
        Grounded = Physics.Raycast(feet + Vector3.up * 0.1f, Vector3.down, 0.1f + groundCheckDistance, mask,
            QueryTriggerInteraction.Ignore);
        if (!Grounded)
        {
            if (wasGrounded || position.y > fallStart) fallStart = position.y;
            fallDistance = fallStart - position.y;
        }
        else if (wasGrounded)
        {
            fallDistance = 0f;
        }
    }
}

// The dead player's view from their head, whose battery runs down while it is used; it goes
// once the player is back.
public partial class SpectateCamera
{
    public float headEnergy = 1f;
    public bool headEnergyEnough = true;
    // Seconds a head battery lasts without the upgrade.
    private float headEnergyDuration = 10f;

    private void Update()
    {
        PlayerAvatar player = PlayerAvatar.instance;
        if (player != null && player.deadSet) HeadEnergyLogic();
        else Destroy(gameObject);
    }

    // Each death head battery level makes the battery last 5 seconds longer.
    public void HeadEnergyLogic()
    {
        PlayerAvatar player = PlayerAvatar.instance;
        float levels = player != null ? player.upgradeDeathHeadBattery : 0f;
        float duration = headEnergyDuration + 5f * levels;
        headEnergy = Mathf.Max(0f, headEnergy - Time.deltaTime / duration);
        headEnergyEnough = headEnergy > 0f;
    }
}
