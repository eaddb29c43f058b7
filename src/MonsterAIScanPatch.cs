/*
 * Captures a MonsterAI's target timer, target and sense timer before UpdateAI runs. After UpdateAI
 * it applies target focus and then the faster scan timing, both using those captured values. Both
 * steps are skipped when UpdateAI returned false or the creature is asleep, and an exception in
 * either is reported once without breaking the game's update.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace AlertCreatures
{
    /// <summary>
    /// Runs around MonsterAI.UpdateAI.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class MonsterAIScanPatch
    {
        private static readonly AccessTools.FieldRef<MonsterAI, float> Timer =
            AccessTools.FieldRefAccess<MonsterAI, float>("m_updateTargetTimer");

        private static readonly AccessTools.FieldRef<MonsterAI, float> SinceSensed =
            AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceSensedTargetCreature");

        // What the prefix saw before UpdateAI ran.
        internal struct Before
        {
            internal float Timer;
            internal Character Target;
            internal float SinceSensed;
        }

        private static void Prefix(MonsterAI __instance, out Before __state)
        {
            __state = new Before
            {
                Timer = Timer(__instance),
                Target = TargetFocus.TargetRef(__instance),
                SinceSensed = SinceSensed(__instance)
            };
        }

        private static void Postfix(MonsterAI __instance, float dt, bool __result, Before __state)
        {
            // Sleeping monsters keep their vanilla wake-up timing.
            if (!__result || __instance.IsSleeping())
            {
                return;
            }

            try
            {
                TargetFocus.Keep(__instance, __state.Target, __state.SinceSensed);
                // Shares the try block with Keep, so if Keep throws, this call is skipped for that
                // update too.
                CreatureInfo.AfterUpdate(
                    __instance, ref Timer(__instance), __state.Timer, dt,
                    AlertCreaturesPlugin.Enemies,
                    VanillaScanWait.MonsterNear, VanillaScanWait.MonsterFar);
            }
            catch (Exception error)
            {
                CreatureInfo.Report(error);
            }
        }
    }
}
