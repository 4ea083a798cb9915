// Stand-in for the Unity engine (not the real one): objects, components, transforms and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        internal bool destroyed;

        public string name { get; set; } = "";

        public Object()
        {
            Engine.Register(this);
        }

        public override string ToString() => name;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => _id;

        public static implicit operator bool(Object o) => o != null;

        /// <summary>
        /// t is ignored: the object goes at the end of the current Step, unlike Unity, which waits
        /// t seconds first.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj != null) Engine.pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Marks the root of the object's hierarchy, whereas Unity keeps only root objects and
            // warns when given a child.
            if (go != null) go.transform.Root().gameObject.dontDestroyOnLoad = true;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Engine.live.OfType<T>().ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroyOnLoad;

        public Transform transform => (Transform)components[0];

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(new Transform());
            foreach (Type t in components)
                AddComponent(t);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                // A UI object swaps its Transform for a RectTransform, as Unity does.
                var old = transform;
                var rect = (Transform)Activator.CreateInstance(type);
                rect.gameObject = this;
                rect.name = name;
                rect.localPosition = old.localPosition;
                rect.parent = old.parent;
                rect.children.AddRange(old.children);
                foreach (var child in old.children) child.parent = rect;
                old.parent?.children.Remove(old);
                old.parent?.children.Add(rect);
                components[0] = rect;
                old.destroyed = true;
                Engine.live.Remove(old);
                return rect;
            }

            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour mb)
                Engine.Call(mb, "Awake");
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            components.Add(component);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal bool done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            Engine.coroutines.Add(co);
            Engine.Advance(co);
            return co;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; internal set; }

        public Vector3 localPosition { get; set; }

        /// <summary>
        /// Adds local positions up the parent chain only, with no rotation or scale as Unity
        /// applies.
        /// </summary>
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        /// <summary>
        /// Fixed world axes, whereas Unity's follow the transform's rotation.
        /// </summary>
        public Vector3 up => Vector3.up;

        public Vector3 right => Vector3.right;

        public Vector3 forward => Vector3.forward;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        internal Transform Root() => parent == null ? this : parent.Root();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    /// <summary>
    /// Host side of the stand-in: the engine loop that the example steps one frame at a time.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Object> live = new List<Object>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(Object o) => live.Add(o);

        /// <summary>Runs one frame: Start, FixedUpdate, Photon's queued room events, Update, coroutines, OnGUI, then pending destroys.</summary>
        public static void Step()
        {
            // Each Step runs exactly one FixedUpdate and advances time by fixedDeltaTime, while
            // Unity may run none or several fixed steps in a frame.
            Time.frameCount++;
            Time.time += Time.fixedDeltaTime;
            Input.BeginFrame();

            foreach (var mb in Active())
            {
                if (mb.started) continue;
                mb.started = true;
                Call(mb, "Start");
            }
            foreach (var mb in Active()) Call(mb, "FixedUpdate");
            Photon.Pun.PhotonNetwork.DispatchQueued();
            foreach (var mb in Active()) Call(mb, "Update");
            foreach (var co in coroutines.ToList()) Advance(co);
            coroutines.RemoveAll(c => c.done);

            GUI.BeginFrame();
            foreach (var mb in Active()) Call(mb, "OnGUI");
            GUI.EndFrame();

            foreach (var o in pendingDestroy.ToList()) DestroyNow(o);
            pendingDestroy.Clear();
            Input.EndFrame();
        }

        /// <summary>A scene change: every root object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void UnloadScene()
        {
            foreach (var go in live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.dontDestroyOnLoad).ToList())
                DestroyNow(go);
        }

        /// <summary>Destroys everything at once and resets time, input and the GUI record.</summary>
        public static void Reset()
        {
            foreach (var go in live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList())
                DestroyNow(go);
            pendingDestroy.Clear();
            coroutines.Clear();
            Time.time = 0f;
            Time.frameCount = 0;
            Input.Reset();
            GUI.Reset();
        }

        private static List<MonoBehaviour> Active()
        {
            // Only the enabled flag is checked, since GameObjects here have no active state as in
            // Unity.
            return live.OfType<MonoBehaviour>().Where(mb => mb.enabled).ToList();
        }

        internal static void Advance(Coroutine co)
        {
            if (co.done) return;
            if (co.owner == null) { co.done = true; return; }
            while (co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                if (top.Current is Coroutine waited && !waited.done) return;
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogError(e); co.done = true; return; }
                if (!more) { co.stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { co.stack.Push(nested); continue; }
                return;
            }
            co.done = true;
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.Skip(1).ToList()) DestroyNow(c);
                go.transform.parent?.children.Remove(go.transform);
                go.transform.destroyed = true;
                live.Remove(go.transform);
            }
            else if (obj is Component c)
            {
                if (obj is Transform) { DestroyNow(c.gameObject); return; }
                if (c is MonoBehaviour mb) Call(mb, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
            live.Remove(obj);
        }

        /// <summary>Calls a message method found by reflection, logging what it throws, as Unity does.</summary>
        internal static void Call(MonoBehaviour mb, string message)
        {
            if (mb.destroyed && message != "OnDestroy") return;
            Type type = mb.GetType();
            if (!_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }
    }
}
