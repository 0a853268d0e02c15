/*
 * Looks up players by PhotonView id, maps a player back to an id, and shuffles lists in place.
 */
using System.Collections.Generic;
using UnityEngine;

namespace REPO.Him;

/// <summary>Small shared lookups. No state.</summary>
internal static class HimUtil
{
    /// <summary>The player with the given PhotonView id; 0 means the local player.</summary>
    internal static PlayerAvatar FindPlayerByViewId(int viewId)
    {
        if (viewId == 0)
            return SemiFunc.PlayerAvatarLocal();

        List<PlayerAvatar> players = SemiFunc.PlayerGetList();
        if (players == null)
            return null;

        for (int i = 0; i < players.Count; i++)
        {
            PlayerAvatar p = players[i];
            // Entries that are null or have no PhotonView are skipped.
            if (p == null || p.photonView == null)
                continue;
            if (p.photonView.ViewID == viewId)
                return p;
        }

        return null;
    }

    internal static int ViewIdOf(PlayerAvatar player)
    {
        // Returns 0, the same value FindPlayerByViewId treats as the local player.
        if (player == null || player.photonView == null)
            return 0;
        return player.photonView.ViewID;
    }

    internal static void Shuffle<T>(IList<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            // The integer Random.Range excludes its upper bound, so i + 1 lets j equal i. For a
            // 3-item list, i = 2 picks j from 0 to 2 and i = 1 picks j from 0 to 1.
            int j = Random.Range(0, i + 1);
            T t = list[i];
            list[i] = list[j];
            list[j] = t;
        }
    }
}
