// Stand-in for the Unity engine (UnityEngine): only what the skills mod and the game stand-ins call.
// GameObjects hold components; AddComponent runs Awake and OnEnable, Object.Destroy runs OnDisable and
// OnDestroy, and Frames.Run runs one frame of the live behaviours.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
        internal bool destroyed;
        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = ReferenceEquals(a, null) || a.destroyed, bGone = ReferenceEquals(b, null) || b.destroyed;
            if (aGone || bGone) return aGone && bGone;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return base.GetHashCode(); }
        public int GetInstanceID() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        public override string ToString() { return name; }

        /// <summary>
        /// Runs at once, and the overload below ignores its delay, unlike Unity, which destroys at
        /// the end of the current frame or after the delay.
        /// </summary>
        public static void Destroy(Object obj) { DestroyImmediate(obj); }
        public static void Destroy(Object obj, float delay) { DestroyImmediate(obj); }
        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToList()) DestroyImmediate(child.gameObject);
                foreach (var c in go.Components.ToList()) DestroyImmediate(c);
                go.transform.SetParent(null);
                GameObject.All.Remove(go);
            }
            else if (obj is Component c)
            {
                // Marks the Transform destroyed, unlike Unity, which refuses to destroy a
                // Transform component and logs an error.
                if (c is Transform) { c.destroyed = true; return; }
                if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Behaviour.Call(c, "OnDisable");
                Behaviour.Call(c, "OnDestroy");
                c.gameObject.Components.Remove(c);
                Frames.Live.Remove(c);
            }
            obj.destroyed = true;
        }
        /// <summary>
        /// Does nothing here, since this stub has no scene loading.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }
        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var go in GameObject.All.ToList())
            {
                if (go is T t) return t;
                var c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        bool _active = true;
        public Transform transform { get; }
        public int layer;
        public string tag = "";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = typeof(RectTransform).IsAssignableFrom(components.FirstOrDefault() ?? typeof(object)) ? new RectTransform() : new Transform();
            transform.Attach(this);
            Components.Add(transform);
            All.Add(this);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            foreach (var c in Components.ToList()) if (c is Behaviour b && b.enabled) Behaviour.Call(c, value ? "OnEnable" : "OnDisable");
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && transform is RectTransform) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            if (c is Behaviour) Frames.Live.Add(c);
            Behaviour.Call(c, "Awake");
            if (c is Behaviour b && b.enabled && activeInHierarchy) Behaviour.Call(c, "OnEnable");
            return c;
        }
        public T GetComponent<T>() { return Components.OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return Components.OfType<T>().ToArray(); }
        public Component GetComponent(Type type) { return Components.FirstOrDefault(type.IsInstanceOfType); }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>() { return transform.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>() { return transform.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return transform.GetComponentsInChildren<T>(); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }
        public static GameObject Find(string name) { return All.FirstOrDefault(g => g.name == name && g.activeInHierarchy); }
    }

    public class Component : Object
    {
        GameObject _go;
        internal virtual void Attach(GameObject go) { _go = go; name = go.name; }
        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public new string name { get => _go != null ? _go.name : base.name; set { if (_go != null) _go.name = value; else base.name = value; } }
        public string tag { get => _go.tag; set => _go.tag = value; }
        public T GetComponent<T>() { return _go.GetComponent<T>(); }
        public Component GetComponent(Type type) { return _go.GetComponent(type); }
        public bool TryGetComponent<T>(out T component) { return _go.TryGetComponent(out component); }
        public T GetComponentInChildren<T>() { return transform.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return transform.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>() { return transform.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return transform.GetComponentsInChildren<T>(); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;

        internal static void Call(object target, string method)
        {
            for (var t = target.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); }
                catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Runs the whole routine to its end inside this call, ignoring every yielded value, unlike
        /// Unity, which resumes it frame by frame.
        /// </summary>
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            while (routine.MoveNext()) { }
            return new Coroutine();
        }
        public void StopCoroutine(Coroutine routine) { }
        public void StopAllCoroutines() { }
        /// <summary>
        /// Calls the method at once and ignores the delay, unlike Unity, which calls it after that
        /// many seconds.
        /// </summary>
        public void Invoke(string method, float time) { Call(this, method); }
        public void CancelInvoke(string method) { }
        public void CancelInvoke() { }
        /// <summary>
        /// Always false here, since Invoke has already run.
        /// </summary>
        public bool IsInvoking(string method) { return false; }
    }

    public class Coroutine { }

    public class Animator : Behaviour { public float speed = 1f; }

    /// Runs the engine's frame loop by hand.
    public static class Frames
    {
        internal static readonly List<Component> Live = new List<Component>();
        static readonly HashSet<Component> Started = new HashSet<Component>();

        /// One frame: Start once, then FixedUpdate, Update and LateUpdate of every live, enabled behaviour.
        public static void Run(float dt = 0.02f)
        {
            Time.deltaTime = Time.fixedDeltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt; Time.unscaledTime += dt; Time.realtimeSinceStartup += dt; Time.frameCount++;
            foreach (var step in new[] { "Start", "FixedUpdate", "Update", "LateUpdate" })
                foreach (var c in Live.ToList())
                {
                    if (c.destroyed || !(c is Behaviour b) || !b.isActiveAndEnabled) continue;
                    if (step == "Start") { if (Started.Add(c)) Behaviour.Call(c, "Start"); }
                    else Behaviour.Call(c, step);
                }
        }
    }

    public class Transform : Component, System.Collections.IEnumerable
    {
        Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        /// <summary>
        /// These are plain fields with no link between world and local values or to the parent,
        /// unlike Unity, where position follows from localPosition and the parent chain.
        /// </summary>
        public Vector3 position, localPosition, localScale = Vector3.one, eulerAngles, localEulerAngles;
        public Quaternion rotation = Quaternion.identity, localRotation = Quaternion.identity;
        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetParent(Transform parent) { SetParent(parent, true); }
        /// <summary>
        /// worldPositionStays is ignored and no position changes, unlike Unity, which keeps the
        /// world position when it is true.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
        }
        public Transform GetChild(int index) { return Children[index]; }
        public int GetSiblingIndex() { return _parent == null ? 0 : _parent.Children.IndexOf(this); }
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Max(0, Math.Min(index, _parent.Children.Count)), this);
        }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        /// A name, or a path of names joined by '/'.
        public Transform Find(string n)
        {
            Transform at = this;
            foreach (string part in n.Split('/')) if ((at = at.Children.FirstOrDefault(c => c.name == part)) == null) return null;
            return at;
        }
        public bool IsChildOf(Transform other) { for (var t = this; t != null; t = t._parent) if (t == other) return true; return false; }
        public System.Collections.IEnumerator GetEnumerator() { return Children.ToList().GetEnumerator(); }
        internal IEnumerable<Transform> Tree() { yield return this; foreach (var c in Children.ToList()) foreach (var d in c.Tree()) yield return d; }
        public new T GetComponentInChildren<T>() { return Tree().Select(t => t.gameObject.GetComponent<T>()).FirstOrDefault(c => c != null); }
        /// <summary>
        /// Also returns components on inactive objects, unlike Unity, whose no-argument form skips
        /// them.
        /// </summary>
        public new T[] GetComponentsInChildren<T>() { return Tree().SelectMany(t => t.gameObject.Components.OfType<T>()).ToArray(); }
        public new T GetComponentInParent<T>() { for (var t = this; t != null; t = t._parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, anchoredPosition, sizeDelta, pivot = new Vector2(0.5f, 0.5f), offsetMin, offsetMax;
        /// <summary>
        /// Always starts at (0, 0), unlike Unity, where the rect is offset by the pivot.
        /// </summary>
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
        public void SetSizeWithCurrentAnchors(RectTransform.Axis axis, float size) { if (axis == Axis.Horizontal) sizeDelta.x = size; else sizeDelta.y = size; }
        public enum Axis { Horizontal, Vertical }
    }

    public static class Time
    {
        public static float time, deltaTime = 0.02f, fixedDeltaTime = 0.02f, unscaledTime, unscaledDeltaTime = 0.02f, realtimeSinceStartup, timeScale = 1f;
        public static int frameCount;
    }

    public static class Application
    {
        public static bool isBatchMode;
        public static bool isPlaying = true;
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.Error.WriteLine(message); }
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }
}
