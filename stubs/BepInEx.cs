// Stand-in for the BepInEx mod loader: plugin attributes, the plugin base with its logger and .cfg
// file, and the list of loaded plugins; only what the plugin and the example call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;

namespace BepInEx
{
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
    }

    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags) : Attribute
    {
        public enum DependencyFlags
        {
            SoftDependency = 2
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public Logging.ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Values are plain names here; in BepInEx they are PluginInfo objects that the loader
        /// fills as it loads plugins.
        /// </summary>
        public static Dictionary<string, string> PluginInfos { get; } = new Dictionary<string, string>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads `[Section]` and `Key = Value` lines, and writes every bound entry back.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly List<(ConfigDefinition Definition, Func<object> Value)> bound = new List<(ConfigDefinition, Func<object>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            // Lines starting with # are not skipped here, unlike BepInEx, which treats them as
            // comments.
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string[] keyValue = line.Split('=', 2, StringSplitOptions.TrimEntries);
                if (line.StartsWith("["))
                {
                    section = line.Trim('[', ']', ' ');
                }
                else if (keyValue.Length == 2)
                {
                    fileValues[new ConfigDefinition(section, keyValue[0]).ToString()] = keyValue[1];
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// The description is dropped, and the file gets only section and key lines, where BepInEx
        /// also writes each description and default as comment lines.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T> { Definition = new ConfigDefinition(section, key), Value = defaultValue };
            if (fileValues.TryGetValue(entry.Definition.ToString(), out string text))
            {
                object value = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                entry.Value = (T)(configDescription.AcceptableValues?.Clamp(value) ?? value);
            }
            bound.Add((entry.Definition, () => entry.Value));

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, bound.GroupBy(b => b.Definition.Section).SelectMany(s => s
                .Select(b => $"{b.Definition.Key} = {Convert.ToString(b.Value(), CultureInfo.InvariantCulture)}")
                .Prepend($"[{s.Key}]").Append("")));
            return entry;
        }
    }

    public record ConfigDefinition(string Section, string Key)
    {
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigEntry<T>
    {
        public ConfigDefinition Definition { get; internal set; }
        /// <summary>
        /// Setting Value here neither clamps to the acceptable range nor raises a change event,
        /// unlike BepInEx.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) => minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }
}
