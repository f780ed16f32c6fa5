// The host side of the engine stand-in: what Unity's player loop does. The example and the tests run frames, pass
// on the pointer, keys, screen size and focus through it, and read the object hierarchy from it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class EngineHost
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        private static readonly List<(Object target, double due)> doomed = new List<(Object, double)>();
        internal static readonly HashSet<Graphic> dirty = new HashSet<Graphic>();
        private static int mainThread = Environment.CurrentManagedThreadId;

        /// <summary>Exceptions that scripts threw; the engine logs them and goes on, as Unity does.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static bool IsMainThread => Environment.CurrentManagedThreadId == mainThread;

        /// <summary>The objects without a parent, in the order they were made.</summary>
        public static GameObject[] Roots => Objects.FindAll(o => o.transform.parent == null).ToArray();

        /// <summary>Runs the action on the main thread at the start of the next frame; any thread may call it.</summary>
        public static void Post(Action action) => posted.Enqueue(action);

        /// <summary>One frame: posted actions, Update, coroutines, LateUpdate, then the canvases and the destroys
        /// that are due.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            mainThread = Environment.CurrentManagedThreadId;
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.timeAsDouble += deltaTime;
            Input.down.UnionWith(Input.pressed);
            Input.pressed.Clear();
            for (int count = posted.Count; count > 0 && posted.TryDequeue(out Action action); count--) Run(action);
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
                if (behaviour && behaviour.awoken && behaviour.isActiveAndEnabled) behaviour.Send("Update");
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
                if (behaviour && behaviour.gameObject.activeInHierarchy)
                    foreach (Coroutine coroutine in behaviour.coroutines.ToArray())
                        if (!coroutine.done && coroutine.steppedFrame != Time.frameCount) MonoBehaviour.Step(coroutine);
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
                if (behaviour && behaviour.awoken && behaviour.isActiveAndEnabled) behaviour.Send("LateUpdate");
            Run(Canvas.RaiseWillRender);
            foreach (Graphic graphic in new List<Graphic>(dirty))
                if (graphic && graphic.isActiveAndEnabled) Run(graphic.Rebuild);
            dirty.Clear();
            foreach (var item in doomed.ToArray())
            {
                if (item.due > Time.timeAsDouble) continue;
                doomed.Remove(item);
                if (item.target) item.target.DestroyNow();
            }
            Input.down.Clear();
        }

        /// <summary>Destroys every object and clears the clock, input and queues, for a fresh start.</summary>
        public static void Reset()
        {
            foreach (GameObject root in Roots) if (root) root.DestroyNow();
            Objects.Clear();
            behaviours.Clear();
            posted.Clear();
            doomed.Clear();
            dirty.Clear();
            Exceptions.Clear();
            Input.pressed.Clear();
            Input.down.Clear();
            PointerInput.Cancel();
            Time.timeAsDouble = 0;
            Time.frameCount = 0;
            // A fresh start has a fixed 750 by 1334 screen; Unity reads the real display.
            SetScreen(750, 1334);
        }

        /// <summary>Sets the screen size in pixels; the safe area is the whole screen.</summary>
        public static void SetScreen(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
            Screen.safeArea = new Rect(0, 0, width, height);
        }

        public static void PressKey(KeyCode key) => Input.pressed.Add(key);

        public static void Focus(bool focused)
        {
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
                if (behaviour && behaviour.isActiveAndEnabled) behaviour.Send("OnApplicationFocus", focused);
        }

        public static void PointerDown(Vector2 screenPoint) => PointerInput.Down(screenPoint);
        public static void PointerMove(Vector2 screenPoint) => PointerInput.Move(screenPoint);
        public static void PointerUp(Vector2 screenPoint) => PointerInput.Up(screenPoint);

        private static void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void ScheduleDestroy(Object target, float delay)
        {
            if (target) doomed.Add((target, Time.timeAsDouble + delay));
        }

        internal static void ComponentAdded(Component component)
        {
            if (!(component is Behaviour behaviour)) return;
            if (behaviour is MonoBehaviour mono) behaviours.Add(mono);
            if (!component.gameObject.activeInHierarchy) return;
            Awake(behaviour);
            if (behaviour.enabled && behaviour) Enable(behaviour);
        }

        internal static void ComponentDestroyed(Component component)
        {
            if (component is Behaviour behaviour)
            {
                Disable(behaviour);
                if (behaviour is MonoBehaviour mono)
                {
                    if (mono.awoken) mono.Send("OnDestroy");
                    mono.StopAllCoroutines();
                    behaviours.Remove(mono);
                }
            }
            component.destroyed = true;
            component.gameObject.components.Remove(component);
        }

        internal static void SetEnabled(Behaviour behaviour, bool value)
        {
            if (!value) { Disable(behaviour); return; }
            Awake(behaviour);
            Enable(behaviour);
        }

        /// <summary>Sends Awake, OnEnable or OnDisable through an object and the children whose activity it
        /// changed; deactivation stops their coroutines.</summary>
        internal static void ActivationChanged(GameObject gameObject, bool before)
        {
            bool after = gameObject.activeInHierarchy;
            if (before != after) Apply(gameObject, after);
        }

        private static void Apply(GameObject gameObject, bool active)
        {
            foreach (Component component in gameObject.components.ToArray())
            {
                if (!(component is Behaviour behaviour) || !behaviour) continue;
                if (active)
                {
                    Awake(behaviour);
                    if (behaviour.enabled) Enable(behaviour);
                }
                else
                {
                    Disable(behaviour);
                    (behaviour as MonoBehaviour)?.StopAllCoroutines();
                }
            }
            foreach (Transform child in gameObject.transform)
                if (child.gameObject.activeSelf) Apply(child.gameObject, active);
        }

        private static void Awake(Behaviour behaviour)
        {
            if (behaviour.awoken) return;
            behaviour.awoken = true;
            (behaviour as MonoBehaviour)?.Send("Awake");
        }

        private static void Enable(Behaviour behaviour)
        {
            if (behaviour.enabledCalled) return;
            behaviour.enabledCalled = true;
            behaviour.EngineEnable();
            (behaviour as MonoBehaviour)?.Send("OnEnable");
        }

        private static void Disable(Behaviour behaviour)
        {
            if (!behaviour.enabledCalled) return;
            behaviour.enabledCalled = false;
            behaviour.EngineDisable();
            (behaviour as MonoBehaviour)?.Send("OnDisable");
        }
    }
}
