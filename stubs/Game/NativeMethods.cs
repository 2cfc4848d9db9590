// Stand-in for the game's classes, written for this project: the native method info blocks of Il2CppInterop's generated code.
using System;
using System.Reflection;
using System.Runtime.InteropServices;

/// <summary>
/// Makes the block a generated <c>NativeMethodInfoPtr_…</c> field points at: unmanaged memory whose first
/// pointer-sized slot holds the method's own code address, so two methods read different addresses.
/// </summary>
internal static class GameNativeMethods
{
    internal static IntPtr For(Type type, string method)
    {
        MethodInfo info = type.GetMethod(method,
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
        IntPtr block = Marshal.AllocHGlobal(IntPtr.Size * 4);
        for (int i = 0; i < 4; i++) Marshal.WriteIntPtr(block, i * IntPtr.Size, IntPtr.Zero);
        Marshal.WriteIntPtr(block, info.MethodHandle.GetFunctionPointer());
        return block;
    }
}
