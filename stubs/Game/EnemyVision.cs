// Stand-in for the game's enemy vision: a coroutine that counts how often each player is seen.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class EnemyVision
{
    public Enemy enemy;
    public Dictionary<int, int> VisionsTriggered = new Dictionary<int, int>();

    public IEnumerator Vision()
    {
        yield break;
    }

    public void VisionTrigger(int playerID, PlayerAvatar player, bool culled, bool playerNear)
    {
    }
}
