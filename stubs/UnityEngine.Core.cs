// Stand-in for Unity's scene core (UnityEngine.CoreModule): Object, GameObject, Component,
// Transform, Behaviour and MonoBehaviour with their lifecycle, coroutines, Time, and the frame
// loop (EngineLoop.Step) that the host calls in place of the engine's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public enum Space { World, Self }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    /// <summary>AddComponent adds the named components first when the object lacks them, as the engine does.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) { m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
            : this(requiredComponent, requiredComponent2) { m_Type2 = requiredComponent3; }
        internal IEnumerable<Type> Types => new[] { m_Type0, m_Type1, m_Type2 }.Where(t => t != null);
    }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        string objName = "";

        public virtual string name { get => objName; set => objName = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object other ? this == other : o is null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>Destroyed at the end of the frame, or after t seconds.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.destroyed) return;
            EngineLoop.ScheduleDestroy(obj, Time.time + Math.Max(0f, t));
        }
        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.DestroyNow();
        }
        /// <summary>
        /// This stub's body is empty, so the call has no effect; Unity marks the object so that it
        /// survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        internal virtual void DestroyNow() { destroyed = true; EngineLoop.Forget(this); }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = Clone(original, parent);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) t.SetPositionAndRotation(position, rotation);
            return (T)copy;
        }

        static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject go) return go.CloneTree(parent);
            if (original is Component c)
            {
                var g = c.gameObject.CloneTree(parent);
                return g.GetComponents<Component>().First(x => x.GetType() == c.GetType());
            }
            var o = original.CopyAsset();
            o.name = original.name + "(Clone)";
            o.destroyed = false;
            EngineLoop.Track(o);
            return o;
        }

        /// <summary>A copy of the fields under a new instance id.</summary>
        internal object MemberwiseCloneObject()
        {
            var o = (Object)MemberwiseClone();
            o.id = ++nextId;
            return o;
        }

        /// <summary>The copy Instantiate makes of an object that is neither a GameObject nor a component;
        /// types with inner tables or buffers copy them so the copy does not share them.</summary>
        internal virtual Object CopyAsset() => (Object)MemberwiseCloneObject();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static Object FindObjectOfType(Type type) => EngineLoop.Live(type, false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => EngineLoop.Live(typeof(T), false).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => EngineLoop.Live(type, false).ToArray();
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { EngineLoop.Track(this); }
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance here, unlike Unity's CreateInstance,
        /// which calls both when it creates a ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineLoop.Live(typeof(T), true).Cast<T>().ToArray();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>
        /// These methods write to standard output and standard error with a text prefix, unlike
        /// Unity, which sends them to its console and log file with the calling stack trace.
        /// </summary>
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("Warning: " + m);
        public static void LogError(object m) => Console.Error.WriteLine("Error: " + m);
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        bool activeSelfFlag = true;

        public int layer;
        /// <summary>
        /// Any string can be assigned as a tag in this stub, and CompareTag is a plain string
        /// comparison; Unity accepts only tags defined in the project and throws when an undefined
        /// tag is assigned.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var tt = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            var tr = (Transform)Activator.CreateInstance(tt);
            tr.Attach(this);
            this.components.Add(tr);
            EngineLoop.Track(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => !destroyed && activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            bool was = activeInHierarchy;
            activeSelfFlag = value;
            if (was != activeInHierarchy) EngineLoop.ActivationChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Runs Awake and OnEnable at once when the object is active, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (var t in req.Types)
                    if (!typeof(Transform).IsAssignableFrom(t) && GetComponent(t) == null) AddComponent(t);
            var c = (Component)Activator.CreateInstance(type);
            c.Attach(this);
            components.Add(c);
            EngineLoop.Added(c);
            return c;
        }

        internal void RemoveComponent(Component c) => components.Remove(c);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null && !(c is Object o && o == null); }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        /// <summary>
        /// This walk also searches inactive parents; Unity's GetComponentInParent skips components
        /// on inactive game objects by default.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        static void Collect<T>(Transform t, bool inactive, List<T> into)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            into.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform ch in t.Children) Collect(ch, inactive, into);
        }

        public static GameObject Find(string name) =>
            EngineLoop.Live(typeof(GameObject), false).Cast<GameObject>().FirstOrDefault(g => g.name == name);

        /// <summary>A named object with a renderer and a collider of the primitive's shape.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().mesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Standard"));
            // The mesh is an empty named Mesh with no shape, and colliders differ from Unity's:
            // Cylinder gets a BoxCollider here where Unity uses a CapsuleCollider, and Plane and
            // Quad get flattened BoxColliders where Unity uses MeshColliders.
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane: go.AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f); break;
                case PrimitiveType.Quad: go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform ch in transform.Children.ToList()) ch.gameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            var t = transform;
            foreach (var c in components.Skip(1).ToList())
                if (!c.destroyed) c.Teardown(wasActive);
            t.Detach();
            t.Teardown(wasActive);
            base.DestroyNow();
        }

        /// <summary>Copies this object and its children with their components; references inside the copied
        /// tree point at the copies, others stay.</summary>
        internal GameObject CloneTree(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyShell(this, parent, map);
            foreach (var kv in map)
                if (kv.Value is Component c) Remap(c, map);
            EngineLoop.ActivateTree(copy);
            return copy;
        }

        static GameObject CopyShell(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(parent == null && map.Count == 0 ? src.name + "(Clone)" : src.name, src.transform.GetType());
            g.layer = src.layer;
            g.tag = src.tag;
            g.activeSelfFlag = src.activeSelfFlag;
            map[src] = g;
            map[src.transform] = g.transform;
            src.transform.CopyLocalTo(g.transform);
            g.transform.SetParent(parent, false);
            if (map.Count == 2 && parent == null) { g.transform.position = src.transform.position; g.transform.rotation = src.transform.rotation; }
            foreach (var c in src.components.Skip(1))
            {
                if (c.destroyed) continue;
                var cc = (Component)c.MemberwiseCloneObject();
                cc.ResetForCopy();
                cc.Attach(g);
                g.components.Add(cc);
                if (cc is Behaviour b) EngineLoop.Register(b);
                map[c] = cc;
            }
            foreach (Transform ch in src.transform.Children) CopyShell(ch.gameObject, g.transform, map);
            return g;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsArray && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                    {
                        // Arrays of references (bones, materials) are copied, with members of the tree mapped.
                        if (!(f.GetValue(c) is Array arr)) continue;
                        var copy = (Array)arr.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var ne)) copy.SetValue(ne, i);
                        f.SetValue(c, copy);
                        continue;
                    }
                    if (!typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                    if (f.GetValue(c) is Object o && map.TryGetValue(o, out var n)) f.SetValue(c, n);
                }
        }
    }

    public class Component : Object
    {
        GameObject owner;

        internal void Attach(GameObject g) { owner = g; EngineLoop.Track(this); }
        internal virtual void ResetForCopy() { destroyed = false; }

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string t) => owner.CompareTag(t);

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type t) => owner.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => owner.TryGetComponent(out c);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        /// <summary>Removes the component (OnDisable, OnDestroy); a Transform takes its object with it.</summary>
        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole game object; Unity refuses to destroy
            // a Transform and logs an error telling the caller to destroy the game object instead.
            if (this is Transform) { owner.DestroyNow(); return; }
            Teardown(owner.activeInHierarchy);
        }

        internal void Teardown(bool wasActive)
        {
            if (this is Behaviour b && wasActive && b.enabled && b.awoken) EngineLoop.Message(this, "OnDisable");
            if (this is MonoBehaviour mb) { mb.StopAllCoroutines(); if (mb.awoken) EngineLoop.Message(this, "OnDestroy"); }
            owner.RemoveComponent(this);
            destroyed = true;
            EngineLoop.Forget(this);
        }
    }

    public class Behaviour : Component
    {
        bool enabledFlag = true;
        internal bool awoken, started;

        internal override void ResetForCopy() { base.ResetForCopy(); awoken = false; started = false; }

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (!destroyed && gameObject != null && gameObject.activeInHierarchy && awoken)
                    EngineLoop.Message(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledFlag && !destroyed && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitForEndOfFrame : YieldInstruction { }

    public class WaitUntil : YieldInstruction
    {
        internal readonly Func<bool> done;
        public WaitUntil(Func<bool> done) { this.done = done; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float resumeAt;
        internal Coroutine waitFor;
        internal Func<bool> until;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; stack.Push(routine); }

        /// <summary>Runs until the next wait; nested IEnumerators run inside this one.</summary>
        internal void Step()
        {
            waitFor = null;
            until = null;
            while (!done && stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSeconds w: resumeAt = Time.time + w.seconds; return;
                    case Coroutine c: waitFor = c; return;
                    case WaitUntil u: until = u.done; return;
                    // Null, WaitForEndOfFrame and any other unknown value all resume on the next
                    // frame, after that frame's Update calls; Unity resumes WaitForEndOfFrame at
                    // the end of the current frame, after rendering.
                    default: resumeAt = Time.time; return;
                }
            }
            done = true;
        }

        internal bool Ready =>
            (waitFor == null || waitFor.done) && (until == null || until()) && Time.time >= resumeAt;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new List<Coroutine>();

        internal override void ResetForCopy() { base.ResetForCopy(); routines.Clear(); }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (!gameObject.activeInHierarchy)
                throw new InvalidOperationException("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            var c = new Coroutine(this, routine);
            routines.Add(c);
            c.resumeAt = Time.time;
            c.Step();
            if (c.done) routines.Remove(c);
            else EngineLoop.AddRoutine(c);
            return c;
        }

        public void StopCoroutine(Coroutine c)
        {
            if (c == null) return;
            c.done = true;
            routines.Remove(c);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in routines.Where(r => r.root == routine).ToList()) StopCoroutine(c);
        }

        public void StopAllCoroutines()
        {
            foreach (var c in routines.ToList()) c.done = true;
            routines.Clear();
        }

        public static void print(object m) => Debug.Log(m);
    }

    /// <summary>
    /// The frame loop that the engine runs. Step(dt) advances Time, runs Start, Update, coroutines
    /// and LateUpdate on active enabled behaviours in DefaultExecutionOrder, then the delayed Destroys.
    /// </summary>
    public static class EngineLoop
    {
        static readonly List<Object> live = new List<Object>();
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Track(Object o) => live.Add(o);
        internal static void Forget(Object o)
        {
            live.Remove(o);
            if (o is Behaviour b) behaviours.Remove(b);
        }

        internal static IEnumerable<Object> Live(Type type, bool includeInactive) =>
            live.Where(o => !o.destroyed && type.IsInstanceOfType(o) && (includeInactive || Active(o))).ToList();

        static bool Active(Object o) =>
            o is GameObject g ? g.activeInHierarchy : !(o is Component c) || c.gameObject.activeInHierarchy;

        internal static void Register(Behaviour b) => behaviours.Add(b);

        internal static void Added(Component c)
        {
            if (c is Behaviour b) Register(b);
            if (c.gameObject.activeInHierarchy) Wake(c);
        }

        static void Wake(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (!b.awoken) { b.awoken = true; Message(c, "Awake"); }
            if (!c.destroyed && b.enabled && c.gameObject.activeInHierarchy) Message(c, "OnEnable");
        }

        internal static void ActivationChanged(GameObject g, bool nowActive)
        {
            foreach (var c in g.GetComponentsInChildren<Behaviour>(true).ToList())
            {
                bool chainActive = true;
                for (var t = c.transform; t != g.transform; t = t.parent)
                    if (!t.gameObject.activeSelf) chainActive = false;
                if (!chainActive) continue;
                if (nowActive) Wake(c);
                else if (c.enabled && c.awoken) Message(c, "OnDisable");
            }
            if (!nowActive)
                foreach (var r in routines.Where(r => !r.done && (r.owner.gameObject == g || r.owner.transform.IsChildOf(g.transform))))
                {
                    r.done = true;
                    r.owner.routines.Remove(r);
                }
        }

        internal static void ActivateTree(GameObject g)
        {
            foreach (var c in g.GetComponentsInChildren<Behaviour>(false).ToList()) Wake(c);
        }

        internal static void AddRoutine(Coroutine c) => routines.Add(c);

        internal static void ScheduleDestroy(Object o, float at)
        {
            if (!pendingDestroy.Any(p => ReferenceEquals(p.obj, o))) pendingDestroy.Add((o, at));
        }

        static MethodInfo Find(Type t, string name, Type arg = null)
        {
            if (messages.TryGetValue((t, name), out var m)) return m;
            var sig = arg == null ? Type.EmptyTypes : new[] { arg };
            for (var k = t; k != null && k != typeof(MonoBehaviour) && m == null; k = k.BaseType)
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, sig, null);
            return messages[(t, name)] = m;
        }

        /// <summary>Sends an engine message, with its argument if it takes one; an exception is logged and
        /// the loop goes on, as in the engine.</summary>
        internal static void Message(Component c, string name, object arg = null)
        {
            var m = Find(c.GetType(), name, arg is Collider ? typeof(Collider) : null);
            if (m == null) return;
            try
            {
                var r = m.Invoke(c, arg == null ? null : new[] { arg });
                if (r is IEnumerator e && c is MonoBehaviour mb && !c.destroyed) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static int Order(Behaviour b) => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        static List<Behaviour> Running() =>
            behaviours.Where(b => !b.destroyed && b.enabled && b.awoken && b.gameObject.activeInHierarchy)
                .OrderBy(Order).ToList();

        /// <summary>One frame of dt seconds.</summary>
        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            foreach (var b in Running())
                if (!b.started && !b.destroyed) { b.started = true; Message(b, "Start"); }
            // Physics runs once per Step with the frame's time, and no FixedUpdate message is ever
            // sent; Unity steps physics on its own fixed timestep, possibly several times or not
            // at all in a frame, and calls FixedUpdate before each step.
            Physics.Simulate();
            foreach (var b in Running())
                if (b.started && !b.destroyed && b.enabled) Message(b, "Update");
            RunRoutines();
            foreach (var b in Running())
                if (b.started && !b.destroyed && b.enabled) Message(b, "LateUpdate");
            foreach (var p in pendingDestroy.ToList())
            {
                if (p.at > Time.time) continue;
                pendingDestroy.Remove(p);
                if (!p.obj.destroyed) p.obj.DestroyNow();
            }
        }

        static void RunRoutines()
        {
            foreach (var c in routines.ToList())
            {
                if (c.done || c.owner.destroyed) { c.done = true; routines.Remove(c); continue; }
                if (!c.Ready) continue;
                c.Step();
                if (c.done) { routines.Remove(c); c.owner.routines.Remove(c); }
            }
        }

        /// <summary>Runs frames of 1/60 s until the given game time has passed.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            float end = Time.time + seconds - dt * 0.5f;
            while (Time.time < end) Step(dt);
        }

        /// <summary>Destroys every object and clears the clock: a fresh scene.</summary>
        public static void Reset()
        {
            foreach (var g in live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList())
                if (!g.destroyed) g.DestroyNow();
            foreach (var o in live.ToList()) o.DestroyNow();
            live.Clear(); behaviours.Clear(); routines.Clear(); pendingDestroy.Clear();
            Time.time = 0f; Time.deltaTime = 0f; Time.frameCount = 0;
        }
    }
}
