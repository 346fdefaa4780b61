// Stand-in for the BepInEx 5 mod loader: plugin attributes, BaseUnityPlugin with its Config and
// Logger, the config file in BepInEx's format under BepInEx/config/, log sources that print to the
// console, and a chainloader the host uses to load plugins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; } public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without BepInPlugin fails here with a null reference, whereas BepInEx throws
            // an error naming the missing attribute.
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            // This path is relative to the working directory, while BepInEx uses its own config
            // folder.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), info);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loads plugins as the mod loader does: each on its own object, its Awake run.</summary>
    public static class Chainloader
    {

        public static BaseUnityPlugin Load(Type pluginType)
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            var holder = new GameObject("BepInEx_Manager " + info.Name);
            var plugin = (BaseUnityPlugin)holder.AddComponent(pluginType);
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            // Writes straight to the console, while BepInEx routes logs through its listeners,
            // including the log file.
            Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        /// <summary>
        /// A minimum above the maximum is accepted here, whereas BepInEx throws.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() { return "# Acceptable value range: From " + Format(MinValue) + " to " + Format(MaxValue); }
        internal static string Format(object v) { return Convert.ToString(v, CultureInfo.InvariantCulture); }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public sealed class ConfigEntry<T>
    {
        internal string Section, Key; internal ConfigDescription Description; internal object DefaultValue; internal object BoxedValue;
        /// <summary>
        /// The value is read-only here, with no change event, while BepInEx's Value can be set.
        /// </summary>
        public T Value => (T)BoxedValue;
    }

    /// <summary>A plugin's settings, kept in BepInEx's .cfg format: read when opened, written on each Bind.</summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        private readonly List<dynamic> entries = new List<dynamic>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path; this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (split > 0) stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, whereas BepInEx returns
        /// the existing one.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            object value = defaultValue;
            if (stored.TryGetValue((section, key), out string text))
            {
                // Only FormatException falls back to the default here, whereas BepInEx ignores any
                // value it cannot parse.
                try { value = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { value = defaultValue; }
            }
            if (description?.AcceptableValues != null) value = description.AcceptableValues.Clamp(value);
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue, BoxedValue = value };
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Keys in the file that nothing binds are dropped on save, while BepInEx keeps them.
        /// </summary>
        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var writer = new StreamWriter(path))
            {
                writer.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                writer.WriteLine("## Plugin GUID: " + owner.GUID);
                foreach (var group in entries.GroupBy(e => (string)e.Section).OrderBy(g => g.Key))
                {
                    writer.WriteLine();
                    writer.WriteLine("[" + group.Key + "]");
                    foreach (var entry in group)
                    {
                        writer.WriteLine();
                        ConfigDescription d = entry.Description;
                        if (!string.IsNullOrEmpty(d?.Description)) writer.WriteLine("## " + d.Description);
                        writer.WriteLine("# Setting type: " + ((object)entry.DefaultValue).GetType().Name);
                        writer.WriteLine("# Default value: " + AcceptableValueRange<int>.Format(entry.DefaultValue));
                        if (d?.AcceptableValues != null) writer.WriteLine(d.AcceptableValues.ToDescriptionString());
                        writer.WriteLine(entry.Key + " = " + AcceptableValueRange<int>.Format(entry.BoxedValue));
                    }
                }
            }
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's UnpatchSelf, which BepInEx 5 ships: removes every patch of this instance's id.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
