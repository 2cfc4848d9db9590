using BepInEx.Configuration;
using UnityEngine;

namespace MorePots;

/// <summary>
/// "Jump to skip" for the chest opening. When jump (or the extra key or pad
/// button) is pressed while the chest can be skipped, the game's own button
/// checks answer pressed during its Update; if the game did not skip, the
/// skipped flag is set directly.
/// </summary>
internal static class ChestSkip
{
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<KeyCode> ExtraKey;
    internal static ConfigEntry<KeyCode> ExtraPadButton;

    /// <summary>
    /// True only between Prefix and Postfix of one ChestOpening.Update; while true every
    /// GetButtonDown query answers pressed.
    /// </summary>
    internal static bool Forcing;
    private static bool loggedAction;

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Chests", "JumpSkipsChestAnimation", true,
            "Press jump to skip the chest opening animation.");
        ExtraKey = config.Bind("Chests", "SkipKey", KeyCode.Space,
            "Keyboard key that also skips (in case jump is disabled while the chest window is open).");
        ExtraPadButton = config.Bind("Chests", "SkipPadButton", KeyCode.JoystickButton0,
            "Controller button that also skips (JoystickButton0 = A on Xbox pads).");
    }

    internal static bool JumpPressed()
    {
        bool real = false;
        // A failed input manager query counts as not pressed, so the extra key and pad button
        // still work.
        try { real = MyInputManager.GetButtonDown(MyInputManager.Jump); } catch { }
        return real || Input.GetKeyDown(ExtraKey.Value) || Input.GetKeyDown(ExtraPadButton.Value);
    }

    internal static void LogForcedAction(string action)
    {
        if (loggedAction) return;
        loggedAction = true;
        Plugin.Log.LogInfo($"Chest skip: chest asked for '{action}', answered pressed.");
    }
}

[HarmonyLib.HarmonyPatch(typeof(ChestOpening), "Update")]
internal static class ChestOpening_Update
{
    private static void Prefix(ChestOpening __instance)
    {
        // Only forces while the chest allows skipping and has not skipped yet, so later frames are
        // untouched.
        ChestSkip.Forcing = ChestSkip.Enabled.Value && __instance.canSkip &&
                            !__instance.skipped && ChestSkip.JumpPressed();
    }

    private static void Postfix(ChestOpening __instance)
    {
        if (!ChestSkip.Forcing) return;
        // Cleared first so GetButtonDown calls outside this Update are never forced.
        ChestSkip.Forcing = false;
        if (__instance.skipped)
        {
            Plugin.Log.LogInfo("Chest skip: skipped via the game's own skip.");
            return;
        }
        // The game did not skip this frame; set the flag directly.
        __instance.skipped = true;
        Plugin.Log.LogInfo("Chest skip: set skipped directly (game didn't ask for a button this frame).");
    }
}

[HarmonyLib.HarmonyPatch(typeof(MyInputManager), "GetButtonDown")]
internal static class MyInputManager_GetButtonDown
{
    private static void Postfix(string action, ref bool __result)
    {
        // A real press is left as is; only unpressed answers are flipped.
        if (!ChestSkip.Forcing || __result) return;
        __result = true;
        ChestSkip.LogForcedAction(action);
    }
}
