// Small working replacement for BepInEx, the plug-in loader: the plug-in attributes, BaseUnityPlugin with
// its Logger and Config, a config file written and read back under Paths.ConfigPath (BepInEx's .cfg
// format), and log sources that print their lines. Chainloader.Load does the loader's part: it finds the
// [BepInPlugin] class, checks its hard dependencies and creates its object, so Awake runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name; public Version Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1 }
        public string DependencyGUID; public DependencyFlags Flags;
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public static class Paths
    {
        public static string BepInExRootPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public BepInPlugin Info { get; }
        protected BaseUnityPlugin()
        {
            // A class without [BepInPlugin] falls back to its type name for the log source and the
            // config file here, whereas BepInEx's own BaseUnityPlugin throws an
            // InvalidOperationException in that case.
            Info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = BepInEx.Logging.Logger.CreateLogSource(Info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (Info?.GUID ?? GetType().Name) + ".cfg"), true);
        }
    }

    namespace Bootstrap
    {
        /// The loader's part: plug-ins are loaded from assemblies after the modules they depend on.
        public static class Chainloader
        {
            /// GUIDs of the modules present (the R2API modules register theirs).
            public static readonly HashSet<string> Loaded = new HashSet<string>(R2API.Modules.ModuleGuids);
            public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new Dictionary<string, BaseUnityPlugin>();

            public static BaseUnityPlugin Load(Assembly asm)
            {
                var type = asm.GetTypes().FirstOrDefault(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false));
                if (type == null) return null;
                var info = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                var missing = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Loaded.Contains(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                var log = Logger.CreateLogSource("BepInEx");
                if (missing.Count > 0)
                {
                    log.LogError($"Could not load [{info.Name} {info.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    return null;
                }
                log.LogInfo($"Loading [{info.Name} {info.Version}]");
                // Every plug-in loaded here gets a new manager object, whereas BepInEx's
                // chainloader creates one BepInEx_Manager object and adds all plug-ins to it.
                var host = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(host);
                var plugin = (BaseUnityPlugin)host.AddComponent(type);
                Loaded.Add(info.GUID);
                Plugins[info.GUID] = plugin;
                return plugin;
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// This stub defines only these levels. BepInEx also has None (0), Fatal (1) and Message (8),
    /// so Fatal and Message lines cannot be logged here.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Info = 16, Debug = 32, All = 63 }
    public class LogEventArgs : EventArgs
    {
        public LogLevel Level; public object Data; public ManualLogSource Source;
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }
    public static class Logger
    {
        /// Every line logged; the console listener prints them, tests read them.
        public static event EventHandler<LogEventArgs> LogEvent;
        /// Lowest level printed to the console (Debug lines are kept but not printed by default).
        public static LogLevel ConsoleLevel = LogLevel.Info;
        public static TextWriter Console = System.Console.Out;
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
        internal static void Raise(ManualLogSource s, LogLevel l, object data)
        {
            var e = new LogEventArgs { Level = l, Data = data, Source = s };
            if (l <= ConsoleLevel) Console?.WriteLine(e.ToString());
            LogEvent?.Invoke(s, e);
        }
    }
    /// <summary>
    /// Unlike BepInEx's ManualLogSource, this one has no LogFatal, LogMessage, Dispose or event of
    /// its own, and every line goes straight to Logger.Raise.
    /// </summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void Log(LogLevel l, object data) => Logger.Raise(this, l, data);
        public void LogError(object d) => Log(LogLevel.Error, d);
        public void LogWarning(object d) => Log(LogLevel.Warning, d);
        public void LogInfo(object d) => Log(LogLevel.Info, d);
        public void LogDebug(object d) => Log(LogLevel.Debug, d);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; } public string Key { get; }
        public ConfigDefinition(string s, string k) { Section = s; Key = k; }
        public override bool Equals(object o) => o is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }
    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string d) { Description = d ?? ""; }
    }
    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public Type SettingType => DefaultValue.GetType();
        internal string Serialize() => BoxedValue is float f ? f.ToString(CultureInfo.InvariantCulture) : BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        internal void SetSerialized(string s)
        {
            var t = SettingType;
            // A value that fails to parse is dropped silently and the entry keeps its current
            // value, whereas BepInEx logs a warning for it. Enums and other types that
            // Convert.ChangeType cannot build from a string always fail here and keep the default;
            // BepInEx converts them through its own type converter.
            try { BoxedValue = t == typeof(bool) ? bool.Parse(s) : t == typeof(string) ? s : Convert.ChangeType(s, t, CultureInfo.InvariantCulture); }
            catch (Exception) { }
        }
    }
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigFile file;
        /// <summary>
        /// Every set raises SettingChanged and saves, even when the value is unchanged. BepInEx's
        /// ConfigEntry first clamps the value to its acceptable range and returns early when the
        /// new value equals the old one.
        /// </summary>
        public T Value { get => value; set { this.value = value; SettingChanged?.Invoke(this, EventArgs.Empty); if (file != null && file.SaveOnConfigSet) file.Save(); } }
        public override object BoxedValue { get => value; set => Value = (T)value; }
        public event EventHandler SettingChanged;
    }

    /// A BepInEx .cfg file: "[Section]" headers, "## description" and "# Setting type/Default value"
    /// comments, and "Key = value" lines. Values already in the file win over the defaults.
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            Reload();
            if (saveOnInit) Save();
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var def = new ConfigDefinition(section, key);
            if (entries.TryGetValue(def, out var old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T> { Definition = def, Description = description ?? new ConfigDescription(""), DefaultValue = defaultValue };
            e.BoxedValue = defaultValue;
            if (orphans.TryGetValue(def, out var s)) { e.SetSerialized(s); orphans.Remove(def); }
            e.file = this;
            entries[def] = e;
            if (SaveOnConfigSet) Save();
            return e;
        }
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var val = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out var e)) e.SetSerialized(val); else orphans[def] = val;
            }
        }
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var sb = new StringBuilder();
            foreach (var sec in entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(sec.Key).AppendLine("]").AppendLine();
                foreach (var e in sec.OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    if (e.Description.Description.Length > 0) sb.Append("## ").AppendLine(e.Description.Description);
                    sb.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                    var d = e.DefaultValue is float f ? f.ToString(CultureInfo.InvariantCulture) : e.DefaultValue is bool b ? (b ? "true" : "false") : Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture);
                    sb.Append("# Default value: ").AppendLine(d);
                    sb.Append(e.Definition.Key).Append(" = ").AppendLine(e.Serialize()).AppendLine();
                }
            }
            foreach (var o in orphans) sb.Append('[').Append(o.Key.Section).AppendLine("]").Append(o.Key.Key).Append(" = ").AppendLine(o.Value).AppendLine();
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
