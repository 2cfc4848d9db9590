using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Assets.Scripts.Utility;

namespace MorePots;

/// <summary>
/// Rewind / skip the stage timer, and "slow timer": a shop upgrade that
/// slows how fast the stage countdown drains, without making the game run
/// slower.
/// </summary>
static class TimeControl
{
    internal static ConfigEntry<bool> HotkeysEnabled;
    internal static ConfigEntry<KeyCode> RewindKey;
    internal static ConfigEntry<KeyCode> SkipKey;
    internal static ConfigEntry<float> StepSeconds;
    internal static ConfigEntry<float> SlowPerLevel;

    /// <summary>The custom shop upgrade added to the gacha screen.</summary>
    internal static CustomShopItem SlowShop;

    internal static void Bind(ConfigFile config, ConfigFile progress)
    {
        HotkeysEnabled = config.Bind("Time", "Hotkeys", true,
            "Enable the rewind / skip hotkeys during a run.");
        RewindKey = config.Bind("Time", "RewindKey", KeyCode.LeftBracket,
            "Rewind the stage timer (gives you more time).");
        SkipKey = config.Bind("Time", "SkipKey", KeyCode.RightBracket,
            "Skip the stage timer forward.");
        StepSeconds = config.Bind("Time", "StepSeconds", 30f,
            "Seconds moved per rewind / skip key press.");
        SlowPerLevel = config.Bind("Time", "SlowPerLevel", 2f,
            "Stage timer slowdown factor per Slow Timer level (2 = 2x, 4x, 8x).");

        ConfigEntry<string> prices = config.Bind("Time", "SlowTimerPrices",
            "50,50,50",
            "Silver price of each Slow Timer level, comma separated. The " +
            "count sets the max level.");
        // The level is kept in the progress file rather than the config. The price list's length
        // sets the max level, so the default "50,50,50" gives three levels.
        SlowShop = new CustomShopItem(
            102, "Slow Timer",
            progress.Bind("Progress", "SlowTimerLevel", 0,
                "Levels of the Slow Timer shop upgrade bought. Managed by " +
                "the mod."),
            () => CustomShopItem.ParsePrices(prices.Value),
            Description,
            IsClockIcon);
    }

    /// <summary>How much the stage timer is stretched out (1 = normal).</summary>
    internal static float SlowFactor =>
        MathF.Pow(SlowPerLevel.Value, SlowShop.CurrentLevel);

    private static string Description() =>
        "The stage timer runs slower, giving you more time per stage. Each " +
        $"level slows it by another {SlowPerLevel.Value:0.#}x. Gameplay " +
        "speed is unchanged.";

    /// <summary>
    /// Icons whose file name looks like a clock or hourglass, for the gacha
    /// card's icon.
    /// </summary>
    private static bool IsClockIcon(string name)
    {
        // Invariant lower-casing keeps the name match independent of the player's culture.
        string lower = name.ToLowerInvariant();
        return lower.StartsWith("item") &&
               (lower.Contains("hourglass") || lower.Contains("clock") ||
                lower.Contains("stopwatch"));
    }

    /// <summary>Move the stage timer, clamped so it cannot go negative.</summary>
    internal static void Shift(float seconds)
    {
        float before = MyTime.stageTimer;
        // A rewind can add time but a skip can only take the timer down to zero.
        MyTime.stageTimer = Math.Max(0f, before + seconds);
        Plugin.Log.LogInfo($"Stage timer {before:F1}s -> " +
                           $"{MyTime.stageTimer:F1}s");
    }

    internal static void PollHotkeys()
    {
        if (!HotkeysEnabled.Value || MyTime.paused)
        {
            return;
        }
        if (Input.GetKeyDown(RewindKey.Value))
        {
            // Direction is the sign of the last normal frame's change. Rewind always moves against
            // the drain: with the timer counting down (-1), a rewind adds StepSeconds.
            Shift(-Direction * StepSeconds.Value);
        }
        else if (Input.GetKeyDown(SkipKey.Value))
        {
            Shift(Direction * StepSeconds.Value);
        }
    }

    /// <summary>Which way the timer has been moving this frame (-1 drains).</summary>
    internal static float Direction = 1f;

    /// <summary>
    /// Stretches how fast the stage timer drains so the gameplay timer runs
    /// slower. Instead of running the game slowly we move the timer back by
    /// part of the frame's drop - the timer then takes SlowFactor times longer
    /// to finish. Run from both Update and FixedUpdate.
    /// </summary>
    internal static void ApplySlow(float before)
    {
        // This is negative while the timer counts down.
        float drop = MyTime.stageTimer - before;

        // Skips and rewinds move the timer by more than a frame's drain, and
        // during a pause it does not move - leave those alone.
        if (drop == 0f || Math.Abs(drop) > 1f)
        {
            return;
        }
        // Direction is only updated on ordinary frames, never by a jump or a pause.
        Direction = MathF.Sign(drop);

        float factor = SlowFactor;
        // At level 0 the factor is 1 and the game's value stands.
        if (factor > 1f)
        {
            // Example: before 100, drop -0.02, factor 4 gives 99.995, so the stage lasts four
            // times as long.
            MyTime.stageTimer = before + drop / factor;
        }
    }
}

// FixedUpdate may move the timer too, so it gets the same wrapper.
[HarmonyPatch(typeof(MyTime), nameof(MyTime.Update))]
static class MyTime_Update
{
    static void Prefix(out float __state)
    {
        // Records the timer before the game's own Update changes it.
        __state = MyTime.stageTimer;
    }

    static void Postfix(float __state)
    {
        TimeControl.ApplySlow(__state);
        // Hotkeys run after ApplySlow, so a shift of a second or less is not divided by the slow
        // factor this frame.
        TimeControl.PollHotkeys();
        Performance.Tick();
    }
}

/// <summary>
/// Update and FixedUpdate each slow their own change to the timer.
/// </summary>
[HarmonyPatch(typeof(MyTime), nameof(MyTime.FixedUpdate))]
static class MyTime_FixedUpdate
{
    static void Prefix(out float __state)
    {
        __state = MyTime.stageTimer;
    }

    static void Postfix(float __state)
    {
        TimeControl.ApplySlow(__state);
    }
}
