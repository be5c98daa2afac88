// Stand-in for the game's grabbable physics objects: who holds them, the pull towards the holders,
// overrides (kinematic, deactivated, indestructible), teleports and destruction.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public partial class PhysGrabObject
{
    public PhotonView photonView;
    public PhotonTransformView photonTransformView;
    public Rigidbody rb;
    public PhysGrabObjectImpactDetector impactDetector;
    public RoomVolumeCheck roomVolumeCheck;
    public PhysGrabHinge hinge;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public List<Transform> colliders = new List<Transform>();

    public bool dead;
    public bool spawned;
    public bool frozen;
    public bool grabbedLocal;
    public bool hasNeverBeenGrabbed = true;
    public bool isPlayer;
    public bool isEnemy;
    public bool isValuable;
    public bool isNonValuable;
    public bool isCart;
    public bool isGun;
    public bool isMelee;
    public bool isRotating;
    public bool isGrabForceZero;
    public bool overrideTagsAndLayers;
    public bool clientNonKinematic;
    public bool ignoreGrabPointCentering;

    public Vector3 centerPoint;
    public Vector3 midPoint;
    public Vector3 rbVelocity;
    public float massOriginal;
    public float grabDisableTimer;
    public float timerAlterIndestructible;

    private float overrideKinematicTimer;
    private float overrideDeactivateTimer;
    // Speed per unit of grab strength at which a held object closes the gap to its grab point.
    private float grabPull = 10f;
    private float grabTorque = 2f;

    private void Awake()
    {
        Parts();
        UpdatePoints();
    }

    // The parts the object was made with are all there when it starts.
    private void Start()
    {
        Parts();
        colliders.Clear();
        foreach (Collider collider in GetComponentsInChildren<Collider>(true)) colliders.Add(collider.transform);
        spawned = true;
    }

    private void Parts()
    {
        if (photonView == null) photonView = GetComponent<PhotonView>();
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (impactDetector == null) impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        if (roomVolumeCheck == null) roomVolumeCheck = GetComponent<RoomVolumeCheck>();
        if (hinge == null) hinge = GetComponent<PhysGrabHinge>();
        if (rb != null && massOriginal <= 0f) massOriginal = rb.mass;
        isPlayer = GetComponent<PlayerTumble>() != null;
        isValuable = GetComponent<ValuableObject>() != null;
        isNonValuable = GetComponent<NotValuableObject>() != null;
        isCart = GetComponent<PhysGrabCart>() != null;
    }

    private void Update()
    {
        if (grabDisableTimer > 0f) grabDisableTimer -= Time.deltaTime;
        if (timerAlterIndestructible > 0f) timerAlterIndestructible -= Time.deltaTime;
        if (overrideKinematicTimer > 0f)
        {
            overrideKinematicTimer -= Time.deltaTime;
            if (overrideKinematicTimer <= 0f && rb != null) rb.isKinematic = false;
        }
        if (overrideDeactivateTimer > 0f)
        {
            overrideDeactivateTimer -= Time.deltaTime;
            if (overrideDeactivateTimer <= 0f) OverrideDeactivateReset();
        }
        UpdatePoints();
    }

    private void FixedUpdate()
    {
        if (playerGrabbing.Count > 0) PhysicsGrabbingManipulation();
    }

    private void UpdatePoints()
    {
        centerPoint = transform.position;
        midPoint = transform.position;
        rbVelocity = rb != null ? rb.velocity : Vector3.zero;
    }

    // Pulls the object towards its holders' grab points, harder the stronger they are, but never
    // past them in one fixed step, so a light object held by a strong player settles there too.
    public void PhysicsGrabbingManipulation()
    {
        if (rb == null || rb.isKinematic) return;
        Vector3 pull = Vector3.zero;
        float rate = 0f;
        foreach (PhysGrabber grabber in playerGrabbing)
        {
            if (grabber == null) continue;
            float grip = grabPull * grabber.grabStrength;
            pull += (grabber.physGrabPointPullerPosition - centerPoint) * grip;
            rate += grip;
        }
        rb.velocity = pull / Mathf.Max(rb.mass, rate * Time.fixedDeltaTime, 0.01f);
    }

    // Turning force on the held object from its holders' strength.
    public float GrabTorqueGet()
    {
        float torque = 0f;
        foreach (PhysGrabber grabber in playerGrabbing)
        {
            if (grabber != null) torque += grabTorque * grabber.grabStrength;
        }
        return torque;
    }

    public void GrabStarted(PhysGrabber player)
    {
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(GrabStartedRPC), RpcTarget.All, player.photonView.ViewID);
        else GrabStartedRPC(player.photonView.ViewID, new PhotonMessageInfo());
    }

    [PunRPC]
    public void GrabStartedRPC(int playerPhotonID, PhotonMessageInfo info)
    {
        GrabPlayerAddRPC(playerPhotonID);
    }

    [PunRPC]
    public void GrabPlayerAddRPC(int photonViewID)
    {
        PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(photonViewID);
        if (player == null || player.physGrabber == null || playerGrabbing.Contains(player.physGrabber)) return;
        playerGrabbing.Add(player.physGrabber);
        hasNeverBeenGrabbed = false;
        if (player.isLocal) grabbedLocal = true;
    }

    public void GrabEnded(PhysGrabber player)
    {
        playerGrabbing.Remove(player);
        if (player != null && player.isLocal) grabbedLocal = false;
    }

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        if (rb != null) rb.velocity = Vector3.zero;
        UpdatePoints();
    }

    public void SetPositionLogic(Vector3 position, Quaternion rotation)
    {
        Teleport(position, rotation);
    }

    public void OverrideKinematic(float time)
    {
        overrideKinematicTimer = time;
        if (rb != null) rb.isKinematic = true;
    }

    public void OverrideIndestructible(float time)
    {
        timerAlterIndestructible = time;
    }

    // Hides the object for a while; it comes back when the time is up or on reset.
    public void OverrideDeactivate(float time)
    {
        overrideDeactivateTimer = time;
        foreach (Transform child in transform) child.gameObject.SetActive(false);
    }

    public void OverrideDeactivateReset()
    {
        overrideDeactivateTimer = 0f;
        foreach (Transform child in transform) child.gameObject.SetActive(true);
    }

    public void DestroyPhysGrabObject()
    {
        if (dead) return;
        dead = true;
        foreach (PhysGrabber grabber in playerGrabbing.ToArray())
        {
            if (grabber != null) grabber.ReleaseObject();
        }
        if (SemiFunc.IsMultiplayer() && photonView != null) PhotonNetwork.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public partial class PhysGrabHinge
{
    public bool broken;
    public bool dead;
}

public partial class PhysGrabCart
{
    public bool isSmallCart;
}

public partial class PhysAttribute
{
    public float mass = 1f;
}

public partial class PhysGrabObjectCollider
{
    public PhysGrabObject physGrabObject;
}

public partial class NotValuableObject
{
    public PhysAttribute physAttributePreset;
    public bool hasHealth;
    public int healthMax = 100;
    public bool healthDestroy;
    private int healthCurrent;
    private PhysGrabObject physGrabObject;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        healthCurrent = healthMax;
    }

    private void Start()
    {
        healthCurrent = healthMax;
        if (physAttributePreset != null && physGrabObject != null && physGrabObject.rb != null)
        {
            physGrabObject.rb.mass = physAttributePreset.mass;
        }
    }

    // An impact costs an object with health a share of it by the impact's strength; at zero it
    // breaks when it is set to be destroyed by damage.
    public void Impact(PhysGrabObjectImpactDetector.ImpactState impact)
    {
        if (!hasHealth) return;
        int damage = impact == PhysGrabObjectImpactDetector.ImpactState.Heavy ? healthMax / 2
            : impact == PhysGrabObjectImpactDetector.ImpactState.Medium ? healthMax / 4 : healthMax / 10;
        healthCurrent -= Mathf.Max(1, damage);
        if (healthCurrent <= 0 && healthDestroy && physGrabObject != null) physGrabObject.DestroyPhysGrabObject();
    }
}

public partial class RoomVolumeCheck
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();
    public Vector3 CheckPosition;
    public Vector3 currentSize = Vector3.one;
    public bool Continuous = true;
    public bool inExtractionPoint;
}

public partial class RoomVolume
{
    public bool Extraction;
}
