// Stand-in for the game's Il2Cpp mscorlib (Il2CppSystem): Object, Type, delegates and the generic
// collections the game hands out.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Type : Object
    {
        public Type(System.Type managed) => Managed = managed;

        public System.Type Managed { get; }
    }

    /// <summary>A game delegate: an invocation list of managed delegates.</summary>
    public abstract class Delegate : Object
    {
        internal System.Delegate Managed;

        /// <summary>The object the (first) listener runs on; null for a static method or a closure.</summary>
        public Object Target => Managed?.GetInvocationList()[0].Target as Object;

        public System.Reflection.MethodInfo Method => Managed?.GetInvocationList()[0].Method;

        internal static Delegate Wrap(System.Type type, System.Delegate managed)
        {
            var wrapped = (Delegate)Activator.CreateInstance(type);
            wrapped.Managed = managed;
            return wrapped;
        }

        public Delegate[] GetInvocationList() =>
            Managed == null ? Array.Empty<Delegate>() : Managed.GetInvocationList().Select(d => Wrap(GetType(), d)).ToArray();

        /// <summary>A new delegate of the same game type whose listeners are a's then b's.</summary>
        public static Delegate Combine(Delegate a, Delegate b)
        {
            if (a == null || b == null) return a ?? b;
            return Wrap(a.GetType(), System.Delegate.Combine(a.Managed, b.Managed));
        }
    }

    public sealed class Action : Delegate
    {
        public void Invoke() => ((System.Action)Managed)?.Invoke();

        public static implicit operator Action(System.Action managed) => managed == null ? null : (Action)Wrap(typeof(Action), managed);
    }

    public sealed class Action<T> : Delegate
    {
        public void Invoke(T arg) => ((System.Action<T>)Managed)?.Invoke(arg);

        public static implicit operator Action<T>(System.Action<T> managed) => managed == null ? null : (Action<T>)Wrap(typeof(Action<T>), managed);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List() { }
        public List(IEnumerable<T> items) : base(items) { }
    }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> where TKey : notnull { }
}
