// Stand-in for UnityEngine.EventSystems: the event system, pointer events and their handlers. A press goes to the
// topmost active raycast-target graphic under the pointer that every raycast filter above it lets through; a press
// and release on the same click handler click it, unless a drag took the pointer.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class PointerEventData
    {
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        /// <summary>
        /// This is always null here; Unity gives the camera of the press raycast, which is null
        /// only for screen-space overlay canvases.
        /// </summary>
        public Camera pressEventCamera => null;
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }

        /// <summary>Pixels a pointer must travel before a drag begins.</summary>
        public int pixelDragThreshold { get; set; } = 10;

        internal override void EngineEnable() { if (current == null) current = this; }
        internal override void EngineDisable() { if (current == this) current = null; }
    }

    /// <summary>
    /// This does nothing here: the host drives pointer input through PointerInput, not through this
    /// module as in Unity.
    /// </summary>
    public class StandaloneInputModule : UIBehaviour
    {
    }

    /// <summary>The one pointer that the host presses, moves and releases.</summary>
    internal static class PointerInput
    {
        private static PointerEventData data;
        private static GameObject press, click, drag;
        private static bool dragging, eligibleForClick;

        internal static void Down(Vector2 point)
        {
            Cancel();
            if (!EventSystem.current) return;
            // The single pointer uses id 0; Unity gives the left mouse button -1.
            data = new PointerEventData { pointerId = 0, position = point, pressPosition = point };
            GameObject hit = Raycast(point);
            press = Execute<IPointerDownHandler>(hit, h => h.OnPointerDown(data));
            click = Handler<IPointerClickHandler>(hit);
            if (press == null) press = click;
            drag = Handler<IDragHandler>(hit);
            eligibleForClick = true;
        }

        internal static void Move(Vector2 point)
        {
            if (data == null) return;
            data.delta = point - data.position;
            data.position = point;
            if (drag && !dragging && (point - data.pressPosition).magnitude >= EventSystem.current.pixelDragThreshold)
            {
                dragging = true;
                if (press != drag)
                {
                    Execute<IPointerUpHandler>(press, h => h.OnPointerUp(data));
                    eligibleForClick = false;
                    press = null;
                }
            }
            if (dragging && drag) Execute<IDragHandler>(drag, h => h.OnDrag(data));
        }

        internal static void Up(Vector2 point)
        {
            if (data == null) return;
            if (point != data.position) Move(point);
            PointerEventData released = data;
            if (press) Execute<IPointerUpHandler>(press, h => h.OnPointerUp(released));
            if (eligibleForClick && click && click == Handler<IPointerClickHandler>(Raycast(point)))
                Execute<IPointerClickHandler>(click, h => h.OnPointerClick(released));
            Cancel();
        }

        internal static void Cancel()
        {
            data = null;
            press = click = drag = null;
            dragging = eligibleForClick = false;
        }

        /// <summary>The topmost graphic hit, in drawing order: depth first through the hierarchy.</summary>
        internal static GameObject Raycast(Vector2 point)
        {
            var drawn = new List<Graphic>();
            foreach (GameObject root in EngineHost.Roots) Collect(root.transform, drawn);
            for (int i = drawn.Count - 1; i >= 0; i--)
            {
                Graphic graphic = drawn[i];
                if (graphic.raycastTarget && graphic.isActiveAndEnabled && graphic.rectTransform.Contains(point) && Passes(graphic.transform, point))
                    return graphic.gameObject;
            }
            return null;
        }

        private static void Collect(Transform node, List<Graphic> drawn)
        {
            if (!node.gameObject.activeSelf) return;
            Graphic graphic = node.gameObject.GetComponent<Graphic>();
            if (graphic != null) drawn.Add(graphic);
            foreach (Transform child in node) Collect(child, drawn);
        }

        /// <summary>Every raycast filter on the object and above it must let the point through.</summary>
        private static bool Passes(Transform node, Vector2 point)
        {
            for (Transform t = node; t != null; t = t.parent)
                foreach (Component component in t.gameObject.components)
                    if (component is ICanvasRaycastFilter filter && (!(component is Behaviour b) || b.isActiveAndEnabled)
                        && !filter.IsRaycastLocationValid(point, null)) return false;
            return true;
        }

        private static GameObject Handler<T>(GameObject target) where T : class
        {
            for (Transform t = target ? target.transform : null; t != null; t = t.parent)
                foreach (Component component in t.gameObject.components)
                    if (component is T && (!(component is Behaviour b) || b.isActiveAndEnabled)) return t.gameObject;
            return null;
        }

        private static GameObject Execute<T>(GameObject target, System.Action<T> send) where T : class
        {
            GameObject handler = Handler<T>(target);
            if (handler == null) return null;
            foreach (Component component in handler.components.ToArray())
                if (component is T receiver && (!(component is Behaviour b) || b.isActiveAndEnabled))
                {
                    try { send(receiver); }
                    catch (System.Exception e) { Debug.LogException(e); }
                }
            return handler;
        }
    }
}
