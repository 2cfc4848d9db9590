using System;
using System.Collections.Generic;
using Rewired;
using UnityEngine;

namespace MorePots
{
    // The jump button read off the analog axes: any axis named in JumpAxisNames that is pulled past halfway counts as a held jump.
    internal static class JumpTrigger
    {
        /// <summary>
        /// The trigger counts only while manual fire is active, and only for the two jump actions.
        /// </summary>
        internal static bool IsJump(string action) =>
            ManualFire.Active &&
            (action == MyInputManager.Jump || action == MyInputManager.JumpBhop);

        // held now
        internal static bool Held
        {
            // All three properties share one sample per frame, so reading them together gives a
            // consistent answer. The edges compare against the last sample taken, which may be
            // older than the previous frame.
            get { Sample(); return held; }
        }

        // pressed this frame: it is held now and was not at the last sample
        internal static bool PressedThisFrame
        {
            get { Sample(); return held && !wasHeld; }
        }

        // let go this frame: it is not held now and was at the last sample
        internal static bool ReleasedThisFrame
        {
            get { Sample(); return !held && wasHeld; }
        }

        private static int frame = -1;
        private static bool held, wasHeld;
        private static bool listed;

        // The axes are not events, so they are sampled once a frame; the press and the release are edges of that sampling.
        private static void Sample()
        {
            if (frame == Time.frameCount) { return; }
            frame = Time.frameCount;
            wasHeld = held;
            // Held is cleared before the read, so an absent pad or a failed read shows as not
            // held. A pull that was held before then reads as a release.
            held = false;

            try
            {
                var helper = MyInputManager.GetPlayer()?.controllers;
                if (helper == null || helper.joystickCount <= 0) { return; }

                string[] names = ManualFire.JumpAxisNames.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                var joysticks = helper.Joysticks;
                for (int j = 0; j < helper.joystickCount; j++)
                {
                    var joystick = joysticks[j];
                    if (joystick == null) { continue; }

                    var axes = joystick.Axes;
                    int axisCount = joystick.axisCount;

                    // Listed once: re-listing on every frame would say nothing.
                    if (!listed)
                    {
                        listed = true;
                        var list = new List<string>();
                        for (int k = 0; k < axisCount; k++) { list.Add(axes[k]?.name); }
                        Plugin.Log.LogInfo($"Manual fire: controller '{joystick.name}' axes: {string.Join(", ", list)}");
                    }

                    for (int a = 0; a < axisCount; a++)
                    {
                        var axis = axes[a];
                        if (axis == null) { continue; }

                        float value = axis.value;

                        // One line per pull, so the player can read the axis's name from the log.
                        if (ManualFire.LogAxes.Value && Math.Abs(value) > 0.5f && Math.Abs(axis.valuePrev) <= 0.5f && loggedAxes.Count < 40)
                        {
                            loggedAxes.Add(axis.name);
                            Plugin.Log.LogInfo($"Manual fire: controller axis pulled: '{axis.name}' = {value:0.##}");
                        }

                        // Only positive values count, so an axis at -0.9 is logged but does not
                        // hold the jump.
                        if (value <= 0.5f) { continue; }  // only a pull past halfway counts

                        foreach (string name in names)
                        {
                            // There is no break, so every name is checked; any match sets held.
                            if (!string.Equals(name, axis.name, StringComparison.OrdinalIgnoreCase)) { continue; }
                            held = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The flag is shared with the axis list, so this warning appears only if nothing
                // was listed yet.
                if (!listed)
                {
                    listed = true;
                    Plugin.Log.LogWarning($"Manual fire: reading the controller triggers failed: {e.Message}");
                }
            }
        }

        // the names of the axes logged so far; pull logging stops once 40 names have been seen
        private static readonly HashSet<string> loggedAxes = new();
    }
}
