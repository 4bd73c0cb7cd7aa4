// Stand-in for the game engine (namespaces UnityEngine and TMPro), which can't be had here, and
// for the one Harmony member that Lib.Harmony 2.4.3 lacks. A plain replacement written from the
// plugin's calls (shared/standin.md), with a frame loop for the host's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace HarmonyLib
{
    /// <summary>
    /// Components go into one shared list that AddComponent fills and Frames walks. Each Step
    /// advances Time, calls Update on every live Behaviour, resumes the coroutines that are due,
    /// then clears the pressed keys. Destroyed objects compare equal to null and drop out of every
    /// lookup.
    /// </summary>
    public static class HarmonyStandIn
    {
        /// <summary>Unpatches everything that this instance's id patched.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;

        public virtual string name { get; set; }

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj)
        {
            if (Dead(obj)) { return; }
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) { Destroy(child.gameObject); }
                foreach (Component c in go.m_components.ToArray()) { Destroy(c); }
            }
            else if (obj is Component component)
            {
                Frames.Call(component, "OnDestroy");
            }
            // Destruction takes effect at once in this stub, whereas Unity waits until the end of
            // the current frame.
            obj.m_destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Frames.All<T>();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T GetComponent<T>() where T : class
        {
            T[] all = GetComponents<T>();
            return all.Length > 0 ? all[0] : null;
        }

        public T[] GetComponents<T>() where T : class => Frames.Live<T>(m_components);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and calls its Awake at once, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            Frames.Add(c);
            // Only Awake runs here; this stub never calls Start, which Unity calls before a
            // behaviour's first Update.
            Frames.Call(c, "Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        /// <summary>This object's component, else the nearest one up the transform parents.</summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) { return c; }
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Frames.Start(this, routine);

        public void StopAllCoroutines() => Frames.Stop(this);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal float m_resumeAt;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class Transform : Component
    {
        private Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 position;
        public Quaternion rotation;

        public Transform parent
        {
            get => m_parent;
            set
            {
                m_parent?.m_children.Remove(this);
                m_parent = value;
                value?.m_children.Add(this);
            }
        }

        /// <summary>A direct child by name.</summary>
        public Transform Find(string n)
        {
            // Only a direct child matched by its exact name is found in this stub, whereas Unity's
            // Find also accepts a path with slashes.
            foreach (Transform c in m_children)
            {
                if (c != null && c.name == n) { return c; }
            }
            return null;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Quaternion
    {
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static float Abs(float f) => Math.Abs(f);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public static class Time
    {
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0,
        Semicolon = 59,
        Mouse0 = 323
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        /// <summary>The host's part: the key goes down in the next frame.</summary>
        public static void Press(KeyCode key) => s_down.Add(key);

        internal static void EndFrame() => s_down.Clear();
    }

    /// <summary>The engine's frame loop, run by the host's part.</summary>
    public static class Frames
    {
        private static readonly List<Component> s_all = new List<Component>();
        private static readonly List<Coroutine> s_routines = new List<Coroutine>();

        internal static void Add(Component c) => s_all.Add(c);

        internal static T[] All<T>() where T : Object => Live<T>(s_all);

        /// <summary>The live components of the list that are a T.</summary>
        internal static T[] Live<T>(List<Component> components) where T : class
        {
            List<T> found = new List<T>();
            foreach (Component c in components)
            {
                if (!c.m_destroyed && c is T t) { found.Add(t); }
            }
            return found.ToArray();
        }

        /// <summary>Calls the object's own method of that name, if it has one, as the engine does.</summary>
        internal static void Call(Component c, string method)
        {
            for (Type t = c.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) { continue; }
                try { m.Invoke(c, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }

        /// <summary>One frame: the time moves on, every live behaviour's Update runs, then the coroutines that are due.</summary>
        public static void Step(float dt = 0.1f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            s_all.RemoveAll(c => c.m_destroyed);
            foreach (Component c in s_all.ToArray())
            {
                if (!c.m_destroyed && c is Behaviour) { Call(c, "Update"); }
            }
            foreach (Coroutine r in s_routines.ToArray())
            {
                if (Time.time > r.m_resumeAt) { Resume(r); }
            }
            Input.EndFrame();
        }

        public static void Run(float seconds, float dt = 0.1f)
        {
            for (float t = 0f; t < seconds - 0.0001f; t += dt) { Step(dt); }
        }

        /// <summary>Destroys every object, as leaving the game would.</summary>
        public static void Clear()
        {
            foreach (Component c in s_all.ToArray()) { Object.Destroy(c.gameObject); }
            s_all.Clear();
            s_routines.Clear();
            Input.EndFrame();
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine r = new Coroutine { m_owner = owner, m_routine = routine };
            s_routines.Add(r);
            Resume(r);
            return r;
        }

        internal static void Stop(MonoBehaviour owner) => s_routines.RemoveAll(r => ReferenceEquals(r.m_owner, owner));

        private static void Resume(Coroutine r)
        {
            if (r.m_owner.m_destroyed || !r.m_routine.MoveNext())
            {
                s_routines.Remove(r);
                return;
            }
            r.m_resumeAt = Time.time + (r.m_routine.Current is WaitForSeconds w ? w.m_seconds : 0f);
        }
    }
}

namespace TMPro
{
    public enum TextWrappingModes
    {
        Normal,
        NoWrap
    }

    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text = "";
        public UnityEngine.Color color = new UnityEngine.Color(1f, 1f, 1f);
        public float fontSize = 18f;
        public float fontSizeMin;
        public float fontSizeMax;
        public bool enableAutoSizing;
        public TextWrappingModes textWrappingMode;
    }
}
