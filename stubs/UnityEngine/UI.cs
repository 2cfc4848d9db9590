// Stand-in for Unity's UI (uGUI, TextMeshPro, EventSystems, Events), written for this project.
// Nothing renders: the components keep their values, buttons run their click listeners.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        /// <summary>The outermost Canvas above this one, or this one.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }
}

namespace UnityEngine.Events
{
    /// <summary>
    /// A class wrapping an Action in this stub, unlike Unity, where UnityAction is a delegate type.
    /// </summary>
    public class UnityAction
    {
        private readonly Action action;
        public UnityAction(Action action) { this.action = action; }
        public void Invoke() => action();
        public static implicit operator UnityAction(Action action) => new(action);
    }

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray()) call.Invoke();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// This stub only stores the object, unlike Unity's EventSystem, which also sends deselect
        /// and select events to the old and new selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => gameObject.GetComponent<RectTransform>();
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic { }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
    }

    public class BaseMeshEffect : UIBehaviour { }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new(0, 0, 0, 0.5f);
    }

    public class Outline : Shadow { }

    public class RectMask2D : UIBehaviour { }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
        public int layoutPriority { get; set; } = 1;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit { get; set; }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800, 600);
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = new() { mode = Navigation.Mode.Automatic };
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>Nothing moves on its own here, so there is no motion to stop.</summary>
        public void StopMovement() { }
    }

    /// <summary>Stacks its active children down from its top edge, each at its own height, spacing apart.</summary>
    public class VerticalLayoutGroup : UIBehaviour
    {
        public float spacing { get; set; }
    }

    /// <summary>Stand-in: only a VerticalLayoutGroup is laid out (at once), sized by its vertical ContentSizeFitter; other rects keep the places they are given.</summary>
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            VerticalLayoutGroup group = layoutRoot.gameObject.GetComponent<VerticalLayoutGroup>();
            if (group == null || !group.enabled) return;
            float y = 0f;
            for (int i = 0; i < layoutRoot.childCount; i++)
            {
                if (layoutRoot.GetChild(i) is not RectTransform child || !child.gameObject.activeSelf) continue;
                // Children are anchored at the top centre here, with no padding or child alignment
                // applied. Unity's VerticalLayoutGroup anchors them at the top-left and applies
                // both.
                child.anchorMin = child.anchorMax = new Vector2(0.5f, 1f);
                float height = child.rect.height;
                child.anchoredPosition = new Vector2(child.anchoredPosition.x, -y - height * (1f - child.pivot.y));
                y += height + group.spacing;
            }
            ContentSizeFitter fitter = layoutRoot.gameObject.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize)
                layoutRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Math.Max(0f, y - group.spacing));
        }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which queues the rect for a later layout
        /// rebuild.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}

namespace TMPro
{
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36;
        public bool enableAutoSizing { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        /// <summary>One line of the text: each character half the font size wide.</summary>
        public UnityEngine.Vector2 GetPreferredValues(string text) => new((text ?? "").Length * fontSize * 0.5f, fontSize);
    }

    public class TextMeshProUGUI : TMP_Text { }
}
