// Stand-in for BepInEx: the loader (Chainloader) that loads every plugin assembly in
// BepInEx/plugins, checks hard dependencies and adds each plugin to one lasting GameObject; the
// settings file (ConfigFile: read, held to its range, saved with descriptions); and the log
// (ManualLogSource prints "[Level: Source] message" lines).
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Only a GUID and flags are taken. BepInEx's attribute also has a constructor with a
        /// minimum version, which its loader checks; here only the GUID's presence matters.
        /// </summary>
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
        public static string GameRootPath { get; internal set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // As the real loader does, the settings file and the log exist before Awake runs.
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Info = info;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true, info);
            Logger = BepInEx.Logging.Logger.CreateLogSource(info.Name);
        }

        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    namespace Bootstrap
    {
        /// <summary>Loads the plugins the way the real loader does.</summary>
        public static class Chainloader
        {
            /// <summary>
            /// Maps each GUID to the plugin instance itself. In BepInEx the values are PluginInfo
            /// records, which hold the instance together with its metadata and location.
            /// </summary>
            public static Dictionary<string, BaseUnityPlugin> PluginInfos { get; } = new Dictionary<string, BaseUnityPlugin>();
            public static GameObject ManagerObject { get; private set; }

            private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

            /// <summary>Loads every assembly in BepInEx/plugins under the game's folder, with the
            /// stand-in libraries' own plugins (REPOLib), and starts each plugin whose hard
            /// dependencies are there.</summary>
            public static void Start(string gameRoot)
            {
                Paths.GameRootPath = Path.GetFullPath(gameRoot);
                Directory.CreateDirectory(Paths.PluginPath);
                Directory.CreateDirectory(Paths.ConfigPath);
                PluginInfos.Clear();
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);

                var types = new List<Type>(PluginTypes(typeof(Chainloader).Assembly));
                foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f))
                {
                    Assembly assembly = Load(file);
                    if (assembly != null) types.AddRange(PluginTypes(assembly));
                }

                // Dependencies first: a plugin starts once all it needs has started.
                var pending = types.ToList();
                bool progress = true;
                while (pending.Count > 0 && progress)
                {
                    progress = false;
                    foreach (Type type in pending.ToArray())
                    {
                        var hard = type.GetCustomAttributes<BepInDependency>()
                            .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                            .Select(d => d.DependencyGUID).ToList();
                        bool waiting = hard.Any(g => !PluginInfos.ContainsKey(g) && pending.Any(p => p.GetCustomAttribute<BepInPlugin>().GUID == g));
                        if (waiting) continue;
                        pending.Remove(type);
                        progress = true;
                        BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                        string missing = hard.FirstOrDefault(g => !PluginInfos.ContainsKey(g));
                        if (missing != null)
                        {
                            Log.LogError($"Could not load [{info.Name} {info.Version}] because it has missing dependencies: {missing}");
                            continue;
                        }
                        Log.LogInfo($"Loading [{info.Name} {info.Version}]");
                        PluginInfos[info.GUID] = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                    }
                }
            }

            private static IEnumerable<Type> PluginTypes(Assembly assembly)
            {
                Type[] all;
                try { all = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { all = e.Types.Where(t => t != null).ToArray(); }
                return all.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null);
            }

            // An assembly already in the process under the same name is the one used, so one
            // process never holds two copies of a plugin.
            private static Assembly Load(string file)
            {
                string name = AssemblyName.GetAssemblyName(file).Name;
                Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
                try { return loaded ?? Assembly.LoadFrom(file); }
                catch (Exception e)
                {
                    Log.LogWarning($"Skipping {Path.GetFileName(file)}: {e.Message}");
                    return null;
                }
            }
        }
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
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            T v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object DefaultBoxed;
        internal abstract object Boxed { get; set; }
        internal abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file) { _file = file; }

        public T DefaultValue => (T)DefaultBoxed;

        /// <summary>Setting a value holds it to the range and saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // Always saves, even when the value is unchanged, and raises no SettingChanged
                // event. In BepInEx an unchanged value returns early, a change raises
                // SettingChanged, and saving follows only while SaveOnConfigSet is on.
                _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                _file.Save();
            }
        }

        internal override object Boxed { get => _value; set => _value = (T)value; }
        internal override Type SettingType => typeof(T);
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _fromFile = new Dictionary<(string, string), string>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string path, bool saveOnInit, BepInPlugin owner = null)
        {
            ConfigFilePath = path;
            _owner = owner;
            if (File.Exists(path)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _fromFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The value in the file wins over the default; either is held to its range.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Description = description, DefaultBoxed = defaultValue };
            T value = defaultValue;
            if (_fromFile.TryGetValue((section, key), out string text))
            {
                try { value = (T)Parse(text, typeof(T)); }
                catch (FormatException) { }
            }
            // Binding the same section and key twice adds a second entry, and Save then writes the
            // key twice. BepInEx instead returns the entry already bound.
            _entries.Add(entry);
            entry.Value = value;
            return entry;
        }

        /// <summary>
        /// Only bool, int, float and string are read. Any other type throws FormatException, which
        /// Bind catches, so the default is kept. BepInEx's converter also reads enums, other
        /// numeric types and several Unity types.
        /// </summary>
        private static object Parse(string text, Type type)
        {
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(string)) return text;
            throw new FormatException("unsupported setting type " + type);
        }

        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        private static readonly Dictionary<Type, string> TypeNames = new Dictionary<Type, string>
        {
            [typeof(bool)] = "Boolean", [typeof(int)] = "Int32", [typeof(float)] = "Single", [typeof(string)] = "String",
        };

        /// <summary>
        /// Writes only entries bound so far. A setting read from the file but not yet bound
        /// therefore disappears from disk, as happens when the constructor saves before any Bind.
        /// BepInEx keeps such orphaned entries when it saves.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                sb.AppendLine($"## Plugin GUID: {_owner.GUID}");
                sb.AppendLine();
            }
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.AppendLine($"[{group.Key}]");
                sb.AppendLine();
                foreach (ConfigEntryBase e in group)
                {
                    foreach (string line in (e.Description.Description ?? "").Split('\n'))
                        sb.AppendLine("## " + line);
                    sb.AppendLine($"# Setting type: {TypeNames.GetValueOrDefault(e.SettingType, e.SettingType.Name)}");
                    sb.AppendLine($"# Default value: {Write(e.DefaultBoxed)}");
                    if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine($"{e.Key} = {Write(e.Boxed)}");
                    sb.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public static class Logger
    {
        /// <summary>Every line written, oldest first; a host may read them back.</summary>
        public static List<string> Lines { get; } = new List<string>();

        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);

        internal static void Write(LogLevel level, string source, object message)
        {
            string line = $"[{level}: {source}] {message}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
    }
}
