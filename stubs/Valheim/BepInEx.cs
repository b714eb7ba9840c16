/*
 * Stand-in for BepInEx: plug-in attributes, BaseUnityPlugin with its config file and log source,
 * config entries that clamp and save, and a chain loader that starts and stops plug-ins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// BepInPlugin keeps its own GUID, Name and Version and adds nothing beyond them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new("BepInEx");

        public static List<BaseUnityPlugin> Plugins { get; } = new();

        /// <summary>
        /// Starts every valheim.exe plug-in in the assemblies, each on its own game object, soft
        /// dependencies first. An Awake that throws is logged and the next plug-in still loads.
        /// </summary>
        public static void Load(IEnumerable<Assembly> assemblies)
        {
            // Process matching is fixed to valheim.exe here, while real BepInEx compares
            // BepInProcess with the running process.
            List<Type> types = assemblies.SelectMany(Types)
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin)))
                .Where(t => t.GetCustomAttributes<BepInProcess>().All(p => string.Equals(p.ProcessName, "valheim.exe", StringComparison.OrdinalIgnoreCase)))
                .OrderBy(t => t.GetCustomAttribute<BepInPlugin>()!.GUID).ToList();
            List<Type> ordered = new();
            void Visit(Type type)
            {
                if (ordered.Contains(type)) return;
                foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
                {
                    Type? found = types.FirstOrDefault(t => t.GetCustomAttribute<BepInPlugin>()!.GUID == dependency.DependencyGUID);
                    // A dependency that is not found is skipped and Flags are never read, so a
                    // plug-in lacking a hard dependency still loads; real BepInEx skips that
                    // plug-in.
                    if (found != null) Visit(found);
                }
                ordered.Add(type);
            }
            types.ForEach(Visit);
            foreach (Type type in ordered)
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>()!;
                Log.LogInfo($"Loading [{info.Name} {info.Version}]");
                // Each plug-in gets its own game object here, unlike real BepInEx, which adds
                // every plug-in to one shared manager object.
                GameObject host = new(info.GUID);
                try { Plugins.Add((BaseUnityPlugin)host.AddComponent(type)); }
                catch (Exception e)
                {
                    Log.LogError($"Error loading [{info.Name}]: {e.Message}");
                    Plugins.Add(host.GetComponent<BaseUnityPlugin>());
                }
            }
        }

        /// <summary>Destroys every loaded plug-in, so each one's OnDestroy runs.</summary>
        public static void Unload()
        {
            foreach (BaseUnityPlugin plugin in Plugins) UnityEngine.Object.Destroy(plugin.gameObject);
            Plugins.Clear();
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null)!; }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>Every line written by any source, for the host and tests to read back.</summary>
        public static readonly List<string> Written = new();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data)
        {
            string line = $"[{level}:{SourceName,10}] {data}";
            Written.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check that the minimum is below the maximum, whereas the real constructor throws for
        /// that.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File = null!;
        internal string Section = "", Key = "";
        public ConfigDescription? Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value = default!;

        /// <summary>Setting a value clamps it to the acceptable range and saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // Every set saves the file, even an unchanged value, and no SettingChanged event
                // fires; the real entry ignores an equal value.
                _value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value!);
                File.Save();
            }
        }

        public override object BoxedValue { get => _value!; set => Value = (T)value; }
    }

    /// <summary>
    /// An INI-like file of "[Section]" headers and "Key = value" lines, read when an entry is bound
    /// and written whenever a value changes.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            // saveOnInit is ignored and nothing is read here; the real ConfigFile loads an
            // existing file on construction and saves a new one when saveOnInit is true.
            ConfigFilePath = configPath;
        }

        public string ConfigFilePath { get; }

        public ConfigEntryBase this[string section, string key] => _entries.First(e => e.Section == section && e.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            // Binding one section and key twice adds a second entry here, where the real
            // ConfigFile returns the entry already bound.
            ConfigEntry<T> entry = new() { File = this, Section = section, Key = key, Description = configDescription };
            _entries.Add(entry);
            string? stored = Read(section, key);
            entry.Value = stored == null ? defaultValue : (T)Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture);
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            List<string> lines = new();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("");
                    lines.AddRange((entry.Description?.Description ?? "").Split('\n').Select(text => "## " + text));
                    lines.Add($"{entry.Key} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}");
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        private string? Read(string section, string key)
        {
            if (!File.Exists(ConfigFilePath)) return null;
            string current = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) current = line[1..^1];
                else if (current == section && !line.StartsWith("#") && line.Split('=', 2) is [var k, var v] && k.Trim() == key) return v.Trim();
            }
            return null;
        }
    }
}
