/*
 * Reads gamepad buttons by their names through the Rewired player's joysticks, matching each name
 * in a comma-separated setting without regard to case. Held feeds the manual fire, combining the
 * names in PadButtonNames with R1 from PadLayout. AnyPressed reports only the down edge, and
 * HeldNames lists the buttons that are down for the log. Every read swallows its exceptions and
 * answers false or the names gathered so far.
 */
using System.Collections.Generic;
using Rewired;

namespace MorePots
{
    // Reads the gamepad directly, by button name.
    //
    // The controller's buttons are listed once, on the first read, so the player can find out what this pad calls its buttons and name them in the settings.
    internal static class PadFire
    {
        /// <summary>
        /// Shared by the button listing and the failure warning in AnyHeld: whichever comes first
        /// sets it, so the other is never logged.
        /// </summary>
        private static bool listed;

        internal static bool Held()
        {
            // Only this call passes logPresses, so only the manual-fire read writes press lines to
            // the log.
            return AnyHeld(ManualFire.PadButtonNames.Value, logPresses: true) || PadLayout.R1.held;
        }

        // The buttons that are on, as "controller: button" pairs.
        internal static string HeldNames()
        {
            var names = new List<string>();
            try
            {
                var helper = MyInputManager.GetPlayer()?.controllers;
                // With no player this returns an empty string, not "none".
                if (helper == null) { return ""; }

                var joysticks = helper.Joysticks;
                for (int j = 0; j < helper.joystickCount; j++)
                {
                    var joystick = joysticks[j];
                    if (joystick == null) { continue; }
                    var buttons = joystick.Buttons;
                    for (int b = 0; b < joystick.buttonCount; b++)
                    {
                        var button = buttons[b];
                        if (button != null && button.value) { names.Add(joystick.name + ": " + button.name); }
                    }
                }
            }
            catch { }
            // An exception partway through leaves the names gathered before it, and those are
            // still returned.
            return names.Count == 0 ? "none" : string.Join(", ", names);
        }

        // True once, on the press.
        internal static bool AnyPressed(string nameList)
        {
            try
            {
                var helper = MyInputManager.GetPlayer()?.controllers;
                if (helper == null || helper.joystickCount <= 0) { return false; }

                // For example " A , b,," becomes ["A", "b"]. An empty or blank list matches
                // nothing, so the result is false.
                string[] names = nameList.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);

                var joysticks = helper.Joysticks;
                for (int j = 0; j < helper.joystickCount; j++)
                {
                    var joystick = joysticks[j];
                    if (joystick == null) { continue; }
                    var buttons = joystick.Buttons;
                    for (int b = 0; b < joystick.buttonCount; b++)
                    {
                        var button = buttons[b];
                        // Skips any button that is up now or was already down at the previous
                        // sample, so a press that is held reads true on one frame only.
                        if (button == null || !button.value || button.valuePrev) { continue; }

                        foreach (string name in names)
                        {
                            if (string.Equals(name, button.name, System.StringComparison.OrdinalIgnoreCase)) { return true; }
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        internal static bool AnyHeld(string nameList, bool logPresses = false)
        {
            try
            {
                var helper = MyInputManager.GetPlayer()?.controllers;
                if (helper == null) { return false; }

                int joystickCount = helper.joystickCount;
                if (joystickCount <= 0) { return false; }

                var joysticks = helper.Joysticks;
                string[] names = nameList.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);

                for (int j = 0; j < joystickCount; j++)
                {
                    var joystick = joysticks[j];
                    if (joystick == null) { continue; }

                    var buttons = joystick.Buttons;
                    int buttonCount = joystick.buttonCount;

                    // Listed once, not on every frame.
                    if (!listed)
                    {
                        // Set before the list is written, so only the first non-null joystick's
                        // buttons are ever listed, even with several pads connected.
                        listed = true;
                        var list = new List<string>();
                        for (int k = 0; k < buttonCount; k++) { list.Add(buttons[k]?.name); }
                        Plugin.Log.LogInfo($"Manual fire: controller '{joystick.name}' buttons: {string.Join(", ", list)}");
                    }

                    for (int b = 0; b < buttonCount; b++)
                    {
                        var button = buttons[b];
                        if (button == null) { continue; }

                        // One line per physical press, so the player can read the button's name from the log.
                        if (logPresses && button.value && !button.valuePrev && ManualFire.LogButtons.Value)
                        {
                            Plugin.Log.LogInfo($"Manual fire: controller button pressed: '{button.name}'");
                        }

                        // Buttons that are up are dropped before the names are compared. The first
                        // named button found down on any pad ends the search with true.
                        if (!button.value) { continue; }
                        foreach (string name in names)
                        {
                            if (string.Equals(name, button.name, System.StringComparison.OrdinalIgnoreCase)) { return true; }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // The warning is written only if the button list has not been written yet.
                if (!listed)
                {
                    listed = true;
                    Plugin.Log.LogWarning("Manual fire: reading the controller failed: " + e.Message);
                }
            }
            return false;
        }
    }
}
