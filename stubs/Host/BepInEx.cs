/*
 * Stand-in for BepInEx, the game's plugin loader, not the loader: only the members that
 * HearthShare, the example and the add-on stand-in call. The chainloader loads plugin classes from
 * the assemblies it is given, in dependency order, onto one manager object, and fills PluginInfos.
 * Each plugin's settings are read from "<GUID>.cfg" under Paths.ConfigPath ("[Section]" lines and
 * "Key = Value" lines); a setting not in the file keeps its default. Log lines are kept in
 * Logger.Lines for the host to print.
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
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID, Name;
        public Version Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID;
        public DependencyFlags Flags;
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    public static class Paths
    {
        public static string ConfigPath = "";
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public T Value;
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#")) values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text;
            if (!values.TryGetValue(section + "." + key, out text)) return new ConfigEntry<T> { Value = defaultValue };
            object value = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return new ConfigEntry<T> { Value = (T)value };
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static readonly List<string> Lines = new List<string>();
    }

    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) { Log("Info   ", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error  ", data); }
        void Log(string level, object data) { Logger.Lines.Add("[" + level + ":" + source + "] " + data); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        static GameObject manager;

        /// <summary>
        /// Loads every plugin class in the assemblies, each after the plugins it depends on; one
        /// whose hard dependency is missing is not loaded.
        /// </summary>
        public static void Load(IEnumerable<string> assemblies)
        {
            List<Type> plugins = assemblies.Select(Assembly.LoadFrom).SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            var guids = new HashSet<string>(plugins.Select(t => t.GetCustomAttribute<BepInPlugin>().GUID));
            manager = manager ? manager : new GameObject("BepInEx_Manager");
            while (plugins.Count > 0)
            {
                Type next = plugins.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>().All(d => PluginInfos.ContainsKey(d.DependencyGUID)
                    || !guids.Contains(d.DependencyGUID) && d.Flags == BepInDependency.DependencyFlags.SoftDependency));
                if (next == null) break;
                plugins.Remove(next);
                var info = new PluginInfo { Metadata = next.GetCustomAttribute<BepInPlugin>() };
                PluginInfos[info.Metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(next);
            }
        }

        /// <summary>Destroys every plugin, as quitting the game would.</summary>
        public static void Unload()
        {
            UnityEngine.Object.Destroy(manager);
            manager = null;
            PluginInfos.Clear();
        }
    }
}
