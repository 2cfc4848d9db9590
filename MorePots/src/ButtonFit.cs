using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MorePots;

/// <summary>
/// Charge shrine and chest buttons sized to their text with side padding.
/// The text is measured on one line, and the button's LayoutElement and
/// RectTransform are both set to the text width plus padding on each side.
/// </summary>
internal static class ButtonFit
{
    // Gap between the text and each button edge.
    internal const float SidePadding = 40f;
    /// <summary>
    /// Button names already logged, so each name is logged once, not on every refit.
    /// </summary>
    private static readonly HashSet<string> logged = new();

    internal static void Fit(GameObject button, TextMeshProUGUI label)
    {
        var rt = button.GetComponent<RectTransform>();
        // Auto sizing and wrapping would change the measured width; both are turned off before
        // measuring.
        label.enableAutoSizing = false;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        float textW = label.GetPreferredValues(label.text).x;
        var sizer = label.gameObject.GetComponent<TextSizer>();
        // Lift the sizer's width cap when it is narrower than the text, so the
        // label's preferred width is the text's own.
        if (sizer != null)
        {
            // A MaxSize of 0 or less is treated as no cap and left alone. Example: text 200 with
            // padding 10 needs a cap of at least 220.
            if (sizer.MaxSize.x > 0f && sizer.MaxSize.x < textW + sizer.Padding.x * 2f)
                sizer.MaxSize = new Vector2(textW + sizer.Padding.x * 2f, sizer.MaxSize.y);
            sizer.Refresh();
        }
        button.GetComponent<ButtonTextWrapper>()?.Refresh();
        float width = textW + SidePadding * 2f;
        // Both the LayoutElement and the RectTransform get the width, so a layout group and a
        // free-standing rect agree. Text 200 gives 280.
        var le = button.GetComponent<LayoutElement>() ?? button.AddComponent<LayoutElement>();
        le.minWidth = width;
        le.preferredWidth = width;
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        // The parent layout is rebuilt so sibling buttons move to make room.
        if (button.transform.parent != null)
            LayoutRebuilder.MarkLayoutForRebuild(button.transform.parent.gameObject.GetComponent<RectTransform>());
        if (logged.Add(button.name))
            Plugin.Log.LogInfo($"Button '{button.name}': width {width:F0} for text {textW:F0} + {SidePadding:F0} padding each side.");
    }
}
