// Plain stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, Time, coroutines), written from this project's calls. It keeps Unity's
// lifecycle for real: Awake/OnEnable on AddComponent or activation, Start before the first Update,
// Update, LateUpdate and coroutines per frame, Destroy at the end of the frame. Frames run only when
// the host or a test calls Engine.Frame, which is this stand-in's own entry point.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model on plain .NET. Every GameObject registers with the static
    /// Engine, which keeps the enabled behaviours and a timed destroy queue. Engine calls lifecycle
    /// methods by name through cached reflection. The overloaded == makes a destroyed object
    /// compare equal to null, so checks against null also catch destroyed objects. Instantiate
    /// copies a hierarchy in two passes: it first builds objects and components with callbacks held
    /// back, then copies fields, pointing references inside the copied tree at their clones, and
    /// only then activates the root. Time and frame counters move only when Engine.Frame runs.
    /// </summary>
    public class Object
    {
        static int s_nextId;
        internal static readonly HashSet<Object> s_assets = new();
        internal bool m_destroyed;
        int m_id = ++s_nextId;
        string m_name = "";

        /// <summary>Unity's types live in module assemblies (UnityEngine.CoreModule,
        /// UnityEngine.ImageConversionModule, ...); here they are all in this one, so
        /// assembly-qualified lookups by those names resolve to it.</summary>
        static Object()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
                new AssemblyName(e.Name).Name.StartsWith("UnityEngine") ? typeof(Object).Assembly : null;
        }

        public Object()
        {
            if (this is not GameObject && this is not Component) s_assets.Add(this);
        }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.m_destroyed, bn = b is null || b.m_destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && m_destroyed;
        public override int GetHashCode() => m_id;
        public override string ToString() => $"{name} ({GetType().Name})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.m_destroyed) return;
            Engine.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        /// <summary>
        /// The body is empty here, since this stub has no scene loading; in Unity the target is
        /// kept alive across the next scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Clone(original, parent, true, position, rotation);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (var go in Engine.GameObjects)
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go.m_components) if (c is T t) list.Add(t);
            }
            // Unity's FindObjectsOfType leaves out assets. This stub also returns live non-scene
            // objects, such as ScriptableObject instances, when T is not a Component type, and for
            // any T when includeInactive is true.
            if (includeInactive || typeof(T).IsSubclassOf(typeof(Component)) == false)
                foreach (var a in s_assets) if (a is T t && !a.m_destroyed) list.Add(t);
            return list.ToArray();
        }

        /// <summary>Copies this object for Instantiate. Assets copy their fields.</summary>
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_id = ++s_nextId;
            copy.m_name = m_name + "(Clone)";
            s_assets.Add(copy);
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here. Unity's CreateInstance also calls the new object's Awake
        /// and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T));
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        bool m_activeSelf = true;
        internal bool m_building;
        public int layer;
        public string tag = "Untagged";

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
            : this(name, components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform), false)
        {
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        /// <summary>A GameObject with a Transform of the given type; the cloner builds with no callbacks yet.</summary>
        internal GameObject(string name, Type transformType, bool building)
        {
            this.name = name;
            m_building = building;
            transform = (Transform)Activator.CreateInstance(transformType);
            transform.m_gameObject = this;
            m_components.Add(transform);
            Engine.Register(this);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || !m_activeSelf || m_building) return false;
                var p = transform.parent;
                return p is null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_destroyed || m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (!was && now) Engine.Activate(this);
            else if (was && !now) Engine.Deactivate(this);
        }
        internal void SetActiveSilently(bool value) => m_activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (m_destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(type);
            var c = (Component)Activator.CreateInstance(type);
            c.m_gameObject = this;
            m_components.Add(c);
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        /// <summary>As in Unity, adding a RectTransform (directly or through RequireComponent) replaces the Transform.</summary>
        Transform ReplaceTransform(Type type)
        {
            var old = transform;
            if (type.IsInstanceOfType(old)) return old;
            var t = (Transform)Activator.CreateInstance(type);
            t.m_gameObject = this;
            t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
            t.m_parent = old.m_parent;
            if (old.m_parent is not null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = t;
            t.m_children.AddRange(old.m_children);
            foreach (var ch in old.m_children) ch.m_parent = t;
            old.m_children.Clear();
            m_components[m_components.IndexOf(old)] = t;
            old.m_destroyed = true;
            transform = t;
            return t;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.m_components) if (!c.m_destroyed && c is T t) list.Add(t);
            foreach (var ch in go.transform.m_children.ToArray()) Collect(ch.gameObject, includeInactive, list);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.parent)
                if (t.gameObject.activeInHierarchy || t == transform)
                {
                    var c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }

        internal override Object CloneAsset() => throw new InvalidOperationException();
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name ?? ""; set { if (m_gameObject is not null) m_gameObject.name = value; } }
        /// <summary>
        /// Any string is simply compared here, so an unknown tag just gives false. Unity rejects a
        /// tag that is not defined in the project.
        /// </summary>
        public bool CompareTag(string t) => m_gameObject.tag == t;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();

        internal override Object CloneAsset() => throw new InvalidOperationException();
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        internal bool m_enabledCalled;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_destroyed || m_gameObject is null || !m_awoken || !m_gameObject.activeInHierarchy) return;
                if (value) Engine.Enable(this); else Engine.Disable(this);
            }
        }
        internal void SetEnabledSilently(bool v) => m_enabled = v;
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;
        internal readonly List<Coroutine> m_coroutines = new();
        internal readonly List<Engine.Invocation> m_invokes = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine");
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            Engine.Step(co);
            return co;
        }
        public void StopCoroutine(Coroutine co) { if (co != null) { co.m_done = true; m_coroutines.Remove(co); } }

        public void Invoke(string methodName, float time) => m_invokes.Add(new Engine.Invocation(methodName, Time.time + time, -1));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => m_invokes.Add(new Engine.Invocation(methodName, Time.time + time, repeatRate));
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => m_parent is null || m_parent.m_destroyed ? null : m_parent; set => SetParent(value, true); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public int GetSiblingIndex() => m_parent is null ? 0 : m_parent.m_children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // A root transform is left unchanged here, and GetSiblingIndex reports 0 for it. In
            // Unity, the root objects of a scene have their own order that this call changes.
            if (m_parent is null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Clamp(index, 0, m_parent.m_children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
        public bool IsChildOf(Transform p) { for (var t = this; t is not null; t = t.parent) if (t == p) return true; return false; }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_parent)) return;
            var layout = BeforeParentChange();
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p is null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            AfterParentChange(layout, worldPositionStays);
            bool nowActive = gameObject.activeInHierarchy;
            if (!wasActive && nowActive) Engine.Activate(gameObject);
            else if (wasActive && !nowActive) Engine.Deactivate(gameObject);
        }
        /// <summary>Hooks for RectTransform: it keeps its anchoredPosition when reparented without worldPositionStays.</summary>
        internal virtual object BeforeParentChange() => null;
        internal virtual void AfterParentChange(object state, bool worldPositionStays) { }
        static float Div(float a, float b) => Math.Abs(b) < 1e-8f ? a : a / b;

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform hit = null;
                foreach (var c in t.m_children) if (c.name == part) { hit = c; break; }
                if (hit is null) return null;
                t = hit;
            }
            return t;
        }

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => rotation * Vector3.Scale(lossyScale, p) + position;
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var v = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
        }
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            var q = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.World) rotation = q * rotation; else localRotation *= q;
        }
    }

    public enum Space { World, Self }

    /// <summary>
    /// These are plain settable fields, changed only by Engine.Frame or by the caller. In Unity,
    /// time, deltaTime, unscaledTime, unscaledDeltaTime and frameCount are read-only.
    /// </summary>
    public static class Time
    {
        public static float time;
        public static float deltaTime = 0.02f;
        public static float unscaledTime;
        public static float unscaledDeltaTime = 0.02f;
        public static float fixedDeltaTime = 0.02f;
        public static float timeScale = 1f;
        public static int frameCount;
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_routine;
        internal object m_wait;
        internal bool m_done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_routine = routine; }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        internal float m_until = float.NaN;
        public WaitForSeconds(float seconds) => m_Seconds = seconds;
    }

    /// <summary>Done at once here (a web request reads a local file when sent).</summary>
    public class AsyncOperation : YieldInstruction { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Only one required type is held here. Unity's RequireComponent also has constructors
        /// taking two or three types.
        /// </summary>
        public Type m_Type0;
        public RequireComponent(Type t) => m_Type0 = t;
    }

    /// <summary>
    /// This stand-in's engine loop (not a Unity API): the host and the tests run frames with
    /// <see cref="Frame"/>. It owns the scene's objects, wakes components, runs Start, Update,
    /// coroutines and LateUpdate, and destroys objects at the end of the frame.
    /// </summary>
    public static class Engine
    {
        static readonly List<GameObject> s_objects = new();
        static readonly List<Behaviour> s_enabled = new();
        static readonly List<(Object obj, float at)> s_destroyQueue = new();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new();
        public static bool InFrame { get; private set; }

        public static IReadOnlyList<GameObject> GameObjects => s_objects.ToList();

        internal sealed class Invocation
        {
            public readonly string Method; public float At; public readonly float Repeat;
            public Invocation(string m, float at, float repeat) { Method = m; At = at; Repeat = repeat; }
        }

        internal static void Register(GameObject go) => s_objects.Add(go);

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Frame(float deltaTime = 0.02f)
        {
            InFrame = true;
            try
            {
                Time.frameCount++;
                Time.deltaTime = deltaTime * Time.timeScale;
                Time.unscaledDeltaTime = deltaTime;
                // In Unity the fixed step is a setting, 0.02 seconds by default, and FixedUpdate
                // runs zero, one or several times per frame to keep pace. Here fixedDeltaTime
                // follows the scaled frame time, and FixedUpdate runs exactly once in each Frame
                // call.
                Time.fixedDeltaTime = Time.deltaTime;
                Time.time += Time.deltaTime;
                Time.unscaledTime += deltaTime;

                foreach (var b in Live())
                    if (b is MonoBehaviour mb && !mb.m_started)
                    {
                        mb.m_started = true;
                        var r = Call(mb, "Start");
                        if (r is IEnumerator e && !mb.m_destroyed) mb.StartCoroutine(e);
                    }
                foreach (var b in Live()) if (b is MonoBehaviour { m_started: true } mb) Call(mb, "FixedUpdate");
                foreach (var b in Live()) if (b is MonoBehaviour { m_started: true } mb) Call(mb, "Update");
                foreach (var b in Live()) if (b is MonoBehaviour mb) RunInvokes(mb);
                ResumeCoroutines();
                foreach (var b in Live()) if (b is MonoBehaviour { m_started: true } mb) Call(mb, "LateUpdate");
                Canvas.SendWillRenderCanvases();
                ProcessDestroys();
            }
            finally { InFrame = false; }
        }

        /// <summary>Runs frames until the given number of seconds has passed.</summary>
        public static void Seconds(float seconds, float deltaTime = 0.1f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += deltaTime) Frame(deltaTime);
        }

        public static void Frames(int count, float deltaTime = 0.02f)
        {
            for (int i = 0; i < count; i++) Frame(deltaTime);
        }

        static List<Behaviour> Live() => s_enabled.Where(b => !b.m_destroyed && b.m_enabledCalled).ToList();

        static void RunInvokes(MonoBehaviour mb)
        {
            foreach (var inv in mb.m_invokes.ToList())
            {
                if (Time.time < inv.At) continue;
                if (inv.Repeat >= 0) inv.At += Math.Max(inv.Repeat, 1e-4f); else mb.m_invokes.Remove(inv);
                Call(mb, inv.Method);
                if (mb.m_destroyed || !mb.m_enabledCalled) return;
            }
        }

        /// <summary>Coroutines go on after a yielded null, or once their WaitForSeconds has passed.</summary>
        static void ResumeCoroutines()
        {
            var all = new List<Coroutine>();
            foreach (var go in s_objects.ToList())
                foreach (var c in go.m_components)
                    if (c is MonoBehaviour mb) all.AddRange(mb.m_coroutines);
            foreach (var co in all)
            {
                if (co.m_done || co.m_owner.m_destroyed || !co.m_owner.gameObject.activeInHierarchy) continue;
                if (co.m_wait is not WaitForSeconds w || Time.time >= w.m_until - 1e-5f) Step(co);
            }
        }

        internal static void Step(Coroutine co)
        {
            bool more;
            try { more = co.m_routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more) { co.m_done = true; co.m_owner.m_coroutines.Remove(co); return; }
            co.m_wait = co.m_routine.Current;
            if (co.m_wait is WaitForSeconds w) w.m_until = Time.time + w.m_Seconds;
        }

        static MethodInfo Find(Type t, string name)
        {
            if (s_methods.TryGetValue((t, name), out var m)) return m;
            for (var x = t; x != null && x != typeof(MonoBehaviour); x = x.BaseType)
            {
                m = x.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return s_methods[(t, name)] = m;
        }

        internal static object Call(Component c, string method)
        {
            var m = Find(c.GetType(), method);
            if (m == null) return null;
            try { return m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        /// <summary>Awake, then OnEnable when enabled; on an active object.</summary>
        internal static void Wake(Component c)
        {
            if (c.m_destroyed || c.m_awoken) return;
            c.m_awoken = true;
            if (c is MonoBehaviour) Call(c, "Awake");
            if (c is Behaviour b && b.enabled && !c.m_destroyed && c.gameObject.activeInHierarchy) Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            if (b.m_enabledCalled || b.m_destroyed) return;
            b.m_enabledCalled = true;
            s_enabled.Add(b);
            if (b is MonoBehaviour) Call(b, "OnEnable");
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.m_enabledCalled) return;
            b.m_enabledCalled = false;
            s_enabled.Remove(b);
            if (b is MonoBehaviour) Call(b, "OnDisable");
        }

        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.m_components.ToList())
            {
                if (!c.m_awoken) Wake(c);
                else if (c is Behaviour b && b.enabled) Enable(b);
                if (!go.activeInHierarchy) return;
            }
            foreach (var ch in go.transform.m_children.ToList())
                if (ch.gameObject.activeSelf) Activate(ch.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.m_components.ToList())
                if (c is Behaviour b) Disable(b);
            foreach (var ch in go.transform.m_children.ToList()) Deactivate(ch.gameObject);
            foreach (var c in go.m_components)
                if (c is MonoBehaviour mb)
                    foreach (var co in mb.m_coroutines.ToList()) mb.StopCoroutine(co);
        }

        internal static void QueueDestroy(Object obj, float t) => s_destroyQueue.Add((obj, Time.time + t));

        static void ProcessDestroys()
        {
            var due = s_destroyQueue.Where(d => d.at <= Time.time + 1e-5f).ToList();
            foreach (var d in due) s_destroyQueue.Remove(d);
            foreach (var d in due) DestroyNow(d.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) Deactivate(go);
                    DestroyTree(go);
                    go.transform.m_parent?.m_children.Remove(go.transform);
                    go.transform.m_parent = null;
                    break;
                case Transform:
                    DestroyNow(((Component)obj).gameObject);
                    break;
                case Component c:
                    if (c is Behaviour b) Disable(b);
                    if (c.m_awoken && c is MonoBehaviour) Call(c, "OnDestroy");
                    if (c is MonoBehaviour mb) mb.m_coroutines.Clear();
                    c.m_destroyed = true;
                    c.gameObject?.m_components.Remove(c);
                    break;
                default:
                    obj.m_destroyed = true;
                    Object.s_assets.Remove(obj);
                    break;
            }
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var c in go.m_components.ToList())
            {
                if (c.m_awoken && c is MonoBehaviour) Call(c, "OnDestroy");
                if (c is MonoBehaviour mb) mb.m_coroutines.Clear();
            }
            foreach (var ch in go.transform.m_children.ToList()) DestroyTree(ch.gameObject);
            foreach (var c in go.m_components) c.m_destroyed = true;
            go.m_destroyed = true;
            s_objects.Remove(go);
        }

        // ---------- Instantiate ----------

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return CloneGameObject(go, parent, worldStays, pos, rot);
            if (original is Component c)
            {
                var copy = CloneGameObject(c.gameObject, parent, worldStays, pos, rot, out var map);
                return map[c];
            }
            return original.CloneAsset();
        }

        static GameObject CloneGameObject(GameObject src, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
            => CloneGameObject(src, parent, worldStays, pos, rot, out _);

        static GameObject CloneGameObject(GameObject src, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            var root = CopyTree(src, map);
            root.name = src.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && pair.Value is Component to && from is not Transform)
                    CopyFields(from, to, map);
            var t = root.transform;
            if (parent is not null)
            {
                t.m_parent = parent; parent.m_children.Add(t);
                if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
                else if (worldStays) { t.position = src.transform.position; t.rotation = src.transform.rotation; }
                else RectTransform.CopyLayout(src.transform, t);
            }
            else if (pos.HasValue) { t.localPosition = pos.Value; t.localRotation = rot.Value; }
            else { t.localPosition = src.transform.position; t.localRotation = src.transform.rotation; }
            foreach (var o in map.Values) if (o is GameObject g) g.m_building = false;
            if (root.activeInHierarchy) Activate(root);
            return root;
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.name, src.transform.GetType(), building: true) { layer = src.layer, tag = src.tag };
            dst.SetActiveSilently(src.activeSelf);
            map[src] = dst;
            map[src.transform] = dst.transform;
            var st = src.transform; var dt = dst.transform;
            CopyFields(st, dt, map);
            dt.localPosition = st.localPosition; dt.localRotation = st.localRotation; dt.localScale = st.localScale;
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType());
                n.m_gameObject = dst;
                if (c is Behaviour b) ((Behaviour)n).SetEnabledSilently(b.enabled);
                dst.m_components.Add(n);
                map[c] = n;
            }
            foreach (var ch in st.m_children)
            {
                var cc = CopyTree(ch.gameObject, map);
                cc.transform.m_parent = dt;
                dt.m_children.Add(cc.transform);
            }
            return dst;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_fields = new();

        /// <summary>Unity's and TMP's own types: all their fields are copied.</summary>
        static bool BuiltIn(Type t) => t.Namespace != null && (t.Namespace.StartsWith("UnityEngine") || t.Namespace.StartsWith("TMPro"));

        static FieldInfo[] Fields(Type t)
        {
            if (s_fields.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            bool builtIn = BuiltIn(t);
            for (var x = t; x != null && x != typeof(MonoBehaviour) && x != typeof(Behaviour) && x != typeof(Component) && x != typeof(Object) && x != typeof(object); x = x.BaseType)
                foreach (var fi in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((fi.Attributes & FieldAttributes.NotSerialized) != 0 || (fi.IsInitOnly && !builtIn)) continue;
                    // For scripts, only public fields are copied. A private field marked
                    // SerializeField therefore keeps its initializer value in the clone, whereas
                    // Unity's Instantiate copies it.
                    if (builtIn || fi.IsPublic) list.Add(fi);
                }
            return s_fields[t] = list.ToArray();
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            bool builtIn = BuiltIn(from.GetType());
            foreach (var f in Fields(from.GetType()))
                if (TryCopy(f.GetValue(from), map, depth, builtIn, out var copy)) f.SetValue(to, copy);
        }

        static bool TryCopy(object v, Dictionary<Object, Object> map, int depth, bool builtIn, out object copy)
        {
            copy = v;
            if (v == null) return true;
            if (v is Object o) { copy = map.TryGetValue(o, out var m) ? m : o; return true; }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType) return true;
            if (depth > 10) return false;
            if (v is Array arr)
            {
                var et = t.GetElementType();
                var na = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++)
                    if (TryCopy(arr.GetValue(i), map, depth + 1, builtIn, out var e)) na.SetValue(e, i);
                copy = na; return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var item in (IList)v)
                    nl.Add(TryCopy(item, map, depth + 1, builtIn, out var e) ? e : null);
                copy = nl; return true;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t) && !(t.IsGenericType && t.Namespace == "System.Collections.Generic"))
            {
                var n = t.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(t) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
                CopyFields(v, n, map, depth + 1);
                copy = n; return true;
            }
            return builtIn; // built-in components keep their other references; scripts get their initializers
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Emit(message?.ToString(), "", LogType.Log);
        public static void LogWarning(object message) => Application.Emit(message?.ToString(), "", LogType.Warning);
        public static void LogException(Exception e) => Application.Emit(e.GetType().Name + ": " + e.Message, e.StackTrace, LogType.Exception);
    }

    public enum LogType { Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        internal static void Emit(string message, string stack, LogType type)
        {
            Console.WriteLine(type == LogType.Log ? message : $"[{type}] {message}" + (type == LogType.Exception ? "\n" + stack : ""));
            logMessageReceived?.Invoke(message, stack ?? "", type);
        }
    }
}
