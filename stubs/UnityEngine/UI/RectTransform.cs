// Stand-in for Unity's RectTransform, RectTransformUtility, Canvas, CanvasGroup and RenderMode: they keep
// the layout values; rects and corners are computed from anchors, pivot and sizes; nothing is drawn.
namespace UnityEngine
{
    /// <summary>
    /// Unity's ScreenSpaceCamera mode is absent here, so RootCanvas treats every canvas that is not
    /// in world space as an overlay.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, WorldSpace = 2 }

    public class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => _anchorMin; set { Vector2 p = anchoredPosition; _anchorMin = value; anchoredPosition = p; } }
        public Vector2 anchorMax { get => _anchorMax; set { Vector2 p = anchoredPosition; _anchorMax = value; anchoredPosition = p; } }
        public Vector2 pivot { get => _pivot; set { Vector2 p = anchoredPosition; _pivot = value; anchoredPosition = p; } }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }

        // The position lives in the Transform (so setting position moves it, as in Unity); this is
        // the offset of the pivot from the anchor reference point in the parent's rect.
        public Vector2 anchoredPosition
        {
            get
            {
                Vector3 l = localPosition;
                return new Vector2(l.x, l.y) - AnchorReference();
            }
            set
            {
                Vector2 p = value + AnchorReference();
                localPosition = new Vector3(p.x, p.y, localPosition.z);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set
            {
                Vector2 d = value - offsetMin;
                _sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - _pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set
            {
                Vector2 d = value - offsetMax;
                _sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, _pivot);
            }
        }

        public Rect rect
        {
            get
            {
                // A root canvas here is always exactly the screen size, because CanvasScaler
                // settings are kept but never applied, while in Unity the scaler's factor resizes
                // this rect.
                Vector2 size = RootCanvas() ? new Vector2(Screen.width, Screen.height)
                    : Vector2.Scale(ParentSize(), _anchorMax - _anchorMin) + _sizeDelta;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = ToWorld(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = ToWorld(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = ToWorld(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = ToWorld(new Vector3(r.xMax, r.yMin, 0f));
        }

        private Vector2 ParentSize() => parent is RectTransform p ? p.rect.size : Vector2.zero;

        private Vector2 AnchorReference()
        {
            if (!(parent is RectTransform p)) return Vector2.zero;
            Rect r = p.rect;
            Vector2 at = _anchorMin + Vector2.Scale(_anchorMax - _anchorMin, _pivot);
            return r.min + Vector2.Scale(at, r.size);
        }

        // An overlay canvas at the root covers the screen: its centre is the screen's centre.
        private bool RootCanvas()
        {
            Canvas c = GetComponent<Canvas>();
            return c && c.renderMode != RenderMode.WorldSpace && !(parent is RectTransform);
        }

        // Screen/world point of a point in this rect's local space: up through the RectTransforms to
        // the root canvas (screen space) or to a plain Transform.
        internal Vector3 ToWorld(Vector3 p)
        {
            for (RectTransform t = this; ; t = (RectTransform)t.parent)
            {
                p = t.localRotation * Vector3.Scale(t.localScale, p);
                if (t.RootCanvas()) return p + new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                p += t.localPosition;
                if (!(t.parent is RectTransform)) return t.parent ? t.parent.TransformPoint(p) : p;
            }
        }

        internal Vector3 ToLocal(Vector3 world)
        {
            Transform up = parent;
            if (RootCanvas()) world -= new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            else if (up is RectTransform r) world = r.ToLocal(world) - localPosition;
            else world = (up ? up.InverseTransformPoint(world) : world) - localPosition;
            Vector3 s = localScale;
            world = Quaternion.Inverse(localRotation) * world;
            return new Vector3(world.x / s.x, world.y / s.y, world.z / s.z);
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            Vector3 p = cam ? cam.WorldToScreenPoint(worldPoint) : worldPoint;
            return new Vector2(p.x, p.y);
        }

        /// <summary>
        /// cam is ignored and the result is always true here, while Unity projects through cam for
        /// a non-overlay canvas and returns false when the screen ray misses the rect's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint,
            Camera cam, out Vector2 localPoint)
        {
            Vector3 l = rect.ToLocal(new Vector3(screenPoint.x, screenPoint.y, 0f));
            localPoint = new Vector2(l.x, l.y);
            return true;
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
