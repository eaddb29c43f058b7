using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace AlertCreatures
{
    /// <summary>
    /// Loads before both optional mods when they are present, but runs without them; each is only
    /// looked up or reached after checking it is installed.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(ConfigSyncGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(GhettoNetworkGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class AlertCreaturesPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.drabevex.alertcreatures";
        public const string Name = "Alert Creatures";
        public const string Version = "1.1.1";

        private const string ConfigSyncGuid = "_shudnal.ConditionalConfigSync";
        private const string GhettoNetworkGuid = "com.Fire.FiresGhettoNetworkMod";

        private const float DefaultPlayerRange = 25f;
        private const float MinPlayerRange = 1f;
        private const float MaxPlayerRange = 100f;
        private const float DefaultScanInterval = 0.5f;
        private const float FastestScanInterval = 0.05f;
        private const float SlowestScanInterval = 2f;

        private static bool configSyncAvailable;

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> ModEnabled;
        internal static ConfigEntry<bool> UsePeerPositions;
        internal static ConfigEntry<string> ExcludedCreatures;
        internal static ConfigEntry<string> CalmCreatures;

        internal static HashSet<string> Excluded = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        internal static HashSet<string> Calm = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        internal static ScanSettings Animals;
        internal static ScanSettings Enemies;
        internal static ScanSettings Tamed;

        private void Awake()
        {
            Log = Logger;
            // Checked before any ConfigSyncCompat call, since that class references
            // ConditionalConfigSync and must not be reached when the mod is absent.
            configSyncAvailable = Chainloader.PluginInfos.ContainsKey(ConfigSyncGuid);
            if (configSyncAvailable)
            {
                ConfigSyncCompat.Initialize(Guid, Name, Version);
            }

            // Bound locally rather than shared: the sync library treats it as the lock switch
            // itself.
            ConfigEntry<bool> lockConfiguration = Config.Bind("General", "Lock Configuration", true,
                "If on, the configuration is locked and can be changed by server admins only. Requires ConditionalConfigSync.");
            if (configSyncAvailable)
            {
                ConfigSyncCompat.AddLockingConfigEntry(lockConfiguration);
            }

            ModEnabled = BindShared(
                "General", "Enabled", true,
                "Turns the whole mod on or off. When off, every creature looks for targets on the vanilla schedule.");

            UsePeerPositions = BindShared(
                "General", "UsePeerPositionsOnServer", true,
                "Dedicated server only. Also counts each connected player's reported position when checking whether a player is close, not just the player characters loaded on the server. Matters when the server runs creatures itself, for example with server-side creature ownership from Fire's Ghetto Network Mod.");

            ExcludedCreatures = BindShared(
                "General", "ExcludedCreatures", "Hen,Chicken",
                "Comma-separated creature prefab names that always use the vanilla schedule, whether tamed or wild. Leave empty to exclude nothing.");
            // The set is replaced, not edited in place, so patches reading Excluded mid-update see
            // either the old or the new set whole.
            ExcludedCreatures.SettingChanged += (sender, args) => Excluded = ParseNames(ExcludedCreatures.Value);
            // Parsed once now as well, because SettingChanged only fires on later changes.
            Excluded = ParseNames(ExcludedCreatures.Value);

            CalmCreatures = BindShared(
                "General", "CalmWhilePassive", "Boar",
                "Comma-separated creature prefab names that don't run away from players or other creatures while they're passive. They keep wandering and grazing until something makes them aggressive, such as being hit or a projectile landing next to them, and from then on act as in vanilla until they calm down again. Only affects wild creatures that would normally run while passive. Leave empty to keep the vanilla behaviour.");
            CalmCreatures.SettingChanged += (sender, args) => Calm = ParseNames(CalmCreatures.Value);
            Calm = ParseNames(CalmCreatures.Value);

            Animals = BindScanSettings("Animals",
                "untamed wildlife that flees, such as deer, hares and other creatures driven by AnimalAI",
                "every 2 seconds with any creature or player within 32 m, otherwise every 10 seconds");
            Enemies = BindScanSettings("Enemies",
                "untamed creatures driven by MonsterAI, such as greydwarfs, trolls, and wild boars, wolves and lox",
                "every 2 seconds with a player within 50 m, otherwise every 6 seconds");
            Tamed = BindScanSettings("Tamed",
                "tamed creatures of any kind, so they spot threats to you and your base sooner",
                "every 2 seconds for most tames");

            new Harmony(Guid).PatchAll();
        }

        /// <summary>
        /// Splits on commas, trims and drops blanks, so "Hen, ,Chicken" gives two names and null or
        /// empty gives an empty set. Matching ignores case.
        /// </summary>
        private static HashSet<string> ParseNames(string value)
        {
            HashSet<string> names = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string name in (value ?? "").Split(new char[]{','}))
            {
                string trimmed = name.Trim();
                if (trimmed.Length > 0)
                {
                    names.Add(trimmed);
                }
            }
            return names;
        }

        /// <summary>
        /// Binds the three settings for one creature group under its own section; who and vanilla
        /// only fill in the description text.
        /// </summary>
        private ScanSettings BindScanSettings(string section, string who, string vanilla)
        {
            ScanSettings settings = new ScanSettings();
            settings.Enabled = BindShared(
                section, "Enabled", true,
                "Makes " + who + " look for targets more often while a player is close. Vanilla checks " + vanilla + ".");
            settings.PlayerRange = BindShared(
                section, "PlayerRange", DefaultPlayerRange,
                new ConfigDescription(
                    "Distance in metres from the nearest player within which the faster checks are used. This only decides how often the creature looks: it still has to hear or see a target with its own hearing and view ranges to react.",
                    new AcceptableValueRange<float>(MinPlayerRange, MaxPlayerRange)));
            // The range is capped at 0.05 s because creature AI runs at 20 updates a second, so a
            // shorter wait could not fire sooner.
            settings.ScanInterval = BindShared(
                section, "ScanInterval", DefaultScanInterval,
                new ConfigDescription(
                    "Seconds between target checks while a player is within PlayerRange. Values below 0.5 gain little in multiplayer, because a player's noise level is only shared every 0.5 seconds. The game runs creature AI 20 times a second, so 0.05 is the fastest possible.",
                    new AcceptableValueRange<float>(FastestScanInterval, SlowestScanInterval)));
            return settings;
        }

        /// <summary>
        /// Every setting except the lock goes through here so that it is registered for sync
        /// whenever ConditionalConfigSync is present.
        /// </summary>
        private ConfigEntry<T> BindShared<T>(string section, string key, T defaultValue, string description)
        {
            return BindShared(section, key, defaultValue, new ConfigDescription(description));
        }

        private ConfigEntry<T> BindShared<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigEntry<T> entry = Config.Bind(section, key, defaultValue, description);
            if (configSyncAvailable)
            {
                ConfigSyncCompat.AddConfigEntry(entry);
            }
            return entry;
        }
    }
}
