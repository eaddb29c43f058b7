/*
 * Stops a MonsterAI from dropping the target it is already after for one that is only slightly
 * closer. The damage patch stores the latest attacker and hit time for each creature. After each
 * UpdateAI, MonsterAIScanPatch calls Keep with the target and sense timer the creature had before,
 * so Keep can weigh them against the game's new pick and put the old target back.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace AlertCreatures
{
    /// <summary>
    /// After MonsterAI.UpdateAI, if a creature was already after something it sensed recently, it goes back to it
    /// unless another enemy is meaningfully closer, or the one it has is the one that last hit it. Without this,
    /// a creature between two enemies can keep turning between them without ever attacking.
    /// </summary>
    internal static class TargetFocus
    {
        // Seconds since the previous target was last sensed within which it is still kept.
        private const float SenseGrace = 2f;

        // MonsterAI's private target field, also read by the timer patch.
        internal static readonly AccessTools.FieldRef<MonsterAI, Character> TargetRef =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        private static readonly AccessTools.FieldRef<MonsterAI, float> SinceSensedRef =
            AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceSensedTargetCreature");

        /// <summary>
        /// Holds only the latest attacker for each creature; a new hit replaces it.
        /// </summary>
        private static readonly ConditionalWeakTable<BaseAI, Memory> Memories = new ConditionalWeakTable<BaseAI, Memory>();

        internal static void Hit(BaseAI ai, Character attacker)
        {
            if (attacker == null)
            {
                return;
            }

            Memory memory = Memories.GetOrCreateValue(ai);
            memory.Attacker = attacker;
            memory.HitAt = Time.time;
        }

        private static bool RecentlyHitBy(BaseAI ai, Character enemy)
        {
            Memory memory;

            // The comparison is strict, so a KeepAttackerSeconds of 0 never counts anyone as a
            // recent attacker; before any hit, HitAt is negative infinity and this check is false.
            return Memories.TryGetValue(ai, out memory)
                && memory.Attacker == enemy
                && Time.time - memory.HitAt < AlertCreaturesPlugin.KeepAttackerSeconds.Value;
        }

        // Puts the previous target back if the newly picked one isn't clearly closer.
        internal static void Keep(MonsterAI ai, Character before, float beforeSinceSensed)
        {
            if (!AlertCreaturesPlugin.ModEnabled.Value || !AlertCreaturesPlugin.FocusEnabled.Value)
            {
                return;
            }

            Character picked = TargetRef(ai);

            if (before == null || picked == null || picked == before)
            {
                return;
            }

            // Each of these lets the game's switch stand: a dead or long-unsensed old target is
            // not held on to, and a fresh attacker wins over focus.
            if (before.IsDead() || beforeSinceSensed > SenseGrace || RecentlyHitBy(ai, picked))
            {
                return;
            }

            Character self = CreatureInfo.CharacterRef(ai);

            if (self == null || !BaseAI.IsEnemy(self, before) || CreatureInfo.IsExcluded(ai))
            {
                return;
            }

            bool attacker = RecentlyHitBy(ai, before);
            // Example with SwitchMargin 3: an old target 10 m away with radius 0.5 reaches 9.5,
            // and a new pick at 7 m with radius 0.5 reaches 6.5. A gap of 3 is not more than 3, so
            // the old target is restored; at 6 m the gap is 4 and the switch stands.
            bool farther = Reach(ai, before) - Reach(ai, picked) > AlertCreaturesPlugin.SwitchMargin.Value;

            if (attacker || !farther)
            {
                TargetRef(ai) = before;
                // The sense timer goes back with the target, so on later updates the SenseGrace
                // check still measures from when the old target was last sensed.
                SinceSensedRef(ai) = beforeSinceSensed;
            }
        }

        // Distance to the enemy's edge rather than its centre.
        private static float Reach(BaseAI ai, Character enemy)
        {
            // Negative when the creature stands inside the enemy's radius.
            return Vector3.Distance(enemy.transform.position, ai.transform.position) - enemy.GetRadius();
        }

        private class Memory
        {
            internal Character Attacker;
            internal float HitAt = float.NegativeInfinity;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "OnDamaged")]
    internal static class TargetFocusHitPatch
    {
        /// <summary>
        /// __1 is OnDamaged's second argument, which is recorded as the attacker; Hit ignores null.
        /// </summary>
        private static void Postfix(MonsterAI __instance, Character __1)
        {
            TargetFocus.Hit(__instance, __1);
        }
    }
}
