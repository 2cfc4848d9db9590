/*
 * Looks up the static method-info pointer field for a generated Il2Cpp method and reads the first
 * pointer-sized value stored at that method-info address, giving zero when no field or pointer
 * exists.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Common;

namespace MorePots;

internal static partial class FoldCheck
{
    // Native code address of a generated Il2Cpp method, or zero if unavailable.
    private static IntPtr NativeAddress(MethodBase method)
    {
        // Any exception from the lookup or the read ends as zero, so callers only need to test for
        // zero.
        try
        {
            FieldInfo field = Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method);
            return field == null ? IntPtr.Zero : Read(field);
        }
        catch { return IntPtr.Zero; }
    }

    private static unsafe nint Read(FieldInfo methodInfoField)
    {
        nint methodInfo = (nint)methodInfoField.GetValue(null);
        if (methodInfo == IntPtr.Zero) return IntPtr.Zero;
        return *(nint*)methodInfo;
    }
}
