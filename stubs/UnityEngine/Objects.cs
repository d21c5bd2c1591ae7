// A plain stand-in for the Unity engine: objects, game objects, components, transforms and the
// frame loop that the host drives one call per frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool _destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj) Engine.Pending.Add((obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj) obj.DestroyNow();
        }

        internal virtual void DestroyNow() => _destroyed = true;

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // Any object under a root is accepted and its whole root is kept, unlike Unity, which
            // applies DontDestroyOnLoad only to root objects and warns for others.
            if (go) go.transform.root.gameObject._keep = true;
        }

        public static T[] FindObjectsOfType<T>() where T : class =>
            GameObject.Live.Where(g => g && g.activeInHierarchy).SelectMany(g => g._components).OfType<T>()
                .Where(c => c is not Object o || o).ToArray();

        public static GameObject Instantiate(GameObject original) => Instantiate(original, null, false);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var go = Clone(original, t => t.SetPositionAndRotation(position, rotation));
            Engine.AwakeTree(go);
            return go;
        }

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var go = Clone(original, null);
            if (parent) go.transform.SetParent(parent, worldPositionStays);
            Engine.AwakeTree(go);
            return go;
        }

        // Copies the hierarchy first, then each component's saved fields (public ones and those behind
        // properties), pointing references inside the copied hierarchy at their copies.
        private static GameObject Clone(GameObject src, Action<Transform> place)
        {
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(src, null, map);
            place?.Invoke(root.transform);
            foreach (var kv in map)
            {
                if (kv.Key is not Component from || from is Transform) continue;
                for (var t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Private fields marked SerializeField are not copied here, unlike Unity's
                        // Instantiate, which copies them. Auto-property backing fields are copied,
                        // and copied values are shared rather than deep-copied.
                        if (!f.IsPublic && !f.Name.EndsWith("k__BackingField")) continue;
                        var v = f.GetValue(from);
                        if (v is Object o && map.TryGetValue(o, out var copy)) v = copy;
                        f.SetValue(kv.Value, v);
                    }
            }
            return root;
        }

        private static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name + "(Clone)") { layer = src.layer, _active = src._active };
            map[src] = go;
            map[src.transform] = go.transform;
            if (parent) go.transform.SetParent(parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src._components)
            {
                if (c is Transform || !c) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.gameObject = go;
                go._components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform._children.ToArray())
            {
                var cc = CopyTree(child.gameObject, go.transform, map);
                cc.name = child.gameObject.name;
            }
            return go;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        internal bool _active = true, _keep;

        public int layer { get; set; }
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
            Live.Add(this);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (value) Engine.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            _components.Add(c);
            c.OnAttached();
            if (activeInHierarchy) Engine.Awake(c);
            return c;
        }

        public T GetComponent<T>() => _components.Where(c => c).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => _components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            list.AddRange(go.GetComponents<T>());
            foreach (var c in go.transform._children)
                if (includeInactive || c.gameObject._active) Collect(c.gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Every primitive gets a box collider here, and every type but Cube gets a 1 by 2 by 1
            // box, unlike Unity, where a sphere is 1 unit across with a sphere collider and
            // capsules and cylinders get capsule colliders.
            var size = type == PrimitiveType.Cube ? Vector3.one : new Vector3(1, 2, 1);
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(size);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            foreach (var child in transform._children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in _components.ToArray()) c.DestroyNow();
            transform.parent?._children.Remove(transform);
            _destroyed = true;
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal virtual void OnAttached() { }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (this is MonoBehaviour mb && mb._awoken) Engine.Send(mb, "OnDestroy");
            _destroyed = true;
            gameObject._components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken;
        internal readonly long _order = Engine.NextOrder++;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The instance gets no Awake or OnEnable call here, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent ? _parent : null; set => SetParent(value, true); }
        public Transform root => parent ? parent.root : this;
        public int childCount => _children.Count;
        public Transform GetChild(int i) => _children[i];
        /// <summary>
        /// Only direct children are searched, by exact name; Unity's Find also follows
        /// slash-separated paths.
        /// </summary>
        public Transform Find(string n) => _children.FirstOrDefault(c => c.name == n);
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p ? p.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (gameObject.activeInHierarchy) Engine.AwakeTree(gameObject);
        }

        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;

        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var v = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(v.x / s.x, v.y / s.y, v.z / s.z);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion q)
        {
            position = p;
            rotation = q;
        }

        public Matrix4x4 localToWorldMatrix =>
            (parent ? parent.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }

    public static class Time
    {
        internal static double _time;
        public static float time => (float)_time;
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
    }

    /// <summary>
    /// The host's handle on the engine: one Frame call per frame, and NewScene to unload the scene.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<(Object Obj, float At)> Pending = new List<(Object, float)>();
        internal static long NextOrder;
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Exceptions thrown by behaviours; the engine logs them and goes on, as Unity does.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            // FixedUpdate runs exactly once per frame with the frame's step, unlike Unity, where
            // fixed steps follow their own clock and may run zero or several times a frame.
            Time.fixedDeltaTime = deltaTime;
            Time._time += deltaTime;
            var live = GameObject.Live.ToArray().Where(g => g.activeInHierarchy)
                .SelectMany(g => g._components).OfType<MonoBehaviour>()
                .Where(b => b._awoken)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ThenBy(b => b._order)
                .ToArray();
            // Only Awake, these three steps, OnGUI and OnDestroy are ever sent, so Start, OnEnable
            // and OnDisable never run here, unlike Unity.
            foreach (var step in new[] { "FixedUpdate", "Update", "LateUpdate" })
            {
                if (step == "LateUpdate")
                    foreach (var a in Object.FindObjectsOfType<Animator>())
                        if (a.enabled) a.Evaluate();
                foreach (var b in live)
                    if (b && b.enabled && b.gameObject.activeInHierarchy) Send(b, step);
            }
            // OnGUI runs once per frame with a Repaint event only; Unity also sends Layout and
            // input events, so there OnGUI can run several times a frame.
            Event.current = new Event { type = EventType.Repaint };
            GUI.Drawn.Clear();
            foreach (var b in live)
                if (b && b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnGUI");
            foreach (var p in Pending.Where(p => p.At <= Time.time + 1e-4f).ToArray())
            {
                Pending.Remove(p);
                if (p.Obj) p.Obj.DestroyNow();
            }
        }

        /// <summary>Unloads the scene: every object not kept with DontDestroyOnLoad is destroyed.</summary>
        public static void NewScene()
        {
            foreach (var g in GameObject.Live.ToArray())
                if (g && !g.transform.parent && !g._keep) g.DestroyNow();
            Pending.RemoveAll(p => !p.Obj);
        }

        internal static void AwakeTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>()) Awake(b);
        }

        internal static void Awake(Component c)
        {
            if (c is not MonoBehaviour b || b._awoken || !b.gameObject.activeInHierarchy) return;
            b._awoken = true;
            Send(b, "Awake");
        }

        internal static void Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!Methods.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e)
            {
                Errors.Add(e.InnerException);
                System.Console.Error.WriteLine($"Exception in {b.GetType().Name}.{message}: {e.InnerException}");
            }
        }
    }
}
