// Stand-in for the game's weapons: guns, melee weapons, the cart cannon and the wizard staffs.
using Photon.Pun;
using UnityEngine;

public partial class ItemGun
{
    public PhotonView photonView;
    public HurtCollider hurtCollider;
    private GameObject bulletPrefab;

    [PunRPC]
    public void ShootRPC(PhotonMessageInfo _info)
    {
    }

    [PunRPC]
    public void ShootBulletRPC(Vector3 _endPosition, bool _hit, PhotonMessageInfo _info)
    {
    }
}

public partial class ItemGunBullet
{
}

public partial class ItemMelee
{
    public State currentState;
    public bool swingLogicOnly;
    private ItemBattery itemBattery;

    public float MeleeStrengthBonus()
    {
        return 0f;
    }

    [PunRPC]
    public void StateSetRPC(int _state, PhotonMessageInfo _info)
    {
    }

    [PunRPC]
    public void SwingHitRPC(bool _durabilityLoss)
    {
    }

    [PunRPC]
    public void EnemyOrPVPSwingHitRPC(bool _playerHit)
    {
    }
}

public partial class ItemCartCannon
{
    public GameObject bulletPrefab;
    public ParticleScriptExplosion particleScriptExplosion;
    public Sound buildup1;
    public Sound soundHit;
}

public partial class ItemStaffTorque
{
    private void CastSpell(bool _launch)
    {
    }

    private void ConsumeAmmo()
    {
    }

    private bool IsBroken()
    {
        return false;
    }
}

public partial class ItemStaffZeroGravity
{
    private void CastSpell(bool _launch)
    {
    }

    private void ConsumeAmmo()
    {
    }

    private bool IsBroken()
    {
        return false;
    }
}

public partial class ItemStaffVoid
{
    private void CastSpell(bool _launch)
    {
    }

    private void ConsumeAmmo()
    {
    }

    private bool IsBroken()
    {
        return false;
    }
}

public partial class ValuableWizardStaff
{
    public SemiLaser semiLaser;
}
