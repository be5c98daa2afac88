// Stand-in for the game's enemy vision: a coroutine that counts how often each player is seen.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class EnemyVision
{
    public Enemy enemy;
    public Transform VisionTransform;
    public float VisionDistance = 20f;
    public float VisionDistanceClose = 3.5f;
    public int VisionsToTrigger = 4;

    // Passes in a row each player has been seen, keyed by the player's view id.
    public Dictionary<int, int> VisionsTriggered = new Dictionary<int, int>();
    public Dictionary<int, bool> VisionTriggered = new Dictionary<int, bool>();

    private void Start()
    {
        StartCoroutine(Vision());
    }

    public IEnumerator Vision()
    {
        while (true)
        {
            if (isActiveAndEnabled)
            {
                Vector3 eye = VisionTransform != null ? VisionTransform.position : transform.position;
                foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
                {
                    if (player == null || player.isDisabled || player.photonView == null)
                    {
                        continue;
                    }
                    Vector3 target = player.PlayerVisionTarget != null
                        ? player.PlayerVisionTarget.VisionTransform.position
                        : player.transform.position;
                    float distance = Vector3.Distance(eye, target);
                    int playerID = player.photonView.ViewID;
                    bool culled = distance > VisionDistance
                        || Physics.Linecast(eye, target, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
                    bool playerNear = distance <= VisionDistanceClose;
                    if (culled && !playerNear)
                    {
                        VisionsTriggered[playerID] = 0;
                        continue;
                    }
                    if (!VisionsTriggered.ContainsKey(playerID))
                    {
                        VisionsTriggered[playerID] = 0;
                    }
                    VisionTrigger(playerID, player, culled, playerNear);
                    VisionsTriggered[playerID]++;
                }
            }
            yield return null;
        }
    }

    // The player counts as noticed once seen in enough passes in a row.
    public void VisionTrigger(int playerID, PlayerAvatar player, bool culled, bool playerNear)
    {
        VisionTriggered[playerID] = playerNear || VisionsTriggered[playerID] >= VisionsToTrigger;
    }
}
