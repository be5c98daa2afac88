// Stand-in for the game's player tumble body: tumbling, the tumble launch upgrade and tumble stuns.
using Photon.Pun;
using UnityEngine;

public partial class PlayerTumble
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public Collider[] colliders;
    public bool isTumbling;
    public int tumbleLaunch;
    public float impactHurtTimer;
    public int impactHurtDamage;

    private PhotonView photonView;
    // Launch speed per tumble launch level.
    private float tumbleLaunchForce = 4f;
    private float tumbleOverrideTimer;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
        colliders = GetComponentsInChildren<Collider>(true);
        if (playerAvatar == null) playerAvatar = GetComponentInParent<PlayerAvatar>();
    }

    private void Start()
    {
        StatsManager stats = StatsManager.instance;
        if (stats != null && playerAvatar != null && !string.IsNullOrEmpty(playerAvatar.steamID))
        {
            tumbleLaunch = StatsManager.Level(stats.playerUpgradeLaunch, playerAvatar.steamID);
        }
    }

    private void Update()
    {
        if (tumbleOverrideTimer <= 0f) return;
        tumbleOverrideTimer -= Time.deltaTime;
        if (tumbleOverrideTimer <= 0f) TumbleSet(false, false);
    }

    // A tumble the player starts with the launch upgrade throws the body forward.
    public void TumbleSet(bool _isTumbling, bool _playerInput, bool _reset = false)
    {
        if (isTumbling == _isTumbling && !_reset) return;
        bool launch = _isTumbling && _playerInput && tumbleLaunch > 0;
        if (SemiFunc.IsMultiplayer() && photonView != null)
        {
            photonView.RPC(nameof(TumbleSetRPC), RpcTarget.All, _isTumbling, launch);
        }
        else
        {
            TumbleSetRPC(_isTumbling, launch, new PhotonMessageInfo());
        }
    }

    [PunRPC]
    public void TumbleSetRPC(bool _isTumbling, bool _launch, PhotonMessageInfo _info = default)
    {
        isTumbling = _isTumbling;
        if (playerAvatar != null) playerAvatar.isTumbling = _isTumbling;
        foreach (Collider collider in colliders) collider.enabled = _isTumbling;
        if (physGrabObject != null && physGrabObject.rb != null) physGrabObject.rb.isKinematic = !_isTumbling;
        if (!_launch || physGrabObject == null || physGrabObject.rb == null || playerAvatar == null) return;
        Vector3 direction = playerAvatar.transform.forward + Vector3.up * 0.5f;
        physGrabObject.rb.velocity = direction * (tumbleLaunchForce * (float)tumbleLaunch);
    }

    // A stun keeps the player tumbling for the given time.
    [PunRPC]
    public void TumbleStunTimeRPC(float _time)
    {
        tumbleOverrideTimer = Mathf.Max(tumbleOverrideTimer, _time);
        TumbleSetRPC(true, false);
    }
}
