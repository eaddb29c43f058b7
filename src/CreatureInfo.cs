/*
 * Shortens the wait before a creature's next target check while a player is near, and keeps small
 * per-creature facts that the patches share. The AI patches record the game's timer before
 * UpdateAI and pass it to AfterUpdate afterwards. AfterUpdate works out whether the game just set
 * a new wait and, if that wait was a vanilla scan wait, may replace it with the configured shorter
 * one. Per-creature state lives in a weak table, so it goes away with the creature. Errors from
 * the patches are logged once and otherwise swallowed.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace AlertCreatures
{
    internal static class CreatureInfo
    {
        // BaseAI keeps its Character private.
        internal static readonly AccessTools.FieldRef<BaseAI, Character> CharacterRef =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

        // Seconds between player distance checks for one creature.
        private const float PlayerCheckInterval = 0.25f;

        // The game computes the timer in single precision and adds/subtracts it back, so the rounding isn't zero.
        private const float TimerTolerance = 0.0001f;

        private static readonly ConditionalWeakTable<BaseAI, State> States = new ConditionalWeakTable<BaseAI, State>();
        private static bool errorReported;

        /// <summary>
        /// Creates the entry on first lookup and reads the prefab name only once, so later calls
        /// are a plain table lookup.
        /// </summary>
        private static State Get(BaseAI ai)
        {
            State state = States.GetOrCreateValue(ai);

            if (state.Name == null)
            {
                state.Name = Utils.GetPrefabName(ai.gameObject);
            }

            return state;
        }

        private class State
        {
            internal string Name;
            /// <summary>
            /// Time.time before which AfterUpdate won't look for players again; it starts at 0, so
            /// the first check happens immediately.
            /// </summary>
            internal float NextPlayerCheck;

            // True while the wait the game last chose between target checks was one of the vanilla scan waits.
            // Starts true so a creature's first update can be shortened before any reset of its
            // timer has been observed.
            internal bool HoldsScanWait = true;
        }

        internal static bool IsExcluded(BaseAI ai)
        {
            return AlertCreaturesPlugin.Excluded.Contains(Get(ai).Name);
        }

        // Reads the creature's Character directly, so this works for AnimalAI as well.
        internal static bool IsTamed(BaseAI ai)
        {
            Character character = CharacterRef(ai);
            return character != null && character.IsTamed();
        }

        // A MonsterAI that would run from players and other creatures while passive, and that the user has asked to leave alone.
        // Anything that alerts the creature ends this.
        internal static bool IsCalm(MonsterAI ai)
        {
            if (!AlertCreaturesPlugin.ModEnabled.Value || !ai.m_fleeIfNotAlerted)
            {
                return false;
            }

            // An empty list means no creature is calm, so the name lookup is skipped.
            if (AlertCreaturesPlugin.Calm.Count == 0)
            {
                return false;
            }

            // Checked on every call, so the creature goes back to vanilla as soon as it is
            // alerted, hunts players or becomes tamed.
            if (ai.IsAlerted() || ai.HuntPlayer() || IsTamed(ai))
            {
                return false;
            }

            return AlertCreaturesPlugin.Calm.Contains(Get(ai).Name);
        }

        /// <summary>
        /// Called right after a BaseAI.UpdateAI ran, to pull the next target scan forward while a player is close.
        /// </summary>
        internal static void AfterUpdate(BaseAI ai, ref float timer, float timerBefore, float deltaTime, ScanSettings untamedSettings, float vanillaNearWait, float vanillaFarWait)
        {
            State state = Get(ai);

            // If the timer is unchanged, or counted down by exactly this update's dt, the game
            // kept its previous wait. Example: before 0.03, dt 0.05 and after 2 fit neither case,
            // so the game has just set a 2 s wait, which matches vanillaNearWait.
            bool unchanged = Mathf.Abs(timer - timerBefore) < TimerTolerance;
            bool advancedByDelta = Mathf.Abs(timer - (timerBefore - deltaTime)) < TimerTolerance;

            if (!unchanged && !advancedByDelta)
            {
                // The game set a new wait this update.
                state.HoldsScanWait = Mathf.Approximately(timer, vanillaNearWait) || Mathf.Approximately(timer, vanillaFarWait);
            }

            if (!AlertCreaturesPlugin.ModEnabled.Value || !state.HoldsScanWait)
            {
                return;
            }

            if (AlertCreaturesPlugin.Excluded.Contains(state.Name))
            {
                return;
            }

            ScanSettings settings = IsTamed(ai) ? AlertCreaturesPlugin.Tamed : untamedSettings;

            if (!settings.Enabled.Value)
            {
                return;
            }

            float shortWait = settings.ScanInterval.Value;

            // Continuing the example with ScanInterval 0.5: the 2 s wait exceeds it, so once the
            // player check is due and a player is in range, the timer becomes 0.5, and on later
            // updates it counts down and returns here.
            if (timer <= shortWait || Time.time < state.NextPlayerCheck)
            {
                return; // Already due soon enough, or players were checked for too recently
            }

            // Set before the check and whatever its result, so each creature looks for players at
            // most every 0.25 s.
            state.NextPlayerCheck = Time.time + PlayerCheckInterval;

            if (PlayerProximity.IsPlayerNear(ai.transform.position, settings.PlayerRange.Value))
            {
                timer = shortWait;
            }
        }

        // On a dedicated server, the connected players' reported positions can count as well.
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

            // Squared distances avoid a square root per peer; a peer exactly at range does not
            // count.
            float squared = range * range;

            foreach (ZNetPeer peer in znet.GetPeers())
            {
                if ((peer.GetRefPos() - position).sqrMagnitude < squared)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The flag is shared by all creatures and both patches, so only the first error is ever
        /// logged.
        /// </summary>
        internal static void Report(Exception error)
        {
            // Logs only the first failure, so a patch that throws every frame cannot flood the
            // log.
            if (errorReported)
            {
                return;
            }

            errorReported = true;
            AlertCreaturesPlugin.Log.LogError("Faster target checks failed and will be skipped where they fail: " + error);
        }
    }

    /// <summary>
    /// Runs around AnimalAI.UpdateAI.
    /// </summary>
    [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
    internal static class AnimalAIScanPatch
    {
        /// <summary>
        /// The ref from this accessor is passed straight to AfterUpdate, so its assignment writes
        /// into the animal's own timer field.
        /// </summary>
        private static readonly AccessTools.FieldRef<AnimalAI, float> Timer =
            AccessTools.FieldRefAccess<AnimalAI, float>("m_updateTargetTimer");

        /// <summary>
        /// Records the timer before UpdateAI, so the postfix can tell whether the game set a new
        /// wait.
        /// </summary>
        private static void Prefix(AnimalAI __instance, out float __state)
        {
            __state = Timer(__instance);
        }

        private static void Postfix(AnimalAI __instance, float dt, bool __result, float __state)
        {
            // A false result from vanilla UpdateAI means the rest of the update was skipped, so
            // the timer is left alone.
            if (!__result)
            {
                return;
            }

            try
            {
                CreatureInfo.AfterUpdate(
                    __instance, ref Timer(__instance), __state, dt,
                    AlertCreaturesPlugin.Animals,
                    VanillaScanWait.AnimalNear, VanillaScanWait.AnimalFar);
            }
            catch (Exception error)
            {
                CreatureInfo.Report(error);
            }
        }
    }
}
