/*
 * Runs after the game's enemy search for MonsterAI creatures. While a calm creature's found enemy
 * lies outside its alert range, the result is replaced with null, so for that search it has no
 * enemy at all.
 */
using HarmonyLib;
using UnityEngine;

namespace AlertCreatures
{
    /// <summary>
    /// BaseAI.FindEnemy decides who a MonsterAI targets. A creature told to stay calm while passive doesn't take
    /// anyone beyond its alert range as an enemy.
    /// </summary>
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

        // Measured to the enemy's edge rather than its centre.
        private static bool WithinAlertRange(MonsterAI monster, Character enemy)
        {
            // The edge is inclusive and the radius is subtracted: with an alert range of 9, an
            // enemy 9.4 m away with radius 0.5 gives 8.9, so it stays an enemy.
            return Vector3.Distance(enemy.transform.position, monster.transform.position) - enemy.GetRadius() <= monster.m_alertRange;
        }
    }
}
