// Part of the stand-in game: its installer. Lays down a game folder from the stand-in content as a
// built game holds it: a blank placeholder GameAssembly.dll and <game>_Data/ with globalgamemanagers
// (the build list), resources.assets (MazeTypesConfigSO, GlobalVariables), the first maze type's
// scene (level1 with sharedassets1.assets), the second's inside an Addressables bundle listed in
// StreamingAssets/aa/catalog.json, and sharedassets3.assets(.resS) with the loading spinner's
// texture. Objects are serialized as Unity serializes them: inherited fields first, public or
// [SerializeField] instance fields that are not [NonSerialized], Unity objects as PPtrs,
// [Serializable] classes inline.
using System.Reflection;
using System.Text;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRandomGeneration.Contracts;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Il2Cpp.Install
{
    public static class Installer
    {
        public const string SpinnerName = "Circle Dash 2 64px - Stroke 10px";
        public const string ScenesPath = "Assets/Scenes/";

        // Writes the stand-in game into root unless root already holds its data folder.
        public static void Install(string root, string gameName)
        {
            var data = Path.Combine(root, gameName + "_Data");
            if (Directory.Exists(data)) return;
            Directory.CreateDirectory(data);
            File.WriteAllBytes(Path.Combine(root, "GameAssembly.dll"), new byte[4096]);

            var (flat, bundled) = (Content.Mazes[0], Content.Mazes[1]);
            string[] buildList = [ScenesPath + "Lobby.unity", ScenesPath + flat.Scene + ".unity"];
            var ggm = new SerializedFileWriter();
            var settings = new ObjectWriter().Int(buildList.Length);
            foreach (var s in buildList) settings.String(s);
            ggm.Add(1, 141, settings.ToArray());
            File.WriteAllBytes(Path.Combine(data, "globalgamemanagers"), ggm.ToArray());

            var resources = new Build();
            var res = resources.File("resources.assets");
            var types = Content.MazeTypes();
            var globals = Content.Globals();
            res.Put(types);
            res.Put(globals);
            File.WriteAllBytes(Path.Combine(data, "resources.assets"), resources.Bytes(res));
            Object.DestroyImmediate(types);
            Object.DestroyImmediate(globals);

            var map = Content.Map(flat.Type);
            var build = new Build();
            var level = build.File("level1");
            var shared = build.File("sharedassets1.assets");
            map.Roots.ForEach(level.Put);
            map.Assets.ForEach(shared.Put);
            File.WriteAllBytes(Path.Combine(data, "level1"), build.Bytes(level));
            File.WriteAllBytes(Path.Combine(data, "sharedassets1.assets"), build.Bytes(shared));
            map.Unload();

            WriteBundle(Path.Combine(data, "StreamingAssets", "aa"), bundled.Type, bundled.Scene);
            WriteSpinner(data);
        }

        // A scene bundle (the scene file and its .sharedAssets with the AssetBundle object), and the
        // catalog that maps the scene's key to its location.
        private static void WriteBundle(string aa, MazeType type, string sceneName)
        {
            var location = ScenesPath + sceneName + ".unity";
            string sceneFile = "BuildPlayer-" + sceneName, sharedFile = sceneFile + ".sharedAssets";
            var map = Content.Map(type);
            var build = new Build();
            var scene = build.File(sceneFile, $"archive:/{sceneFile}/{sceneFile}");
            var shared = build.File(sharedFile, $"archive:/{sceneFile}/{sharedFile}");
            map.Roots.ForEach(scene.Put);
            map.Assets.ForEach(shared.Put);
            var bundle = new ObjectWriter().String(sceneName.ToLowerInvariant()).Int(0)   // m_Name, m_PreloadTable
                .Int(0)                                                                      // m_Container
                .Int(0).Int(0).PPtr(0, 0)                                                    // m_MainAsset
                .UInt(1).String(sceneName.ToLowerInvariant() + "_scenes_all.bundle")        // m_RuntimeCompatibility, m_AssetBundleName
                .Int(0).Bool(true).Align().Int(0).Int(7)                                     // m_Dependencies, m_IsStreamedSceneAssetBundle, m_ExplicitDataLayout, m_PathFlags
                .Int(1).String(location).String(sceneFile);                                  // m_SceneHashes
            shared.Raw(142, bundle.ToArray());
            var bytes = BundleWriter.Write([(sceneFile, build.Bytes(scene), true), (sharedFile, build.Bytes(shared), true)], lz4: true);
            map.Unload();

            var dir = Path.Combine(aa, "StandaloneWindows64");
            Directory.CreateDirectory(dir);
            var bundleName = sceneName.ToLowerInvariant() + "_scenes_all.bundle";
            File.WriteAllBytes(Path.Combine(dir, bundleName), bytes);

            // One key (ASCII), one bucket, one entry whose record starts with its internal id index.
            var key = Encoding.ASCII.GetBytes(sceneName);
            var keyData = new MemoryStream();
            keyData.WriteByte(0);
            keyData.Write(BitConverter.GetBytes(key.Length));
            keyData.Write(key);
            var buckets = new MemoryStream();
            foreach (var n in new[] { 1, 0, 1, 0 }) buckets.Write(BitConverter.GetBytes(n));
            var entries = new MemoryStream();
            entries.Write(BitConverter.GetBytes(1));
            entries.Write(BitConverter.GetBytes(0));
            entries.Write(new byte[24]);
            // The catalog holds only the id prefixes, the ids and the three base64 data strings,
            // unlike a catalog that Addressables builds, which also lists provider ids and
            // resource types.
            var catalog = new Dictionary<string, object>
            {
                ["m_InternalIdPrefixes"] = new[] { "Assets/", "{UnityEngine.AddressableAssets.Addressables.RuntimePath}/StandaloneWindows64/" },
                ["m_InternalIds"] = new[] { "0#Scenes/" + sceneName + ".unity", "1#" + bundleName },
                ["m_KeyDataString"] = Convert.ToBase64String(keyData.ToArray()),
                ["m_BucketDataString"] = Convert.ToBase64String(buckets.ToArray()),
                ["m_EntryDataString"] = Convert.ToBase64String(entries.ToArray()),
            };
            File.WriteAllText(Path.Combine(aa, "catalog.json"), JsonSerializer.Serialize(catalog));
        }

        // The loading spinner: a blank 64x64 Alpha8 placeholder, its pixels streamed from the .resS.
        private static void WriteSpinner(string data)
        {
            const int size = 64;
            var file = new SerializedFileWriter();
            // The texture goes straight from its mip count to its stream data, unlike a Texture2D
            // that Unity writes, which also holds readability, sampling settings, color space and
            // an image data array before the stream data.
            var texture = new ObjectWriter().String(SpinnerName)
                .Int(0).Bool(false).Bool(false).Align()               // m_ForcedFallbackFormat, m_DownscaleFallback, m_IsAlphaChannelOptional
                .Int(size).Int(size).Int(size * size).Int(0)          // m_Width, m_Height, m_CompleteImageSize, m_MipsStripped
                .Int((int)TextureFormat.Alpha8).Int(1)                // m_TextureFormat, m_MipCount
                .Long(0).UInt(size * size).String("sharedassets3.assets.resS");  // m_StreamData: offset, size, path
            file.Add(1, 28, texture.ToArray());
            File.WriteAllBytes(Path.Combine(data, "sharedassets3.assets"), file.ToArray());
            File.WriteAllBytes(Path.Combine(data, "sharedassets3.assets.resS"), new byte[size * size]);
        }

        // The objects of a set of files that refer to each other.
        private sealed class Build
        {
            private readonly Dictionary<Object, (Out File, long PathId)> where = new();

            public Out File(string name, string pathName = null) => new(this, name, pathName ?? name);

            public byte[] Bytes(Out f)
            {
                foreach (var (o, (file, id)) in where.Where(e => e.Value.File == f).ToList())
                    f.Write(o, id);
                return f.Writer.ToArray();
            }

            internal sealed class Out(Build build, string name, string pathName)
            {
                public readonly SerializedFileWriter Writer = new();
                private readonly Dictionary<string, int> externals = new();
                private readonly Dictionary<Type, long> scripts = new();
                private long next;
                public string Name => name;
                public string PathName => pathName;

                // A GameObject with its components and children, or a scriptable object.
                public void Put(Object o)
                {
                    build.where[o] = (this, ++next);
                    if (o is not GameObject go) return;
                    foreach (var c in Components(go)) build.where[c] = (this, ++next);
                    for (int i = 0; i < go.transform.childCount; i++) Put(go.transform.GetChild(i).gameObject);
                }

                public void Raw(int classId, byte[] data) => Writer.Add(++next, classId, data);

                private static IEnumerable<Component> Components(GameObject go) =>
                    go.GetComponentsInChildren<Component>(true).Where(c => c.gameObject == go);

                private void Ref(ObjectWriter w, Object o)
                {
                    if (o is null || !build.where.TryGetValue(o, out var to)) { w.PPtr(0, 0); return; }
                    if (to.File == this) { w.PPtr(0, to.PathId); return; }
                    if (!externals.TryGetValue(to.File.Name, out var fileId))
                        externals[to.File.Name] = fileId = Writer.AddExternal(to.File.PathName);
                    w.PPtr(fileId, to.PathId);
                }

                public void Write(Object o, long id)
                {
                    var w = new ObjectWriter();
                    switch (o)
                    {
                        case GameObject go:
                            var components = Components(go).ToList();
                            w.Int(components.Count);
                            foreach (var c in components) Ref(w, c);
                            // Every GameObject is written with layer 0 and tag 0, unlike Unity,
                            // which writes the object's own layer and tag.
                            w.UInt(0).String(go.name).Short(0).Bool(go.activeSelf).Align();
                            Writer.Add(id, 1, w.ToArray());
                            return;
                        case Transform t:
                            Ref(w, t.gameObject);
                            w.Float(t.localRotation.x).Float(t.localRotation.y).Float(t.localRotation.z).Float(t.localRotation.w);
                            w.Float(t.localPosition.x).Float(t.localPosition.y).Float(t.localPosition.z);
                            w.Float(t.localScale.x).Float(t.localScale.y).Float(t.localScale.z);
                            w.Int(t.childCount);
                            for (int i = 0; i < t.childCount; i++) Ref(w, t.GetChild(i));
                            Ref(w, t.parent);
                            // A RectTransform gets class 224 but only the Transform fields, unlike
                            // Unity, which also writes its anchors, anchored position, size delta
                            // and pivot after the parent.
                            Writer.Add(id, t is RectTransform ? 224 : 4, w.ToArray());
                            return;
                        case MonoBehaviour or ScriptableObject:
                            Ref(w, (o as Component)?.gameObject);
                            // Every behaviour is stored as enabled whatever its state, unlike
                            // Unity, which writes the component's own enabled flag.
                            w.Byte(1).Align();
                            w.PPtr(0, Script(o.GetType()));
                            w.String(o is Component ? "" : o.name);
                            Fields(w, o, o.GetType());
                            Writer.Add(id, 114, w.ToArray(), scripts.Keys.ToList().IndexOf(o.GetType()));
                            return;
                    }
                }

                // The file's MonoScript of a class: m_Name, m_ExecutionOrder, m_PropertiesHash,
                // m_ClassName, m_Namespace (as IL2CPP names it), m_AssemblyName.
                private long Script(Type type)
                {
                    if (scripts.TryGetValue(type, out var id)) return id;
                    var ns = type.Namespace == "Il2Cpp" ? "" : type.Namespace["Il2Cpp".Length..];
                    // The properties hash is written as 16 zero bytes and the execution order as
                    // 0, unlike Unity, which stores the script's own values.
                    var w = new ObjectWriter().String(type.Name).Int(0).Bytes(new byte[16])
                        .String(type.Name).String(ns).String("Assembly-CSharp.dll");
                    scripts[type] = id = ++next;
                    Writer.Add(id, 115, w.ToArray());
                    return id;
                }

                private static IEnumerable<FieldInfo> Serialized(Type t) =>
                    (t.BaseType == null ? [] : Serialized(t.BaseType)).Concat(t
                        .GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .Where(f => !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))))
                        .OrderBy(f => f.MetadataToken));

                private void Fields(ObjectWriter w, object o, Type t)
                {
                    foreach (var f in Serialized(t)) Value(w, f.FieldType, f.GetValue(o), true);
                }

                private static Type Element(Type t) =>
                    t.IsArray ? t.GetElementType()
                    : t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Il2CppReferenceArray<>) || t.GetGenericTypeDefinition() == typeof(Il2CppStructArray<>)
                        || t.GetGenericTypeDefinition() == typeof(Il2CppSystem.Collections.Generic.List<>)) ? t.GetGenericArguments()[0] : null;

                private void Value(ObjectWriter w, Type t, object v, bool isField)
                {
                    if (Element(t) is { } element)
                    {
                        var items = ((System.Collections.IEnumerable)v)?.Cast<object>().ToList() ?? [];
                        w.Int(items.Count);
                        foreach (var item in items) Value(w, element, item, false);
                        w.Align();
                        return;
                    }
                    if (t.IsEnum) { Value(w, Enum.GetUnderlyingType(t), Convert.ChangeType(v, Enum.GetUnderlyingType(t)), isField); return; }
                    if (typeof(Object).IsAssignableFrom(t)) { Ref(w, (Object)v); return; }
                    // Only int, float, string, bool and Vector2Int values get bytes here, so a
                    // value of another primitive type, such as ushort, long or double, writes
                    // nothing, unlike Unity, which writes its data.
                    switch (v)
                    {
                        case int i: w.Int(i); return;
                        case float f: w.Float(f); return;
                        case string s: w.String(s); return;
                        case bool b: w.Bool(b); if (isField) w.Align(); return;
                        case Vector2Int p: w.Int(p.x).Int(p.y); return;
                    }
                    if (t == typeof(string)) { w.String(""); return; }
                    if (t.IsDefined(typeof(SerializableAttribute), false) && !t.IsPrimitive)
                        Fields(w, v ?? Activator.CreateInstance(t), t);
                }
            }
        }
    }
}
