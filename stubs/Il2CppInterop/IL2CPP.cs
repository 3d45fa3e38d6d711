// Stand-in for Il2CppInterop's IL2CPP class: the metadata calls the mod makes are answered by
// reflection over the stand-in classes, so a script's layout comes from the classes themselves. A
// handle stands for a class or a field; namespaces are given without the Il2Cpp prefix, as IL2CPP
// names them, and flags as .NET reports them (the same bit values IL2CPP uses). Interop arrays
// (Il2CppReferenceArray<T>, Il2CppStructArray<T>) are the array class T[].
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        private static readonly List<MemberInfo> members = new();
        private static readonly Dictionary<MemberInfo, nint> handles = new();

        private static nint Handle(MemberInfo m)
        {
            if (m == null) return 0;
            if (m is Type t) m = Normalize(t);
            lock (members)
            {
                if (!handles.TryGetValue(m, out var h))
                {
                    members.Add(m);
                    handles[m] = h = members.Count * 16;
                }
                return h;
            }
        }

        private static MemberInfo Member(nint handle)
        {
            lock (members) return members[(int)(handle / 16) - 1];
        }

        private static Type Class(nint handle) => (Type)Member(handle);
        private static FieldInfo Field(nint handle) => (FieldInfo)Member(handle);

        private static Type Normalize(Type t)
        {
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Il2CppReferenceArray<>)
                || t.GetGenericTypeDefinition() == typeof(Il2CppStructArray<>) || t.GetGenericTypeDefinition() == typeof(Il2CppArrayBase<>)))
                return Normalize(t.GetGenericArguments()[0]).MakeArrayType();
            return t;
        }

        // "Il2CppFoo.Bar" is IL2CPP's "Foo.Bar", and "Il2Cpp" its global namespace.
        private static string Namespace(Type t)
        {
            if (t.IsArray) return Namespace(t.GetElementType());
            var ns = t.Namespace ?? "";
            return ns == "Il2Cpp" ? "" : ns.StartsWith("Il2Cpp") && !ns.StartsWith("Il2CppInterop") ? ns["Il2Cpp".Length..] : ns;
        }

        public static nint il2cpp_domain_get() => 1;
        public static nint il2cpp_thread_attach(nint domain) => 1;
        public static void il2cpp_thread_detach(nint thread) { }

        // The stand-in game's classes all live in one assembly, so the assembly name is not needed to tell them apart.
        public static nint GetIl2CppClass(string assemblyName, string namespaze, string className) =>
            Handle(typeof(IL2CPP).Assembly.GetTypes().FirstOrDefault(t => !t.IsNested && t.Name == className && Namespace(t) == namespaze));

        public static nint il2cpp_class_from_il2cpp_type(nint type) => type;
        public static string il2cpp_class_get_name_(nint klass) =>
            Class(klass) is var t && t.IsArray ? il2cpp_class_get_name_(Handle(t.GetElementType())) + "[]" : Class(klass).Name;
        public static string il2cpp_class_get_namespace_(nint klass) => Namespace(Class(klass));
        public static nint il2cpp_class_get_parent(nint klass) => Handle(Class(klass).BaseType);
        public static int il2cpp_class_get_flags(nint klass) => (int)Class(klass).Attributes;
        public static int il2cpp_class_get_rank(nint klass) => Class(klass).IsArray ? Class(klass).GetArrayRank() : 0;
        public static nint il2cpp_class_get_element_class(nint klass) => Handle(Class(klass).GetElementType() ?? Class(klass));
        public static bool il2cpp_class_is_enum(nint klass) => Class(klass).IsEnum;
        public static nint il2cpp_class_enum_basetype(nint klass) => Class(klass).IsEnum ? Handle(Enum.GetUnderlyingType(Class(klass))) : 0;
        public static bool il2cpp_class_is_subclass_of(nint klass, nint klassc, bool checkInterfaces) =>
            Class(klass).IsSubclassOf(Class(klassc)) || checkInterfaces && Class(klassc).IsAssignableFrom(Class(klass));

        // Walks the class's own fields in declaration order; iter is the position reached.
        public static nint il2cpp_class_get_fields_(nint klass, ref nint iter)
        {
            var fields = Class(klass).GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static
                | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(f => f.MetadataToken).ToArray();
            return iter < fields.Length ? Handle(fields[iter++]) : 0;
        }

        public static string il2cpp_field_get_name_(nint field) => Field(field).Name;
        public static nint il2cpp_field_get_type(nint field) => Handle(Field(field).FieldType);
        public static int il2cpp_field_get_flags(nint field) => (int)Field(field).Attributes;
        public static bool il2cpp_field_has_attribute(nint field, nint attributeClass) => Field(field).IsDefined(Class(attributeClass), true);

        // An IL2CPP string: object header (two pointers), int32 length, UTF-16 characters.
        public static string Il2CppStringToManaged(nint il2CppString) =>
            il2CppString == 0 ? null : Marshal.PtrToStringUni(il2CppString + 20, Marshal.ReadInt32(il2CppString, 16));
    }
}
