// Stand-in for Il2CppInterop and Il2CppSystem: managed objects play the native ones, each named by a
// pointer of its own, and delegates and lists are plain managed ones.

using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static readonly Dictionary<IntPtr, Il2CppObjectBase> Objects = new();
        internal static IEnumerable<Il2CppObjectBase> Live => Objects.Values;

        /// <summary>
        /// Without a pointer a new object is made and gets one; with a pointer this is a view of
        /// the object it names.
        /// </summary>
        public Il2CppObjectBase(IntPtr pointer = default)
        {
            if (pointer == IntPtr.Zero) Objects[pointer = (IntPtr)(Objects.Count + 1)] = this;
            Pointer = pointer;
        }

        public IntPtr Pointer { get; }
        public T TryCast<T>() where T : Il2CppObjectBase => Objects.GetValueOrDefault(Pointer) as T;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate =>
            (T)@delegate.Method.CreateDelegate(typeof(T), @delegate.Target);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}

namespace Il2CppSystem
{
    public class Action
    {
        readonly System.Action _action;
        Action(System.Action action) => _action = action;
        public static implicit operator Action(System.Action action) => new(action);
        public void Invoke() => _action();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
