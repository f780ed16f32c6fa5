// Stand-in for UnityEngine.UI and UnityEngine.Events: the graphics (Graphic, MaskableGraphic, RawImage, Image, Text),
// VertexHelper, Button and Selectable, ScrollRect, RectMask2D, Mask, Shadow and GraphicRaycaster. A dirty graphic is
// rebuilt through its OnPopulateMesh at the end of the frame.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        /// <summary>Calls the listeners in the order they were added.</summary>
        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        private readonly List<Vector3> positions = new List<Vector3>();
        private readonly List<int> indices = new List<int>();

        public int currentVertCount => positions.Count;

        public void Clear() { positions.Clear(); indices.Clear(); }
        /// <summary>
        /// The color and uv0 arguments are dropped and only the position is kept. Unity's
        /// VertexHelper stores the colour and UVs of each vertex.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => positions.Add(position);
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private Color colorValue = Color.white;

        public virtual Color color { get => colorValue; set { colorValue = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public CanvasRenderer canvasRenderer => gameObject.GetComponent<CanvasRenderer>();
        public virtual Texture mainTexture => null;

        public virtual void SetVerticesDirty() => EngineHost.dirty.Add(this);
        public virtual void SetMaterialDirty() => EngineHost.dirty.Add(this);

        internal override void EngineEnable() => SetVerticesDirty();

        internal void Rebuild() => OnPopulateMesh(new VertexHelper());

        /// <summary>By default a quad over the rect.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, Vector2.zero);
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector2(0, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector2(1, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector2(1, 0));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class RawImage : MaskableGraphic
    {
        private Texture textureValue;
        private Rect uv = new Rect(0, 0, 1, 1);

        public Texture texture { get => textureValue; set { textureValue = value; SetMaterialDirty(); } }
        public Rect uvRect { get => uv; set { uv = value; SetVerticesDirty(); } }
        public override Texture mainTexture => textureValue;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        private Sprite spriteValue;

        public Sprite sprite { get => spriteValue; set { spriteValue = value; SetAllDirty(); } }
        public Type type { get; set; }
        public override Texture mainTexture => spriteValue ? spriteValue.texture : null;

        private void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); }
    }

    public class Text : MaskableGraphic
    {
        private string textValue = "";

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        public virtual string text { get => textValue; set { textValue = value ?? ""; SetVerticesDirty(); } }

        /// <summary>Estimated from the text and font size: about half the size a character, a little more in bold.</summary>
        public float preferredWidth => textValue.Length * fontSize * (fontStyle == FontStyle.Bold ? 0.55f : 0.5f);
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class GraphicRaycaster : UIBehaviour
    {
    }

    /// <summary>Clips its children's graphics and hits to its rect.</summary>
    public class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        /// <summary>
        /// eventCamera is not used in this stub, while Unity passes the camera to its
        /// screen-point-in-rect test.
        /// </summary>
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => !isActiveAndEnabled || ((RectTransform)transform).Contains(sp);
    }

    /// <summary>Clips its children to its own graphic's rect.</summary>
    public class Mask : UIBehaviour, ICanvasRaycastFilter
    {
        public bool showMaskGraphic { get; set; } = true;

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => !isActiveAndEnabled || ((RectTransform)transform).Contains(sp);
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;

        public ColorBlock colors { get; set; } = new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f,
        };

        /// <summary>Interactable, and no CanvasGroup above it turns interaction off.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.gameObject.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.interactable) return false;
            }
            return true;
        }

        /// <summary>
        /// Empty here, so no colour transition is applied to targetGraphic, unlike Unity's
        /// Selectable, which tints through colors on press and release.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // A click from any pointer button counts here, while Unity's Button reacts only to the
            // left button.
            if (isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }
    }

    /// <summary>Drags its content within the viewport, clamped to the content's extent.</summary>
    public class ScrollRect : UIBehaviour, IDragHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!content || !viewport) return;
            Vector2 now = viewport.InverseTransformPoint(eventData.position);
            Vector2 before = viewport.InverseTransformPoint(eventData.position - eventData.delta);
            Vector2 move = now - before, position = content.anchoredPosition;
            if (horizontal) position.x += move.x;
            if (vertical) position.y += move.y;
            // Elastic behaves exactly like Clamped here, with no overshoot, whereas Unity lets
            // elastic content go past its bounds and spring back.
            if (movementType != MovementType.Unrestricted)
            {
                Vector2 room = content.rect.size - viewport.rect.size;
                position.x = Mathf.Clamp(position.x, -Mathf.Max(0f, room.x), 0f);
                position.y = Mathf.Clamp(position.y, 0f, Mathf.Max(0f, room.y));
            }
            content.anchoredPosition = position;
        }
    }
}
