// Stand-in for the game's classes, written for this project: the game's input actions and their bindings.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The game's input actions. Each action is bound to keys and pad buttons (Unity KeyCodes) read through
/// UnityEngine.Input; the Rewired player is there for whoever reads the pad directly.
/// </summary>
public class MyInputManager
{
    public const string Jump = "Jump";
    public const string JumpBhop = "JumpBhop";
    /// <summary>Interact; also skips a chest's opening.</summary>
    public const string Interact = "Interact";

    /// <summary>Action → the keys and pad buttons bound to it.</summary>
    public static readonly Dictionary<string, List<KeyCode>> bindings = new()
    {
        [Jump] = new List<KeyCode> { KeyCode.Space, KeyCode.JoystickButton0 },
        [JumpBhop] = new List<KeyCode> { KeyCode.Space, KeyCode.JoystickButton0 },
        [Interact] = new List<KeyCode> { KeyCode.E, KeyCode.JoystickButton2 },
    };

    /// <summary>The Rewired player the game reads; set by the host.</summary>
    public static Rewired.Player player;

    public static IntPtr NativeMethodInfoPtr_GetButton_Public_Static_Boolean_String_0 = GameNativeMethods.For(typeof(MyInputManager), nameof(GetButton));
    public static IntPtr NativeMethodInfoPtr_GetButtonDown_Public_Static_Boolean_String_0 = GameNativeMethods.For(typeof(MyInputManager), nameof(GetButtonDown));
    public static IntPtr NativeMethodInfoPtr_GetButtonUp_Public_Static_Boolean_String_0 = GameNativeMethods.For(typeof(MyInputManager), nameof(GetButtonUp));

    public static Rewired.Player GetPlayer() => player;

    /// <summary>True while a key bound to the action is held.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string action) => AnyBound(action, Input.GetKey);

    /// <summary>True on the frame a key bound to the action goes down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string action) => AnyBound(action, Input.GetKeyDown);

    /// <summary>True on the frame a key bound to the action comes up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string action) => AnyBound(action, Input.GetKeyUp);

    /// <summary>Stand-in only: true when a key bound to the action passes the test.</summary>
    private static bool AnyBound(string action, Func<KeyCode, bool> test)
    {
        if (action == null || !bindings.TryGetValue(action, out List<KeyCode> keys)) return false;
        foreach (KeyCode key in keys)
            if (test(key)) return true;
        return false;
    }
}
