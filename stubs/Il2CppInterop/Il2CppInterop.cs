// Stand-in for Il2CppInterop (the IL2CPP interop layer the loader ships), written for this project.
// Managed objects play the part of the native ones: each gets a unique, stable Pointer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long nextPointer = 0x10000;
        private nint pointer;

        public Il2CppObjectBase() { AssignPointer(); }

        public nint Pointer => pointer;

        /// <summary>Gives a copy made without a constructor (MemberwiseClone) its own native identity.</summary>
        protected internal void AssignPointer() => pointer = (nint)Interlocked.Add(ref nextPointer, 16);

        /// <summary>
        /// TryCast here is a plain managed as-cast, so it gives null for an object created as a
        /// base type; Il2CppInterop instead checks the native class and can return a new wrapper of
        /// T.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase => (T)(object)this;

        public Il2CppSystem.Type GetIl2CppType() => new Il2CppSystem.Type(GetType());
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected T[] items;

        protected Il2CppArrayBase(T[] items) { this.items = items; }

        public int Length => items.Length;
        public int Count => items.Length;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        public T[] ToArray() => (T[])items.Clone();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] array) : base((T[])array.Clone()) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] array) => array == null ? null : new Il2CppReferenceArray<T>(array);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] array) : base((T[])array.Clone()) { }

        public static implicit operator Il2CppStructArray<T>(T[] array) => array == null ? null : new Il2CppStructArray<T>(array);
    }
}

namespace Il2CppInterop.Runtime
{
    /// <summary>
    /// ConvertDelegate here only calls a T constructor that takes the delegate, and throws for a T
    /// without one; Il2CppInterop instead builds a native delegate of type T.
    /// </summary>
    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate in the interop delegate type T (which takes it in its constructor).</summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : class =>
            (T)Activator.CreateInstance(typeof(T), @delegate);
    }
}

namespace Il2CppInterop.Common
{
    public static class Il2CppInteropUtils
    {
        /// <summary>
        /// The declaring type's static NativeMethodInfoPtr_&lt;MethodName&gt;_… field of a generated method,
        /// or null where the type has none.
        /// </summary>
        public static FieldInfo GetIl2CppMethodInfoPointerFieldForGeneratedMethod(MethodBase method)
        {
            if (method?.DeclaringType == null) return null;
            string prefix = "NativeMethodInfoPtr_" + method.Name + "_";
            foreach (FieldInfo field in method.DeclaringType.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (field.Name.StartsWith(prefix, StringComparison.Ordinal) && field.FieldType == typeof(IntPtr))
                    return field;
            return null;
        }
    }
}

namespace Il2CppSystem
{
    public class Type
    {
        private readonly System.Type type;
        public Type(System.Type type) { this.type = type; }
        public string Name => type.Name;
        public string FullName => type.FullName;
        public override string ToString() => type.FullName;
    }

    public class Action : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private readonly Delegate target;
        public Action(Delegate target) { this.target = target; }
        public void Invoke() => target?.DynamicInvoke();
        public static implicit operator Action(System.Action action) => new Action(action);
    }
}
