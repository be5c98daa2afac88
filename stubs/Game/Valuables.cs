// Stand-in for the game's valuables: their dollar value, discovery, the haul list, surplus money bags
// and the value label over a held valuable.
using UnityEngine;

public partial class ValuableObject
{
    public PhysGrabObject physGrabObject;
    public RoomVolumeCheck roomVolumeCheck;
    public ValuableVolume.Type volumeType;
    public float dollarValueOriginal = 100f;
    public float dollarValueCurrent;
    public bool dollarValueSet;
    public int dollarValueOverride;
    public bool discovered;
    public bool inStartRoom;
    public int inStartRoomCheckTimer;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        roomVolumeCheck = GetComponent<RoomVolumeCheck>();
    }

    // The value is set when the valuable starts: the override when one is given.
    private void Start()
    {
        if (dollarValueOverride > 0) dollarValueOriginal = dollarValueOverride;
        dollarValueCurrent = dollarValueOriginal;
        dollarValueSet = true;
    }

    private void Update()
    {
        if (dollarValueSet && roomVolumeCheck != null && roomVolumeCheck.inExtractionPoint) AddToDollarHaulList();
    }

    // A valuable brought to the extraction point counts towards the haul.
    public void AddToDollarHaulList()
    {
        RoundDirector round = RoundDirector.instance;
        if (round != null && !round.dollarHaulList.Contains(gameObject)) round.dollarHaulList.Add(gameObject);
    }

    public void Discover(ValuableDiscoverGraphic.State _state)
    {
        discovered = true;
    }
}

public partial class SurplusValuable
{
    // The money bag cannot break until this runs out.
    private float indestructibleTimer = 3f;
    private PhysGrabObjectImpactDetector impactDetector;

    private void Awake()
    {
        impactDetector = GetComponentInParent<PhysGrabObjectImpactDetector>();
    }

    private void Update()
    {
        if (indestructibleTimer <= 0f) return;
        indestructibleTimer -= Time.deltaTime;
        if (impactDetector != null && impactDetector.physGrabObject != null)
        {
            impactDetector.physGrabObject.OverrideIndestructible(indestructibleTimer);
        }
    }
}

public partial class ValuableDiscover
{
    public static ValuableDiscover instance;
    public GameObject graphicPrefab;

    private void Awake()
    {
        instance = this;
    }
}

public partial class ValuableDiscoverGraphic
{
    public PhysGrabObject target;
    public GameObject middle;
    public Sound sound = new Sound();
    public float waitTime = 1f;
    public float introSpeed = 2f;
    public float outroSpeed = 2f;
}

// The label over the valuable the local player holds.
public partial class WorldSpaceUIValue
{
    public static WorldSpaceUIValue instance;
    public TMPro.TextMeshProUGUI text;
    public PhysGrabObject currentPhysGrabObject;
    public Vector2 positionOffset;
    public Vector3 scale = Vector3.one;
    public float textSizeValue = 20f;

    public void Awake()
    {
        instance = this;
        if (text == null) text = GetComponent<TMPro.TextMeshProUGUI>();
    }

    private void Update()
    {
        PhysGrabber grabber = PhysGrabber.instance;
        currentPhysGrabObject = grabber != null && grabber.grabbed ? grabber.grabbedPhysGrabObject : null;
        ValuableObject valuable = currentPhysGrabObject != null ? currentPhysGrabObject.GetComponent<ValuableObject>() : null;
        if (text == null) return;
        text.text = valuable != null ? "$" + SemiFunc.DollarGetString(Mathf.RoundToInt(valuable.dollarValueCurrent)) : string.Empty;
    }
}
