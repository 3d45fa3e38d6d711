// Stand-in for Il2CppInterop's object and array wrappers: managed objects play the IL2CPP objects,
// and Pointer is a handle that tells two objects apart (real unmanaged memory only where the mod
// reads raw memory, see Il2CppSystem.Array).
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long next = 0x10000;
        private nint pointer;

        public virtual nint Pointer => pointer != 0 ? pointer : pointer = (nint)Interlocked.Add(ref next, 16);

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] items;

        protected Il2CppArrayBase(T[] items) => this.items = items;

        public int Length => items.Length;
        public T this[int index] => items[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    // Namespace the mod imports; nothing of it is called.
    public static class ClassInjector { }
}
