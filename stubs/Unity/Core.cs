// Stand-in for Unity's object model (UnityEngine): Object with its fake null, GameObject, Component,
// Transform hierarchy, Behaviour/MonoBehaviour life cycle, ScriptableObject, Instantiate (deep copy of a
// hierarchy, references inside it pointing at the copies) and the player loop (Time, coroutines).
// No rendering: just enough for the plug-in's own computations to come out right.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        string _name = "";
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public override string ToString() => name + " (" + GetType().Name + ")";

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object ob ? this == ob : o == null && IsNull(this);
        public override int GetHashCode() => id;

        internal virtual void DestroyNow() { destroyed = true; }
        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t)
        {
            if (!o) return;
            PlayerLoop.destroyQueue.Add((o, Time.time + t));
        }
        public static void DestroyImmediate(Object o) { if (o) o.DestroyNow(); }
        public static void DontDestroyOnLoad(Object o) { var g = o as GameObject ?? (o as Component)?.gameObject; if (g) g.persistent = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object => (T)Clone(original, null, pos, rot, false);

        /// Copies an object. A GameObject or Component copies its whole hierarchy; asPrefab keeps the copy
        /// out of the scene (no Awake, no loop), as a registered prefab is.
        internal static Object Clone(Object original, Transform parent, Vector3? pos, Quaternion? rot, bool asPrefab)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject g) return CloneGo(g, parent, pos, rot, asPrefab);
            if (original is Component c)
            {
                var goCopy = CloneGo(c.gameObject, parent, pos, rot, asPrefab);
                return goCopy.components[c.gameObject.components.IndexOf(c)];
            }
            // A copy of a plain Object such as a ScriptableObject is made field for field, so it
            // keeps [NonSerialized] fields and shares every list, array or class instance with the
            // original. Unity copies a ScriptableObject through serialization instead, which gives
            // the copy its own serialized data.
            var copy = (Object)original.MemberwiseClone();
            copy.id = ++nextId;
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static GameObject CloneGo(GameObject src, Transform parent, Vector3? pos, Quaternion? rot, bool asPrefab)
        {
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(src, map);
            root.name = src.name + (asPrefab ? "" : "(Clone)");
            foreach (var kv in map.ToList())
                if (kv.Value is Component comp && !(comp is Transform)) Remap(comp, map);
            if (parent) root.transform.SetParent(parent, false);
            if (pos.HasValue) root.transform.position = pos.Value;
            if (rot.HasValue) root.transform.rotation = rot.Value;
            if (!asPrefab && !(parent && parent.gameObject.isPrefab)) root.Activate();
            return root;
        }
        /// The copy starts as a prefab (out of the scene); CloneGo activates it where it enters the scene.
        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name, true) { layer = src.layer, tag = src.tag, activeSelfField = src.activeSelfField };
            map[src] = dst;
            var st = src.transform; var dt = dst.transform;
            dt.localPosition = st.localPosition; dt.localRotation = st.localRotation; dt.localScale = st.localScale;
            map[st] = dt;
            foreach (var c in src.components)
            {
                if (c is Transform || !c) continue;
                // As Unity does: a new instance (its initialisers run), then the stored fields copied over;
                // readonly and [NonSerialized] fields keep the new instance's values.
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                // Private fields without [SerializeField] are copied as well, and so are fields of
                // types Unity does not serialize, such as dictionaries and delegates. The copy
                // shares those references with the original. Unity copies only serialized fields
                // and leaves the others at the new instance's initialiser values.
                for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsInitOnly && !f.IsNotSerialized) f.SetValue(cc, f.GetValue(c));
                cc.gameObject = dst;
                dst.components.Add(cc);
                map[c] = cc;
            }
            foreach (var ch in st.children.ToList())
            {
                var cg = CopyTree(ch.gameObject, map);
                cg.transform.SetParent(dt, false);
            }
            return dst;
        }
        static void Remap(object target, Dictionary<Object, Object> map)
        {
            for (var t = target.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly) continue;
                    var v = f.GetValue(target);
                    var nv = RemapValue(v, map, 0);
                    if (!ReferenceEquals(v, nv) || f.FieldType.IsValueType) f.SetValue(target, nv);
                }
        }
        static object RemapValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null || depth > 4) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : v;
            var ty = v.GetType();
            if (ty.IsPrimitive || v is string || ty.IsEnum || v is Delegate) return v;
            if (v is Array arr)
            {
                var et = ty.GetElementType();
                // An array of primitives, strings or enums is returned unchanged, so the original
                // and the copy keep sharing one array, and a write through either one shows in
                // both. The same holds past depth 4. Unity gives each instantiated component its
                // own copy of a serialized array.
                if (et.IsPrimitive || et == typeof(string) || et.IsEnum) return v;
                var copy = (Array)arr.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(RemapValue(copy.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (v is IList list && ty.IsGenericType && ty.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(ty);
                foreach (var e in list) copy.Add(RemapValue(e, map, depth + 1));
                return copy;
            }
            if (ty.IsValueType || ty.IsDefined(typeof(SerializableAttribute), false))
            {
                if (ty.Namespace != null && ty.Namespace.StartsWith("System")) return v;
                var copy = ty.IsValueType ? v : CloneShallow(v);
                foreach (var f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var fv = f.GetValue(copy);
                    var nv = RemapValue(fv, map, depth + 1);
                    if (!ReferenceEquals(fv, nv)) f.SetValue(copy, nv);
                }
                return copy;
            }
            return v;
        }
        static readonly MethodInfo mwc = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);
        static object CloneShallow(object v) => mwc.Invoke(v, null);

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type t)
        {
            var res = new List<Object>();
            foreach (var g in GameObject.sceneObjects.ToArray())
            {
                if (!g || !g.activeInHierarchy) continue;
                if (t.IsInstanceOfType(g)) res.Add(g);
                foreach (var c in g.components) if (c && t.IsInstanceOfType(c)) res.Add(c);
            }
            return res.ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var so = (ScriptableObject)Activator.CreateInstance(t, true);
            // Only Awake runs here. Unity also calls OnEnable on a newly created ScriptableObject.
            so.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null)?.Invoke(so, null);
            return so;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> sceneObjects = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;
        /// True for assets and registered prefabs: out of the scene, their behaviours never run.
        internal bool isPrefab;
        /// Kept when the scene is cleared (DontDestroyOnLoad).
        internal bool persistent;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }
        public GameObject(string name) : this(name, false) { }
        internal GameObject(string name, bool prefab)
        {
            this.name = name;
            isPrefab = prefab;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            if (!prefab) sceneObjects.Add(this);
        }

        public bool activeInHierarchy => activeSelfField && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool InScene => !isPrefab && !destroyed;

        public void SetActive(bool v)
        {
            if (activeSelfField == v) return;
            bool was = activeInHierarchy;
            activeSelfField = v;
            if (!InScene) return;
            if (!was && activeInHierarchy) Activate();
            else if (was && !activeInHierarchy) foreach (var b in GetComponentsInChildren<Behaviour>(true)) b.Disabled();
        }
        /// Runs Awake/OnEnable down the hierarchy for what is active (a clone entering the scene).
        internal void Activate()
        {
            if (isPrefab) { MarkScene(); }
            if (!activeInHierarchy) return;
            foreach (var c in components.ToArray()) c.Wake();
            foreach (var ch in transform.children.ToArray()) ch.gameObject.Activate();
        }
        void MarkScene()
        {
            isPrefab = false;
            if (!sceneObjects.Contains(this)) sceneObjects.Add(this);
            foreach (var ch in transform.children) ch.gameObject.MarkScene();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            components.Add(c);
            foreach (var req in t.GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>())
                foreach (var rt in req.types) if (rt != null && !GetComponent(rt)) AddComponent(rt);
            if (InScene && activeInHierarchy) c.Wake();
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => c && t.IsInstanceOfType(c));
        public Component GetComponent(string typeName) => components.FirstOrDefault(c => c && c.GetType().Name == typeName);
        public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var res = new List<T>();
            Collect(this, includeInactive, res);
            return res.ToArray();
        }
        static void Collect<T>(GameObject g, bool inactive, List<T> res)
        {
            if (!inactive && !g.activeSelfField) return;
            foreach (var c in g.components) if (c && c is T t) res.Add(t);
            foreach (var ch in g.transform.children) Collect(ch.gameObject, inactive, res);
        }
        /// <summary>
        /// Only the whole name is matched here. Unity also reads a name that contains '/' as a path
        /// down the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => sceneObjects.FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            g.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: g.AddComponent<CapsuleCollider>(); break;
                default: g.AddComponent<BoxCollider>(); break;
            }
            return g;
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var ch in transform.children.ToArray()) ch.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            destroyed = true;
            transform.destroyed = true;
            transform.SetParent(null, false);
            sceneObjects.Remove(this);
        }
    }

    /// <summary>
    /// Only Sphere and Capsule exist here. Unity's enum also has Cylinder, Cube, Plane and Quad.
    /// </summary>
    public enum PrimitiveType { Sphere, Capsule }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        /// <summary>
        /// No constructor is declared, so only the named form, for example
        /// [RequireComponent(m_Type0 = typeof(X))], compiles here. Unity's attribute also takes one
        /// to three types as constructor arguments.
        /// </summary>
        public Type m_Type0, m_Type1, m_Type2;
        internal Type[] types => new[] { m_Type0, m_Type1, m_Type2 };
    }
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute { public int order; public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal bool awoken, started, enabledCalled;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject ? gameObject.name : base.name; set { if (gameObject) gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool inactive) => gameObject.GetComponentInChildren<T>(inactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool inactive) => gameObject.GetComponentsInChildren<T>(inactive);

        /// Awake (once) then OnEnable, when the component is live in the scene.
        internal virtual void Wake()
        {
            if (!awoken) { awoken = true; Call("Awake"); if (destroyed) return; }
            if (this is Behaviour b && b.enabled && !enabledCalled) { enabledCalled = true; Call("OnEnable"); PlayerLoop.Register(b); }
        }
        internal void Call(string method)
        {
            var m = PlayerLoop.Find(GetType(), method);
            if (m == null) return;
            try { if (m.Invoke(this, null) is IEnumerator e && this is MonoBehaviour mb) mb.StartCoroutine(e); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            (this as Behaviour)?.Disabled();
            if (awoken) Call("OnDestroy");
            destroyed = true;
            if (gameObject) gameObject.components.Remove(this);
        }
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
                if (!gameObject || !gameObject.InScene || !gameObject.activeInHierarchy) return;
                if (value) Wake(); else Disabled();
            }
        }
        internal void Disabled() { if (enabledCalled) { enabledCalled = false; Call("OnDisable"); } }
        public bool isActiveAndEnabled => enabled && gameObject && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new List<Coroutine>();
        /// <summary>
        /// The coroutine starts even when the GameObject is inactive. Unity refuses in that case,
        /// logging an error, and does not run the routine.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator e)
        {
            var c = new Coroutine { owner = this };
            c.stack.Push(e);
            routines.Add(c);
            c.Step();
            return c;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float s) { seconds = s; } }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float waitUntil = -1f;
        internal Coroutine waitFor;
        internal bool done;
        internal void Step()
        {
            if (done) return;
            if (waitFor != null && !waitFor.done) return;
            if (Time.time < waitUntil) return;
            waitFor = null; waitUntil = -1f;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); more = false; stack.Clear(); }
                if (!more) { stack.Pop(); continue; }
                var y = top.Current;
                if (y is WaitForSeconds w) { waitUntil = Time.time + w.seconds; return; }
                if (y is Coroutine c) { waitFor = c; return; }
                if (y is IEnumerator inner) { stack.Push(inner); continue; }
                return;
            }
            done = true;
            owner.routines.Remove(this);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static float fixedTime => time;
        public static int frameCount { get; internal set; }
    }

    /// The game loop: the host calls Step once a frame. FixedUpdate, Update, coroutines, LateUpdate,
    /// then pending destroys, each behaviour in its execution order.
    public static class PlayerLoop
    {
        internal static readonly List<(Object o, float at)> destroyQueue = new List<(Object, float)>();
        static readonly List<Behaviour> live = new List<Behaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Find(Type t, string name)
        {
            if (methods.TryGetValue((t, name), out var m)) return m;
            for (var ty = t; ty != null && m == null; ty = ty.BaseType)
                m = ty.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(t, name)] = m;
        }
        internal static void Register(Behaviour b) { if (!live.Contains(b)) live.Add(b); }
        static int Order(Behaviour b) => ((DefaultExecutionOrder)Attribute.GetCustomAttribute(b.GetType(), typeof(DefaultExecutionOrder)))?.order ?? 0;

        /// Advances the game by dt seconds (one fixed step and one frame).
        public static void Step(float dt = 1f / 60f)
        {
            // Exactly one FixedUpdate runs per Step, and fixedDeltaTime is overwritten with dt, so
            // any value a caller sets on it is lost. Unity runs FixedUpdate as many times per
            // frame as fixedDeltaTime fits into the elapsed time, which can be zero or several.
            Time.deltaTime = dt; Time.fixedDeltaTime = dt;
            live.RemoveAll(b => !b);
            var now = live.Where(b => b.isActiveAndEnabled).OrderBy(Order).ToList();
            foreach (var b in now) if (b && !b.started && b.isActiveAndEnabled) { b.started = true; b.Call("Start"); }
            foreach (var b in now) if (b && b.isActiveAndEnabled) b.Call("FixedUpdate");
            Time.time += dt; Time.frameCount++;
            foreach (var b in now) if (b && b.isActiveAndEnabled) b.Call("Update");
            // Coroutines advance only while their behaviour is active and enabled. Disabling the
            // behaviour pauses them, and deactivating the GameObject pauses them too, with both
            // resuming once it is live again. In Unity, disabling a MonoBehaviour leaves its
            // coroutines running, while deactivating its GameObject stops them for good.
            foreach (var b in now)
                if (b is MonoBehaviour mb && mb && mb.isActiveAndEnabled)
                    foreach (var c in mb.routines.ToArray()) c.Step();
            foreach (var b in now) if (b && b.isActiveAndEnabled) b.Call("LateUpdate");
            foreach (var d in destroyQueue.ToArray())
                if (d.at <= Time.time) { destroyQueue.Remove(d); if (d.o) d.o.DestroyNow(); }
        }
        /// Clears the scene: every scene object is destroyed and the clock restarts.
        public static void Reset()
        {
            foreach (var g in GameObject.sceneObjects.ToArray()) if (g && !g.transform.parent && !g.persistent) g.DestroyNow();
            GameObject.sceneObjects.RemoveAll(g => !g); live.RemoveAll(b => !b); destroyQueue.Clear();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            if (_parent) _parent.children.Remove(this);
            _parent = p ? p : null;
            if (_parent) _parent.children.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; var ps = _parent ? _parent.lossyScale : Vector3.one; localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z)); }
            if (gameObject && _parent && gameObject.isPrefab && !_parent.gameObject.isPrefab) gameObject.Activate();
        }
        static float Div(float a, float b) => Mathf.Abs(b) < 1e-9f ? 0f : a / b;
        public bool IsChildOf(Transform p) { for (var t = this; t; t = t._parent) if (t == p) return true; return false; }

        public Vector3 position
        {
            get => _parent ? _parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = _parent ? _parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => _parent ? _parent.rotation * localRotation : localRotation;
            set => localRotation = _parent ? Quaternion.Inverse(_parent.rotation) * value : value;
        }
        public Vector3 lossyScale => _parent ? Vector3.Scale(_parent.lossyScale, localScale) : localScale;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        /// <summary>
        /// Each level applies its scale, then its rotation, then its position to a vector. Unity
        /// composes full matrices, so under a non-uniform scale on a rotated ancestor Unity's
        /// result can shear and differ from this one.
        /// </summary>
        public Vector3 TransformPoint(Vector3 v) => position + rotation * Vector3.Scale(lossyScale, v);
        public Vector3 InverseTransformPoint(Vector3 w)
        {
            var s = lossyScale; var l = Quaternion.Inverse(rotation) * (w - position);
            return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
        }
        public Vector3 TransformDirection(Vector3 v) => rotation * v;
        public Transform Find(string path)
        {
            Transform cur = this;
            foreach (var part in path.Split('/'))
            {
                cur = cur.children.FirstOrDefault(c => c.name == part);
                if (!cur) return null;
            }
            return cur;
        }
        internal override void DestroyNow() { if (gameObject && !gameObject.destroyed) gameObject.DestroyNow(); else base.DestroyNow(); }
    }
}
