/*
 * Loads, for each maze type, a maze generation config and an item pool, either from baseline
 * resources embedded in the assembly or by parsing the game's serialized scene files with
 * AssetsTools.NET. Start runs on a worker thread attached to the IL2CPP domain. It tries
 * LoadBaseline first and, when that yields no maze config, calls ReadAll. ReadAll finds the maze
 * scenes through MazeTypesConfigSO, maps each one to a levelN file or to a file inside an
 * Addressables bundle, and calls ReadScene on it. Reader caches opened files, script identities
 * and parsed MonoBehaviours by file name and path id, and after each scene it drops that scene's
 * file. Results is shared by both paths, and Check later diffs it line by line against what the
 * game produced.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using MelonLoader;
using Il2CppInterop.Runtime;
using MelonLoader.InternalUtils;
using MelonLoader.Utils;

namespace TellMeCosmetics.Predict;

/// <summary>
/// Reads each maze type's generation settings and item pool from the game's assets, without loading any scene:
///
///   - MazeGenerator: submaze / safezone / structure settings, landmark and puzzle structures.
///   - RndObjectiveManager: the objective sets and the landmarks each objective needs.
///   - AIWaypointsGenerator: waypoint settings.
///   - RndCustomizationItemsManager and its spawners: the item pool.
///
/// A baseline shipped in the dll is used instead when it matches the game build.
/// </summary>
public static class ScenePreload
{
    /// <summary>Maze type to settings, from the shipped baselines or the scenes read.</summary>
    public static readonly ConcurrentDictionary<int, Result> Results = new();
    /// <summary>
    /// Either member can stay null: a baseline may supply only a pool or only a config for a type,
    /// and ReadScene leaves Pool null when no spawner pool is found.
    /// </summary>
    public sealed class Result { public MazePipeline.Config Maze; public ContractPredictor.Pool Pool; }
    /// <summary>
    /// Built once on first use of Stamp and reused for every baseline parse afterwards.
    /// </summary>
    private static string stamp;
    /// <summary>
    /// Joins the game version with the byte length of GameAssembly.dll, so a baseline matches only
    /// when both are unchanged, for example "&lt;version&gt;/&lt;length&gt;".
    /// </summary>
    public static string Stamp => stamp ??= UnityInformationHandler.GameVersion + "/" + new FileInfo(Path.Combine(MelonEnvironment.GameRootDirectory, "GameAssembly.dll")).Length;
    /// Loads the settings on a worker thread: from the shipped baseline when it matches the build, otherwise from the game's scenes.
    public static void Start(bool debug)
    {
        // The worker attaches to the IL2CPP domain before any work and detaches in finally, so it
        // is detached even when reading throws.
        _ = Task.Run(() => { var thread = IL2CPP.il2cpp_thread_attach(IL2CPP.il2cpp_domain_get()); try
        {
            var timer = Stopwatch.StartNew();
            // Returns as soon as the baseline gave at least one maze config, even when some types
            // still lack a pool; scene reading happens only when no config was loaded.
            if (LoadBaseline()) { MelonLogger.Msg("Preload: game version matches the baseline (" + Stamp + "), using it; scenes not read"); return; }
            // In debug mode every maze type is read, so that Check can compare types that are
            // already cached; otherwise only types for which Wanted is true are read.
            var read = ReadAll(MelonEnvironment.UnityGameDataDirectory, new Il2CppLayouts(), t => debug || Wanted(t), m => MelonLogger.Warning("Preload: " + m));
            var mazes = new List<int>();
            foreach (var (t, r) in read)
            {
                // Only types still missing a config or a pool are handed on.
                Results[t] = r;
                // Results keeps every type that was read, but only wanted types are pushed on to
                // MazePipeline and ContractPredictor and listed in the log.
                if (!Wanted(t)) continue;
                MazePipeline.Store(r.Maze, false);
                // A null pool is skipped, so the maze config can still be stored when no spawner
                // was found.
                if (r.Pool != null) ContractPredictor.StoreIfMissing(t, r.Pool);
                mazes.Add(t);
            }
            MelonLogger.Msg($"Preload: no baseline for build {Stamp}, read {read.Count} maze scenes in {timer.ElapsedMilliseconds} ms, cached maze types [{string.Join(",", mazes)}]");
        }
        catch (Exception e) { MelonLogger.Warning($"Preload failed: {e}"); }
        finally { IL2CPP.il2cpp_thread_detach(thread); } });
    }

    /// <summary>
    /// True when either half is absent, so a type that has a config but no pool is still read
    /// again.
    /// </summary>
    internal static bool Wanted(int t) => MazePipeline.Get(t) == null || ContractPredictor.GetPool(t) == null;

    // maze.bin holds the configs of every type, baseline.pool.<type> one pool each.
    private static bool LoadBaseline()
    {
        // Set only by configs from maze.bin; pool resources alone never make LoadBaseline report
        // success.
        var any = false;
        var assembly = typeof(ScenePreload).Assembly;
        // Every resource whose name starts with "baseline." is opened and disposed in turn; other
        // names are ignored.
        foreach (var name in assembly.GetManifestResourceNames().Where(r => r.StartsWith("baseline.")))
            using (var stream = assembly.GetManifestResourceStream(name))
            if (name == "baseline.TellMeCosmetics.maze.bin")
            {
                // The build stamp is passed on, so the config parser gets it along with the
                // stream.
                foreach (var c in MazePipeline.Parse(stream, Stamp).Values)
                {
                    // GetOrAdd lets a config and a pool resource for the same type fill the same
                    // Result, whichever comes first.
                    Results.GetOrAdd(c.MazeType, _ => new Result()).Maze = c;
                    MazePipeline.Store(c, false);
                    any = true;
                }
            }
            else if (name.StartsWith("baseline.pool.") && int.TryParse(name.Split('.')[2], out var mazeType))
            {
                var lines = new List<string>();
                // Reads the whole resource into a line array, which is the form
                // ContractPredictor.Parse takes.
                using (var reader = new StreamReader(stream)) while (reader.ReadLine() is { } line) lines.Add(line);
                // A null result from Parse skips this resource; the using around the stream still
                // disposes it.
                if (ContractPredictor.Parse(lines.ToArray(), Stamp) is not { } pool) continue;
                Results.GetOrAdd(mazeType, _ => new Result()).Pool = pool;
                ContractPredictor.StoreIfMissing(mazeType, pool);
            }
        return any;
    }

    // Compares what the preload holds for a type with what the game produced.
    public static void Check(int mazeType, MazePipeline.Config captured, ContractPredictor.Pool capturedPool)
    {
        // Types read neither from a baseline nor from a scene produce one log line and no
        // comparison.
        if (!Results.TryGetValue(mazeType, out var preload)) { MelonLogger.Msg($"🧪Preload maze type {mazeType}: NOT PRELOADED (no baseline or scene for it)"); return; }
        // The config is compared only when both sides exist; the comparison runs on the text dumps
        // of the two configs.
        if (captured != null && preload.Maze != null) Report($"maze type {mazeType} config", MazePipeline.Dump(preload.Maze), MazePipeline.Dump(captured));
        // A type with no preloaded pool is compared against an empty dump, so every captured pool
        // line is listed as a mismatch.
        if (capturedPool != null) Report($"maze type {mazeType} pool", preload.Pool == null ? System.Array.Empty<string>() : ContractPredictor.Lines(preload.Pool), ContractPredictor.Lines(capturedPool));
    }

    // Logs every line that differs between the two dumps.
    private static void Report(string what, string[] preload, string[] game)
    {
        // Walks up to the longer length, and any index past either end counts as a difference.
        // Example: preload [a, b] against game [a, c, d] gives indices 1 and 2, and index 2 shows
        // "-" for the preload side.
        var diffs = Enumerable.Range(0, Math.Max(preload.Length, game.Length)).Where(i => i >= preload.Length || i >= game.Length || preload[i] != game[i])
            .Select(i => "\n  preload: " + (i < preload.Length ? preload[i] : "-") + "\n  game:    " + (i < game.Length ? game[i] : "-")).ToList();
        // All differences are joined into one log message after MISMATCH; no differences gives a
        // single MATCH line.
        MelonLogger.Msg("🧪Preload " + what + " " + (diffs.Count == 0 ? "MATCH" : "MISMATCH" + string.Concat(diffs)));
    }

    #region type templates

    /// The fields every MonoBehaviour starts with.
    private static readonly List<AssetTypeTemplateField> Header =
    [
        PPtr("m_GameObject"), Prim("m_Enabled", "UInt8", AssetValueType.UInt8, true),
        PPtr("m_Script"), Prim("m_Name", "string", AssetValueType.String, true),
    ];

    /// <summary>
    /// IsAligned makes the reader pad to a 4-byte boundary after the value, which matters only for
    /// values shorter than 4 bytes and for strings.
    /// </summary>
    private static AssetTypeTemplateField Prim(string name, string type, AssetValueType vt, bool align) => new()
    { Name = name, Type = type, ValueType = vt, HasValue = true, IsAligned = align, Children = [] };

    /// <summary>
    /// An array is serialized as an int size followed by that many elements of the second child's
    /// template, and is aligned after its last element.
    /// </summary>
    private static AssetTypeTemplateField Array(string name, AssetTypeTemplateField elem) => new()
    {
        Name = name, Type = "Array", ValueType = AssetValueType.Array, IsArray = true, HasValue = true, IsAligned = true,
        Children = [Prim("size", "int", AssetValueType.Int32, false), elem],
    };

    /// <summary>
    /// A class has no value of its own, and its children are read in list order, so the order of
    /// the list must match the serialized layout.
    /// </summary>
    private static AssetTypeTemplateField Class(string name, string type, List<AssetTypeTemplateField> children) =>
        new() { Name = name, Type = type, ValueType = AssetValueType.None, Children = children };

    /// <summary>
    /// An object reference is always two values: the index into the file's externals (0 for the
    /// same file) and the object's path id.
    /// </summary>
    private static AssetTypeTemplateField PPtr(string name) => Class(name, "PPtr",
        [Prim("m_FileID", "int", AssetValueType.Int32, false), Prim("m_PathID", "SInt64", AssetValueType.Int64, false)]);

    /// <summary>
    /// Vector-like Unity structs are read as consecutive unaligned floats named after their
    /// components.
    /// </summary>
    private static AssetTypeTemplateField Floats(string name, params string[] fields) => Class(name, "floats",
        fields.Select(f => Prim(f, "float", AssetValueType.Float, false)).ToList());

    /// <summary>
    /// Integer vectors use the serialized m_X, m_Y and m_Z names, which are also the names that
    /// ReadScene looks up on Dimensions.
    /// </summary>
    private static AssetTypeTemplateField Ints(string name, params string[] fields) => Class(name, "ints",
        fields.Select(f => Prim(f, "int", AssetValueType.Int32, false)).ToList());

    /// Template for a primitive or an inline Unity struct; null for anything else.
    private static AssetTypeTemplateField Builtin(string fullName, string name, bool isField) => fullName switch
    {
        "System.Boolean" => Prim(name, "bool", AssetValueType.Bool, isField),
        "System.Byte" => Prim(name, "UInt8", AssetValueType.UInt8, isField),
        "System.SByte" => Prim(name, "SInt8", AssetValueType.Int8, isField),
        "System.Int16" => Prim(name, "SInt16", AssetValueType.Int16, isField),
        "System.Char" or "System.UInt16" => Prim(name, "UInt16", AssetValueType.UInt16, isField),
        "System.Int32" => Prim(name, "int", AssetValueType.Int32, false),
        "System.UInt32" => Prim(name, "unsigned int", AssetValueType.UInt32, false),
        "System.Int64" => Prim(name, "SInt64", AssetValueType.Int64, false),
        "System.UInt64" => Prim(name, "UInt64", AssetValueType.UInt64, false),
        "System.Single" => Prim(name, "float", AssetValueType.Float, false),
        "System.Double" => Prim(name, "double", AssetValueType.Double, false),
        "System.String" => Prim(name, "string", AssetValueType.String, true),

        "UnityEngine.Vector2" => Floats(name, "x", "y"),
        "UnityEngine.Vector3" => Floats(name, "x", "y", "z"),
        "UnityEngine.Vector4" or "UnityEngine.Quaternion" => Floats(name, "x", "y", "z", "w"),
        "UnityEngine.Color" => Floats(name, "r", "g", "b", "a"),
        "UnityEngine.Rect" => Floats(name, "x", "y", "width", "height"),
        "UnityEngine.Bounds" => Class(name, "Bounds", [Floats("m_Center", "x", "y", "z"), Floats("m_Extent", "x", "y", "z")]),
        "UnityEngine.Matrix4x4" => Floats(name, Enumerable.Range(0, 16).Select(i => $"e{i % 4}{i / 4}").ToArray()),
        "UnityEngine.Vector2Int" => Ints(name, "m_X", "m_Y"),
        "UnityEngine.Vector3Int" => Ints(name, "m_X", "m_Y", "m_Z"),
        "UnityEngine.Color32" => Prim(name, "rgba", AssetValueType.UInt32, false),
        "UnityEngine.LayerMask" => Class(name, "BitField", [Prim("m_Bits", "unsigned int", AssetValueType.UInt32, false)]),

        // Serialized inline but not supported here.
        "UnityEngine.RectInt" or "UnityEngine.Hash128" or "UnityEngine.RectOffset" or
        "UnityEngine.BoundsInt" or "UnityEngine.AnimationCurve" or "UnityEngine.Gradient" or "UnityEngine.GUIStyle"
            => throw new NotSupportedException($"Unity type {fullName} ({name})"),
        _ => null,   // Unity object reference, or a serializable class
    };

    #endregion

    #region reader

    /// <summary>
    /// Supplies the serialized field templates of a script class that is found by assembly,
    /// namespace and class name.
    /// </summary>
    public interface ILayouts
    {
        /// <summary>
        /// A null return means the class is unknown, and Reader.Read then yields null for such
        /// MonoBehaviours.
        /// </summary>
        List<AssetTypeTemplateField> ScriptFields(string assembly, string ns, string name);
    }

    /// Derives a script's field list from whatever engine assemblies the layouts come from.
    public abstract class LayoutSource : ILayouts
    {
        /// <summary>
        /// A field marked SerializeReference is stored by id rather than inline, so Fields turns it
        /// into a single SInt64.
        /// </summary>
        public sealed record FieldInfo(string Name, object Type, bool SerializeReference);
        /// <summary>
        /// Field treats a null from ArrayElement as "not an array" and a null from EnumUnderlying
        /// as "not an enum"; a null from FindClass makes ScriptFields return null.
        /// </summary>
        protected abstract object FindClass(string assembly, string ns, string name);
        protected abstract string FullName(object t);
        protected abstract object ArrayElement(object t);
        protected abstract object EnumUnderlying(object t);
        protected abstract bool IsUnityObject(object t);
        protected abstract bool IsSerializableClass(object t);
        protected abstract IEnumerable<FieldInfo> SerializedFields(object t);
        /// <summary>
        /// Caches per script key, including null results, so an unknown class is looked up only
        /// once per LayoutSource.
        /// </summary>
        private readonly Dictionary<string, List<AssetTypeTemplateField>> cache = new();
        public List<AssetTypeTemplateField> ScriptFields(string assembly, string ns, string name)
        {
            var key = $"{assembly}|{ns}|{name}";
            // A class that is found is expanded starting at depth 0, and its nested serializable
            // classes count upward from there.
            if (!cache.TryGetValue(key, out var fields)) cache[key] = fields = FindClass(assembly, ns, name) is { } type ? Fields(type, 0) : null;
            return fields;
        }

        /// <summary>
        /// Fields for which Field gives null (a jagged array, a type neither builtin nor
        /// serializable, or one nested too deep) are left out of the list.
        /// </summary>
        private List<AssetTypeTemplateField> Fields(object t, int depth) => SerializedFields(t)
            .Select(f => f.SerializeReference ? Prim(f.Name, "SInt64", AssetValueType.Int64, false) : Field(f.Name, f.Type, depth, true))
            .Where(f => f != null).ToList();

        /// <summary>
        /// The checks run in a fixed order: arrays, then enums as their underlying primitive, then
        /// Unity object references, then builtins, then serializable classes. For example, an int[]
        /// field becomes Array(name) with an int "data" element.
        /// </summary>
        private AssetTypeTemplateField Field(string name, object t, int depth, bool isField)
        {
            if (ArrayElement(t) is { } elem)
            {
                if (ArrayElement(elem) != null) return null;      // jagged array
                // Elements are built with isField false, so byte, bool and short elements are
                // packed without per-element padding, while the array as a whole is still aligned.
                return Field("data", elem, depth, false) is { } item ? Array(name, item) : null;
            }
            // An enum is laid out exactly like its underlying integer type, e.g. a byte-backed
            // enum is read as UInt8.
            if (EnumUnderlying(t) is { } underlying) return Builtin(FullName(underlying), name, isField);
            if (IsUnityObject(t)) return PPtr(name);
            if (Builtin(FullName(t), name, isField) is { } builtin) return builtin;
            // Nesting stops at depth 10, where a serializable class yields null and is dropped
            // from its parent's field list.
            return IsSerializableClass(t) && depth < 10 ? Class(name, FullName(t), Fields(t, depth + 1)) : null;
        }
    }

    /// Reads scripts out of one game install, opening asset files and bundles on demand.
    internal sealed class Reader : IDisposable
    {
        /// <summary>
        /// Owns every file and bundle this Reader opens; Dispose unloads them all together.
        /// </summary>
        private readonly AssetsManager am = new();
        private readonly string dataDir;
        private readonly ILayouts layouts;
        // Keyed by file name and path id.
        private readonly Dictionary<(string file, long path), (string assembly, string ns, string cls)> scripts = new();
        /// <summary>
        /// Parsed MonoBehaviours, including null for objects whose layout was unknown, so they are
        /// not parsed twice.
        /// </summary>
        private readonly Dictionary<(string file, long path), AssetTypeValueField> values = new();

        public Reader(string dataDir, ILayouts layouts)
        {
            this.dataDir = dataDir;
            this.layouts = layouts;
        }

        public void Dispose() => am.UnloadAll(true);

        #region file access

        /// <summary>
        /// Keyed by file name without case; a name found nowhere is stored as null and not searched
        /// for again.
        /// </summary>
        private readonly Dictionary<string, AssetsFileInstance> files = new(StringComparer.OrdinalIgnoreCase);
        /// Opens a file from the data folder or from a registered bundle; null if neither has it.
        public AssetsFileInstance File(string name)
        {
            if (!files.TryGetValue(name, out var f))
            {
                var path = Path.Combine(dataDir, name);
                // The data folder is checked before bundles, and a bundled file can be opened only
                // after AddBundles has registered it. Dependencies are not loaded here; externals
                // are opened one by one when Resolve needs them.
                files[name] = f = System.IO.File.Exists(path) ? am.LoadAssetsFile(path, loadDeps: false)
                    : bundleEntries.TryGetValue(name, out var e) ? am.LoadAssetsFileFromBundle(e.bundle, e.index, loadDeps: false) : null;
            }
            return f;
        }

        private readonly Dictionary<string, (BundleFileInstance bundle, int index)> bundleEntries = new(StringComparer.OrdinalIgnoreCase);

        /// Registers every serialized file inside the bundles under dir and returns their names.
        public List<string> AddBundles(string dir)
        {
            var names = new List<string>();
            // A missing folder yields an empty list rather than an error.
            if (!Directory.Exists(dir)) return names;
            foreach (var path in Directory.GetFiles(dir, "*.bundle", SearchOption.AllDirectories))
            {
                // Each bundle stays loaded in the manager, because the registered entries point
                // into it by index.
                var b = am.LoadBundleFile(path, false);
                var infos = b.file.BlockAndDirInfo.DirectoryInfos;
                for (var i = 0; i < infos.Count; i++)
                    if ((infos[i].Flags & 4u) != 0)     // a serialized file
                    {
                        // A later bundle holding a file of the same name replaces the earlier
                        // entry.
                        bundleEntries[infos[i].Name] = (b, i);
                        names.Add(infos[i].Name);
                    }
            }
            return names;
        }

        /// <summary>
        /// Frees a file and its cached MonoBehaviour values; passing null does nothing, which lets
        /// a finally block call it after a failed open.
        /// </summary>
        public void Unload(AssetsFileInstance f)
        {
            if (f == null) return;
            am.UnloadAssetsFile(f);
            files.Remove(f.name);
            foreach (var k in values.Keys.Where(k => k.file == f.name).ToList()) values.Remove(k);
        }
        #endregion

        #region objects

        /// Null on a null reference or a dummy node (pptr to fileID 0 pathID 0).
        public (AssetsFileInstance file, AssetFileInfo info)? Resolve(AssetsFileInstance f, AssetTypeValueField pptr)
        {
            // A reference field that is absent from the template comes back as a dummy, and this
            // treats it like a null reference.
            if (pptr == null || pptr.IsDummy) return null;
            var fileId = pptr["m_FileID"].AsInt;
            var pathId = pptr["m_PathID"].AsLong;
            // A path id of 0 is the null reference, whatever the file id.
            if (pathId == 0) return null;
            // A nonzero file id N names external N-1 of the referencing file, e.g. file id 2 uses
            // Externals[1]; ids past the end give null.
            if (fileId != 0)
            {
                var externals = f.file.Metadata.Externals;
                if (fileId - 1 >= externals.Count) return null;
                // The external is opened by its bare file name, so it is found either in the data
                // folder or among the registered bundle entries.
                f = File(Path.GetFileName(externals[fileId - 1].PathName));
                if (f == null) return null;
            }
            // Null when the target file has no object with that path id.
            return f.file.GetAssetInfo(pathId) is { } info ? (f, info) : null;
        }

        /// <summary>
        /// Moves the file's shared reader to the object's start; the object must be parsed before
        /// another At call on the same file moves the reader again.
        /// </summary>
        private AssetsFileReader At(AssetsFileInstance f, AssetFileInfo info)
        {
            var r = f.file.Reader;
            r.Position = info.GetAbsoluteByteOffset(f.file);
            return r;
        }

        /// Assembly, namespace and class name of a MonoBehaviour's script; nulls for any other object.
        public (string assembly, string ns, string cls) Script(AssetsFileInstance f, AssetFileInfo mb)
        {
            // Any object that is not a MonoBehaviour yields (null, null, null) and is not cached.
            if (mb.TypeId != (int)AssetClassID.MonoBehaviour) return default;
            if (scripts.TryGetValue((f.name, mb.PathId), out var s)) return s;
            // Only the common header is parsed here, because that is enough to reach the m_Script
            // reference before the script's own layout is known.
            var head = Class("Base", "MonoBehaviour", Header).MakeValue(At(f, mb));
            s = default;
            // An unresolvable script leaves all three names null, and that result is cached like
            // any other.
            if (Resolve(f, head["m_Script"]) is var (sf, si))
            {
                // The reader is positioned on the referenced MonoScript object, and its class,
                // namespace and assembly strings are read in that serialized order.
                var r = At(sf, si);
                r.ReadCountStringInt32(); r.Align();     // m_Name
                r.Position += 20;                        // m_ExecutionOrder, m_PropertiesHash
                var cls = r.ReadCountStringInt32(); r.Align();
                var ns = r.ReadCountStringInt32(); r.Align();
                var assembly = r.ReadCountStringInt32(); r.Align();
                s = (assembly, ns, cls);
            }
            return scripts[(f.name, mb.PathId)] = s;
        }

        /// The MonoBehaviour with its script's fields. Null when the object is not a MonoBehaviour or its script's layout is unknown.
        public AssetTypeValueField Read(AssetsFileInstance f, AssetFileInfo info)
        {
            // A cached entry may be null, and it is returned as is.
            if (info.TypeId != (int)AssetClassID.MonoBehaviour) return null;
            if (values.TryGetValue((f.name, info.PathId), out var v)) return v;
            var (assembly, ns, cls) = Script(f, info);
            // Without a class name, or without a known layout for it, nothing is parsed and null
            // is cached.
            var fields = cls == null ? null : layouts.ScriptFields(assembly, ns, cls);
            // The header fields are prefixed so the template covers the object from its first
            // byte.
            v = fields == null ? null : Class("Base", cls, [.. Header, .. fields]).MakeValue(At(f, info));
            return values[(f.name, info.PathId)] = v;
        }

        /// Reads the object a PPtr points at; `where` is the file it came from so refs inside it resolve.
        public AssetTypeValueField Deref(AssetsFileInstance f, AssetTypeValueField pptr, out AssetsFileInstance where)
        {
            where = null;
            // The out file is set only when the reference resolves, so that references read from
            // the result are resolved against the file they came from.
            if (Resolve(f, pptr) is not { } to) return null;
            where = to.file;
            return Read(to.file, to.info);
        }

        /// A GameObject's components.
        public IEnumerable<(AssetsFileInstance, AssetFileInfo)> Components(AssetsFileInstance f, AssetFileInfo go)
        {
            // Only the component array is needed, and components in other files resolve through
            // Resolve like any other reference.
            if (go.TypeId != (int)AssetClassID.GameObject) yield break;
            var obj = GameObject.MakeValue(At(f, go));
            foreach (var c in obj["m_Component"].Children)
                if (Resolve(f, c["component"]) is var (cf, ci))
                    yield return (cf, ci);
        }

        /// <summary>
        /// Walks the GameObject tree depth first, calling component for every component of each
        /// active GameObject. An inactive GameObject stops the walk for its whole subtree, and each
        /// GameObject's own components are reported before its children are visited.
        /// </summary>
        public void ActiveHierarchy(AssetsFileInstance f, AssetFileInfo go, Action<AssetsFileInstance, AssetFileInfo> component)
        {
            var obj = GameObject.MakeValue(At(f, go));
            if (!obj["m_IsActive"].AsBool) return;
            foreach (var (cf, ci) in Components(f, go))
            {
                // The callback sees the Transform itself too, before its children are walked.
                component(cf, ci);
                if (ci.TypeId is (int)AssetClassID.Transform or (int)AssetClassID.RectTransform) // RectTransform keeps m_GameObject and m_Children at the same offsets
                {
                    // Each child entry points at a child Transform; that Transform's m_GameObject
                    // leads back to the GameObject that is then walked.
                    var t = Transform.MakeValue(At(cf, ci));
                    foreach (var child in t["m_Children"].Children)
                        if (Resolve(cf, child) is var (kf, ki)
                            && Resolve(kf, Transform.MakeValue(At(kf, ki))["m_GameObject"]) is var (gf, gi))
                            ActiveHierarchy(gf, gi, component);
                }
            }
        }
        #endregion

        #region queries

        /// Every MonoBehaviour in the file whose concrete type is the given name.
        public IEnumerable<AssetFileInfo> Scripts(AssetsFileInstance f, string cls)
            => f.file.GetAssetsOfType(AssetClassID.MonoBehaviour).Where(i => Script(f, i).cls == cls);
        #endregion

        #region template dsl

        /// <summary>
        /// The fields are listed in serialized order up to m_IsActive, which is the last one
        /// ActiveHierarchy reads; later fields are never parsed.
        /// </summary>
        private static readonly AssetTypeTemplateField GameObject =
            Class("GameObject", "GameObject", [
                Array("m_Component", Class("data", "ComponentPair", [PPtr("component")])),
                Prim("m_Layer", "unsigned int", AssetValueType.UInt32, false),
                Prim("m_Name", "string", AssetValueType.String, true),
                Prim("m_Tag", "UInt16", AssetValueType.UInt16, false),
                Prim("m_IsActive", "bool", AssetValueType.Bool, true)]);

        /// <summary>
        /// Parsing stops at m_Children, so the fields after it are not part of the template.
        /// </summary>
        private static readonly AssetTypeTemplateField Transform =
            Class("Transform", "Transform", [
                PPtr("m_GameObject"), Floats("m_LocalRotation", "x", "y", "z", "w"),
                Floats("m_LocalPosition", "x", "y", "z"), Floats("m_LocalScale", "x", "y", "z"),
                Array("m_Children", PPtr("data"))]);
        #endregion
    }

    #region scene readers

    /// <summary>
    /// Template for the AssetBundle object, read up to m_SceneHashes. BundleScenes uses that
    /// array's pairs to map a scene location from the catalog to the name of the serialized file
    /// holding the scene.
    /// </summary>
    private static readonly AssetTypeTemplateField AssetBundle = Class("AssetBundle", "AssetBundle", [
            Prim("m_Name", "string", AssetValueType.String, true),
            Array("m_PreloadTable", PPtr("data")),
            Array("m_Container", StringPair(AssetInfo("second"))),
            AssetInfo("m_MainAsset"),
            Prim("m_RuntimeCompatibility", "unsigned int", AssetValueType.UInt32, false),
            Prim("m_AssetBundleName", "string", AssetValueType.String, true),
            Array("m_Dependencies", Prim("data", "string", AssetValueType.String, true)),
            Prim("m_IsStreamedSceneAssetBundle", "bool", AssetValueType.Bool, true),
            Prim("m_ExplicitDataLayout", "int", AssetValueType.Int32, false),
            Prim("m_PathFlags", "int", AssetValueType.Int32, false),
            Array("m_SceneHashes", StringPair(Prim("second", "string", AssetValueType.String, true))),
        ]);
    /// <summary>
    /// Preload range plus the referenced asset, used both for container entries and for the main
    /// asset.
    /// </summary>
    private static AssetTypeTemplateField AssetInfo(string name) => Class(name, "AssetInfo",
        [Prim("preloadIndex", "int", AssetValueType.Int32, false), Prim("preloadSize", "int", AssetValueType.Int32, false), PPtr("asset")]);
    /// <summary>
    /// Pair entry whose first element is always a string, with the second element's template given
    /// by the caller.
    /// </summary>
    private static AssetTypeTemplateField StringPair(AssetTypeTemplateField second) => Class("data", "pair",
        [Prim("first", "string", AssetValueType.String, true), second]);

    /// Scene paths of the build, from globalgamemanagers.
    private static List<string> SceneNames(Reader rd)
    {
        // Throws when globalgamemanagers cannot be opened or has no BuildSettings; in ReadAll that
        // happens before any scene is tried.
        var f = rd.File("globalgamemanagers");
        var buildSettings = f.file.GetAssetsOfType(AssetClassID.BuildSettings).First();
        // m_Scenes is taken to be the first serialized field of BuildSettings, so only it is
        // parsed, straight from the object's offset.
        var scenes = Array("m_Scenes", Prim("data", "string", AssetValueType.String, true)).MakeValue(f.file.Reader, buildSettings.GetAbsoluteByteOffset(f.file));
        // List order is the build index, and ReadAll turns index n into the file name leveln.
        return scenes.Children.Select(c => c.AsString).ToList();
    }

    private static List<(int type, string scene)> MazeScenes(Reader rd)
    {
        // Files are searched in a fixed order: resources.assets, globalgamemanagers.assets, then
        // sharedassets0 to sharedassets99. The first file holding a MazeTypesConfigSO wins.
        foreach (var name in new[] { "resources.assets", "globalgamemanagers.assets" }.Concat(Enumerable.Range(0, 100).Select(i => $"sharedassets{i}.assets")))
        {
            var f = rd.File(name);
            if (f == null) continue;
            // Files without the config are skipped; only the first matching object in a file is
            // used.
            if (rd.Scripts(f, "MazeTypesConfigSO").FirstOrDefault() is not { } mbi) continue;
            var cfg = rd.Read(f, mbi);
            // the element index is the maze type
            return cfg["mazeTypesData"].Children.Select((d, i) => (type: i, scene: d["sceneName"].AsString))
                .Where(x => !string.IsNullOrEmpty(x.scene)).ToList();
        }
        // Empty when no file holds the config, which makes ReadAll log it and stop.
        return [];
    }

    /// Scene key -> the name of the bundled file that holds the scene.
    private static Dictionary<string, string> BundleScenes(Reader rd, string aaDir)
    {
        // The keys are the catalog's string keys, and ReadAll looks scenes up by name, so a
        // bundled scene is found only when its catalog key equals the scene name, ignoring case.
        var scenes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var catalog = Path.Combine(aaDir, "catalog.json");
        // Without a catalog no bundles are registered at all and an empty map is returned.
        if (!File.Exists(catalog)) return scenes;
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The bundles must be registered before rd.File(name), because these files exist only
        // inside bundles.
        foreach (var name in rd.AddBundles(aaDir))
        {
            var file = rd.File(name);
            foreach (var bundleInfo in file.file.GetAssetsOfType(AssetClassID.AssetBundle))
                foreach (var p in AssetBundle.MakeValue(file.file.Reader, bundleInfo.GetAbsoluteByteOffset(file.file))["m_SceneHashes"].Children)
                    hashes[p["first"].AsString] = p["second"].AsString;
        }
        // Locations with no matching scene hash in any bundle are dropped.
        foreach (var (key, location) in CatalogScenes(catalog))
            if (hashes.TryGetValue(location, out var name)) scenes[key] = name;
        return scenes;
    }

    /// Keys and scene locations from an Addressables catalog.json.
    private static List<(string key, string location)> CatalogScenes(string catalogPath)
    {
        // The whole catalog file is parsed in memory and the document is disposed at the end of
        // the method.
        using var doc = JsonDocument.Parse(File.ReadAllText(catalogPath));
        var root = doc.RootElement;
        var prefixes = root.TryGetProperty("m_InternalIdPrefixes", out var pfx) ? pfx.EnumerateArray().Select(x => x.GetString()).ToArray() : [];
        string Location(string id)
        {
            var hash = id.IndexOf('#');
            // An id of the form "n#rest" is expanded with prefix n. For example, with prefixes
            // ["A/"] the id "0#b.unity" becomes "A/b.unity". Ids without '#', with '#' first, or
            // with an out-of-range prefix are kept unchanged.
            return hash > 0 && int.TryParse(id[..hash], out var prefix) && prefix < prefixes.Length ? prefixes[prefix] + id[(hash + 1)..] : id;
        }
        // Indexed by position, because entry records refer to locations by index.
        var locations = root.GetProperty("m_InternalIds").EnumerateArray().Select(x => Location(x.GetString())).ToArray();
        byte[] Base64(string n) => Convert.FromBase64String(root.GetProperty(n).GetString());
        var keyData = Base64("m_KeyDataString");
        var bucketData = Base64("m_BucketDataString");
        var entryData = Base64("m_EntryDataString");

        var keys = new List<(string, string)>();
        // Bucket data starts with an int count, and each bucket is an int key offset and an int
        // entry count followed by that many int entry indexes.
        int pos = 0, count = BitConverter.ToInt32(bucketData, pos);
        pos += 4;
        for (var i = 0; i < count; i++)
        {
            int offset = BitConverter.ToInt32(bucketData, pos), entries = BitConverter.ToInt32(bucketData, pos + 4);
            pos += 8;
            // The byte at the key offset gives the key kind, the next int gives the byte length,
            // and the text starts 5 bytes in. For example, an ASCII key "Maze" is the byte 0, the
            // int 4, then the 4 bytes of the text.
            string key = keyData[offset] switch
            {
                0 => Encoding.ASCII.GetString(keyData, offset + 5, BitConverter.ToInt32(keyData, offset + 1)),
                1 => Encoding.Unicode.GetString(keyData, offset + 5, BitConverter.ToInt32(keyData, offset + 1)),
                _ => null,          // other key types are skipped
            };
            // The entries are consumed even when the key was skipped, so that pos stays on the
            // next bucket.
            for (var j = 0; j < entries; j++)
            {
                var entry = BitConverter.ToInt32(bucketData, pos);
                // Entry data is read as an int at 4 plus 28 times the entry index, so entry 2
                // reads the int at byte 60.
                var locationIndex = BitConverter.ToInt32(entryData, 4 + entry * 28);
                var location = locations[locationIndex];
                // Only string keys that point at .unity locations are kept; one key may be added
                // once per entry.
                if (key != null && location.EndsWith(".unity")) keys.Add((key, location));
                pos += 4;
            }
        }
        return keys;
    }
    #endregion

    #region maze

    /// <summary>
    /// Builds the config and pool of one maze scene from its first MazeGenerator; null when the
    /// scene has none.
    /// </summary>
    internal static Result ReadScene(Reader rd, AssetsFileInstance f, int mazeType)
    {
        var mgInfo = rd.Scripts(f, "MazeGenerator").FirstOrDefault();
        if (mgInfo == null) return null;
        var mg = rd.Read(f, mgInfo);

        #region structures
        // Prefabs get small ids in first-seen order across every structure list of this scene,
        // with 0 meaning no prefab. For example, prefabs A, B, A give 1, 2, 1.
        var prefabIds = new Dictionary<(string, long), int>();
        MazeStructures.Structure Struct(AssetsFileInstance from, AssetTypeValueField pptr)
        {
            if (rd.Deref(from, pptr, out var mf) is not { } d) return null;
            var prefab = 0;
            // When the prefab reference does not resolve, prefab stays 0; when it was seen before,
            // TryGetValue sets its existing id.
            if (rd.Resolve(mf, d["Prefab"]) is var (pf, pi) && !prefabIds.TryGetValue((pf.name, pi.PathId), out prefab))
                prefabIds[(pf.name, pi.PathId)] = prefab = prefabIds.Count + 1;
            return new() { DimX = d["Dimensions"]["m_X"].AsInt, DimY = d["Dimensions"]["m_Y"].AsInt,
                SubmazeMask = d["supportedSubmazes"].AsInt, PrefabId = prefab,
                Border = d["Border"].Children.Select(c => c.AsInt).ToArray(),
                NonWalkable = d["nonWalkableOverrides"].Children.Select(c => (x: c["m_X"].AsInt, y: c["m_Y"].AsInt)).ToArray(),
                // each entry points at an objective asset; its name is kept
                Objectives = d["supportedObjectives"].Children.Select(c => rd.Deref(mf, c, out _)).Where(o => o != null).Select(o => o["m_Name"].AsString).ToArray() };
        }
        // References that cannot be read become null entries, so positions match the source array.
        MazeStructures.Structure[] Structs(AssetsFileInstance from, AssetTypeValueField arr) => arr.Children.Select(c => Struct(from, c)).ToArray();
        #endregion

        #region objectives
        // Every numeric setting is copied from the MazeGenerator's serialized fields;
        // CanChangeDist is set to true for every scene read here.
        var c = new MazePipeline.Config() { MazeType = mazeType,
            SubmazeTries = mg["submazeTries"].AsInt, StructureAttempts = mg["structureAttempts"].AsInt,
            EdgeDist = mg["landmarkDistanceFromEdge"].AsInt, MinRequired = mg["minRequiredLandmarksSpawned"].AsInt,
            MinDistStartEnd = mg["minDistanceFromStartToEndPiece"].AsInt, MinDistEdge = mg["minDistanceFromEdgeToStartEndPiece"].AsInt,
            CanChangeDist = true,
            RequireAtLeastOneLandmark = mg["requireAtLeastOneLandmark"].AsBool,
            SubChance = mg["subGenerationSettings"]["chance"].AsFloat,
            SubRMin = mg["subGenerationSettings"]["radiusMin"].AsInt,
            SubRMax = mg["subGenerationSettings"]["radiusMax"].AsInt,
            SubPct = mg["subGenerationSettings"]["radiusMaxMapPercent"].AsFloat,
            Subs = mg["possibleSubmazes"].Children.Select(x => new MazePipeline.Submaze { RadiusMin = x["submazeRadiusMin"].AsInt, RadiusMax = x["submazeRadiusMax"].AsInt,
                SpawnTries = x["spawnTries"].AsInt, Chance = x["chanceToSpawn"].AsFloat, CanPlaceSafezones = x["canPlaceSafezones"].AsBool }).ToArray(),
            SafeCells = mg["safezoneCells"].AsInt, SafeMinSpawned = mg["minSafezonesSpawned"].AsInt, SafeMinTried = mg["minSafezonesTriedToSpawn"].AsInt,
            SafeDistStart = mg["safezoneMinDistanceToStart"].AsInt, SafeDistLandmark = mg["safezoneMinDistanceToLandmark"].AsInt, SafeDistOthers = mg["safezoneMinDistanceToOthers"].AsInt,
            GridSize = mg["SafezoneGrid"]["Size"].AsInt, GridSpacing = mg["SafezoneGrid"]["Spacing"].AsInt, MoveSafezonesForward = mg["moveSafezonesForward"].AsBool,
            Required = Structs(f, mg["requiredLandmarks"]), Puzzles = Structs(f, mg["puzzleStructures"]), Landmarks = Structs(f, mg["landmarkStructures"]),
            Tile = mg["tileSize"].AsInt };

        // The objective sets, and for each objective the landmarks it needs in this maze type (the first one seen wins).
        var om = rd.Scripts(f, "RndObjectiveManager").Select(i => rd.Read(f, i)).FirstOrDefault();
        if (om != null)
        {
            // Each set keeps its objectives together with the file each was read from; references
            // that cannot be read are dropped.
            var sets = om["objectiveSets"].Children.Select(s => (s, List: s["objectives"].Children.Select(o => rd.Deref(f, o["objective"], out var of) is { } oo ? (o: oo, f: of) : default).Where(x => x.o != null).ToList())).ToList();
            c.Sets = sets.Select(x => new MazePipeline.ObjectiveSet { MinMapSize = x.s["minRequiredMapSize"].AsInt, Objectives = x.List.Select(o => o.o["m_Name"].AsString).ToArray() }).ToArray();
            foreach (var (o, of) in sets.SelectMany(x => x.List))
            {
                var name = o["m_Name"].AsString;
                var req = o["requiredLandmarks"];
                // Objectives without a requiredLandmarks field are skipped, as are names already
                // recorded by an earlier set.
                if (req.IsDummy || c.LandmarkObjectives.ContainsKey(name)) continue;
                // requiredLandmarks holds one list per maze type; a type beyond its end uses the
                // first list, e.g. type 5 with 3 lists uses lists[0].
                var lists = req.Children; var list = mazeType < lists.Count ? lists[mazeType] : lists.FirstOrDefault();
                var min = o["minLandmarksToSpawn"].AsInt;
                // Min is capped by the number of per-type lists: min 4 with 3 lists gives 3, and
                // min 0 gives 3.
                c.LandmarkObjectives[name] = new() { Min = min > 0 ? Math.Min(min, lists.Count) : lists.Count, Landmarks = list == null ? [] : Structs(of, list["structures"]) };
            }
        }
        #endregion

        #region waypoints
        // Every active AIWaypointsGenerator in the MazeGenerator's hierarchy.
        var generators = new List<AssetTypeValueField>();
        // Only the MazeGenerator's own GameObject tree is walked, and inactive branches are left
        // out.
        if (rd.Resolve(f, mg["m_GameObject"]) is var (rf, ri)) rd.ActiveHierarchy(rf, ri, (gf, gi) => { if (rd.Script(gf, gi).cls == "AIWaypointsGenerator") generators.Add(rd.Read(gf, gi)); });
        // Generators whose layout could not be read are left out.
        c.Waypoints = generators.Where(x => x != null).Select(x => new MazeWaypoints.Generator { CheckRange = x["waypointDistanceCheckRange"].AsInt, PlaceMinDistSafezone = x["wapointPlacementMinDistanceFromSafezone"].AsInt,
            ValidTile = x["validTileType"].AsInt, SizeMin = x["waypointsMapSizeMin"].AsInt, SizeMax = x["waypointsMapSizeMax"].AsInt, CountMin = x["waypointsCountForMinSize"].AsInt, CountMax = x["waypointsCountForMaxSize"].AsInt,
            FromStart = x["waypointDistanceFromStart"].AsFloat, FromSafezone = x["waypointDistanceFromSafezone"].AsFloat, FromPuzzle = x["waypointDistanceFromPuzzle"].AsFloat, Mult = x["waypointsMapSizeMultiplier"].AsFloat }).ToArray();
        // An AI manager's maxWaypointDistance, else the global variable.
        var maxDist = new[] { "AIManager", "RndAIManager", "RndAIManagerMazeQ" }.SelectMany(n => rd.Scripts(f, n))
            .Select(i => rd.Read(f, i)?["maxWaypointDistance"]).FirstOrDefault(v => v != null && !v.IsDummy)?.AsFloat ?? 0;
        // A missing, zero or negative value falls back to the global variable, which can itself be
        // NaN.
        c.MaxWaypointsDistance = maxDist > 0 ? maxDist : GlobalFloat(rd, "max_waypoints_distance");
        #endregion

        // ReadPool can yield null, which Start and Check treat as no pool for this type.
        return new Result { Maze = c, Pool = ReadPool(rd, f) };
    }

    /// The variable's value in the first GlobalVariables asset; NaN if it has none.
    private static float GlobalFloat(Reader rd, string name)
    {
        // Only resources.assets is searched; without it, or without a GlobalVariables object, the
        // result is NaN.
        var f = rd.File("resources.assets");
        var info = f == null ? null : rd.Scripts(f, "GlobalVariables").FirstOrDefault();
        var json = info == null ? null : rd.Read(f, info)?["mVariableData"]["JSONSerialization"].AsString;
        if (string.IsNullOrEmpty(json)) return float.NaN;
        // The variable data is itself JSON stored in a string field and is parsed here; the first
        // variable with a matching name and a float value is returned.
        foreach (var v in JsonDocument.Parse(json).RootElement.GetProperty("Variables").EnumerateArray())
            if (v.TryGetProperty("Name", out var n) && n.GetString() == name && v.TryGetProperty("SinglemValue", out var s)) return s.GetSingle();
        return float.NaN;
    }
    #endregion

    #region pool

    /// One pool per RndCustomizationSpawner in the given files (the file and the files it references when null), each read with the file's RndCustomizationItemsManager. Empty if the file has no manager.
    internal static List<(string file, long path, ContractPredictor.Pool pool)> PoolCandidates(Reader rd, AssetsFileInstance f, IEnumerable<string> fileNames = null)
    {
        // The manager in f supplies the chances and seasonal items for every spawner found, even
        // for spawners in other files.
        if (rd.Scripts(f, "RndCustomizationItemsManager").Select(i => rd.Read(f, i)).FirstOrDefault() is not { } mgr) return [];
        var found = new List<(string, long, ContractPredictor.Pool)>();
        // With no file list given, f and each of its externals are searched. f is reused instead
        // of being reopened, and names that cannot be opened are skipped.
        foreach (var candidate in (fileNames ?? new[] { f.name }.Concat(f.file.Metadata.Externals.Select(e => Path.GetFileName(e.PathName)))).Select(n => n == f.name ? f : rd.File(n)).Where(x => x != null))
            foreach (var s in rd.Scripts(candidate, "RndCustomizationSpawner"))
                if (rd.Read(candidate, s) is { } spawner) found.Add((candidate.name, s.PathId, Pool(rd, f, mgr, candidate, spawner)));
        return found;
    }

    /// The pool of one spawner, with the manager's chances and seasonal items.
    private static ContractPredictor.Pool Pool(Reader rd, AssetsFileInstance mf, AssetTypeValueField mgr, AssetsFileInstance sf, AssetTypeValueField spawner)
    {
        // Weight comes from the entry itself; the item id is -1 when the prefab does not resolve
        // or has no readable CustomizationPickup.
        ContractPredictor.Entry Entry(AssetsFileInstance from, AssetTypeValueField wp)
        {
            int id = -1;
            // the item id of the prefab's CustomizationPickup
            if (rd.Resolve(from, wp["Value"]) is var (pf, pi))
                foreach (var (cf, comp) in rd.Components(pf, pi))
                    if (rd.Script(cf, comp).cls == "CustomizationPickup" && rd.Read(cf, comp) is { } pu) { id = pu["itemID"].AsInt; break; }
            return new(id, wp["weight"].AsFloat);
        }
        ContractPredictor.Entry[] Entries(AssetsFileInstance from, AssetTypeValueField arr) =>
            arr.IsDummy ? [] : arr.Children.Select(c => Entry(from, c)).ToArray();
        // The spawner field references a separate asset whose "value" array is read in that
        // asset's own file; an unresolved reference gives no entries.
        ContractPredictor.Entry[] GlobalEntries(string field)
        {
            if (rd.Deref(sf, spawner[field], out var from) is not { } dict) return [];
            return Entries(from, dict["value"]);
        }
        // Global entries come before the spawner's own in both the normal and the hardcore list;
        // seasonal prefabs are resolved in the manager's file mf.
        return new(mgr["chanceForItem"].Children.Select(c => c.AsFloat).ToArray(), [.. GlobalEntries("globalPrefabs"), .. Entries(sf, spawner["possiblePrefabs"])], [.. GlobalEntries("globalPrefabsHardcore"), .. Entries(sf, spawner["possiblePrefabsHardcore"])],
               mgr["seasonalItems"].Children.Select(c => new ContractPredictor.Seasonal(c["seasonalEventType"].AsInt, c["chance"].AsFloat, Entries(mf, c["prefabs"]))).ToArray());
    }

    /// <summary>
    /// Candidates are grouped by their text dump, and the largest group supplies the pool; because
    /// OrderByDescending is stable, ties go to the group seen first. For scene file "level3" the
    /// first pass reads "level3", "sharedassets3.assets" and "level3.sharedAssets", and the second
    /// pass runs only when these yield nothing.
    /// </summary>
    private static ContractPredictor.Pool ReadPool(Reader rd, AssetsFileInstance f)
        // The scene's own files first, else every file it references; the most common pool wins.
        => PoolCandidates(rd, f, [f.name, f.name.Replace("level", "sharedassets") + ".assets", f.name + ".sharedAssets"])
            is { Count: > 0 } found
            ? found.GroupBy(c => string.Join("\n", ContractPredictor.Lines(c.pool))).OrderByDescending(g => g.Count()).Select(g => g.First().pool).FirstOrDefault()
            : PoolCandidates(rd, f).GroupBy(c => string.Join("\n", ContractPredictor.Lines(c.pool))).OrderByDescending(g => g.Count()).Select(g => g.First().pool).FirstOrDefault();
    #endregion

    #region per type readers

    /// Reads the settings of every wanted maze type from the game's scenes.
    public static Dictionary<int, Result> ReadAll(string dataDir, ILayouts layouts, Func<int, bool> wanted, Action<string> log)
    {
        // Only types whose scenes were read without error and had a MazeGenerator end up in the
        // result.
        var results = new Dictionary<int, Result>();
        // Disposing the reader unloads every file and bundle opened during the run.
        using var rd = new Reader(dataDir, layouts);
        var names = SceneNames(rd);
        var scenes = MazeScenes(rd);
        if (scenes.Count == 0) { log("MazeTypesConfigSO not found"); return results; }
        Dictionary<string, string> bundled = null;        // scene -> file in a bundle
        foreach (var (type, scene) in scenes)
        {
            if (!wanted(type)) continue;
            // Compared by file name without extension, ignoring case, so
            // "Assets/Scenes/MazeA.unity" matches the scene "mazea".
            var buildIndex = names.FindIndex(s => string.Equals(Path.GetFileNameWithoutExtension(s), scene, StringComparison.OrdinalIgnoreCase));
            var file = buildIndex >= 0 ? $"level{buildIndex}" : null;
            if (file == null)
            {
                // Bundles and the catalog are read at most once, and only when some wanted scene
                // is not among the build scenes.
                bundled ??= BundleScenes(rd, Path.Combine(dataDir, "StreamingAssets", "aa"));
                // A scene found in neither place is skipped without a log line.
                if (!bundled.TryGetValue(scene, out file)) continue;
            }
            AssetsFileInstance f = null;
            // A failure in one scene is logged and the loop goes on with the next type.
            try
            {
                // File may return null, and ReadScene then throws, which the catch below logs for
                // this type.
                f = rd.File(file);
                if (ReadScene(rd, f, type) is { } r) results[type] = r; else log($"maze type {type}: {file} ({scene}) has no MazeGenerator");
            }
            catch (Exception e) { log($"maze type {type}: {file} ({scene}) failed: {e}"); }
            finally { rd.Unload(f); }
        }
        return results;
    }
    #endregion

    #endregion
}
