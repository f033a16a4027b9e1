// Stand-in for the Unity engine (UnityEngine), which no registry serves: plain objects, components,
// math types and a frame loop (EngineLoop) that a host drives, with only the members the plug-in calls.
// No physics, renderer or scene files.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        internal bool destroyed;
        internal bool keptOnLoad;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags;

        public int GetInstanceID() => id;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            return la && lb ? ReferenceEquals(a, b) : la == lb;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => id;

        public static void DontDestroyOnLoad(Object target)
        {
            if (target is Component c) target = c.gameObject;
            target.keptOnLoad = true;
        }

        public static void Destroy(Object obj)
        {
            // Destroy acts at once here and the object leaves the live list immediately; Unity
            // defers destruction to the end of the current frame.
            if (!Alive(obj)) return;
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.components) c.destroyed = true;
                GameObject.live.Remove(go);
            }
            else if (obj is Component comp) comp.gameObject.components.Remove(comp);
        }

        /// <summary>
        /// The sort argument is ignored here; Unity orders the results by instance ID when
        /// InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.live)
                if (inactive == FindObjectsInactive.Include || go.activeInHierarchy)
                    foreach (var c in go.components)
                        if (c is T t) found.Add(t);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool activeSelf = true;

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            live.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the object's
        /// components.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        // Awake runs inside AddComponent, as in Unity.
        public T AddComponent<T>() where T : Component
        {
            var c = Activator.CreateInstance<T>();
            c.gameObject = this;
            components.Add(c);
            // Awake runs here even on an inactive object; Unity waits until the object is first
            // activated.
            EngineLoop.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => this != null && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>World position and a turn about the vertical axis: all the placement the host needs.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position;
        /// <summary>Degrees about the vertical axis; 0 faces +Z, 90 faces +X.</summary>
        public float yaw;
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 d = point - position;
            float a = yaw * Mathf.Deg2Rad, sin = Mathf.Sin(a), cos = Mathf.Cos(a);
            return new Vector3(d.x * cos - d.z * sin, d.y, d.x * sin + d.z * cos);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 worldCenterOfMass => transform.position;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        public static Camera main
        {
            get
            {
                // Any enabled camera on an active object counts here; Unity's Camera.main takes
                // only an enabled camera tagged MainCamera.
                foreach (var cam in Object.FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    if (cam.enabled) return cam;
                return null;
            }
        }

        /// <summary>Perspective projection: x and y in 0..1 across the view, z the depth in front (negative behind).</summary>
        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            Vector3 p = transform.InverseTransformPoint(world);
            float halfHeight = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * p.z;
            float halfWidth = halfHeight * Screen.width / Screen.height;
            return new Vector3(0.5f + 0.5f * p.x / halfWidth, 0.5f + 0.5f * p.y / halfHeight, p.z);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            // The new size applies at once here; Unity applies a resolution change when the
            // current frame has finished.
            Screen.width = width;
            Screen.height = height;
        }
    }

    /// <summary>The host's side of the engine: frames and level loads.</summary>
    public static class EngineLoop
    {
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        static void SendToAll(string message)
        {
            foreach (var go in GameObject.live.ToArray())
                foreach (var c in go.components.ToArray())
                    if (c is MonoBehaviour mb && mb.isActiveAndEnabled) Call(mb, message);
        }

        /// <summary>One frame: time advances, every active MonoBehaviour gets Update, then OnGUI on Repaint.</summary>
        public static void Frame(float seconds)
        {
            Time.time += seconds;
            Time.unscaledTime += seconds;
            Time.unscaledDeltaTime = seconds;
            InputSystem.Keyboard.current.BeginFrame();
            SendToAll("Update");
            // Start is never sent, and OnGUI runs once per frame for Repaint only; Unity sends
            // Start before the first Update and also calls OnGUI for Layout events.
            GUI.BeginRepaint();
            SendToAll("OnGUI");
        }

        /// <summary>A scene load: every object that DontDestroyOnLoad did not keep is destroyed.</summary>
        public static void LoadScene()
        {
            foreach (var go in GameObject.live.ToArray())
                if (!go.keptOnLoad && go.transform.parent == null) Object.Destroy(go);
        }

        /// <summary>A fresh start: every object is destroyed and the clocks, screen and keys are reset.</summary>
        public static void Restart()
        {
            foreach (var go in GameObject.live.ToArray()) Object.Destroy(go);
            Time.time = Time.unscaledTime = Time.unscaledDeltaTime = 0f;
            Screen.SetResolution(1920, 1080, true);
            InputSystem.Keyboard.current = new InputSystem.Keyboard();
            GUI.BeginRepaint();
        }
    }
}
