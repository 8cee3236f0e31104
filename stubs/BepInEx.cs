// Stand-in for BepInEx 6 (IL2CPP): the loader's paths, plugin base class, config file and logging.
// The loader's own part (finding and starting plugins) is done by examples/Host.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx
{
    /// <summary>
    /// Imitates BepInEx's loader paths, plugin attribute and base class, config files and log
    /// sources. The host sets BepInExRootPath first; then constructing a BasePlugin reads its
    /// [BepInPlugin] to name a log source and open GUID.cfg under ConfigPath.
    /// </summary>
    public static class Paths
    {
        /// <summary>The BepInEx folder inside the game's folder; set by the loader before any plugin loads.</summary>
        public static string BepInExRootPath { get; set; } = "BepInEx";

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is ignored here, unlike BepInEx, whose attribute keeps it as
        /// Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        private static UnityEngine.GameObject _manager;

        /// <summary>Like the loader, gives the plugin a log named after it and its own GUID.cfg.</summary>
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().Name} has no [BepInPlugin]");
            Log = Logger.CreateLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Adds a component to the loader's own object, built through its (IntPtr) constructor.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            if (_manager == null)
            {
                _manager = new UnityEngine.GameObject("BepInEx_Manager");
                _manager.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            }
            var component = (T)Activator.CreateInstance(typeof(T), Il2CppObjectBase.NewPointer());
            _manager.Attach(component as UnityEngine.Component
                ?? throw new ArgumentException($"{typeof(T).Name} is not a Component"));
            return component;
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file a user edits: "[Section]" headers, "## description" and "# ..." comments, and
    /// "Key = value" lines. Values already in the file win over the defaults; every bind rewrites it.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _read = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                    int equals = line.IndexOf('=');
                    if (equals > 0) _read[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (_read.TryGetValue((section, key), out string text))
            {
                try { entry.SetSilently((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text)); }
                catch (Exception) { /* an unreadable value keeps the default, as the loader does */ }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written here, so keys read from the file but never bound are
        /// dropped, unlike BepInEx, which keeps such orphaned entries and writes them back.
        /// </summary>
        public void Save()
        {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                foreach (ConfigEntryBase entry in group)
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description);
                    lines.Add("# Setting type: " + entry.SettingType.Name);
                    lines.Add("# Default value: " + entry.Text(entry.DefaultValue));
                    lines.Add($"{entry.Key} = {entry.Text(entry.BoxedValue)}");
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        internal string Text(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T defaultValue, string description)
            : base(section, key, description)
        {
            Default = defaultValue;
            Value = defaultValue;
        }

        private T Default { get; }

        /// <summary>
        /// The setter is private here, so a plugin cannot change a setting and no SettingChanged
        /// event exists, unlike BepInEx, where Value is settable and raises that event.
        /// </summary>
        public T Value { get; private set; }

        public override Type SettingType => typeof(T);
        public override object DefaultValue => Default;
        public override object BoxedValue => Value;

        internal void SetSilently(T value) => Value = value;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data)
        {
            lock (Console.Out) Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}
