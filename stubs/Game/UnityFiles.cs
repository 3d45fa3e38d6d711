// Part of the stand-in game: writes Unity serialized files (format 22, no type trees) and UnityFS
// bundles (stored or LZ4 blocks) the way a built game holds them, for the installer to lay down.
using System.Buffers.Binary;
using System.Text;
using K4os.Compression.LZ4;

namespace Il2Cpp.Install;

/// One object's data, little endian; Align pads to 4 from the object's start.
public sealed class ObjectWriter
{
    private readonly MemoryStream stream = new();
    private readonly BinaryWriter w;
    public ObjectWriter() => w = new BinaryWriter(stream, Encoding.UTF8, true);

    public ObjectWriter Int(int v) { w.Write(v); return this; }
    public ObjectWriter UInt(uint v) { w.Write(v); return this; }
    public ObjectWriter Long(long v) { w.Write(v); return this; }
    public ObjectWriter Float(float v) { w.Write(v); return this; }
    public ObjectWriter Bool(bool v) { w.Write(v); return this; }
    public ObjectWriter Byte(byte v) { w.Write(v); return this; }
    public ObjectWriter Short(short v) { w.Write(v); return this; }
    public ObjectWriter Bytes(byte[] v) { w.Write(v); return this; }
    /// Int32 length, UTF-8 bytes, then padding to 4.
    public ObjectWriter String(string v) { var b = Encoding.UTF8.GetBytes(v); return Int(b.Length).Bytes(b).Align(); }
    public ObjectWriter PPtr(int fileId, long pathId) => Int(fileId).Long(pathId);
    public ObjectWriter Align() { while (stream.Length % 4 != 0) w.Write((byte)0); return this; }
    public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
}

/// A serialized file of format 22: objects sorted by path id, each 8-aligned in the data area.
public sealed class SerializedFileWriter(string unityVersion = "2022.3.0f1")
{
    private readonly List<string> externals = new();
    private readonly List<(int classId, int scriptIndex)> types = new();
    private readonly List<(long pathId, int type, byte[] data)> objects = new();
    private readonly HashSet<long> pathIds = new();

    /// Returns the fileID that refers to the external (1 for the first).
    public int AddExternal(string pathName) { externals.Add(pathName); return externals.Count; }

    public void Add(long pathId, int classId, byte[] data, int scriptIndex = -1)
    {
        if (!pathIds.Add(pathId)) throw new ArgumentException($"path id {pathId} added twice");
        var type = types.IndexOf((classId, scriptIndex));
        if (type < 0) { type = types.Count; types.Add((classId, scriptIndex)); }
        objects.Add((pathId, type, data));
    }

    public byte[] ToArray()
    {
        var meta = new MemoryStream();
        var m = new BinaryWriter(meta);
        void Text(string s) { m.Write(Encoding.UTF8.GetBytes(s)); m.Write((byte)0); }
        Text(unityVersion);
        m.Write(19u);                                   // StandaloneWindows64
        m.Write(false);                                 // no type trees
        m.Write(types.Count);
        foreach (var (classId, scriptIndex) in types)
        {
            m.Write(classId); m.Write(false); m.Write((short)scriptIndex);
            // Both type hashes are written as 16 zero bytes here, where a Unity build stores each
            // type's real hashes.
            if (classId == 114 || scriptIndex >= 0) m.Write(new byte[16]);    // script id
            m.Write(new byte[16]);                                            // old type hash
        }
        var sorted = objects.OrderBy(o => o.pathId).ToList();
        var starts = new long[sorted.Count];
        long dataSize = 0;
        m.Write(sorted.Count);
        for (var i = 0; i < sorted.Count; i++)
        {
            while (meta.Length % 4 != 0) m.Write((byte)0);   // metadata starts at 48, so this is file alignment too
            starts[i] = (dataSize + 7) & ~7L;
            dataSize = starts[i] + sorted[i].data.Length;
            m.Write(sorted[i].pathId); m.Write(starts[i]); m.Write((uint)sorted[i].data.Length); m.Write(sorted[i].type);
        }
        m.Write(0);                                     // script types
        m.Write(externals.Count);
        foreach (var e in externals) { Text(""); m.Write(new byte[16]); m.Write(0); Text(e); }
        m.Write(0);                                     // ref types
        Text("");                                       // user information
        m.Flush();

        var dataOffset = (48 + meta.Length + 15) & ~15L;
        var file = new byte[dataOffset + dataSize];
        var h = file.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(h[8..], 22);
        BinaryPrimitives.WriteUInt32BigEndian(h[20..], (uint)meta.Length);
        BinaryPrimitives.WriteInt64BigEndian(h[24..], file.Length);
        BinaryPrimitives.WriteInt64BigEndian(h[32..], dataOffset);
        meta.ToArray().CopyTo(file, 48);
        for (var i = 0; i < sorted.Count; i++) sorted[i].data.CopyTo(file, dataOffset + starts[i]);
        return file;
    }
}

/// A UnityFS bundle of format 8 with its directory in the block info.
public static class BundleWriter
{
    private const int BlockSize = 128 * 1024;

    public static byte[] Write(IEnumerable<(string name, byte[] data, bool serialized)> entries, bool lz4)
    {
        var list = entries.ToList();
        var data = new MemoryStream();
        foreach (var e in list) data.Write(e.data, 0, e.data.Length);
        var all = data.ToArray();
        var blocks = new List<(int size, byte[] stored)>();
        for (var at = 0; at < all.Length; at += BlockSize)
        {
            var n = Math.Min(BlockSize, all.Length - at);
            blocks.Add((n, lz4 ? Lz4(all, at, n) : all[at..(at + n)]));
        }

        var info = new MemoryStream();
        info.Write(new byte[16], 0, 16);                // hash
        BigEndian(info, blocks.Count, 4);
        foreach (var (size, stored) in blocks) { BigEndian(info, size, 4); BigEndian(info, stored.Length, 4); BigEndian(info, lz4 ? 2 : 0, 2); }
        BigEndian(info, list.Count, 4);
        long offset = 0;
        foreach (var (name, bytes, serialized) in list)
        {
            BigEndian(info, offset, 8); BigEndian(info, bytes.Length, 8); BigEndian(info, serialized ? 4 : 0, 4);
            CString(info, name);
            offset += bytes.Length;
        }
        var rawInfo = info.ToArray();
        var storedInfo = lz4 ? Lz4(rawInfo, 0, rawInfo.Length) : rawInfo;

        var file = new MemoryStream();
        CString(file, "UnityFS");
        BigEndian(file, 8, 4);
        CString(file, "5.x.x");
        // The engine version is fixed here and ignores the unityVersion a SerializedFileWriter is
        // given, whereas a Unity build writes the version of the editor that built it.
        CString(file, "2022.3.0f1");
        var sizeAt = file.Position;
        BigEndian(file, 0, 8);                          // total size, set below
        BigEndian(file, storedInfo.Length, 4);
        BigEndian(file, rawInfo.Length, 4);
        BigEndian(file, 0x40 | (lz4 ? 2 : 0), 4);       // directory in the block info, its compression
        while (file.Length % 16 != 0) file.WriteByte(0);
        file.Write(storedInfo, 0, storedInfo.Length);
        foreach (var (_, stored) in blocks) file.Write(stored, 0, stored.Length);
        file.Position = sizeAt;
        BigEndian(file, file.Length, 8);
        return file.ToArray();
    }

    private static byte[] Lz4(byte[] source, int at, int count)
    {
        var target = new byte[LZ4Codec.MaximumOutputSize(count)];
        var n = LZ4Codec.Encode(source, at, count, target, 0, target.Length);
        if (n < 0) throw new InvalidOperationException("LZ4 encoding failed");
        Array.Resize(ref target, n);
        return target;
    }

    private static void BigEndian(Stream s, long v, int bytes)
    {
        for (var i = bytes - 1; i >= 0; i--) s.WriteByte((byte)(v >> (8 * i)));
    }

    private static void CString(Stream s, string v)
    {
        var b = Encoding.UTF8.GetBytes(v);
        s.Write(b, 0, b.Length);
        s.WriteByte(0);
    }
}
