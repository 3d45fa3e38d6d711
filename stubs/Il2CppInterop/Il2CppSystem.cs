// Stand-in for the game's IL2CPP corlib types as Il2CppInterop exposes them (Il2CppSystem.*).
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        private readonly object boxed;

        public Object() { }
        public Object(object boxed) => this.boxed = boxed;

        public T Unbox<T>() where T : unmanaged => (T)boxed;
    }

    // Hands on to .NET's seeded System.Random, which runs the same subtractive generator as the
    // game's; its state is read where the mod compares generators.
    public class Random : Object
    {
        private readonly System.Random random;

        public Random(int seed) => random = new System.Random(seed);

        public int Next() => random.Next();
        public int Next(int maxValue) => random.Next(maxValue);
        public int Next(int minValue, int maxValue) => random.Next(minValue, maxValue);
        public double NextDouble() => random.NextDouble();

        // The generator's state lives in .NET's seeded implementation (_impl._prng).
        private object State(string name)
        {
            var impl = typeof(System.Random).GetField("_impl", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(random);
            var p = impl.GetType().GetField("_prng", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(impl);
            return p.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(p);
        }

        public Il2CppStructArray<int> _seedArray => (int[])((int[])State("_seedArray")).Clone();
        public int _inext => (int)State("_inext");
        public int _inextp => (int)State("_inextp");
    }

    public struct TimeSpan { public long _ticks; }

    public struct DateTimeOffset { public long _dateTime; }

    // An IL2CPP int[,]: a 32-byte header, then the elements row-major, in unmanaged memory, as the
    // mod reads it through Pointer.
    public sealed class Array : Object
    {
        private readonly nint memory;

        public Array(int rows, int cols)
        {
            memory = Marshal.AllocHGlobal(32 + rows * cols * 4);
            for (int i = 0; i < 32 + rows * cols * 4; i++) Marshal.WriteByte(memory, i, 0);
            Marshal.WriteInt64(memory, 24, (long)rows * cols);
        }

        ~Array() => Marshal.FreeHGlobal(memory);

        public override nint Pointer => memory;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>
    {
        // The backing array, as IL2CPP's List<T> holds it (a layout reader looks it up by name).
        private T[] _items = System.Array.Empty<T>();
        private int _size;

        public List() { }
        public List(IEnumerable<T> items) { foreach (var i in items) Add(i); }

        public int Count => _size;

        public void Add(T item)
        {
            if (_size == _items.Length) System.Array.Resize(ref _items, Math.Max(4, _size * 2));
            _items[_size++] = item;
        }

        public void Clear() { System.Array.Clear(_items); _size = 0; }
        public bool Contains(T item) => System.Array.IndexOf(_items, item, 0, _size) >= 0;
        public T[] ToArray() => _items[.._size];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)ToArray()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Object, IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> items = new();

        public int Count => items.Count;
        public IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
