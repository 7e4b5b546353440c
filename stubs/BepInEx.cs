// Small working replacement for the BepInEx plug-in loader's API (BepInEx.dll): the members that
// the mod, the example and the tests call. Config values come from the plug-in's .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, while BepInEx keeps it on the attribute.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string dependencyGuid)
        {
        }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// Reads `Key = Value` lines under `[Section]` from the file, when it exists.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            var section = "";
            foreach (var raw in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("["))
                {
                    section = line.Trim('[', ']');
                }
                else if (eq > 0 && !line.StartsWith("#"))
                {
                    _values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// This stub only reads the parsed file and never writes entries back, while BepInEx adds a
        /// missing entry with its default and description to the .cfg file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            new ConfigEntry<T>
            {
                Value = _values.TryGetValue(section + "." + key, out var text)
                    ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                    : defaultValue,
            };
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_sourceName}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_sourceName}] {data}");
    }
}
