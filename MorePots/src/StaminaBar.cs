using UnityEngine;
using UnityEngine.UI;

namespace MorePots
{
    // A stamina bar of the mod's own: a bar at the bottom of the screen, on an overlay canvas with sortingOrder 50.
    //
    // It is shown when a run starts while the manual fire is active; MainMenu.Start hides it.
    internal static class StaminaBar
    {
        private static GameObject root;
        private static RectTransform fill;
        private static Text label;

        private const float Width = 300f;
        private const float Height = 14f;

        // Draws the fill as the stamina's share of the maximum, with the amount as a number over it.
        internal static void Update(float stamina, float max)
        {
            // The bar is built on the first Update, not at load, so nothing is drawn until a run
            // asks for it.
            if (root == null) { Create(); }
            // If Create stopped before the fill was made, root is set but fill is null, and this
            // return keeps Update from failing on every frame.
            if (fill == null) { return; }

            // The bar never overflows the box: a stamina greater than the maximum shows as full, and the number is how much there is.
            float fraction = max <= 0f ? 0f : Mathf.Clamp01(stamina / max);
            // A maximum of zero or less shows an empty bar instead of dividing by zero. For
            // example, stamina 45 of a maximum of 60 gives 0.75 and a fill 225 wide out of 300.
            fill.sizeDelta = new Vector2(Width * fraction, Height);

            // "0.#" shows at most one decimal, so 12.5 reads "12.5" and 40 reads "40".
            if (label != null) { label.text = stamina.ToString("0.#") + " / " + max.ToString("0.#"); }
        }

        private static void Create()
        {
            root = new GameObject("Mod_StaminaBar");
            // The bar lives across scene loads, so it is hidden and shown with SetVisible rather
            // than rebuilt for each run.
            Object.DontDestroyOnLoad(root);

            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 50;
            var scaler = root.AddComponent<CanvasScaler>();
            // Laid out for 1080p and scaled with the screen.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            // The bar's back, bottom centre, above the screen's bottom edge.
            RectTransform back = NewRect("Back", root.transform, new Color(0f, 0f, 0f, 0.6f));
            back.anchorMin = back.anchorMax = new Vector2(0.5f, 0f);
            back.pivot = new Vector2(0.5f, 0f);
            back.anchoredPosition = new Vector2(0f, 120f);
            // The back is 4 units larger than the fill in each direction, which leaves a 2-unit
            // border around it.
            back.sizeDelta = new Vector2(Width + 4f, Height + 4f);

            // Amber fill, growing from the left.
            fill = NewRect("Fill", back, new Color(1f, 0.82f, 0.2f, 0.95f));
            fill.anchorMin = fill.anchorMax = new Vector2(0f, 0.5f);
            fill.pivot = new Vector2(0f, 0.5f);
            // This offset of 2 matches the back's border, so a full fill sits exactly inside the
            // back.
            fill.anchoredPosition = new Vector2(2f, 0f);
            fill.sizeDelta = new Vector2(Width, Height);

            // The stamina as a number, over the bar.
            var labelGo = new GameObject("Label");
            labelGo.transform.SetParent(back, false);
            label = labelGo.AddComponent<Text>();
            // The built-in font is tried under two names. A lookup that throws is ignored, and the
            // second name is tried only if the first left no font.
            try { label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
            catch { }
            if (label.font == null)
            {
                try { label.font = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
                catch { }
            }
            label.fontSize = 14;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = Color.white;
            RectTransform labelRect = labelGo.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;

            Plugin.Log.LogInfo("Manual fire: stamina bar created.");
        }

        private static RectTransform NewRect(string name, Transform parent, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var image = go.AddComponent<Image>();
            image.color = color;
            // The images take no pointer hits, so the bar never catches clicks meant for the
            // game's UI.
            image.raycastTarget = false;
            return go.GetComponent<RectTransform>();
        }

        internal static void SetVisible(bool visible)
        {
            // Before the first Update there is no bar, so this does nothing then; Create makes the
            // bar active when it builds it.
            if (root != null && root.activeSelf != visible) { root.SetActive(visible); }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(MainMenu), "Start")]
    internal static class MainMenu_Start_HideStamina
    {
        private static void Postfix()
        {
            ManualFire.InRun = false;
            StaminaBar.SetVisible(false);
            SwapPopup.Hide();
            AuraTint.Clear();
            PassiveFx.SetHum(false);
            PassiveFx.EndPulse();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Assets.Scripts.Utility.MyTime), "OnNewRunStarted")]
    internal static class MyTime_OnNewRunStarted_Stamina
    {
        private static void Postfix()
        {
            ManualFire.InRun = true;
            // Stamina is refilled to the maximum at the start of every run.
            ManualFire.Stamina = ManualFire.MaxStamina;
            WeaponSwap.NewRun();
            AuraTint.Clear();
            PassiveFx.NewRun();
            // The bar is shown only if manual fire is active when the run starts.
            StaminaBar.SetVisible(ManualFire.Active);
        }
    }
}
