/*
 * Moves a tooltip to follow the mouse, 15 units right of and 15 below the pointer, and keeps it
 * inside its parent rect. The parent RectTransform is looked up each frame until one is found. A
 * null camera is passed, which suits a screen-space overlay canvas.
 */
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    public class VPOTooltipFollower : MonoBehaviour
    {
        private RectTransform _rt;
        private RectTransform _canvasRt;

        private void Awake()
        {
            _rt = GetComponent<RectTransform>();
        }

        private void Update()
        {
            if (_canvasRt == null && transform.parent != null)
            {
                _canvasRt = transform.parent.GetComponent<RectTransform>();
            }

            if (_canvasRt == null) return;

            Vector2 mousePos = Input.mousePosition;
            Vector2 localPoint;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRt, mousePos, null, out localPoint))
            {
                float offsetX = 15f;
                float offsetY = -15f;

                // Falls back to 380 by 80 while the rect still reports zero size.
                float tooltipWidth = _rt.rect.width > 0 ? _rt.rect.width : 380f;
                float tooltipHeight = _rt.rect.height > 0 ? _rt.rect.height : 80f;
                float halfW = _canvasRt.rect.width / 2f;
                float halfH = _canvasRt.rect.height / 2f;

                // The bounds treat the position as the tooltip's top-left corner, measured from
                // the parent's center. With a 1920-wide parent and a 380-wide tooltip, x is capped
                // at 960 - 380 = 580, so a pointer at local x 700 gives 715, clamped to 580.
                float clampedX = Mathf.Clamp(localPoint.x + offsetX, -halfW, halfW - tooltipWidth);
                float clampedY = Mathf.Clamp(localPoint.y + offsetY, -halfH + tooltipHeight, halfH);

                _rt.anchoredPosition = new Vector2(clampedX, clampedY);
            }
        }
    }
}
