using System;
using HarmonyLib;
using UnityEngine;
using Rewired;

namespace MorePots;

/// <summary>
/// While manual fire is on, the fire button must not also jump. The jump actions are answered with
/// false unless a configured jump button, jump trigger or jump key is held.
/// </summary>
internal static class JumpBlock
{
    internal static bool Block(string action)
    {
        if (!ManualFire.Active || !ManualFire.FireButtonDoesNotJump.Value) { return false; }
        if (action != MyInputManager.Jump && action != MyInputManager.JumpBhop) { return false; }
        if (PadFire.AnyHeld(ManualFire.JumpButtonNames.Value) || JumpTrigger.Held || KeyboardJumpHeld()) { return false; }
        return true;
    }

    // True while any of the configured keyboard jump keys is held, pressed or released this frame.
    private static bool KeyboardJumpHeld()
    {
        var list = ManualFire.KeyboardJumpKeys.Value;
        var parts = list.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        foreach (var name in parts)
        {
            UnityEngine.KeyCode code;
            if (System.Enum.TryParse(name, true, out code) && (Input.GetKey(code) || Input.GetKeyDown(code) || Input.GetKeyUp(code))) { return true; }
        }
        return false;
    }
}

[HarmonyPatch(typeof(MyInputManager), nameof(MyInputManager.GetButton))]
internal static class MyInputManager_GetButton_JumpBlock
{
    private static void Postfix(string action, ref bool __result)
    {
        if (__result && JumpBlock.Block(action)) { __result = false; return; }
        if (!__result && JumpTrigger.IsJump(action) && JumpTrigger.Held) { __result = true; }
    }
}

[HarmonyPatch(typeof(MyInputManager), nameof(MyInputManager.GetButtonDown))]
internal static class MyInputManager_GetButtonDown_JumpBlock
{
    private static void Postfix(string action, ref bool __result)
    {
        if (__result && JumpBlock.Block(action)) { __result = false; return; }
        if (!__result && JumpTrigger.IsJump(action) && JumpTrigger.PressedThisFrame) { __result = true; }
    }
}

[HarmonyPatch(typeof(MyInputManager), nameof(MyInputManager.GetButtonUp))]
internal static class MyInputManager_GetButtonUp_JumpBlock
{
    private static void Postfix(string action, ref bool __result)
    {
        if (!__result && JumpTrigger.IsJump(action) && JumpTrigger.ReleasedThisFrame) { __result = true; }
    }
}
