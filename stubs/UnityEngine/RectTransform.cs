// Stand-in for UnityEngine's RectTransform, Canvas, CanvasRenderer, CanvasGroup, Camera and RectTransformUtility,
// with Unity's anchor, pivot and offset formulas. A root canvas in ScreenSpaceOverlay mode covers the screen, so
// its world space is screen pixels from the bottom-left.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        private Canvas RootCanvas
        {
            get
            {
                Canvas canvas = gameObject.GetComponent<Canvas>();
                if (canvas == null || canvas.renderMode != RenderMode.ScreenSpaceOverlay) return null;
                for (Transform t = parent; t != null; t = t.parent) if (t.gameObject.GetComponent<Canvas>() != null) return null;
                return canvas;
            }
        }

        internal override bool IsWorldRoot => RootCanvas != null;

        public Rect rect
        {
            get
            {
                Vector2 size;
                if (IsWorldRoot) size = new Vector2(Screen.width, Screen.height);
                else
                {
                    Vector2 parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
                    size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, parentSize);
                }
                return new Rect(-Vector2.Scale(pivot, size), size);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                // The root overlay canvas is centred on the screen.
                if (IsWorldRoot) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                Rect area = parent is RectTransform p ? p.rect : default;
                Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return area.position + Vector2.Scale(area.size, anchor) + anchoredPosition;
            }
            set
            {
                Rect area = parent is RectTransform p ? p.rect : default;
                Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                anchoredPosition = (Vector2)value - area.position - Vector2.Scale(area.size, anchor);
            }
        }

        /// <summary>The rect's corners in screen space, for hit tests.</summary>
        internal bool Contains(Vector2 screenPoint) => rect.Contains(InverseTransformPoint(screenPoint));
    }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        /// <summary>Raised at the end of each frame, before the canvases are rebuilt.</summary>
        public static event WillRenderCanvases preWillRenderCanvases;

        public RenderMode renderMode { get; set; }

        internal static void RaiseWillRender() => preWillRenderCanvases?.Invoke();
    }

    public sealed class CanvasRenderer : Component
    {
        internal float alpha = 1f;

        public void SetAlpha(float value) => alpha = value;
    }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;
    }

    /// <summary>
    /// An empty class: none of Unity's Camera members exist here.
    /// </summary>
    public sealed class Camera : Behaviour
    {
    }

    public static class RectTransformUtility
    {
        /// <summary>The screen point in the rect's local space; overlay canvases need no camera.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera is ignored and the result is always true, unlike Unity, which uses the
            // camera for canvases not in overlay mode and returns false when the screen ray misses
            // the rect's plane.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }
}
