// Stand-in for the game's weapons: guns, melee weapons, the cart cannon and the wizard staffs.
using Photon.Pun;
using UnityEngine;

public partial class ItemGun
{
    public PhotonView photonView;
    public HurtCollider hurtCollider;
    public GameObject bulletPrefab;
    public Transform gunMuzzle;
    public float gunRange = 50f;
    public float batteryDrain = 10f;
    private ItemBattery itemBattery;
    private PhysGrabObject physGrabObject;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        itemBattery = GetComponent<ItemBattery>();
        physGrabObject = GetComponent<PhysGrabObject>();
        if (gunMuzzle == null)
        {
            gunMuzzle = transform;
        }
    }

    // Spends battery and fires along the muzzle; the bullet ends at the first thing the ray hits.
    [PunRPC]
    public void ShootRPC(PhotonMessageInfo _info)
    {
        if (itemBattery == null || itemBattery.batteryLife <= 0f)
        {
            return;
        }
        itemBattery.batteryLife -= batteryDrain;
        Vector3 origin = gunMuzzle.position;
        Vector3 direction = gunMuzzle.forward;
        Vector3 endPosition = origin + direction * gunRange;
        bool hit = false;
        if (Physics.Raycast(origin, direction, out RaycastHit raycastHit, gunRange, (int)SemiFunc.LayerMaskGetShouldHits()))
        {
            endPosition = raycastHit.point;
            hit = true;
        }
        if (SemiFunc.IsMultiplayer())
        {
            photonView.RPC("ShootBulletRPC", RpcTarget.All, endPosition, hit);
        }
        else
        {
            ShootBulletRPC(endPosition, hit, _info);
        }
    }

    // Spawns the bullet; its hurt collider is credited to the player holding the gun.
    [PunRPC]
    public void ShootBulletRPC(Vector3 _endPosition, bool _hit, PhotonMessageInfo _info)
    {
        if (bulletPrefab == null)
        {
            return;
        }
        GameObject bullet = Instantiate(bulletPrefab, gunMuzzle.position, gunMuzzle.rotation);
        ItemGunBullet gunBullet = bullet.GetComponent<ItemGunBullet>();
        if (gunBullet != null)
        {
            gunBullet.hitPosition = _endPosition;
            gunBullet.bulletHit = _hit;
        }
        hurtCollider = bullet.GetComponentInChildren<HurtCollider>(true);
        if (hurtCollider != null && physGrabObject != null && physGrabObject.playerGrabbing.Count > 0 && physGrabObject.playerGrabbing[0] != null)
        {
            hurtCollider.playerCausingHurt = physGrabObject.playerGrabbing[0].playerAvatar;
        }
    }
}

// A fired bullet: its hurt collider sits at the hit point for a moment.
public partial class ItemGunBullet
{
    public Vector3 hitPosition;
    public bool bulletHit;
    public float lifetime = 0.2f;
    private HurtCollider hurtCollider;

    private void Start()
    {
        hurtCollider = GetComponentInChildren<HurtCollider>(true);
        if (hurtCollider != null)
        {
            hurtCollider.transform.position = hitPosition;
            hurtCollider.enabled = bulletHit;
        }
    }

    private void Update()
    {
        lifetime -= Time.deltaTime;
        if (lifetime <= 0f)
        {
            Destroy(gameObject);
        }
    }
}

public partial class ItemMelee
{
    public State currentState;
    public bool swingLogicOnly;
    public HurtCollider hurtCollider;
    public float batteryDrainPerHit = 5f;
    private ItemBattery itemBattery;
    private PhysGrabObject physGrabObject;

    // The swing's hitbox is off until the impact state, and each thing it hits wears the battery.
    private void Awake()
    {
        itemBattery = GetComponent<ItemBattery>();
        physGrabObject = GetComponent<PhysGrabObject>();
        if (hurtCollider == null)
        {
            hurtCollider = GetComponentInChildren<HurtCollider>(true);
        }
        if (hurtCollider != null)
        {
            hurtCollider.enabled = currentState == State.Impact;
            hurtCollider.onImpactAny.AddListener(() => SwingHitRPC(true));
        }
    }

    // The holder's grab strength adds to the swing.
    public float MeleeStrengthBonus()
    {
        if (physGrabObject == null || physGrabObject.playerGrabbing.Count == 0 || physGrabObject.playerGrabbing[0] == null)
        {
            return 0f;
        }
        return physGrabObject.playerGrabbing[0].grabStrength;
    }

    [PunRPC]
    public void StateSetRPC(int _state, PhotonMessageInfo _info)
    {
        currentState = (State)_state;
        if (hurtCollider != null)
        {
            hurtCollider.enabled = currentState == State.Impact;
        }
    }

    [PunRPC]
    public void SwingHitRPC(bool _durabilityLoss)
    {
        if (_durabilityLoss && itemBattery != null)
        {
            itemBattery.batteryLife -= batteryDrainPerHit;
            itemBattery.TriggerSmallBatteryDeduction(0.5f);
        }
    }

    [PunRPC]
    public void EnemyOrPVPSwingHitRPC(bool _playerHit)
    {
        if (itemBattery != null)
        {
            itemBattery.batteryLife -= batteryDrainPerHit;
            itemBattery.TriggerSmallBatteryDeduction(0.5f);
        }
    }
}

public partial class ItemCartCannon
{
    public GameObject bulletPrefab;
    public ParticleScriptExplosion particleScriptExplosion;
    public Sound buildup1;
    public Sound soundHit;
}

// The staffs cast when toggled: a cast needs a full battery bar and spends one.
public partial class ItemStaffTorque
{
    private ItemBattery itemBattery;

    private void Start()
    {
        itemBattery = GetComponent<ItemBattery>();
        ItemToggle toggle = GetComponent<ItemToggle>();
        if (toggle != null)
        {
            toggle.onToggle.AddListener(() => CastSpell(true));
        }
    }

    private void CastSpell(bool _launch)
    {
        if (itemBattery == null || itemBattery.batteryLifeInt <= 0)
        {
            return;
        }
        ConsumeAmmo();
    }

    private void ConsumeAmmo()
    {
        itemBattery.RemoveFullBar(1);
    }

    private bool IsBroken()
    {
        return itemBattery == null || itemBattery.batteryLifeInt <= 0;
    }
}

public partial class ItemStaffZeroGravity
{
    private ItemBattery itemBattery;

    private void Start()
    {
        itemBattery = GetComponent<ItemBattery>();
        ItemToggle toggle = GetComponent<ItemToggle>();
        if (toggle != null)
        {
            toggle.onToggle.AddListener(() => CastSpell(true));
        }
    }

    private void CastSpell(bool _launch)
    {
        if (itemBattery == null || itemBattery.batteryLifeInt <= 0)
        {
            return;
        }
        ConsumeAmmo();
    }

    private void ConsumeAmmo()
    {
        itemBattery.RemoveFullBar(1);
    }

    private bool IsBroken()
    {
        return itemBattery == null || itemBattery.batteryLifeInt <= 0;
    }
}

public partial class ItemStaffVoid
{
    private ItemBattery itemBattery;

    private void Start()
    {
        itemBattery = GetComponent<ItemBattery>();
        ItemToggle toggle = GetComponent<ItemToggle>();
        if (toggle != null)
        {
            toggle.onToggle.AddListener(() => CastSpell(true));
        }
    }

    private void CastSpell(bool _launch)
    {
        if (itemBattery == null || itemBattery.batteryLifeInt <= 0)
        {
            return;
        }
        ConsumeAmmo();
    }

    private void ConsumeAmmo()
    {
        itemBattery.RemoveFullBar(1);
    }

    private bool IsBroken()
    {
        return itemBattery == null || itemBattery.batteryLifeInt <= 0;
    }
}

public partial class ValuableWizardStaff
{
    public SemiLaser semiLaser;
}
