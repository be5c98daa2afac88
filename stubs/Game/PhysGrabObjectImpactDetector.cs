// Stand-in for the game's impact detector on grabbable objects: breaking (a valuable loses value),
// repair, destruction, and the player an impact hits.
using UnityEngine;
using UnityEngine.Events;

public partial class PhysGrabObjectImpactDetector
{
    public PhysGrabObject physGrabObject;
    public bool isValuable;
    public bool isCart;
    public bool inCart;
    public bool isIndestructible;
    public bool destroyDisable;
    public bool destroyDisableTeleport;
    public bool isBrokenHinge;
    public bool impactDisable;
    public bool breakLogic = true;
    public bool audioActive = true;
    public bool canHurtLogic = true;
    public bool playerHurtDisable;
    public bool particleDisable;
    public bool particleBreakSmokeDisable;
    public bool indestructibleBreakEffects;
    public bool hasFreezeFrameOnBreakParticles;
    public bool slidingDisable;
    public float particleMultiplier = 1f;
    public float durability = 100f;
    public float fragility = 100f;
    public int breakLevelHeavy = 0;
    public int breakLevelMedium = 1;
    public int breakLevelLight = 2;
    public UnityEvent onAllImpacts = new UnityEvent();
    public UnityEvent onImpactLight = new UnityEvent();
    public UnityEvent onImpactMedium = new UnityEvent();
    public UnityEvent onImpactHeavy = new UnityEvent();

    private ValuableObject valuableObject;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        Kinds();
    }

    private void Start()
    {
        Kinds();
    }

    private void Kinds()
    {
        valuableObject = GetComponent<ValuableObject>();
        isValuable = valuableObject != null;
        isCart = GetComponent<PhysGrabCart>() != null;
    }

    // A valuable loses the given value; at none left it is destroyed.
    public void Break(float valueLost, Vector3 _contactPoint, int breakLevel, bool _forceBreak = false)
    {
        if (!breakLogic || (!_forceBreak && (isIndestructible || physGrabObject.timerAlterIndestructible > 0f)))
        {
            return;
        }
        if (breakLevel == breakLevelHeavy) onImpactHeavy.Invoke();
        else if (breakLevel == breakLevelMedium) onImpactMedium.Invoke();
        else onImpactLight.Invoke();
        onAllImpacts.Invoke();
        if (valuableObject == null) return;
        valuableObject.dollarValueCurrent = Mathf.Max(0f, valuableObject.dollarValueCurrent - valueLost);
        if (valuableObject.dollarValueCurrent <= 0f) DestroyObject(true, _forceBreak);
    }

    public void BreakHeavy(Vector3 contactPoint, bool _forceBreak, float valueLost)
    {
        Break(valueLost, contactPoint, breakLevelHeavy, _forceBreak);
    }

    // Gives a valuable back a share of its original value; answers the value restored.
    public float Heal(float healPercent, Vector3 healingPoint)
    {
        if (valuableObject == null || healPercent <= 0f) return 0f;
        float missing = valuableObject.dollarValueOriginal - valuableObject.dollarValueCurrent;
        float healed = Mathf.Clamp(valuableObject.dollarValueOriginal * healPercent, 0f, Mathf.Max(0f, missing));
        valuableObject.dollarValueCurrent += healed;
        return healed;
    }

    private void DestroyObject(bool effects, bool _forceDestroy = false)
    {
        if (destroyDisable && !_forceDestroy) return;
        physGrabObject.DestroyPhysGrabObject();
    }

    // The player whose body is closest to the object, within a step of it.
    public PlayerAvatar ImpactGetPlayer()
    {
        PlayerAvatar hit = null;
        float closest = 1f;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
        {
            float distance = Vector3.Distance(player.transform.position, physGrabObject.centerPoint);
            if (distance > closest || player.deadSet) continue;
            closest = distance;
            hit = player;
        }
        return hit;
    }
}
