/*
 * When the game's pause menu opens, the Harmony postfix at the end calls Ensure if the config
 * switch is on. The first time, Ensure clones an existing menu button into skip and rewind
 * buttons, and on every pause it refreshes their labels with the step size and the current stage
 * time. It then finds the column holding the new buttons and scales it around its own position so
 * the buttons stay inside a margin of the screen. Clicking a button shifts the stage timer through
 * TimeControl by one step and rewrites both labels; the label references and each column's
 * first-seen scale live in static fields across pauses.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Assets.Scripts.Managers;
using Assets.Scripts.Utility;
using BepInEx.Configuration;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MorePots;

/// <summary>Adds rewind and skip stage timer buttons to the pause menu.</summary>
internal static class PauseTimeButtons
{
    internal static ConfigEntry<bool> Enabled;
    private const string RewindName = "Mod_RewindTime";
    private const string SkipName = "Mod_SkipTime";
    /// <summary>
    /// Keyed by the column's native object pointer, so each column's scale from its first fit is
    /// remembered across pauses.
    /// </summary>
    private static Dictionary<IntPtr, Vector3> originalScale = new Dictionary<IntPtr, Vector3>();
    private static TextMeshProUGUI rewindLabel;
    private static TextMeshProUGUI skipLabel;
    private static bool loggedLayout;

    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Time", "PauseMenuButtons", true,
            "Show rewind / skip stage timer buttons in the pause menu during a run.");
    }

    /// <summary>
    /// Can be called on every pause: buttons are only created when none named RewindName exists
    /// yet.
    /// </summary>
    internal static void Ensure(PauseUi pauseUi)
    {
        GameObject main = pauseUi.main;
        if (main == null)
        {
            return;
        }
        // FindInChildren also searches inactive children, so a hidden clone still counts as
        // present and is not duplicated.
        if (FindInChildren(main.transform, RewindName) == null)
        {
            Create(main);
        }
        // Runs on every pause, not only after creation, because the stage timer has moved since
        // the menu was last shown.
        RefreshLabels();

        // The added buttons can push the column off screen, so measure the column and shrink it to fit.
        Transform column = FindInChildren(main.transform, RewindName)?.parent;
        RectTransform rect = column?.gameObject.GetComponent<RectTransform>();
        // Null here when Create found no button to copy, since then no RewindName child exists.
        if (rect == null)
        {
            Plugin.Log.LogWarning("Pause menu: button column not found; can't fit it on screen.");
            return;
        }
        FitOnScreen(rect);
    }

    private static void FitOnScreen(RectTransform column)
    {
        // The root canvas gives the full screen extent in world space, the same space the button
        // bounds are measured in.
        Canvas canvas = column.gameObject.GetComponentInParent<Canvas>()?.rootCanvas;
        RectTransform canvasRect = canvas?.gameObject.GetComponent<RectTransform>();
        if (canvasRect == null)
        {
            return;
        }

        // Start from the column's original scale each time, so repeated fits don't compound.
        if (!originalScale.TryGetValue(column.Pointer, out Vector3 baseScale))
        {
            originalScale[column.Pointer] = baseScale = column.localScale;
        }
        // Resetting to the base scale and rebuilding the layout (column, then parent) makes the
        // bounds below describe the unscaled column with the new buttons included.
        column.localScale = baseScale;
        LayoutRebuilder.ForceRebuildLayoutImmediate(column);
        RectTransform parent = column.parent?.gameObject.GetComponent<RectTransform>();
        if (parent != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(parent);
        }
        // False when the column has no active buttons, leaving the scale at its base value.
        if (!ButtonBounds(column, out float bottom, out float top))
        {
            return;
        }

        Corners(canvasRect, out float floor, out float ceiling);
        const float ScreenMargin = 0.04f;
        // With a canvas spanning y 0..1080 the margin is 43.2, so buttons must stay within
        // 43.2..1036.8.
        float margin = (ceiling - floor) * ScreenMargin;
        float low = floor + margin;
        float high = ceiling - margin;
        // Shrinking around the column's own position keeps both ends either side of it, so only
        // stop when a button has actually reached its side of the screen.
        float pivot = column.position.y;
        float fit = 1.0f;
        if (bottom < low && pivot > bottom)
        {
            // Scaling around the pivot moves the bottom to pivot - (pivot - bottom) * fit; e.g.
            // pivot 540, bottom -100, low 43.2 gives fit 496.8 / 640 ≈ 0.78, which lands the
            // bottom exactly on low.
            fit = Math.Min(fit, (pivot - low) / (pivot - bottom));
        }
        if (top > high && top > pivot)
        {
            fit = Math.Min(fit, (high - pivot) / (top - pivot));
        }
        if (fit >= 1.0f)
        {
            return;
        }
        // Never shrinks below 30%, even if the column still overflows at that size.
        fit = Math.Max(fit, 0.3f);
        column.localScale = baseScale * fit;
        Plugin.Log.LogInfo($"Pause menu: buttons span y {bottom:F0}..{top:F0} on a {ceiling - floor:F0}px screen; scaled to {fit:P0} to fit.");
    }

    /// <summary>World-space extent of the column's buttons, which is what decides whether they fit.</summary>
    private static bool ButtonBounds(RectTransform column, out float bottom, out float top)
    {
        // Starting inverted lets the first button set both ends; with no active buttons top stays
        // below bottom and the method returns false.
        bottom = float.MaxValue;
        top = float.MinValue;
        foreach (Button button in column.gameObject.GetComponentsInChildren<Button>(false))
        {
            RectTransform rect = button.gameObject.GetComponent<RectTransform>();
            if (rect == null)
            {
                continue;
            }
            Corners(rect, out float low, out float high);
            bottom = Math.Min(bottom, low);
            top = Math.Max(top, high);
        }
        return top > bottom;
    }

    private static void Corners(RectTransform rect, out float bottom, out float top)
    {
        // Unity fills the four corners as bottom-left, top-left, top-right, bottom-right.
        Il2CppStructArray<Vector3> corner = new Il2CppStructArray<Vector3>(4);
        rect.GetWorldCorners(corner);
        bottom = Math.Min(corner[0].y, corner[1].y);
        top = Math.Max(corner[1].y, corner[2].y);
    }

    private static void Create(GameObject main)
    {
        // Includes inactive buttons, so the fallback template below may be an inactive one.
        Il2CppArrayBase<Button> buttons = main.GetComponentsInChildren<Button>(true);
        if (buttons.Length == 0)
        {
            Plugin.Log.LogWarning("Pause menu: no buttons found to copy.");
            return;
        }
        if (!loggedLayout)
        {
            loggedLayout = true;
            foreach (Button b in buttons)
            {
                Plugin.Log.LogInfo($"Pause menu button: {Path(b.transform, main.transform)} text='{b.gameObject.GetComponentInChildren<TextMeshProUGUI>(true)?.text}'");
            }
        }

        // Copy the last active button that doesn't leave the run, so the new buttons sit beside it.
        Button template = buttons[0];
        // Later matches overwrite earlier ones, so the last suitable button in hierarchy order
        // wins; if none qualifies, the first button is used even if it exits the run.
        foreach (Button b in buttons)
        {
            string name = b.name.ToLowerInvariant();
            if (!name.Contains("exit") && !name.Contains("quit") && !name.Contains("menu") && b.gameObject.activeSelf)
            {
                template = b;
            }
        }

        // Each clone is inserted just after the template, so creating skip first and rewind second
        // leaves the order template, rewind, skip.
        skipLabel = Clone(template, SkipName, () => Shift(1));
        rewindLabel = Clone(template, RewindName, () => Shift(-1));
        Plugin.Log.LogInfo($"Pause menu: added time buttons next to '{template.name}'.");
    }

    private static TextMeshProUGUI Clone(Button template, string name, Action onClick)
    {
        GameObject clone = UiClone.Clone(template.gameObject, template.transform.parent, name, true);
        clone.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + 1);
        clone.SetActive(true);
        Button button = clone.GetComponent<Button>();
        // A fresh event also drops the listeners copied from the template, so the clone does not
        // run the template's action too.
        button.onClick = new Button.ButtonClickedEvent();
        // The new click event replaces the button's own listeners, so play its click sound here.
        button.onClick.AddListener((Action)(() =>
        {
            onClick();
            clone.GetComponent<MyButton>()?.PlaySfx();
        }));
        // May be null if the template has no text; SetLabel then skips that button.
        return clone.GetComponentInChildren<TextMeshProUGUI>(true);
    }

    private static void Shift(int direction)
    {
        // direction is +1 for skip and -1 for rewind, further multiplied by TimeControl.Direction
        // and the configured step.
        TimeControl.Shift(direction * TimeControl.Direction * TimeControl.StepSeconds.Value);
        RefreshLabels();
    }

    private static void RefreshLabels()
    {
        float step = TimeControl.StepSeconds.Value;
        // A timer of 125.7 s shows as "2:05".
        string at = FormatTime(MyTime.stageTimer);
        SetLabel(rewindLabel, $"Rewind {step:0}s  ({at})");
        SetLabel(skipLabel, $"Skip {step:0}s  ({at})");
    }

    private static void SetLabel(TextMeshProUGUI label, string text)
    {
        if (label == null)
        {
            return;
        }
        label.text = text;
        Button button = label.gameObject.GetComponentInParent<Button>();
        if (button != null)
        {
            ButtonFit.Fit(button.gameObject, label);
        }
    }

    private static string FormatTime(float seconds)
    {
        // Negative times show as 0:00.
        seconds = Math.Max(0f, seconds);
        return $"{(int)(seconds / 60)}:{(int)(seconds % 60):00}";
    }

    private static Transform FindInChildren(Transform root, string name)
    {
        foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
        {
            if (child.name == name)
            {
                return child;
            }
        }
        return null;
    }

    /// <summary>
    /// Builds a slash path from just below root down to t, used only for the one-time layout log.
    /// </summary>
    private static string Path(Transform t, Transform root)
    {
        string path = t.name;
        while (t.parent != null && t.parent != root)
        {
            t = t.parent;
            path = t.name + "/" + path;
        }
        return path;
    }
}

[HarmonyPatch(typeof(PauseUi), nameof(PauseUi.Pause))]
internal static class PauseUi_Pause
{
    /// <summary>
    /// Runs after every Pause call; errors are logged and caught so they don't reach the game's
    /// pause code.
    /// </summary>
    private static void Postfix(PauseUi __instance)
    {
        if (!PauseTimeButtons.Enabled.Value)
        {
            return;
        }
        try
        {
            PauseTimeButtons.Ensure(__instance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Pause menu time buttons failed: " + e);
        }
    }
}
