/*
 * Answers ScenePreload's layout queries from native IL2CPP metadata. Classes are looked up by
 * assembly, namespace and name, and class pointers pass through the base class as boxed nint
 * objects, with a zero pointer becoming null. Field walks cover the class and then each parent in
 * turn. SerializedFields keeps instance fields that are not readonly, const or NotSerialized, and
 * that are either public or carry SerializeField or SerializeReference. Element types come from
 * rank-1 arrays, or from the _items field of List`1.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime;

namespace TellMeCosmetics.Predict;

// IL2CPP-backed layout source: reads class and field metadata through the native IL2CPP API.
internal sealed class Il2CppLayouts : ScenePreload.LayoutSource
{
    // Raw IL2CPP field and type attribute flags.
    const int FieldStatic = 0x0010, FieldInitOnly = 0x0020, FieldLiteral = 0x0040, FieldNotSerialized = 0x0080;  // excluded
    /// <summary>
    /// Access is a 3-bit value, and only 6 means public. Testing a single bit would also accept
    /// other access levels.
    /// </summary>
    const int FieldAccessMask = 0x0007, FieldPublic = 0x0006;
    const int TypeInterface = 0x0020, TypeAbstract = 0x0080, TypeSerializable = 0x2000;

    /// <summary>
    /// These class pointers are resolved once, when the instance is created, and then reused by
    /// IsUnityObject and the attribute checks.
    /// </summary>
    readonly nint unityObject = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "Object");
    readonly nint serializeField = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "SerializeField");
    readonly nint serializeReference = IL2CPP.GetIl2CppClass("UnityEngine.CoreModule.dll", "UnityEngine", "SerializeReference");

    /// <summary>
    /// Unbox expects a non-null object produced by Box. A null argument fails the cast.
    /// </summary>
    static nint Unbox(object t) => (nint)t;
    static object? Box(nint p) => p == System.IntPtr.Zero ? null : (object)p;
    static object? TypeClass(nint il2cppType) => il2cppType == System.IntPtr.Zero ? null : Box(IL2CPP.il2cpp_class_from_il2cpp_type(il2cppType));
    protected override object? FindClass(string assembly, string ns, string name)
        => Box(IL2CPP.GetIl2CppClass(assembly.EndsWith(".dll") ? assembly : assembly + ".dll", ns, name));

    protected override string FullName(object t)
    {
        string ns = IL2CPP.il2cpp_class_get_namespace_(Unbox(t));
        string n = IL2CPP.il2cpp_class_get_name_(Unbox(t));
        // A class in the global namespace yields only its bare name, such as "Foo" rather than
        // ".Foo".
        return string.IsNullOrEmpty(ns) ? n : ns + "." + n;
    }

    protected override object? ArrayElement(object t)
    {
        nint p = Unbox(t);
        // One-dimensional arrays return their element class. Other ranks fall through, and because
        // they are not List`1 they return null.
        if (IL2CPP.il2cpp_class_get_rank(p) == 1) // SZArray
            return Box(IL2CPP.il2cpp_class_get_element_class(p));
        if (FullName(t) != "System.Collections.Generic.List`1")
            return null;
        // The list's element type is read from the element class of its backing _items array
        // field.
        foreach (nint f in Fields(p))
            if (IL2CPP.il2cpp_field_get_name_(f) == "_items")
                return Box(IL2CPP.il2cpp_class_get_element_class(Unbox(TypeClass(IL2CPP.il2cpp_field_get_type(f)))));
        return null;
    }

    protected override object? EnumUnderlying(object t)
    {
        nint p = Unbox(t);
        if (!IL2CPP.il2cpp_class_is_enum(p)) return null;
        return TypeClass(IL2CPP.il2cpp_class_enum_basetype(p));
    }

    protected override bool IsUnityObject(object t)
        => Unbox(t) == unityObject || IL2CPP.il2cpp_class_is_subclass_of(Unbox(t), unityObject, false);
    protected override bool IsSerializableClass(object t)
    {
        int flags = IL2CPP.il2cpp_class_get_flags(Unbox(t));
        // A class qualifies only with the serializable flag, with neither the interface nor the
        // abstract flag, and outside any namespace starting with "System.".
        return (flags & TypeSerializable) != 0
               && (flags & (TypeInterface | TypeAbstract)) == 0
               && !FullName(t).StartsWith("System.");
    }

    protected override IEnumerable<FieldInfo> SerializedFields(object t)
    {
        foreach (nint f in Fields(Unbox(t)))
        {
            int flags = IL2CPP.il2cpp_field_get_flags(f);
            // Any one of these four flags drops the field, even when it also carries a
            // serialization attribute.
            if ((flags & (FieldStatic | FieldInitOnly | FieldLiteral | FieldNotSerialized)) != 0) continue;
            // Fields that are not public and have neither attribute are not serialized by Unity,
            // so they are left out.
            bool serialized = (flags & FieldAccessMask) == FieldPublic
                || HasAttribute(f, serializeField) || HasAttribute(f, serializeReference);
            if (!serialized) continue;

            // The third argument records SerializeReference separately, because a field can be
            // serialized through SerializeField or public access without it.
            yield return new(IL2CPP.il2cpp_field_get_name_(f), TypeClass(IL2CPP.il2cpp_field_get_type(f))!,
                HasAttribute(f, serializeReference));
        }
    }

    static bool HasAttribute(nint field, nint attributeClass) => IL2CPP.il2cpp_field_has_attribute(field, attributeClass);

    static IEnumerable<nint> Fields(nint k)
    {
        // The loop walks up the parent chain until the parent pointer is zero, so a class's own
        // fields come before inherited ones. The cursor it is reset for each class, because
        // il2cpp_class_get_fields_ advances it.
        while (k != System.IntPtr.Zero)
        {
            nint it = 0;
            nint f;
            while ((f = IL2CPP.il2cpp_class_get_fields_(k, ref it)) != System.IntPtr.Zero)
                yield return f;
            k = IL2CPP.il2cpp_class_get_parent(k);
        }
    }
}
