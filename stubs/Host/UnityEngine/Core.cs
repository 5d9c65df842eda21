// Stand-in for the host engine's object model (Object, GameObject, Component, Transform, Behaviour, MonoBehaviour,
// Coroutine, Time, Application, Debug). A GameObject keeps its components; AddComponent creates one and runs its
// Awake/OnEnable; Transform keeps a parent/child hierarchy with world position/rotation/scale computed from it.
// Nothing renders and no frames run by themselves: the program that loads the plug-in calls Loop.Step() to run one
// frame (Start, Update, LateUpdate, coroutines) and Loop.Invoke* timers. No engine is rebuilt here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId = 1;
        readonly int id = nextId++;
        internal bool destroyed;
        internal bool dying; // being destroyed: still itself (though no longer active) in its own OnDisable/OnDestroy
        string objName;
        public virtual string name { get => objName; set => objName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => (name ?? "") + " (" + GetType().FullName + ")";

        internal virtual void OnDestroyed() { }

        public static void Destroy(Object o) { if (o && !o.dying) { o.dying = true; o.OnDestroyed(); o.destroyed = true; } }
        public static void Destroy(Object o, float t) => Loop.After(t, () => Destroy(o));
        public static void DestroyImmediate(Object o) => Destroy(o);
        public static void DestroyImmediate(Object o, bool allowDestroyingAssets) => Destroy(o);
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var o = (T)Clone(original, null);
            var t = o is GameObject g ? g.transform : (o as Component)?.transform;
            t?.SetPositionAndRotation(position, rotation);
            return o;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var o = Instantiate(original, position, rotation);
            (o is GameObject g ? g.transform : (o as Component)?.transform)?.SetParent(parent, true);
            return o;
        }
        public static Object Instantiate(Object original) => Clone(original, null);

        // A copy of a GameObject copies its hierarchy and each component's fields; other objects are copied field by field.
        static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject g) { var c = GameObject.CloneTree(g, parent); return c; }
            if (original is Component comp) { var go = GameObject.CloneTree(comp.gameObject, parent); return go.GetComponent(comp.GetType()); }
            var copy = (Object)CopyFields(original, (Object)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(original.GetType()));
            copy.destroyed = false;
            return copy;
        }

        internal static object CopyFields(object from, object to)
        {
            for (var t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, f.GetValue(from));
            return to;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => GameObject.all.Where(g => g && (includeInactive || g.activeInHierarchy)).SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
        public static Object[] FindObjectsOfType(Type type)
            => GameObject.all.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components).Where(c => c && type.IsInstanceOfType(c)).ToArray<Object>();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
            AddComponent<Transform>();
        }
        public GameObject(string name, params Type[] types) : this(name)
        {
            foreach (var t in types)
            {
                // A RectTransform named here takes the place of the plain Transform, as in the engine.
                if (typeof(Transform).IsAssignableFrom(t) && t != typeof(Transform))
                {
                    var rt = (Transform)Activator.CreateInstance(t, true);
                    rt.go = this;
                    components[0] = rt;
                }
                else AddComponent(t);
            }
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && !dying && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }
        public SceneManagement.Scene scene => default;

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (transform.parent == null || transform.parent.gameObject.activeInHierarchy) Propagate(this, value);
        }

        // The objects below that follow this one's state: a component that never woke (added while inactive) wakes now.
        static void Propagate(GameObject g, bool value)
        {
            foreach (var c in g.components.ToArray())
                if (c is MonoBehaviour mb && value && !mb.awoken) mb.RunAwake();
                else if (c is Behaviour b && b.enabled) { if (value) b.RunEnable(); else b.Call("OnDisable"); }
            foreach (var child in g.transform.children.ToArray()) if (child.gameObject.active) Propagate(child.gameObject, value);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) && components.Count > 0) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            // As in the engine, a particle system comes with its renderer.
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent<ParticleSystemRenderer>();
            if (c is MonoBehaviour mb && activeInHierarchy) mb.RunAwake();
            return c;
        }

        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => components.FirstOrDefault(c => c && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in components.OfType<MonoBehaviour>().ToArray()) c.Call(method, value);
        }

        public static GameObject Find(string name) => all.FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);
        public static GameObject FindWithTag(string tag) => all.FirstOrDefault(g => g && g.activeInHierarchy && g.tag == tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => all.Where(g => g && g.activeInHierarchy && g.tag == tag).ToArray();

        // A primitive is a GameObject with its mesh filter, renderer and collider, as the engine makes it.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = Builtin(type);
            g.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane: case PrimitiveType.Quad: g.AddComponent<MeshCollider>(); break;
                default: g.AddComponent<BoxCollider>(); break;
            }
            return g;
        }

        // The primitives' built-in meshes, shared by every primitive of the type and kept: here each is the box the shape
        // fills (a unit sphere or cube, a capsule or cylinder two tall, a plane ten wide, a unit quad), two triangles a side.
        static readonly Dictionary<PrimitiveType, Mesh> builtin = new Dictionary<PrimitiveType, Mesh>();

        static Mesh Builtin(PrimitiveType type)
        {
            if (builtin.TryGetValue(type, out var mesh)) return mesh;
            var e = type == PrimitiveType.Plane ? new Vector3(5f, 0f, 5f) : type == PrimitiveType.Quad ? new Vector3(0.5f, 0.5f, 0f)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(0.5f, 1f, 0.5f) : new Vector3(0.5f, 0.5f, 0.5f);
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
            mesh = new Mesh { name = type.ToString(), vertices = corners,
                triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 } };
            mesh.RecalculateBounds();
            mesh.RecalculateNormals();
            return builtin[type] = mesh;
        }

        internal override void OnDestroyed()
        {
            // An active object's enabled behaviours, its children's too, get OnDisable before they are destroyed.
            if (active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy)) Propagate(this, false);
            foreach (var c in components.ToArray()) if (!c.destroyed) Destroy(c);
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null);
            all.RemoveAll(g => ReferenceEquals(g, this));
        }

        // As in the engine, a copy's references to objects inside the copied hierarchy (fields, arrays, lists) point at
        // their copies; then the copies wake, children first.
        internal static GameObject CloneTree(GameObject src, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var order = new List<GameObject>();
            var g = CopyTree(src, parent, map, order);
            foreach (var copy in map.Values.OfType<Component>().Where(c => !(c is Transform)).ToArray()) Remap(copy, map);
            foreach (var o in order)
                foreach (var mb in o.components.OfType<MonoBehaviour>().ToArray()) if (o.activeInHierarchy) mb.RunAwake();
            return g;
        }

        static void Remap(Component copy, Dictionary<object, object> map)
        {
            for (var t = copy.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(copy);
                    if (v is Object o) { if (map.TryGetValue(o, out var to)) f.SetValue(copy, to); }
                    else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()) && a.Cast<object>().Any(e => e != null && map.ContainsKey(e)))
                    {
                        var b = (Array)a.Clone();
                        for (int i = 0; i < b.Length; i++) if (b.GetValue(i) is object e && map.TryGetValue(e, out var to)) b.SetValue(to, i);
                        f.SetValue(copy, b);
                    }
                    else if (v is System.Collections.IList l && !(v is Array) && v.GetType().IsGenericType && typeof(Object).IsAssignableFrom(v.GetType().GetGenericArguments()[0])
                             && l.Cast<object>().Any(e => e != null && map.ContainsKey(e)))
                    {
                        var m = (System.Collections.IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in l) m.Add(e != null && map.TryGetValue(e, out var to) ? to : e);
                        f.SetValue(copy, m);
                    }
                }
        }

        static GameObject CopyTree(GameObject src, Transform parent, Dictionary<object, object> map, List<GameObject> order)
        {
            // A copy of a RectTransform's object keeps a RectTransform, with its anchors, pivot and size.
            var g = src.transform is RectTransform ? new GameObject(src.name, typeof(RectTransform)) : new GameObject(src.name);
            g.layer = src.layer; g.tag = src.tag; g.active = src.active;
            map[src] = g;
            map[src.transform] = g.transform;
            var t = g.transform;
            if (src.transform is RectTransform sr && t is RectTransform cr)
            { cr.anchorMin = sr.anchorMin; cr.anchorMax = sr.anchorMax; cr.pivot = sr.pivot; cr.sizeDelta = sr.sizeDelta; cr.anchoredPosition = sr.anchoredPosition; }
            t.SetParent(parent, false);
            t.localPosition = src.transform.localPosition;
            t.localRotation = src.transform.localRotation;
            t.localScale = src.transform.localScale;
            foreach (var c in src.components.Skip(1))
            {
                var copy = (Component)CopyFields(c, (Component)Activator.CreateInstance(c.GetType(), true));
                copy.destroyed = false;
                copy.go = g;
                if (copy is MonoBehaviour mb) mb.awoken = mb.started = false;
                copy.OnCloned();
                g.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.children.ToArray()) CopyTree(child.gameObject, t, map, order);
            order.Add(g);
            return g;
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name; set { if (go != null) go.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.CompareTag(t);

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => go.SendMessage(method, value, options);

        // Runs on a component copied by Instantiate, after its fields are copied: a component that keeps its values in
        // an object of its own gives the copy its own object here.
        internal virtual void OnCloned() { }

        internal override void OnDestroyed()
        {
            if (this is Transform) { if (!go.destroyed) Destroy(go); return; }
            if (this is Behaviour b && b.enabled && go.activeInHierarchy) b.Call("OnDisable");
            if (this is MonoBehaviour mb) mb.Call("OnDestroy");
            // By reference: a destroyed object compares equal to every other destroyed one.
            go?.components.RemoveAll(c => ReferenceEquals(c, this));
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (go != null && go.activeInHierarchy) { if (value) RunEnable(); else Call("OnDisable"); }
            }
        }
        public bool isActiveAndEnabled => isEnabled && go != null && go.activeInHierarchy;

        internal virtual void RunEnable() => Call("OnEnable");

        // Runs the engine message `method` (Awake, Start, Update, OnEnable ...) if the component declares it.
        internal object Call(string method, object arg = null)
        {
            for (var t = GetType(); t != null && t != typeof(Behaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (m == null) continue;
                var ps = m.GetParameters();
                return m.Invoke(this, ps.Length == 0 ? null : new[] { arg });
            }
            return null;
        }
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly MonoBehaviour owner;
        internal float waitUntil;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitUntil : IEnumerator
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public object Current => null;
        public bool MoveNext() => !predicate();
        public void Reset() { }
    }
    public sealed class WaitWhile : IEnumerator
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public object Current => null;
        public bool MoveNext() => predicate();
        public void Reset() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        internal void RunAwake()
        {
            if (awoken) return;
            awoken = true;
            Call("Awake");
            if (enabled && go.activeInHierarchy) RunEnable();
            Loop.behaviours.Add(this);
        }
        internal override void RunEnable() { if (awoken) Call("OnEnable"); }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            Loop.coroutines.Add(c);
            Loop.Advance(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Loop.coroutines) if (c.stack.Contains(routine)) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in Loop.coroutines) if (c.owner == this) c.done = true; }

        public void Invoke(string method, float time) => Loop.After(time, () => { if (this) Call(method); });
        public void InvokeRepeating(string method, float time, float repeatRate)
            => Loop.After(time, () => { if (!this || !Loop.repeating.Contains((this, method))) return; Call(method); InvokeRepeatingNext(method, repeatRate); }, (this, method));
        void InvokeRepeatingNext(string method, float rate) => InvokeRepeating(method, rate, rate);
        public void CancelInvoke() { Loop.repeating.RemoveWhere(r => r.Item1 == this); Loop.timers.RemoveAll(t => t.owner.Item1 == this); }
        public void CancelInvoke(string method) { Loop.repeating.Remove((this, method)); Loop.timers.RemoveAll(t => t.owner == (this, method)); }
        public bool IsInvoking(string method) => Loop.timers.Any(t => t.owner == (this, method));

        public static void print(object message) => Debug.Log(message);
    }

    // What the engine's player loop does, run by hand: Loop.Step(dt) advances the clock by one frame.
    public static class Loop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(float at, Action run, (MonoBehaviour, string) owner)> timers = new List<(float, Action, (MonoBehaviour, string))>();
        internal static readonly HashSet<(MonoBehaviour, string)> repeating = new HashSet<(MonoBehaviour, string)>();

        internal static void After(float seconds, Action run, (MonoBehaviour, string) owner = default)
        {
            if (owner.Item1 != null) repeating.Add(owner);
            timers.Add((Time.time + seconds, run, owner));
        }

        static double clock;

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.fixedDeltaTime = deltaTime; // one fixed step a frame: FixedUpdate's step is the frame's
            Time.unscaledDeltaTime = deltaTime;
            clock += deltaTime * Time.timeScale; // the engine keeps its clock in double and hands out floats
            Time.time = (float)clock;
            Time.fixedTime = Time.time;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            behaviours.RemoveAll(b => !b);
            foreach (var b in behaviours.ToArray())
                if (b && b.isActiveAndEnabled && !b.started) { b.started = true; if (b.Call("Start") is IEnumerator co) b.StartCoroutine(co); } // a Start that yields runs as a coroutine
            foreach (var m in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var b in behaviours.ToArray())
                    if (b && b.isActiveAndEnabled && b.started) b.Call(m);
            GUI.BeginPass();
            foreach (var b in behaviours.ToArray())
                if (b && b.isActiveAndEnabled && b.started) b.Call("OnGUI");
            GUI.EndPass();
            foreach (var t in timers.Where(t => t.at <= Time.time).ToArray()) { timers.Remove(t); if (t.owner.Item1 == null || repeating.Contains(t.owner)) t.run(); }
            foreach (var c in coroutines.ToArray()) Advance(c);
            coroutines.RemoveAll(c => c.done);
            // A key press counts as down for the one frame it came before.
            Input.NextFrame();
        }

        internal static void Advance(Coroutine c)
        {
            if (c.done || !c.owner || Time.unscaledTime < c.waitUntil) { if (!c.owner) c.done = true; return; }
            while (c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                bool more;
                // As in the engine, a coroutine that throws is logged and ends; the frame goes on.
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.stack.Clear(); break; }
                if (!more) { c.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: c.waitUntil = Time.unscaledTime + w.seconds; return;
                    case WaitForSecondsRealtime w: c.waitUntil = Time.unscaledTime + w.seconds; return;
                    case IEnumerator inner: c.stack.Push(inner); continue;
                    case Coroutine other: if (!other.done) c.stack.Push(Until(other)); return;
                    default: return;
                }
            }
            c.done = true;
        }

        static IEnumerator Until(Coroutine other) { while (!other.done) yield return null; }
    }

    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        internal IEnumerable<Transform> Walk() { yield return this; foreach (var c in children.ToArray()) foreach (var d in c.Walk()) yield return d; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scl = lossyScale; Quaternion rot = rotation;
            parentT?.children.RemoveAll(c => ReferenceEquals(c, this));
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScl = new Vector3(Div(scl.x, ps.x), Div(scl.y, ps.y), Div(scl.z, ps.z));
            }
        }
        static float Div(float a, float b) => Math.Abs(b) < 1e-12f ? a : a / b;

        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.FindIndex(c => ReferenceEquals(c, this));
        public void SetSiblingIndex(int i) { if (parentT == null) return; parentT.children.RemoveAll(c => ReferenceEquals(c, this)); parentT.children.Insert(Math.Clamp(i, 0, parentT.children.Count), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public void DetachChildren() { foreach (var c in children.ToArray()) c.SetParent(null); }

        // Find takes a child's name, or a path of names separated by '/'.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public Transform FindChild(string path) => Find(path);

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentT == null ? localPos : parentT.TransformPoint(localPos);
            set => localPos = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRot : parentT.rotation * localRot;
            set => localRot = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPos = p; localRot = r; }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var v = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Vector3 InverseTransformVector(Vector3 v) { var s = lossyScale; var r = Quaternion.Inverse(rotation) * v; return new Vector3(Div(r.x, s.x), Div(r.y, s.y), Div(r.z, s.z)); }

        public void Translate(Vector3 d) => Translate(d, Space.Self);
        public void Translate(Vector3 d, Space space) => position += space == Space.Self ? TransformDirection(d) : d;
        public void Rotate(Vector3 euler) => Rotate(euler, Space.Self);
        public void Rotate(Vector3 euler, Space space)
        {
            var q = Quaternion.Euler(euler);
            if (space == Space.Self) localRot = localRot * q; else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(float x, float y, float z, Space space) => Rotate(new Vector3(x, y, z), space);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space space) => Rotate((Quaternion.AngleAxis(angle, axis)).eulerAngles, space);
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 worldUp) { var d = target - position; if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp); }
        public void LookAt(Transform target) => LookAt(target.position);
        public bool hasChanged { get; set; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
        public static string dataPath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "Game_Data");
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "persistent");
        public static string version { get; set; } = "1.0";
        public static bool isFocused { get; set; } = true;
        public static bool isPlaying => true;
        public static bool isBatchMode => true;
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static readonly List<string> openedUrls = new List<string>();
        public static void OpenURL(string url) => openedUrls.Add(url);

        // The game closing: asks wantsToQuit's handlers, then fires quitting.
        public static void Quit()
        {
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(f => !f())) return;
            quitting?.Invoke();
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogFormat(string format, params object[] args) => Console.WriteLine(format, args);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float duration = 0f) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float duration = 0f) { }
    }
}
