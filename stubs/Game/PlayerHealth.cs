// Stand-in for the game's player health: hurt, heal, death at zero, and the saved health of the run.
using Photon.Pun;
using UnityEngine;

public partial class PlayerHealth
{
    public PhotonView photonView;
    public int health = 100;
    public int maxHealth = 100;
    public bool healthSet;
    public bool godMode;
    // Hurt is ignored while either timer runs.
    private float invincibleTimer;
    private float playerInvincibleTimer;
    private PlayerAvatar playerAvatar;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerAvatar = GetComponent<PlayerAvatar>();
    }

    // Maximum health grows 20 per health upgrade level; the health saved for the run carries over.
    private void Start()
    {
        string steamID = playerAvatar != null ? playerAvatar.steamID : null;
        StatsManager stats = StatsManager.instance;
        if (stats != null && !string.IsNullOrEmpty(steamID))
        {
            maxHealth = 100 + 20 * StatsManager.Level(stats.playerUpgradeHealth, steamID);
            int saved = StatsManager.Level(stats.playerHealth, steamID);
            health = saved > 0 ? Mathf.Min(saved, maxHealth) : maxHealth;
        }
        healthSet = true;
    }

    private void Update()
    {
        if (invincibleTimer > 0f) invincibleTimer -= Time.deltaTime;
        if (playerInvincibleTimer > 0f) playerInvincibleTimer -= Time.deltaTime;
    }

    // A hit with saving grace leaves a player above 1 health alive at 1.
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool healthTransfer = false)
    {
        if (damage <= 0 || godMode || invincibleTimer > 0f || playerInvincibleTimer > 0f) return;
        if (playerAvatar != null && playerAvatar.deadSet) return;
        int before = health;
        health -= damage;
        if (health <= 0 && savingGrace && before > 1) health = 1;
        if (health > 0) return;
        health = 0;
        if (playerAvatar != null) playerAvatar.PlayerDeath(enemyIndex);
    }

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1, bool healthTransfer = false)
    {
        Hurt(damage, savingGrace, enemyIndex, healthTransfer);
    }

    // Being hurt hard freezes the player's input for a moment.
    public void HurtFreezeOverride(float time)
    {
        PlayerController controller = PlayerController.instance;
        if (controller != null && playerAvatar != null && controller.playerAvatarScript == playerAvatar)
        {
            controller.InputDisableTimer = Mathf.Max(controller.InputDisableTimer, time);
        }
    }

    public void Heal(int healAmount, bool effect)
    {
        if (healAmount <= 0 || (playerAvatar != null && playerAvatar.deadSet)) return;
        health = Mathf.Min(maxHealth, health + healAmount);
    }

    public void HealOther(int healAmount, bool effect)
    {
        Heal(healAmount, effect);
    }

    [PunRPC]
    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool updateMax, PhotonMessageInfo _info = default)
    {
        maxHealth = healthMax;
        health = Mathf.Min(healthNew, healthMax);
    }
}
