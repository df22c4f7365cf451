// Stand-in for the MelonLoader mod loader: the melon base class, its logger, its preferences
// (UserData/MelonPreferences.cfg), its folders, the MelonInfo/MelonGame attributes, and the
// loader itself, which finds mods in the Mods folder by their MelonInfo, starts them and gives
// them the game's frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelonLoader {
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute {
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; Version = version; Author = author; }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }

    public abstract class MelonMod {
        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
    }

    public static class MelonLogger {
        public sealed class Instance {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string txt) => Console.WriteLine("[" + _name + "] " + txt);
        }
        // named after the melon whose code is calling
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Msg(string txt) {
            var asm = Assembly.GetCallingAssembly();
            var melon = Loader.Melons.FirstOrDefault(m => m.GetType().Assembly == asm);
            Console.WriteLine("[" + (melon != null ? melon.Info.Name : "MelonLoader") + "] " + txt);
        }
    }

    public class MelonPreferences_Entry<T> {
        public string Identifier { get; internal set; }
        public string Description { get; internal set; }
        public T DefaultValue { get; internal set; }
        public T Value { get; set; }
    }

    public class MelonPreferences_Category {
        internal readonly Dictionary<string, object> Entries = new Dictionary<string, object>();
        public string Identifier { get; internal set; }
        // the file's value, when it has one, overrides the default
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string description) {
            T value = default_value;
            if (MelonPreferences.FileValues.TryGetValue(Identifier + "." + identifier, out string text)) {
                try { value = (T)Convert.ChangeType(text.Trim('"'), typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) { Console.WriteLine("[MelonLoader] " + Identifier + "." + identifier + ": bad value '" + text + "' (" + e.Message + ")"); }
            }
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Description = description, DefaultValue = default_value, Value = value };
            Entries[identifier] = entry;
            return entry;
        }
    }

    public static class MelonPreferences {
        static readonly Dictionary<string, MelonPreferences_Category> _categories = new Dictionary<string, MelonPreferences_Category>();
        static Dictionary<string, string> _file;
        // "[Category]" then "Key = value" lines, read once
        internal static Dictionary<string, string> FileValues {
            // The file is only ever read in this stub and entries are never written back, unlike
            // MelonLoader, which saves the preferences to it.
            get {
                if (_file != null) return _file;
                _file = new Dictionary<string, string>();
                string path = Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"), cat = "";
                if (!File.Exists(path)) return _file;
                foreach (var raw in File.ReadAllLines(path)) {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) { cat = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq > 0 && !line.StartsWith("#")) _file[cat + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                return _file;
            }
        }
        public static MelonPreferences_Category CreateCategory(string identifier) {
            if (!_categories.TryGetValue(identifier, out var c)) _categories[identifier] = c = new MelonPreferences_Category { Identifier = identifier };
            return c;
        }
        public static MelonPreferences_Entry<T> GetEntry<T>(string category, string identifier)
            => _categories.TryGetValue(category, out var c) && c.Entries.TryGetValue(identifier, out var e) ? e as MelonPreferences_Entry<T> : null;
    }

    // Starts the mods and gives them the game's frames.
    public static class Loader {
        internal static readonly List<MelonMod> Melons = new List<MelonMod>();

        public static void LoadMods() {
            if (Melons.Count > 0) return;
            string dir = Path.Combine(AppContext.BaseDirectory, "Mods");
            if (!Directory.Exists(dir)) { Console.WriteLine("[MelonLoader] no Mods folder at " + dir); return; }
            foreach (var file in Directory.GetFiles(dir, "*.dll").OrderBy(f => f)) {
                var asm = Assembly.LoadFrom(file);
                var info = asm.GetCustomAttribute<MelonInfoAttribute>();
                if (info == null || !typeof(MelonMod).IsAssignableFrom(info.SystemType)) { Console.WriteLine("[MelonLoader] " + Path.GetFileName(file) + " has no MelonInfo for a MelonMod; skipped."); continue; }
                var melon = (MelonMod)Activator.CreateInstance(info.SystemType);
                melon.Info = info;
                melon.LoggerInstance = new MelonLogger.Instance(info.Name);
                melon.HarmonyInstance = new HarmonyLib.Harmony(asm.FullName);
                Melons.Add(melon);
                Console.WriteLine("[MelonLoader] Loading " + info.Name + " v" + info.Version + " by " + info.Author);
                melon.OnInitializeMelon();
            }
        }
        public static void OnUpdate() { foreach (var m in Melons) m.OnUpdate(); }
        public static void OnLateUpdate() { foreach (var m in Melons) m.OnLateUpdate(); }
        public static void OnGUI() { foreach (var m in Melons) m.OnGUI(); }
    }
}

namespace MelonLoader.Utils {
    public static class MelonEnvironment {
        // UserData under the folder the game runs in, made when missing
        public static string UserDataDirectory => Directory.CreateDirectory(Path.Combine(Directory.GetCurrentDirectory(), "UserData")).FullName;
    }
}
