// Stands in for AssetsTools.NET, which NuGet does not serve here. Only the members the mod calls
// (src/Predict/ScenePreload.cs, src/UI/ContractItemUI.cs) are present. It reads little-endian Unity
// serialized files of format 22 (Unity 2022; type trees are skipped, callers bring templates) and
// UnityFS bundles whose blocks are stored or LZ4.
using System.Buffers.Binary;
using System.Text;
using K4os.Compression.LZ4;

namespace AssetsTools.NET
{
    public enum AssetClassID
    {
        GameObject = 1, Transform = 4, Texture2D = 28, MonoBehaviour = 114,
        BuildSettings = 141, AssetBundle = 142, RectTransform = 224,
    }

    /// <summary>
    /// There is no ByteArray member here, so byte data comes back as an Array whose children are
    /// single UInt8 values, where AssetsTools.NET can keep such data as one ByteArray value.
    /// </summary>
    public enum AssetValueType { None, Bool, Int8, UInt8, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, String, Array }

    /// Little-endian reader over a whole serialized file; Align is relative to the file start.
    public sealed class AssetsFileReader : BinaryReader
    {
        private readonly long length;
        internal AssetsFileReader(Stream stream) : base(stream, Encoding.UTF8, false) => length = stream.Length;
        public long Position { get => BaseStream.Position; set => BaseStream.Position = value; }
        public void Align() => Position = (Position + 3) & ~3L;
        public string ReadCountStringInt32()
        {
            var n = ReadInt32();
            if (n < 0 || n > Remaining) throw new InvalidDataException($"bad string length {n} at {Position - 4}");
            return Encoding.UTF8.GetString(ReadBytes(n));
        }
        internal long Remaining => length - Position;
        internal static string ReadNullString(BinaryReader r)
        {
            var bytes = new List<byte>();
            for (byte b; (b = r.ReadByte()) != 0;) bytes.Add(b);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }

    /// Big-endian reads for the file and bundle headers.
    internal sealed class BigEndianReader(Stream s) : BinaryReader(s, Encoding.UTF8, true)
    {
        public override ushort ReadUInt16() => BinaryPrimitives.ReverseEndianness(base.ReadUInt16());
        public override uint ReadUInt32() => BinaryPrimitives.ReverseEndianness(base.ReadUInt32());
        public override int ReadInt32() => BinaryPrimitives.ReverseEndianness(base.ReadInt32());
        public override long ReadInt64() => BinaryPrimitives.ReverseEndianness(base.ReadInt64());
    }

    public sealed class AssetsFileExternal
    {
        public string PathName { get; internal set; }
    }

    public sealed class AssetsFileMetadata
    {
        /// <summary>
        /// Only Externals is filled here. The Unity version, target platform, type list, object
        /// list and script types, which AssetsTools.NET exposes through its metadata, are read and
        /// then dropped or kept privately.
        /// </summary>
        public List<AssetsFileExternal> Externals { get; } = new();
    }

    public sealed class AssetFileInfo
    {
        public long PathId { get; internal set; }
        /// The class id (114 for every MonoBehaviour).
        public int TypeId { get; internal set; }
        public uint ByteSize { get; internal set; }
        internal long ByteStart;
        public long GetAbsoluteByteOffset(AssetsFile file) => file.DataOffset + ByteStart;
    }

    public sealed class AssetsFile
    {
        public AssetsFileMetadata Metadata { get; } = new();
        /// The one reader of the file, shared by every object in it.
        public AssetsFileReader Reader { get; }
        internal readonly long DataOffset;
        private readonly List<AssetFileInfo> infos = new();
        private readonly Dictionary<long, AssetFileInfo> byPathId = new();

        internal AssetsFile(Stream stream)
        {
            var r = Reader = new AssetsFileReader(stream);
            using (var h = new BigEndianReader(stream))
            {
                h.ReadUInt32(); h.ReadUInt32();
                var version = h.ReadUInt32();
                // Any serialized file format other than 22 throws NotSupportedException here, and
                // so does a big-endian file below, while AssetsTools.NET reads other formats and
                // either byte order.
                if (version != 22) throw new NotSupportedException($"serialized file format {version} (only 22 is read)");
                h.ReadUInt32();
                if (h.ReadByte() != 0) throw new NotSupportedException("big-endian serialized file");
                h.ReadBytes(3); h.ReadUInt32(); h.ReadInt64();
                DataOffset = h.ReadInt64();
                h.ReadInt64();
            }
            AssetsFileReader.ReadNullString(r);              // unity version
            r.ReadUInt32();                                  // target platform
            var typeTrees = r.ReadBoolean();
            var types = new int[r.ReadInt32()];
            for (var i = 0; i < types.Length; i++)
            {
                types[i] = r.ReadInt32();
                r.ReadBoolean();                             // stripped
                var scriptIndex = r.ReadInt16();
                r.Position += types[i] == 114 || scriptIndex >= 0 ? 32 : 16;   // script id, old type hash
                if (!typeTrees) continue;
                // Type tree blob: 32-byte nodes and a string buffer, then the type dependencies.
                int nodes = r.ReadInt32(), strings = r.ReadInt32();
                r.Position += nodes * 32L + strings;
                var dependencies = r.ReadInt32();
                r.Position += dependencies * 4L;
            }
            for (int i = 0, n = r.ReadInt32(); i < n; i++)
            {
                r.Align();
                var info = new AssetFileInfo { PathId = r.ReadInt64(), ByteStart = r.ReadInt64(), ByteSize = r.ReadUInt32() };
                var type = r.ReadInt32();
                if ((uint)type >= (uint)types.Length) throw new InvalidDataException($"object {info.PathId}: type index {type} of {types.Length}");
                info.TypeId = types[type];
                infos.Add(info);
                byPathId[info.PathId] = info;
            }
            for (int i = 0, n = r.ReadInt32(); i < n; i++) { r.ReadInt32(); r.Align(); r.ReadInt64(); }   // script types
            for (int i = 0, n = r.ReadInt32(); i < n; i++)
            {
                AssetsFileReader.ReadNullString(r);          // temp empty
                r.ReadBytes(16); r.ReadInt32();              // guid, type
                Metadata.Externals.Add(new AssetsFileExternal { PathName = AssetsFileReader.ReadNullString(r) });
            }
        }

        public AssetFileInfo GetAssetInfo(long pathId) => byPathId.TryGetValue(pathId, out var info) ? info : null;
        public List<AssetFileInfo> GetAssetsOfType(AssetClassID type) => infos.FindAll(i => i.TypeId == (int)type);
    }

    public sealed class AssetTypeTemplateField
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public AssetValueType ValueType { get; set; }
        public bool HasValue { get; set; }
        public bool IsAligned { get; set; }
        public bool IsArray { get; set; }
        public List<AssetTypeTemplateField> Children { get; set; } = new();

        public AssetTypeValueField MakeValue(AssetsFileReader reader, long position)
        {
            reader.Position = position;
            return MakeValue(reader);
        }

        /// Reads the value at the reader's position, Unity's way: an array is an int32 size and that
        /// many elements (Children[1]); a class (ValueType None) is its children in order; a node
        /// marked IsAligned is followed by padding to 4.
        public AssetTypeValueField MakeValue(AssetsFileReader reader)
        {
            var v = new AssetTypeValueField(this);
            if (IsArray || ValueType == AssetValueType.Array)
            {
                if (Children.Count < 2) throw new InvalidDataException($"array {Name} has no element template");
                var n = reader.ReadInt32();
                if (n < 0 || n > reader.Remaining) throw new InvalidDataException($"array {Name}: bad size {n} at {reader.Position - 4}");
                for (var i = 0; i < n; i++) v.Children.Add(Children[1].MakeValue(reader));
            }
            else if (ValueType == AssetValueType.None)
                foreach (var c in Children) v.Children.Add(c.MakeValue(reader));
            else
                v.Value = ValueType switch
                {
                    AssetValueType.Bool => reader.ReadBoolean(),
                    AssetValueType.Int8 => reader.ReadSByte(),
                    AssetValueType.UInt8 => reader.ReadByte(),
                    AssetValueType.Int16 => reader.ReadInt16(),
                    AssetValueType.UInt16 => reader.ReadUInt16(),
                    AssetValueType.Int32 => reader.ReadInt32(),
                    AssetValueType.UInt32 => reader.ReadUInt32(),
                    AssetValueType.Int64 => reader.ReadInt64(),
                    AssetValueType.UInt64 => reader.ReadUInt64(),
                    AssetValueType.Float => reader.ReadSingle(),
                    AssetValueType.Double => reader.ReadDouble(),
                    AssetValueType.String => reader.ReadCountStringInt32(),
                    _ => throw new NotSupportedException($"value type {ValueType} ({Name})"),
                };
            if (IsAligned) reader.Align();
            return v;
        }
    }

    public sealed class AssetTypeValueField
    {
        private static readonly AssetTypeTemplateField DummyTemplate = new() { Name = "DUMMY", Type = "DUMMY" };
        internal AssetTypeValueField(AssetTypeTemplateField template) => TemplateField = template;
        internal object Value;

        public AssetTypeTemplateField TemplateField { get; }
        /// The fields of a class, or the elements of an array.
        public List<AssetTypeValueField> Children { get; } = new();
        public bool IsDummy { get; private init; }

        /// The child of that name, or a dummy field when there is none.
        public AssetTypeValueField this[string name]
        {
            get
            {
                foreach (var c in Children) if (c.TemplateField.Name == name) return c;
                return new(DummyTemplate) { IsDummy = true };
            }
        }

        public bool AsBool => Value switch { bool b => b, float f => f != 0, double d => d != 0, null or string => false, _ => AsLong != 0 };
        public int AsInt => (int)AsLong;
        public long AsLong => Value switch
        {
            null or string => 0, bool b => b ? 1 : 0, float f => (long)f, double d => (long)d, ulong u => (long)u, _ => Convert.ToInt64(Value),
        };
        public float AsFloat => Value switch { float f => f, double d => (float)d, ulong u => u, _ => AsLong };
        public string AsString => Value as string;
    }

    public sealed class AssetBundleDirectoryInfo
    {
        /// Offset into the decompressed block data.
        public long Offset { get; internal set; }
        public long DecompressedSize { get; internal set; }
        /// 4 marks a serialized file.
        public uint Flags { get; internal set; }
        public string Name { get; internal set; }
    }

    public sealed class AssetBundleBlockAndDirInfo
    {
        public List<AssetBundleDirectoryInfo> DirectoryInfos { get; } = new();
    }

    public sealed class AssetBundleFile
    {
        public AssetBundleBlockAndDirInfo BlockAndDirInfo { get; } = new();
        internal readonly Stream Stream;
        // Per block: where its bytes sit in the file and in the decompressed data.
        private readonly List<(long fileAt, long dataAt, uint size, uint packed, int kind)> blocks = new();

        internal AssetBundleFile(Stream stream)
        {
            Stream = stream;
            using var r = new BigEndianReader(stream);
            if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "UnityFS\0") throw new NotSupportedException("not a UnityFS bundle");
            var version = r.ReadUInt32();
            AssetsFileReader.ReadNullString(r); AssetsFileReader.ReadNullString(r);   // "5.x.x", engine revision
            r.ReadInt64();                                                               // total size
            int packed = r.ReadInt32(), size = r.ReadInt32();
            var flags = r.ReadUInt32();
            if (version >= 7) stream.Position = (stream.Position + 15) & ~15L;          // header padded to 16
            byte[] info;
            if ((flags & 0x80) != 0)                                                     // block info at the end
            {
                var at = stream.Position;
                stream.Position = stream.Length - packed;
                info = r.ReadBytes(packed);
                stream.Position = at;
            }
            else info = r.ReadBytes(packed);
            if ((flags & 0x200) != 0) stream.Position = (stream.Position + 15) & ~15L;  // blocks start on 16
            using var b = new BigEndianReader(new MemoryStream(Decode(info, size, (int)(flags & 0x3F))));
            b.ReadBytes(16);                                                             // hash
            long fileAt = stream.Position, dataAt = 0;
            for (int i = 0, n = b.ReadInt32(); i < n; i++)
            {
                var block = (fileAt, dataAt, size: b.ReadUInt32(), packed: b.ReadUInt32(), kind: b.ReadUInt16() & 0x3F);
                blocks.Add(block);
                fileAt += block.packed;
                dataAt += block.size;
            }
            for (int i = 0, n = b.ReadInt32(); i < n; i++)
                BlockAndDirInfo.DirectoryInfos.Add(new AssetBundleDirectoryInfo
                    { Offset = b.ReadInt64(), DecompressedSize = b.ReadInt64(), Flags = b.ReadUInt32(), Name = AssetsFileReader.ReadNullString(b) });
        }

        private static byte[] Decode(byte[] data, int size, int kind)
        {
            if (kind == 0)
                return data.Length == size ? data : throw new InvalidDataException($"stored block of {data.Length} bytes, {size} expected");
            // A block compressed with LZMA (kind 1) throws here, unlike AssetsTools.NET, which
            // decompresses LZMA as well as LZ4.
            if (kind is not (2 or 3)) throw new NotSupportedException($"bundle compression {kind} (only none and LZ4 are read)");
            var result = new byte[size];
            if (LZ4Codec.Decode(data, 0, data.Length, result, 0, size) != size) throw new InvalidDataException("bad LZ4 block");
            return result;
        }

        private byte[] ReadAt(long at, int count)
        {
            Stream.Position = at;
            var bytes = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = Stream.Read(bytes, read, count - read)) <= 0) throw new EndOfStreamException("bundle truncated");
            return bytes;
        }

        /// The bytes of one directory entry, decompressing only the blocks it spans.
        internal byte[] ReadEntry(AssetBundleDirectoryInfo entry)
        {
            if (entry.DecompressedSize > int.MaxValue) throw new NotSupportedException($"{entry.Name} is over 2 GB");
            var result = new byte[entry.DecompressedSize];
            long start = entry.Offset, end = start + entry.DecompressedSize, copied = 0;
            foreach (var (fileAt, dataAt, size, packed, kind) in blocks)
            {
                long from = Math.Max(start, dataAt), to = Math.Min(end, dataAt + size);
                if (from >= to) continue;
                if (kind == 0) Buffer.BlockCopy(ReadAt(fileAt + from - dataAt, (int)(to - from)), 0, result, (int)(from - start), (int)(to - from));
                else Buffer.BlockCopy(Decode(ReadAt(fileAt, (int)packed), (int)size, kind), (int)(from - dataAt), result, (int)(from - start), (int)(to - from));
                copied += to - from;
            }
            return copied == result.Length ? result : throw new InvalidDataException($"{entry.Name} runs past the bundle's blocks");
        }
    }
}

namespace AssetsTools.NET.Extra
{
    public sealed class AssetsFileInstance
    {
        /// The file name ("level0"), or the entry name inside a bundle.
        public string name;
        public AssetsFile file;
        internal string path;
    }

    public sealed class BundleFileInstance
    {
        public AssetBundleFile file;
        internal string path;
    }

    public sealed class AssetsManager
    {
        private readonly List<AssetsFileInstance> files = new();
        private readonly List<BundleFileInstance> bundles = new();

        /// Dependencies are not loaded (the callers pass loadDeps false and open externals themselves).
        public AssetsFileInstance LoadAssetsFile(string path, bool loadDeps)
        {
            path = Path.GetFullPath(path);
            return files.Find(f => f.path == path) ?? Open(Path.GetFileName(path), path, File.OpenRead(path));
        }

        /// Entries stay in the file until loaded; their blocks are decompressed then, whatever unpackIfPacked says.
        public BundleFileInstance LoadBundleFile(string path, bool unpackIfPacked)
        {
            // Each call opens and parses the bundle again and adds another instance.
            // AssetsTools.NET instead returns the instance it already holds for the same path;
            // LoadAssetsFile here does reuse one by full path.
            var stream = File.OpenRead(path);
            try
            {
                var bundle = new BundleFileInstance { file = new AssetBundleFile(stream), path = Path.GetFullPath(path) };
                bundles.Add(bundle);
                return bundle;
            }
            catch { stream.Dispose(); throw; }
        }

        /// <summary>
        /// loadDeps is ignored here as well, whereas AssetsTools.NET loads the file's dependencies
        /// when it is true.
        /// </summary>
        public AssetsFileInstance LoadAssetsFileFromBundle(BundleFileInstance bundle, int index, bool loadDeps)
        {
            var entry = bundle.file.BlockAndDirInfo.DirectoryInfos[index];
            var path = bundle.path + "/" + entry.Name;
            return files.Find(f => f.path == path) ?? Open(entry.Name, path, new MemoryStream(bundle.file.ReadEntry(entry), false));
        }

        private AssetsFileInstance Open(string name, string path, Stream stream)
        {
            try
            {
                var inst = new AssetsFileInstance { name = name, path = path, file = new AssetsFile(stream) };
                files.Add(inst);
                return inst;
            }
            catch { stream.Dispose(); throw; }
        }

        public void UnloadAssetsFile(AssetsFileInstance inst)
        {
            if (files.Remove(inst)) inst.file.Reader.Dispose();
        }

        /// Closes every file and bundle this manager opened.
        public void UnloadAll(bool unloadAll = false)
        {
            foreach (var f in files) f.file.Reader.Dispose();
            foreach (var b in bundles) b.file.Stream.Dispose();
            files.Clear();
            bundles.Clear();
        }
    }
}
