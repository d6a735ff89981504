// Stands in for the Unity player loop (lifecycle messages, coroutines, Invoke, Destroy, Instantiate, scene loading).
// UnityHost is the stand-in's own host API: only examples and tests call it, doing the engine's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public sealed class GizmoCall
    {
        public string Kind, Icon;
        public Vector3 From, To;
        public float Radius;
        public Color Color;
        public Matrix4x4 Matrix;
        public override string ToString() { return Kind + " " + From + (Kind == "Line" || Kind == "Ray" ? " -> " + To : Kind == "Sphere" ? " r=" + Radius : Kind == "Icon" ? " " + Icon : " size " + To); }
    }

    internal sealed class Invocation { internal MonoBehaviour owner; internal string name; internal double next; internal float rate; }

    public static class UnityHost
    {
        internal static readonly List<GameObject> world = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        static readonly List<KeyValuePair<Object, double>> doomed = new List<KeyValuePair<Object, double>>();
        static readonly List<Component> pending = new List<Component>();
        static readonly List<Tuple<int, string, Action>> scenes = new List<Tuple<int, string, Action>>();
        static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
        static Tuple<int, string, Action> nextScene;
        static AsyncOperation nextOp;
        static int deferring;
        internal static bool makingAsset;
        internal static Tuple<int, string> activeScene = Tuple.Create(-1, "");

        /// <summary>Gizmo calls recorded since the last DrawGizmos or ResetWorld.</summary>
        public static readonly List<GizmoCall> GizmoCalls = new List<GizmoCall>();
        /// <summary>Exceptions that scripts threw into the engine (messages, coroutines, invokes); the engine logs and goes on.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        public static bool QuitCalled;
        /// <summary>The folder Resources.Load reads from.</summary>
        public static string ResourcesFolder = "Resources";

        public static void SetScreen(int width, int height, params Resolution[] resolutions)
        {
            Screen.width = width; Screen.height = height;
            Screen.resolutions = resolutions.Length > 0 ? resolutions : new[] { new Resolution { width = width, height = height } };
        }

        /// <summary>One frame: pending scene load, Start, FixedUpdate, Update, invokes, coroutines, LateUpdate, UI meshes, destruction.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.now += deltaTime;
            Time.frameCount++;
            if (nextScene != null) LoadPending();
            foreach (var b in Live()) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            // FixedUpdate runs once per Step whatever its length, while Unity runs it zero or more
            // times a frame on its own fixed timestep.
            Phase("FixedUpdate");
            Phase("Update");
            RunInvokes();
            RunCoroutines();
            Phase("LateUpdate");
            foreach (var g in Live().OfType<UI.Graphic>()) if (g.dirty) g.Rebuild();
            foreach (var d in doomed.Where(d => d.Value <= Time.now + 1e-6).ToList()) { doomed.Remove(d); DestroyNow(d.Key); }
        }

        /// <summary>Runs frames of the given length for the given game time.</summary>
        public static void Run(float seconds, float step = 0.02f)
        {
            for (int i = (int)Math.Round(seconds / step); i > 0; i--) Step(step);
        }

        /// <summary>Runs frames in real time until the condition holds or the timeout passes; true if it held.</summary>
        public static bool RunUntil(Func<bool> condition, float timeoutSeconds = 10f, float step = 0.02f)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > timeoutSeconds) return false;
                Step(step);
                Thread.Sleep((int)(step * 1000));
            }
            return true;
        }

        /// <summary>Builds objects as a scene load does: Awake and OnEnable run after the builder has made them all.</summary>
        public static void Load(Action builder)
        {
            deferring++;
            try { builder(); }
            finally { EndDefer(); }
        }

        /// <summary>Builds a prefab asset: it is in no scene (no messages, not found) until instantiated.</summary>
        public static GameObject Prefab(Func<GameObject> builder)
        {
            bool was = makingAsset;
            makingAsset = true;
            try { return builder(); }
            finally { makingAsset = was; }
        }

        public static void RegisterScene(int index, string name, Action builder)
        {
            scenes.RemoveAll(s => s.Item1 == index || s.Item2 == name);
            scenes.Add(Tuple.Create(index, name, builder));
        }

        /// <summary>Empties the world and puts every engine value back to its default.</summary>
        public static void ResetWorld()
        {
            foreach (var go in world.Where(g => g.transform.parent == null).ToList()) DestroyNow(go);
            world.Clear(); coroutines.Clear(); invokes.Clear(); doomed.Clear(); pending.Clear(); scenes.Clear();
            deferring = 0; makingAsset = false; nextScene = null; nextOp = null; activeScene = Tuple.Create(-1, "");
            lock (GizmoCalls) GizmoCalls.Clear();
            lock (Errors) Errors.Clear();
            QuitCalled = false;
            Time.now = 0; Time.deltaTime = 0; Time.frameCount = 0;
            SetScreen(1920, 1080);
            Screen.fullScreen = false;
            Application.platform = RuntimePlatform.WindowsPlayer;
            Shader.keywords.Clear();
            Gizmos.color = Color.white; Gizmos.matrix = Matrix4x4.identity;
            WWW.cache.Clear();
        }

        /// <summary>Calls OnDrawGizmos on every script of the active objects, as the editor does, and returns the calls drawn.</summary>
        public static List<GizmoCall> DrawGizmos()
        {
            lock (GizmoCalls) GizmoCalls.Clear();
            foreach (var b in world.Where(g => g.activeInHierarchy).SelectMany(g => g.comps).OfType<MonoBehaviour>().ToList())
            {
                Gizmos.color = Color.white; Gizmos.matrix = Matrix4x4.identity;
                Send(b, "OnDrawGizmos");
            }
            return GizmoCalls.ToList();
        }

        /// <summary>Rebuilds a UI graphic's mesh (a quad a character for Text) through its mesh effects, and returns its vertices.</summary>
        public static List<UIVertex> Mesh(UI.Graphic graphic) { return graphic.Rebuild(); }

        /// <summary>Sets a field of any visibility, e.g. a [SerializeField] private one, as the inspector would.</summary>
        public static void SetField(object target, string name, object value) { FieldOf(target.GetType(), name).SetValue(target, value); }
        public static T GetField<T>(object target, string name) { return (T)FieldOf(target.GetType(), name).GetValue(target); }
        static FieldInfo FieldOf(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            throw new MissingFieldException(name);
        }

        // ---- messages and lifecycle ----
        internal static MethodInfo Method(Type type, string name)
        {
            string key = type.FullName + ":" + name;
            MethodInfo m;
            lock (methods)
            {
                if (methods.TryGetValue(key, out m)) return m;
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return methods[key] = m;
            }
        }

        internal static void Send(Component c, string message)
        {
            var m = c is MonoBehaviour ? Method(c.GetType(), message) : null;
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Fail(e.InnerException); }
        }

        static void Fail(Exception e)
        {
            lock (Errors) Errors.Add(e);
            Debug.LogException(e);
        }

        static List<MonoBehaviour> Live()
        {
            return world.Where(g => g.activeInHierarchy).SelectMany(g => g.comps).OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList();
        }

        static void Phase(string message)
        {
            foreach (var b in Live()) if (b.started && b.isActiveAndEnabled) Send(b, message);
        }

        internal static void Activate(Component c)
        {
            if (c.destroyed || c.gameObject.asset || !c.gameObject.activeInHierarchy) return;
            if (deferring > 0) { if (!pending.Contains(c)) pending.Add(c); return; }
            if (!c.awoken) { c.awoken = true; Send(c, "Awake"); }
            var b = c as Behaviour;
            if (b != null && b.enabled && !b.enableSent && !b.destroyed && b.gameObject.activeInHierarchy) { b.enableSent = true; Send(b, "OnEnable"); }
        }

        internal static void Deactivate(Component c)
        {
            var b = c as Behaviour;
            if (b != null && b.enableSent) { b.enableSent = false; Send(b, "OnDisable"); }
        }

        // go's activeInHierarchy has just become `on`: wake or disable its scripts and those below it.
        internal static void Propagate(GameObject go, bool on)
        {
            foreach (var c in go.comps.ToList())
            {
                if (on) { Activate(c); continue; }
                Deactivate(c);
                foreach (var co in coroutines.Where(x => x.owner == c)) co.done = true;
            }
            foreach (var t in go.transform.children.ToList()) if (t.gameObject.active) Propagate(t.gameObject, on);
        }

        static void EndDefer()
        {
            if (--deferring > 0) return;
            var p = pending.ToList();
            pending.Clear();
            foreach (var c in p) Activate(c);
        }

        internal static void Destroy(Object obj, float t)
        {
            if (obj) doomed.Add(new KeyValuePair<Object, double>(obj, Time.now + t));
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            var go = obj as GameObject;
            var c = obj as Component;
            if (go != null)
            {
                if (go.activeInHierarchy) Propagate(go, false);
                Kill(go);
                go.transform.m_Parent?.children.Remove(go.transform);
            }
            else if (c is Transform) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (c != null)
            {
                Deactivate(c);
                if (c.awoken) Send(c, "OnDestroy");
                c.destroyed = true;
                c.gameObject.comps.Remove(c);
            }
            else obj.destroyed = true;
        }

        static void Kill(GameObject go)
        {
            foreach (var c in go.comps.ToList()) if (c.awoken) Send(c, "OnDestroy");
            foreach (var t in go.transform.children.ToList()) Kill(t.gameObject);
            foreach (var c in go.comps) c.destroyed = true;
            go.destroyed = true;
            world.Remove(go);
        }

        // ---- coroutines and invokes ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                co.done = true;
                return co;
            }
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Fail(e); co.done = true; break; }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                var nested = top.Current as IEnumerator;
                if (nested != null) { co.stack.Push(nested); continue; }
                co.wait = top.Current;
                co.frame = Time.frameCount;
                var w = co.wait as WaitForSeconds;
                co.until = w != null ? Time.now + w.seconds : 0;
                return;
            }
        }

        static bool Ready(Coroutine co)
        {
            var w = co.wait;
            if (w is WaitForSeconds) return Time.now >= co.until - 1e-6;
            if (w is WWW) return ((WWW)w).isDone;
            if (w is AsyncOperation) return ((AsyncOperation)w).isDone;
            if (w is Coroutine) return ((Coroutine)w).done;
            // Any other yielded value resumes on the next frame; a WaitForEndOfFrame would too,
            // whereas Unity resumes it at the end of the same frame.
            return Time.frameCount > co.frame;
        }

        static void RunCoroutines()
        {
            foreach (var co in coroutines.ToList())
            {
                if (!co.done && (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy)) co.done = true;
                if (!co.done && Ready(co)) Advance(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        internal static void AddInvoke(MonoBehaviour owner, string name, float time, float rate)
        {
            invokes.Add(new Invocation { owner = owner, name = name, next = Time.now + time, rate = rate });
        }

        static void RunInvokes()
        {
            foreach (var inv in invokes.ToList())
            {
                while (invokes.Contains(inv) && Time.now >= inv.next - 1e-6)
                {
                    if (inv.rate > 0) inv.next += inv.rate; else invokes.Remove(inv);
                    if (inv.owner.destroyed) { invokes.Remove(inv); break; }
                    if (Method(inv.owner.GetType(), inv.name) == null)
                    {
                        Debug.LogError("Trying to Invoke method: " + inv.owner.GetType().Name + "." + inv.name + " couldn't be called.");
                        invokes.Remove(inv);
                        break;
                    }
                    Send(inv.owner, inv.name);
                }
            }
        }

        // ---- scenes ----
        internal static AsyncOperation RequestLoad(int index, string name)
        {
            var s = scenes.FirstOrDefault(x => name == null ? x.Item1 == index : x.Item2 == name);
            if (s == null)
            {
                Debug.LogError("Scene '" + (name ?? index.ToString()) + "' couldn't be loaded because it has not been added to the build settings");
                return null;
            }
            nextScene = s;
            return nextOp = new AsyncOperation();
        }

        static void LoadPending()
        {
            var s = nextScene;
            var op = nextOp;
            nextScene = null;
            foreach (var go in world.Where(g => g.transform.parent == null).ToList()) DestroyNow(go);
            activeScene = Tuple.Create(s.Item1, s.Item2);
            Load(s.Item3);
            op.progress = 1f;
            op.isDone = true;
        }

        // ---- Instantiate ----
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) return original.Copy();
            var map = new Dictionary<Object, Object>();
            bool was = makingAsset;
            makingAsset = false;
            try
            {
                var root = CopyTree(src, map);
                root.name = src.name + "(Clone)";
                foreach (var pair in map)
                    if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map, 0);
                if (parent != null) root.transform.SetParent(parent, worldStays);
                if (position.HasValue) { root.transform.position = position.Value; root.transform.rotation = rotation.Value; }
                foreach (var c in map.Values.OfType<Component>().ToList()) Activate(c);
                return map[original];
            }
            finally { makingAsset = was; }
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            Transform st = src.transform;
            var go = new GameObject(src.name, st is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.active = src.active;
            Transform t = go.transform;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            var sr = st as RectTransform;
            if (sr != null)
            {
                var r = (RectTransform)t;
                r.anchorMin = sr.anchorMin; r.anchorMax = sr.anchorMax; r.pivot = sr.pivot; r.sizeDelta = sr.sizeDelta; r.anchoredPosition = sr.anchoredPosition;
            }
            map[src] = go;
            map[st] = t;
            foreach (var c in src.comps) if (!(c is Transform)) map[c] = go.Attach(c.GetType());
            foreach (var ch in st.children) CopyTree(ch.gameObject, map).transform.SetParent(t, false);
            return go;
        }

        // Copies what the engine serializes: public or [SerializeField] fields of serializable types.
        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            for (var t = src.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsNotSerialized && !f.IsInitOnly && Serialized(f.FieldType))
                        f.SetValue(dst, MapValue(f.GetValue(src), map, depth));
        }

        static bool Serialized(Type t)
        {
            // Nested collections such as int[][] or List<List<int>> pass this check and get
            // copied, unlike Unity, whose serializer skips them.
            if (t.IsArray) return t.GetArrayRank() == 1 && Serialized(t.GetElementType());
            if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Serialized(t.GetGenericArguments()[0]);
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                || (t.IsSerializable && !typeof(IEnumerable).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t));
        }

        static object MapValue(object v, Dictionary<Object, Object> map, int depth)
        {
            Object o = v as Object;
            Object m;
            if (o != null) return map.TryGetValue(o, out m) ? m : v;
            if (v is Array)
            {
                var a = (Array)v;
                var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(MapValue(a.GetValue(i), map, depth), i);
                return na;
            }
            if (v is IList)
            {
                var nl = (IList)Activator.CreateInstance(v.GetType());
                foreach (var x in (IList)v) nl.Add(MapValue(x, map, depth));
                return nl;
            }
            // A null field of a serializable class stays null in the clone, whereas Unity's
            // serializer fills it with a new instance.
            if (v == null || v is string || v.GetType().IsValueType || depth > 7) return v;
            var copy = Activator.CreateInstance(v.GetType(), true);
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }
}
