namespace AlertCreatures
{
    /// <summary>
    /// Waits vanilla sets after a target scan, used to recognise a scan reset. If the game changes
    /// these values, shortening stops.
    /// </summary>
    internal static class VanillaScanWait
    {
        internal const float AnimalNear = 2f;
        internal const float AnimalFar = 10f;
        internal const float MonsterNear = 2f;
        internal const float MonsterFar = 6f;
    }
}
