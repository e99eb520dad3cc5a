// Stand-in for ServerSync, which keeps a plug-in's settings in step between the server and its clients. Here one
// process plays both, so it keeps the registered entries, whether each is synchronized, and the locking entry.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class OwnConfigEntryBase
    {
        public ConfigEntryBase BaseConfig;
        public bool SynchronizedConfig = true;
    }

    public class ConfigSync
    {
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public readonly List<OwnConfigEntryBase> Entries = new List<OwnConfigEntryBase>();
        public ConfigEntryBase LockingConfig;

        public ConfigSync(string name) { }

        public OwnConfigEntryBase AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var entry = new OwnConfigEntryBase { BaseConfig = configEntry };
            Entries.Add(entry);
            return entry;
        }

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) => LockingConfig = lockingConfig;
    }
}
