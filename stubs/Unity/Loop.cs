// Stand-in for Unity's player loop and engine services: message dispatch, Instantiate cloning, destruction, Time, Debug, LayerMask, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class StubLoop
    {
        internal static readonly List<Object> s_toDestroy = new List<Object>();
        internal static readonly List<Object> s_assets = new List<Object>();
        internal static Action<GameObject, PrimitiveType> AddRenderParts = RenderHooks.AddRenderParts;
        internal static Action<float> PhysicsStep;
        static readonly List<KeyValuePair<float, Action>> s_later = new List<KeyValuePair<float, Action>>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Later(float delay, Action a) => s_later.Add(new KeyValuePair<float, Action>(Time.time + delay, a));
        internal static void RunLater()
        {
            var due = s_later.Where(p => p.Key <= Time.time).ToList();
            foreach (var p in due) { s_later.Remove(p); Guard(p.Value); }
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition)
                    .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
            return s_methods[(type, name)] = m;
        }
        // Calls a message method by name if the object has one; like Unity, an exception is logged and the loop goes on.
        internal static void Send(Object target, string methodName, object arg = null)
        {
            var m = FindMethod(target.GetType(), methodName);
            if (m == null) return;
            object r = null;
            Guard(() => r = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg }));
            if (r is IEnumerator e && target is MonoBehaviour mb && Object.Alive(mb)) mb.StartCoroutine(e);
        }
        static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                Frame.Exceptions.Add(e);
                Debug.LogException(e);
            }
        }

        internal static void Created(Component c)
        {
            if (c is Behaviour b && !c.gameObject.InTemplate && c.gameObject.activeInHierarchy) Activate(b);
        }
        internal static void Awaken(Behaviour b)
        {
            if (b.m_awoken || !Object.Alive(b) || b.gameObject.InTemplate || !b.gameObject.activeInHierarchy) return;
            b.m_awoken = true;
            Send(b, "Awake");
        }
        internal static void Activate(Behaviour b)
        {
            Awaken(b);
            if (b.isActiveAndEnabled && !b.gameObject.InTemplate) Send(b, "OnEnable");
        }
        internal static void ActivationChanged(GameObject go, HashSet<Behaviour> before)
        {
            var after = go.ActiveBehaviours();
            foreach (var b in before) if (!after.Contains(b)) { Send(b, "OnDisable"); if (b is MonoBehaviour mb && !b.gameObject.activeInHierarchy) mb.StopAllCoroutines(); }
            foreach (var t in go.transform.SelfAndDescendants(false).ToList())
                foreach (var c in t.gameObject.m_components.ToArray())
                    if (c is Behaviour b) { if (after.Contains(b) && !before.Contains(b)) Activate(b); else Awaken(b); }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.Alive(obj)) return;
            if (obj is GameObject go)
            {
                var all = go.transform.SelfAndDescendants(true).ToList();
                foreach (var t in all)
                    foreach (var c in t.gameObject.m_components.ToArray())
                        if (c is Behaviour b && b.isActiveAndEnabled && b.m_awoken) Send(b, "OnDisable");
                foreach (var t in all)
                    foreach (var c in t.gameObject.m_components.ToArray())
                        if (c is Behaviour b && b.m_awoken) Send(b, "OnDestroy");
                go.transform.SetParentRaw(null);
                foreach (var t in all)
                {
                    foreach (var c in t.gameObject.m_components) { c.m_destroyed = true; if (c is MonoBehaviour mb) mb.m_coroutines.Clear(); }
                    t.gameObject.m_destroyed = true;
                    GameObject.s_all.Remove(t.gameObject);
                }
            }
            else if (obj is Component c)
            {
                if (c is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
                if (c is Behaviour b && b.m_awoken)
                {
                    if (b.isActiveAndEnabled) Send(b, "OnDisable");
                    Send(b, "OnDestroy");
                }
                if (c is MonoBehaviour mb) mb.m_coroutines.Clear();
                c.gameObject?.m_components.Remove(c);
                c.m_destroyed = true;
            }
            else
            {
                Send(obj, "OnDestroy");
                s_assets.Remove(obj);
                obj.m_destroyed = true;
            }
        }
        internal static void DestroyPending()
        {
            while (s_toDestroy.Count > 0)
            {
                var list = s_toDestroy.ToList();
                s_toDestroy.Clear();
                foreach (var o in list) DestroyNow(o);
            }
        }

        sealed class Wait { internal int frame; internal float due; internal Coroutine inner; internal IEnumerator nested; }
        // Runs a coroutine up to its next yield unless what it waits for is still pending.
        internal static void StepCoroutine(Coroutine co)
        {
            while (true)
            {
                if (co.m_done) return;
                if (co.m_wait is Wait w)
                {
                    if (w.frame >= Time.frameCount || Time.time < w.due) return;
                    if (w.inner != null && !w.inner.m_done) return;
                    if (w.nested != null)
                    {
                        bool more = false;
                        Guard(() => more = w.nested.MoveNext());
                        if (more) { w.frame = Time.frameCount; return; }
                    }
                }
                bool next = false;
                Guard(() => next = co.m_routine.MoveNext());
                if (!next) { Finish(co); return; }
                object y = co.m_routine.Current;
                // Any yielded object not matched below keeps this one-frame wait. So a yield of
                // WaitForEndOfFrame or WaitForFixedUpdate resumes on the next Step here, whereas
                // Unity resumes those at the end of the same frame or after the next physics step.
                var nw = new Wait { frame = Time.frameCount };
                // Both kinds of seconds wait count against Time.time here, so
                // WaitForSecondsRealtime is measured in game time. Unity counts it in unscaled
                // real time.
                if (y is WaitForSeconds s) nw.due = Time.time + s.m_Seconds;
                else if (y is WaitForSecondsRealtime r) nw.due = Time.time + r.m_Seconds;
                else if (y is Coroutine inner) nw.inner = inner;
                else if (y is IEnumerator e)
                {
                    if (e is CustomYieldInstruction) nw.nested = e;
                    else { nw.inner = co.m_owner.StartCoroutine(e); nw.frame = -1; }
                }
                co.m_wait = nw;
                if (nw.frame >= 0) return;
            }
        }
        static void Finish(Coroutine co) { co.m_done = true; co.m_owner.m_coroutines.Remove(co); }

        internal static IEnumerable<MonoBehaviour> LiveBehaviours() =>
            GameObject.s_all.ToList().Where(g => Object.Alive(g) && !g.InTemplate && g.activeInHierarchy)
                .SelectMany(g => g.m_components.OfType<MonoBehaviour>().ToList()).Where(b => b.isActiveAndEnabled).ToList();
        internal static void Call(string method, bool startedOnly = true)
        {
            foreach (var b in LiveBehaviours())
                if (b.isActiveAndEnabled && !b.m_pendingDestroy && (b.m_started || !startedOnly)) Send(b, method);
        }
        internal static void Clear()
        {
            foreach (var go in GameObject.s_all.ToList()) if (go.transform.m_parent == null) DestroyNow(go);
            foreach (var o in s_assets.ToList()) o.m_destroyed = true;
            GameObject.s_all.Clear();
            s_assets.Clear();
            s_toDestroy.Clear();
            s_later.Clear();
        }
    }

    // The frame pump the host (example or tests) drives.
    public static class Frame
    {
        public static readonly List<Exception> Exceptions = new List<Exception>();
        public static event Action Resetting;
        public static void Step(float dt)
        {
            // Time moves only by the dt the host passes in. There is no timeScale scaling and no
            // maximumDeltaTime clamp as in Unity, so a dt of 0.5 advances Time.time by exactly
            // 0.5.
            Time.frameCount++;
            Time.deltaTime = dt;
            // The fixed step is set equal to the frame step, and FixedUpdate is called once per
            // Step. Unity keeps its own fixed timestep and calls FixedUpdate zero, one or several
            // times per frame to catch up.
            Time.fixedDeltaTime = dt;
            Time.time += dt;
            foreach (var b in StubLoop.LiveBehaviours())
                if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; StubLoop.Send(b, "Start"); }
            StubLoop.Call("FixedUpdate");
            StubLoop.PhysicsStep?.Invoke(dt);
            StubLoop.Call("Update");
            StubLoop.RunLater();
            foreach (var b in StubLoop.LiveBehaviours())
                foreach (var co in b.m_coroutines.ToList()) StubLoop.StepCoroutine(co);
            StubLoop.Call("LateUpdate");
            StubLoop.DestroyPending();
        }
        public static void Reset()
        {
            Resetting?.Invoke();
            StubLoop.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.fixedDeltaTime = 0.02f;
            Time.frameCount = 0;
            Random.InitState(0);
            Exceptions.Clear();
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard output as text with a plain prefix. Unity writes them to its
        /// console and log file with the log type and a stack trace.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public struct LayerMask
    {
        static readonly string[] s_names = new string[32];
        /// <summary>
        /// Layer names are a fixed table here: only the built-in layers plus slots 8 and 10 have
        /// names. Unity reads them from the project's tag and layer settings, so any other layer
        /// name gives -1 from NameToLayer in this stub.
        /// </summary>
        static LayerMask()
        {
            s_names[0] = "Default"; s_names[1] = "TransparentFX"; s_names[2] = "Ignore Raycast"; s_names[4] = "Water"; s_names[5] = "UI";
            s_names[8] = "Room"; s_names[10] = "ScanNode";
        }
        public int value { get; set; }
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.s_all.Where(Object.Alive).SelectMany(g => new Object[] { g }.Concat(g.m_components))
                .Concat(StubLoop.s_assets).Where(Object.Alive).OfType<T>().ToArray();
    }

    // Instantiate: deep copy of a GameObject hierarchy; references into the copied hierarchy point to the copies.
    internal static class Cloner
    {
        static readonly Assembly s_engine = typeof(Object).Assembly;
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            GameObject srcRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (srcRoot == null)
            {
                var copy = original.CloneSelf();
                copy.ResetIdentity();
                copy.name = original.name + "(Clone)";
                var map0 = new Dictionary<Object, Object> { [original] = copy };
                CopyFields(original, copy, map0);
                StubLoop.s_assets.Add(copy);
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(srcRoot.transform, map);
            root.gameObject.name = srcRoot.name + "(Clone)";
            var src = srcRoot.transform;
            if (pos.HasValue)
            {
                root.SetParentRaw(parent);
                root.position = pos.Value;
                root.rotation = rot ?? Quaternion.identity;
            }
            else if (parent == null || worldStays)
            {
                root.localPosition = src.position;
                root.localRotation = src.rotation;
                if (parent != null)
                {
                    root.localScale = src.lossyScale;
                    root.SetParentRaw(parent);
                    root.position = src.position;
                    root.rotation = src.rotation;
                    var ps = parent.lossyScale;
                    root.localScale = new Vector3(ps.x == 0f ? 0f : src.lossyScale.x / ps.x, ps.y == 0f ? 0f : src.lossyScale.y / ps.y, ps.z == 0f ? 0f : src.lossyScale.z / ps.z);
                }
            }
            else root.SetParentRaw(parent);
            foreach (var pair in map.ToList()) if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);
            foreach (var t in root.SelfAndDescendants(true).ToList())
                foreach (var c in t.gameObject.m_components.ToArray())
                    if (c is Behaviour b && t.gameObject.activeInHierarchy) StubLoop.Activate(b);
            return map[original];
        }

        static Transform CopyTree(Transform src, Dictionary<Object, Object> map)
        {
            var sgo = src.gameObject;
            var go = new GameObject(sgo.name) { layer = sgo.layer, tag = sgo.tag, hideFlags = sgo.hideFlags, isStatic = sgo.isStatic };
            go.m_activeSelf = sgo.m_activeSelf;
            var t = go.transform;
            t.localPosition = src.localPosition; t.localRotation = src.localRotation; t.localScale = src.localScale;
            map[sgo] = go; map[src] = t;
            foreach (var c in sgo.m_components)
            {
                if (c is Transform || !Object.Alive(c)) continue;
                var nc = (Component)c.CloneSelf();
                nc.ResetIdentity();
                if (c.GetType().Assembly != s_engine)
                {
                    // Scripts: fresh instance (field initialisers), then their serialised fields copied below.
                    nc = (Component)Activator.CreateInstance(c.GetType(), true);
                    nc.hideFlags = c.hideFlags;
                }
                if (nc is Behaviour nb) { nb.m_enabled = ((Behaviour)c).m_enabled; nb.m_awoken = false; }
                if (nc is MonoBehaviour mb) { mb.m_started = false; mb.m_coroutines = new List<Coroutine>(); }
                go.Attach(nc);
                map[c] = nc;
            }
            foreach (var ch in src.m_children) CopyTree(ch, map).SetParentRaw(t);
            return t;
        }

        static readonly HashSet<string> s_own = new HashSet<string> { "m_gameObject", "m_destroyed", "m_pendingDestroy", "m_id", "m_enabled", "m_awoken", "m_started", "m_coroutines" };
        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(All))
                {
                    if (f.IsStatic || f.IsLiteral || s_own.Contains(f.Name) && t.Assembly == s_engine) continue;
                    if (t.Assembly == s_engine) { if (!f.IsNotSerialized) f.SetValue(to, Copy(f.GetValue(from), map, false)); }
                    else if (Serialized(f)) f.SetValue(to, Copy(f.GetValue(from), map, true));
                }
        }
        static bool Serialized(FieldInfo f) =>
            !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !typeof(Delegate).IsAssignableFrom(f.FieldType)
            && !(f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() != typeof(List<>)) && !f.FieldType.IsInterface;
        static object Copy(object v, Dictionary<Object, Object> map, bool deep)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
            var type = v.GetType();
            if (v is Array a && a.Rank == 1)
            {
                var na = Array.CreateInstance(type.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), map, deep), i);
                return na;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(type);
                foreach (var e in (IList)v) nl.Add(Copy(e, map, deep));
                return nl;
            }
            if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) || type.GetGenericTypeDefinition() == typeof(HashSet<>)))
                return Activator.CreateInstance(type, v);
            if (deep && type.IsSerializable && type.GetConstructor(Type.EmptyTypes) != null)
            {
                var nv = Activator.CreateInstance(type);
                CopyFields(v, nv, map);
                return nv;
            }
            return v;
        }
    }
}
