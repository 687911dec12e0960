// Stand-in for Il2CppInterop: managed wrappers over the game's objects, their types and delegates.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _lastPointer;

        /// <summary>The native object's address: unique per object.</summary>
        public IntPtr Pointer { get; internal set; } = NewPointer();

        /// <summary>True once the native object is gone (destroyed).</summary>
        public bool WasCollected { get; internal set; }

        internal static IntPtr NewPointer() => (IntPtr)Interlocked.Increment(ref _lastPointer);

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }

    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate d) where T : Delegate
            => (T)Delegate.CreateDelegate(typeof(T), d.Target, d.Method);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType() => new Type(GetType());
    }

    public sealed class Type
    {
        public readonly System.Type Managed;
        public Type(System.Type managed) { Managed = managed; }
        public string Name => Managed.Name;
    }
}
