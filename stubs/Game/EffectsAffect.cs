// Stand-in for the game's area effects, lasers and explosions.
using Photon.Pun;
using UnityEngine;

// An area effect: what it affects gets a copy of the affect prefab for a time between the two bounds.
public partial class SemiAreaOfEffect
{
    public GameObject semiAffectPrefab;
    public float affectTimeMin = 5f;
    public float affectTimeMax = 10f;
}

// An effect on one target for a time: the target floats without gravity until it ends.
public partial class SemiAffect
{
    public Vector3 direction;
    public Vector3 positionOfOriginalAreaOfEffect;
    public PhysGrabObject targetPhysGrabObject;
    private bool staffFeedback;
    private float timer;

    public void SetupSingleplayer(Transform _targetTransform, PhysGrabObject _physGrabObject, float _time, PlayerAvatar _playerAvatar)
    {
        targetPhysGrabObject = _physGrabObject;
        timer = _time;
        if (targetPhysGrabObject != null)
        {
            targetPhysGrabObject.rb.useGravity = false;
        }
    }

    [PunRPC]
    public void Setup(int _playerViewID, float _time)
    {
        PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(_playerViewID);
        if (player != null)
        {
            SetupSingleplayer(player.transform, player.tumble != null ? player.tumble.physGrabObject : null, _time, player);
        }
    }

    private void Update()
    {
        if (timer <= 0f)
        {
            return;
        }
        timer -= Time.deltaTime;
        if (timer <= 0f)
        {
            if (targetPhysGrabObject != null)
            {
                targetPhysGrabObject.rb.useGravity = true;
            }
            Destroy(gameObject);
        }
    }
}

public class SemiAffectExploding : MonoBehaviour
{
    // The affected object blows apart.
    public void TargetResolve()
    {
        SemiAffect affect = GetComponent<SemiAffect>();
        if (affect != null && affect.targetPhysGrabObject != null)
        {
            affect.targetPhysGrabObject.DestroyPhysGrabObject();
        }
    }
}

// A beam from a start to an end point; its hurt collider, a capsule, runs along the beam between them.
public partial class SemiLaser
{
    private Vector3 startPosition;

    public void LaserActive(Vector3 _startPosition, Vector3 _endPosition, bool _isHitting)
    {
        startPosition = _startPosition;
        HurtCollider hurtCollider = GetComponentInChildren<HurtCollider>(true);
        if (hurtCollider == null)
        {
            return;
        }
        Vector3 beam = _endPosition - _startPosition;
        hurtCollider.transform.position = (_startPosition + _endPosition) * 0.5f;
        if (beam != Vector3.zero)
        {
            hurtCollider.transform.rotation = Quaternion.LookRotation(beam);
        }
        CapsuleCollider capsule = hurtCollider.GetComponent<CapsuleCollider>();
        if (capsule != null)
        {
            capsule.height = beam.magnitude + 2f * capsule.radius;
        }
    }
}

public partial class ParticlePrefabExplosion
{
    public HurtCollider HurtCollider;
    public float explosionSize = 1f;
    public bool onlyParticleEffect;
    public bool SkipHurtColliderSetup;

    private void Start()
    {
        if (HurtCollider == null)
        {
            return;
        }
        if (onlyParticleEffect)
        {
            HurtCollider.gameObject.SetActive(false);
        }
        else if (!SkipHurtColliderSetup)
        {
            HurtCollider.transform.localScale = Vector3.one * explosionSize;
        }
    }
}

public class ParticleScriptExplosion : MonoBehaviour
{
    public ExplosionPreset explosionPreset;
}

public class ExplosionPreset : ScriptableObject
{
    public Sound explosionSoundMedium;
    public Sound explosionSoundBig;
}

public partial class MuseumLaserLogic
{
    public Transform laserBall1Transform;
}
