// Plain stand-in for the parts of Unity (UnityEngine) that the mod calls, written for this build from the mod's calls.
// It is not Unity's code: a tree of named objects with components, a frame loop, colours, maths and a seeded random.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Gives only the name, where Unity's Object.ToString also appends the type in parentheses.
        /// </summary>
        public override string ToString() => name;

        // Removes the object (a GameObject with its children and components) from the scene.
        public static void Destroy(Object obj)
        {
            // Takes effect at once and ignores anything but a GameObject, whereas Unity destroys
            // at the end of the frame and also destroys a component passed to it.
            if (obj is GameObject go)
                go.DestroyTree();
        }

        // Kept by GameObject.ClearScene.
        public static void DontDestroyOnLoad(Object obj)
        {
            var go = obj is Component c ? c.gameObject : obj as GameObject;
            if (go != null)
                go.transform.root.gameObject.keepOnClear = true;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnClear;

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Any(t => t == typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            all.Add(this);
            foreach (var t in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
                AddComponent(t);
        }

        /// <summary>
        /// Only sets the flag; unlike Unity, no OnEnable or OnDisable runs.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T);

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Does not call Awake: the caller (the loader) does.
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform))
                    ReplaceTransform(new RectTransform());
                return transform;
            }
            // DisallowMultipleComponent is not checked, so a second such component is added, where
            // Unity refuses it.
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb)
                MonoBehaviour.live.Add(mb);
            return c;
        }

        void ReplaceTransform(Transform t)
        {
            var old = transform;
            t.gameObject = this;
            t.localScale = old.localScale;
            foreach (var child in old.children)
            {
                child.parentTransform = t;
                t.children.Add(child);
            }
            var parent = old.parent;
            if (parent != null)
            {
                parent.children[parent.children.IndexOf(old)] = t;
                t.parentTransform = parent;
            }
            components[0] = t;
            transform = t;
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToList())
                child.gameObject.DestroyTree();
            transform.parent?.children.Remove(transform);
            transform.parentTransform = null;
            foreach (var c in components.ToList())
                if (!(c is Transform))
                    c.Detach();
            all.Remove(this);
        }

        // Host: removes every object whose root was not marked with DontDestroyOnLoad.
        public static void ClearScene()
        {
            foreach (var go in all.Where(g => g.transform.parent == null && !g.keepOnClear).ToList())
                go.DestroyTree();
        }

        // By name ("ksc_campus"), or by a path of names ("Space Center/Campus/ksc_campus") whose first name need not
        // be a root unless the path starts with '/'. Only objects active in the hierarchy are found.
        public static GameObject Find(string name)
        {
            bool rooted = name.StartsWith("/");
            var parts = name.Trim('/').Split('/');
            foreach (var go in all)
            {
                if (!go.activeInHierarchy || go.name != parts[parts.Length - 1])
                    continue;
                var t = go.transform;
                int i = parts.Length - 2;
                for (; i >= 0; i--)
                {
                    t = t.parent;
                    if (t == null || t.name != parts[i])
                        break;
                }
                if (i < 0 && (!rooted || t.parent == null))
                    return go;
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        public override string name
        {
            get => gameObject?.name;
            set { if (gameObject != null) gameObject.name = value; }
        }

        public T GetComponent<T>() => gameObject == null ? default : gameObject.GetComponent<T>();

        internal void Detach()
        {
            gameObject?.components.Remove(this);
            if (this is MonoBehaviour mb)
                MonoBehaviour.live.Remove(mb);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform parentTransform;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;

        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;

        public Vector3 lossyScale
        {
            get
            {
                var p = parentTransform?.lossyScale ?? Vector3.one;
                return new Vector3(localScale.x * p.x, localScale.y * p.y, localScale.z * p.z);
            }
        }

        public Transform GetChild(int index) => children[index];

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parentTransform)
                if (t == other)
                    return true;
            return false;
        }

        // A path of direct child names relative to this transform, e.g. "Tutorials Section/AccordianContent".
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null)
                    return null;
            }
            return t;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        // With worldPositionStays the world scale is kept, so the local scale changes under a scaled parent.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentTransform || (parent != null && parent.IsChildOf(this)))
                return;
            var world = lossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                var p = parent?.lossyScale ?? Vector3.one;
                localScale = new Vector3(Div(world.x, p.x), Div(world.y, p.y), Div(world.z, p.z));
            }
        }

        static float Div(float a, float b) => b == 0 ? a : a / b;
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    // The game's extension methods on Unity types.
    public static class UnityObjectExtensions
    {
        // Depth first over all descendants (not the transform itself), active or not.
        public static Transform FindChildRecursive(this Transform transform, string name)
        {
            foreach (var child in transform.children)
            {
                if (child.name == name)
                    return child;
                var found = child.FindChildRecursive(name);
                if (found != null)
                    return found;
            }
            return null;
        }

        public static GameObject GetChild(this GameObject gameObject, string name)
            => gameObject.transform.children.FirstOrDefault(c => c.name == name)?.gameObject;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal int lastFrame;
        internal bool done;

        internal Coroutine(IEnumerator routine)
        {
            stack.Push(routine);
        }

        // Runs until the next yield; a yielded IEnumerator runs nested, its first step at once.
        internal void Step()
        {
            lastFrame = Time.frameCount;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                    continue;
                }
                // Any other yielded value waits exactly one frame, unlike Unity, where a yield
                // instruction such as WaitForSeconds sets its own delay.
                if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                return;
            }
            done = true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        // The first step runs now; each later step runs once per frame after Update (`yield return null` waits a frame).
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(routine);
            co.Step();
            if (!co.done)
                coroutines.Add(co);
            return co;
        }

        static readonly Dictionary<(Type, string), Action<MonoBehaviour>> magic = new Dictionary<(Type, string), Action<MonoBehaviour>>();

        // Unity's messages (Update, FixedUpdate, OnGUI): a parameterless method of that name, any visibility.
        internal void Call(string method)
        {
            var key = (GetType(), method);
            if (!magic.TryGetValue(key, out var call))
            {
                MethodInfo m = null;
                for (var t = GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                    call = mb =>
                    {
                        try { m.Invoke(mb, null); }
                        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                    };
                magic[key] = call;
            }
            call?.Invoke(this);
        }

        internal void StepCoroutines()
        {
            foreach (var co in coroutines.ToList())
            {
                if (co.lastFrame >= Time.frameCount || !coroutines.Contains(co))
                    continue;
                co.Step();
                if (co.done)
                    coroutines.Remove(co);
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    // Host: one call is one frame. Exceptions thrown by the mod propagate to the host.
    public static class HostLoop
    {
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.fixedDeltaTime = deltaTime;
            // FixedUpdate runs exactly once per frame with fixedDeltaTime equal to deltaTime,
            // whereas Unity runs it zero or more times per frame on its own fixed step.
            Each(mb => mb.Call("FixedUpdate"));
            Each(mb => mb.Call("Update"));
            Each(mb => mb.StepCoroutines());
            GUI.NewFrame();
            // OnGUI runs once per frame, whereas Unity calls it once per GUI event, usually at
            // least for layout and repaint.
            Each(mb => mb.Call("OnGUI"));
            InputSystem.Keyboard.current.EndFrame();
        }

        // In creation order, over the behaviours that exist when the pass starts and are still live and active.
        static void Each(Action<MonoBehaviour> action)
        {
            foreach (var mb in MonoBehaviour.live.ToList())
                if (mb.isActiveAndEnabled && MonoBehaviour.live.Contains(mb))
                    action(mb);
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        /// <summary>
        /// Exact comparison, whereas Unity's Vector2 and Vector3 equality allows a tiny tolerance.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => (x, y).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 one => new Vector3(1, 1, 1);
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1, 1, 1);
        public static Color red => new Color(1, 0, 0);
        public static Color green => new Color(0, 1, 0);
        // CSS LightSkyBlue, #87CEFA.
        public static Color lightSkyBlue => new Color(0x87 / 255f, 0xCE / 255f, 0xFA / 255f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        /// <summary>
        /// Exact per channel, whereas Unity compares colours with a small tolerance.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class ColorUtility
    {
        // "#RRGGBB"; on failure false and a zero colour.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            // Only the #RRGGBB form is accepted, whereas Unity also takes #RGB, forms with alpha
            // and colour names.
            if (htmlString?.Length != 7 || htmlString[0] != '#' || !uint.TryParse(htmlString.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
                return false;
            color = new Color((v >> 16) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }

        static int Byte(float f) => (int)Math.Round(Mathf.Clamp01(f) * 255f);

        public static string ToHtmlStringRGB(Color color) => $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}";
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Round(float f) => (float)Math.Round(f);
        public static float InverseLerp(float a, float b, float value) => a == b ? 0f : Clamp01((value - a) / (b - a));
    }

    // Seeded xorshift128: the same seed gives the same sequence.
    public static class Random
    {
        static uint s0, s1, s2, s3;

        static Random() => InitState(Environment.TickCount);

        public static void InitState(int seed)
        {
            // splitmix32 spreads the seed over the four words of state
            uint x = (uint)seed;
            uint Next()
            {
                x += 0x9E3779B9;
                uint z = x;
                z = (z ^ (z >> 16)) * 0x85EBCA6B;
                z = (z ^ (z >> 13)) * 0xC2B2AE35;
                return z ^ (z >> 16);
            }
            s0 = Next(); s1 = Next(); s2 = Next(); s3 = Next();
            if ((s0 | s1 | s2 | s3) == 0)
                s0 = 1;
        }

        static uint NextUInt()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1; s1 = s2; s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        // In [0, 1], both ends included.
        public static float value => (float)(NextUInt() / (double)uint.MaxValue);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }

    // Blank: no texture data is kept.
    public class Sprite : Object { }

    public class Material : Object
    {
        public Material(string name) { this.name = name; }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];

        public Material material
        {
            // Returns the shared slot, whereas Unity's material getter gives the renderer its own
            // copy of the material.
            get => mats.Length > 0 ? mats[0] : null;
            set
            {
                if (mats.Length == 0)
                    mats = new Material[1];
                mats[0] = value;
            }
        }

        // Reading gives a copy of the slots, so a change takes effect only when the array is assigned back.
        public Material[] materials
        {
            get => (Material[])mats.Clone();
            set => mats = (Material[])(value ?? new Material[0]).Clone();
        }
    }

    public class MeshRenderer : Renderer { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }
}
