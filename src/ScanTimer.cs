using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace AlertCreatures;

/// <summary>
/// Shortens a creature's idle AI wait while a player is within range.
/// </summary>
internal static class ScanTimer
{
    /// <summary>
    /// Weak keys let state vanish with its creature.
    /// </summary>
    private static readonly ConditionalWeakTable<BaseAI, State> States = new();

    /// <summary>
    /// Marks a freshly assigned wait as a scan wait when it equals one of the vanilla
    /// idle intervals, and caps such a wait at the configured scan interval.
    /// </summary>
    internal static void AfterUpdate(BaseAI ai, ref float timer, float before, ScanSettings untamed, float vanillaNear, float vanillaFar)
    {
        State state = States.GetOrCreateValue(ai);
        // Only a rise means the game assigned a new wait; while it counts down, the earlier
        // classification stands.
        if (timer > before)
        {
            state.HoldsScanWait = Mathf.Approximately(timer, vanillaNear)
                || Mathf.Approximately(timer, vanillaFar);
        }
        if (!AlertCreaturesPlugin.ModEnabled.Value || !state.HoldsScanWait)
        {
            return;
        }

        // Re-checks the prefab name only when the excluded list has changed, not every update.
        if (state.ExcludedVersion != AlertCreaturesPlugin.ExcludedVersion)
        {
            state.ExcludedVersion = AlertCreaturesPlugin.ExcludedVersion;
            state.IsExcluded = AlertCreaturesPlugin.Excluded.Contains(Utils.GetPrefabName(ai.gameObject));
        }
        if (state.IsExcluded)
        {
            return;
        }

        Character character = CharacterRef(ai);
        ScanSettings settings = character != null && character.IsTamed()
            ? AlertCreaturesPlugin.Tamed
            : untamed;
        if (!settings.Enabled.Value)
        {
            return;
        }

        float scanInterval = settings.ScanInterval.Value;
        // Only ever lowers the wait; a scan interval above the current wait leaves it untouched.
        if (timer > scanInterval && IsPlayerNear(ai.transform.position, settings.PlayerRange.Value))
        {
            timer = scanInterval;
        }
    }

    /// <summary>
    /// Local player always; remote peer positions only on dedicated servers when the
    /// option is on.
    /// </summary>
    private static bool IsPlayerNear(Vector3 position, float range)
    {
        if (Player.IsPlayerInRange(position, range))
        {
            return true;
        }

        ZNet znet = ZNet.instance;
        if (znet == null || !znet.IsDedicated() || !AlertCreaturesPlugin.UsePeerPositions.Value)
        {
            return false;
        }

        // Compares squared distances to skip a square root, e.g. range 20 gives 400.
        float range2 = range * range;
        foreach (ZNetPeer peer in znet.GetPeers())
        {
            if ((peer.GetRefPos() - position).sqrMagnitude < range2)
            {
                return true;
            }
        }
        return false;
    }

    private static readonly AccessTools.FieldRef<BaseAI, Character> CharacterRef =
        AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

    private class State
    {
        internal bool IsExcluded;
        /// <summary>
        /// Starts true so a wait already running when the creature is first seen counts as a scan
        /// wait until the next fresh assignment.
        /// </summary>
        internal bool HoldsScanWait = true;
        /// <summary>
        /// -1 never matches the plugin's version, forcing the exclusion lookup on first use.
        /// </summary>
        internal int ExcludedVersion = -1;
    }
}
