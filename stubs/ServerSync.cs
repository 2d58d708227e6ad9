// Stand-in for ServerSync, the library that sends a mod's config from the game's server to its clients.
// No server here: it keeps the entries, their sync flag and which one locks the config.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        public bool SynchronizedConfig = true;

        public abstract ConfigEntryBase BaseConfig { get; }
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

        public override ConfigEntryBase BaseConfig => SourceConfig;
    }

    public class ConfigSync
    {
        public readonly string Name;
        public string? DisplayName;
        public string? CurrentVersion;
        public string? MinimumRequiredVersion;
        private readonly List<OwnConfigEntryBase> allConfigs = new();
        private OwnConfigEntryBase? lockedConfig;

        public ConfigSync(string name) => Name = name;

        /// <summary>
        /// A bool entry counts as locked only while true: it converts to 1, and false converts to
        /// 0.
        /// </summary>
        public bool IsLocked => lockedConfig != null && ((IConvertible)lockedConfig.BaseConfig.BoxedValue).ToInt32(CultureInfo.InvariantCulture) != 0;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            if (allConfigs.OfType<SyncedConfigEntry<T>>().FirstOrDefault(entry => entry.SourceConfig == configEntry) is { } known) return known;
            var syncedEntry = new SyncedConfigEntry<T>(configEntry);
            allConfigs.Add(syncedEntry);
            return syncedEntry;
        }

        public OwnConfigEntryBase AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible =>
            lockedConfig = AddConfigEntry(lockingConfig);
    }
}
