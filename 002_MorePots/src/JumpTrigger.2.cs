using System;
using System.Collections.Generic;
using MorePots;
using Rewired;
using UnityEngine;

namespace MorePots;

/// <summary>
/// Reads configured controller axes (such as the triggers) as an extra jump button, sampled once per
/// frame, and feeds the result into the jump actions of MyInputManager. Pulled axes are logged while
/// LogAxes is on.
/// </summary>
internal static class JumpTrigger
{
    private static bool held;
    private static bool wasHeld;
    private static readonly HashSet<string> loggedAxes = new HashSet<string>();
    private static int frame = -1;
    private static bool listed;

    internal static bool IsJump(string action)
    { return ManualFire.Active && (action == MyInputManager.Jump || action == MyInputManager.JumpBhop); }

    internal static bool Held { get { Sample(); return held; } }
    internal static bool PressedThisFrame { get { Sample(); return held && !wasHeld; } }
    internal static bool ReleasedThisFrame { get { Sample(); return !held && wasHeld; } }

    private static void Sample()
    {
        if (frame == Time.frameCount) { return; }
        frame = Time.frameCount;
        wasHeld = held;
        held = false;
        try
        {
            var helper = MyInputManager.GetPlayer()?.controllers;
            if (helper == null || helper.joystickCount <= 0) { return; }
            var names = ManualFire.JumpAxisNames.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var joysticks = helper.Joysticks;
            for (int j = 0; j < helper.joystickCount; j++)
            {
                var joy = joysticks[j];
                if (joy == null) { continue; }
                var axes = joy.Axes;
                int n = joy.axisCount;
                if (!listed)
                {
                    listed = true;
                    var names2 = new List<string>();
                    for (int k = 0; k < n; k++) { names2.Add(axes[k]?.name); }
                    Plugin.Log.LogInfo($"Manual fire: controller '{joy.name}' axes: {string.Join(", ", names2)}");
                }
                for (int k = 0; k < n; k++)
                {
                    var axis = axes[k];
                    if (axis == null) { continue; }
                    float v = axis.value;
                    if (ManualFire.LogAxes.Value && Math.Abs(v) > 0.5f && Math.Abs(axis.valuePrev) <= 0.5f && loggedAxes.Count < 40)
                    {
                        loggedAxes.Add(axis.name);
                        Plugin.Log.LogInfo($"Manual fire: controller axis pulled: '{axis.name}' = {v:0.##}");
                    }
                    if (v <= 0.5f) { continue; }
                    foreach (var name in names)
                    {
                        if (string.Equals(name, axis.name, StringComparison.OrdinalIgnoreCase)) { held = true; }
                    }
                }
            }
        }
        catch (Exception e)
        {
            if (!listed) { listed = true; Plugin.Log.LogWarning("Manual fire: reading the controller triggers failed: " + e.Message); }
        }
    }
}
