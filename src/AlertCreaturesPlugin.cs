/*
 * Registers the mod's settings at startup, optionally shares them through ConditionalConfigSync,
 * and then applies the Harmony patches that read them. Every setting is bound through BindShared,
 * which registers it with the sync helper only when the sync library was found, so the presence
 * check has to come before any binding. The two name lists are parsed into case-insensitive sets
 * held in static fields and rebuilt whenever their setting changes. Three ScanSettings groups
 * cover wild animals, wild monsters and tamed creatures, and the patches pick one group per
 * creature and read its values on every update.
 */
using System;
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
        public const string Version = "1.1.2";

        /// <summary>
        /// Must match the sync library's plugin id, since Awake looks this key up among the loaded
        /// plugins.
        /// </summary>
        private const string ConfigSyncGuid = "_shudnal.ConditionalConfigSync";
        private const string GhettoNetworkGuid = "com.Fire.FiresGhettoNetworkMod";

        // How close a player has to be before a creature switches to the faster target checks.
        private const float DefaultPlayerRange = 25f;
        /// <summary>
        /// BepInEx clamps the range-limited entries through the AcceptableValueRange attached when
        /// they are bound.
        /// </summary>
        private const float MinPlayerRange = 1f;
        private const float MaxPlayerRange = 100f;

        // Seconds between target checks while a player is close. The game runs creature AI 20 times a second.
        // 0.5 s gains little in multiplayer, because a player's noise level is only shared over the network every 0.5 s.
        private const float DefaultScanInterval = 0.5f;
        private const float FastestScanInterval = 0.05f;
        private const float SlowestScanInterval = 2f;

        /// <summary>
        /// Set once in Awake before any entry is bound; BindShared and the sync calls depend on it.
        /// </summary>
        private static bool configSyncAvailable;

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> ModEnabled;
        internal static ConfigEntry<bool> UsePeerPositions;
        internal static ConfigEntry<string> ExcludedCreatures;
        internal static ConfigEntry<string> CalmCreatures;

        /// <summary>
        /// One group per kind of creature; AfterUpdate uses Tamed for any tamed creature and
        /// otherwise the group its patch passes in.
        /// </summary>
        internal static ScanSettings Animals;
        internal static ScanSettings Enemies;
        internal static ScanSettings Tamed;

        internal static ConfigEntry<bool> FocusEnabled;
        internal static ConfigEntry<float> SwitchMargin;
        internal static ConfigEntry<float> KeepAttackerSeconds;

        /// <summary>
        /// Replaced as a whole on each setting change rather than edited in place; lookups ignore
        /// case.
        /// </summary>
        internal static HashSet<string> Excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal static HashSet<string> Calm = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private const string FocusSection = "Target Focus";

        // How many metres closer another enemy has to be before a creature drops its current target for it.
        // Vanilla switches to anyone closer.
        private const float DefaultSwitchMargin = 3f;
        private const float MinSwitchMargin = 0f;
        private const float MaxSwitchMargin = 20f;

        // How long a creature won't switch away from the enemy that just hit it, however close someone else is.
        private const float DefaultKeepAttackerSeconds = 5f;
        private const float MinKeepAttackerSeconds = 0f;
        private const float MaxKeepAttackerSeconds = 30f;

        private void Awake()
        {
            Log = Logger;

            // ConditionalConfigSync is optional; without it the mod simply runs without syncing.
            // Checked before any ConfigSyncCompat call, since that class references
            // ConditionalConfigSync and must not be reached when the mod is absent.
            configSyncAvailable = Chainloader.PluginInfos.ContainsKey(ConfigSyncGuid);

            if (configSyncAvailable)
            {
                // Has to run before any AddConfigEntry call, because those calls cast the object
                // it creates.
                ConfigSyncCompat.Initialize(Guid, Name, Version);
            }

            // Bound directly rather than through BindShared, because it is registered as the
            // locking entry instead of as an ordinary synced value; nothing else in the mod reads
            // it.
            ConfigEntry<bool> lockConfiguration = Config.Bind(
                "General", "Lock Configuration", true,
                "If on, the configuration is locked and can be changed by server admins only. "
                + "Requires ConditionalConfigSync.");

            if (configSyncAvailable)
            {
                ConfigSyncCompat.AddLockingConfigEntry(lockConfiguration);
            }

            // Every path that changes behaviour checks this first, so turning it off restores
            // vanilla timing, focus and calm behaviour together.
            ModEnabled = BindShared(
                "General", "Enabled", true,
                "Turns the whole mod on or off. When off, every creature looks for targets on the vanilla schedule.");

            UsePeerPositions = BindShared(
                "General", "UsePeerPositionsOnServer", true,
                "Dedicated server only. Also counts each connected player's reported position when checking whether "
                + "a player is close, not just the player characters loaded on the server. "
                + "Matters when the server runs creatures itself, for example with server-side creature ownership from "
                + "Fire's Ghetto Network Mod.");

            ExcludedCreatures = BindShared(
                "General", "ExcludedCreatures", "Hen,Chicken",
                "Comma-separated creature prefab names that always use the vanilla schedule, whether tamed or wild. "
                + "Leave empty to exclude nothing.");

            // The set is replaced, not edited in place, so patches reading Excluded mid-update see
            // either the old or the new set whole.
            // Swapping in a freshly parsed set on each change lets edits apply while the game
            // runs; the next line fills the set for the value loaded now.
            ExcludedCreatures.SettingChanged += delegate { Excluded = ParseNames(ExcludedCreatures.Value); };
            Excluded = ParseNames(ExcludedCreatures.Value);

            CalmCreatures = BindShared(
                "General", "CalmWhilePassive", "Boar",
                "Comma-separated creature prefab names that don't run away from players or other creatures "
                + "while they're passive. They keep wandering and grazing until something makes them aggressive, "
                + "such as being hit or a projectile landing next to them, and from then on act as in vanilla "
                + "until they calm down again. Only affects wild creatures that would normally run while passive. "
                + "Leave empty to keep the vanilla behaviour.");

            CalmCreatures.SettingChanged += delegate { Calm = ParseNames(CalmCreatures.Value); };
            Calm = ParseNames(CalmCreatures.Value);

            Animals = BindScanSettings(
                "Animals", "untamed wildlife that flees, such as deer, hares and other creatures driven by AnimalAI",
                "every 2 seconds with any creature or player within 32 m, otherwise every 10 seconds");

            Enemies = BindScanSettings(
                "Enemies", "untamed creatures driven by MonsterAI, such as greydwarfs, trolls, and wild boars, wolves and lox",
                "every 2 seconds with a player within 50 m, otherwise every 6 seconds");

            Tamed = BindScanSettings(
                "Tamed", "tamed creatures of any kind, so they spot threats to you and your base sooner",
                "every 2 seconds for most tames");

            // Only the MonsterAI patch calls into target focus, so these settings affect MonsterAI
            // creatures only.
            FocusEnabled = BindShared(
                FocusSection, "Enabled", true,
                "Creatures stick with the enemy they're already after instead of switching to whoever is closest "
                + "every time they look for targets. Stops them turning back and forth between players or tames "
                + "without ever attacking, which the game punishes by making them run away once they've been hit.");

            SwitchMargin = BindShared(
                FocusSection, "SwitchMargin", DefaultSwitchMargin, new ConfigDescription(
                    "How many metres closer another enemy has to be before a creature drops its current target "
                    + "for it. 0 switches to anyone closer, like vanilla.",
                    new AcceptableValueRange<float>(MinSwitchMargin, MaxSwitchMargin)));

            KeepAttackerSeconds = BindShared(
                FocusSection, "KeepAttackerSeconds", DefaultKeepAttackerSeconds, new ConfigDescription(
                    "Seconds a creature won't switch away from an enemy that just hit it, however close someone else is.",
                    new AcceptableValueRange<float>(MinKeepAttackerSeconds, MaxKeepAttackerSeconds)));

            // Patching comes last, because the patched methods read these entries on every
            // creature update and would find them still unbound if they ran earlier.
            new Harmony(Guid).PatchAll();
        }

        /// <summary>
        /// Splits on commas, trims each part and drops empty ones, so null, an empty string or
        /// stray commas give an empty set, and duplicates collapse regardless of case. For example
        /// " Boar, ,wolf,BOAR" gives {Boar, wolf}.
        /// </summary>
        private static HashSet<string> ParseNames(string value)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string part in (value ?? "").Split(','))
            {
                string name = part.Trim();

                if (name.Length > 0)
                {
                    names.Add(name);
                }
            }

            return names;
        }

        /// <summary>
        /// who and vanilla only fill in the description text; each call binds three entries under
        /// its own section, so the sections share key names but never values.
        /// </summary>
        private ScanSettings BindScanSettings(string section, string who, string vanilla)
        {
            ScanSettings settings = new ScanSettings();

            settings.Enabled = BindShared(
                section, "Enabled", true,
                "Makes " + who + " look for targets more often while a player is close. "
                + "Vanilla checks " + vanilla + ".");

            settings.PlayerRange = BindShared(
                section, "PlayerRange", DefaultPlayerRange, new ConfigDescription(
                    "Distance in metres from the nearest player within which the faster checks are used. "
                    + "This only decides how often the creature looks: it still has to hear or see a target "
                    + "with its own hearing and view ranges to react.",
                    new AcceptableValueRange<float>(MinPlayerRange, MaxPlayerRange)));

            settings.ScanInterval = BindShared(
                section, "ScanInterval", DefaultScanInterval, new ConfigDescription(
                    "Seconds between target checks while a player is within PlayerRange. "
                    + "Values below 0.5 gain little in multiplayer, because a player's noise level is only "
                    + "shared every 0.5 seconds. The game runs creature AI 20 times a second, so 0.05 is the fastest possible.",
                    new AcceptableValueRange<float>(FastestScanInterval, SlowestScanInterval)));

            return settings;
        }

        /// <summary>
        /// Shorthand for entries with plain text and no range limit.
        /// </summary>
        private ConfigEntry<T> BindShared<T>(string section, string key, T defaultValue, string description)
        {
            return BindShared(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Every synced setting passes through here; without the sync library the entry stays a
        /// plain local setting.
        /// </summary>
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
