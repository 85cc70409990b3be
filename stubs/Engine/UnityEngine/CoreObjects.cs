// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour and Transform, with the life cycle found by method name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum Space { World, Self }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        static int _nextId;
        [NonSerialized] internal bool _destroyed;
        [NonSerialized] readonly int _id = --_nextId;
        [NonSerialized] string _name;
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        // Loaded objects that are neither game objects nor components (materials, meshes, textures...), held weakly.
        internal static readonly List<WeakReference<Object>> Loose = new List<WeakReference<Object>>();
        static int _pruneAt = 4096;
        protected Object()
        {
            if (this is GameObject || this is Component) return;
            if (Loose.Count >= _pruneAt) { Loose.RemoveAll(w => !w.TryGetTarget(out Object o) || IsDead(o)); _pruneAt = Math.Max(4096, Loose.Count * 2); }
            Loose.Add(new WeakReference<Object>(this));
        }
        public int GetInstanceID() => _id;
        public override string ToString() => this == null ? "null" : $"{name} ({GetType().FullName})";
        public override bool Equals(object o) => o is Object other ? this == other : o == null && IsDead(this);
        public override int GetHashCode() => _id;
        internal static bool IsDead(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsDead(a), bn = IsDead(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsDead(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsDead(obj)) return;
            EngineLoop.DestroyLater(obj, Time.time + t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsDead(obj)) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
            else obj._destroyed = true;
        }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // For an object that has a parent, this moves its whole root tree, whereas Unity acts
            // only on root objects and warns when given a child.
            go.transform.root.gameObject.MoveToScene(SceneManager.DontDestroyScene);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays) => Clone(original, parent, worldPositionStays, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (IsDead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                var srcGo = original as GameObject ?? ((Component)original).gameObject;
                var map = new Dictionary<Object, Object>();
                var copy = GameObject.CloneTree(srcGo, map);
                var t = copy.transform;
                var src = srcGo.transform;
                if (parent != null)
                {
                    t.SetParent(parent, false);
                    if (worldStays && pos == null) { t.position = src.position; t.rotation = src.rotation; }
                }
                if (pos != null) { t.position = pos.Value; t.rotation = rot.Value; }
                copy.name = srcGo.name + "(Clone)";
                GameObject.WakeTree(copy);
                return map[original];
            }
            if (original is ICloneableAsset ca) return ca.CloneAsset();
            var o = (Object)Activator.CreateInstance(original.GetType(), true);
            ComponentCopier.CopyFields(original, o, null, true);
            o.name = original.name + "(Clone)";
            return o;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type t, bool includeInactive)
        {
            var res = new List<Object>();
            foreach (var go in GameObject.Live)
            {
                if (go.IsAsset || (!includeInactive && !go.activeInHierarchy)) continue;
                if (t.IsInstanceOfType(go)) res.Add(go);
                foreach (var c in go.Components)
                    if (t.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)) res.Add(c);
            }
            return res.ToArray();
        }
    }

    /// Lets stand-in assets (materials, meshes, textures) copy themselves on Instantiate.
    public interface ICloneableAsset { Object CloneAsset(); }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order; public DefaultExecutionOrder(int order) { this.order = order; } }
    /// <summary>
    /// Takes a single type here, while Unity's RequireComponent also has two- and three-type
    /// constructors (m_Type1, m_Type2), so only m_Type0 is ever added by AddComponent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public Type m_Type0; public RequireComponent(Type t) { m_Type0 = t; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }

    static class ComponentCopier
    {
        static readonly Dictionary<Type, FieldInfo[]> Cache = new Dictionary<Type, FieldInfo[]>();
        static readonly Assembly EngineAssembly = typeof(Object).Assembly;

        static FieldInfo[] Fields(Type t)
        {
            lock (Cache)
            {
                if (Cache.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var k = t; k != null && k != typeof(Object); k = k.BaseType)
                    foreach (var fi in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (fi.IsNotSerialized || fi.IsInitOnly) continue;
                        // Engine parts copy all their state; scripts copy what Unity serializes.
                        bool engine = k.Assembly == EngineAssembly;
                        if (!engine && !fi.IsPublic && fi.GetCustomAttribute<SerializeField>() == null) continue;
                        if (!engine && typeof(Delegate).IsAssignableFrom(fi.FieldType)) continue;
                        if (!engine && fi.FieldType.IsGenericType && fi.FieldType.GetGenericTypeDefinition() != typeof(List<>)) continue;
                        list.Add(fi);
                    }
                return Cache[t] = list.ToArray();
            }
        }

        public static void CopyFields(object from, object to, Dictionary<Object, Object> map, bool engineAll)
        {
            foreach (var f in Fields(from.GetType()))
                f.SetValue(to, Remap(f.GetValue(from), map));
        }

        public static object Remap(object v, Dictionary<Object, Object> map)
        {
            // A null map, as passed when Instantiate copies an object that is neither a game
            // object nor a component, returns nested lists and [Serializable] objects as they are,
            // so the clone shares them with the original, whereas Unity's Instantiate gives the
            // clone its own copies.
            if (v == null || map == null) return v;
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : v;
            var t = v.GetType();
            // Unity copies a [Serializable] class of the game's or the engine's by value, not by reference.
            if (t.IsClass && !t.IsArray && t.IsSerializable && !(v is Delegate) && t.Assembly != typeof(object).Assembly && (t.Namespace == null || !t.Namespace.StartsWith("System")))
            {
                var copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
                for (var k = t; k != null && k != typeof(object); k = k.BaseType)
                    foreach (var fi in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!fi.IsNotSerialized && !fi.IsInitOnly) fi.SetValue(copy, Remap(fi.GetValue(v), map));
                return copy;
            }
            // Arrays of primitive elements skip this branch, so the clone shares the original's
            // array, whereas Unity's Instantiate gives the clone an array of its own.
            if (v is Array a && !a.GetType().GetElementType().IsPrimitive)
            {
                var copy = (Array)a.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (var e in l) copy.Add(Remap(e, map));
                return copy;
            }
            return v;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        Transform _transform;
        bool _active = true;
        internal Scene _scene;
        internal bool IsAsset;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _scene = SceneManager.GetActiveScene();
            Live.Add(this);
            _transform = new Transform();
            _transform.Attach(this);
            Components.Add(_transform);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => _transform;
        public Scene scene => _transform.parent != null ? _transform.root.gameObject._scene : _scene;
        public bool activeSelf => _active;
        public bool activeInHierarchy => !_destroyed && !IsAssetTree && _active && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);
        internal bool IsAssetTree => _transform.root.gameObject.IsAsset;

        public void SetActive(bool value)
        {
            if (_active == value || _destroyed) return;
            bool was = activeInHierarchy;
            _active = value;
            if (activeInHierarchy != was) ActiveChanged(activeInHierarchy);
        }

        void ActiveChanged(bool now)
        {
            foreach (var c in Components.ToArray())
                if (c is Behaviour b) { if (now) b.Wake(); else b.Disabled(); }
            foreach (var child in _transform.Children.ToArray())
                if (child.gameObject._active) child.gameObject.ActiveChanged(now);
        }

        internal void ParentChanged(bool wasActive)
        {
            bool now = activeInHierarchy;
            if (now != wasActive && _active) ActiveChanged(now);
        }

        internal void MoveToScene(Scene s) { _scene = s; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(_transform)) return _transform;
                var nt = (Transform)Activator.CreateInstance(type, true);
                _transform.ReplaceWith(nt);
                Components[Components.IndexOf(_transform)] = nt;
                _transform = nt;
                nt.Attach(this);
                return nt;
            }
            // DisallowMultipleComponent is not checked, so a second copy of such a component is
            // added, whereas Unity refuses it and returns null.
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            if (c is Behaviour b && activeInHierarchy) b.Wake();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) { foreach (var c in Components) if (!c._destroyed && t.IsInstanceOfType(c)) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in Components) if (c.GetType().Name == type) return c; return null; }
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => Components.Where(c => !c._destroyed && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type t) => Components.Where(c => !c._destroyed && t.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type t, bool includeInactive) => Walk(this, includeInactive).SelectMany(g => g.GetComponents(t)).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(this, includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        /// <summary>
        /// Looks through inactive objects too, whereas Unity's overload without includeInactive
        /// skips inactive game objects.
        /// </summary>
        public Component GetComponentInParent(Type t) => Up(this).Select(g => g.GetComponent(t)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInParent<T>(bool includeInactive) => Up(this).Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();

        static IEnumerable<GameObject> Walk(GameObject g, bool inactive)
        {
            if (!inactive && !g.activeInHierarchy && !g.IsAssetTree) yield break;
            if (!inactive && g.IsAssetTree && !g._active) yield break;
            yield return g;
            foreach (var c in g._transform.Children.ToArray())
                foreach (var x in Walk(c.gameObject, inactive)) yield return x;
        }
        static IEnumerable<GameObject> Up(GameObject g)
        {
            for (var t = g._transform; t != null; t = t.parent) yield return t.gameObject;
        }

        /// <summary>
        /// Only compares strings here, whereas Unity logs an error for a tag that is not defined in
        /// the project.
        /// </summary>
        public bool CompareTag(string t) => tag == t;

        /// A primitive as Unity makes it: a box mesh of the shape's size (no art), a renderer and the shape's collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var size = type switch { PrimitiveType.Capsule => new Vector3(1, 2, 1), PrimitiveType.Cylinder => new Vector3(1, 2, 1), PrimitiveType.Plane => new Vector3(10, 0, 10), PrimitiveType.Quad => new Vector3(1, 1, 0), _ => Vector3.one };
            var h = size * 0.5f;
            var mesh = new Mesh { name = type.ToString() };
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            mesh.vertices = v;
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }

        internal void DestroyNow()
        {
            if (_destroyed) return;
            foreach (var child in _transform.Children.ToArray()) child.gameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            foreach (var c in Components.ToArray())
                if (c is Behaviour b && wasActive) b.Disabled();
            foreach (var c in Components.ToArray()) c.Destroyed();
            _transform.SetParent(null, false);
            _destroyed = true;
            foreach (var c in Components) c._destroyed = true;
            Live.Remove(this);
        }

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component, Component)>();
            var root = CloneNode(src, null, map, pairs);
            foreach (var (from, to) in pairs) ComponentCopier.CopyFields(from, to, map, true);
            return root;
        }

        static GameObject CloneNode(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var g = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags, _active = src._active, _sleeping = true };
            if (src._transform.GetType() != typeof(Transform)) g.AddComponent(src._transform.GetType());
            map[src] = g;
            map[src._transform] = g._transform;
            pairs.Add((src._transform, g._transform));
            foreach (var c in src.Components)
            {
                if (c is Transform || c._destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.Attach(g);
                g.Components.Add(n);
                map[c] = n;
                pairs.Add((c, n));
            }
            if (parent != null) g._transform.AttachChild(parent);
            foreach (var child in src._transform.Children.ToArray()) CloneNode(child.gameObject, g._transform, map, pairs);
            return g;
        }

        // A clone sleeps while its fields are copied, then wakes as one tree, as Unity's Instantiate does.
        bool _sleeping;
        internal static void WakeTree(GameObject g)
        {
            Rouse(g);
            if (g.activeInHierarchy) g.ActiveChanged(true);
        }
        static void Rouse(GameObject g)
        {
            g._sleeping = false;
            foreach (var c in g._transform.Children) Rouse(c.gameObject);
        }
        internal bool Sleeping => _sleeping;
    }

    public class Component : Object
    {
        [NonSerialized] GameObject _go;
        internal void Attach(GameObject g) { _go = g; }
        public GameObject gameObject => _go;
        public virtual Transform transform => _go?.transform;
        public override string name { get => _go?.name; set { if (_go != null) _go.name = value; } }
        /// <summary>
        /// Read-only in this stub, while Unity's Component.tag can also be set.
        /// </summary>
        public string tag { get => _go.tag; }
        public bool CompareTag(string t) => _go.CompareTag(t);
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(string type) => _go.GetComponent(type);
        public bool TryGetComponent<T>(out T c) => _go.TryGetComponent(out c);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> r) => _go.GetComponentsInChildren(includeInactive, r);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _go.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t) => _go.GetComponentInParent(t);

        internal virtual void Destroyed() { }
        internal void DestroyNow()
        {
            if (_destroyed) return;
            if (this is Transform) { _go.DestroyNow(); return; }
            if (this is Behaviour b && _go.activeInHierarchy) b.Disabled();
            Destroyed();
            _destroyed = true;
            _go.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        [NonSerialized] bool _awoken, _onEnabled;
        [NonSerialized] internal bool _started;
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) { if (value) Wake(); else Disabled(); }
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;

        internal void Wake()
        {
            if (_destroyed || gameObject.Sleeping) return;
            if (!_awoken)
            {
                _awoken = true;
                EngineLoop.Register(this);
                Call("Awake");
                if (_destroyed) return;
            }
            if (_enabled && !_onEnabled && gameObject.activeInHierarchy) { _onEnabled = true; Call("OnEnable"); }
        }
        internal void Disabled()
        {
            if (!_onEnabled) return;
            _onEnabled = false;
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            Call("OnDisable");
        }
        internal override void Destroyed()
        {
            EngineLoop.Unregister(this);
            if (_awoken) Call("OnDestroy");
        }
        internal virtual void Call(string method) => EngineLoop.Invoke(this, method);
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal readonly List<Coroutine> _coroutines = new List<Coroutine>();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Starts the routine even when the behaviour's object is inactive, whereas Unity logs
            // an error and starts nothing in that case.
            if (routine == null) return null;
            var co = new Coroutine(this, routine);
            _coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopAllCoroutines() { foreach (var c in _coroutines.ToArray()) c.Done = true; _coroutines.Clear(); }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        [NonSerialized] Transform _parent;
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;
        public bool hasChanged { get; set; }

        public override Transform transform => this;
        /// <summary>
        /// Read-only in this stub, while Unity's Transform.parent can also be set, which reparents
        /// and keeps the world position.
        /// </summary>
        public Transform parent { get => _parent; }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        public Vector3 localPosition { get => _localPosition; set { _localPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => _localRotation; set { _localRotation = value.normalized; hasChanged = true; } }
        public Vector3 localScale { get => _localScale; set { _localScale = value; hasChanged = true; } }
        /// <summary>
        /// Read-only here, like eulerAngles, forward, up and right below, while Unity lets all of
        /// these be set.
        /// </summary>
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; }

        public Matrix4x4 localToWorldMatrix => _parent == null ? Matrix4x4.TRS(_localPosition, _localRotation, _localScale) : _parent.localToWorldMatrix * Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        public Vector3 forward { get => rotation * Vector3.forward; }
        public Vector3 up { get => rotation * Vector3.up; }
        public Vector3 right { get => rotation * Vector3.right; }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void Rotate(Vector3 euler, Space s) { var q = Quaternion.Euler(euler); if (s == Space.Self) localRotation = _localRotation * q; else rotation = q * rotation; }
        public void Rotate(float x, float y, float z, Space s) => Rotate(new Vector3(x, y, z), s);
        public void Rotate(Vector3 axis, float angle, Space s) { if (s == Space.Self) localRotation = _localRotation * Quaternion.AngleAxis(angle, axis); else rotation = Quaternion.AngleAxis(angle, axis) * rotation; }
        public void LookAt(Vector3 p) => LookAt(p, Vector3.up);
        public void LookAt(Vector3 p, Vector3 up) { var d = p - position; if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, up); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            // Parenting a transform under one of its own descendants is not refused here, whereas
            // Unity rejects it.
            if (p == _parent) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            bool wasActive = gameObject != null && gameObject.activeInHierarchy;
            if (_parent != null) _parent.Children.Remove(this);
            else if (gameObject != null && p != null) { }
            _parent = p;
            if (p != null) p.Children.Add(this);
            else if (gameObject != null && !gameObject.IsAsset) gameObject._scene = SceneManager.GetActiveScene();
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p == null ? Vector3.one : p.lossyScale;
                _localScale = new Vector3(ps.x != 0 ? ws.x / ps.x : ws.x, ps.y != 0 ? ws.y / ps.y : ws.y, ps.z != 0 ? ws.z / ps.z : ws.z);
            }
            gameObject?.ParentChanged(wasActive);
        }
        internal void AttachChild(Transform p) { _parent = p; p.Children.Add(this); }
        internal void ReplaceWith(Transform n)
        {
            n._parent = _parent; n._localPosition = _localPosition; n._localRotation = _localRotation; n._localScale = _localScale;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(this)] = n;
            foreach (var c in Children) { c._parent = n; n.Children.Add(c); }
            Children.Clear();
            _destroyed = true;
        }
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            // Does nothing for a root transform here, whereas Unity also reorders root objects
            // within their scene.
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Mathf.Clamp(i, 0, _parent.Children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                t = part == ".." ? t._parent : t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }
}
