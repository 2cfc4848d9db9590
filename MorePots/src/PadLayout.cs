using System.Collections.Generic;
using Rewired;

namespace MorePots
{
    // Resolves a connected gamepad's buttons by Rewired's standard gamepad template instead of by button name.
    //
    // The template is indexed by element id, so A (actionBottomRow1), R1 (rightShoulder1) and the d-pad's left and right read the same on any pad that has the standard layout.
    // Only while UseGamepadLayout is on.
    internal static class PadLayout
    {
        private static int frame = -1;
        private static readonly HashSet<string> logged = new();

        internal struct Btn
        {
            // true while the button is down; pressed on the frame it goes down
            internal bool held;
            internal bool pressed;
        }

        private static Btn a, r1, dRight, dLeft;

        internal static Btn A
        {
            get { Sample(); return a; }
        }

        internal static Btn R1
        {
            get { Sample(); return r1; }
        }

        internal static Btn DRight
        {
            get { Sample(); return dRight; }
        }

        internal static Btn DLeft
        {
            get { Sample(); return dLeft; }
        }

        // Reads every connected gamepad once per frame, OR-ing them: the player may have more than one pad plugged in, and the button belongs to whichever is held.
        private static void Sample()
        {
            if (frame == UnityEngine.Time.frameCount) { return; }
            frame = UnityEngine.Time.frameCount;

            // Both values are rebuilt each frame from default, so a released button reads false
            // and pressed lasts only for the frame.
            a = r1 = dRight = dLeft = default;

            try
            {
                var helper = MyInputManager.GetPlayer()?.controllers;
                if (helper == null) { return; }

                var joysticks = helper.Joysticks;
                for (int j = 0; j < helper.joystickCount; j++)
                {
                    var joystick = joysticks[j];
                    if (joystick == null) { continue; }

                    var template = joystick.GetTemplate(GamepadTemplate.typeGuid);
                    // Devices are logged before the UseGamepadLayout check, so they appear in the
                    // log even with the layout off.
                    LogController(joystick, template);

                    // A pad without the standard template adds nothing to A, R1 or the d-pad.
                    if (template == null || !ManualFire.UseGamepadLayout.Value) { continue; }

                    Read(ref a, template, GamepadTemplate.elementId_actionBottomRow1);
                    Read(ref r1, template, GamepadTemplate.elementId_rightShoulder1);
                    Read(ref dRight, template, GamepadTemplate.elementId_dPadRight);
                    Read(ref dLeft, template, GamepadTemplate.elementId_dPadLeft);
                }
            }
            catch (System.Exception e)
            {
                // The "error" key shares the set with device keys, so the warning is written once
                // per session.
                if (logged.Add("error")) { Plugin.Log.LogWarning("Gamepad layout: reading the controller failed: " + e.Message); }
            }
        }

        private static void Read(ref Btn b, IControllerTemplate template, int id)
        {
            var el = template.GetElement(id);
            // TryCast gives null when the element is not a button, and such elements are skipped.
            var button = el?.TryCast<IControllerTemplateButton>();
            if (button == null) { return; }

            // OR-ing means a button held on any one pad reads as held.
            b.held |= button.value;
            b.pressed |= button.justPressed;
        }

        private static void LogController(Joystick joystick, IControllerTemplate template)
        {
            // one line per device the first time it is seen, so a pad with an unfamiliar layout can be identified
            if (!logged.Add(joystick.name + "#" + joystick.id)) { return; }

            var names = new List<string>();
            var buttons = joystick.Buttons;
            for (int i = 0; i < joystick.buttonCount; i++) { names.Add(buttons[i]?.name); }

            Plugin.Log.LogInfo($"Controller '{joystick.name}' (hardware '{joystick.hardwareName}'): standard gamepad layout {(template != null ? "yes" : "no")}; buttons: {string.Join(", ", names)}");
        }
    }
}
