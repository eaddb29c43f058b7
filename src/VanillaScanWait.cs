/*
 * Vanilla target-check waits in seconds; the AI patches pass the same values to AfterUpdate to
 * recognise a freshly set scan wait.
 */
namespace AlertCreatures
{
    /// <summary>
    /// Waits vanilla sets after a target scan, used to recognise a scan reset. If the game changes
    /// these values, shortening stops.
    /// </summary>
    internal static class VanillaScanWait
    {
        // MonsterAI, with a player close.
        internal const float MonsterNear = 2f;

        // AnimalAI, with a creature or player within 32 m.
        internal const float AnimalNear = 2f;

        // AnimalAI otherwise.
        internal const float AnimalFar = 10f;

        // MonsterAI otherwise.
        internal const float MonsterFar = 6f;
    }
}
