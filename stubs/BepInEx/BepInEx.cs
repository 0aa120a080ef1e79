// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging):
// plug-in base class and metadata, a real .cfg config file, log sources, the chainloader that
// loads BepInEx/plugins, and HarmonyX's UnpatchSelf. Written from what LoxWagon calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault()
                ?? throw new InvalidOperationException("Plugin type " + GetType() + " has no BepInPlugin attribute");
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }

    public static class HarmonyExtensions
    {
        /// <summary>HarmonyX's UnpatchSelf: removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");

        /// <summary>Loads every DLL in BepInEx/plugins under <paramref name="gameRoot"/> and starts each [BepInPlugin] class on a GameObject of its own.</summary>
        public static void Start(string gameRoot)
        {
            Paths.GameRootPath = gameRoot;
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            ManagerObject = new GameObject("BepInEx_Manager");
            // Plugins start in ordinal file-path order and then in the order GetTypes lists them,
            // and no BepInDependency, BepInIncompatibility or BepInProcess attribute is read,
            // whereas BepInEx sorts and filters plugins by those attributes before starting them.
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly assembly;
                try { assembly = LoadedOrLoad(dll); }
                catch (Exception e) { log.LogError("Could not load " + Path.GetFileName(dll) + ": " + e.Message); continue; }
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = (BepInPlugin)type.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
                    if (meta == null || PluginInfos.ContainsKey(meta.GUID)) continue;
                    log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                    // Each plugin goes on a new GameObject named after it, so ManagerObject never
                    // holds a plugin; BepInEx itself adds every plugin as a component of the one
                    // BepInEx_Manager object.
                    var host = new GameObject(meta.Name);
                    UnityEngine.Object.DontDestroyOnLoad(host);
                    var plugin = (BaseUnityPlugin)host.AddComponent(type);
                    PluginInfos[meta.GUID] = plugin.Info;
                }
            }
            log.LogMessage("Chainloader startup complete");
        }

        static Assembly LoadedOrLoad(string dll)
        {
            string name = AssemblyName.GetAssemblyName(dll).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(dll);
        }
    }
}

namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public static class Logger
    {
        /// <summary>Receives every log line (level, source, text); the host prints them as [Level:Source] text.</summary>
        public static event Action<LogLevel, string, string> LogEvent;
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
        internal static void Write(LogLevel level, string source, object data)
        {
            if (LogEvent != null) LogEvent(level, source, data?.ToString());
            else Console.WriteLine("[" + level + ":" + source + "] " + data);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() * 397 ^ (Key ?? "").GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigDefinition definition, object defaultValue, string description) { Definition = definition; DefaultValue = defaultValue; Description = description; }
        internal string Serialize() { string s = Convert.ToString(BoxedValue, CultureInfo.InvariantCulture); return SettingType == typeof(bool) ? s?.ToLowerInvariant() : s; }
        internal void Deserialize(string text)
        {
            // Convert.ChangeType has no conversion to an enum type, so an enum setting keeps its
            // default and only logs a warning here, while BepInEx reads enum values from the file
            // by name.
            try { BoxedValue = Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture); }
            catch (Exception) { Logger.CreateLogSource("BepInEx").LogWarning("Config value of " + Definition + " is not a " + SettingType.Name + ": " + text); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigDefinition definition, T defaultValue, string description) : base(definition, defaultValue, description) { value = defaultValue; }
        /// <summary>
        /// The new value is stored as given; BepInEx also clamps or rejects it through the
        /// acceptable values of the entry's ConfigDescription, which this stub's plain string
        /// description cannot carry.
        /// </summary>
        public T Value { get => value; set { if (Equals(this.value, value)) return; this.value = value; SettingChanged?.Invoke(this, EventArgs.Empty); } }
        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>Values read from the file that no setting has bound (yet); they are written back on save.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out ConfigEntryBase entry)) entry.Deserialize(value);
                else OrphanedEntries[def] = value;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(def, defaultValue, description);
            entries[def] = entry;
            if (OrphanedEntries.TryGetValue(def, out string text)) { entry.Deserialize(text); OrphanedEntries.Remove(def); }
            entry.SettingChanged += (s, e) => { if (SaveOnConfigSet) Save(); };
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var text = new StringBuilder();
            if (owner != null) text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version).AppendLine("## Plugin GUID: " + owner.GUID).AppendLine();
            var sections = entries.Keys.Select(d => d.Section).Concat(OrphanedEntries.Keys.Select(d => d.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.AppendLine("[" + section + "]").AppendLine();
                foreach (ConfigEntryBase entry in entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    if (!string.IsNullOrEmpty(entry.Description)) text.AppendLine("## " + entry.Description);
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture));
                    text.AppendLine(entry.Definition.Key + " = " + entry.Serialize()).AppendLine();
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                    text.AppendLine(orphan.Key.Key + " = " + orphan.Value).AppendLine();
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
