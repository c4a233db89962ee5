// Stand-in for UnityEngine (no rendering): uGUI's rect transforms, canvas and font as plain objects.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class Font : Object { }

    // Only screen-space overlay is modelled: the root canvas covers the screen and has scale 1.
    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Rect rect
        {
            get
            {
                Vector2 size = Size;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 Size
        {
            get
            {
                if (parent is RectTransform p)
                {
                    Vector2 ps = p.Size;
                    return new Vector2(ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y);
                }
                return GetComponent<Canvas>() != null ? new Vector2(Screen.width, Screen.height) : sizeDelta;
            }
        }

        // The pivot's position in screen pixels, following anchors and anchored positions up to the root.
        internal Vector2 ScreenPivot()
        {
            if (!(parent is RectTransform p)) return new Vector2(Size.x * pivot.x, Size.y * pivot.y);
            Rect pr = p.rect;
            Vector2 ps = p.ScreenPivot();
            float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x, ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
            return new Vector2(ps.x + pr.x + pr.width * ax + anchoredPosition.x, ps.y + pr.y + pr.height * ay + anchoredPosition.y);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// This stub ignores cam, rotation and scale and always returns true, giving only the
        /// offset from the pivot's screen position; Unity projects the point through the camera
        /// onto the rectangle's plane and inverse-transforms it, so rotated or scaled rects give
        /// other results there.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Vector2 pivot = rect.ScreenPivot();
            localPoint = new Vector2(screenPoint.x - pivot.x, screenPoint.y - pivot.y);
            return true;
        }
    }
}
