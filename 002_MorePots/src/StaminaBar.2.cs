using UnityEngine;
using UnityEngine.UI;

namespace MorePots;

/// <summary>
/// Tiny always-on stamina bar. Bottom-centre, drawn over the vanilla HUD. No blue (that's freeze/slow).
/// </summary>
internal static class StaminaBar
{
    private static GameObject root;
    private static RectTransform fill;
    private static Text label;

    private const float Width = 300f;
    private const float Height = 14f;

    internal static void Update(float stamina, float max)
    {
        if (root == null) { Create(); }
        if (fill == null) { return; }

        var frac = max <= 0f ? 0f : Mathf.Clamp01(stamina / max);
        fill.sizeDelta = new Vector2(Width * frac, Height);

        if (label != null) { label.text = $"{stamina:0.#} / {max:0.#}"; }
    }

    private static void Create()
    {
        root = new GameObject("Mod_StaminaBar");
        UnityEngine.Object.DontDestroyOnLoad(root);
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 50;
        var scaler = root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);

        // Bottom centre.
        var back = NewRect("Back", root.transform, new Color(0f, 0f, 0f, 0.6f));
        back.anchorMin = back.anchorMax = new Vector2(0.5f, 0f);
        back.pivot = new Vector2(0.5f, 0f);
        back.anchoredPosition = new Vector2(0f, 120f);
        back.sizeDelta = new Vector2(Width + 4f, Height + 4f);

        // Gold fill (not blue — that reads as freeze/slow).
        fill = NewRect("Fill", back, new Color(1f, 0.82f, 0.20f, 0.95f));
        fill.anchorMin = fill.anchorMax = new Vector2(0f, 0.5f);
        fill.pivot = new Vector2(0f, 0.5f);
        fill.anchoredPosition = new Vector2(2f, 0f);
        fill.sizeDelta = new Vector2(Width, Height);

        var labelObj = new GameObject("Label");
        labelObj.transform.SetParent(back, false);
        label = labelObj.AddComponent<Text>();
        try { label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
        if (label.font == null) { try { label.font = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { } }
        label.fontSize = 14;
        label.alignment = TextAnchor.MiddleCenter;
        label.color = Color.white;
        var rt = labelObj.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;

        Plugin.Log.LogInfo("Manual fire: stamina bar created.");
    }

    private static RectTransform NewRect(string name, Transform parent, Color color)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var image = go.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return go.GetComponent<RectTransform>();
    }

    /// <summary>Shows or hides the bar, if it has been created.</summary>
    internal static void SetVisible(bool visible)
    {
        if (root != null && root.activeSelf != visible) { root.SetActive(visible); }
    }
}
