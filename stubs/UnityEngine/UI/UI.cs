// Stand-in for Unity's UnityEngine.UI (uGUI): components keep their values; Button invokes its listeners
// on a click; no layout, masking or drawing.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Filled = 3 }
        public enum FillMethod { Radial360 = 4 }
        public enum Origin360 { Bottom, Right, Top, Left }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        private float _fill = 1f;
        public float fillAmount { get => _fill; set => _fill = Mathf.Clamp01(value); }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public float colorMultiplier { get; set; }
    }

    /// <summary>
    /// colors and targetGraphic are only stored here, so unlike Unity no tint follows hover, press
    /// or a change of interactable.
    /// </summary>
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f),
            colorMultiplier = 1f
        };

        // The selected one (the EventSystem's selection in Unity): selecting another, or nothing, leaves it.
        private static Selectable s_selected;

        internal static void Select(Selectable next)
        {
            Selectable left = s_selected;
            s_selected = next;
            if (left && left != next) left.OnDeselect();
        }

        internal virtual void OnDeselect() { }

        // Like Unity: off when a parent CanvasGroup forbids interaction.
        public bool IsInteractable()
        {
            if (!interactable) return false;
            // Every enabled CanvasGroup up the hierarchy counts here, while Unity stops at a group
            // whose ignoreParentGroups is set, a property this CanvasGroup lacks.
            foreach (CanvasGroup g in GetComponentsInParent<CanvasGroup>())
                if (g.enabled && !g.interactable) return false;
            return true;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // What a pointer click does (IPointerClickHandler.OnPointerClick in Unity).
        public void Press()
        {
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    /// <summary>
    /// This Scrollbar has no value, size or onValueChanged, unlike Unity's.
    /// </summary>
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, BottomToTop = 2 }

        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Elastic = 1, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public Vector2 velocity { get; set; }
    }

    public abstract class LayoutGroup : UIBehaviour { }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize = 2 }

        public FitMode verticalFit { get; set; }
    }

    public class RectMask2D : UIBehaviour { }

    public class GraphicRaycaster : UIBehaviour { }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
    }
}
