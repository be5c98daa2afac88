// Stand-in for the game's grab beam: looking at and grabbing objects within range, holding them with
// the player's strength, climbing with the tumble climb upgrade, overrides and overcharge.
using Photon.Pun;
using UnityEngine;

public partial class PhysGrabber
{
    // The local player's grabber.
    public static PhysGrabber instance;

    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public bool isLocal;
    public LayerMask mask;

    public float grabRange = 4f;
    public float grabStrength = 1f;
    public float throwStrength;

    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public ItemAttributes currentlyLookingAtItemAttributes;
    public GrabState grabState;
    public bool isRotating;
    public Vector3 physGrabPointPullerPosition;
    public float physGrabForcesDisabledTimer;

    public float physGrabBeamOverChargeFloat;
    public byte physGrabBeamOverCharge;
    public float physGrabBeamOverChargeTimer;
    public float physGrabBeamOverchargeDecreaseCooldown;

    // Distance from the eye at which a held object is kept.
    private float holdDistance = 1.5f;
    private float overrideGrabTimer;
    private float overrideReleaseTimer;
    private Vector3 climbPoint;
    // Stamina per second that holding on to a wall costs without the climb upgrade.
    private float climbEnergyCost = 10f;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        mask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectHinge", "StaticGrabObject", "Enemy");
    }

    private void Start()
    {
        if (playerAvatar == null) playerAvatar = GetComponentInParent<PlayerAvatar>();
        StatsManager stats = StatsManager.instance;
        if (stats != null && playerAvatar != null && !string.IsNullOrEmpty(playerAvatar.steamID))
        {
            string id = playerAvatar.steamID;
            grabStrength += 0.2f * StatsManager.Level(stats.playerUpgradeStrength, id);
            grabRange += StatsManager.Level(stats.playerUpgradeRange, id);
            throwStrength += 0.3f * StatsManager.Level(stats.playerUpgradeThrow, id);
        }
    }

    private void Update()
    {
        if (overrideGrabTimer > 0f) overrideGrabTimer -= Time.deltaTime;
        if (overrideReleaseTimer > 0f) overrideReleaseTimer -= Time.deltaTime;
        if (physGrabForcesDisabledTimer > 0f) physGrabForcesDisabledTimer -= Time.deltaTime;
        if (!isLocal || playerAvatar == null) return;

        bool hold = overrideGrabTimer > 0f || (!playerAvatar.isDisabled && SemiFunc.InputHold(InputKey.Grab));
        if (!hold || overrideReleaseTimer > 0f)
        {
            if (grabbed) ReleaseObject();
            grabState = GrabState.Inactive;
            RayCheck(false);
            return;
        }
        if (grabbed) PhysGrabLogic();
        else if (grabState == GrabState.Climb) GrabStateClimb();
        else RayCheck(true);
    }

    private Transform Eye()
    {
        PlayerLocalCamera view = playerAvatar.localCamera;
        return view != null ? view.GetOverrideTransform() : playerAvatar.transform;
    }

    // Looks along the player's view for an object within grab range and grabs it on request;
    // a tumbling player with the climb upgrade holds on to walls instead.
    private void RayCheck(bool _grab)
    {
        currentlyLookingAtItemAttributes = null;
        Transform eye = Eye();
        if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, grabRange, mask, QueryTriggerInteraction.Ignore))
        {
            return;
        }
        PhysGrabObject target = hit.collider.GetComponentInParent<PhysGrabObject>();
        if (target != null && !target.dead)
        {
            currentlyLookingAtItemAttributes = target.GetComponent<ItemAttributes>();
            if (_grab && target.grabDisableTimer <= 0f) GrabObject(target);
        }
        else if (_grab && playerAvatar.isTumbling && playerAvatar.upgradeTumbleClimb > 0f)
        {
            climbPoint = hit.point;
            grabState = GrabState.Climb;
        }
    }

    private void GrabObject(PhysGrabObject target)
    {
        grabbed = true;
        grabbedPhysGrabObject = target;
        grabState = GrabState.Grab;
        physGrabPointPullerPosition = target.centerPoint;
        target.GrabStarted(this);
    }

    internal void ReleaseObject()
    {
        if (grabbedPhysGrabObject != null) grabbedPhysGrabObject.GrabEnded(this);
        grabbed = false;
        grabbedPhysGrabObject = null;
        grabState = GrabState.Inactive;
        isRotating = false;
    }

    // Holds the grabbed object in front of the player; it slips out past the grab range.
    private void PhysGrabLogic()
    {
        PhysGrabObject target = grabbedPhysGrabObject;
        if (target == null || target.dead)
        {
            ReleaseObject();
            return;
        }
        Transform eye = Eye();
        physGrabPointPullerPosition = eye.position + eye.forward * holdDistance;
        if (Vector3.Distance(eye.position, target.centerPoint) > grabRange + holdDistance)
        {
            ReleaseObject();
            return;
        }
        isRotating = SemiFunc.InputHold(InputKey.Rotate);
        if (isRotating) ObjectTurning();
    }

    // Turns the held object, faster the stronger the player is.
    public void ObjectTurning()
    {
        PhysGrabObject target = grabbedPhysGrabObject;
        if (target == null || target.rb == null) return;
        target.rb.angularVelocity = Eye().up * grabStrength;
    }

    // Holding on to a wall costs stamina, less with each climb upgrade level; the hold ends when
    // stamina runs out or the wall is out of reach.
    private void GrabStateClimb()
    {
        PlayerController controller = PlayerController.instance;
        if (controller == null || Vector3.Distance(Eye().position, climbPoint) > grabRange)
        {
            grabState = GrabState.Inactive;
            return;
        }
        float cost = climbEnergyCost * Mathf.Pow(0.8738524f, playerAvatar.upgradeTumbleClimb);
        controller.EnergyCurrent -= cost * Time.deltaTime;
        if (controller.EnergyCurrent <= 0f)
        {
            controller.EnergyCurrent = 0f;
            grabState = GrabState.Inactive;
        }
    }

    // How hard a climbing player pulls themselves towards the wall.
    public float ClimbStrengthGet()
    {
        return 1f + 0.5f * playerAvatar.upgradeTumbleClimb;
    }

    public void OverrideGrab(PhysGrabObject target, float time, bool grabRelease)
    {
        overrideGrabTimer = time;
        if (target == null || grabbedPhysGrabObject == target) return;
        if (grabbed) ReleaseObject();
        GrabObject(target);
    }

    // Lets go of the grabbed object (any object for -1) and keeps the beam off for a while.
    public void OverrideGrabRelease(int photonViewID, float time)
    {
        PhysGrabObject target = grabbedPhysGrabObject;
        if (target != null && photonViewID != -1 && (target.photonView == null || target.photonView.ViewID != photonViewID))
        {
            return;
        }
        overrideReleaseTimer = time;
        overrideGrabTimer = 0f;
        if (grabbed) ReleaseObject();
    }

    public void PhysGrabOverChargeImpact()
    {
        physGrabBeamOverChargeFloat = 0f;
        physGrabBeamOverCharge = 0;
        if (grabbed) ReleaseObject();
    }
}
