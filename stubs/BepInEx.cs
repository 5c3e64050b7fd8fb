// Stand-in for BepInEx: the plug-in base (logger, info, config), its attributes, a config file that
// really reads and writes a .cfg, console logging, and a loader that creates plug-ins on a GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
namespace BepInEx {
  public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
    // As in BepInEx, the constructor takes its info from the loader before Awake runs.
    protected BaseUnityPlugin() {
      var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
      Info = Bootstrap.Chainloader.loading ?? new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
      Info.Instance = this;
      Logger = Logging.Logger.CreateLogSource(meta != null ? meta.Name : GetType().Name);
      Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, (meta != null ? meta.GUID : GetType().Name) + ".cfg"), true);
    }
    protected Logging.ManualLogSource Logger { get; }
    public PluginInfo Info { get; }
    public Configuration.ConfigFile Config { get; }
  }
  public class PluginInfo { public BepInPlugin Metadata { get; internal set; } public string Location { get; internal set; } public BaseUnityPlugin Instance { get; internal set; } }
  public static class Paths {
    // As in BepInEx, BepInEx/config under the game's folder: here the folder of the program that
    // boots the game (the example's or the tests' output folder).
    public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
  }
  [AttributeUsage(AttributeTargets.Class)] public class BepInPlugin : Attribute {
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    public string GUID { get; } public string Name { get; } public Version Version { get; }
  }
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public class BepInDependency : Attribute {
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    public string DependencyGUID { get; } public DependencyFlags Flags { get; }
  }
}
namespace BepInEx.Configuration {
  public class ConfigDefinition { public ConfigDefinition(string section, string key) { Section = section; Key = key; } public string Section { get; } public string Key { get; } }
  public abstract class ConfigEntryBase {
    internal ConfigFile file; internal string description;
    public ConfigDefinition Definition { get; internal set; }
    public abstract object BoxedValue { get; set; }
    internal string Text => Convert.ToString(BoxedValue, System.Globalization.CultureInfo.InvariantCulture);
  }
  public class ConfigEntry<T> : ConfigEntryBase {
    T value;
    public T DefaultValue { get; internal set; }
    /// <summary>
    /// No SettingChanged event is raised here, unlike BepInEx, which raises one when a value is
    /// set.
    /// </summary>
    public T Value { get => value; set { this.value = value; if (file.SaveOnConfigSet) file.Save(); } }
    public override object BoxedValue { get => value; set => Value = (T)value; }
    internal void Load(T v) { value = v; }
  }
  public class ConfigFile {
    readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
    readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
    public ConfigFile(string configPath, bool saveOnInit) {
      ConfigFilePath = configPath; Reload();
      if (saveOnInit) Save();
    }
    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public void Reload() {
      stored.Clear(); if (!File.Exists(ConfigFilePath)) return;
      string section = "";
      foreach (var raw in File.ReadAllLines(ConfigFilePath)) {
        var line = raw.Trim();
        if (line.Length == 0 || line.StartsWith("#")) continue;
        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
        int eq = line.IndexOf('='); if (eq < 0) continue;
        stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
      }
    }
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null) {
      // BepInEx hands back the existing entry for the same section and key, and fails when it is
      // bound again with another type. This stub's lookup filters by type, so a second type makes
      // a second entry.
      var e = entries.OfType<ConfigEntry<T>>().FirstOrDefault(x => x.Definition.Section == section && x.Definition.Key == key);
      if (e != null) return e;
      e = new ConfigEntry<T> { file = this, description = description, Definition = new ConfigDefinition(section, key), DefaultValue = defaultValue };
      e.Load(stored.TryGetValue((section, key), out var text) ? Parse<T>(text, defaultValue) : defaultValue);
      entries.Add(e); if (SaveOnConfigSet) Save();
      return e;
    }
    static T Parse<T>(string text, T fallback) {
      try { return typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text) : (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); } catch { return fallback; }
    }
    // Bound entries are written with their description; values read but not bound yet are kept.
    public void Save() {
      var dir = Path.GetDirectoryName(ConfigFilePath); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
      var all = new SortedDictionary<string, List<(string key, string value, string desc)>>(StringComparer.Ordinal);
      foreach (var e in entries) { stored[(e.Definition.Section, e.Definition.Key)] = e.Text; }
      foreach (var kv in stored) {
        if (!all.TryGetValue(kv.Key.Item1, out var list)) all[kv.Key.Item1] = list = new List<(string, string, string)>();
        list.Add((kv.Key.Item2, kv.Value, entries.FirstOrDefault(e => e.Definition.Section == kv.Key.Item1 && e.Definition.Key == kv.Key.Item2)?.description));
      }
      var w = new System.Text.StringBuilder();
      foreach (var s in all) {
        w.Append('[').Append(s.Key).Append("]\n\n");
        // Only the description is written above each key. BepInEx also writes a file header and
        // each setting's type and default value.
        foreach (var (key, value, desc) in s.Value) { if (!string.IsNullOrEmpty(desc)) w.Append("## ").Append(desc.Replace("\n", "\n## ")).Append('\n'); w.Append(key).Append(" = ").Append(value).Append("\n\n"); }
      }
      File.WriteAllText(ConfigFilePath, w.ToString());
    }
  }
}
namespace BepInEx.Logging {
  public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }
  public class ManualLogSource {
    public ManualLogSource(string sourceName) { SourceName = sourceName; }
    public string SourceName { get; }
    public void Log(LogLevel level, object data) { Logger.Write(level, SourceName, data); }
    public void LogFatal(object data) { Log(LogLevel.Fatal, data); } public void LogError(object data) { Log(LogLevel.Error, data); } public void LogWarning(object data) { Log(LogLevel.Warning, data); }
    public void LogMessage(object data) { Log(LogLevel.Message, data); } public void LogInfo(object data) { Log(LogLevel.Info, data); } public void LogDebug(object data) { Log(LogLevel.Debug, data); }
  }
  public static class Logger {
    // Lines go to standard output as BepInEx's console shows them; Debug lines only when asked for.
    public static LogLevel ConsoleLevels { get; set; } = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;
    public static event Action<LogLevel, string, object> LogWritten;
    public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    internal static void Write(LogLevel level, string source, object data) {
      LogWritten?.Invoke(level, source, data);
      if ((ConsoleLevels & level) != 0) Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + source.PadLeft(10) + "] " + data);
    }
  }
}
namespace BepInEx.Bootstrap {
  public static class Chainloader {
    internal static PluginInfo loading;
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    public static UnityEngine.GameObject ManagerObject { get; private set; }
    // Stand-in's own loader: creates every BepInPlugin type in the assembly on the manager object
    // (Awake runs at once, as in BepInEx) and records its info.
    public static List<BaseUnityPlugin> LoadPlugins(string assemblyPath) {
      var asm = Assembly.LoadFrom(assemblyPath); var made = new List<BaseUnityPlugin>();
      if (!ManagerObject) { ManagerObject = new UnityEngine.GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(ManagerObject); }
      // BepInDependency is never read here, unlike BepInEx, which orders plug-ins by their
      // dependencies and skips those whose hard dependencies are missing.
      foreach (var t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract)) {
        var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin)); if (meta == null) continue;
        loading = new PluginInfo { Metadata = meta, Location = Path.GetFullPath(assemblyPath) };
        try { PluginInfos[meta.GUID] = loading; made.Add((BaseUnityPlugin)ManagerObject.AddComponent(t)); } finally { loading = null; }
      }
      return made;
    }
  }
}
