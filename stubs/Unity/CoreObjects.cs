// Stand-in for UnityEngine's object model: objects, components, transforms and the per-frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        internal bool m_destroyed;
        internal bool m_pendingDestroy;
        private string m_name = "";
        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        static int s_nextId = 1;
        private int m_id = s_nextId++;
        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && !Alive(this));
        public override string ToString() => name + " (" + GetType().FullName + ")";
        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (t > 0f) { StubLoop.Later(t, () => Destroy(obj)); return; }
            obj.m_pendingDestroy = true;
            StubLoop.s_toDestroy.Add(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored, so any live object is destroyed at once, unlike Unity,
        /// which refuses to destroy an asset unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            StubLoop.DestroyNow(obj);
        }
        /// <summary>
        /// This does nothing, unlike Unity, which moves the object's root into a scene that
        /// survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original) => Instantiate(original, null, false);
        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            return Cloner.Clone(original, parent, worldPositionStays, null, null);
        }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Instantiate(original, position, rotation, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            return Cloner.Clone(original, parent, true, position, rotation);
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Find(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => Find(type, includeInactive).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => Find(type, false).ToArray();
        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (!Alive(go) || go.m_pendingDestroy || go.InTemplate) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsAssignableFrom(typeof(GameObject))) yield return go;
                foreach (var c in go.m_components.ToArray())
                    if (Alive(c) && !c.m_pendingDestroy && type.IsInstanceOfType(c)) yield return c;
            }
            foreach (var o in StubLoop.s_assets)
                if (Alive(o) && type.IsInstanceOfType(o)) yield return o;
        }
        internal virtual Object CloneSelf() => (Object)MemberwiseClone();
        internal void ResetIdentity() { m_destroyed = false; m_pendingDestroy = false; m_id = s_nextId++; }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_isTemplate;
        internal bool InTemplate => m_isTemplate || (transform.m_parent != null && transform.m_parent.gameObject.InTemplate);
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted and compared as given, unlike Unity, where setting or searching
        /// for a tag that is not in the project's tag list throws.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; private set; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            transform.name = name;
            Attach(transform);
            s_all.Add(this);
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool template) : this(name) { m_isTemplate = template; }
        public override string name { get => base.name; set { base.name = value; } }
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => Alive(this) && m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }
        /// <summary>
        /// Every GameObject reports the same default Scene value, whose name is fixed and which
        /// always reports itself valid and loaded, unlike Unity, where each scene has its own
        /// handle and name and a default Scene is not valid.
        /// </summary>
        public Scene scene => default;
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            var before = ActiveBehaviours();
            m_activeSelf = value;
            StubLoop.ActivationChanged(this, before);
        }
        internal HashSet<Behaviour> ActiveBehaviours()
        {
            var set = new HashSet<Behaviour>();
            Collect(transform, set);
            return set;
        }
        static void Collect(Transform t, HashSet<Behaviour> set)
        {
            var go = t.gameObject;
            if (!go.activeInHierarchy) return;
            foreach (var c in go.m_components) if (c is Behaviour b && Alive(b) && b.m_enabled) set.Add(b);
            foreach (var ch in t.m_children) Collect(ch, set);
        }
        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            foreach (var req in componentType.GetCustomAttributes<RequireComponent>(true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.name = name;
            Attach(c);
            StubLoop.Created(c);
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => Alive(c) && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => m_components.FirstOrDefault(c => Alive(c) && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !Alive(o)); }
        public T[] GetComponents<T>() => m_components.Where(c => Alive(c) && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_components.Where(c => Alive(c) && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => transform.CompInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.CompInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.CompsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.CompsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.CompInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => transform.CompInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => transform.CompsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => transform.CompsInParent<T>(includeInactive);
        public bool CompareTag(string t) => tag == t;
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        /// <summary>
        /// options is ignored, so a message that no component handles raises no error, unlike
        /// Unity, which logs an error for RequireReceiver when no receiver exists.
        /// </summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in m_components.ToArray()) if (c is MonoBehaviour mb) StubLoop.Send(mb, methodName, value);
        }
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (var go in s_all) if (Alive(go) && !go.InTemplate && go.activeInHierarchy && go.transform.parent == null && go.name == parts[0])
                    { var t = go.transform.Find(parts[1]); if (t != null && t.gameObject.activeInHierarchy) return t.gameObject; }
                return null;
            }
            return s_all.FirstOrDefault(g => Alive(g) && !g.m_pendingDestroy && !g.InTemplate && g.activeInHierarchy && g.name == name);
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => s_all.FirstOrDefault(g => Alive(g) && !g.InTemplate && g.activeInHierarchy && g.tag == tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => s_all.Where(g => Alive(g) && !g.InTemplate && g.activeInHierarchy && g.tag == tag).ToArray();
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Mesh parts come only from the optional AddRenderParts hook, so when it is unset the
            // primitive gets no MeshFilter or MeshRenderer, unlike Unity, which always adds both.
            StubLoop.AddRenderParts?.Invoke(go, type);
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: { var c = go.AddComponent<CapsuleCollider>(); c.height = 2f; c.radius = 0.5f; break; }
                // Plane and Quad get a flat BoxCollider here, unlike Unity, which gives both a
                // MeshCollider.
                case PrimitiveType.Plane: { var b = go.AddComponent<BoxCollider>(); b.size = new Vector3(10f, 0f, 10f); break; }
                case PrimitiveType.Quad: { var b = go.AddComponent<BoxCollider>(); b.size = new Vector3(1f, 1f, 0f); break; }
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    public struct Scene
    {
        public string name => "SampleScene";
        public bool IsValid() => true;
        public bool isLoaded => true;
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => transform.CompInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.CompInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.CompsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.CompsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>()); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() => transform.CompInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => transform.CompInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => transform.CompsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => transform.CompsInParent<T>(includeInactive);
        public bool CompareTag(string t) => m_gameObject.tag == t;
        public void SendMessage(string methodName) => m_gameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value, SendMessageOptions options = SendMessageOptions.RequireReceiver) => m_gameObject.SendMessage(methodName, value, options);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_awoken;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                bool wasActive = isActiveAndEnabled;
                m_enabled = value;
                if (!Alive(this) || gameObject == null) return;
                if (wasActive && !isActiveAndEnabled) StubLoop.Send(this, "OnDisable");
                else if (!wasActive && isActiveAndEnabled) StubLoop.Activate(this);
            }
        }
        public bool isActiveAndEnabled => Alive(this) && m_enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public class Coroutine : YieldInstruction { internal IEnumerator m_routine; internal MonoBehaviour m_owner; internal object m_wait; internal bool m_done; }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    /// <summary>
    /// Here this derives from YieldInstruction and exposes no keepWaiting or waitTime, unlike
    /// Unity, where it is a CustomYieldInstruction.
    /// </summary>
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal float m_Seconds; public WaitForSecondsRealtime(float time) { m_Seconds = time; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> m_p; public WaitUntil(Func<bool> predicate) { m_p = predicate; } public override bool keepWaiting => !m_p(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> m_p; public WaitWhile(Func<bool> predicate) { m_p = predicate; } public override bool keepWaiting => m_p(); }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;
        internal List<Coroutine> m_coroutines = new List<Coroutine>();
        public bool useGUILayout { get; set; } = true;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            var co = new Coroutine { m_routine = routine, m_owner = this };
            m_coroutines.Add(co);
            StubLoop.StepCoroutine(co);
            return co;
        }
        public Coroutine StartCoroutine(string methodName)
        {
            var m = StubLoop.FindMethod(GetType(), methodName);
            return StartCoroutine((IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new object[] { null }));
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.m_done = true; m_coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in m_coroutines.Where(c => c.m_routine == routine).ToArray()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (var c in m_coroutines.ToArray()) StopCoroutine(c); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SpaceAttribute : Attribute { public SpaceAttribute() { } public SpaceAttribute(float height) { } }
    /// <summary>
    /// AddComponent never checks this marker, so a second component of such a type is still added,
    /// unlike Unity, which refuses it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    /// <summary>
    /// The order argument is discarded, so it cannot change callback order here, unlike Unity,
    /// which runs scripts by this value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } }
    [Serializable] public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { var o = (T)Activator.CreateInstance(typeof(T), true); StubLoop.s_assets.Add(o); StubLoop.Send(o, "Awake"); StubLoop.Send(o, "OnEnable"); return o; }
        public static ScriptableObject CreateInstance(Type type) { var o = (ScriptableObject)Activator.CreateInstance(type, true); StubLoop.s_assets.Add(o); StubLoop.Send(o, "Awake"); StubLoop.Send(o, "OnEnable"); return o; }
    }
}
