// Stand-in for the game's area effects, lasers and explosions.
using Photon.Pun;
using UnityEngine;

public partial class SemiAreaOfEffect
{
    private GameObject semiAffectPrefab;
    private float affectTimeMin = 5f;
    private float affectTimeMax = 10f;
}

public partial class SemiAffect
{
    public Vector3 direction;
    public Vector3 positionOfOriginalAreaOfEffect;
    private bool staffFeedback;
    private PhysGrabObject targetPhysGrabObject;

    public void SetupSingleplayer(Transform _targetTransform, PhysGrabObject _physGrabObject, float _time, PlayerAvatar _playerAvatar)
    {
    }

    [PunRPC]
    public void Setup(int _playerViewID, float _time)
    {
    }
}

public partial class SemiLaser
{
    private Vector3 startPosition;
    private Vector3 endPosition;

    public void LaserActive(Vector3 _startPosition, Vector3 _endPosition, bool _isHitting)
    {
    }
}

public partial class ParticlePrefabExplosion
{
    public HurtCollider HurtCollider;
    public float explosionSize = 1f;
    public bool onlyParticleEffect;
    public bool SkipHurtColliderSetup;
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

public class SemiAffectExploding : MonoBehaviour
{
    public void TargetResolve()
    {
    }
}
