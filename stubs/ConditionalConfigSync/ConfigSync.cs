/*
 * Stand-in for the optional ConditionalConfigSync library, with the members the plug-in calls. It
 * sends nothing over a network: it keeps what each instance is handed, where the host or a test
 * can read it.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    public enum ConfigSyncMode
    {
        Shared
    }

    public class ConfigSync
    {
        // Every instance made so far, in the order they were made.
        public static readonly List<ConfigSync> Instances = new List<ConfigSync>();

        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;
        public ConfigEntryBase LockingEntry;
        public readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();

        public ConfigSync(string name)
        {
            Name = name;
            Instances.Add(this);
        }

        public void AddLockingConfigEntry<T>(ConfigEntry<T> entry)
        {
            LockingEntry = entry;
        }

        public void AddConfigEntry<T>(ConfigEntry<T> entry, ConfigSyncMode mode)
        {
            Entries.Add(entry);
        }
    }
}
