/*
 * Supports a logged FPS monitor and two pot rendering tweaks. Tick counts frames and their worst
 * time per interval, and writes a spike line for any slow frame, quoting the events Mark has
 * recorded in the last second. The timing patches at the end call Mark around upgrade picking,
 * level-up closing and chest opening. After the random object spawner runs, OptimizePots turns off
 * pot shadows and enables GPU instancing on pot materials, and records the pot count that the
 * interval line reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Inventory__Items__Pickups.Interactables;
using Assets.Scripts.Managers;
using Assets.Scripts.Utility;
using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace MorePots;

/// <summary>Log-backed FPS monitor for profiling during runs.</summary>
internal static class Performance
{
    internal static ConfigEntry<bool> MonitorEnabled;
    internal static ConfigEntry<float> MonitorInterval;
    internal static ConfigEntry<bool> PotShadowsOff;
    internal static ConfigEntry<bool> PotInstancing;

    internal static void Bind(ConfigFile config)
    {
        MonitorEnabled = config.Bind("Performance", "LogFps", false,
            "Diagnostics: during a run, log FPS, worst frame time and slow frames (with recent events) to BepInEx/LogOutput.log.");
        MonitorInterval = config.Bind("Performance", "LogIntervalSeconds", 10f,
            "Seconds between performance log lines.");
        PotShadowsOff = config.Bind("Performance", "PotShadowsOff", true,
            "Pots don't cast shadows (each shadow-casting pot is drawn twice).");
        PotInstancing = config.Bind("Performance", "PotGpuInstancing", true,
            "Draw identical pots in batches with GPU instancing.");
    }

    // Rolls events seen in the last second; the log names what was going on at a slow frame.
    private static readonly List<(float at, string what)> events = new List<(float at, string what)>();

    /// <summary>
    /// Real time since startup, so entries age normally while the game is paused or time is scaled;
    /// pruning on each add keeps only the last second.
    /// </summary>
    internal static void Mark(string what)
    {
        float now = Time.realtimeSinceStartup;
        events.Add((now, what));
        events.RemoveAll(e => now - e.at > 1f);
    }

    private static float windowStart = -1f;
    private static int frames;
    private static float worstFrame;
    private static float lastSpikeLog;

    internal static void Tick()
    {
        if (!MonitorEnabled.Value)
        {
            return;
        }
        float now = Time.realtimeSinceStartup;
        // The first call only opens the window, so the delta of that frame is never counted.
        if (windowStart < 0)
        {
            windowStart = now;
            frames = 0;
            worstFrame = 0;
            return;
        }
        frames++;
        // Unscaled so paused or slowed game time still shows the real frame cost.
        float frame = Time.unscaledDeltaTime;
        worstFrame = Math.Max(worstFrame, frame);

        // A spike needs no game state: say it as it happens, with what was going on around it.
        if (frame > 0.03f && now - lastSpikeLog > 0.2f)
        {
            lastSpikeLog = now;
            // Pruned again because Mark may not have been called for a while.
            events.RemoveAll(e => now - e.at > 1f);
            string recent = events.Count == 0
                ? "nothing tracked"
                : string.Join(", ", events.Select(e => $"{e.what} {(now - e.at) * 1000:F0}ms ago"));
            // -1 means no EnemyManager exists at the moment.
            int enemies = EnemyManager.Instance != null ? EnemyManager.Instance.numEnemies : -1;
            Plugin.Log.LogInfo($"Spike: {frame * 1000:F0} ms frame, enemies {enemies} | recent: {recent}");
        }
        float elapsed = now - windowStart;
        // With a 10 s interval, 600 frames over 10.02 s logs about 60 fps.
        if (elapsed < MonitorInterval.Value)
        {
            return;
        }
        int enemyCount = EnemyManager.Instance != null ? EnemyManager.Instance.numEnemies : -1;
        // potsAtStart stays at its old value, 0 at first, when both optimizations are disabled,
        // since OptimizePots then returns before counting.
        Plugin.Log.LogInfo($"Perf: {frames / elapsed:F0} fps avg, worst frame {worstFrame * 1000:F0} ms | pots at map start {potsAtStart}, enemies {enemyCount}, stage {MyTime.stageTimer:F0}s");
        windowStart = now;
        frames = 0;
        worstFrame = 0;
    }

    private static int potsAtStart;

    internal static void OptimizePots()
    {
        if (!PotShadowsOff.Value && !PotInstancing.Value)
        {
            return;
        }
        int shadowed = 0;
        int pots = 0;
        // Pots share materials, so pointers dedupe them; the final count covers every distinct pot
        // material seen, including ones already instanced.
        HashSet<IntPtr> instanced = new HashSet<IntPtr>();
        foreach (InteractablePot pot in Object.FindObjectsOfType<InteractablePot>())
        {
            pots++;
            foreach (Renderer renderer in pot.gameObject.GetComponentsInChildren<Renderer>(true))
            {
                if (PotShadowsOff.Value && renderer.shadowCastingMode != ShadowCastingMode.Off)
                {
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    shadowed++;
                }
                if (PotInstancing.Value)
                {
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        // sharedMaterials are the shared assets, so enabling instancing here
                        // affects every renderer using that material, not only pots.
                        if (material != null && instanced.Add(material.Pointer) && !material.enableInstancing)
                        {
                            material.enableInstancing = true;
                        }
                    }
                }
            }
        }
        potsAtStart = pots;
        // Logs only when shadows changed, so with shadows left on nothing is logged even if
        // instancing was enabled.
        if (shadowed > 0)
        {
            Plugin.Log.LogInfo($"Perf: pot shadows off on {shadowed} renderers, instancing on {instanced.Count} pot materials.");
        }
    }
}

/// <summary>GPU instancing lets thousands of identical pots draw in batches.</summary>
[HarmonyPatch(typeof(RandomObjectPlacer), nameof(RandomObjectPlacer.RandomObjectSpawner))]
internal static class RandomObjectPlacer_RandomObjectSpawner_Perf
{
    /// <summary>
    /// Runs after the spawner, when the map's pots exist.
    /// </summary>
    private static void Postfix()
    {
        try
        {
            Performance.OptimizePots();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Pot optimization failed: " + e);
        }
    }
}

/// <summary>Marks level-up and chest events for the spike log.</summary>
[HarmonyPatch(typeof(UpgradePicker), nameof(UpgradePicker.SelectUpgrade))]
internal static class UpgradePicker_SelectUpgrade_Timing
{
    /// <summary>
    /// Each patch class owns its stopwatch: Prefix restarts it and Postfix reads it, giving the
    /// duration of the patched call.
    /// </summary>
    private static readonly System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
    private static void Prefix() => timer.Restart();
    private static void Postfix() => Performance.Mark($"picked upgrade ({timer.Elapsed.TotalMilliseconds:F1}ms)");
}

[HarmonyPatch(typeof(LevelupScreen), nameof(LevelupScreen.CloseLevelupScreen))]
internal static class LevelupScreen_Close_Timing
{
    private static readonly System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
    private static void Prefix() => timer.Restart();
    private static void Postfix() => Performance.Mark($"closed level-up ({timer.Elapsed.TotalMilliseconds:F1}ms)");
}

[HarmonyPatch(typeof(ChestWindowUi), nameof(ChestWindowUi.Open))]
internal static class ChestWindowUi_Open_Timing
{
    /// <summary>
    /// No timer here; only the moment of opening is recorded.
    /// </summary>
    private static void Postfix() => Performance.Mark("chest window opened");
}
