// Stand-in for MelonLoader (not served by NuGet here): the members the mod calls. The launcher in
// example/ plays the loader's part (creates the MelonMod, applies its patches, calls its lifecycle,
// steps coroutines each frame).
using System.Collections;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonMod
    {
        public MelonInfoAttribute Info { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }

        // What the loader does when it loads a mod: reads the MelonInfo of the assembly, creates the
        // mod with its logger and Harmony instance.
        public static MelonMod Load(System.Reflection.Assembly assembly)
        {
            var info = (MelonInfoAttribute)Attribute.GetCustomAttribute(assembly, typeof(MelonInfoAttribute))
                ?? throw new InvalidOperationException(assembly.GetName().Name + " has no MelonInfo");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            mod.HarmonyInstance = new HarmonyLib.Harmony(assembly.FullName);
            MelonLogger.Name = info.Name;
            return mod;
        }
    }

    public static class MelonLogger
    {
        // The loaded mod's name, which every line carries as MelonLoader prints it.
        public static string Name { get; set; } = "MelonLoader";
        // Every line as it is printed, for the launcher that watches the console.
        public static event Action<string> Logged;
        private static readonly object gate = new();

        public static void Msg(string text) => Write(Name, text);
        public static void Warning(string text) => Write(Name, "[WARNING] " + text);

        private static void Write(string name, string text)
        {
            lock (gate) Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{name}] {text}");
            Logged?.Invoke(text);
        }
    }

    public static class MelonCoroutines
    {
        private static readonly List<IEnumerator> running = new();

        public static object Start(IEnumerator routine)
        {
            lock (running) running.Add(routine);
            return routine;
        }

        // The launcher calls this once a frame: each running coroutine advances one step.
        public static void Step()
        {
            IEnumerator[] now;
            lock (running) now = running.ToArray();
            foreach (var r in now)
                if (!r.MoveNext())
                    lock (running) running.Remove(r);
        }

        public static int Count { get { lock (running) return running.Count; } }
    }

    public static class MelonPreferences
    {
        public static MelonPreferences_Category CreateCategory(string identifier) => new(identifier);
    }

    public sealed class MelonPreferences_Category
    {
        private readonly List<(string Id, string Description, Func<object> Value)> entries = new();
        private TomlTable loaded;
        private string filePath;

        internal MelonPreferences_Category(string identifier) => Identifier = identifier;

        public string Identifier { get; }

        // Loads the values this file holds for the category, then saves the category there.
        public void SetFilePath(string path)
        {
            filePath = path;
            loaded = null;
            if (File.Exists(path))
            {
                var doc = new TomlParser().Parse(File.ReadAllText(path));
                if (doc.TryGetValue(Identifier, out var table)) loaded = table as TomlTable;
            }
            Save();
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value,
            string display_name = null, string description = null)
        {
            var entry = new MelonPreferences_Entry<T>(default_value);
            if (loaded != null && loaded.TryGetValue(identifier, out var v))
            {
                try { entry.Value = TomletMain.To<T>(v); }
                catch (Exception e) { MelonLogger.Warning($"{Identifier}.{identifier} unreadable, default kept: {e.Message}"); }
            }
            entries.Add((identifier, description, () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            if (filePath == null) return;
            var table = new TomlTable();
            foreach (var (id, description, value) in entries)
            {
                var v = TomletMain.ValueFrom(value());
                if (description != null) v.Comments.PrecedingComment = description;
                table.PutValue(id, v);
            }
            var doc = TomlDocument.CreateEmpty();
            doc.PutValue(Identifier, table);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
            File.WriteAllText(filePath, doc.SerializedValue);
        }
    }

    public sealed class MelonPreferences_Entry<T>
    {
        internal MelonPreferences_Entry(T defaultValue) => Value = defaultValue;

        public T Value { get; set; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // The launcher sets the game folder it is given; UserData/ and <game>_Data/ lie under it.
        public static string GameRootDirectory { get; set; } = Directory.GetCurrentDirectory();
        public static string GameExecutableName { get; } = "Game";
        public static string UserDataDirectory => Path.Combine(GameRootDirectory, "UserData");
        public static string UnityGameDataDirectory => Path.Combine(GameRootDirectory, GameExecutableName + "_Data");
    }
}

namespace MelonLoader.InternalUtils
{
    public static class UnityInformationHandler
    {
        // The game's version as its build reports it; the stand-in game's installer sets it.
        public static string GameVersion { get; set; } = "0.0.0";
    }
}
