// Stand-in for the ConditionalConfigSync library: with no game server to sync from, it keeps what a
// plugin registers and prints each registration.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    public enum ConfigSyncMode
    {
        Server
    }

    public class ConfigSync(string name)
    {
        private readonly List<object> entries = new List<object>();

        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }

        public void AddLockingConfigEntry(ConfigEntry<bool> entry) => Keep(entry, entry.Definition, "locking entry");
        public void AddConfigEntry<T>(ConfigEntry<T> entry, ConfigSyncMode mode) => Keep(entry, entry.Definition, mode + "-controlled");

        private void Keep(object entry, ConfigDefinition definition, string role)
        {
            if (entries.Count == 0)
            {
                Console.WriteLine($"[ConfigSync] {name}: {DisplayName} {CurrentVersion}, minimum {MinimumRequiredVersion}, mod required: {ModRequired}");
            }
            entries.Add(entry);
            Console.WriteLine($"[ConfigSync] {name}: {definition} as {role}");
        }
    }
}
