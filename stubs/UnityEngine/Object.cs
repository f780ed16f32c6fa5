// Stand-in for UnityEngine's object model: Object with its fake null, GameObject, Component, Behaviour,
// MonoBehaviour with its messages and coroutines, and Transform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Holds a single required type, unlike Unity's attribute, which also has m_Type1 and
        /// m_Type2 and constructors that take two or three types.
        /// </summary>
        public readonly Type m_Type0;

        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public string name
        {
            get => this is Component component ? component.gameObject.objectName : objectName;
            set { if (this is Component component) component.gameObject.objectName = value; else objectName = value; }
        }

        /// <summary>A destroyed object tests false and equals null, as in Unity.</summary>
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// Gives the bare name, unlike Unity, which appends the type in parentheses.
        /// </summary>
        public override string ToString() => name;

        /// <summary>Destroys the object at the end of this frame, or once t seconds have passed.</summary>
        public static void Destroy(Object obj, float t = 0f) => EngineHost.ScheduleDestroy(obj, t);

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (GameObject gameObject in EngineHost.Objects)
            {
                // Only destroyed objects are skipped, so components on inactive GameObjects are
                // found too, unlike Unity, whose default excludes inactive objects.
                if (!gameObject) continue;
                foreach (Component component in gameObject.components)
                    if (component is T found && component) return found;
            }
            return null;
        }

        internal virtual void DestroyNow() { destroyed = true; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            bool rect = Array.Exists(types, t => t == typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            EngineHost.Objects.Add(this);
            foreach (Type type in types)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool before = activeInHierarchy;
            active = value;
            EngineHost.ActivationChanged(this, before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
            {
                if (required.m_Type0 == typeof(RectTransform)) { UseRectTransform(); continue; }
                if (GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            EngineHost.ComponentAdded(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
                if (type.IsInstanceOfType(component) && !component.destroyed) return component;
            return null;
        }

        /// <summary>Swaps the Transform for a RectTransform, keeping its place in the hierarchy.</summary>
        private void UseRectTransform()
        {
            if (transform is RectTransform) return;
            Transform old = transform;
            var rect = new RectTransform { gameObject = this };
            rect.TakeHierarchyOf(old);
            components[components.IndexOf(old)] = rect;
            transform = rect;
        }

        internal override void DestroyNow()
        {
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.DestroyNow();
            foreach (Component component in components.ToArray()) if (!component.destroyed) EngineHost.ComponentDestroyed(component);
            transform.SetParent(null, false);
            EngineHost.Objects.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal override void DestroyNow()
        {
            if (!destroyed) EngineHost.ComponentDestroyed(this);
        }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;
        internal bool awoken, enabledCalled;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (gameObject.activeInHierarchy) EngineHost.SetEnabled(this, value);
            }
        }

        public bool isActiveAndEnabled => enabledValue && gameObject && gameObject.activeInHierarchy;

        // Hooks for the stand-in's own UI classes, called with the messages.
        internal virtual void EngineEnable() { }
        internal virtual void EngineDisable() { }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal int steppedFrame = -1;
        internal bool done;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The coroutine starts even when the GameObject is inactive, unlike Unity, which logs
            // an error and returns null in that case.
            var coroutine = new Coroutine { owner = this };
            coroutine.stack.Push(routine);
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine == null) return;
            coroutine.done = true;
            coroutines.Remove(coroutine);
        }

        /// <summary>
        /// Internal here, unlike Unity, where StopAllCoroutines is public.
        /// </summary>
        internal void StopAllCoroutines()
        {
            foreach (Coroutine coroutine in coroutines) coroutine.done = true;
            coroutines.Clear();
        }

        /// <summary>Runs a coroutine to its next yield. A yielded IEnumerator runs to its end first; anything else
        /// waits one frame.</summary>
        internal static void Step(Coroutine coroutine)
        {
            coroutine.steppedFrame = Time.frameCount;
            try
            {
                while (!coroutine.done && coroutine.stack.Count > 0)
                {
                    IEnumerator top = coroutine.stack.Peek();
                    if (!top.MoveNext()) { coroutine.stack.Pop(); continue; }
                    // A yielded Coroutine is not an IEnumerator, so it resumes its caller after
                    // one frame, unlike Unity, which waits for that coroutine to end.
                    if (top.Current is IEnumerator nested) { coroutine.stack.Push(nested); continue; }
                    return;
                }
            }
            catch (Exception e) { Debug.LogException(e); }
            coroutine.done = true;
            coroutine.owner.coroutines.Remove(coroutine);
        }

        /// <summary>Calls a message such as Update on the most derived class that declares it.</summary>
        internal bool Send(string message, params object[] args)
        {
            MethodInfo method;
            lock (messages)
            {
                if (!messages.TryGetValue((GetType(), message), out method))
                {
                    for (Type type = GetType(); type != typeof(MonoBehaviour) && method == null; type = type.BaseType)
                        method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null,
                            Array.ConvertAll(args, a => a.GetType()), null);
                    messages[(GetType(), message)] = method;
                }
            }
            if (method == null) return false;
            try { method.Invoke(this, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return true;
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 position;

        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public virtual Vector3 localPosition { get => position; set => position = value; }
        public Transform parent => parentTransform;
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        /// <summary>Moves the transform under a new parent, keeping its local placement (the scripts pass false for
        /// worldPositionStays).</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // worldPositionStays is ignored. Unity, given true, changes the local values so that
            // the world placement stays the same.
            if (parentTransform == newParent) return;
            bool before = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (before != gameObject.activeInHierarchy) EngineHost.ActivationChanged(gameObject, before);
        }

        public void SetAsLastSibling()
        {
            // For a root transform this does nothing, and GetSiblingIndex gives 0, unlike Unity,
            // which orders root objects among the scene's roots.
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        public int GetSiblingIndex() => parentTransform?.children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Mathf.Clamp(index, 0, parentTransform.children.Count), this);
        }

        internal void TakeHierarchyOf(Transform old)
        {
            parentTransform = old.parentTransform;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(old)] = this;
            foreach (Transform child in old.children) { child.parentTransform = this; children.Add(child); }
            localScale = old.localScale;
            localRotation = old.localRotation;
        }

        /// <summary>True where world space starts: a root overlay canvas sits on the screen whatever its parents.</summary>
        internal virtual bool IsWorldRoot => false;

        internal Vector3 ToParent(Vector3 point)
        {
            Vector3 scaled = Vector3.Scale(localScale, point);
            return localPosition + localRotation * scaled;
        }

        internal Vector3 FromParent(Vector3 point)
        {
            Vector3 unrotated = localRotation.Inverse() * (point - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, localScale.z != 0f ? unrotated.z / localScale.z : 0f);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            for (Transform t = this; t != null; t = t.IsWorldRoot ? null : t.parent) point = t.ToParent(point);
            return point;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var chain = new List<Transform>();
            for (Transform t = this; t != null; t = t.IsWorldRoot ? null : t.parent) chain.Add(t);
            for (int i = chain.Count - 1; i >= 0; i--) point = chain[i].FromParent(point);
            return point;
        }
    }
}
