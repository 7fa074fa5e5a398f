// Stand-in for Unity's object model: Object, GameObject, Component, Transform, RectTransform and the
// MonoBehaviour life cycle, driven by a small frame loop (Frame). It is not the Unity engine: objects
// live in plain lists, positions are plain 2-D/3-D arithmetic (rotation is kept, never applied) and
// nothing is rendered.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastId;
        private int _id = ++_lastId;
        internal bool destroyed;

        public virtual string name { get; set; }
        public int GetInstanceID() => _id;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object x, Object y) => Alive(x) ? ReferenceEquals(x, y) : !Alive(y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        private static bool Alive(Object o) => o is not null && !o.destroyed;

        internal Object Copy()
        {
            // MemberwiseClone copies every field, private and non-serialized ones included, and
            // the clone shares any list or array a field holds with the original; Unity's
            // Instantiate copies only serialized fields and gives the clone its own lists and
            // arrays.
            var copy = (Object)MemberwiseClone();
            copy._id = ++_lastId;
            return copy;
        }

        /// <summary>Clones a GameObject tree with its components; references inside the tree
        /// (fields and arrays) point at the clones, as Unity does.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)(Object)Clone((GameObject)(Object)original, parent, null, Quaternion.identity);

        /// <summary>
        /// Both overloads cast the original to GameObject, so passing a component throws
        /// InvalidCastException in this stub, while Unity clones that component's whole GameObject
        /// and returns the matching component on the clone.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)(Object)Clone((GameObject)(Object)original, null, position, rotation);

        private static GameObject Clone(GameObject original, Transform parent, Vector3? position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = original.CopyTree(map);
            foreach (Object o in map.Values)
                if (o is Component c) c.Remap(map);
            copy.name = original.name + "(Clone)";
            copy.transform._parent = parent;
            parent?._children.Add(copy.transform);
            if (position.HasValue)
            {
                copy.transform.position = position.Value;
                copy.transform.localRotation = rotation;
            }
            copy.SyncTree();
            return copy;
        }

        /// <summary>Destroyed at once, not at the end of the frame.</summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                go.transform._parent?._children.Remove(go.transform);
                go.Kill();
            }
            else if (obj is Component c)
            {
                // A Transform is removed like any other component here, after which the transform
                // property casts whatever now comes first in the list; Unity refuses to destroy a
                // Transform and logs an error.
                c.gameObject.components.Remove(c);
                c.Kill();
            }
            else obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform t = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            t.gameObject = this;
            this.components.Add(t);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);
        public Transform transform => (Transform)components[0];

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            SyncTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            (c as MonoBehaviour)?.Sync();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components)
                if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        private void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeSelf) return;
            list.AddRange(GetComponents<T>());
            foreach (Transform child in transform._children)
                child.gameObject.Collect(list, includeInactive);
        }

        // Brings every behaviour below this object in line with its active state.
        internal void SyncTree()
        {
            foreach (Component c in components.ToArray())
                (c as MonoBehaviour)?.Sync();
            foreach (Transform child in transform._children.ToArray())
                child.gameObject.SyncTree();
        }

        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)Copy();
            map[this] = copy;
            copy.components = new List<Component>();
            foreach (Component c in components)
            {
                var cc = (Component)c.Copy();
                cc.gameObject = copy;
                map[c] = cc;
                copy.components.Add(cc);
                if (cc is MonoBehaviour mb) mb.awoken = mb.started = mb.running = false;
            }
            copy.transform._children = new List<Transform>();
            foreach (Transform child in transform._children)
            {
                GameObject cc = child.gameObject.CopyTree(map);
                cc.transform._parent = copy.transform;
                copy.transform._children.Add(cc.transform);
            }
            return copy;
        }

        internal void Kill()
        {
            foreach (Component c in components.ToArray()) c.Kill();
            foreach (Transform child in transform._children.ToArray()) child.gameObject.Kill();
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal void Kill()
        {
            (this as MonoBehaviour)?.Shutdown();
            destroyed = true;
        }

        /// <summary>
        /// Only fields of an Object type and Object arrays are remapped; a List or a nested
        /// serializable object that refers into the cloned tree still points at the original,
        /// unlike Unity.
        /// </summary>
        internal void Remap(Dictionary<Object, Object> map)
        {
            for (Type t = GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(this);
                    if (v is Object o && map.TryGetValue(o, out Object c)) f.SetValue(this, c);
                    else if (v is Object[] arr)
                    {
                        var a = (Object[])arr.Clone();
                        for (int i = 0; i < a.Length; i++)
                            if (a[i] is not null && map.TryGetValue(a[i], out Object ci)) a[i] = ci;
                        f.SetValue(this, a);
                    }
                }
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { _enabled = value; (this as MonoBehaviour)?.Sync(); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, running;
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // Awake once the object is active in the hierarchy, then OnEnable/OnDisable as it turns on
        // and off.
        internal void Sync()
        {
            if (!awoken && !destroyed && gameObject.activeInHierarchy)
            {
                awoken = true;
                Frame.Behaviours.Add(this);
                Send("Awake");
            }
            bool on = awoken && !destroyed && enabled && gameObject.activeInHierarchy;
            if (on == running) return;
            running = on;
            Send(on ? "OnEnable" : "OnDisable");
        }

        internal void Shutdown()
        {
            if (running) { running = false; Send("OnDisable"); }
            if (awoken) Send("OnDestroy");
        }

        internal void Send(string message)
        {
            if (!Messages.TryGetValue((GetType(), message), out MethodInfo m))
            {
                for (Type t = GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(GetType(), message)] = m;
            }
            // A Start or other message that returns IEnumerator is invoked but its enumerator is
            // dropped, so its body never runs; Unity runs such a Start as a coroutine.
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Exception] " + GetType().Name + "." + message + ": " + e.InnerException); }
        }
    }

    /// <summary>The frame loop of this stand-in: Start, Update and LateUpdate for every running
    /// behaviour, with Time advanced by the frame's length.</summary>
    public static class Frame
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        public static void Run(int frames, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Step(deltaTime);
        }

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            MonoBehaviour[] now = Behaviours.ToArray();
            // Each behaviour gets Start just before its own Update in this loop, so one
            // behaviour's Update can run before another's Start in the same frame; Unity runs all
            // pending Start calls before any Update.
            foreach (MonoBehaviour b in now)
            {
                if (b.running && !b.started) { b.started = true; b.Send("Start"); }
                if (b.running) b.Send("Update");
            }
            foreach (MonoBehaviour b in now)
                if (b.running) b.Send("LateUpdate");
            Behaviours.RemoveAll(b => b.destroyed);
        }
    }

    public class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();

        internal Transform() { }

        public Transform parent => _parent;
        public virtual Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, d = p - position;
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }

        /// <summary>
        /// Only direct children are searched, by exact name, so a path such as "a/b" is not split,
        /// unlike Unity's Find.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (Transform c in _children)
                if (c.name == n) return c;
            return null;
        }

        /// <summary>Only worldPositionStays = false is needed: the local values are kept.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            gameObject.SyncTree();
        }

        public void SetAsLastSibling()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }
    }

    /// <summary>UI rectangle in its parent's space: anchors, pivot and size give the rectangle, as
    /// plain 2-D arithmetic.</summary>
    public sealed class RectTransform : Transform
    {
        private float _z;

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        private Vector2 ParentSize => _parent is RectTransform p ? p.size : Vector2.zero;
        private Vector2 ParentPivot => _parent is RectTransform p ? p.pivot : Vector2.zero;

        /// <summary>Width and height of the rectangle.</summary>
        public Vector2 size => Vector2.Scale(ParentSize, anchorMax - anchorMin) + sizeDelta;

        // The point the anchors put the pivot at, in the parent's space (origin at its pivot).
        private Vector2 AnchorPoint => Vector2.Scale(ParentSize, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot) - ParentPivot);

        public override Vector3 localPosition
        {
            get { Vector2 p = AnchorPoint + anchoredPosition; return new Vector3(p.x, p.y, _z); }
            set { anchoredPosition = new Vector2(value.x, value.y) - AnchorPoint; _z = value.z; }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // An array shorter than four throws IndexOutOfRangeException here; Unity logs an error
            // and returns.
            Vector2 s = size;
            float x0 = -pivot.x * s.x, y0 = -pivot.y * s.y, x1 = x0 + s.x, y1 = y0 + s.y;
            fourCornersArray[0] = TransformPoint(new Vector3(x0, y0, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(x0, y1, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(x1, y1, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(x1, y0, 0f));
        }
    }
}
