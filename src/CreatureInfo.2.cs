using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace AlertCreatures
{
    // What the patches remember about one creature.
    internal static class CreatureInfo
    {
        private const float PlayerCheckInterval = 0.25f;
        /// <summary>
        /// Timer comparisons use a tolerance because float subtraction rarely returns the exact
        /// expected value.
        /// </summary>
        private const float TimerTolerance = 0.0001f;

        private static readonly ConditionalWeakTable<BaseAI, State> States = new ConditionalWeakTable<BaseAI, State>();
        private static readonly AccessTools.FieldRef<BaseAI, Character> CharacterRef = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

        private static bool errorReported;

        private class State
        {
            internal string Name;
            internal float NextPlayerCheck;
            /// <summary>
            /// Starts true so a creature's first update can be shortened before any reset of its
            /// timer has been observed.
            /// </summary>
            internal bool HoldsScanWait = true;
        }

        private static State Get(BaseAI ai)
        {
            State state = States.GetOrCreateValue(ai);
            // The prefab name is looked up once per creature and then cached.
            if (state.Name == null)
            {
                state.Name = Utils.GetPrefabName(ai.gameObject);
            }
            return state;
        }

        internal static bool IsTamed(BaseAI ai)
        {
            Character character = CharacterRef(ai);
            return character != null && character.IsTamed();
        }

        /// <summary>
        /// True only for a wild, passive creature that would flee and whose prefab is listed in
        /// CalmWhilePassive.
        /// </summary>
        internal static bool IsCalm(MonsterAI ai)
        {
            if (!AlertCreaturesPlugin.ModEnabled.Value
                || !ai.m_fleeIfNotAlerted
                || AlertCreaturesPlugin.Calm.Count == 0)
            {
                return false;
            }
            if (ai.IsAlerted() || ai.HuntPlayer() || IsTamed(ai))
            {
                return false;
            }
            return AlertCreaturesPlugin.Calm.Contains(Get(ai).Name);
        }

        // Shortens the scan wait only.
        internal static void AfterUpdate(
            BaseAI ai,
            ref float timer,
            float timerBefore,
            float deltaTime,
            ScanSettings untamedSettings,
            float vanillaNearWait,
            float vanillaFarWait)
        {
            State state = Get(ai);
            // A timer that neither stayed put nor dropped by exactly dt was reset by vanilla this
            // frame. Only then is HoldsScanWait re-learnt: it is true only if the new value is one
            // of the two vanilla scan waits.
            bool held = Mathf.Abs(timer - timerBefore) < TimerTolerance;
            bool counted = Mathf.Abs(timer - (timerBefore - deltaTime)) < TimerTolerance;
            if (!held && !counted)
            {
                state.HoldsScanWait = Mathf.Approximately(timer, vanillaNearWait)
                    || Mathf.Approximately(timer, vanillaFarWait);
            }

            if (!AlertCreaturesPlugin.ModEnabled.Value
                || !state.HoldsScanWait
                || AlertCreaturesPlugin.Excluded.Contains(state.Name))
            {
                return;
            }

            ScanSettings settings = IsTamed(ai) ? AlertCreaturesPlugin.Tamed : untamedSettings;
            if (!settings.Enabled.Value)
            {
                return;
            }

            float fastInterval = settings.ScanInterval.Value;
            // Already at or below the fast wait, so nothing to gain. Player checks are also
            // throttled to one every 0.25 s per creature. Example: with the default 0.5 s setting,
            // a fresh 6 s wait drops to 0.5 s once a player is found within 25 m.
            if (timer <= fastInterval || Time.time < state.NextPlayerCheck)
            {
                return;
            }
            state.NextPlayerCheck = Time.time + PlayerCheckInterval;

            if (IsPlayerNear(ai.transform.position, settings.PlayerRange.Value))
            {
                timer = fastInterval;
            }
        }

        private static bool IsPlayerNear(Vector3 position, float range)
        {
            // Covers player characters loaded on this machine; peers are asked only on a dedicated
            // server.
            if (Player.IsPlayerInRange(position, range))
            {
                return true;
            }

            ZNet network = ZNet.instance;
            if (network == null || !network.IsDedicated() || !AlertCreaturesPlugin.UsePeerPositions.Value)
            {
                return false;
            }

            // On a dedicated server, also ask where each connected player reported being.
            float rangeSqr = range * range;
            foreach (ZNetPeer peer in network.GetPeers())
            {
                // Squared distances avoid a square root per peer; strictly less than the range
                // counts as near.
                if ((peer.GetRefPos() - position).sqrMagnitude < rangeSqr)
                {
                    return true;
                }
            }
            return false;
        }

        internal static void Report(System.Exception error)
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

    [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
    internal static class AnimalAIScanPatch
    {
        private static readonly AccessTools.FieldRef<AnimalAI, float> Timer =
            AccessTools.FieldRefAccess<AnimalAI, float>("m_updateTargetTimer");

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
                // __state holds the timer before vanilla ran, which lets AfterUpdate tell a
                // countdown from a reset.
                CreatureInfo.AfterUpdate(
                    __instance, ref Timer(__instance), __state, dt,
                    AlertCreaturesPlugin.Animals,
                    VanillaScanWait.AnimalNear, VanillaScanWait.AnimalFar);
            }
            catch (System.Exception error)
            {
                CreatureInfo.Report(error);
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class MonsterAIScanPatch
    {
        private static readonly AccessTools.FieldRef<MonsterAI, float> Timer =
            AccessTools.FieldRefAccess<MonsterAI, float>("m_updateTargetTimer");

        private static void Prefix(MonsterAI __instance, out float __state)
        {
            __state = Timer(__instance);
        }

        private static void Postfix(MonsterAI __instance, float dt, bool __result, float __state)
        {
            // Sleeping monsters keep their vanilla wake-up timing.
            if (!__result || __instance.IsSleeping())
            {
                return;
            }
            try
            {
                CreatureInfo.AfterUpdate(
                    __instance, ref Timer(__instance), __state, dt,
                    AlertCreaturesPlugin.Enemies,
                    VanillaScanWait.MonsterNear, VanillaScanWait.MonsterFar);
            }
            catch (System.Exception error)
            {
                CreatureInfo.Report(error);
            }
        }
    }

    [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
    internal static class CalmWhilePassivePatch
    {
        private static void Postfix(BaseAI __instance, ref Character __result)
        {
            if (__result == null || !(__instance is MonsterAI monster))
            {
                return;
            }
            // A calm creature still reacts to an enemy inside its alert range; only enemies
            // further away are hidden from it.
            if (CreatureInfo.IsCalm(monster) && !WithinAlertRange(monster, __result))
            {
                __result = null;
            }
        }

        private static bool WithinAlertRange(MonsterAI monster, Character enemy)
        {
            // Measured to the enemy's edge rather than its centre, so larger characters count as
            // nearer.
            return Vector3.Distance(enemy.transform.position, monster.transform.position) - enemy.GetRadius()
                <= monster.m_alertRange;
        }
    }
}
