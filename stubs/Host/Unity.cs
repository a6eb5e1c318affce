/*
 * Stand-in for the Unity engine (UnityEngine), not the engine: only the members that HearthShare,
 * the example and the add-on stand-in call. Engine.Step runs one frame as Unity would: Start
 * before a component's first Update, then Update, then OnGUI; Awake runs when a component is
 * added to an active object, OnDisable and OnDestroy when it is destroyed. Transforms carry a
 * position, a parent and a scale, with no rotation. IMGUI draws nothing: it records the text of
 * each label and button for the host, and a button answers true once when the host clicked it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
        public string ToString(string format)
        {
            return "(" + string.Join(", ", new[] { x, y, z }.Select(v => v.ToString(format, CultureInfo.InvariantCulture))) + ")";
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color operator *(Color c, float f) { return new Color(c.r * f, c.g * f, c.b * f, c.a * f); }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min { get { return center - size * 0.5f; } }
        public Vector3 max { get { return center + size * 0.5f; } }

        public void Encapsulate(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            SetMinMax(new Vector3(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z)),
                new Vector3(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z)));
        }

        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }

        void SetMinMax(Vector3 lo, Vector3 hi) { center = (lo + hi) * 0.5f; size = hi - lo; }
    }

    public static class Mathf
    {
        public static float Sin(float f) { return (float)Math.Sin(f); }
    }

    public static class Time
    {
        public static float time, unscaledTime;
    }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        public static implicit operator bool(Object o) { return !(o is null) && !o.destroyed; }
        public static bool operator ==(Object a, Object b) { return a ? ReferenceEquals(a, b) : !b; }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>Destroys at once: a game object with its components and children.</summary>
        public static void Destroy(Object o)
        {
            // Unity holds back the actual destruction until after the current Update loop, but
            // this stub tears the object down and fires OnDisable and OnDestroy before Destroy
            // returns.
            if (!o) return;
            var go = o as GameObject;
            if (go != null)
            {
                foreach (Transform child in go.transform.children.ToList()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToList()) Destroy(c);
                if (go.transform.parent) go.transform.parent.children.Remove(go.transform);
                Engine.objects.Remove(go);
            }
            var b = o as MonoBehaviour;
            if (b != null && b.enabled && b.gameObject.activeInHierarchy) Engine.Call(b, "OnDisable");
            if (b != null) Engine.Call(b, "OnDestroy");
            var comp = o as Component;
            if (comp != null) comp.gameObject.components.Remove(comp);
            o.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf = true;
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.objects.Add(this);
        }

        public bool activeInHierarchy { get { return activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Only the flag changes here, unlike Unity, where activating an object runs Awake on
        /// components that were added while it was inactive and calls OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Awake runs at once on an active object; an inactive one (a prefab) never wakes.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour && activeInHierarchy) Engine.Call((MonoBehaviour)c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class { return components.OfType<T>().FirstOrDefault(); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            var open = new Stack<Transform>();
            open.Push(transform);
            while (open.Count > 0)
            {
                Transform t = open.Pop();
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                found.AddRange(t.gameObject.components.OfType<T>());
                for (int i = t.children.Count - 1; i >= 0; i--) open.Push(t.children[i]);
            }
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() where T : class { return GetComponentsInChildren<T>(false).FirstOrDefault(); }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// This is a plain field in the stub, whereas in Unity setting enabled calls OnEnable or
        /// OnDisable.
        /// </summary>
        public bool enabled = true;
        internal bool started;
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1, 1, 1);
        public Transform parent { get; private set; }

        public Vector3 position
        {
            get { return parent ? parent.TransformPoint(localPosition) : localPosition; }
            set { localPosition = parent ? parent.InverseTransformPoint(value) : value; }
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            if (parent) parent.children.Remove(this);
            parent = p;
            if (p) p.children.Add(this);
            // Only the world position is kept here, while Unity with worldPositionStays also
            // adjusts the local scale and rotation to keep them in world space; localScale is left
            // as it was.
            if (worldPositionStays) position = world;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + Vector3.Scale(localScale, p);
            return parent ? parent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = (parent ? parent.InverseTransformPoint(p) : p) - localPosition;
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        /// <summary>
        /// This is a plain field here, whereas in Unity reading Renderer.material gives the
        /// renderer its own copy of the shared material.
        /// </summary>
        public Material material;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public sealed class MeshRenderer : Renderer { }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public sealed class LODGroup : Component
    {
        public LOD[] lods = new LOD[0];
        public LOD[] GetLODs() { return lods; }
    }

    public sealed class LineRenderer : Renderer
    {
        public bool useWorldSpace = true, loop;
        public int positionCount, numCornerVertices, numCapVertices;
        public float startWidth, endWidth;
        public Color startColor, endColor;
        public Vector3[] positions = new Vector3[0];
        public void SetPositions(Vector3[] value) { positions = value.Take(positionCount).ToArray(); }
    }

    public sealed class Shader : Object
    {
        /// <summary>The stand-in has the built-in sprite shaders only.</summary>
        public static Shader Find(string name) { return name.StartsWith("Sprites/") ? new Shader { name = name } : null; }
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) { name = shader.name; }
    }

    /// <summary>IMGUI's way to end a GUI pass early; the engine absorbs it.</summary>
    public sealed class ExitGUIException : Exception { }

    public static class GUIUtility
    {
        public static void ExitGUI() { throw new ExitGUIException(); }
    }

    public static class GUILayout
    {
        public static void Label(string text) { Engine.Draw(text); }

        public static bool Button(string text)
        {
            Engine.Draw("[" + text + "]");
            if (Engine.click != text) return false;
            Engine.click = null;
            return true;
        }

        /// <summary>
        /// Unity nests horizontal groups, but here a second BeginHorizontal before EndHorizontal
        /// throws away the text already in the open row.
        /// </summary>
        public static void BeginHorizontal() { Engine.row = new List<string>(); }

        public static void EndHorizontal()
        {
            List<string> row = Engine.row;
            Engine.row = null;
            if (row != null) Engine.Draw(string.Join(" ", row));
        }
    }

    /// <summary>
    /// The stand-in's own loop, for the host: Unity has no such class. Step runs one frame; Drawn
    /// is what OnGUI drew in the last frame, and Click makes the button with that text answer true
    /// in the next frame's GUI pass.
    /// </summary>
    public static class Engine
    {
        public const float FrameSeconds = 0.1f;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static List<string> drawing = new List<string>(), row;
        internal static string click;
        public static List<string> Drawn = new List<string>();

        public static void Click(string text) { click = text; }

        internal static void Draw(string text)
        {
            if (row != null) row.Add(text);
            else drawing.Add(text);
        }

        public static void Step()
        {
            Time.time += FrameSeconds;
            Time.unscaledTime += FrameSeconds;
            List<MonoBehaviour> live = Live();
            foreach (MonoBehaviour b in live)
                if (Running(b))
                {
                    if (!b.started) { b.started = true; Call(b, "Start"); }
                    if (Running(b)) Call(b, "Update");
                }
            drawing = new List<string>();
            foreach (MonoBehaviour b in live)
                if (Running(b))
                {
                    // Unity calls OnGUI several times a frame, once per GUI event; here it runs
                    // once, so a pending click is seen in exactly one pass.
                    try { Call(b, "OnGUI"); }
                    catch (ExitGUIException) { }
                }
            Drawn = drawing;
            row = null;
            click = null;
        }

        /// <summary>Destroys every object, as loading a new scene would.</summary>
        public static void Reset()
        {
            foreach (GameObject g in objects.ToList()) if (!g.transform.parent) Object.Destroy(g);
            objects.Clear();
            Time.time = Time.unscaledTime = 0;
            Drawn = new List<string>();
        }

        static List<MonoBehaviour> Live()
        {
            return objects.ToList().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
        }

        static bool Running(MonoBehaviour b) { return b && b.enabled && b.gameObject.activeInHierarchy; }

        internal static void Call(MonoBehaviour b, string method)
        {
            MethodInfo m = b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
