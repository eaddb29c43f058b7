using UnityEngine;

namespace AlertCreatures;

/// <summary>
/// Dedicated-server tick proximity: vanilla Player.IsPlayerInRange is unreliable there,
/// so peer ref positions from ZNet are checked as well.
/// </summary>
internal static class PlayerProximity
{
    internal static bool IsPlayerNear(Vector3 position, float range)
    {
        if (Player.IsPlayerInRange(position, range))
        {
            return true;
        }

        ZNet znet = ZNet.instance;
        // Peer positions are consulted only on a dedicated server with the setting enabled;
        // otherwise the vanilla result stands.
        if (znet == null || !znet.IsDedicated() || !AlertCreaturesPlugin.UsePeerPositions.Value)
        {
            return false;
        }

        float rangeSq = range * range;
        foreach (ZNetPeer peer in znet.GetPeers())
        {
            // Null peers are skipped rather than ending the search.
            if (peer == null)
            {
                continue;
            }

            // Squared distances avoid a square root; the test is strict, so a peer exactly at
            // range does not count. Example: range 10 gives rangeSq 100.
            if ((peer.GetRefPos() - position).sqrMagnitude < rangeSq)
            {
                return true;
            }
        }

        return false;
    }
}
