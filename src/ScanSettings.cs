/*
 * Holds three BepInEx config entries: an enable flag, a player range and a scan interval.
 */
using BepInEx.Configuration;

namespace AlertCreatures
{
    internal class ScanSettings
    {
        internal ConfigEntry<bool> Enabled;
        internal ConfigEntry<float> PlayerRange;
        internal ConfigEntry<float> ScanInterval;
    }
}
