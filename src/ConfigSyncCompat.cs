/*
 * Keeps every call into ConditionalConfigSync inside this class, so that the rest of the mod never
 * names the library's types. Initialize has to run before the other two methods, because they cast
 * the object it stores and would fail while it is still null.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using ConditionalConfigSync;

namespace AlertCreatures
{
    internal static class ConfigSyncCompat
    {
        /// <summary>
        /// Typed as object so that no field of this class names the library's type.
        /// </summary>
        private static object configSync;

        // NoInlining makes the CLR load the type only when this method is called, which only
        // happens after a presence check in AlertCreaturesPlugin.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Initialize(string guid, string name, string version)
        {
            ConfigSync sync = new ConfigSync(guid);
            sync.DisplayName = name;
            sync.CurrentVersion = version;
            // Clients must run this exact version when the server has the mod.
            sync.MinimumRequiredVersion = version;
            sync.ModRequired = true;
            configSync = sync;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
        {
            ((ConfigSync) configSync).AddLockingConfigEntry(entry);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            ((ConfigSync) configSync).AddConfigEntry(entry, ConfigSyncMode.Shared);
        }
    }
}
