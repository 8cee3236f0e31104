// Stand-in for Il2CppInterop (Il2CppInterop.Runtime, .Common): the managed wrappers over the game's
// native objects. Here every object is managed, so a "pointer" is just a number unique to it.
using System.Reflection;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>The base of every wrapped object: a pointer and the casts between wrapper types.</summary>
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;
        internal static readonly Dictionary<IntPtr, Il2CppObjectBase> ByPointer = new();

        public Il2CppObjectBase() => AssignPointer(NewPointer());

        public Il2CppObjectBase(IntPtr pointer) => AssignPointer(pointer == IntPtr.Zero ? NewPointer() : pointer);

        public IntPtr Pointer { get; private set; }

        internal static IntPtr NewPointer() => (IntPtr)Interlocked.Add(ref _nextPointer, 16);

        internal void AssignPointer(IntPtr pointer)
        {
            Pointer = pointer;
            lock (ByPointer) ByPointer[pointer] = this;
        }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A native array seen from managed code.</summary>
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;

        public Il2CppArrayBase(T[] items) => Items = items;

        public int Length => Items.Length;

        public T this[int index] => Items[index];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Items.GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.Items;
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base(items) { }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
    }
}

namespace Il2CppInterop.Runtime
{
    /// <summary>The few raw runtime calls the plug-in makes: an object's class and the class's name.</summary>
    public static class IL2CPP
    {
        private static readonly List<Type> Classes = new();
        private static readonly Dictionary<Type, IntPtr> Names = new();

        public static IntPtr il2cpp_object_get_class(IntPtr obj)
        {
            Il2CppObjectBase found;
            lock (Il2CppObjectBase.ByPointer)
                if (!Il2CppObjectBase.ByPointer.TryGetValue(obj, out found)) return IntPtr.Zero;
            lock (Classes)
            {
                int index = Classes.IndexOf(found.GetType());
                if (index < 0) { Classes.Add(found.GetType()); index = Classes.Count - 1; }
                return (IntPtr)(index + 1);
            }
        }

        public static IntPtr il2cpp_class_get_name(IntPtr klass)
        {
            lock (Classes)
            {
                Type type = Classes[(int)klass - 1];
                if (!Names.TryGetValue(type, out IntPtr name)) Names[type] = name = Marshal.StringToHGlobalAnsi(type.Name);
                return name;
            }
        }
    }

    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }

    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate as the game's delegate type, which the game can then invoke.</summary>
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate managed) where TIl2Cpp : Il2CppSystem.Delegate =>
            managed == null ? null : (TIl2Cpp)Il2CppSystem.Delegate.Wrap(typeof(TIl2Cpp), managed);
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    public struct Il2CppMethodInfo
    {
        public IntPtr methodPointer;
        public ushort flags;
    }

    public interface INativeMethodInfoStruct
    {
        IntPtr MethodPointer { get; }
        MethodAttributes Flags { get; }
    }

    public static unsafe class UnityVersionHandler
    {
        public static INativeMethodInfoStruct Wrap(Il2CppMethodInfo* info) =>
            new VersionSpecific.MethodInfo.NativeMethodInfoStructWrapper(info);
    }
}

namespace Il2CppInterop.Runtime.Runtime.VersionSpecific.MethodInfo
{
    public sealed unsafe class NativeMethodInfoStructWrapper : INativeMethodInfoStruct
    {
        private readonly Il2CppMethodInfo* _info;

        public NativeMethodInfoStructWrapper(Il2CppMethodInfo* info) => _info = info;

        public IntPtr MethodPointer => _info->methodPointer;
        public MethodAttributes Flags => (MethodAttributes)_info->flags;
    }
}

namespace Il2CppInterop.Common
{
    public static class Il2CppInteropUtils
    {
        /// <summary>
        /// The static field that holds a generated wrapper method's native method info. Only code
        /// generated from a native game has one; nothing here is, so this finds none.
        /// </summary>
        public static FieldInfo GetIl2CppMethodInfoPointerFieldForGeneratedMethod(MethodBase method) =>
            method.DeclaringType?.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .FirstOrDefault(f => f.FieldType == typeof(IntPtr) && f.Name.StartsWith("NativeMethodInfoPtr_" + method.Name, StringComparison.Ordinal));
    }
}
