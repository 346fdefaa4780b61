// Stand-in for the Unity engine's object model: game objects with components, transforms,
// activation, the Awake/OnEnable/OnDisable/OnDestroy messages and the per-frame loop the host
// drives through StandIn. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static int nextId;
        [NonSerialized] private readonly int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return id; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        /// <summary>
        /// Destruction happens at once here: OnDisable and OnDestroy run inside the call, and the
        /// object compares equal to null straight after it. Unity delays the destruction until
        /// after the current frame's update loop, so in Unity the object still works for the rest
        /// of that loop.
        /// </summary>
        public static void Destroy(Object o) { if (!(o is null)) StandIn.Destroy(o); }

        public static T Instantiate<T>(T original) where T : Object { return (T)StandIn.Clone(original, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)StandIn.Clone(original, parent); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)StandIn.Clone(original, null);
            Transform t = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            t.position = position; t.rotation = rotation;
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType<T>(false); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return StandIn.Scene(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal bool asset;
        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            StandIn.objects.Add(this);
        }
        public GameObject(string name, params Type[] types) : this(name) { foreach (Type t in types) AddComponent(t); }

        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            bool was = activeInHierarchy;
            List<GameObject> tree = StandIn.Tree(this);
            Dictionary<GameObject, bool> before = tree.ToDictionary(g => g, g => g.activeInHierarchy);
            activeSelfValue = value;
            if (was == activeInHierarchy) return;
            foreach (GameObject g in tree)
                if (before[g] != g.activeInHierarchy)
                    foreach (Component c in g.components.ToArray())
                        if (value) StandIn.Activate(c); else if (c is Behaviour b && b.enabled && b.awoken) StandIn.Send(c, "OnDisable");
        }

        /// <summary>
        /// The component's name is copied once, here. Renaming the game object later leaves its
        /// components with the old name, whereas in Unity a component's name always reads and
        /// writes its game object's name.
        /// </summary>
        internal void Attach(Component c) { c.gameObject = this; c.name = name; components.Add(c); }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) StandIn.Activate(c);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c)); }
        public T[] GetComponents<T>() { return components.Where(c => !c.destroyed).OfType<T>().ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return StandIn.Tree(this).Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject Find(string name) { return StandIn.Scene(false).FirstOrDefault(g => g.name == name); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;
        internal bool awoken, started;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (value == enabledValue) return;
                enabledValue = value;
                if (destroyed || !awoken || !gameObject.activeInHierarchy) return;
                StandIn.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabledValue && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    /// <summary>
    /// The host's side of the engine: the scene's objects, the messages sent to components, and the
    /// frame loop (Update, LateUpdate, OnGUI, a camera's OnPostRender).
    /// </summary>
    public static class StandIn
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Key names pressed for the next frame (for Input.GetKeyDown).</summary>
        public static readonly HashSet<string> KeysDown = new HashSet<string>();

        internal static IEnumerable<GameObject> Scene(bool includeInactive)
        {
            return objects.ToArray().Where(g => !g.destroyed && !g.asset && (includeInactive || g.activeInHierarchy));
        }
        internal static IEnumerable<Object> All()
        {
            return objects.ToArray().Where(g => !g.destroyed).SelectMany(g => new Object[] { g }.Concat(g.components.Where(c => !c.destroyed)));
        }

        internal static List<GameObject> Tree(GameObject root)
        {
            var list = new List<GameObject> { root };
            for (int i = 0; i < list.Count; i++)
                foreach (Transform child in list[i].transform.children) list.Add(child.gameObject);
            return list;
        }

        internal static bool Send(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = c.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method == null) return false;
            try { method.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return true;
        }

        internal static void Activate(Component c)
        {
            if (!(c is Behaviour b) || c.gameObject.asset) return;
            if (!b.awoken) { b.awoken = true; Send(c, "Awake"); }
            if (!c.destroyed && b.enabled && c.gameObject.activeInHierarchy) Send(c, "OnEnable");
        }

        internal static void Destroy(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (GameObject part in Tree(g).AsEnumerable().Reverse())
                {
                    bool active = part.activeInHierarchy;
                    foreach (Component c in part.components.ToArray()) Remove(c, active);
                    part.destroyed = true;
                    objects.Remove(part);
                }
                g.transform.SetParent(null);
            }
            else if (o is Component c && !(c is Transform)) { Remove(c, c.gameObject.activeInHierarchy); c.gameObject.components.Remove(c); }
            else o.destroyed = true;
        }

        private static void Remove(Component c, bool active)
        {
            if (c.destroyed) return;
            if (c is Behaviour b && b.awoken)
            {
                if (active && b.enabled) Send(c, "OnDisable");
                Send(c, "OnDestroy");
            }
            c.destroyed = true;
        }

        /// <summary>
        /// Copies an object (with its children and components) or a component's whole object; a
        /// reference to any part of the original inside the copy is pointed at the copy's part.
        /// </summary>
        internal static Object Clone(Object original, Transform parent)
        {
            GameObject source = original is GameObject g ? g : ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map);
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform))
                    for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (f.GetValue(c) is Object value && map.TryGetValue(value, out Object replacement)) f.SetValue(c, replacement);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            copy.activeSelfValue = source.activeSelfValue;
            foreach (GameObject part in Tree(copy))
                if (part.activeInHierarchy)
                    foreach (Component c in part.components.ToArray()) Activate(c);
            return map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            // Every object in the copied tree gets the suffix, and a name that already ends in it
            // is left as it is. Unity adds the suffix only to the root copy, keeps the children's
            // names, and turns a copy of X(Clone) into X(Clone)(Clone).
            var copy = new GameObject(source.name.EndsWith("(Clone)") ? source.name : source.name + "(Clone)") { layer = source.layer, tag = source.tag };
            copy.activeSelfValue = false;
            map[source] = copy; map[source.transform] = copy.transform;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                // Copies every field and then resets only the [NonSerialized] ones. Unity's
                // Instantiate copies only serialized data, so a private field without
                // [SerializeField], or a field of a type Unity cannot serialize, keeps the
                // original's value here but starts at its initial value in a Unity copy.
                var clone = (Component)MemberwiseCopy(c);
                Unserialized(clone);
                clone.destroyed = false;
                if (clone is Behaviour b) { b.awoken = false; b.started = false; }
                copy.Attach(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.children.ToArray())
            {
                GameObject part = CopyTree(child.gameObject, map);
                part.transform.SetParent(copy.transform, false);
                part.transform.localPosition = child.localPosition; part.transform.localRotation = child.localRotation; part.transform.localScale = child.localScale;
                part.activeSelfValue = child.gameObject.activeSelfValue;
            }
            return copy;
        }

        /// <summary>What the engine does not serialize is not copied: the copy's [NonSerialized] fields
        /// (its instance id among them) start as a new instance's do.</summary>
        private static void Unserialized(Component clone)
        {
            object fresh = null;
            for (Type t = clone.GetType(); t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.IsDefined(typeof(NonSerializedAttribute), false)) f.SetValue(clone, f.GetValue(fresh ??= Activator.CreateInstance(clone.GetType(), true)));
        }

        private static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static object MemberwiseCopy(object o) { return memberwise.Invoke(o, null); }

        /// <summary>Makes an object a prefab: kept out of the scene's searches, found by Resources.</summary>
        public static GameObject Prefab(GameObject root)
        {
            foreach (GameObject part in Tree(root)) part.asset = true;
            return root;
        }

        /// <summary>
        /// One engine frame: Start and Update, LateUpdate, OnGUI (Repaint) and the cameras'
        /// OnPostRender; then the pressed keys are released.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime; Time.unscaledDeltaTime = deltaTime; Time.time += deltaTime; Time.frameCount++;
            Each("Update", true);
            Each("LateUpdate", false);
            // Runs a single Repaint pass. Unity calls OnGUI at least twice a frame, with a Layout
            // event before Repaint, plus once for each input event. Code that checks
            // Event.current.type therefore only ever sees Repaint here.
            Event.current = new Event { type = EventType.Repaint };
            Each("OnGUI", false);
            Event.current = null;
            foreach (Camera cam in Object.FindObjectsOfType<Camera>())
                if (cam.enabled)
                    foreach (Behaviour b in cam.GetComponents<Behaviour>())
                        if (b.isActiveAndEnabled) Send(b, "OnPostRender");
            KeysDown.Clear();
        }

        private static void Each(string message, bool start)
        {
            foreach (Behaviour b in Scene(false).SelectMany(g => g.components.OfType<Behaviour>()).ToArray())
            {
                if (!b.isActiveAndEnabled) continue;
                if (start && !b.started) { b.started = true; Send(b, "Start"); if (!b.isActiveAndEnabled) continue; }
                Send(b, message);
            }
        }

        /// <summary>Destroys every object, for a new scene.</summary>
        public static void Clear()
        {
            foreach (GameObject g in objects.ToArray()) if (g.transform.parent == null) Destroy(g);
            objects.Clear();
        }
    }
}
