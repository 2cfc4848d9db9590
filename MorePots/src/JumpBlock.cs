using HarmonyLib;
using Rewired;

namespace MorePots
{
    // Stops the manual-fire button from jumping.
    //
    // With the manual fire active and FireButtonDoesNotJump on, a jump read is reported false unless a jump button is held: A on the standard gamepad layout, a named jump button, the jump trigger, or a keyboard jump key.
    internal static class JumpBlock
    {
        private static int logged;

        // True when this jump read should not happen.
        internal static bool Block(string action)
        {
            // Only the two jump actions are ever blocked; every other read passes through
            // unchanged.
            if (!ManualFire.Active || !ManualFire.FireButtonDoesNotJump.Value) { return false; }
            if (action != MyInputManager.Jump && action != MyInputManager.JumpBhop) { return false; }

            // A jump button is held: this is a real jump.
            if (PadLayout.A.held || PadFire.AnyHeld(ManualFire.JumpButtonNames.Value) || JumpTrigger.Held || KeyboardJumpHeld()) { return false; }

            return true;
        }

        internal static void LogDecision(string action, bool blocked)
        {
            // At most 20 decisions are logged, and the count rises only while manual fire is
            // active.
            if (logged >= 20 || !ManualFire.Active) { return; }
            logged++;

            // The checks run in the same order as in Block, so the reason given is the first check
            // that held.
            string why = !ManualFire.FireButtonDoesNotJump.Value ? "OnlyJumpButtonsJump is off"
                       : PadLayout.A.held ? "A held (gamepad layout)"
                       : PadFire.AnyHeld(ManualFire.JumpButtonNames.Value) ? "a jump button name held"
                       : JumpTrigger.Held ? "jump trigger held"
                       : KeyboardJumpHeld() ? "keyboard jump key held"
                       : "no jump button held";

            Plugin.Log.LogInfo($"Jump {logged}/20 ({action}): {(blocked ? "blocked" : "allowed")}, {why}. Layout: A {PadLayout.A.held}, R1 {PadLayout.R1.held}. Held: {PadFire.HeldNames()}");
        }

        private static bool KeyboardJumpHeld()
        {
            string[] keys = ManualFire.KeyboardJumpKeys.Value.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            foreach (string name in keys)
            {
                // Unknown key names are skipped, and case is ignored.
                if (!System.Enum.TryParse(name, true, out UnityEngine.KeyCode key)) { continue; }
                // GetKeyUp also counts, so a key let go on this very frame still allows the jump.
                if (UnityEngine.Input.GetKey(key) || UnityEngine.Input.GetKeyDown(key) || UnityEngine.Input.GetKeyUp(key)) { return true; }
            }
            return false;
        }
    }

    // Blocks the jump read when no jump button is held, and lets the jump trigger count as a held jump.
    [HarmonyPatch(typeof(MyInputManager), nameof(MyInputManager.GetButton))]
    internal static class MyInputManager_GetButton_JumpBlock
    {
        private static void Postfix(string action, ref bool __result)
        {
            // The block only turns a true result into false, and the return keeps the trigger from
            // turning it back to true.
            if (__result && JumpBlock.Block(action)) { __result = false; return; }

            // The trigger only adds a held jump; it never clears one the game reported.
            if (!__result && JumpTrigger.IsJump(action) && JumpTrigger.Held) { __result = true; }
        }
    }

    [HarmonyPatch(typeof(MyInputManager), nameof(MyInputManager.GetButtonDown))]
    internal static class MyInputManager_GetButtonDown_JumpBlock
    {
        private static void Postfix(string action, ref bool __result)
        {
            // Only press reads are logged, because GetButton is read every frame and would fill
            // the 20 entries at once.
            if (__result && (action == MyInputManager.Jump || action == MyInputManager.JumpBhop))
            {
                bool blocked = JumpBlock.Block(action);
                JumpBlock.LogDecision(action, blocked);
                if (blocked) { __result = false; return; }
            }

            // A pull of the jump trigger counts as a jump press.
            if (!__result && JumpTrigger.IsJump(action) && JumpTrigger.PressedThisFrame) { __result = true; }
        }
    }

    [HarmonyPatch(typeof(MyInputManager), nameof(MyInputManager.GetButtonUp))]
    internal static class MyInputManager_GetButtonUp_JumpBlock
    {
        private static void Postfix(string action, ref bool __result)
        {
            // Releases are never blocked; the trigger only adds its own release.
            if (!__result && JumpTrigger.IsJump(action) && JumpTrigger.ReleasedThisFrame) { __result = true; }
        }
    }
}
