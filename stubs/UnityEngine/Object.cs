/*
 * Stand-in for the Unity engine's object model, written from how the plug-in and its host call it.
 * Objects get unique instance ids and compare equal to null once destroyed. GameObjects hold a
 * Transform hierarchy and components; MonoBehaviour messages (Awake, OnEnable, Start, Update,
 * OnGUI, OnDisable, OnDestroy) are sent by reflection. Destroy acts at once. Engine.Step is the
 * frame that the host runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int lastId;
        /// <summary>
        /// Every object that is not destroyed, in creation order.
        /// </summary>
        internal static readonly List<Object> All = new List<Object>();
        readonly int id = ++lastId;
        internal bool destroyed;
        string ownName = "";

        public Object() { All.Add(this); }

        public virtual string name { get { return ownName; } set { ownName = value; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return id; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object value) { return (object)value != null && !value.destroyed; }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return id; }
        public override string ToString() { return name; }

        internal static Object FindById(int instanceId) { return All.FirstOrDefault(o => o.id == instanceId); }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // Inactive GameObjects are still returned, sortMode is ignored and results come in
            // creation order. Unity's FindObjectsByType leaves out inactive GameObjects as well as
            // components on them.
            return All.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
        }

        /// <summary>
        /// OnDisable, OnDestroy and removal all happen inside this call. Unity delays destruction
        /// until after the current Update loop, so there the object still compares unequal to null
        /// for the rest of that frame.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (!value) return;
            if (value is GameObject gameObject)
            {
                var hierarchy = gameObject.GetComponentsInChildren<Component>(true);
                // Every behaviour is disabled before any is destroyed, as when the hierarchy goes inactive.
                foreach (var behaviour in hierarchy.OfType<Behaviour>()) behaviour.Disable();
                foreach (var component in hierarchy) if (!(component is Transform)) Destroy(component);
                gameObject.transform.SetParent(null, false);
                foreach (var node in gameObject.transform.Descendants().Prepend(gameObject.transform).ToArray()) { node.Drop(); node.gameObject.Drop(); }
                return;
            }
            if (value is Component part)
            {
                // Destroying a Transform is silently ignored here, while Unity logs an error.
                if (part is Transform) return;
                if (part is Behaviour behaviour) behaviour.Disable();
                part.Send("OnDestroy");
                part.gameObject.components.Remove(part);
            }
            value.Drop();
        }

        internal void Drop() { destroyed = true; All.Remove(this); }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelfValue = value;
            foreach (var behaviour in GetComponentsInChildren<Behaviour>(true)) behaviour.Sync();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>
        /// Runs Awake at once, then OnEnable when the component is active and enabled.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            // Awake runs even when the GameObject is inactive, unlike Unity, which holds Awake
            // back until the object first becomes active.
            component.Send("Awake");
            component.awoken = true;
            if (component is Behaviour behaviour) behaviour.Sync();
            return component;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return transform.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Component : Object
    {
        internal bool awoken;
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        internal void Attach(GameObject owner) { gameObject = owner; owner.components.Add(this); }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>()
        {
            // This walks every ancestor, active or not, while Unity's GetComponentInParent<T>()
            // with no argument skips inactive GameObjects.
            for (var node = transform; node != null; node = node.parent)
            {
                var found = node.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return transform.Descendants().Prepend(transform)
                .Where(node => includeInactive || node.gameObject.activeInHierarchy)
                .SelectMany(node => node.gameObject.components.OfType<T>()).ToArray();
        }

        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Calls the named message, private or inherited, when the component's class declares it.
        /// An exception is logged, as the engine does, and the caller goes on.
        /// </summary>
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method == null && type != null && type != typeof(Component); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException error) { Debug.LogError(error.InnerException); }
        }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        /// <summary>
        /// True between OnEnable and OnDisable.
        /// </summary>
        bool enabledState;

        public bool enabled { get { return enabledValue; } set { enabledValue = value; Sync(); } }
        public bool isActiveAndEnabled => !destroyed && enabledValue && gameObject.activeInHierarchy;

        internal void Sync()
        {
            if (!awoken || destroyed || isActiveAndEnabled == enabledState) return;
            enabledState = !enabledState;
            Send(enabledState ? "OnEnable" : "OnDisable");
        }

        internal void Disable()
        {
            if (!enabledState) return;
            enabledState = false;
            Send("OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public sealed class Transform : Component
    {
        readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition); }
            set { localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }
        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetParent(Transform value, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parent?.children.Remove(this);
            parent = value;
            parent?.children.Add(this);
            // Only world position and rotation are restored, while Unity's SetParent with
            // worldPositionStays also adjusts localScale to keep the world scale.
            if (worldPositionStays) { position = worldPosition; rotation = worldRotation; }
        }

        /// <summary>
        /// Finds a descendant by a path of names such as "a/b", active or not.
        /// </summary>
        public Transform Find(string path)
        {
            Transform node = this;
            foreach (var part in path.Split('/'))
            {
                node = node.children.FirstOrDefault(child => child.name == part);
                if (node == null) return null;
            }
            return node;
        }

        internal IEnumerable<Transform> Descendants()
        {
            foreach (var child in children.ToArray())
            {
                yield return child;
                foreach (var below in child.Descendants()) yield return below;
            }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.All.OfType<T>().ToArray(); }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// The frame loop, which a real engine runs by itself and the host runs here.
    /// </summary>
    public static class Engine
    {
        static readonly List<Event> queued = new List<Event>();

        /// <summary>
        /// Presses a key during the next frame.
        /// </summary>
        public static void PressKey(KeyCode key) { Input.pressed.Add(key); }

        /// <summary>
        /// Types a line during the next frame.
        /// </summary>
        public static void Type(string text) { Input.inputString = text; }

        /// <summary>
        /// A left mouse press and release at a screen pixel (y down) during the next frame.
        /// </summary>
        public static void Click(Vector2 screenPosition)
        {
            queued.Add(new Event(EventType.MouseDown, 0, screenPosition));
            queued.Add(new Event(EventType.MouseUp, 0, screenPosition));
        }

        /// <summary>
        /// Advances time, runs Start then Update on active, enabled behaviours, then OnGUI once for
        /// each queued input event and once to repaint; input lasts for this frame only.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            var behaviours = Object.All.OfType<MonoBehaviour>().ToArray();
            foreach (var behaviour in behaviours)
                if (!behaviour.started && behaviour.isActiveAndEnabled) { behaviour.started = true; behaviour.Send("Start"); }
            foreach (var behaviour in behaviours)
                if (behaviour.started && behaviour.isActiveAndEnabled) behaviour.Send("Update");
            var mouse = queued.Count > 0 ? queued[queued.Count - 1].screenPosition : Vector2.zero;
            // Each queued event and the final Repaint reach OnGUI with no Layout event before
            // them, unlike Unity, which sends a Layout event before each one.
            foreach (var current in queued.Append(new Event(EventType.Repaint, 0, mouse)).ToArray())
            {
                Event.current = current;
                foreach (var behaviour in Object.All.OfType<MonoBehaviour>().ToArray())
                {
                    if (!behaviour.isActiveAndEnabled) continue;
                    GUIUtility.lastControlId = 0;
                    behaviour.Send("OnGUI");
                }
            }
            Event.current = null;
            queued.Clear();
            Input.pressed.Clear();
            Input.inputString = "";
        }

        /// <summary>
        /// Destroys every object, so a new world can start.
        /// </summary>
        public static void Reset()
        {
            foreach (var root in Object.All.OfType<GameObject>().Where(o => o.transform.parent == null).ToArray()) Object.Destroy(root);
            foreach (var rest in Object.All.ToArray()) Object.Destroy(rest);
            queued.Clear();
            Input.pressed.Clear();
            Input.inputString = "";
        }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        public static string inputString { get; internal set; } = "";
        public static bool GetKeyDown(KeyCode key) { return pressed.Contains(key); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("[Warning] " + message); }
        public static void LogError(object message) { Console.WriteLine("[Error] " + message); }
    }
}
