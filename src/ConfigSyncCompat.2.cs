using BepInEx.Configuration;
using ConditionalConfigSync;
using System.Runtime.CompilerServices;

namespace AlertCreatures
{
    // Everything in this file references ConditionalConfigSync, so it is kept separate
    // and only reached after the presence of that mod has been checked.
    internal static class ConfigSyncCompat
    {
        /// <summary>
        /// Typed as object so the field itself never needs the ConditionalConfigSync assembly to
        /// load.
        /// </summary>
        private static object configSync;

        /// <summary>
        /// NoInlining keeps ConditionalConfigSync types out of the calling methods, which must load
        /// without that mod.
        /// </summary>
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
            ((ConfigSync)configSync).AddLockingConfigEntry(entry);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            ((ConfigSync)configSync).AddConfigEntry(entry, ConfigSyncMode.Shared);
        }
    }
}
